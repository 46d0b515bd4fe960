/*
 * Copies already-compressed ZIP entries into a new archive without recompressing them. The
 * constructor opens and optionally verifies a source archive. Index then walks its local headers
 * and central directory byte by byte, checking that both agree with what ZipArchive reports, and
 * yields a Payload per entry. Write lays out new local headers, raw entry data, a central
 * directory and an end record, with no ZIP64 support. Payloads seek the shared source stream, so
 * the CompressedZip must stay undisposed until Write has finished copying.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ValheimLogExporter {
    sealed class CompressedZip : IDisposable {
        /// <summary>
        /// The second argument makes decoding throw on invalid bytes, so a malformed entry name
        /// makes Index give up instead of comparing a replaced string.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false, true);
        readonly FileStream stream;
        internal readonly ZipArchive Archive;
        internal CompressedZip(string path, Func<bool> cancel, long? length = null, string hash = null) {
            ArchiveCore.RejectLinks(path);
            stream = File.OpenRead(path);
            try {
                // When an expected length is given, both the size and the hash must match it
                // before the archive is trusted; hashing moves the stream, hence the reset.
                if (length.HasValue && (stream.Length != length.Value ||
                        ArchiveCore.Hash(stream, cancel, null) != hash))
                    throw new IOException("Server download changed before export.");
                stream.Position = 0;
                Archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
            } catch { stream.Dispose(); throw; }
        }
        internal Dictionary<ZipArchiveEntry, Payload> Index(Func<bool> cancel) {
            // Reading Entries parses the central directory first; the stream is then rewound so
            // the local headers can be walked from offset 0.
            ReadOnlyCollection<ZipArchiveEntry> directory = Archive.Entries; stream.Position = 0;
            Dictionary<ZipArchiveEntry, Payload> result = new Dictionary<ZipArchiveEntry, Payload>();
            using (BinaryReader zip = new BinaryReader(stream, Utf8, true)) try {
                foreach (ZipArchiveEntry entry in directory) {
                    if (cancel()) throw new OperationCanceledException();
                    long headerOffset = stream.Position;
                    // Every entry must follow the previous one with nothing in between, in
                    // central-directory order; any gap, reordering or bad signature returns null.
                    if (zip.ReadUInt32() != 0x04034b50) return null;
                    zip.ReadUInt16(); ushort flags = zip.ReadUInt16(), method = zip.ReadUInt16();
                    // Only flag bits 1, 2 and 11 are allowed, which excludes a trailing data
                    // descriptor; only stored or deflate data is accepted.
                    if ((flags & ~2054) != 0 || (method != 0 && method != 8)) return null;
                    uint modified = zip.ReadUInt32(), crc = zip.ReadUInt32();
                    uint compressed = zip.ReadUInt32(), size = zip.ReadUInt32();
                    int nameSize = zip.ReadUInt16(), extraSize = zip.ReadUInt16();
                    // The all-ones sizes used by ZIP64 are rejected, and sizes and name must equal
                    // what ZipArchive read from the central directory.
                    if (compressed == uint.MaxValue || size == uint.MaxValue ||
                        compressed != entry.CompressedLength || size != entry.Length ||
                        Utf8.GetString(zip.ReadBytes(nameSize)) != entry.FullName) return null;
                    // Data starts after the name, which the previous line already consumed, plus
                    // the extra field.
                    long start = stream.Position + extraSize;
                    if (start + compressed > stream.Length) return null;
                    result.Add(entry, new Payload(stream, headerOffset, start, method, modified, crc,
                                                  compressed, size));
                    stream.Position = start + compressed;
                }
                foreach (ZipArchiveEntry entry in directory) {
                    if (cancel()) throw new OperationCanceledException();
                    Payload payload = result[entry];
                    if (zip.ReadUInt32() != 0x02014b50) return null;
                    // Skips version made by, version needed and flags.
                    stream.Position += 6;
                    if (zip.ReadUInt16() != payload.Method || zip.ReadUInt32() != payload.Modified ||
                        zip.ReadUInt32() != payload.Crc || zip.ReadUInt32() != payload.Compressed ||
                        zip.ReadUInt32() != payload.Size) return null;
                    int nameSize = zip.ReadUInt16(), extraSize = zip.ReadUInt16(), commentSize = zip.ReadUInt16();
                    // The disk number must be 0.
                    if (zip.ReadUInt16() != 0) return null;
                    // Skips internal and external attributes.
                    stream.Position += 6;
                    if (zip.ReadUInt32() != payload.HeaderOffset ||
                        Utf8.GetString(zip.ReadBytes(nameSize)) != entry.FullName) return null;
                    stream.Position += extraSize + commentSize;
                }
                return result;
            } catch (Exception e) when (e is IOException || e is DecoderFallbackException) { return null; }
        }
        internal static void Write(string path, IReadOnlyList<FileReceipt> receipts,
                Func<FileReceipt, Payload> lookup, Func<bool> cancel) {
            ArchiveCore.RejectLinks(path);
            // CreateNew fails if the target already exists.
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (BinaryWriter zip = new BinaryWriter(stream, Utf8, true)) {
                List<Tuple<Payload, byte[], uint>> central =
                    new List<Tuple<Payload, byte[], uint>>(receipts.Count);
                foreach (FileReceipt receipt in receipts) {
                    if (cancel()) throw new OperationCanceledException();
                    Payload payload = lookup(receipt);
                    byte[] name = Utf8.GetBytes(ArchiveCore.SafeRelative(receipt.path));
                    // Each local header's offset is recorded for the central directory; the
                    // checked cast throws once the archive passes 4 GiB.
                    central.Add(Tuple.Create(payload, name, checked((uint)stream.Position)));
                    // The raw compressed bytes are copied as is, so Crc, sizes and method from the
                    // source stay valid.
                    zip.Write(0x04034b50); LocalMetadata(zip, payload, name); zip.Write(name);
                    payload.Copy(stream, cancel);
                }
                uint directory = checked((uint)stream.Position);
                foreach (Tuple<Payload, byte[], uint> entry in central) {
                    if (cancel()) throw new OperationCanceledException();
                    zip.Write(0x02014b50); zip.Write((ushort)20); LocalMetadata(zip, entry.Item1, entry.Item2);
                    // Comment length, then eight zero bytes for disk number and internal and
                    // external attributes, then the local header offset and name.
                    zip.Write((ushort)0); zip.Write(0L); zip.Write(entry.Item3); zip.Write(entry.Item2);
                }
                uint size = checked((uint)stream.Position) - directory;
                // More than 65535 entries overflow here and throw.
                ushort count = checked((ushort)central.Count);
                // The int 0 fills both disk-number fields of the end record; the trailing ushort
                // is an empty comment.
                zip.Write(0x06054b50); zip.Write(0); zip.Write(count); zip.Write(count);
                zip.Write(size); zip.Write(directory); zip.Write((ushort)0);
                stream.Flush(true);
            }
        }
        static void LocalMetadata(BinaryWriter zip, Payload file, byte[] name) {
            // Flag 2048 marks names as UTF-8, and every extra field is written empty.
            zip.Write((ushort)20); zip.Write((ushort)2048); zip.Write(file.Method); zip.Write(file.Modified);
            zip.Write(file.Crc); zip.Write(file.Compressed); zip.Write(file.Size);
            zip.Write(checked((ushort)name.Length)); zip.Write((ushort)0);
        }
        public void Dispose() { Archive.Dispose(); stream.Dispose(); }

        internal sealed class Payload {
            private readonly Stream source;
            private readonly long start;
            internal readonly long HeaderOffset;
            internal readonly ushort Method;
            internal readonly uint Modified, Crc, Compressed, Size;
            internal Payload(Stream source, long headerOffset, long start, ushort method,
                             uint modified, uint crc, uint compressed, uint size) {
                this.source = source; HeaderOffset = headerOffset; this.start = start;
                Method = method; Modified = modified; Crc = crc; Compressed = compressed; Size = size;
            }
            internal void Copy(Stream output, Func<bool> cancel) {
                source.Position = start;
                ArchiveCore.CopyBounded(source, output, Compressed, cancel, null, "Writing ZIP", null);
            }
            internal long Footprint(string name) {
                // Output bytes for one entry: 30 for the local header, 46 for the central header,
                // the name twice, plus the data; for a 5-byte name and 100 compressed bytes that
                // is 76 + 10 + 100 = 186, not counting the end record.
                return 76 + 2L * Utf8.GetByteCount(name) + Compressed;
            }
        }
    }
}
