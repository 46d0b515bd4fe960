/*
 * Builds file names for exported log archives and checks split sets for gaps. Reserve joins a
 * cleaned character name, world name and timestamp, shortens the names until the result fits both
 * the path length and a UTF-8 byte cap, and adds a copy number until the path is free. Reserved
 * paths are kept in a shared set under a lock, so callers must call Release once a path is no
 * longer needed. PartName gives the numbered form of each part, and HasMissingParts parses those
 * names back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValheimLogExporter
{
    internal static class LogsetNames
    {
        private const string PartPrefix = "Part ";
        private const string PartSeparator = " of ";
        private static readonly HashSet<string> reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A count of 12 gives "Part 03 of 12 - name.zip". The part number is padded to at least
        /// two digits, or to the digit count of count, so a count of 123 turns part 7 into "007".
        /// </summary>
        internal static string PartName(string name, int part, int count)
        {
            if (count == 1) return name + ".zip";
            string width = count.ToString("D2", CultureInfo.InvariantCulture);
            return PartPrefix + part.ToString(CultureInfo.InvariantCulture).PadLeft(width.Length, '0') +
                PartSeparator + width + " - " + name + ".zip";
        }

        /// <summary>
        /// Only names exactly equal to PartName's output count. The largest count found sets the
        /// expected set size. If no valid part is found, total stays 0, the range is empty and the
        /// result is false.
        /// </summary>
        internal static bool HasMissingParts(string name, ISet<string> files)
        {
            int total = 0;
            string suffix = " - " + name + ".zip";
            foreach (string file in files)
            {
                if (!file.StartsWith(PartPrefix, StringComparison.Ordinal) || !file.EndsWith(suffix, StringComparison.Ordinal)) continue;
                int separator = file.IndexOf(PartSeparator, PartPrefix.Length, StringComparison.Ordinal);
                int end = file.Length - suffix.Length;
                int number = separator + PartSeparator.Length;
                if (separator < 0 || number >= end) continue;
                if (!int.TryParse(file.Substring(PartPrefix.Length, separator - PartPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int part) ||
                    !int.TryParse(file.Substring(number, end - number), NumberStyles.None, CultureInfo.InvariantCulture, out int count) ||
                    part < 1 || part > count || count < 2 || !string.Equals(file, PartName(name, part, count), StringComparison.Ordinal)) continue;
                total = Math.Max(total, count);
            }
            // If total is more than the number of files, some part cannot be present.
            return total > files.Count || Enumerable.Range(1, total).Any(part => !files.Contains(PartName(name, part, total)));
        }

        internal static string Reserve(string directory, string character, string world, DateTimeOffset time, bool serverTransfer = false)
        {
            if (string.IsNullOrWhiteSpace(character)) throw new IOException("The exporting character name is unavailable.");
            if (string.IsNullOrWhiteSpace(world)) throw new IOException("The world name is unavailable.");
            string who = SafeName(character), where = SafeName(world);
            string stamp = time.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
            // Room left for the file name after the full directory path and one separator.
            int limit = 259 - Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length - 1;
            // Length of the longest possible part prefix plus ".zip", so any later part name built
            // from this name still fits.
            int reserve = PartName("", int.MaxValue, int.MaxValue).Length;
            // Server transfers already end in ".zip" and keep room for a ".partial" companion
            // file.
            int max = serverTransfer ? Math.Min(240, limit - ".partial".Length) : Math.Min(240 - reserve, (limit - reserve - 1) / 2);
            lock (reserved)
            {
                // Copy 1 has no suffix. Later copies add " (2)", " (3)" and so on after the stamp.
                for (int copy = 1; copy < 10000; copy++)
                {
                    string stem = copy == 1 ? "" : " (" + copy.ToString(CultureInfo.InvariantCulture) + ")";
                    string name = stamp + stem + (serverTransfer ? ".zip" : "");
                    // The names are used only if at least one character of each still fits.
                    // Otherwise the name is the stamp alone.
                    if (max >= "a on b - ".Length + name.Length)
                    {
                        string a = who, w = where, suffix = " - " + name;
                        name = a + " on " + w + suffix;
                        while (name.Length > max || Encoding.UTF8.GetByteCount(name) > (serverTransfer ? 240 : 240 - reserve))
                        {
                            // Trims the longer name first, the character name on a tie, until both
                            // the character length and the UTF-8 byte limits hold.
                            if (a.Length >= w.Length && a.Length > 1) a = Shorter(a);
                            else w = Shorter(w);
                            name = a + " on " + w + suffix;
                        }
                    }
                    if (name.Length > max) throw new IOException("The export folder path is too long. Use a shorter profile path.");
                    string path = Path.Combine(directory, name);
                    // A path is taken only if no other caller has reserved it and nothing exists
                    // there on disk.
                    if (!reserved.Contains(path) && !File.Exists(path) && !Directory.Exists(path) &&
                        (!serverTransfer || (!File.Exists(path + ".partial") && !Directory.Exists(path + ".partial"))))
                    {
                        reserved.Add(path);
                        return path;
                    }
                }
            }
            throw new IOException("Could not choose a unique export name.");
        }

        internal static void Release(string path) { lock (reserved) reserved.Remove(path); }

        private static string SafeName(string value)
        {
            // Control characters and characters that Windows rejects in file names become '_'.
            // Trailing dots and spaces are removed, and an empty result becomes "_".
            string safe = new string(value.Select(c => char.IsControl(c) || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim();
            return safe.TrimEnd('.', ' ').Length == 0 ? "_" : safe.TrimEnd('.', ' ');
        }

        private static string Shorter(string value)
        {
            int length = value.Length - 1;
            // Removes a whole surrogate pair together so no half character is left behind.
            if (length > 0 && char.IsHighSurrogate(value[length - 1])) length--;
            string shorter = value.Substring(0, length).TrimEnd('.', ' ');
            return shorter.Length == 0 ? "_" : shorter;
        }
    }
}
