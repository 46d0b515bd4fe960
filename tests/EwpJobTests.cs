// Job 8 (EWP rule activity recording) and EWP's share of jobs 2 and 6, with the EWP stand-in loaded.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class EwpJobTests
    {
        /// <summary>
        /// Extra launch arguments that GameRun.Launch appends after its own, loading
        /// ExpandWorldPrefabs.dll from the test output folder as a second plugin; NetworkJobTests
        /// reuses them for its dedicated server.
        /// </summary>
        internal static readonly string[] WithEwp = { "--plugin", Path.Combine(GameRun.Bin, "ExpandWorldPrefabs.dll") };

        internal static void WriteRules(GameRun game)
        {
            // Writes two rule files before launch. expand_prefabs.yaml has a Boar entry of types
            // create and poke with the argument hello, and a Wolf destroy entry. broken.yaml has
            // an unclosed bracket, so it fails to load and a diagnostics line can be checked.
            string rules = Path.Combine(game.Folder, "BepInEx", "config", "expand_world");
            Directory.CreateDirectory(rules);
            File.WriteAllText(Path.Combine(rules, "expand_prefabs.yaml"), "- prefab: Boar\n  type: create, poke\n  args: [hello]\n- prefab: Wolf\n  type: destroy\n");
            File.WriteAllText(Path.Combine(rules, "broken.yaml"), "- prefab: [Boar\n");
        }

        [Fact]
        public void AdmissionsAreTracedWithTheirRuleSourcesAndSealedIntoTheExport()
        {
            var game = new GameRun();
            WriteRules(game);
            // Recording starts before the first reload, so the first ewp_spawn is traced without
            // rule names and the second, after ewp_reload, with them. The asserts expect two trace
            // lines per spawn, one per variant of entry 1. The last waits let the export finish
            // and the recording close before /quit.
            string output = game.Run(WithEwp, "logexporter observe on", "ewp_spawn Boar", "/wait 0.2", "ewp_reload", "ewp_spawn Boar",
                "ewp_data color red", "logexporter export", "/wait 4", "logexporter observe off", "/wait 0.5");
            Assert.Contains("[console] Recording EWP activity. Rule names become available after EWP reloads.", output);
            string zip = Assert.Single(game.Zips());
            string trace = GameRun.Entries(zip).Single(e => e.StartsWith("logs/exporter/ewp-"));
            JObject[] lines = GameRun.Read(zip, trace).Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToArray();
            Assert.Equal(new[] { 1L, 2, 3, 4 }, lines.Select(l => (long)l["sequence"]));
            Assert.Equal(new[] { "runtime-only", "runtime-only", "expand_world/expand_prefabs.yaml#entry=1#variant=1", "expand_world/expand_prefabs.yaml#entry=1#variant=2" },
                lines.Select(l => (string)l["catalog"]["source"]));
            Assert.Equal("hello", (string)lines[1]["data"]["context"]["eventName"]);
            // Turning recording off must leave no .open journal beside the trace in logs/client.
            Assert.False(File.Exists(Path.Combine(game.Journals, "client", Path.GetFileName(trace) + ".open")));
            var manifest = GameRun.Manifest(zip);
            Assert.True((bool)manifest["summary"]["ewpActivity"]["included"]);
            // ewp-in-memory.json at the ZIP root carries the value set by ewp_data.
            Assert.Equal("red", (string)JObject.Parse(GameRun.Read(zip, "ewp-in-memory.json"))["color"]);
            Assert.Contains("config/expand_world/expand_prefabs.yaml", GameRun.Entries(zip));
            Assert.Contains(game.JournalLines("events"), l => l.Contains("\"action\":\"ewp-observer-stopped\""));
            // The load failure of broken.yaml reaches the diagnostics journal.
            Assert.Contains(game.JournalLines("diagnostics"), l => l.Contains("Failed to load broken.yaml"));
        }
    }
}
