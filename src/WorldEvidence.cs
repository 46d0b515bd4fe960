/*
 * Checks a received server snapshot archive against the world record in its JSON. It reads the
 * save generation and world ID, makes sure the snapshot belongs to the active world, and returns
 * the header and chunk entry names, each prefixed with "world/", that the archive must contain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ValheimLogExporter {
internal sealed class CloudWorldFileTooLargeException : IOException {
internal CloudWorldFileTooLargeException() : base("A Steam Cloud world file exceeds the exporter's 256 MiB read limit.") {}
}

internal static class WorldEvidence {
/// <summary>
/// Both JSON values must be integer tokens. Only then are they cast, so a string or float fails
/// with a clear message instead of a conversion error.
/// </summary>
internal static IEnumerable<string> Files(Dictionary<string, ZipArchiveEntry> entries, JObject world, long activeWorldUid) {
JToken saveToken = world["saveNumber"]; JToken uidToken = world["worldUid"];
if (saveToken == null || saveToken.Type != JTokenType.Integer || uidToken == null || uidToken.Type != JTokenType.Integer) throw new IOException("Server world generation or ID is missing.");
long saveNumber = (long)saveToken; long ownerUid = (long)uidToken;
if (saveNumber < 0 || saveNumber > uint.MaxValue) throw new IOException("Invalid server world generation.");
// An activeWorldUid of 0 skips the ownership check.
if (activeWorldUid != 0 && ownerUid != activeWorldUid) throw new IOException("Server snapshot belongs to another world.");
uint generation = (uint)saveNumber;
// The callbacks look names up under the "world/" prefix, so chunk discovery reads only from this
// archive.
var chunks = ArchiveCore.WorldChunks(generation, name => OpenEntry(entries, name), name => Present(entries, name), null, ownerUid);
foreach (var required in chunks) if (Present(entries, required) == 0) throw new IOException("Referenced world chunk missing: " + required);
return ArchiveCore.WorldHeaders(generation).Concat(chunks).Select(name => "world/" + name);
}
/// <summary>
/// An absent entry and a zero-length entry both give 0, so the check above treats an empty chunk as
/// missing.
/// </summary>
private static long Present(Dictionary<string, ZipArchiveEntry> entries, string name) { return entries.TryGetValue("world/" + name, out ZipArchiveEntry entry) ? entry.Length : 0; }
private static Stream OpenEntry(Dictionary<string, ZipArchiveEntry> entries, string name) { return entries["world/" + name].Open(); }
}
}
