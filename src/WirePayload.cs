/*
 * Wraps one export frame of raw bytes for network transfer and rejects any frame larger than
 * MaximumBytes when it is built, written or read.
 */
namespace ValheimLogExporter {
public sealed class WirePayload : ISerializableParameter {
public const int MaximumBytes = TransferProtocol.ChunkSize + 512;
public byte[] Bytes { get; private set; }
public WirePayload() {}
public WirePayload(byte[] bytes) { if (bytes == null || bytes.Length > MaximumBytes) throw new System.IO.IOException("Invalid export frame size."); Bytes = bytes; }
public void Serialize(ref ZPackage package) { if (Bytes == null || Bytes.Length > MaximumBytes) throw new System.IO.IOException("Invalid export frame size."); package.Write(Bytes); }
/// <summary>
/// The data left must hold an int length plus at most MaximumBytes of body. The declared length
/// must also equal exactly the bytes remaining, so a frame with trailing or missing data is refused
/// before and after the array is read.
/// </summary>
public void Deserialize(ref ZPackage package) { int remaining = package.Size() - package.GetPos(); if (remaining < 4 || remaining > MaximumBytes + 4) throw new System.IO.IOException("Invalid export frame envelope."); int length = package.ReadInt(); if (length < 0 || length > MaximumBytes || length != package.Size() - package.GetPos()) throw new System.IO.IOException("Invalid export frame size."); Bytes = package.ReadByteArray(length); if (Bytes.Length != length) throw new System.IO.EndOfStreamException("Incomplete export frame."); }
}
}
