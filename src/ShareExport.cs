/*
 * Turns a staging directory into one or more ZIP parts, each no larger than Limit, and moves the
 * folder of parts to the destination only after every part is written and verified. Save first
 * tries a packed path that reuses compressed payloads from a supplied server ZIP and a fresh local
 * ZIP. If that path reports it cannot be used, ResetPacking wipes its scratch state and SaveParts
 * measures and compresses each file again. Both paths split files too large for one part into
 * hashed pieces and pack entries first-fit with room kept for manifest.json. They repeat until the
 * manifest's size fits the layout it describes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace ValheimLogExporter
{
  /// <summary>
  /// Packs staged exports into size-limited, verified ZIP parts.
  /// </summary>
  internal static class ShareExport
  {
    /// <summary>
    /// Largest size of one written ZIP part.
    /// </summary>
    internal const long Limit = 19500000L;
    /// <summary>
    /// Measured entry bytes packed into each ZIP part.
    /// </summary>
    private const long Capacity = 19499872L;
    /// <summary>
    /// Fixed end-of-central-directory bytes before any ZIP comment.
    /// </summary>
    private const int EndOfCentralDirectoryBytes = 22;
    /// <summary>
    /// Staged relative name of the manifest; it becomes the first entry of the first part and
    /// ResetPacking deletes it.
    /// </summary>
    private const string ManifestName = "manifest.json";

    /// <summary>
    /// Packs a complete safe staging directory into final and numbered ZIP parts.
    /// </summary>
    /// <param name="staging">Directory containing case files, metadata, and the archive manifest.</param>
    /// <param name="final">Destination folder that receives the ZIP parts.</param>
    /// <param name="manifest">Metadata serialized as manifest.json inside each ZIP part.</param>
    /// <param name="pinned">Inputs which must be in the archive exactly as measured.</param>
    /// <param name="cancel">Cooperative cancellation predicate checked between file chunks.</param>
    /// <param name="progress">Receives the label of the current operation.</param>
    /// <param name="server">One complete read-only bounded copy of the server ZIP used to compose a small share with the current files.</param>
    /// <returns>Exact number of ZIP files written.</returns>
    internal static int Save(string staging, string final, Dictionary<string, object> manifest, IReadOnlyList<FileReceipt> pinned, Func<bool> cancel, Action<string> progress, CompressedZip server = null)
    {
      // Parts are built in a scratch folder inside staging, and nothing reaches final before
      // Publish's single move.
      var work = Path.Combine(staging, "_zips");
      // Receipts for members taken from the server ZIP carry an archiveEntry that keys into the
      // server's index; SaveParts later appends to and trims this same list.
      var inputs = ArchiveCore.CollectInputs(staging, cancel, null, pinned,
        "server.zip");
      Directory.CreateDirectory(work);
      try
      {
        // The packed path runs whenever a server ZIP is supplied, or when the raw total already
        // exceeds one part; a small local-only export goes straight to SaveParts.
        if (server is not null ||
            inputs.Sum(static file => file.bytes) > Limit)
        {
          int? attempt = TryPacked(staging, work, final, manifest, inputs,
            server, cancel, progress);
          // null means the packed path gave up before publishing; ResetPacking also deletes _zips,
          // so the work folder is created again before SaveParts.
          if (attempt is int parts) return parts;
          ResetPacking(staging, manifest);
          Directory.CreateDirectory(work);
        }
        return SaveParts(staging, work, final, manifest, inputs, cancel,
          progress);
      }
      catch (IOException)
      {
        // Only IOException triggers cleanup here, and cancellation passes through untouched.
        // Packed-path failures other than PackedUnavailable, such as a split piece over Capacity,
        // also arrive here.
        ResetPacking(staging, manifest);
        throw;
      }
    }

    private static void ResetPacking(string staging,
      Dictionary<string, object> manifest)
    {
      // Removes everything either path may have written, including split pieces, plus the manifest
      // keys they set, so SaveParts starts without stale part names or split descriptions.
      foreach (var name in new[] { "_zips", "_compressed", "_split" })
      {
        var dir = Path.Combine(staging, name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
      }
      // File.Delete does not throw when the manifest was never written.
      File.Delete(Path.Combine(staging, ManifestName));
      manifest.Remove("parts");
      manifest.Remove("splitFiles");
      manifest.Remove("restore");
    }

    private static int? TryPacked(string staging, string work, string final,
      Dictionary<string, object> manifest, List<FileReceipt> inputs,
      CompressedZip server, Func<bool> cancel, Action<string> progress)
    {
      // Preserve an already-valid server ZIP; otherwise spend only bounded
      // archive space to replace complete current local member encodings.
      Dictionary<System.IO.Compression.ZipArchiveEntry, CompressedZip.Payload> serverPayloads = server?.Index(cancel);
      // A server ZIP whose index cannot be built makes the whole packed path unavailable rather
      // than partly reused.
      if (server is not null && serverPayloads is null)
        return null;
      var compact = Path.Combine(staging, "_compressed");
      Directory.CreateDirectory(compact);
      try
      {
        var fresh = inputs.Where(static file =>
          file.archiveEntry is null).ToArray();
        // Space is checked only for files without an archiveEntry, because server members are
        // reused as they are stored; a shortage returns null so Save falls back.
        try { ArchiveCore.Space(compact, fresh.Sum(static file => file.bytes)); }
        catch (ExportDiskSpaceException) { return null; }
        var localZip = Path.Combine(compact, "local.zip");
        progress("Compressing local files...");
        ArchiveCore.WriteZip(staging, localZip, fresh, cancel);
        using var local = new CompressedZip(localZip, cancel);
        var localPayloads = local.Index(cancel);
        // Lookups below by input.path rely on local.zip naming each entry with its staged path.
        // Add throws if a server member shares a path with a local file.
        var payloads = localPayloads?.ToDictionary(
          static pair => pair.Key.FullName, static pair => pair.Value,
          StringComparer.Ordinal);
        if (payloads is null) return null;
        foreach (var source in inputs)
          if (source.archiveEntry is not null)
            payloads.Add(source.path, serverPayloads[source.archiveEntry]);

        // Packed inclusion is all members or none. A payload which cannot
        // fit the normal ZIP window uses the existing bounded spool.
        var packable = new List<FileReceipt>(inputs.Count);
        var leaves = new List<object>();
        var oversized = new List<FileReceipt>();
        string oversizedZip = null;
        try
        {
          foreach (var input in inputs.OrderBy(static input => input.path,
            StringComparer.Ordinal))
          {
            // Footprint is the space the entry would take in a part; anything above Capacity is
            // split into pieces even though its payload is already compressed.
            if (payloads[input.path].Footprint(input.path) <= Capacity)
            {
              packable.Add(input);
              continue;
            }
            // Pieces are plain files under _split, so they are compressed into pieces.zip, and the
            // original member itself is never packed.
            var pieces = Split(staging, input, leaves, cancel);
            packable.AddRange(pieces);
            oversized.AddRange(pieces);
          }
          if (oversized.Count > 0)
          {
            // As with local.zip, a shortage here returns null rather than failing the save.
            ArchiveCore.Space(compact,
              oversized.Sum(static piece => piece.bytes));
            oversizedZip = Path.Combine(compact, "pieces.zip");
            ArchiveCore.WriteZip(staging, oversizedZip, oversized, cancel);
          }
        }
        catch (ExportDiskSpaceException) { return null; }
        using var oversize = oversizedZip is null ? null :
          new CompressedZip(oversizedZip, cancel);
        var overIndex = oversize?.Index(cancel);
        if (oversize is not null)
        {
          // PackedUnavailable is caught at the end of this method, so an unreadable pieces.zip
          // becomes a null result.
          if (overIndex is null) throw new PackedUnavailable();
          foreach (var pair in overIndex)
            payloads.Add(pair.Key.FullName, pair.Value);
        }
        DescribeSplits(manifest, leaves);

        var entries = packable.Select(file => (file, payloads[file.path]
          .Footprint(file.path))).ToList();
        // This is an ordinary IOException, so it escapes TryPacked and aborts the save instead of
        // falling back.
        if (entries.Any(static entry => entry.Item2 > Capacity))
          throw new IOException("A split file piece exceeds the ZIP size limit.");

        string manifestZip = Path.Combine(compact, "manifest.zip");
        CompressedZip indexArchive = null;
        CompressedZip.Payload indexPayload = null;
        FileReceipt indexReceipt = null;
        try
        {
          progress("Preparing ZIP parts...");
          return PackAndWrite(staging, work, final, manifest, entries, cancel,
            progress, receipt =>
            {
              // PackAndWrite may call this several times as the part names change. Each call
              // rebuilds manifest.zip from the newest receipt, and the kept payload is the one
              // written, because the last measured receipt is the one inserted into the first
              // part.
              indexArchive?.Dispose(); indexArchive = null;
              File.Delete(manifestZip);
              ArchiveCore.WriteZip(staging, manifestZip,
                new[] { receipt }, cancel);
              indexArchive = new CompressedZip(manifestZip, cancel);
              // Require one complete central-directory member before
              // trusting its recorded offsets and sizes.
              var index = indexArchive.Index(cancel);
              // SingleOrDefault gives null for an empty index, which falls back to SaveParts.
              var payload = index?.Values.SingleOrDefault();
              if (payload is null) throw new PackedUnavailable();
              indexPayload = payload;
              indexReceipt = receipt;
              return indexPayload.Footprint(receipt.path);
            }, (zip, part) =>
            {
              // Direct compact payloads cannot exceed the ZIP32 entry count field.
              if (part.Count >= ushort.MaxValue) throw new PackedUnavailable();
              // The manifest is matched by reference, not path, so it always uses the latest
              // manifest.zip payload; every other file uses its local, server or piece payload.
              CompressedZip.Write(zip, part, file => ReferenceEquals(file,
                indexReceipt) ? indexPayload : payloads[file.path], cancel);
            }, true);
        }
        finally
        {
          // Disposed only after PackAndWrite returns, because CompressedZip.Write reads the
          // manifest payload from this archive.
          indexArchive?.Dispose();
        }
      }
      catch (PackedUnavailable)
      {
        return null;
      }
    }

    /// <summary>
    /// TryPacked catches this and returns null, which sends Save to SaveParts.
    /// </summary>
    private sealed class PackedUnavailable : IOException { }

    private static int SaveParts(string staging, string work, string final,
      Dictionary<string, object> manifest, List<FileReceipt> inputs,
      Func<bool> cancel, Action<string> progress)
    {
      var finalName = Path.GetFileName(final);
      // The raw total is only a hint. Headers can push barely fitting inputs over Limit, so the
      // written file length decides.
      if (inputs.Sum(static input => input.bytes) <= Limit)
      {
        var name = LogsetNames.PartName(finalName, 1, 1);
        manifest["parts"] = new[] { name };
        // The manifest receipt is appended last, which is why the failure branch removes the final
        // item.
        inputs.Add(WriteManifest(staging, manifest, cancel));
        var one = Path.Combine(work, name);
        progress("Writing ZIP...");
        ArchiveCore.WriteZip(staging, one, inputs, cancel);
        if (new FileInfo(one).Length <= Limit)
        {
          progress("Verifying ZIP...");
          ArchiveCore.VerifyZip(one, inputs, cancel);
          Publish(work, final, cancel);
          return 1;
        }
        File.Delete(one);
        inputs.RemoveAt(inputs.Count - 1);
      }

      progress("Preparing ZIP parts...");
      var entries = new List<(FileReceipt, long)>();
      var pieces = new List<object>();
      foreach (var input in inputs.OrderBy(static file => file.path,
        StringComparer.Ordinal))
      {
        // Measure compresses into a counting stream, so each entry is sized by its real ZIP bytes
        // rather than its raw length.
        var bytes = Measure(staging, input, cancel);
        if (bytes <= Capacity)
        {
          entries.Add((input, bytes));
          continue;
        }
        foreach (var piece in Split(staging, input, pieces, cancel))
        {
          var pieceBytes = Measure(staging, piece, cancel);
          if (pieceBytes > Capacity) throw new IOException("A split file piece exceeds the ZIP size limit.");
          entries.Add((piece, pieceBytes));
        }
      }
      DescribeSplits(manifest, pieces);
      // Measure also sizes the manifest, and WriteZip compresses every file again when the parts
      // are written.
      return PackAndWrite(staging, work, final, manifest, entries, cancel,
        progress, file => Measure(staging, file, cancel),
        (zip, files) => ArchiveCore.WriteZip(staging, zip, files, cancel));
    }

    /// <summary>Finds a manifest name/size pair whose complete packed layout is stable.</summary>
    private static int PackAndWrite(string staging, string work, string final,
      Dictionary<string, object> manifest, List<(FileReceipt File, long Bytes)> entries,
      Func<bool> cancel, Action<string> progress,
      Func<FileReceipt, long> measureIndex,
      Action<string, IReadOnlyList<FileReceipt>> write,
      bool retryWithoutCache = false)
    {
      var name = Path.GetFileName(final);
      long indexSize = 0L;
      // The first layout reserves nothing for the manifest, since its size is known only after the
      // part names, which depend on the part count, are written into it.
      var parts = Pack(entries, indexSize);
      string[] names;
      FileReceipt record;
      long measured;
      while (true)
      {
        if (cancel()) throw new OperationCanceledException();
        names = Enumerable.Range(1, parts.Count)
          .Select(part => LogsetNames.PartName(name, part, parts.Count)).ToArray();
        manifest["parts"] = names;
        record = WriteManifest(staging, manifest, cancel);
        measured = measureIndex(record);
        if (measured > Capacity) throw new IOException(
          "The export manifest exceeds the ZIP size limit.");
        // Only a larger manifest can invalidate a larger packed layout.
        // Restart whenever its valid upper bound is not already covered.
        if (measured <= indexSize + parts[0].Free) break;
        indexSize = measured;
        parts = Pack(entries, indexSize);
      }
      // parts[0].Free already excludes this manifest, so inserting it keeps the first part within
      // Capacity.
      parts[0].Files.Insert(0, record);

      // Needs room for every measured entry, the manifest, and 128 bytes per part, which is the
      // gap between Limit and Capacity. checked turns an overflowing sum into OverflowException.
      // Only the packed path turns a shortage into a fallback.
      try { ArchiveCore.Space(work, checked(entries.Sum(static entry => entry.Bytes) + measured
        + parts.Count * 128L)); }
      catch (ExportDiskSpaceException) when (retryWithoutCache)
      {
        throw new PackedUnavailable();
      }

      // A complete verification precedes any rename.
      for (int p = 0; p < parts.Count; p++)
      {
        // Every part is written and verified before Publish, so an exception here leaves the parts
        // only under staging.
        var zip = Path.Combine(work, names[p]);
        var label = parts.Count == 1 ? "ZIP..." :
          $"ZIP {p + 1} of {parts.Count}...";
        progress("Writing " + label);
        write(zip, parts[p].Files);
        // Capacity excludes the 22-byte end record, so this check on the whole file is the last
        // guard that a part respects Limit.
        if (new FileInfo(zip).Length > Limit)
          throw new IOException("A ZIP part exceeds the size limit.");
        progress("Verifying " + label);
        ArchiveCore.VerifyZip(zip, parts[p].Files, cancel);
      }
      Publish(work, final, cancel);
      return parts.Count;
    }

    /// <summary>
    /// Packs measured entries first-fit while reserving room for the
    /// manifest in the first part.
    /// </summary>
    private static List<Part> Pack(List<(FileReceipt File, long Bytes)> entries, long indexSize)
    {
      // Both callers keep each entry at or below Capacity, and the manifest check keeps indexSize
      // there too, so Free never goes negative.
      var parts = new List<Part> { new Part { Free = Capacity - indexSize } };
      foreach (var entry in entries)
      {
        // First fit in input order. Example: entries of 12,000,000, 10,000,000 and 7,000,000
        // bytes. The 12M entry leaves 7,499,872 free in part 1, the 10M entry opens part 2, and
        // the 7M entry returns to part 1, leaving 499,872.
        var part = parts.Find(candidate => candidate.Free >= entry.Bytes);
        if (part is null) { part = new Part(); parts.Add(part); }
        part.Files.Add(entry.File);
        part.Free -= entry.Bytes;
      }
      return parts;
    }

    private static void DescribeSplits(Dictionary<string, object> manifest, List<object> splitFiles)
    {
      // Without split files the manifest gets neither key, so restore instructions appear only
      // when needed.
      if (splitFiles.Count == 0) return;
      manifest["splitFiles"] = splitFiles;
      manifest["restore"] = "Extract all ZIPs into the same folder. For each split file, " +
        "join the listed pieces in order as binary data at the original path. Check the " +
        "restored size and SHA-256.";
    }

    private static List<FileReceipt> Split(string staging, FileReceipt input, List<object> splitFiles, Func<bool> cancel)
    {
      // Requires space for a full copy, since every piece stays in staging beside the source.
      ArchiveCore.Space(staging, input.bytes);
      // Raw bytes per piece; callers still check each piece's measured ZIP size against Capacity.
      // Example: a 50,000,000-byte file gives pieces of 19,434,464, 19,434,464 and 11,131,072
      // bytes.
      const long pieceSize = 19434464L;
      // Folders are numbered by position in splitFiles, so the second split file writes
      // _split/0002/0001.bin, 0002.bin and so on.
      var directory = "_split/" + (splitFiles.Count + 1).ToString("D4", CultureInfo.InvariantCulture);
      Directory.CreateDirectory(Path.Combine(staging, directory));
      var pieces = new List<FileReceipt>();
      // Hash the source while copying it out in order. A piece is copied as a
      // separate forward read, so no source seek or whole-file read is needed.
      using var source = input.Open(staging);
      using var sourceSha = SHA256.Create();
      // Everything read through this stream updates sourceSha, so the source hash covers exactly
      // the bytes copied into pieces.
      using (var reader = new CryptoStream(source, sourceSha, CryptoStreamMode.Read))
      {
        long remaining = input.bytes;
        while (remaining > 0)
        {
          long bytes = Math.Min(remaining, pieceSize);
          var pieceName = directory + "/" + (pieces.Count + 1).ToString("D4", CultureInfo.InvariantCulture) + ".bin";
          var recordPath = Path.Combine(staging, pieceName);
          // Hash the file as written while it is copied into this piece.
          using (var sha = SHA256.Create())
          {
            // CreateNew throws if a piece file already exists instead of overwriting it.
            using (var output = new FileStream(recordPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
              ArchiveCore.CopyBounded(reader, output, bytes, cancel, null, pieceName, sha);
            pieces.Add(new FileReceipt { path = pieceName, bytes = bytes,
              sha256 = ArchiveCore.FinishHash(sha) });
            remaining -= bytes;
          }
        }
        // The extra ReadByte both detects a source longer than its receipt and reaches end of
        // stream, which completes the CryptoStream hash before it is compared.
        if (reader.ReadByte() != -1 || ArchiveCore.HashHex(sourceSha.Hash) != input.sha256)
          throw new IOException("Staged file changed before splitting: " + input.path);
      }
      // The original path, size and hash are recorded with the piece paths in join order, as the
      // restore text describes.
      splitFiles.Add(new
      {
        path = input.path,
        bytes = input.bytes,
        sha256 = input.sha256,
        pieces = pieces.Select(piece => piece.path).ToArray()
      });
      return pieces;
    }

    /// <summary>Serializes the archive manifest as hashed staged metadata.</summary>
    internal static FileReceipt WriteManifest(string staging, Dictionary<string, object> manifest, Func<bool> cancel)
    {
      if (cancel()) throw new OperationCanceledException();
      var path = Path.Combine(staging, ManifestName);
      // File.Create below truncates any earlier manifest, and the path is passed to
      // ArchiveCore.RejectLinks first.
      ArchiveCore.RejectLinks(path);
      var json = JsonSerializer.CreateDefault();
      json.Formatting = Formatting.Indented;
      using var sha = SHA256.Create();
      // Disposing the writer chain flushes the JSON and finalizes the hash before sha.Hash and the
      // file length are read.
      using (var stream = File.Create(path))
      using (var crypto = new CryptoStream(stream, sha, CryptoStreamMode.Write))
      using (var writer = new StreamWriter(crypto))
        json.Serialize(writer, manifest);
      if (cancel()) throw new OperationCanceledException();
      // The relative path puts manifest.json at the root of the first part.
      return new FileReceipt { path = ManifestName,
        bytes = new FileInfo(path).Length, sha256 = ArchiveCore.HashHex(sha.Hash) };
    }

    // Measures the archive bytes one entry adds, excluding the
    // end-of-central-directory record. Large ZIP inputs count as stored.
    private static long Measure(string staging, FileReceipt file, Func<bool> cancel)
    {
      // ZIP inputs above Limit are counted at raw size instead of being compressed only to measure
      // them.
      if (file.bytes > Limit && file.path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        return file.bytes;
      using var counter = new ZipSize();
      // leaveOpen keeps the counter usable after disposing the archive writes the central
      // directory and end record.
      using (var archive = new System.IO.Compression.ZipArchive(counter,
        System.IO.Compression.ZipArchiveMode.Create, true))
        ArchiveCore.WriteEntry(archive, staging, file, cancel);
      // What remains is the entry's local header, data and central-directory record. Example: a
      // counter length of 1,022 measures 1,000 bytes.
      return counter.Length - EndOfCentralDirectoryBytes;
    }

    /// <summary>Moves the verified parts folder to the chosen destination without copying.</summary>
    private static void Publish(string work, string final, Func<bool> cancel)
    {
      ArchiveCore.RejectLinks(final);
      if (cancel()) throw new OperationCanceledException();
      // Directory.Move renames rather than copies, and it throws if final already exists or is on
      // another volume, so parts never merge into an existing folder.
      Directory.Move(work, final);
    }


    /// <summary>Files of one ZIP part and its remaining measured capacity.</summary>
    private sealed class Part
    {
      internal readonly List<FileReceipt> Files = new List<FileReceipt>();
      /// <summary>
      /// Pack overrides this for the first part to reserve the manifest; later parts start at full
      /// Capacity.
      /// </summary>
      internal long Free = Capacity;
    }

    /// <summary>Discards bytes while preserving the exact position reached by ZipArchive.</summary>
    private sealed class ZipSize : Stream
    {
      /// <summary>
      /// Bytes written so far; it serves as both Length and Position.
      /// </summary>
      private long length;
      /// <summary>Archive measurement is append-only and never reads sizer data.</summary>
      public override bool CanRead => false;
      /// <summary>The measured position is exactly the number of bytes written.</summary>
      public override bool CanSeek => false;
      /// <summary>ZipArchive writes its layout to this counter.</summary>
      public override bool CanWrite => true;
      /// <summary>The last measured archive byte position.</summary>
      public override long Length => length;
      /// <summary>Current append position; assignment is intentionally invalid.</summary>
      public override long Position { get => length; set => throw new NotSupportedException(); }
      /// <summary>Adds accepted bytes to the measured byte position.</summary>
      public override void Write(byte[] buffer, int offset, int count) => length += count;
      /// <summary>No buffered measurement data exists.</summary>
      public override void Flush() { }
      /// <summary>Undefined archive position motion is rejected.</summary>
      public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
      /// <summary>Archive size is measured only by appending, never fixed in advance.</summary>
      public override void SetLength(long value) => throw new NotSupportedException();
      /// <summary>Measurement never reads the partially built archive structure.</summary>
      public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
  }
}
