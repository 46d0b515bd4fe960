/*
 * Encodes and decodes one binary frame: version byte 1, a kind byte, length-prefixed UTF-8 id, a
 * 64-bit number, length-prefixed text, then a 32-bit data length and that many bytes. Decode
 * throws IOException for frames that are oversized, truncated, out of range or carry trailing
 * bytes. IsId and IsHash check the format of ids and hashes carried in these fields.
 */
using System.IO;
using System.Text;

namespace ValheimLogExporter
{
  /// <summary>
  /// Versioned, bounded mod-to-mod command/response and file-transfer payloads.
  /// </summary>
  internal static class TransferProtocol
  {
    /// <summary>Largest chunk requested by a share client.</summary>
    internal const int ChunkSize = 32 * 1024;
    /// <summary>Largest archive any protocol packet may serve or commit.</summary>
    internal const long MaxArchive = 16L * 1024 * 1024 * 1024;

    /// <summary>
    /// Encodes a versioned protocol frame.
    /// </summary>
    /// <param name="kind">Frame instruction or stream phase.</param>
    /// <param name="id">Request identifier.</param>
    /// <param name="number">Requested byte offset when present.</param>
    /// <param name="text">Short user-facing reason or commit hash.</param>
    /// <param name="data">Requested chunk bytes.</param>
    /// <returns>Bounded packet payload.</returns>
    internal static byte[] Encode(Kind kind, string id = "", long number = 0, string text = "", byte[] data = null)
    {
      using var stream = new MemoryStream();
      using (var writer = new BinaryWriter(stream, Encoding.UTF8))
      {
        // Decode refuses any version byte other than 1.
        writer.Write((byte)1);
        writer.Write((byte)kind);
        WriteText(writer, id);
        // Decode accepts only values from 0 up to MaxArchive (16 GiB).
        writer.Write(number);
        WriteText(writer, text);
        // A null data array is sent as length 0, so Decode then returns an empty array, never
        // null.
        writer.Write(data is null ? 0 : data.Length);
        if (data is not null) writer.Write(data);
      }
      return stream.ToArray();
    }

    /// <summary>
    /// Parses a bounded protocol packet.
    /// </summary>
    /// <param name="bytes">Received binary packet.</param>
    /// <returns>Decoded protocol data.</returns>
    internal static Frame Decode(byte[] bytes)
    {
      // The largest header is 306 bytes (1 + 1 + 34 + 8 + 258 + 4), so a full 32,768-byte chunk
      // fits inside the 33,280-byte limit.
      if (bytes is null || bytes.Length > ChunkSize + 512) throw new IOException("Oversized frame.");
      using var stream = new MemoryStream(bytes);
      using var reader = new BinaryReader(stream, Encoding.UTF8);
      // Reads past the end throw EndOfStreamException, which is an IOException, so truncated
      // frames fail with the same type.
      if (reader.ReadByte() != 1) throw new IOException("Unsupported protocol.");
      var frame = new Frame
      {
        kind = (Kind)reader.ReadByte(),
        id = ReadText(reader, 32),
        number = reader.ReadInt64(),
        text = ReadText(reader, 256)
      };
      if (frame.id.Length > 32 || frame.text.Length > 256 || frame.number < 0 || frame.number > MaxArchive)
        throw new IOException("Invalid header.");
      int count = reader.ReadInt32();
      // The declared length must equal the bytes remaining, so short data or trailing bytes are
      // both rejected.
      if (count < 0 || count > ChunkSize || count != stream.Length - stream.Position)
        throw new IOException("Invalid chunk length.");
      frame.data = reader.ReadBytes(count);
      return frame;
    }

    private static void WriteText(BinaryWriter writer, string text)
    {
      var bytes = Encoding.UTF8.GetBytes(text);
      // The bound is in bytes, not characters, and fits the 2-byte length prefix.
      if (bytes.Length > 256) throw new IOException("Text too long.");
      writer.Write((ushort)bytes.Length); writer.Write(bytes);
    }

    private static string ReadText(BinaryReader reader, int limit)
    {
      int length = reader.ReadUInt16();
      // Checking against the remaining bytes matters because ReadBytes would otherwise return a
      // shorter array without error.
      if (length > limit || length > reader.BaseStream.Length - reader.BaseStream.Position)
        throw new IOException("Invalid text length.");
      return Encoding.UTF8.GetString(reader.ReadBytes(length));
    }

    internal static bool IsId(string id)
    {
      // Format "N" is exactly 32 hex digits without hyphens, and the parse accepts either letter
      // case.
      return id.Length == 32 && System.Guid.TryParseExact(id, "N", out _);
    }

    internal static bool IsHash(string hash)
    {
      // Accepts only 64 lowercase hex characters, the length of a hex-encoded SHA-256; uppercase
      // letters are rejected.
      if (hash.Length != 64) return false;
      foreach (char character in hash)
        if (!((character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'))) return false;
      return true;
    }

    /// <summary>
    /// Decoded request, header, data, or terminal frame.
    /// </summary>
    internal sealed class Frame
    {
      internal TransferProtocol.Kind kind;
      internal string id;
      internal long number;
      internal string text;
      internal byte[] data;
    }

    /// <summary>
    /// Request instructions and synchronous stream acknowledgements.
    /// </summary>
    internal enum Kind : byte
    {
      /// <summary>
      /// Numbered from Hello = 1 through Wait = 11, one byte each on the wire.
      /// </summary>
      Hello = 1, Ready, Request, Header, Chunk, Next, Commit, Committed, Cancel, Error, Wait
    }
  }
}
