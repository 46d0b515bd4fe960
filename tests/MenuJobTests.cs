// Jobs 4, 13 and 14 through the pause menu's Log Exporter panel, as a player clicks it.
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class MenuJobTests
    {
        /// <summary>
        /// Escape opens the pause menu, then the Log Exporter button opens the panel.
        /// </summary>
        private static readonly string[] OpenPanel = { "/key escape", "/click Log Exporter" };

        /// <summary>Each /screen's lines, between its two "----" lines.</summary>
        internal static string[] Screens(string output)
        {
            // Each "[screen] ----" line toggles between outside and inside a screen: the first
            // starts collecting, the next closes the screen and stores it. Lines outside a pair
            // are dropped, and kept lines keep their "[screen] " prefix. For example, "a",
            // "[screen] ----", "[screen] Hi", "[screen] ----" gives one screen holding "[screen]
            // Hi".
            var screens = new System.Collections.Generic.List<string>();
            System.Text.StringBuilder current = null;
            foreach (string line in output.Split('\n'))
            {
                if (line != "[screen] ----") { current?.AppendLine(line); continue; }
                if (current == null) current = new System.Text.StringBuilder();
                else { screens.Add(current.ToString()); current = null; }
            }
            return screens.ToArray();
        }

        [Fact]
        public void PanelExportsChangesSettingsClearsAndGoesBack()
        {
            var game = new GameRun();
            // screens[0] follows an export with the world unchecked, and screens[1] the three
            // option toggles. Escape while the clear popup is up is expected to leave it over the
            // options panel (screens[2]). No dismisses the popup, Yes clears (screens[3]), and two
            // Escapes return to the panel (screens[4]).
            string output = game.Run(OpenPanel.Concat(new[] {
                "/click Save and include world", "/click Export logs", "/wait 4", "/screen",
                "/click Options", "/click Record framerate dips", "/click Open folder after export", "/click Auto-clear local diagnostics", "/screen",
                "/click Back", "/click Export logs", "/wait 4", "/click Options",
                "/click Clear exported local diagnostics", "/key escape", "/screen", "/click No", "/click Clear exported local diagnostics", "/click Yes", "/wait 1", "/screen",
                "/key escape", "/key escape", "/screen" }).ToArray());
            string[] screens = Screens(output);
            Assert.Contains("[screen] ZIP saved.", screens[0]);
            Assert.Contains("[screen] Last export · ", screens[0]);
            Assert.Contains("[screen] [ ] Save and include world", screens[0]);
            Assert.DoesNotContain(GameRun.Entries(game.Zips()[0]), e => e.StartsWith("world/"));
            Assert.Contains("[screen] [ ] Record framerate dips", screens[1]);
            Assert.Contains("[screen] [x] Open folder after export", screens[1]);
            string settings = File.ReadAllText(game.ConfigFile);
            Assert.Contains("Record framerate dips = false", settings);
            Assert.Contains("Save and include world = false", settings);
            // The setting's key differs from its button label.
            Assert.Contains("Auto-clear exported local logs = false", settings);
            Assert.Contains("[screen] Popup: Clear exported local diagnostics?", screens[2]);
            Assert.Contains("[screen] Export options", screens[2]);
            Assert.Contains("[screen] Saved diagnostics cleared from future ZIPs.", screens[3]);
            Assert.Contains("[screen] <Log Exporter>", screens[4]);
            Assert.Equal(2, game.Zips().Length);
            // Clearing removed the events journals from logs/client.
            Assert.Empty(Directory.GetFiles(Path.Combine(game.Journals, "client"), "events-*.jsonl"));
        }

        [Fact]
        public void CancelExportEndsItWithoutAZip()
        {
            var game = new GameRun();
            // Cancel is clicked right after Export logs, before the export can finish.
            string output = game.Run(OpenPanel.Concat(new[] { "/click Export logs", "/click Cancel export", "/wait 2", "/screen" }).ToArray());
            Assert.Contains("[screen] Export cancelled.", output);
            Assert.Empty(game.Zips());
        }

        [Fact]
        public void OpenFolderReportsAMissingExportAndMissingParts()
        {
            var game = new GameRun();
            string project = Path.Combine(game.Folder, "BepInEx", "config", "data");
            Directory.CreateDirectory(project);
            // 21,000,000 random bytes from seed 7. Random data barely compresses, so the export is
            // expected to split into two parts, and the fixed seed makes each run alike.
            var bytes = new byte[21_000_000];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(project, "large.blueprint"), bytes);
            // /wait 12 gives the larger export time to finish.
            game.Run("logexporter export", "/wait 12");
            string[] parts = game.Zips();
            Assert.Equal(2, parts.Length);
            Assert.StartsWith("Part 01 of 02 - ", Path.GetFileName(parts[0]));
            // Each later run is a fresh launch on the same folder: first with one part deleted,
            // then with the whole export folder gone.
            File.Delete(parts[1]);
            string output = game.Run(OpenPanel.Concat(new[] { "/click Open folder", "/screen" }).ToArray());
            Assert.Contains("[screen] This export is missing ZIP parts. Export logs again before sharing.", output);
            Directory.Delete(Path.GetDirectoryName(parts[0]), true);
            output = game.Run(OpenPanel.Concat(new[] { "/click Open folder", "/screen" }).ToArray());
            Assert.Contains("[screen] The last export is missing. Check the exports folder.", output);
        }
    }
}
