// Jobs 1, 2, 3, 5, 6, 7, 9 and 12 in host mode, run from the start as a player runs them.
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class HostJobTests
    {
        [Fact]
        public void StartBindsSettingsJournalsStartupAndLogsTheHint()
        {
            // A run with no lines types only /quit. That is enough for the plugin to write its
            // settings, journal startup and log the hint.
            var game = new GameRun();
            game.Run();
            string settings = File.ReadAllText(game.ConfigFile);
            // Counts the key = value lines: eight settings in all, with the constructor's value
            // kept.
            Assert.Equal(8, settings.Split('\n').Count(l => l.Contains(" = ")));
            Assert.Contains("Automatically open export folder = false", settings);
            Assert.Contains(game.JournalLines("events"), l => l.Contains("\"action\":\"startup\"") && l.Contains("ZRoutedRpc.RouteRPC: installed"));
            Assert.Contains("Open Log Exporter from the pause menu; logexporter export also works from the console.", game.Log);
        }

        [Fact]
        public void ObserveCommandAnswersStatusSwitchesAndUsage()
        {
            var game = new GameRun();
            // Five commands: status, on, an unknown observe argument, a bare logexporter and an
            // unknown subcommand. The last two both give the general usage line, hence the count
            // of two.
            string output = game.Run("logexporter observe status", "logexporter observe on", "logexporter observe maybe", "logexporter", "logexporter nonsense");
            Assert.Contains("[console] Unavailable: EWP is not installed. ZIP export still works.", output);
            Assert.Contains("[console] This command only controls local recording. Use the menu for server recording.", output);
            Assert.Contains("[console] Use logexporter observe on, off, or status.", output);
            Assert.Equal(2, output.Split('\n').Count(l => l.Trim() == "[console] Use logexporter export or logexporter observe on|off|status."));
            // Although EWP is absent, observe on still stores the setting.
            Assert.Contains("Observe EWP rule activity = true", File.ReadAllText(game.ConfigFile));
        }

        [Fact]
        public void ExportWritesAVerifiedZipWithLogsJournalsConfigProjectFilesAndWorld()
        {
            // openFolder is true, so the export opens its folder. The game prints an opened folder
            // as a [files] line with the path, then each file indented by two spaces, which the
            // later asserts read.
            var game = new GameRun(openFolder: true);
            string rules = Path.Combine(game.Folder, "BepInEx", "config", "expand_world");
            Directory.CreateDirectory(rules);
            File.WriteAllText(Path.Combine(rules, "expand_prefabs.yaml"), "- prefab: Boar\n");
            // /wait 4 gives the export time to finish before /quit.
            string output = game.Run("logexporter export", "/wait 4");
            string zip = Assert.Single(game.Zips());
            string[] entries = GameRun.Entries(zip);
            Assert.Contains("logs/bepinex/LogOutput.log", entries);
            Assert.Contains("config/com.alberel.valheimlogexporter.cfg", entries);
            Assert.Contains("config/expand_world/expand_prefabs.yaml", entries);
            Assert.Contains(entries, e => e.StartsWith("logs/exporter/events-"));
            Assert.Contains(entries, e => e.StartsWith("world/_main.") && e.EndsWith(".ok"));
            var manifest = GameRun.Manifest(zip);
            Assert.Equal("complete", (string)manifest["summary"]["outcome"]);
            // The session as the journal recorded it when the session started: same id, same start time.
            Assert.Contains(game.JournalLines("events").Select(JObject.Parse),
                l => (string)l["data"]["action"] == "session" && JToken.DeepEquals(l["data"]["context"], manifest["session"]));
            Assert.Contains(manifest["plugins"], p => (string)p["guid"] == "com.alberel.valheimlogexporter");
            // A SHA-256 digest in hex is 64 characters, two for each of its 32 bytes.
            Assert.Contains(manifest["pluginDiskFiles"], p => ((string)p["sha256"]).Length == 64);
            Assert.Empty(manifest["issues"]);
            Assert.Contains("[chat] Log Exporter: ZIP saved.", output);
            Assert.Contains("[files] " + Path.GetDirectoryName(zip) + "\n", output);
            Assert.Contains("[files]   " + Path.GetFileName(zip) + "\n", output);
            Assert.DoesNotContain("Could not open the export folder", game.Log);
            // .last-export in the exports folder holds the name of the last export's folder.
            Assert.Equal(Path.GetFileName(Path.GetDirectoryName(zip)), File.ReadAllText(Path.Combine(game.Exports, ".last-export")));
        }

        [Fact]
        public void ExportWithoutAWorldIsRefused()
        {
            // A client whose server never answers has no world yet.
            var server = new TcpListener(IPAddress.Loopback, 0);
            // The started listener lets TCP connections complete into its backlog but never
            // accepts or answers them, so the client connects and then waits for a server that
            // never replies.
            server.Start();
            string address = "127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port;
            try
            {
                string output = new GameRun().Run(new[] { "--mode", "client", "--connect", address }, "logexporter export");
                Assert.Contains("[chat] Load a world before creating a ZIP.", output);
            }
            finally { server.Stop(); }
            // Nor has one whose connection failed; the game goes on without a server.
            string refused = new GameRun().Run(new[] { "--mode", "client", "--connect", address }, "logexporter export");
            // After Stop the same port refuses connections, so this second run fails to connect
            // and still has no world.
            Assert.Contains("[console] Could not connect to " + address, refused);
            Assert.Contains("[chat] Load a world before creating a ZIP.", refused);
        }

        [Fact]
        public void ChatIsJournaledAndWrittenOnceEachWithEarlierSessionsMarked()
        {
            var game = new GameRun();
            // The first run only makes an earlier session to be marked in the second run's
            // Chat.txt.
            game.Run("/say hello from before", "/wait 0.2");
            game.Run("/say hello there", "/shout HEY ALL", "logexporter export", "/wait 4");
            Assert.Contains(game.JournalLines("chat"), l => l.Contains("\"source\":\"local-request\"") && l.Contains("hello there"));
            string chat = GameRun.Read(Assert.Single(game.Zips()), "Chat.txt");
            // Each message appears once even though it is both sent and journaled. A chat line
            // ends with the channel, two spaces, the player name and the text.
            Assert.Single(chat.Split('\n'), l => l.EndsWith("Say  Player: hello there"));
            Assert.Single(chat.Split('\n'), l => l.EndsWith("Shout  Player: HEY ALL"));
            // Chat.txt opens with the current session; the earlier session's heading follows its
            // lines, and the earlier message comes after that heading.
            Assert.StartsWith("This session", chat);
            Assert.Contains("Earlier session", chat.Substring(chat.IndexOf("HEY ALL")));
            Assert.Contains("hello from before", chat.Substring(chat.IndexOf("Earlier session")));
        }

        [Fact]
        public void EwpWarningsAreJournaledAsDiagnosticsAndOtherLinesAreNot()
        {
            var game = new GameRun();
            // /log takes a level, a source and a message. The asserts expect the EWP warning and
            // the error whose text mentions ewp to be kept, and the unrelated warning and the Info
            // line from EWP to be left out.
            game.Run("/log Warning EWP Rule 3 has no prefab", "/log Error SomeMod ewp trigger failed",
                "/log Warning SomeMod unrelated warning", "/log Info EWP loaded", "logexporter export", "/wait 4");
            string[] diagnostics = game.JournalLines("diagnostics").ToArray();
            Assert.Contains(diagnostics, l => l.Contains("Rule 3 has no prefab"));
            Assert.Contains(diagnostics, l => l.Contains("ewp trigger failed"));
            Assert.DoesNotContain(diagnostics, l => l.Contains("unrelated warning") || l.Contains("loaded"));
            Assert.Contains(GameRun.Entries(Assert.Single(game.Zips())), e => e.StartsWith("logs/exporter/diagnostics-"));
        }

        [Fact]
        public void FramerateDipsAreReported()
        {
            var game = new GameRun();
            // The first wait lets the game run before /lag, and the 3.5 s wait lets the lag end
            // before the export. The export is expected to report exactly one sustained dip
            // against a 50 FPS threshold.
            game.Run("/wait 1", "/lag 40 3", "/wait 3.5", "logexporter export", "/wait 4");
            string report = GameRun.Read(Assert.Single(game.Zips()), "Client FPS.txt");
            Assert.Contains("Dip threshold: 50 FPS", report);
            Assert.Contains("Sustained dips: 1", report);
        }

        [Fact]
        public void WorldSnapshotReusesARunningSaveAndReportsTheCooldown()
        {
            var game = new GameRun();
            // The first export starts right after /save and reuses that save. The second /save,
            // followed by a 0.6 s wait, leaves the next export inside a cooldown, so it gets no
            // world files.
            string output = game.Run("/save", "logexporter export", "/wait 4", "/save", "/wait 0.6", "logexporter export", "/wait 4");
            Assert.Contains("Used the save already in progress.", output);
            Assert.Contains("World files unavailable.", output);
            string[] zips = game.Zips();
            // Zips orders exports oldest first, so zips[0] is the reused save and zips[1] the
            // cooled one.
            Assert.Equal(2, zips.Length);
            Assert.True((bool)GameRun.Manifest(zips[0])["world"]["reusedSave"]);
            var cooled = GameRun.Manifest(zips[1]);
            Assert.Equal("World files unavailable.\nWait a moment and try again.", (string)cooled["summary"]["worldFiles"]["detail"]);
            Assert.DoesNotContain(GameRun.Entries(zips[1]), e => e.StartsWith("world/"));
        }

        [Fact]
        public void CloudWorldIsCopiedThroughCloudStorage()
        {
            var game = new GameRun();
            // --cloud puts the world in the cloud folder. The export must report Cloud as its
            // source and copy the .chunk files that the world writes.
            game.Run(new[] { "--cloud" }, "logexporter export", "/wait 4");
            string zip = Assert.Single(game.Zips());
            Assert.Equal("Cloud", (string)GameRun.Manifest(zip)["world"]["source"]);
            Assert.Contains(GameRun.Entries(zip), e => e.StartsWith("world/") && e.EndsWith(".chunk"));
        }

        [Fact]
        public void AutoClearRetiresARecordingAfterTwoExports()
        {
            var game = new GameRun();
            // One diagnostics recording, made by the EWP warning, then three exports 3 s apart.
            game.Run("/log Warning EWP first warning", "logexporter export", "/wait 3", "logexporter export", "/wait 3", "logexporter export", "/wait 3");
            string[] zips = game.Zips();
            Assert.Equal(3, zips.Length);
            string recording = GameRun.Entries(zips[0]).Single(e => e.StartsWith("logs/exporter/diagnostics-"));
            Assert.Contains(recording, GameRun.Entries(zips[1]));
            // After two exports the recording is left out of the third ZIP and removed from
            // logs/client.
            Assert.DoesNotContain(recording, GameRun.Entries(zips[2]));
            Assert.False(File.Exists(Path.Combine(game.Journals, "client", Path.GetFileName(recording))));
        }
    }
}
