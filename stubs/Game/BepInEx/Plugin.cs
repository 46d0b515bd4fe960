// Stand-in for the mod loader's plugin surface: the plugin base class with its settings file and
// log source, the plugin and dependency attributes, the loader's paths, and the loaded plugin
// table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("A plugin needs a BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    using System.Linq;

    /// <summary>
    /// Loads plugin assemblies as the mod loader does: plugins sorted so that each comes after the
    /// plugins it depends on (soft dependencies too, when they are present), each on its own
    /// GameObject, and the table filled as each one is created.
    /// </summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static void Load(IEnumerable<string> files)
        {
            var found = new List<(Type Type, BepInPlugin Metadata, string[] Dependencies)>();
            foreach (string file in files)
                foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(file)).GetTypes())
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    found.Add((type, metadata, type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).ToArray()));
                }
            var loaded = new HashSet<string>();
            while (found.Count > 0)
            {
                // Any dependency that no found plugin declares counts as met, whether hard or
                // soft, so a plugin whose hard dependency is absent still loads. BepInEx skips
                // such a plugin with an error.
                var next = found.FirstOrDefault(p => p.Dependencies.All(d => loaded.Contains(d) || found.All(o => o.Metadata.GUID != d)));
                if (next.Type == null) throw new InvalidOperationException("Plugins depend on each other in a cycle.");
                found.Remove(next);
                var holder = new UnityEngine.GameObject(next.Metadata.GUID);
                var plugin = (BaseUnityPlugin)holder.AddComponent(next.Type);
                PluginInfos[next.Metadata.GUID] = plugin.Info;
                loaded.Add(next.Metadata.GUID);
                Logger.Loader.LogInfo("Loaded plugin " + next.Metadata.Name + " " + next.Metadata.Version);
            }
        }
    }
}
