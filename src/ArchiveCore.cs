/*
 * Builds a verified ZIP export from a staging directory and checks the consistency of a saved
 * world generation. ZipVerified runs the steps in order. CollectInputs matches staged files
 * against receipts that are already known, or hashes them. WriteZip streams each receipt into a
 * new partial archive. VerifyZip re-reads that archive and compares the entry count, each entry's
 * length and its SHA-256. The partial archive is moved to the final name only after all of this
 * passes. All paths go through RejectLinks, and archive names go through SafeRelative; the world
 * checks parse the headers of a generation and confirm that every chunk file it references is
 * present.
 */
using System;
using System.Linq;

namespace ValheimLogExporter;

/// <summary>
/// A separate subtype lets callers catch a shortage of free space apart from other IOException
/// failures.
/// </summary>
internal sealed class ExportDiskSpaceException : System.IO.IOException
{
    internal ExportDiskSpaceException(string message = "Not enough free disk space for the export.") : base(message) { }
}

/// <summary>
/// Records one archive entry: the entry name, the expected byte count and the lowercase hex SHA-256
/// of its content.
/// </summary>
public sealed class FileReceipt
{
    public string path;
    public long bytes;
    public string sha256;
    /// <summary>
    /// Relative path under the staging directory, set when it differs from the entry name.
    /// </summary>
    internal string stagedPath;
    /// <summary>
    /// When set, the content comes from an entry of another archive instead of from a staging file.
    /// </summary>
    internal System.IO.Compression.ZipArchiveEntry archiveEntry;
    internal string StagedPath => stagedPath ?? path;
    /// <summary>
    /// Opens the content from the archive entry if there is one, otherwise from the staging file.
    /// The staging path is checked for links again each time it is opened.
    /// </summary>
    internal System.IO.Stream Open(string staging)
    {
        if (archiveEntry != null) return archiveEntry.Open();
        string file = System.IO.Path.Combine(staging,StagedPath); ArchiveCore.RejectLinks(file); return System.IO.File.OpenRead(file);
    }
}
public static class ArchiveCore
{
    /// <summary>
    /// Size of the buffers used for copying and hashing.
    /// </summary>
    const int BufferSize = 65536;
    public static string Hash(string file) { using var input=System.IO.File.OpenRead(file); return Hash(input); }
    public static string Hash(System.IO.Stream stream)
    {
        // Hashes the whole stream in one call, with no cancellation or progress reports.
        using var sha=System.Security.Cryptography.SHA256.Create(); return HashHex(sha.ComputeHash(stream));
    }
    public static string Hash(string file,System.Func<bool> cancel,System.Action<string> progress=null)
    { using var input=System.IO.File.OpenRead(file); return Hash(input,cancel,progress); }
    public static string Hash(System.IO.Stream input,System.Func<bool> cancel,System.Action<string> progress)
    { return Hash(input,cancel,progress,new byte[BufferSize]); }
    /// <summary>
    /// Feeds the stream to SHA-256 in blocks of up to the buffer's length, checking cancel before
    /// each read. The running total uses checked arithmetic, so an overflow throws instead of
    /// wrapping. VerifyZip passes its own buffer so one allocation serves every entry.
    /// </summary>
    static string Hash(System.IO.Stream input,System.Func<bool> cancel,System.Action<string> progress,byte[] buffer)
    {
        using var sha=System.Security.Cryptography.SHA256.Create(); long read=0;
        while(true)
        {
            if(cancel!=null&&cancel()) throw new System.OperationCanceledException(); var count=input.Read(buffer,0,buffer.Length); if(count==0)break;
            sha.TransformBlock(buffer,0,count,buffer,0); read=checked(read+count); if(progress!=null)progress("Verifying "+read+" bytes");
        }
        return FinishHash(sha);
    }
    /// <summary>
    /// TransformFinalBlock with an empty array closes a hash that was built with TransformBlock.
    /// </summary>
    internal static string FinishHash(System.Security.Cryptography.HashAlgorithm hash)
    { hash.TransformFinalBlock(System.Array.Empty<byte>(),0,0); return HashHex(hash.Hash); }
    /// <summary>
    /// BitConverter writes "AB-CD"; removing the dashes and lowering the case gives 64 lowercase
    /// hex characters for SHA-256.
    /// </summary>
    internal static string HashHex(byte[] hash) { return System.BitConverter.ToString(hash).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Copies exactly length bytes, and can also feed the same bytes to hash. A source that ends
    /// early throws EndOfStreamException. Bytes past length are not read, so callers check for
    /// growth themselves.
    /// </summary>
    public static void CopyBounded(System.IO.Stream input,System.IO.Stream output,long length,System.Func<bool> cancel,System.Action<string> progress,string label,System.Security.Cryptography.HashAlgorithm hash=null)
    {
        // The buffer is no larger than length. With length 0 it is empty and the loop never runs.
        if(length<0)throw new System.IO.IOException("Invalid copy byte count."); var buffer=new byte[(int)System.Math.Min(length,BufferSize)]; long done=0;
        while(done<length)
        {
            if(cancel!=null&&cancel()) throw new System.OperationCanceledException();
            // Each read is capped at the bytes still owed. Example: for 100000 bytes it reads
            // 65536, then at most 34464.
            var count=input.Read(buffer,0,(int)System.Math.Min(buffer.Length,length-done)); if(count==0)throw new System.IO.EndOfStreamException("Source shortened during bounded capture.");
            output.Write(buffer,0,count); done+=count; hash?.TransformBlock(buffer,0,count,buffer,0); if(progress!=null)progress(label+": "+done+"/"+length+" bytes");
        }
        // Checking once more after the last chunk means a cancel made during the final write is
        // still honored.
        if(cancel!=null&&cancel())throw new System.OperationCanceledException();
    }
    /// <summary>
    /// Walks from the full path up through every parent until GetDirectoryName returns null at the
    /// root. It throws if any existing component is a reparse point. Components that do not exist
    /// yet are skipped, so a path to a file still to be created passes.
    /// </summary>
    public static void RejectLinks(string path)
    {
        string item=System.IO.Path.GetFullPath(path);
        while(!string.IsNullOrEmpty(item)) { if((System.IO.File.Exists(item)||System.IO.Directory.Exists(item))&&(System.IO.File.GetAttributes(item)&System.IO.FileAttributes.ReparsePoint)!=0)throw new System.IO.IOException("Linked input or output paths are unsupported.");item=System.IO.Path.GetDirectoryName(item);}
    }
    public static string Relative(string root,string path)
    {
        // Adding exactly one trailing separator keeps root "C:\a" from matching "C:\ab\x".
        string rootPath=System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar,System.IO.Path.AltDirectorySeparatorChar)+System.IO.Path.DirectorySeparatorChar;
        // The prefix test ignores case where the separator is a backslash and is exact otherwise.
        string item=System.IO.Path.GetFullPath(path); if(!item.StartsWith(rootPath,System.IO.Path.DirectorySeparatorChar=='\\'?System.StringComparison.OrdinalIgnoreCase:System.StringComparison.Ordinal))throw new System.IO.IOException("File is outside the selected input directory.");
        // When path equals root the remainder is empty, and SafeRelative rejects it.
        return SafeRelative(item.Substring(rootPath.Length).Replace('\\','/'));
    }
    /// <summary>
    /// Accepts only relative names with forward slashes. Rejected are: empty names; a leading
    /// slash; backslashes or colons; empty, "." or ".." segments; segments ending in a dot or
    /// space; control characters; and the characters &lt;&gt;"|?*.
    /// </summary>
    public static string SafeRelative(string path)
    {
        if(string.IsNullOrEmpty(path)||path.StartsWith("/")||path.Contains("\\")||path.Contains(":"))throw new System.IO.IOException("Unsafe archive path.");
        foreach(string part in path.Split('/'))
        {
            if(part==".."||part=="."||part.Length==0||part.EndsWith(".")||part.EndsWith(" ")||System.Linq.Enumerable.Any(part,c=>c<32||"<>\"|?*".IndexOf(c)>=0))throw new System.IO.IOException("Unsafe archive path.");
            // The stem is the text before the first dot, in upper case. So "con.txt" and
            // "com1.log" are rejected, while "COM0" and "COM10" pass.
            string stem=part.Split('.')[0].ToUpperInvariant();if(stem=="CON"||stem=="PRN"||stem=="AUX"||stem=="NUL"||(stem.Length==4&&(stem.StartsWith("COM")||stem.StartsWith("LPT"))&&stem[3]>='1'&&stem[3]<='9'))throw new System.IO.IOException("Reserved archive path.");
        }
        return path;
    }
    public static System.Collections.Generic.IEnumerable<string> Files(string root,string skipDirectory=null) { return Files(root,skipDirectory,null,null); }
    /// <summary>
    /// Yields lazily, so any error appears during enumeration. Each directory's files come before
    /// its subdirectories. If skipped is given, IO and access errors are reported and that file or
    /// directory is left out; otherwise they propagate.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<string> Files(string root,string skipDirectory,System.Action<string,System.Exception> skipped,System.Func<bool> cancel)
    {
        if(cancel?.Invoke()==true)throw new System.OperationCanceledException();
        string[] paths;
        try { RejectLinks(root);paths=System.IO.Directory.GetFiles(root); }
        catch(System.Exception e) when(skipped!=null&&(e is System.IO.IOException||e is System.UnauthorizedAccessException)) { skipped(root,e);yield break; }
        foreach(string file in paths){
            if(cancel?.Invoke()==true)throw new System.OperationCanceledException();
            try{RejectLinks(file);}catch(System.Exception e) when(skipped!=null&&(e is System.IO.IOException||e is System.UnauthorizedAccessException)){skipped(file,e);continue;}yield return file;
        }
        System.Collections.Generic.IEnumerable<string> all;
        try{all=System.IO.Directory.GetDirectories(root);}catch(System.Exception e) when(skipped!=null&&(e is System.IO.IOException||e is System.UnauthorizedAccessException)){skipped(root,e);yield break;}
        // The recursive call passes null, so skipDirectory only excludes a direct child of the
        // top-level root, matched by name without regard to case.
        foreach(string nested in all) if(!string.Equals(System.IO.Path.GetFileName(nested),skipDirectory,System.StringComparison.OrdinalIgnoreCase))foreach(string file in Files(nested,null,skipped,cancel))yield return file;
    }
    public static void Space(string output,long bytes)
    {
        RejectLinks(output);string path=System.IO.Path.GetFullPath(output);
        // Outside Windows the full path itself is handed to DriveInfo instead of its root.
        string root=System.Environment.OSVersion.Platform==System.PlatformID.Win32NT?System.IO.Path.GetPathRoot(path):path;
        var drive=new System.IO.DriveInfo(root);long available=drive.AvailableFreeSpace; if(bytes<0)throw new System.IO.IOException("Invalid export size."); if(available<bytes)throw new ExportDiskSpaceException("Not enough free disk space for the export.");
    }
    public static byte[] ReadMounted(System.Func<bool> mount,System.Func<byte[]> read,System.Action unmount)
    { bool mounted=false; try { mounted=mount(); if(!mounted)throw new System.IO.IOException("Cloud read mount failed.");return read(); } finally { if(mounted)unmount(); } }
    public static void CopyExact(string from,string to,long expected) { CopyExact(from,to,expected,null); }
    /// <summary>
    /// Copies from into a new file at to, which must not exist yet. It checks the size before and
    /// after the copy, then hashes both files again and returns the staged hash.
    /// </summary>
    internal static string CopyExact(string from,string to,long expected,System.Func<bool> cancel)
    {
        RejectLinks(from);RejectLinks(to); System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(to));
        // The share flags let other processes keep writing to or deleting the source while it is
        // read.
        using(var input=new System.IO.FileStream(from,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite|System.IO.FileShare.Delete))
        using(var output=new System.IO.FileStream(to,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None))
        {
            if(input.Length!=expected)throw new System.IO.IOException("Source size changed before staging.");
            CopyBounded(input,output,expected,cancel,null,from);
            // CopyBounded stops at expected bytes, so a source that grew is caught only by this
            // length check.
            if(input.Length!=expected||output.Length!=expected)throw new System.IO.IOException("Source changed while staging.");
        }
        // A separate second pass compares the source with the staged copy on disk, not with the
        // bytes that were written.
        using(var input=new System.IO.FileStream(from,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite|System.IO.FileShare.Delete))
        { var sourceHash=Hash(input,cancel,null); var stagedHash=Hash(to,cancel,null); if(sourceHash!=stagedHash)throw new System.IO.IOException("Source and staged hashes differ."); return stagedHash; }
    }
    /// <summary>
    /// Call order: refuse an existing final path, collect receipts, write the partial archive,
    /// verify it, then move it. cancel is invoked directly along this path, so it must not be null.
    /// The final path is created only after the whole check passes.
    /// </summary>
    public static void ZipVerified(string staging,string partial,string final,System.Func<bool> cancel,System.Action<string> progress,System.Action partialCreated=null,System.Collections.Generic.IReadOnlyList<FileReceipt> stagedReceipts=null)
    {
        RejectLinks(final);if(System.IO.File.Exists(final)||System.IO.Directory.Exists(final))throw new System.IO.IOException("Export already exists.");
        var receipts=CollectInputs(staging,cancel,progress,stagedReceipts);WriteZip(staging,partial,receipts,cancel,progress,partialCreated);VerifyZip(partial,receipts,cancel,progress);
        if(cancel())throw new System.OperationCanceledException();System.IO.File.Move(partial,final);
    }
    /// <summary>
    /// Receipts that carry an archive entry go first, unchanged. Receipts for staged files are
    /// keyed by StagedPath, and ToDictionary throws if two share a path. Every other staging file
    /// is hashed fresh, and transportFile is left out.
    /// </summary>
    internal static System.Collections.Generic.List<FileReceipt> CollectInputs(string staging,System.Func<bool> cancel,System.Action<string> progress,System.Collections.Generic.IReadOnlyList<FileReceipt> stagedReceipts,string transportFile=null)
    {
        var files=new System.Collections.Generic.List<FileReceipt>(
            stagedReceipts?.Where(receipt=>receipt.archiveEntry!=null)??new System.Collections.Generic.List<FileReceipt>());
        var stagedByPath=stagedReceipts?.Where(receipt=>receipt.archiveEntry==null).ToDictionary(
            receipt=>receipt.StagedPath,
            StringComparer.Ordinal);
        foreach(string file in Files(staging))
        {
            // The 100000 limit also counts the receipts added from archive entries.
            if(files.Count>=100000)throw new System.IO.IOException("Archive file count limit reached.");
            if(cancel())throw new System.OperationCanceledException();
            var length=new System.IO.FileInfo(file).Length;var relative=Relative(staging,file);if(relative==transportFile)continue;
            if(stagedByPath != null&&stagedByPath.TryGetValue(relative,out var receipt))
            {
                // A reused receipt keeps its earlier hash, so only its length is checked here.
                // VerifyZip compares the content later.
                if(receipt.bytes!=length)throw new System.IO.IOException("Staged file changed before compression: "+receipt.path);
                files.Add(receipt);stagedByPath.Remove(relative);continue;
            }
            files.Add(new FileReceipt{path=relative,bytes=length,sha256=Hash(file,cancel,progress)});
        }
        // Any staged receipt still left over had no file in staging.
        if(stagedByPath?.Count>0)throw new System.IO.IOException("Staged file is missing: "+stagedByPath.Values.First().path);
        return files;
    }
    internal static void WriteZip(string staging,string path,System.Collections.Generic.IReadOnlyList<FileReceipt> receipts,System.Func<bool> cancel,System.Action<string> progress=null,System.Action created=null)
    {
        RejectLinks(path);
        // CreateNew fails if the partial file already exists. created runs once the file exists on
        // disk.
        using(var output=new System.IO.FileStream(path,System.IO.FileMode.CreateNew,System.IO.FileAccess.ReadWrite,System.IO.FileShare.None))
        { created?.Invoke();using(var zip=new System.IO.Compression.ZipArchive(output,System.IO.Compression.ZipArchiveMode.Create,leaveOpen:true))foreach(var receipt in receipts)WriteEntry(zip,staging,receipt,cancel,progress);output.Flush(true); }
    }
    internal static void WriteEntry(System.IO.Compression.ZipArchive zip,string staging,FileReceipt receipt,System.Func<bool> cancel,System.Action<string> progress=null)
    {
        if(cancel())throw new System.OperationCanceledException();
        // Entries ending in ".zip" are stored without compression; all others use Optimal.
        var entry=zip.CreateEntry(receipt.path,receipt.path.EndsWith(".zip",System.StringComparison.OrdinalIgnoreCase)?System.IO.Compression.CompressionLevel.NoCompression:System.IO.Compression.CompressionLevel.Optimal);
        // Streams that cannot seek, such as archive entries, are checked for extra data by trying
        // to read one more byte after the bounded copy.
        using(var input=receipt.Open(staging)){using(var output=entry.Open()) { if(input.CanSeek&&input.Length!=receipt.bytes)throw new System.IO.IOException("Staged file changed before compression.");CopyBounded(input,output,receipt.bytes,cancel,progress,"Compressing "+receipt.path);if(input.CanSeek?input.Length!=receipt.bytes:input.ReadByte()!=-1)throw new System.IO.IOException("Staged file changed during compression.");
        }}
    }
    /// <summary>
    /// The equal counts together with the seen set mean every receipt maps to its own entry. Each
    /// entry's uncompressed length and hash must then match its receipt.
    /// </summary>
    internal static void VerifyZip(string path,System.Collections.Generic.IReadOnlyList<FileReceipt> receipts,System.Func<bool> cancel,System.Action<string> progress=null)
    {
        using(var zip=System.IO.Compression.ZipFile.OpenRead(path)) {
            if(zip.Entries.Count!=receipts.Count)throw new System.IO.IOException("ZIP entry count mismatch.");
            var seen=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);var buffer=new byte[BufferSize];
            foreach(var receipt in receipts) {
                if(cancel())throw new System.OperationCanceledException();var entry=zip.GetEntry(receipt.path);if(entry==null||!seen.Add(entry.FullName)||entry.Length!=receipt.bytes)throw new System.IO.IOException("ZIP entry mismatch.");
                using(var input=entry.Open())if(Hash(input,cancel,progress,buffer)!=receipt.sha256)throw new System.IO.IOException("ZIP hash mismatch.");
            }
        }
    }
    /// <summary>
    /// For generation 3 this gives "_main.3.ok", "_main.3.fwl2", "_main.3.db2" and
    /// "_main.3.chunks".
    /// </summary>
    internal static string[] WorldHeaders(uint generation) { var prefix="_main."+generation;return new[]{prefix+".ok",prefix+".fwl2",prefix+".db2",prefix+".chunks"}; }
    /// <summary>
    /// Returns the number of distinct chunk names referenced by the generation, after confirming
    /// that each of those files exists and is not empty.
    /// </summary>
    public static int VerifyWorld(string directory,uint generation,System.Action<string> warning=null,long? worldUid=null)
    { var chunks=WorldChunks(directory,generation,warning,worldUid); VerifyChunks(directory,chunks); return chunks.Count; }
    internal static System.Collections.Generic.IReadOnlyCollection<string> WorldChunks(string directory,uint generation,System.Action<string> warning,long? worldUid)
    {
        return WorldChunks(generation,
            name=>System.IO.File.OpenRead(System.IO.Path.Combine(directory,name)),
            name=>{var info=new System.IO.FileInfo(System.IO.Path.Combine(directory,name));return info.Exists?info.Length:0;},
            warning,
            worldUid);
    }
    internal static System.Collections.Generic.IReadOnlyCollection<string> WorldChunks(uint generation,System.Func<string,System.IO.Stream> open,
        System.Func<string,long> lengthOf,System.Action<string> warning,long? worldUid)
    {
        var prefix="_main."+generation;
        // A header that is missing or empty fails here, before any file is parsed.
        foreach(string header in WorldHeaders(generation)) if(lengthOf(header)==0)throw new System.IO.IOException("Committed world generation is missing "+System.IO.Path.GetExtension(header));
        // The marker file must be exactly 4 bytes and hold the Int32 42.
        using(var marker=new System.IO.BinaryReader(open(prefix+".ok")))if(lengthOf(prefix+".ok")!=4||marker.ReadInt32()!=42)throw new System.IO.IOException("Invalid save commit marker.");
        using(var meta=new System.IO.BinaryReader(open(prefix+".fwl2")))
        {
            // The first Int32 must equal the file length minus those 4 bytes, and must be at least
            // 4. The next Int32 must be 42.
            int length=meta.ReadInt32();if(length<4||length!=lengthOf(prefix+".fwl2")-4||meta.ReadInt32()!=42)throw new System.IO.IOException("Invalid world metadata envelope.");
            // Two strings and an Int32 are skipped to reach the Int64 compared with worldUid. The
            // comparison is made only when worldUid is given.
            meta.ReadString();meta.ReadString();meta.ReadInt32();long uid=meta.ReadInt64();if(worldUid!=null&&worldUid.Value!=uid)throw new System.IO.IOException("Staged metadata belongs to another world.");
        }
        using(var db=new System.IO.BinaryReader(open(prefix+".db2")))if(db.ReadInt32()!=42)throw new System.IO.IOException("Unsupported DB2 format.");
        var names=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        using(var map=new System.IO.BinaryReader(open(prefix+".chunks"))) {
            if(map.ReadUInt16()!=42)throw new System.IO.IOException("Unsupported chunk mapping format.");
            int declared=map.ReadInt32();int referenced=map.ReadInt32();
            // The file must be exactly 10 header bytes (UInt16 + Int32 + Int32) plus 11 bytes per
            // record (UInt16 + Byte + UInt32 + Int32). Example: 2 records give 32 bytes.
            if(declared<0||referenced<0||referenced>99996||lengthOf(prefix+".chunks")!=10+referenced*11L)throw new System.IO.IOException("Invalid chunk mapping size.");
            long total=0;
            for(int i=0;i<referenced;i++) {
                ushort x=map.ReadUInt16();byte layer=map.ReadByte();uint stamp=map.ReadUInt32();int objects=map.ReadInt32();if(objects<0)throw new System.IO.IOException("Invalid chunk object count.");total+=objects;
                // The two bytes of x become two-digit hex. Example: x=0x0102, layer 0, stamp 7
                // gives "01_02__0_7.chunk".
                string name=(x>>8).ToString("x2")+"_"+((x&255).ToString("x2"))+"__"+layer+"_"+stamp+".chunk";
                if(!names.Add(name))
                    throw new System.IO.IOException("Referenced world chunk is duplicated: "+name);
            }
            // A mismatch between the summed object counts and the declared count only warns.
            // Duplicate or malformed records throw.
            if(total!=declared)warning?.Invoke("Chunk mapping header object count differs from serialized chunks (" +declared+" versus "+total+
                "). Native resizing can cause this; all referenced chunk files are present.");
            return names;
        }
    }
    /// <summary>
    /// Each referenced chunk must exist in directory and be longer than zero bytes.
    /// </summary>
    internal static void VerifyChunks(string directory,System.Collections.Generic.IReadOnlyCollection<string> names)
    {
        foreach(string name in names){string path=System.IO.Path.Combine(directory,name);if(!System.IO.File.Exists(path)||new System.IO.FileInfo(path).Length==0)throw new System.IO.IOException("Referenced world chunk missing: "+name);}
    }
}
