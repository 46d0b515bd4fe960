// Stand-in for the EWP rules mod (plugin expand_world_prefabs), with the types the Log Exporter
// observes. It loads rules from BepInEx/config/expand_world/*.yaml at start and on ewp_reload,
// runs the rules matching a prefab through DelayedExec.Add on "ewp_spawn PREFAB", keeps a data
// dictionary set by "ewp_data KEY VALUE", and logs a malformed rule file as a warning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ExpandWorld.Prefab
{
    public enum ActionType { Create, Destroy, State, Poke, Repair, Damage }

    /// <summary>One rule: the prefabs it matches, what happens to them and the arguments.</summary>
    public class Rule
    {
        public string Prefabs = "";
        public ActionType Type;
        public string[] Args = Array.Empty<string>();
    }

    /// <summary>One entry of a rule file; a comma-separated type gives one rule per type.</summary>
    public class RuleYaml
    {
        public string prefab = "";
        public string type = "create";
        public string[] args = Array.Empty<string>();
    }

    [BepInPlugin("expand_world_prefabs", "Expand World Prefabs", "1.0.0")]
    public class EWP : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            Service.Yaml.BaseDirectory = Path.Combine(Paths.ConfigPath, "expand_world");
            Loading.Load();
        }

        private void Start()
        {
            new Terminal.ConsoleCommand("ewp_reload", "Reloads the rule files.", args =>
            {
                Loading.Load();
                args.Context.AddString("Loaded " + Loading.Rules.Count + " rules.");
            });
            new Terminal.ConsoleCommand("ewp_spawn", "Spawns a prefab and runs its rules.", args =>
            {
                string prefab = args.Args.Length > 1 ? args.Args[1] : "";
                Vector3 position = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
                ZDO zdo = ZDOMan.instance.CreateNewZDO(position);
                int matched = 0;
                foreach (Rule rule in Loading.Rules.Where(r => r.Prefabs.Split(',').Select(p => p.Trim()).Contains(prefab)))
                {
                    DelayedExec.Add(rule, new Data.ObjectFunctions(prefab, rule.Args, position, zdo));
                    matched++;
                }
                args.Context.AddString("Spawned " + prefab + ": " + matched + " rules.");
            });
            new Terminal.ConsoleCommand("ewp_data", "Sets a data value.", args =>
            {
                if (args.Args.Length < 3) { args.Context.AddString("Use ewp_data KEY VALUE."); return; }
                Service.DataStorage.Set(args.Args[1], string.Join(" ", args.Args.Skip(2)));
            });
        }

        private void Update() => DelayedExec.Run();
    }

    public static class Loading
    {
        internal static readonly List<Rule> Rules = new List<Rule>();

        /// <summary>Reads every rule file; a file that does not parse is left out with a warning.</summary>
        internal static void Load()
        {
            var paths = new List<string>();
            var contents = new Dictionary<string, List<RuleYaml>>();
            IDeserializer reader = new DeserializerBuilder().WithNamingConvention(NullNamingConvention.Instance).Build();
            if (Directory.Exists(Service.Yaml.BaseDirectory))
                foreach (string path in Directory.GetFiles(Service.Yaml.BaseDirectory, "*.yaml").OrderBy(p => p, StringComparer.Ordinal))
                {
                    try
                    {
                        contents[path] = reader.Deserialize<List<RuleYaml>>(File.ReadAllText(path)) ?? new List<RuleYaml>();
                        paths.Add(path);
                    }
                    catch (Exception error) { EWP.Log.LogWarning("Failed to load " + Path.GetFileName(path) + ": " + error.Message); }
                }
            RebuildFromCache(paths, contents);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RebuildFromCache(IEnumerable<string> paths, IDictionary contents)
        {
            Rules.Clear();
            foreach (string path in paths)
                foreach (RuleYaml item in (IEnumerable)contents[path]) Rules.AddRange(FromData(item));
            EWP.Log.LogInfo("Loaded " + Rules.Count + " rules.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Rule[] FromData(RuleYaml data) => data.type.Split(',')
            .Select(t => new Rule { Prefabs = data.prefab, Type = Enum.Parse<ActionType>(t.Trim(), true), Args = data.args ?? Array.Empty<string>() })
            .ToArray();
    }

    /// <summary>Admitted rules run on the next frame.</summary>
    public static class DelayedExec
    {
        private static readonly Queue<(Rule, Data.Functions)> pending = new Queue<(Rule, Data.Functions)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Add(Rule rule, Data.Functions functions) => pending.Enqueue((rule, functions));

        internal static void Run()
        {
            while (pending.Count > 0)
            {
                var (rule, functions) = pending.Dequeue();
                EWP.Log.LogInfo(rule.Type + " rule ran for " + functions.Describe());
            }
        }
    }
}

namespace Data
{
    /// <summary>What a rule's actions read: the prefab, the arguments and the position.</summary>
    public class Functions(string prefab, string[] args, Vector3 pos)
    {
        public string Describe() => prefab + " at " + pos + (args.Length == 0 ? "" : " with " + string.Join(" ", args)) + Target();
        protected virtual string Target() => "";
    }

    /// <summary>Functions for a rule that acts on an object.</summary>
    public class ObjectFunctions(string prefab, string[] args, Vector3 pos, ZDO zdo) : Functions(prefab, args, pos)
    {
        protected override string Target() => " on " + zdo.m_uid;
    }
}

namespace Service
{
    public static class Yaml
    {
        public static string BaseDirectory = "";
    }

    public static class DataStorage
    {
        private static Dictionary<string, string> Database = new Dictionary<string, string>();

        internal static void Set(string key, string value) => Database[key] = value;
    }
}
