// Jobs 10, 11 and 5 across players: a dedicated server or an open host and a client, each started
// from the start command, talking over ZRpc on free loopback ports.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class NetworkJobTests
    {
        private static int FreePort()
        {
            // Port 0 asks the system for a free port; the listener is stopped so the game can bind
            // that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void WaitForListening(int port)
        {
            // Up to 100 connection attempts 100 ms apart, about ten seconds. After that it returns
            // without error, and the client run meets whatever state the server is in.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try { using var probe = new TcpClient("127.0.0.1", port); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>Starts a dedicated server with the EWP stand-in, runs the client's lines, then stops the server.</summary>
        private static (string Client, GameRun Server, GameRun ClientGame) Play(string user, string[] serverLines, params string[] clientLines)
        {
            // The server gets the EWP plugin, the rule files and an adminlist.txt naming admin1,
            // and its lines are typed before the client starts. It only gets /wait 1 and /quit
            // after the client has quit, so it stays up through the whole client run. Both GameRun
            // objects are returned so tests can read the server's and the client's folders.
            var server = new GameRun();
            EwpJobTests.WriteRules(server);
            File.WriteAllText(Path.Combine(server.Folder, "adminlist.txt"), "admin1\n");
            int port = FreePort();
            using Process process = server.Launch(EwpJobTests.WithEwp.Concat(new[] { "--mode", "server", "--port", port.ToString() }).ToArray());
            // Both streams are drained in the background so the server cannot stall on a full
            // pipe.
            var serverError = process.StandardError.ReadToEndAsync();
            var serverOutput = process.StandardOutput.ReadToEndAsync();
            foreach (string line in serverLines) process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
            WaitForListening(port);
            var client = new GameRun();
            string output = client.Run(new[] { "--mode", "client", "--connect", "127.0.0.1:" + port, "--user", user, "--player", "Ann" }, clientLines);
            process.StandardInput.WriteLine("/wait 1");
            process.StandardInput.WriteLine("/quit");
            process.StandardInput.Flush();
            process.WaitForExit(30000);
            return (output, server, client);
        }

        [Fact]
        public void AdminFetchesTheServerZipWithWorldChatAndServerEwpRecording()
        {
            // The server reloads EWP after 1 s and spawns a Boar 6 s later. The client chats,
            // turns on server EWP recording from the panel, then exports, with waits long enough
            // for the server ZIP to arrive.
            var (output, server, client) = Play("admin1", new[] { "/wait 1", "ewp_reload", "/wait 6", "ewp_spawn Boar" },
                "/wait 3", "/say hi from Ann", "/shout LOUD", "/key escape", "/click Log Exporter", "/wait 1",
                "/click Record server EWP activity", "/wait 4", "/screen", "/click Export logs", "/wait 8", "/screen");
            string[] screens = MenuJobTests.Screens(output);
            // An admin sees Include server logs already checked.
            Assert.Contains("[screen] [x] Include server logs", screens[0]);
            Assert.Contains("[screen] [x] Record server EWP activity", screens[0]);
            Assert.Contains("[screen] ZIP saved.", screens[1]);
            string zip = Assert.Single(client.Zips());
            string[] entries = GameRun.Entries(zip);
            Assert.Contains("server/manifest.json", entries);
            Assert.Contains(entries, e => e.StartsWith("server/world/_main.") && e.EndsWith(".ok"));
            Assert.Contains(entries, e => e.StartsWith("server/logs/exporter/ewp-"));
            var summary = GameRun.Manifest(zip)["summary"];
            Assert.True((bool)summary["serverFiles"]["included"]);
            Assert.True((bool)summary["serverFiles"]["ewpActivity"]["included"]);
            // The world in the client's ZIP comes from the server, under server/world/.
            Assert.Equal("server/world/", (string)summary["worldFiles"]["path"]);
            string chat = GameRun.Read(zip, "Chat.txt");
            Assert.Single(chat.Split('\n'), l => l.EndsWith("Say  Ann: hi from Ann"));
            Assert.Single(chat.Split('\n'), l => l.EndsWith("Shout  Ann: LOUD"));
            // The server journals chat it routed from the client as server-routed.
            Assert.Contains(server.JournalLines("chat"), l => l.Contains("\"source\":\"server-routed\"") && l.Contains("hi from Ann"));
            Assert.Contains(JObject.Parse(GameRun.Read(zip, "server/manifest.json"))["recentEwpDiagnostics"],
                d => ((string)d).Contains("Failed to load broken.yaml"));
            Assert.Contains("Server ZIP ready to send", server.Log);
            // No ZIP stays in the server's ServerTransfers folder once it is sent. GetFiles throws
            // if that folder does not exist, so the folder must exist too.
            Assert.Empty(Directory.GetFiles(Path.Combine(server.Folder, "BepInEx", "ValheimLogExporter", "ServerTransfers"), "*.zip"));
        }

        [Fact]
        public void HostAndJoinedClientChatAppearsOnceInBothExports()
        {
            var host = new GameRun();
            // admin8 is the client's user, so the joined client is an admin of the host; the host
            // itself runs as skipper1.
            File.WriteAllText(Path.Combine(host.Folder, "adminlist.txt"), "admin8\n");
            int port = FreePort();
            using Process process = host.Launch("--mode", "host", "--port", port.ToString(), "--user", "skipper1", "--player", "Hana");
            // Output is drained but discarded; only the exports are checked.
            _ = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // The host's chat lines are typed up front and run after its 5 s wait.
            foreach (string line in new[] { "/wait 5", "/say welcome aboard Ivo", "/shout HANA HERE" }) process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
            WaitForListening(port);
            var client = new GameRun();
            client.Run(new[] { "--mode", "client", "--connect", "127.0.0.1:" + port, "--user", "admin8", "--player", "Ivo" },
                "/wait 2", "/say evening from Ivo", "/shout IVO CALLING", "/wait 6", "logexporter export", "/wait 8");
            // The host exports only after the client has quit, then quits itself.
            foreach (string line in new[] { "logexporter export", "/wait 5", "/quit" }) process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
            process.WaitForExit(30000);
            foreach (GameRun game in new[] { host, client })
            {
                // Each side's Chat.txt must hold all four messages, each exactly once, whether it
                // was said locally or arrived from the other player.
                string[] chat = GameRun.Read(Assert.Single(game.Zips()), "Chat.txt").Split('\n');
                foreach (string line in new[] { "Say  Hana: welcome aboard Ivo", "Shout  Hana: HANA HERE", "Say  Ivo: evening from Ivo", "Shout  Ivo: IVO CALLING" })
                    Assert.Single(chat, l => l.EndsWith(line));
            }
        }

        [Fact]
        public void NonAdminGetsALocalExportWithTheReason()
        {
            // guest is not in adminlist.txt, so the export falls back to a local ZIP and reports
            // why.
            var (output, _, client) = Play("guest", Array.Empty<string>(), "/wait 3", "logexporter export", "/wait 5");
            Assert.Contains("Server logs require a server admin account.", output);
            var summary = GameRun.Manifest(Assert.Single(client.Zips()))["summary"];
            Assert.False((bool)summary["serverFiles"]["included"]);
            Assert.Equal("Server logs require a server admin account.", (string)summary["serverFiles"]["detail"]);
        }
    }
}
