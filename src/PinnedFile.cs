/*
 * Holds one export input open from the moment Stage reaches it until its copy is verified. An
 * exact file (project settings, recordings) is copied by ArchiveCore.CopyExact, which refuses a
 * file that changes while it is copied; any other file is copied at the length it had when it was
 * opened, so a log that keeps growing is captured up to that point. SafeLogFile opens a file for
 * reading without blocking the game's writers or deletes.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ValheimLogExporter
{
    internal static class SafeLogFile
    {
        internal static Stream Read(string path)
        {
            ArchiveCore.RejectLinks(path);
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
    }

    internal sealed class PinnedFile : IDisposable
    {
        private readonly string source, archivePath;
        private readonly bool exact;
        private readonly Stream stream;
        private readonly long length;

        internal PinnedFile(string source, string archivePath, bool exact)
        {
            this.source = source;
            this.archivePath = archivePath;
            this.exact = exact;
            stream = SafeLogFile.Read(source);
            length = stream.Length;
        }

        /// <summary>
        /// Copies into staging under stagedName and returns its receipt, or null when the copy
        /// matches the retired receipt (a recording already exported and retired), which is removed.
        /// </summary>
        internal FileReceipt Copy(string staging, Func<bool> cancel, FileReceipt retired, string stagedName)
        {
            string target = Path.Combine(staging, stagedName);
            string sha256;
            if (exact) sha256 = ArchiveCore.CopyExact(source, target, length, cancel);
            else
            {
                ArchiveCore.RejectLinks(target);
                using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var hash = SHA256.Create())
                {
                    ArchiveCore.CopyBounded(stream, output, length, cancel, null, archivePath, hash);
                    sha256 = ArchiveCore.FinishHash(hash);
                }
            }
            if (retired != null && retired.bytes == length && retired.sha256 == sha256)
            {
                File.Delete(target);
                return null;
            }
            return new FileReceipt { path = archivePath, stagedPath = stagedName, bytes = length, sha256 = sha256 };
        }

        public void Dispose() => stream.Dispose();
    }
}
