/*
 * Creates and seals journal segment files. Client and server-trace segments are written as
 * name.open and renamed without that suffix when closed, so a file without .open is finished.
 * Other segments are written directly under root and never renamed. Close and Seal return a rename
 * failure instead of throwing it.
 */
using System;
using System.IO;
using System.Text;

namespace ValheimLogExporter;

internal static class LogSegment
{
    internal const string ClientFolder = "client";
    internal const string ServerTraceFolder = "server-traces";

    private const string OpenSuffix = ".open";

    /// <summary>
    /// Only a .jsonl.open ending counts as open.
    /// </summary>
    internal static bool IsOpen(string path) => path.EndsWith(".jsonl.open", StringComparison.Ordinal);

    internal static string SealedPath(string path) => IsOpen(path) ? path.Substring(0, path.Length - OpenSuffix.Length) : path;

    internal static StreamWriter Open(string root, string name, bool client, bool autoFlush = false, bool trace = false)
    {
        string folder = client ? Path.Combine(root, ClientFolder) : trace ? Path.Combine(root, ServerTraceFolder) : root;
        ArchiveCore.RejectLinks(folder);
        Directory.CreateDirectory(folder);
        // CreateNew fails if the name already exists, and FileShare.Read lets other readers open
        // the file while it is being written; the encoding writes no BOM.
        string path = Path.Combine(folder, client || trace ? name + OpenSuffix : name);
        return new StreamWriter(
            new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(false)) { AutoFlush = autoFlush };
    }

    internal static Exception Close(StreamWriter writer)
    {
        if(writer == null)
            return null;
        string path = ((FileStream)writer.BaseStream).Name;
        // The writer is disposed first so its handle is released before the rename.
        writer.Dispose();
        return Seal(path);
    }

    internal static Exception Seal(string path)
    {
        // Paths that are already sealed, or were never opened as .open files, are left as they
        // are.
        if(!IsOpen(path))
            return null;
        try
        {
            ArchiveCore.RejectLinks(path);
            File.Move(path, SealedPath(path));
        }
        catch(Exception exception) when(exception is IOException || exception is UnauthorizedAccessException)
        {
            return exception;
        }
        return null;
    }
}
