// Starts the game stand-in with the plugin as the README's start command does, types lines into
// it and hands back what it printed, plus helpers to read the exports it wrote.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// Each instance owns a new lx-GUID folder under the temp path, passed as the game folder, so
    /// several runs of one instance share config, journals and exports while separate instances do
    /// not. Zips lists export folders by creation time, with ties broken by ordinal name, and the
    /// ZIPs inside each folder by ordinal name, so a split export's Part 01 comes before Part 02.
    /// </summary>
    internal sealed class GameRun
    {
        /// <summary>
        /// The test output folder, where Game.dll, Exporter.dll and ExpandWorldPrefabs.dll are
        /// looked up.
        /// </summary>
        internal static string Bin => AppContext.BaseDirectory;
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "lx-" + Guid.NewGuid().ToString("N"));
        internal string Exports => Path.Combine(Folder, "BepInEx", "ValheimLogExporter", "Exports");
        internal string Journals => Path.Combine(Folder, "BepInEx", "ValheimLogExporter", "logs");
        internal string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "com.alberel.valheimlogexporter.cfg");

        /// <summary>Exports open no file browser unless a test asks for it.</summary>
        internal GameRun(bool openFolder = false)
        {
            // Only this one key is written before the first launch; the start test expects the
            // game to add the other settings and keep this value.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, "[Export]\nAutomatically open export folder = " + (openFolder ? "true" : "false") + "\n");
        }

        internal Process Launch(params string[] arguments)
        {
            // Game.dll runs under dotnet with --game and the exporter plugin always first, then
            // the caller's arguments. All three streams are redirected, so a caller must read
            // standard output and error, or the child can block once a pipe fills.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in new[] { Path.Combine(Bin, "Game.dll"), "--game", Folder, "--plugin", Path.Combine(Bin, "Exporter.dll") }.Concat(arguments))
                start.ArgumentList.Add(argument);
            return Process.Start(start);
        }

        /// <summary>Types the lines (then /quit) and returns standard output once the game exits.</summary>
        internal string Run(string[] arguments, params string[] lines)
        {
            using Process game = Launch(arguments);
            // Both streams are read in the background before any input is written, so the game
            // never stalls on a full output pipe while this method is still typing or waiting.
            var error = game.StandardError.ReadToEndAsync();
            var output = game.StandardOutput.ReadToEndAsync();
            // /quit is appended so the game exits after the last line; /wait lines before it keep
            // the game running long enough for exports to finish.
            foreach (string line in lines.Append("/quit")) game.StandardInput.WriteLine(line);
            game.StandardInput.Flush();
            // The limit is 120000 ms, two minutes. On timeout the whole process tree is killed,
            // which closes standard output, so its text can go into the exception.
            if (!game.WaitForExit(120000)) { game.Kill(true); throw new TimeoutException("The game did not quit: " + output.Result); }
            // Error text follows standard output, so asserts find messages from either stream.
            return output.Result + error.Result;
        }

        internal string Run(params string[] lines) => Run(Array.Empty<string>(), lines);

        internal string Log => File.ReadAllText(Path.Combine(Folder, "BepInEx", "LogOutput.log"));

        /// <summary>The ZIPs of every export, oldest first.</summary>
        internal string[] Zips() => Directory.Exists(Exports)
            ? Directory.GetDirectories(Exports).OrderBy(d => Directory.GetCreationTimeUtc(d)).ThenBy(d => d, StringComparer.Ordinal)
                .SelectMany(d => Directory.GetFiles(d, "*.zip").OrderBy(f => f, StringComparer.Ordinal)).ToArray()
            : Array.Empty<string>();

        internal static string[] Entries(string zip)
        {
            using ZipArchive archive = ZipFile.OpenRead(zip);
            return archive.Entries.Select(e => e.FullName).ToArray();
        }

        internal static string Read(string zip, string entry)
        {
            using ZipArchive archive = ZipFile.OpenRead(zip);
            ZipArchiveEntry found = archive.GetEntry(entry);
            // A missing entry gives null rather than an exception.
            if (found == null) return null;
            using var reader = new StreamReader(found.Open());
            return reader.ReadToEnd();
        }

        internal static JObject Manifest(string zip) => JObject.Parse(Read(zip, "manifest.json"));

        /// <summary>
        /// Every file whose name starts with the kind and a dash, in any subfolder of the journals
        /// folder, concatenated line by line.
        /// </summary>
        internal IEnumerable<string> JournalLines(string kind) => Directory.GetFiles(Journals, kind + "-*", SearchOption.AllDirectories)
            .SelectMany(File.ReadAllLines);
    }
}
