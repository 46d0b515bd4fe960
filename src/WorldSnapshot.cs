/*
 * Takes a confirmed copy of the hosted world's save. A WorldSnapshot either adopts a save already
 * running or starts one, and TryPrepare is polled until that save ends with the expected save
 * number. Copy then lazily writes the header and chunk files from local disk or cloud storage into
 * a target folder. A shared SaveTracker counts save starts through ZNet.WorldSaveStarted, and any
 * change in that count after confirmation aborts the copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Splatform;

namespace ValheimLogExporter {
/// <summary>
/// TryPrepare sets its step to the phase in progress before each throw, so a caller that catches
/// the exception can tell where preparation stopped.
/// </summary>
internal enum WorldSnapshotStep { Prepare, WaitForSave, Save, ConfirmSave, Copy, SaveTimedOut, Pack }

internal sealed class WorldSnapshot {
/// <summary>
/// Every save start raises attempt. The expected save number is recorded only when a host world is
/// known and not already saving, and otherwise stays null, which later fails confirmation.
/// </summary>
internal sealed class SaveTracker : IDisposable {
private ZNet owner; private World world; private uint? generation; private volatile int attempt;
internal int Attempt { get { return attempt; } }
internal SaveTracker() { ZNet.WorldSaveStarted += SaveStarted; }
public void Dispose() { ZNet.WorldSaveStarted -= SaveStarted; }
internal uint? Expected(ZNet net, World active) { return owner != net || world != active ? (uint?)null : generation; }
/// <summary>
/// When the host or world has changed, tracking is cleared. If a world was being tracked, attempt
/// is also raised so any snapshot waiting on it fails its attempt checks.
/// </summary>
internal void ForgetOtherWorld() { if (owner != ZNet.instance || world != ZNet.GetWorldIfIsHost()) { if (owner != null) attempt++; owner = null; world = null; generation = null; } }
private void SaveStarted() {
attempt++; generation = null;
try {
owner = ZNet.instance; world = ZNet.GetWorldIfIsHost();
// Expects the next save number, so a current number of 41 means the finished save must report 42.
if (owner && world != null && !owner.IsSaving()) generation = SaveSystem.GetSaveNumber() + 1;
} catch (Exception) {}
}
}

internal const string WaitingStatus = "Waiting for world save...";
private const double WaitSeconds = 120.0;
/// <summary>
/// Monotonic seconds from Stopwatch ticks, unaffected by wall-clock changes.
/// </summary>
internal static double Now { get { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; } }

private readonly SaveTracker saves; private readonly ZNet net; private readonly World world;
private readonly long uid; private int waitingAttempt; private int copyAttempt;
private uint? expected; private double? deadline; private string directory, worldName;
private uint generation; internal bool Reused { get; private set; } private FileHelpers.FileSource source;
internal bool InCloud { get { return source == FileHelpers.FileSource.Cloud; } }

/// <summary>
/// The ZNet, world and uid are fixed at construction, and OwnsWorld later compares against them.
/// </summary>
internal WorldSnapshot(SaveTracker saves, double now) { this.saves = saves; net = ZNet.instance; world = ZNet.GetWorldIfIsHost(); uid = world != null ? world.m_uid : 0; WatchActiveSave(now); }

private void WatchActiveSave(double now) {
if (!deadline.HasValue && net && net.IsSaving()) TrackSave(now, true);
}
/// <summary>
/// Sets a deadline 120 seconds out, for example now 1000 gives 1120. It also stores the current
/// attempt count, so any later save start is detected.
/// </summary>
private void TrackSave(double now, bool reused) { Reused = reused; deadline = now + WaitSeconds; waitingAttempt = saves.Attempt; expected = saves.Expected(net, world); }
private bool OwnsWorld() { return net && net == ZNet.instance && net.IsServer() && world != null && world == ZNet.GetWorldIfIsHost() && world.m_uid == uid; }

/// <summary>
/// Returns false while the save is still running and true once it is confirmed. Every failure
/// throws instead.
/// </summary>
internal bool TryPrepare(double now, Action<string> progress, out WorldSnapshotStep step) {
step = WorldSnapshotStep.Prepare;
if (!OwnsWorld()) throw new InvalidOperationException("The exporting world is no longer active on this host.");
WatchActiveSave(now);
if (!deadline.HasValue) {
// HardSaveBlock is read by reflection, and a true result means the game refuses a save right now.
var block = AccessTools.Method(typeof(ZNet), "HardSaveBlock");
if (block == null) throw new InvalidOperationException("The native world-save cooldown check is unavailable.");
if ((bool)block.Invoke(net, null)) { step = WorldSnapshotStep.WaitForSave; throw new InvalidOperationException("The world save is on cooldown."); }
if (!net.EnoughDiskSpaceAvailable(out _, false, null)) throw new ExportDiskSpaceException("The game reports insufficient world-save space.");
progress("Saving world...");
step = WorldSnapshotStep.Save;
// The tracker's count must rise during net.Save; an unchanged count means no save began.
int before = saves.Attempt; net.Save(false, false, false);
if (saves.Attempt == before) throw new IOException("Valheim did not start a world save.");
TrackSave(now, false);
}
step = WorldSnapshotStep.ConfirmSave;
if (waitingAttempt != saves.Attempt) throw new IOException("Another world save started while waiting.");
// A running save is polled until the deadline passes. The status text depends on whether the save
// was adopted or started here.
if (net.IsSaving()) { step = WorldSnapshotStep.WaitForSave; if (now >= deadline.Value) { step = WorldSnapshotStep.SaveTimedOut; throw new TimeoutException("The world save took too long."); } progress(Reused ? WaitingStatus : "Saving world..."); return false; }
generation = SaveSystem.GetSaveNumber();
var flag = AccessTools.Field(typeof(SaveSystem), "s_saving");
// The save counts as finished only if SaveSystem's private s_saving flag is clear, the host is
// idle, and the save number equals the expected one. A null expectation never matches.
if (flag == null || (bool)flag.GetValue(null) || net.IsSaving() || generation != expected || !OwnsWorld())
throw new IOException("A completed save of this world was not confirmed.");
step = WorldSnapshotStep.Copy;
// Source, name, directory and the attempt baseline are captured here, and CheckCopy compares
// against that baseline for the whole copy.
source = world.m_fileSource; worldName = world.m_name; directory = world.GetSaveDirectory(source); copyAttempt = saves.Attempt;
return true;
}

/// <summary>
/// An iterator: nothing runs until it is enumerated, and each relative file name is yielded after
/// that file is written.
/// </summary>
internal IEnumerable<string> Copy(string target, string output, Func<bool> cancel, Action<FileReceipt> fileVerified = null) {
CheckCopy(cancel);
Directory.CreateDirectory(target);
if (InCloud) {
foreach (var part in CopyCloud(target, output, cancel)) yield return part;
} else {
ArchiveCore.RejectLinks(directory);
// A trailing separator is added so a sibling such as "C:\w2" does not match the directory "C:\w".
string fullDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
if (Path.GetFullPath(target).StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase)) throw new IOException("Export folder is inside the world directory.");
foreach (var part in CopyFiles(target, output, cancel, name => new FileInfo(Path.Combine(directory, name)).Length,
(name,bytes) => { string hash = ArchiveCore.CopyExact(Path.Combine(directory, name), Path.Combine(target, name), bytes, cancel); fileVerified?.Invoke(new FileReceipt { path = name, bytes = bytes, sha256 = hash }); })) yield return part;
}
CheckCopy(cancel);
}

/// <summary>
/// Arguments are evaluated lazily, so the chunk list is requested with target only after every
/// header has been copied there.
/// </summary>
private IEnumerable<string> CopyFiles(string target, string output, Func<bool> cancel, Func<string, long> length, Action<string, long> copy) {
foreach (var name in CopyNames(ArchiveCore.WorldHeaders(generation), output, cancel, length, copy)) yield return name;
foreach (var name in CopyNames(ArchiveCore.WorldChunks(target, generation, null, uid), output, cancel, length, copy)) yield return name;
}
private IEnumerable<string> CopyNames(IEnumerable<string> names, string output, Func<bool> cancel, Func<string, long> length, Action<string, long> copy) {
// Each file is checked for cancellation and change, must be non-empty, and needs that many bytes
// free in output before it is copied.
foreach (var name in names) { CheckCopy(cancel); long bytes = length(name); if (bytes <= 0) throw new IOException("Required world file is empty: " + name); ArchiveCore.Space(output, bytes); copy(name, bytes); yield return name; }
}
private IEnumerable<string> CopyCloud(string target, string output, Func<bool> cancel) {
string[] files = FileHelpers.GetFiles(source, directory, null, null);
// An empty listing, a null listing or more than 100000 files aborts the capture.
if (files == null || files.Length == 0 || files.Length > 100000) throw new IOException("Cloud world enumeration failed or exceeded the file limit.");
// For example, a directory of "\worlds\" gives the prefix "worlds/".
string prefix = directory.Replace('\\', '/').Trim('/') + "/";
var paths = new Dictionary<string, string>(StringComparer.Ordinal);
foreach (string raw in files) {
string normalized = raw.Replace('\\', '/').TrimStart('/');
if (!normalized.StartsWith(prefix, StringComparison.Ordinal)) throw new IOException("Cloud path is outside this world.");
// Relative names go through SafeRelative, and Dictionary.Add throws if two cloud paths map to the
// same name.
paths.Add(ArchiveCore.SafeRelative(normalized.Substring(prefix.Length)), raw);
}
var storage = AccessTools.Property(typeof(FileHelpers), "CloudStorage");
var read = storage != null ? storage.PropertyType.GetMethod("ReadFile") : null;
if (read == null) throw new IOException("Native cloud reader unavailable.");
// A name missing from the listing fails, and any file over 256 MiB raises the dedicated exception.
foreach (string part in CopyFiles(target, output, cancel,
name => { if (!paths.TryGetValue(name, out string path)) throw new IOException("Required world file missing: " + name); long length = checked((long)FileHelpers.GetFileSize(path, this.source)); if (length > 256L * 1024L * 1024L) throw new CloudWorldFileTooLargeException(); return length; },
(name,length) => {
// Local save data is mounted only around the reflective ReadFile call. The bytes come back through
// the second argument and must match the size measured before.
byte[] content = ArchiveCore.ReadMounted(() => FileHelpers.Mount(SaveDataAccess.Local), () => { var payload = storage.GetValue(null, null); object[] arguments = { paths[name], null }; bool ok = (bool)read.Invoke(payload, arguments); byte[] bytes = arguments[1] as byte[]; if (!ok || bytes == null || bytes.Length != length) throw new IOException("Cloud file read failed or changed size."); return bytes; }, () => FileHelpers.Unmount(UnmountMode.Default));
// Write only after the native reader supplied expected bytes.
File.WriteAllBytes(Path.Combine(target, name), content);
}))
yield return part;
string[] after = FileHelpers.GetFiles(source, directory, null, null);
// The listing is taken again afterwards, and the sorted file set must be unchanged.
if (after == null || !files.OrderBy(f => f).SequenceEqual(after.OrderBy(f => f))) throw new IOException("Cloud world file set changed during capture.");
}
private void CheckCopy(Func<bool> cancel) {
if (cancel != null && cancel()) throw new OperationCanceledException();
if (copyAttempt != saves.Attempt) throw new IOException("The world or save changed while copying.");
}
/// <summary>
/// The capture time uses the round-trip "o" format in UTC.
/// </summary>
internal object Evidence() { return new { requested = true, included = true, worldName = worldName, worldUid = uid, saveNumber = generation, reusedSave = Reused, capturedUtc = DateTime.UtcNow.ToString("o"), source = source.ToString() }; }
}
}
