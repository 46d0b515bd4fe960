/*
 * Collects one diagnostics export into a hidden staging directory and publishes it as a reserved
 * archive name. The constructor reserves the name, records manifest identity and plugin data, and
 * pins game logs, exporter journals and plugin config files. TryIncludeWorld is then polled until
 * it returns true, Stage copies and verifies every pinned file, and WriteZip merges any server
 * result before packing. Each failure becomes an Issues entry, a world or server omission status,
 * or a retry without the failing part; it never aborts the whole export. Dispose always deletes
 * the staging directory and releases the reserved name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValheimLogExporter {
  internal sealed partial class Capture: IDisposable {
    /// <summary>
    /// User-facing status lines; WaitForWorld and the timeout text are also reused when the server
    /// reports the same world stages.
    /// </summary>
    private const string WorldUnavailable = "World files unavailable.";
    private const string WaitForWorld = WorldUnavailable + "\nWait a moment and try again.";
    private const string WorldSaveTimeout = "World files skipped. The save took too long." +
                                            "\nTry again once it finishes.";
    private const string FreeClientSpace = "Free up disk space on this computer and try again.";
    /// <summary>
    /// Archive prefix for game logs; Summarize looks for this same prefix to decide whether any
    /// game log was captured.
    /// </summary>
    private const string GameLogPath = "logs/bepinex/";
    internal readonly string Staging;
    internal readonly string Final;
    internal readonly Dictionary<string, object> Manifest;
    internal readonly List<string> Issues;
    /// <summary>
    /// Pinned inputs as (source path, archive-relative path, exact); Stage consumes this list once
    /// and then clears it.
    /// </summary>
    private readonly List<Tuple<string, string, bool>> files;
    /// <summary>
    /// Case-insensitive set of archive paths already pinned, so the first source pinned to a path
    /// wins.
    /// </summary>
    private readonly HashSet<string> destinations;
    /// <summary>
    /// Verified copies of pinned files; worldReceipts and serverReceipts stay separate so each can
    /// be dropped on its own when packing has to be retried.
    /// </summary>
    private readonly List<FileReceipt> receipts;
    private readonly List<FileReceipt> worldReceipts;
    private CompressedZip serverArchive;
    private readonly List<FileReceipt> serverReceipts;
    private readonly LocalLogHistory history;
    private readonly LocalLogHistory serverHistory;
    private readonly WorldSnapshot worldSnapshot;
    private readonly bool autoClear;
    private readonly bool ewpRequested;
    private readonly bool serverTransfer;
    private readonly string sessionId;
    private readonly string configDirectory;
    private readonly string ewpDirectory;
    private readonly string clientFpsReport;
    private Dictionary<string, string> ewpData;
    private string clientFpsPath;
    private readonly List<FileReceipt> closedRecordings;
    private readonly List<FileReceipt> closedServerRecordings;
    private readonly List<string> currentRecordings;
    private readonly List<string> earlierRecordings;
    private readonly List<string> unidentifiedRecordings;
    private readonly List<Tuple<string, string>> pluginFiles;
    /// <summary>
    /// Enumerator of an in-progress world copy, kept between TryIncludeWorld calls so a copy can
    /// advance a slice at a time.
    /// </summary>
    private IEnumerator<string> worldCopy;
    /// <summary>
    /// Set once the verified zip step has begun writing the ".partial" file, so Dispose knows that
    /// file belongs to this export.
    /// </summary>
    private bool partialOwned;
    private bool ewpIncluded;
    private bool copyLocalWorld;
    /// <summary>
    /// Volatile so that a thread reading Published sees the write made once packing succeeds.
    /// </summary>
    private volatile bool published;
    private string worldOmissionStatus;
    internal bool WorldRequested;
    internal bool WorldIncluded;
    internal bool Published => published;
    internal bool ServerIncluded { get; private set; }
    internal bool ServerMissing { get; private set; }
    internal bool ServerCanConfirm { get; private set; }
    internal bool WorldSaveReused { get; private set; }
    internal bool IncludesEarlierChat { get; private set; }
    internal bool ReviewBeforeOpening { get; private set; }
    internal int PartCount { get; private set; }
    internal string OmissionStatus { get; private set; }
    internal string LogHistoryError { get; private set; }

    internal Capture(string output, SessionContext session, string character, string journals,
        string[] chatHooks, string[] diagnostics, LocalLogHistory history = null,
        bool autoClear = false, bool ewpRequested = false, LocalLogHistory serverHistory = null,
        bool serverTransfer = false, WorldSnapshot worldSnapshot = null,
        string clientFpsReport = null) {
      Manifest = new Dictionary<string, object>();
      Issues = new List<string>();
      files = new List<Tuple<string, string, bool>>();
      destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      receipts = new List<FileReceipt>();
      worldReceipts = new List<FileReceipt>();
      serverReceipts = new List<FileReceipt>();
      closedRecordings = new List<FileReceipt>();
      closedServerRecordings = new List<FileReceipt>();
      currentRecordings = new List<string>();
      earlierRecordings = new List<string>();
      unidentifiedRecordings = new List<string>();
      pluginFiles = new List<Tuple<string, string>>();
      this.history = history;
      this.serverHistory = serverHistory;
      this.autoClear = autoClear;
      this.ewpRequested = ewpRequested;
      this.serverTransfer = serverTransfer;
      this.worldSnapshot = worldSnapshot;
      // Server transfers never carry a client framerate report, whatever the caller passes.
      this.clientFpsReport = serverTransfer ? null : clientFpsReport;
      WorldRequested = worldSnapshot != null;
      // Links in the output path are rejected before any directory is created under it.
      ArchiveCore.RejectLinks(output);
      Directory.CreateDirectory(output);
      session.Refresh();
      var created = DateTimeOffset.Now;
      // Reserves the final name now so that concurrent exports cannot collide; Dispose releases it
      // in every case.
      Final = LogsetNames.Reserve(output, character, session.WorldName, created, serverTransfer);
      // The dot prefix plus a random name keeps staging separate from published exports in the
      // same output directory.
      Staging = Path.Combine(output, "." + Path.GetRandomFileName());
      try {
        Directory.CreateDirectory(Staging);
        // Stored as null first so the summary keeps its key position; Summarize fills it in later.
        Manifest["summary"] = null;
        Manifest["schema"] = "valheim.logexporter/1";
        Manifest["version"] = ExportPlugin.PluginVersion;
        Manifest["createdUtc"] = created.UtcDateTime.ToString("o");
        Manifest["createdLocal"] = created.ToString("o");
        Manifest["process"] = ExportPlugin.ProcessId;
        Manifest["exportId"] = Guid.NewGuid().ToString("N");
        Manifest["characterName"] = character;
        Manifest["worldName"] = session.WorldName;
        Manifest["session"] = session.Capture();
        Manifest["chatHooks"] = chatHooks;
        sessionId = session.Id;

        Manifest["recentEwpDiagnostics"] = diagnostics;
        // The live Issues list is stored, so problems added after construction still appear when
        // the manifest is written.
        Manifest["issues"] = Issues;
        Manifest["captureScope"] = "Files are opened and verified one at a time. Logs can " +
          "span worlds and sessions. Selected EWP/EWD files and loaded plugin identities " +
          "are included. Character saves and plugin binaries are excluded.";
        Manifest["chatScope"] = "Say and shout are recorded independently of EWP. " +
          "local-request records an attempt to send. local-routed links outgoing packet IDs " +
          "to that send. client-received records a received chat call. server-routed records " +
          "a packet seen by the server. The transcript combines linked sends and infers " +
          "matching remote say deliveries from short runs of consecutive routes. The journal " +
          "keeps each recorded route ID and target. Recording does not certify delivery. " +
          "Whisper and ping are excluded.";
        Manifest["journalRetention"] = "Cleanup covers closed exporter diagnostics with verified " +
          "copies. Server cleanup covers exporter EWP activity traces only. Chat, game logs " +
          "and native EWP logs are copied at their captured length.";
        Manifest["world"] = new { requested = false, included = false };
        Manifest["server"] = new { requested = false, included = false };
        // Takes the current log and its rotated copies: for example, a file named with ".log.1"
        // passes the Contains test even though it has no ".log" extension.
        Try("BepInEx logs", delegate {
          foreach (var log in Directory.EnumerateFiles(Paths.BepInExRootPath,
              "LogOutput*")) {
            if (log.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                log.Contains(".log.")) {
              Pin(log, GameLogPath + Path.GetFileName(log), false);
            }
          }
        });
        // Exporter journals are mapped through JournalPath, which drops non-.jsonl files; the
        // "client" subdirectory is skipped whenever no local history is supplied.
        AddTree(journals, "logs/exporter", null, false, null,
          history == null ? LogSegment.ClientFolder : null, JournalPath);

        var plugins = new List<object>();
        // ToArray snapshots the loaded plugin table before iterating it.
        foreach (var plugin in BepInEx.Bootstrap.Chainloader.PluginInfos.Values.ToArray()) {
          // A plugin without an instance is still listed, with null assembly name and MVID and no
          // disk hash.
          var assembly = plugin.Instance == null ?
            null : plugin.Instance.GetType().Assembly;
          plugins.Add(new {
            guid = plugin.Metadata.GUID,
            name = plugin.Metadata.Name,
            version = plugin.Metadata.Version.ToString(),
            assemblyName = assembly == null ? null : assembly.GetName().Name,
            mvid = assembly == null ? null :
              assembly.ManifestModule.ModuleVersionId.ToString("D")
          });
          if (assembly != null && !string.IsNullOrEmpty(assembly.Location)) {
            pluginFiles.Add(Tuple.Create(plugin.Metadata.GUID, assembly.Location));
          }
          // Only these three plugins have their config files pinned, marked exact because they are
          // project settings.
          if (plugin.Metadata.GUID == "expand_world_prefabs" ||
              plugin.Metadata.GUID == "expand_world_data" ||
              plugin.Metadata.GUID == "com.alberel.valheimlogexporter") {
            var instance = plugin.Instance;
            if (instance != null && File.Exists(instance.Config.ConfigFilePath)) {
              Pin(instance.Config.ConfigFilePath,
                "config/" + Path.GetFileName(instance.Config.ConfigFilePath), true);
            }
          }
        }
        Manifest["plugins"] = plugins;
        Manifest["pluginIdentityScope"] = "Loaded assembly MVIDs and separately observed " +
          "disk SHA-256 hashes; neither proves successful plugin initialization.";
        // Records the identity of the assembly that defines ZNet, for comparison with the plugin
        // identities.
        var native = typeof(ZNet).Assembly;
        Manifest["nativeAssembly"] = new {
          name = native.GetName().Name,
          mvid = native.ManifestModule.ModuleVersionId.ToString("D"),
          assemblyVersion = native.GetName().Version.ToString()
        };

        configDirectory = Paths.ConfigPath;
        // Default project root; replaced below when the loaded EWP assembly exposes a non-blank
        // base directory.
        var root = Path.Combine(configDirectory, "expand_world");
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
            "expand_world_prefabs", out var ewp) && ewp.Instance != null) {
          var assembly = ewp.Instance.GetType().Assembly;
          Try("EWP directory", delegate {
            var field = assembly.GetType("Service.Yaml", false)?.GetField("BaseDirectory",
              BindingFlags.Static | BindingFlags.Public);
            if (field?.GetValue(null) is string commonRoot &&
                !string.IsNullOrWhiteSpace(commonRoot)) {
              root = commonRoot;
            }
          });
          // Copies the dictionary during construction so that Stage can serialize it later without
          // reading the plugin's live state again; a missing field becomes an issue.
          Try("EWP in-memory data", delegate {
            var field = assembly.GetType("Service.DataStorage", false)?.GetField("Database",
              BindingFlags.Static | BindingFlags.NonPublic);
            if (!(field?.GetValue(null) is Dictionary<string, string> database)) {
              throw new InvalidOperationException(
                "This EWP build does not expose the expected data dictionary.");
            }
            ewpData = new Dictionary<string, string>(database);
          });
        }
        ewpDirectory = root;
        Manifest["ewpDirectory"] = root;
      } catch {
        try { Dispose(); } catch {}
        throw;
      }
    }

    /// <summary>
    /// Extension filter for project trees; the comparison ignores case, so ".YAML" also matches.
    /// </summary>
    private static bool IsProjectFile(string path) {
      var extension = Path.GetExtension(path).ToLowerInvariant();
      return extension == ".yaml" || extension == ".yml" || extension == ".cfg" ||
             extension == ".blueprint" || extension == ".vbuild";
    }

    /// <summary>
    /// Maps a path relative to the journal root to its archive name. A "client/" or
    /// "server-traces/" prefix is removed and replaced through LogSegment.SealedPath; a result that
    /// does not end in .jsonl returns null, and AddTree then skips the file.
    /// </summary>
    private static string JournalPath(string path) {
      if (path.StartsWith("client/", StringComparison.Ordinal)) {
        path = LogSegment.SealedPath(path.Substring("client/".Length));
      } else if (path.StartsWith("server-traces/", StringComparison.Ordinal)) {
        path = LogSegment.SealedPath(path.Substring("server-traces/".Length));
      }
      if (!path.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase)) {
        return null;
      }
      return path;
    }

    /// <summary>
    /// Turns any failure into an Issues entry labelled with the step name, but lets cancellation
    /// through so the whole export stops.
    /// </summary>
    private void Try(string label, Action capture) {
      try {
        capture();
      } catch (OperationCanceledException) {
        throw;
      } catch (Exception error) {
        Issues.Add(label + ": " + error.Message);
      }
    }

    private void Pin(string source, string relative, bool exact) {
      // The limit is checked before the duplicate test, so once 10,000 files are pinned even a
      // duplicate path throws.
      if (files.Count >= 10000) {
        throw new IOException("Report input limit reached (10,000 files).");
      }
      if (!destinations.Add(relative)) {
        return;
      }
      files.Add(Tuple.Create(source, ArchiveCore.SafeRelative(relative), exact));
    }

    /// <summary>
    /// Pins every readable file under root at logical/relative. Only the first unreadable or
    /// unmappable file is reported, as a single issue per tree, and a missing root adds nothing.
    /// </summary>
    private void AddTree(string root, string logical, Func<string, bool> include, bool exact,
        Func<bool> cancel, string skipDirectory = null, Func<string, string> mapPath = null) {
      string skipped = null;
      Try(logical, delegate {
        if (!Directory.Exists(root)) {
          return;
        }
        foreach (var path in ArchiveCore.Files(root, skipDirectory, delegate(
            string unreadable, Exception error) {
          skipped = skipped ?? Path.GetFileName(unreadable) + ": " + error.Message;
        }, cancel)) {
          if (include != null && !include(path)) {
            continue;
          }
          string relative;
          try {
            relative = ArchiveCore.Relative(root, path);
          } catch (IOException error) {
            skipped = skipped ?? Path.GetFileName(path) + ": " + error.Message;
            continue;
          }
          if (mapPath != null) {
            relative = mapPath(relative);
          }
          if (relative != null) {
            Pin(path, logical + "/" + relative, exact);
          }
        }
      });
      if (skipped != null) {
        Issues.Add(logical + ": " + skipped);
      }
    }

    /// <summary>
    /// Called repeatedly: false means "call again", true means world handling is finished or
    /// deferred. A failed preparation is recorded and returns true; cloud worlds are copied now in
    /// small slices, and local worlds are only flagged for Stage to copy in one go.
    /// </summary>
    internal bool TryIncludeWorld(Func<bool> cancel, Action<string> progress) {
      if (worldSnapshot == null) {
        return true;
      }
      if (worldCopy != null) {
        return CopyWorld(cancel, progress, true);
      }
      var step = WorldSnapshotStep.Prepare;
      try {
        if (!worldSnapshot.TryPrepare(WorldSnapshot.Now, progress, out step)) {
          return false;
        }
      } catch (Exception error) {
        WorldFailed(step, error);
        return true;
      }
      if (worldSnapshot.InCloud) {
        return CopyWorld(cancel, progress, true);
      }
      copyLocalWorld = true;
      return true;
    }

    /// <summary>
    /// The first call only creates the copy enumerator, and an incremental caller gets false
    /// straight away. Later incremental calls advance it until the time budget runs out. The
    /// manifest evidence and WorldIncluded are set only after the enumeration finishes.
    /// </summary>
    private bool CopyWorld(Func<bool> cancel, Action<string> progress, bool incremental = false) {
      var local = Path.Combine(Staging, "world");
      try {
        if (worldCopy == null) {
          progress("Copying world files...");
          worldCopy = worldSnapshot.Copy(local, Path.GetDirectoryName(Final), cancel,
            delegate(FileReceipt receipt) {
              // Receipts are prefixed here so that world files sit under "world/" beside the other
              // archive entries.
              receipt.path = "world/" + receipt.path;
              worldReceipts.Add(receipt);
            }).GetEnumerator();
          if (incremental) {
            return false;
          }
        }
        // Budget for one incremental call, measured with WorldSnapshot.Now so the calling loop is
        // not blocked for long.
        double deadline = WorldSnapshot.Now + 0.004;
        while (worldCopy.MoveNext()) {
          if (incremental && WorldSnapshot.Now >= deadline) {
            return false;
          }
        }
        worldCopy.Dispose();
        worldCopy = null;
        Manifest["world"] = worldSnapshot.Evidence();
        WorldIncluded = true;
        WorldSaveReused = worldSnapshot.Reused;
      } catch (Exception error) {
        // Cleanup runs before cancellation is rethrown, so a cancelled copy leaves no
        // half-populated world receipts.
        worldCopy?.Dispose();
        worldCopy = null;
        worldReceipts.Clear();
        if (error is OperationCanceledException) {
          throw;
        }
        WorldFailed(WorldSnapshotStep.Copy, error);
      }
      return true;
    }

    /// <summary>
    /// Writes the failure three ways: a manifest world record with the full exception text, an
    /// Issues line, and the short status later shown in the summary.
    /// </summary>
    private void WorldFailed(WorldSnapshotStep step, Exception error) {
      var details = error.ToString();
      Manifest["world"] = new {
        requested = true,
        included = false,
        stage = step.ToString(),
        reason = error.Message,
        exception = details
      };
      Issues.Add("World snapshot omitted during " + step + ": " + error.Message);
      worldOmissionStatus = WorldFailureStatus(step, error, details);
    }

    /// <summary>
    /// A disk-space failure gets its message first, whatever the step. After that the step chooses
    /// the text, and the Save step checks the stack trace for a known index failure so it can
    /// suggest a restart.
    /// </summary>
    private string WorldFailureStatus(WorldSnapshotStep step, Exception error, string details) {
      if (error is ExportDiskSpaceException) {
        return "World files skipped.\n" + (serverTransfer ?
          "Free up disk space on the server and try again." : "Free up disk space and try again.");
      }
      switch (step) {
      case WorldSnapshotStep.WaitForSave:
        return WaitForWorld;
      case WorldSnapshotStep.SaveTimedOut:
        return WorldSaveTimeout;
      case WorldSnapshotStep.Save:
        var argument = error as ArgumentOutOfRangeException;
        if (argument != null && argument.ParamName == "index" &&
            details.Contains("ZDOID.GetUserID") &&
            details.Contains("ExpandWorld.Prefab.ServerSideData.BuildSaveSnapshot")) {
          return WorldUnavailable + (serverTransfer ?
            "\nRestart the server and try again." : "\nRestart Valheim and try again.");
        }
        return "Valheim could not save the world.";
      case WorldSnapshotStep.ConfirmSave:
        return "World save could not be confirmed.";
      case WorldSnapshotStep.Copy:
        if (error is CloudWorldFileTooLargeException) {
          return "A Steam Cloud world file is too large.\n" + (serverTransfer ?
            "Use a local save on the server." : "Use a local save to include the world.");
        }
        return "World files could not be copied.";
      }
      return WorldUnavailable;
    }

    /// <summary>
    /// One-shot collection pass: it runs any deferred local world copy, adds project trees, writes
    /// the in-memory and framerate extras, then copies each pinned file. The finally clears the pin
    /// list, so a second call copies nothing.
    /// </summary>
    internal void Stage(Func<bool> cancel, Action<string> progress) {
      try {
        if (cancel()) {
          throw new OperationCanceledException();
        }
        if (copyLocalWorld) {
          CopyWorld(cancel, progress);
        }
        // Removes world files left by a failed copy so they cannot be packed without a matching
        // receipt.
        if (worldSnapshot != null && !WorldIncluded) {
          var skippedWorld = Path.Combine(Staging, "world");
          if (Directory.Exists(skippedWorld)) {
            Directory.Delete(skippedWorld, true);
          }
        }

        progress("Collecting logs and project files...");
        // EWP logs are pinned non-exact; the project tree below skips its "logs" subdirectory so
        // those files are not pinned twice.
        AddTree(Path.Combine(ewpDirectory, "logs"), "logs/ewp", null, false, cancel);
        AddTree(ewpDirectory, "config/expand_world", IsProjectFile, true, cancel, "logs");
        AddTree(Path.Combine(configDirectory, "data"), "config/data", IsProjectFile, true,
          cancel);
        AddTree(Path.Combine(configDirectory, "PlanBuild"), "config/PlanBuild", IsProjectFile,
          true, cancel);
        AddTree(Path.Combine(configDirectory, "blueprints"), "config/blueprints",
          IsProjectFile, true, cancel);
        if (ewpData != null) {
          Try("EWP in-memory data", delegate {
            var json = Path.Combine(Staging, "ewp-in-memory.json");
            try {
              File.WriteAllText(json, JsonConvert.SerializeObject(ewpData,
                Newtonsoft.Json.Formatting.Indented));
            } catch {
              // A half-written JSON file is removed before the error reaches Try, which records it
              // as an issue.
              File.Delete(json);
              throw;
            }
            Manifest["ewpDataScope"] = "Read-only main-thread copy of EWP's profile-global " +
              "data dictionary. Disk files and world save are captured separately; no atomic " +
              "transaction is claimed.";
          });
          ewpData = null;
        }
        // Only IOException is turned into an issue here; any other write error ends the staging
        // pass.
        if (clientFpsReport != null) {
          var file = Path.Combine(Staging, FramerateRecorder.FileName);
          try {
            File.WriteAllText(file, clientFpsReport);
            clientFpsPath = FramerateRecorder.FileName;
          } catch (IOException error) {
            File.Delete(file);
            Issues.Add("Client framerate: " + error.Message);
          }
        }
        var timer = System.Diagnostics.Stopwatch.StartNew();
        long nextProgress = 0;
        for (int i = 0; i < files.Count; i++) {
          if (cancel()) {
            throw new OperationCanceledException();
          }
          // nextProgress starts at zero, so the first file always reports, and after that at most
          // one message goes out every 250 ms.
          if (timer.ElapsedMilliseconds >= nextProgress) {
            progress("Collecting file " + (i + 1) + " of " + files.Count + "...");
            nextProgress = timer.ElapsedMilliseconds + 250;
          }
          var item = files[i];
          // Staged names count only successful receipts, so a failed file's name is reused by the
          // next file once its partial copy is deleted.
          var staged = "f" + receipts.Count.ToString(CultureInfo.InvariantCulture);
          try {
            var exporterJournal = item.Item2.StartsWith(LocalLogHistory.ArchivePrefix,
              StringComparison.Ordinal);
            var source = item.Item1;
            // An open segment that was sealed after pinning is found again by its sealed name.
            if (exporterJournal && LogSegment.IsOpen(source) && !File.Exists(source)) {
              source = LogSegment.SealedPath(source);
            }
            // A closed recording known to the server history belongs to it; otherwise the local
            // history decides. Recordings are always copied exact, and retirement data is looked
            // up only for segments that are no longer open.
            bool serverRecording = exporterJournal && serverHistory != null &&
              serverHistory.IsClosedRecording(source);
            var retirementHistory = serverRecording ? serverHistory : history;
            bool recording = serverRecording ||
              (exporterJournal && history != null && history.IsClosedRecording(source));
            var retired = exporterJournal && !LogSegment.IsOpen(source) ?
              retirementHistory?.Retired(item.Item2) : null;
            using (var pinned = new PinnedFile(source, item.Item2, item.Item3 || recording)) {
              var receipt = pinned.Copy(Staging, cancel, retired, staged);
              if (receipt == null) {
                continue;
              }
              if (exporterJournal) {
                IndexRecording(receipt, cancel);
              }
              // Only non-empty closed recordings are passed to the later history update.
              if (recording && receipt.bytes > 0) {
                (serverRecording ? closedServerRecordings : closedRecordings).Add(receipt);
              }
              receipts.Add(receipt);
            }
          } catch (OperationCanceledException) {
            throw;
          } catch (Exception error) {
            Issues.Add(item.Item2 + ": " + error.Message);
            var partial = Path.Combine(Staging, staged);
            if (File.Exists(partial)) {
              File.Delete(partial);
            }
          }
        }
        if (pluginFiles.Count > 0) {
          progress("Checking installed mods...");
        }
        // Hashes each loaded plugin file on disk; a plugin whose file cannot be hashed adds an
        // issue and is left out of the list.
        var diskIdentities = new List<object>();
        foreach (var plugin in pluginFiles) {
          if (cancel()) {
            throw new OperationCanceledException();
          }
          try {
            diskIdentities.Add(new {
              guid = plugin.Item1,
              fileName = Path.GetFileName(plugin.Item2),
              sha256 = ArchiveCore.Hash(plugin.Item2, cancel)
            });
          } catch (OperationCanceledException) {
            throw;
          } catch (Exception error) {
            Issues.Add("Plugin disk identity " + plugin.Item1 + ": " + error.Message);
          }
        }
        Manifest["pluginDiskFiles"] = diskIdentities;
        Manifest["pinnedInputs"] = receipts;
        Manifest["stagedUtc"] = DateTime.UtcNow.ToString("o");
      } finally {
        files.Clear();
      }
    }

    /// <summary>
    /// Returns null for a line that is not valid JSON, so callers treat a damaged line as having no
    /// fields.
    /// </summary>
    private static JObject ReadRecording(string line) {
      try {
        return JObject.Parse(line);
      } catch (JsonException) {
        return null;
      }
    }

    /// <summary>
    /// Returns only string tokens; numbers, objects and missing values all give null.
    /// </summary>
    private static string Text(JToken value) {
      return value == null || value.Type != JTokenType.String ? null : (string)value;
    }

    /// <summary>
    /// Sorts a staged recording by the "process" field of its first line: empty or unreadable goes
    /// to unidentified, the current ProcessId goes to current, any other value to earlier. EWP
    /// journals are also scanned for activity from this session until one is found.
    /// </summary>
    private void IndexRecording(FileReceipt receipt, Func<bool> cancel) {
      var path = receipt.path;
      using (var lines = File.ReadLines(Path.Combine(Staging,
          receipt.StagedPath)).GetEnumerator()) {
        bool hasFirstLine = lines.MoveNext();
        var first = hasFirstLine ? Text(ReadRecording(lines.Current)?["process"]) : null;
        if (hasFirstLine && !ewpIncluded &&
            (first == null || first == ExportPlugin.ProcessId) &&
            path.StartsWith("logs/exporter/ewp-", StringComparison.Ordinal)) {
          do {
            if (cancel()) {
              throw new OperationCanceledException();
            }
            // A cheap substring test skips parsing lines that cannot carry this session's id.
            if (lines.Current.IndexOf(sessionId, StringComparison.Ordinal) < 0) {
              continue;
            }
            var line = ReadRecording(lines.Current);
            // Activity counts only when session, process and kind all match and "data" is an
            // object, for example {"session":S,"process":P,"kind":"ewp","data":{}}.
            if (Text(line?["session"]) == sessionId &&
                Text(line?["process"]) == ExportPlugin.ProcessId &&
                Text(line?["kind"]) == "ewp" && line["data"] is JObject) {
              ewpIncluded = true;
              break;
            }
          } while (lines.MoveNext());
        }
        (string.IsNullOrEmpty(first) ? unidentifiedRecordings :
          first == ExportPlugin.ProcessId ? currentRecordings :
          earlierRecordings).Add(path);
      }
    }

    /// <summary>
    /// Derives the export outcome and the user-facing omission text from the final world, server,
    /// EWP and game-log state, then writes the summary block at the top of the manifest.
    /// </summary>
    private void Summarize(JObject server, JObject serverSummary, string chatPath) {
      var serverEwp = serverSummary?["ewpActivity"] as JObject;
      // Server EWP activity is used only when both of its flags are real booleans.
      JObject serverActivity = serverEwp?["requested"]?.Type == JTokenType.Boolean &&
        serverEwp["included"]?.Type == JTokenType.Boolean ? serverEwp : null;
      bool serverRequested = (bool?)server["requested"] ?? false;
      bool worldMissing = WorldRequested && !WorldIncluded;
      ServerMissing = serverRequested && !ServerIncluded;
      bool serverSnapshot = ServerIncluded || Text(server["version"]) != null;
      bool worldContext = worldSnapshot != null || serverSnapshot;
      var localLogs = receipts.Where(entry => entry.bytes > 0 &&
        entry.path.StartsWith(GameLogPath, StringComparison.Ordinal)).Select(
        entry => entry.path).ToArray();
      // True when no non-empty game log was copied under GameLogPath.
      bool localGameLogs = localLogs.Length == 0;
      bool serverGameLogsUnavailable = ServerIncluded &&
        serverSummary?["gameLogs"] is JArray logs && logs.Count == 0;
      // && binds tighter than ||, so a missing world matters here only when some world context
      // exists, and missing server files only when there is server snapshot data.
      ReviewBeforeOpening = (worldMissing && worldContext || ServerMissing && serverSnapshot) ||
        localGameLogs || serverGameLogsUnavailable;
      bool ewpMissing = ewpRequested && !ewpIncluded;
      bool serverEwpMissing = ServerIncluded &&
        (bool?)serverActivity?["requested"] == true &&
        (bool?)serverActivity["included"] == false;
      string serverReason = Text(server["reason"]);
      bool partial = Issues.Count > 0 || worldMissing || ServerMissing || ewpMissing ||
        serverEwpMissing || localGameLogs || serverGameLogsUnavailable;

      var omissions = new List<string>();
      // A server omission reason takes the place of the world omission line, because of the
      // else-if.
      if (ServerMissing) {
        if (!string.IsNullOrWhiteSpace(serverReason)) {
          omissions.Add(serverReason.Trim().Replace('\r', ' ').Replace('\n', ' '));
        }
      } else if (worldMissing) {
        omissions.Add(worldOmissionStatus ?? WorldUnavailable);
      }
      if (localGameLogs && !serverTransfer) {
        omissions.Add("Local game log unavailable.");
      }
      // On a server transfer the local logs are the server's, so their absence is reported as a
      // server log gap.
      if (serverGameLogsUnavailable || (localGameLogs && serverTransfer)) {
        omissions.Add("Server game log unavailable.");
      }
      if (ewpMissing) {
        omissions.Add(serverRequested ? "No local EWP activity from this session." :
          "No EWP activity from this session.");
      }
      if (serverEwpMissing) {
        omissions.Add("No EWP activity from the server session.");
      }
      // Falls back to a generic pointer only when issues exist and no other line explains them.
      if (!ServerMissing && omissions.Count == 0 && Issues.Count != 0) {
        omissions.Add("See manifest.json for capture warnings.");
      }
      OmissionStatus = omissions.Count == 0 ? null : string.Join("\n", omissions);
      Manifest["summary"] = new {
        world = Manifest["worldName"],
        createdLocal = Manifest["createdLocal"],
        runningExporterVersion = ExportPlugin.PluginVersion,
        outcome = partial ? "partial" : "complete",
        worldFiles = new {
          requested = WorldRequested,
          included = WorldIncluded,
          path = WorldIncluded ?
            (worldSnapshot != null ? "world/" : "server/world/") : null,
          detail = !worldMissing ? null : worldOmissionStatus ?? WorldUnavailable
        },
        serverFiles = new {
          requested = serverRequested,
          included = ServerIncluded,
          path = ServerIncluded ? "server/" : null,
          detail = serverReason,
          ewpActivity = ServerIncluded ? serverActivity : null
        },
        ewpActivity = new { requested = ewpRequested, included = ewpIncluded },
        chatTranscript = chatPath,
        clientFramerate = clientFpsPath,
        currentLaunchRecordings = currentRecordings.OrderBy(path => path,
          StringComparer.Ordinal).ToArray(),
        earlierLaunchRecordings = earlierRecordings.OrderBy(path => path,
          StringComparer.Ordinal).ToArray(),
        unidentifiedRecordings = unidentifiedRecordings.OrderBy(path => path,
          StringComparer.Ordinal).ToArray(),
        gameLogs = localLogs
      };
    }

    /// <summary>
    /// Opens and checks the server archive, then hashes each non-world entry in place without
    /// extracting it. A readable server manifest.json supplies the details returned to the caller.
    /// Any failure other than cancellation drops the whole server part and returns null.
    /// </summary>
    private JObject StageServer(JObject server, Func<bool> cancel, Action<string> progress) {
      var archive = Path.Combine(Staging, "server.zip");
      try {
        // The cast gives a nullable bool, and ! and ?? together make staging go ahead only when
        // "included" is explicitly true; a missing or false value removes the archive.
        if (!(bool?)server["included"] ?? true) {
          RemoveServerArchive();
          return null;
        }
        progress("Checking server files...");
        // The expected size defaults to -1 when the server result gives none.
        serverArchive = new CompressedZip(archive, cancel, (long?)server["bytes"] ?? -1L,
          Text(server["sha256"]));
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in serverArchive.Archive.Entries) {
          if (cancel()) {
            throw new OperationCanceledException();
          }
          // Entries with an empty name are directory entries and are skipped; a duplicate
          // normalized path makes Add throw, which drops the server part.
          if (entry.Name.Length != 0) {
            entries.Add(ArchiveCore.SafeRelative(entry.FullName), entry);
          }
          if (entries.Count > 100000) {
            throw new IOException("Archive file count limit reached.");
          }
        }
        // World entries are left out here and staged only when the world evidence is verified
        // below.
        var allNames = entries.Keys.Where(
          name => !name.StartsWith("world/", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (allNames.Length == 0) {
          throw new IOException("The server archive contains no diagnostics.");
        }

        Action<IEnumerable<string>> stage = delegate(IEnumerable<string> names) {
          foreach (var name in names) {
            if (cancel()) {
              throw new OperationCanceledException();
            }
            var entry = entries[name];
            using (var source = entry.Open())
            using (var sha256 = SHA256.Create()) {
              // Copying into Stream.Null hashes at most the declared length, and the extra
              // ReadByte catches an entry whose data runs past that length.
              ArchiveCore.CopyBounded(source, Stream.Null, entry.Length, cancel, null, name, sha256);
              if (source.ReadByte() != -1) {
                throw new IOException("Invalid server entry size: " + name);
              }
              serverReceipts.Add(new FileReceipt {
                path = "server/" + name, archiveEntry = entry, bytes = entry.Length,
                sha256 = ArchiveCore.FinishHash(sha256)
              });
            }
          }
        };
        stage(allNames);
        JObject details = null;
        Try("Server capture details", delegate {
          // The manifest is read from its receipt rather than from disk; a missing or invalid one
          // only adds an issue and leaves details null.
          using (var reader = new StreamReader((serverReceipts.FirstOrDefault(
              file => string.Equals(file.path, "server/manifest.json",
                StringComparison.OrdinalIgnoreCase)) ??
              throw new IOException("Server manifest.json is missing.")).Open(Staging))) {
            using (var json = new JsonTextReader(reader)) {
              details = JObject.Load(json);
            }
          }
        });
        var serverWorld = details?["world"] as JObject;
        // Server world files are staged only for a world request with no local snapshot, and only
        // when the server reports a boolean true for world inclusion.
        bool stageServerWorld = WorldRequested && worldSnapshot == null &&
          serverWorld?["included"]?.Type == JTokenType.Boolean && (bool)serverWorld["included"];
        if (stageServerWorld) {
          var before = serverReceipts.Count;
          try {
            var session = JObject.FromObject(Manifest["session"]);
            stage(WorldEvidence.Files(entries, serverWorld,
              ChatTranscript.Number(session["worldUid"])));
            WorldIncluded = true;
          } catch (OperationCanceledException) {
            throw;
          } catch (Exception error) {
            // Rolls back just the world receipts, so the rest of the server diagnostics stay
            // included.
            serverReceipts.RemoveRange(before, serverReceipts.Count - before);
            worldOmissionStatus = "Server world files could not be verified.";
            serverWorld["stage"] = "VerifyServerWorld";
            serverWorld["reason"] = error.Message;
            Issues.Add("Server world files omitted: " + error.Message);
          }
        }
        // Confirmation needs parsed details and, when a server world was expected, its successful
        // inclusion.
        ServerCanConfirm = details != null && (!stageServerWorld || WorldIncluded);
        ServerIncluded = true;
        return details;
      } catch (OperationCanceledException) {
        throw;
      } catch (Exception error) {
        RemoveServerArchive();
        serverReceipts.Clear();
        server["included"] = false;
        server["reason"] = "Server files could not be read.";
        Issues.Add("Server files: " + error.Message);
        return null;
      }
    }

    private void RemoveServerArchive() {
      serverArchive?.Dispose();
      serverArchive = null;
      try {
        File.Delete(Path.Combine(Staging, "server.zip"));
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
    }

    /// <summary>
    /// Merges the server's view into the manifest and rebuilds the summary. The packing retry calls
    /// it again with changed state, so it recomputes its outputs each time.
    /// </summary>
    private void DescribeExport(JObject server, JObject details, Func<bool> cancel,
        bool includeChat) {
      var serverIssues = details?["issues"] as JArray;
      if (serverIssues != null && serverIssues.Count != 0) {
        Issues.Add("Server capture reported " + serverIssues.Count +
          " issue(s). See server/manifest.json.");
      }
      var serverSummary = details?["summary"] as JObject;
      if (WorldRequested && worldSnapshot == null) {
        // Without a local snapshot, the server's world record becomes the manifest's world entry,
        // updated with this export's inclusion result.
        var serverWorld = details?["world"] as JObject ?? new JObject();
        serverWorld["requested"] = true;
        serverWorld["included"] = WorldIncluded;
        serverWorld["location"] = WorldIncluded ? "server/world/" : null;
        Manifest["world"] = serverWorld;
        WorldSaveReused = WorldIncluded && serverWorld["reusedSave"]?.Type == JTokenType.Boolean &&
          (bool)serverWorld["reusedSave"];
        // When no local status exists, the server's summary detail is used first, then a status
        // derived from the server's reported stage.
        if (!WorldIncluded && worldOmissionStatus == null) {
          var detail = Text((serverSummary?["worldFiles"] as JObject)?["detail"]);
          var stage = Text(serverWorld["stage"]);
          if (!string.IsNullOrWhiteSpace(detail)) {
            worldOmissionStatus = detail;
          } else if (stage == "SaveTimedOut") {
            worldOmissionStatus = WorldSaveTimeout;
          } else if (stage == "WaitForSave") {
            worldOmissionStatus = WaitForWorld;
          }
        }
      }
      Manifest["worldRequested"] = WorldRequested;
      Manifest["worldIncluded"] = WorldIncluded;
      // A requested but missing world with no explanation is recorded as an issue.
      if (WorldRequested && !WorldIncluded && worldOmissionStatus == null) {
        Issues.Add("Requested world files are missing.");
      }
      string chat = includeChat ? WriteChat((details?["session"] as JObject), cancel) : null;
      Summarize(server, serverSummary, chat);
    }

    /// <summary>
    /// Stages server files, describes the export, then packs it. Server transfers write a verified
    /// zip directly. Client exports call ShareExport.Save and, if saving fails before Final exists,
    /// retry once without server files or, on low disk space, without the local world. Log history
    /// is updated only after publishing, and its errors never fail the export.
    /// </summary>
    internal string WriteZip(object serverResult, Func<bool> cancel, Action<string> progress,
        bool includeChat = true) {
      var serverRequest = JObject.FromObject(serverResult ?? new { requested = false,
        included = false });
      Manifest["server"] = serverRequest;
      // Issue count before server staging, so the server-less retry can drop issues raised by the
      // server part.
      int issueCount = Issues.Count;
      try {
        var details = StageServer(serverRequest, cancel, progress);
        DescribeExport(serverRequest, details, cancel, includeChat);
        var allFiles = receipts.Concat(worldReceipts);
        if (serverTransfer) {
          progress("Writing server ZIP...");
          var manifest = ShareExport.WriteManifest(Staging, Manifest, cancel);
          // The callback marks the ".partial" file as owned once writing starts, so Dispose
          // removes it if verification or the move to Final fails.
          ArchiveCore.ZipVerified(Staging, Final + ".partial", Final, cancel, null,
            delegate { partialOwned = true; }, allFiles.Append(manifest).ToArray());
          partialOwned = false;
        } else {
          try {
            PartCount = ShareExport.Save(Staging, Final, Manifest,
              allFiles.Concat(serverReceipts).ToArray(), cancel, progress, serverArchive);
          } catch (IOException error) when (ServerIncluded && !File.Exists(Final) &&
              !Directory.Exists(Final)) {
            if (cancel()) {
              throw new OperationCanceledException();
            }
            RemoveServerArchive();
            serverReceipts.Clear();
            // The chat file is rebuilt by DescribeExport from the remaining data.
            File.Delete(Path.Combine(Staging, ChatTranscript.Name));
            ServerCanConfirm = ServerIncluded = false;
            // A world taken from the server goes with it; a local snapshot world is kept.
            if (worldSnapshot == null) {
              WorldSaveReused = WorldIncluded = false;
              worldOmissionStatus = null;
            }
            serverRequest["included"] = false;
            serverRequest["reason"] = error is ExportDiskSpaceException ?
              FreeClientSpace : "Server files could not be packed.";
            Issues.RemoveRange(issueCount, Issues.Count - issueCount);
            Issues.Add("Server files omitted during packing: " + error.Message);
            DescribeExport(serverRequest, null, cancel, includeChat);
            PartCount = ShareExport.Save(Staging, Final, Manifest, allFiles.ToArray(),
              cancel, progress, null);
          } catch (ExportDiskSpaceException error) when (WorldIncluded &&
              worldSnapshot != null && !File.Exists(Final) && !Directory.Exists(Final)) {
            if (cancel()) {
              throw new OperationCanceledException();
            }
            // Drops the local world files and their receipts, records the Pack-stage omission, and
            // saves only the pinned receipts.
            Directory.Delete(Path.Combine(Staging, "world"), true);
            worldReceipts.Clear();
            WorldSaveReused = WorldIncluded = false;
            WorldFailed(WorldSnapshotStep.Pack, error);
            DescribeExport(serverRequest, details, cancel, includeChat);
            PartCount = ShareExport.Save(Staging, Final, Manifest, receipts,
              cancel, progress, null);
          }
        }
        published = true;
      } finally {
        // The server archive handle and file are released whether or not packing succeeded.
        if (serverArchive != null) {
          RemoveServerArchive();
        }
      }
      if (history != null || (!serverTransfer && serverHistory != null)) {
        progress("Export saved. Updating log history...");
        RecordHistory(history, closedRecordings, autoClear, "Local");
        if (!serverTransfer) {
          // Server recordings bundled into a client export are always retired through auto-clear
          // once the export is saved.
          RecordHistory(serverHistory, closedServerRecordings, true, "Server");
        }
      }
      return Final;
    }

    /// <summary>
    /// Applies one history update; a failure is appended to LogHistoryError with its scope instead
    /// of being thrown.
    /// </summary>
    private void RecordHistory(LocalLogHistory target, List<FileReceipt> recordings,
        bool autoClear, string scope) {
      if (target == null) {
        return;
      }
      try {
        target.Record(recordings, autoClear);
      } catch (Exception error) {
        if (LogHistoryError != null) {
          LogHistoryError += "\n";
        }
        LogHistoryError += scope + " log history could not be updated: " + error.Message;
      }
    }

    /// <summary>
    /// Retires server recordings only after this export has been published; errors from the history
    /// update reach the caller.
    /// </summary>
    internal void ConfirmServerExport() {
      if (Published) {
        serverHistory?.Record(closedServerRecordings, true);
      }
    }

    /// <summary>
    /// Safe to call after a failed constructor. It stops any world copy, removes an owned partial
    /// zip and the staging directory, and the finally releases the reserved name even if a delete
    /// throws.
    /// </summary>
    public void Dispose() {
      try {
        files.Clear();
        worldCopy?.Dispose();
        if (partialOwned && File.Exists(Final + ".partial")) {
          File.Delete(Final + ".partial");
        }
        if (Directory.Exists(Staging)) {
          Directory.Delete(Staging, true);
        }
      } finally {
        LogsetNames.Release(Final);
      }
    }
  }
}
