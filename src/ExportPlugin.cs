/*
 * Gathers diagnostics into export ZIPs by driving everything from Unity's main loop. Awake binds
 * settings and builds the journal, recorders and network helpers, Start registers the console
 * command, and Update and LateUpdate handle session changes, framerate sampling, export and clear
 * polling, chat notices and the menu. An export is a state machine spread across frames:
 * BeginExport sets busy and a cancellation source, a coroutine waits until a Capture can be
 * prepared, and PollExport then moves through world inclusion, background staging, waiting for the
 * server reply and background ZIP writing. Finish resets the shared export fields, and a capture
 * is disposed only after every background task using it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimLogExporter {
/// <summary>
/// Soft dependencies only make BepInEx load this plugin after those plugins when they are
/// installed. The plugin still loads without them.
/// </summary>
[BepInDependency("expand_world_prefabs", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("expand_world_data", BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin("com.alberel.valheimlogexporter", "Valheim Log Exporter", PluginVersion)]
public sealed class ExportPlugin : BaseUnityPlugin {
    /// <summary>
    /// Written into the journal's startup event.
    /// </summary>
    internal const string PluginVersion = "1.0.41";
    /// <summary>
    /// A new random id for each game process, passed to the Journal. The "N" format is 32 hex
    /// digits with no hyphens.
    /// </summary>
    internal static readonly string ProcessId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// status, clearStatus and folderStatus are separate message slots that ReadView combines.
    /// lastExport is the archive path shown and opened by the menu, and lastSession is the session
    /// id it was captured in, which chooses between the "Last export" and "Previous session"
    /// labels.
    /// </summary>
    private string output, serverTransfers, journalDirectory, status, clearStatus, folderStatus, lastExport, lastSession;
    /// <summary>
    /// Volatile because the Stage and WriteZip tasks write progress through callbacks on pool
    /// threads while ReadView reads it on the main thread.
    /// </summary>
    private volatile string progress;
    /// <summary>
    /// publishedMessage is non-null once ShowPublishedExport has run for the current capture. It
    /// stops keepAlive calls and ends the Exporting state in the menu. observedSession holds the
    /// last session id Update saw and is used to detect session changes.
    /// </summary>
    private string publishedMessage, remoteProgress, observedSession;
    private Journal journal;
    private ChatRecorder chat;
    private Diagnostics diagnostics;
    private NetworkExport network;
    private RemoteEwpControl remoteEwp;
    private NativeExportMenu menu;
    /// <summary>
    /// autoClear, recordFramerate and lowFpsThreshold are bound only outside batch mode. Their
    /// reads are null-checked or reached only through the menu or a non-null logHistory, and both
    /// of those exist only outside batch mode.
    /// </summary>
    private ConfigEntry<bool> automaticallyOpen, observeEwp, autoClear, autoClearServer, includeServer, includeWorld,
        recordFramerate;
    private ConfigEntry<int> lowFpsThreshold;
    private FramerateRecorder framerate;
    private bool framerateFocused;
    /// <summary>
    /// logHistory exists only outside batch mode, and a non-null value marks a local client export
    /// in Prepare. serverHistory is built in every mode with the server flag set.
    /// </summary>
    private LocalLogHistory logHistory, serverHistory;
    /// <summary>
    /// One tracker is shared by every WorldSnapshot, so a save already in progress can be reused
    /// instead of starting another.
    /// </summary>
    private WorldSnapshot.SaveTracker worldSaves;
    /// <summary>
    /// Managed thread id captured in Awake. ClientRecording compares against it, so calls from pool
    /// threads never count as client recording.
    /// </summary>
    private int gameThread;
    private EwpActivityObserver ewpObserver;
    /// <summary>
    /// busy runs from BeginExport until Finish and blocks new exports and clearing. waitingServer
    /// is true while a server reply is outstanding. lastExportMissing is set by OpenFolder and
    /// hides the normal status in ReadView.
    /// </summary>
    private bool busy, disposed, menuFailed, waitingServer, lastExportMissing;
    /// <summary>
    /// The current export's Capture. It is null until preparation succeeds, and QueueStagingCleanup
    /// takes it back to null.
    /// </summary>
    private Capture capture;
    /// <summary>
    /// Created in BeginExport and disposed in Finish. A null value means no export is cancellable.
    /// </summary>
    private CancellationTokenSource cancellation;
    /// <summary>
    /// stageJob and zipJob are the thread-pool phases of an export. clearJob runs log clearing and
    /// is polled by PollClear.
    /// </summary>
    private Task stageJob, clearJob;
    private Task<string> zipJob;
    /// <summary>
    /// One session object shared with the chat recorder, observer, network and remote control, so
    /// all of them see the same session id.
    /// </summary>
    private readonly SessionContext session = new SessionContext();
    /// <summary>
    /// Chat messages produced on any code path, shown from Update only once a client chat window
    /// exists.
    /// </summary>
    private readonly Queue<string> notices = new Queue<string>();
    /// <summary>
    /// Either an anonymous placeholder or a RemoteResult. It is handed to WriteZip as a plain
    /// object.
    /// </summary>
    private object serverResult;
    /// <summary>
    /// Session id taken when the export began. Comparing it with the live id detects a world change
    /// and chooses where messages go.
    /// </summary>
    private string captureSession;

    /// <summary>
    /// Builds folder paths under the BepInEx root and binds the settings. Client-only settings and
    /// the local history are skipped in batch mode. The journal, diagnostics, chat recorder and
    /// observer are built in one try block, so a failure leaves that one and every later one null.
    /// Later code reads them through null checks, and the status tells the user that chat recording
    /// is unavailable.
    /// </summary>
    private void Awake() {

        string root = Path.Combine(BepInEx.Paths.BepInExRootPath, "ValheimLogExporter");
        output = Path.Combine(root, "Exports");
        serverTransfers = Path.Combine(root, "ServerTransfers");
        journalDirectory = Path.Combine(root, "logs");
        // Awake runs on Unity's main thread, so this records the game thread.
        gameThread = Thread.CurrentThread.ManagedThreadId;
        if (!Application.isBatchMode) {
            autoClear = Config.Bind("Export", "Auto-clear exported local logs", true,
                "Removes finished local diagnostics after two exports.");
            logHistory = new LocalLogHistory(root, journalDirectory, text => Logger.LogWarning(text), false);
            recordFramerate = Config.Bind("Diagnostics", "Record framerate dips", true,
                "Adds this client's framerate summary and dips to exports. Turning this off clears this session's FPS recording.");
            lowFpsThreshold = Config.Bind("Diagnostics", "Low FPS threshold", FramerateRecorder.DefaultThreshold,
                new ConfigDescription("FPS below which sustained dips are recorded.",
                    new AcceptableValueRange<int>(1, int.MaxValue)));
            framerateFocused = Application.isFocused;
        }
        autoClearServer = Config.Bind("Export", "Auto-clear exported server activity", true,
            "Removes finished server EWP activity traces at least 15 minutes old after two verified host or confirmed admin exports.");
        // Built even in batch mode, because dedicated servers also clear server activity after
        // exports.
        serverHistory = new LocalLogHistory(root, journalDirectory, text => Logger.LogWarning(text), true);
        includeServer = Config.Bind("Export", "Include server logs", true,
            "Include remote server logs when your account has export access.");
        includeWorld = Config.Bind("Export", "Save and include world", true,
            "Wait for a running world save, or start a fresh save when idle.");
        automaticallyOpen = Config.Bind("Export", "Automatically open export folder", true,
            "Open the folder after an export is saved. Client only.");
        observeEwp = Config.Bind("Diagnostics", "Observe EWP rule activity", false,
            "This tracks each EWP rule that triggers and saves the activity in a log.");

        try {
            // ClientRecording is passed as a predicate, so the journal can ask at write time
            // whether this process is a client.
            journal = new Journal(journalDirectory, ProcessId, ClientRecording);
            diagnostics = new Diagnostics(journal, () => session.Id);
            // Registers diagnostics as a BepInEx log listener so it receives every log line.
            // OnDestroy removes it.
            BepInEx.Logging.Logger.Listeners.Add(diagnostics);
            chat = new ChatRecorder(journal, session, text => Logger.LogWarning(text));
            ewpObserver = new EwpActivityObserver(
                journal, session, text => Logger.LogWarning(text), journalDirectory, ClientRecording);
            journal.Write("events", session.Id, new { action = "startup", version = PluginVersion, chatHooks = chat.Hooks });
        } catch (Exception error) {
            status = "Chat recording unavailable. Check LogOutput.log.";
            Logger.LogError("Chat journal could not start: " + error.Message);
        }
        worldSaves = new WorldSnapshot.SaveTracker();
        // A server-side request calls this factory, which builds a preparer with fromServer set,
        // no client history, and a fresh WorldSnapshot when the world is wanted. Remote progress
        // text lands in remoteProgress, and PollExport shows it.
        network = new NetworkExport(session,
            (includeWorld, character) => BeginPrepare(includeWorld
                ? new WorldSnapshot(worldSaves, WorldSnapshot.Now)
                : null, character, null, true),
            p => remoteProgress = p, p => Logger.LogInfo(p), () => autoClearServer.Value);
        // Remote EWP control gets getters for the local observer and SetLocalTrace, so requests
        // from another machine can switch local tracing. The null-conditional defaults cover an
        // observer that failed to start.
        remoteEwp = new RemoteEwpControl(session,
            () => observeEwp.Value, () => ewpObserver?.Recording ?? false,
            () => ewpObserver?.Supported ?? false,
            () => ewpObserver?.Status ?? "EWP observer unavailable.", SetLocalTrace,
            text => Logger.LogWarning(text), null, () => network.Available);
        // Restores lastExport from the marker file, so the menu can show an archive from an
        // earlier run.
        TryReadLast();
        Logger.LogInfo("Open Log Exporter from the pause menu; logexporter export also works from the console.");
    }

    /// <summary>
    /// Args[0] is the command name, so Args[1] is the action. A missing or unknown action prints
    /// the usage line. "observe" with no value reports status, and "on" or "off" first changes and
    /// saves the local setting.
    /// </summary>
    private void Start() {
        new Terminal.ConsoleCommand(
            "logexporter",
            "Create a log ZIP: logexporter export.",
            args => {
                if (disposed) return;
                string action = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "help";
                if (action == "export") {
                    BeginExport();
                } else if (action == "observe") {
                    string value = args.Args.Length > 2 ? args.Args[2].ToLowerInvariant() : "status";
                    if (value == "on" || value == "off") {
                        // SetLocalTrace saves the config and can throw. On failure the error is
                        // shown and the status lines are not printed.
                        try { SetLocalTrace(value == "on"); }
                        catch (Exception error) {
                            args.Context.AddString("Could not save EWP recording. " + error.Message);
                            return;
                        }
                    }
                    else if (value != "status") {
                        args.Context.AddString("Use logexporter observe on, off, or status.");
                        return;
                    }
                    args.Context.AddString(ewpObserver?.Status ?? "EWP observer unavailable.");
                    args.Context.AddString("This command only controls local recording. Use the menu for server recording.");
                } else {
                    args.Context.AddString("Use logexporter export or logexporter observe on|off|status.");
                }
            });
    }

    /// <summary>
    /// A change of session id resets per-session state: the framerate recorder, world-save tracking
    /// for other worlds, the message slots and the chat and diagnostic buffers. The new context is
    /// then journaled. Journal errors are caught separately, so the ticks below still run.
    /// </summary>
    private void Update() {
        if (disposed) return;
        try {
            session.Refresh();
            if (observedSession != session.Id) {
                observedSession = session.Id;
                framerate = null;
                worldSaves.ForgetOtherWorld();
                status = clearStatus = folderStatus = null;
                lastExportMissing = false;
                chat?.Reset();
                diagnostics?.Reset();
                try { journal?.Write("events", session.Id,
                    new { action = "session", context = session.Capture() }); }
                catch (Exception error) { Logger.LogWarning(error.Message); }
            }
        } catch (Exception error) {
            Logger.LogWarning("Session context unavailable: " + error.Message);
        }

        TickFramerate();
        // Passes the setting on every frame, so the observer follows changes made from the menu,
        // the console or the config.
        ewpObserver?.Tick(observeEwp.Value);
        network.Tick();
        remoteEwp.Tick();
        // Export and clear polling run every frame. That is how background tasks and waits move
        // forward without blocking the game.
        PollExport();
        PollClear();
        // Notices stay queued until a client chat window exists. Angle brackets become full-width
        // lookalikes, so file names or error text are not read as Unity rich-text tags.
        if (!Application.isBatchMode && !(ZNet.instance && ZNet.instance.IsDedicated()) && Chat.instance) {
            while (notices.Count != 0)
                Chat.instance.AddString(notices.Dequeue().Replace('<', '＜').Replace('>', '＞'));
        }
    }

    private void OnApplicationFocus(bool focused) {
        framerateFocused = focused;
        // Suspends recording while unfocused, so time spent in the background is not recorded as a
        // dip.
        if (!focused) framerate?.Suspend();
    }

    /// <summary>
    /// Turning the setting off drops the recorder and with it this session's recording. Sampling
    /// pauses without focus, a world (WorldUid 0), a local player, or while teleporting or paused.
    /// A new threshold replaces the recorder, so changing 50 to 30 discards samples taken at 50.
    /// Unscaled time keeps the game's time scale out of the measurement.
    /// </summary>
    private void TickFramerate() {
        if (recordFramerate == null || !recordFramerate.Value) {
            framerate = null;
            return;
        }
        Player player = Player.m_localPlayer;
        if (!framerateFocused || session.WorldUid == 0 || !player || player.IsTeleporting() || Game.IsPaused()) {
            framerate?.Suspend();
            return;
        }
        int threshold = lowFpsThreshold.Value;
        if (framerate == null || framerate.Threshold != threshold)
            framerate = new FramerateRecorder(threshold);
        framerate.Record(Time.unscaledTimeAsDouble);
    }

    /// <summary>
    /// Builds the menu on the first client frame. Any exception while building or ticking disables
    /// it for the rest of the process and leaves the console command as the only way to export.
    /// </summary>
    private void LateUpdate() {
        if (disposed || Application.isBatchMode || ZNet.instance && ZNet.instance.IsDedicated()) return;
        if (menuFailed) return;
        try {
            if (menu == null)
                menu = new NativeExportMenu(ReadView, BeginExport, OpenFolder, Cancel, ClearLogs,
                    network.RecheckAvailability, value => automaticallyOpen.Value = value,
                    value => includeServer.Value = value, value => includeWorld.Value = value, SetTraceFromMenu,
                    value => autoClear.Value = value, value => recordFramerate.Value = value);
            menu.Tick();
        } catch (Exception error) {
            menuFailed = true;
            menu?.Dispose();
            menu = null;
            Logger.LogWarning("Log Exporter window unavailable; use logexporter export in the console. " +
                              error.Message);
        }
    }

    /// <summary>
    /// True only outside batch mode, on the game thread, with a network instance that is neither
    /// dedicated nor an open server. A host whose server is open to others therefore does not count
    /// as a client.
    /// </summary>
    private bool ClientRecording() =>
        logHistory != null &&
        Thread.CurrentThread.ManagedThreadId == gameThread &&
        ZNet.instance && !ZNet.instance.IsDedicated() && !ZNet.IsOpenServer();

    private void SetLocalTrace(bool value) {
        observeEwp.Value = value;
        // Saves at once so the choice persists. Save can throw, and every caller catches the
        // error.
        Config.Save();
        // Applies the change immediately instead of waiting for the next Update.
        ewpObserver?.Tick(value);
    }

    private void SetTraceFromMenu(bool value) {
        // On a connected client the switch is sent to the server. A host or single player changes
        // local tracing.
        if (ZNet.instance && !ZNet.instance.IsServer()) {
            remoteEwp.Request(value);
        } else {
            try { SetLocalTrace(value); }
            catch (Exception error) { status = "Could not save EWP recording. " + error.Message; }
        }
    }

    /// <summary>
    /// Null means an export may start. The check runs at start and again on every frame of
    /// preparation.
    /// </summary>
    private string ExportBlocked() {
        if (!ZNet.instance || ZNet.instance.GetWorld() == null)
            return "Load a world before creating a ZIP.";
        if (!Player.m_localPlayer)
            return "Load your character before creating a ZIP.";
        return null;
    }

    /// <summary>
    /// Rebuilds the menu snapshot on each request. "Remote" means a connected client, where tracing
    /// needs both server export access and remote control. The world can be included by a host, or
    /// by a client only when server logs are included, because the client's world files come from
    /// the server. While busy but not yet published the menu counts as exporting. After publication
    /// busy remains true until the ZIP task ends, and the clear line reads "Updating log
    /// history...".
    /// </summary>
    private NativeExportMenu.View ReadView() {
        bool remote = ZNet.instance && !ZNet.instance.IsServer();
        // Remote trace state is refreshed only while the window is visible.
        if (remote && menu != null && menu.Visible) remoteEwp.Refresh();
        bool serverAvailable = remote && network.Available;
        bool traceAvailable = remote ? serverAvailable && remoteEwp.Available : ewpObserver != null;
        bool traceSupported = remote ? remoteEwp.Supported : ewpObserver?.Supported ?? false;
        bool localTrace = ewpObserver?.Recording ?? false;
        bool observing = remote ? traceAvailable && remoteEwp.Recording : localTrace;
        bool enabled = remote ? traceAvailable && remoteEwp.Requested : observeEwp.Value;
        bool includesServer = serverAvailable && includeServer.Value;
        bool worldIncluded = !remote || includesServer;
        string serverMessage = null;
        if (remote && !serverAvailable) {
            serverMessage = network.Availability;
            // This one availability text is replaced with wording that depends on whether server
            // files are wanted.
            if (serverMessage == "Waiting for the server Log Exporter.")
                serverMessage = includeServer.Value
                    ? "Checking server access. Wait to include server files."
                    : "Checking server access.";
        } else if (!worldIncluded) {
            serverMessage = "Turn on server logs to include world files.";
        }
        string observerMessage = !remote || serverAvailable
            ? EwpRecordingStatus.Detail(remote ? remoteEwp.Status : ewpObserver?.Status, traceAvailable)
            : null;
        if (enabled && !observing && observerMessage == null)
            observerMessage = "Recording has not started.";
        // Warns a client that its own game is still tracing while remote status is shown.
        if (remote && localTrace) {
            observerMessage = (observerMessage == null ? "" : observerMessage + "\n") +
                              "Your game is recording EWP. Use logexporter observe off to stop it.";
        }
        bool clearAvailable = logHistory?.CanClear ?? false;
        bool ingame = busy && publishedMessage == null;
        bool transition = ingame && cancellation != null && cancellation.IsCancellationRequested;
        bool folderExists = Directory.Exists(output);
        string clearing = clearJob == null ? null : "Clearing exported diagnostics...";
        string blocked = ExportBlocked();
        // A missing last export suppresses the normal status, so only the folder message shows.
        // When idle, a block reason takes precedence.
        string detail = lastExportMissing ? null : status;
        if (!busy) detail = blocked ?? detail;
        // Status order is a pending cancel ("Cancelling export..."), then the clearing message or
        // status joined with the folder message when not exporting, then progress or status.
        // CanObserveEwp also allows an enabled but unsupported trace, so it can still be turned
        // off.
        return new NativeExportMenu.View {
            Status = transition ? "Cancelling export..." : !ingame ? clearing ?? FolderResult(detail, folderStatus) : progress ?? status,
            Busy = busy,
            Exporting = ingame,
            CanCancel = ingame && cancellation != null && !transition,
            CanOpenFolder = folderExists,
            CanClearLogs = !busy && clearJob == null && clearAvailable,
            AutoClearLogs = autoClear.Value,
            Clearing = clearJob != null,
            RecordFramerate = recordFramerate?.Value ?? false,
            ClearStatus = clearing ?? (ingame
                ? "Exporting logs..."
                : busy
                    ? "Updating log history..."
                    : clearStatus ?? (clearAvailable ? null : "No exported diagnostics to clear.")),
            AutomaticallyOpenFolder = automaticallyOpen.Value,
            IncludeServer = includeServer.Value,
            CanIncludeServer = serverAvailable,
            IncludeWorld = includeWorld.Value,
            CanIncludeWorld = worldIncluded,
            IsRemote = remote,
            ObserveEwp = enabled,
            CanObserveEwp = remote
                ? traceAvailable && !remoteEwp.Changing && (traceSupported || remoteEwp.Requested)
                : traceSupported || observeEwp.Value,
            Recording = observing,
            ObserverHint = observerMessage,
            ServerHint = serverMessage,
            Blocked = blocked,
            ChatWarning = chat == null ||
                          chat.Failure != null ||
                          chat.Hooks.Any(h => !h.EndsWith(": installed", StringComparison.Ordinal))
                ? "Chat notes may be missing from the export."
                : null,
            LastArchive = !folderExists || lastExport == null
                ? ""
                : (lastSession == session.Id ? "Last export · " : "Previous session · ") + Path.GetFileName(lastExport)
        };
    }

    /// <summary>
    /// Joins two messages with a newline, skipping a null folder message and an empty result. For
    /// example, ("a", null) gives "a", ("", "b") gives "b", and ("a", "b") gives "a\nb".
    /// </summary>
    private static string FolderResult(string result, string folder) =>
        folder == null ? result : string.IsNullOrEmpty(result) ? folder : result + "\n" + folder;

    /// <summary>
    /// Starts the observer flush once and returns a poller. The poller returns null while the flush
    /// is pending and a Capture once it settles. With no observer the flush counts as done. Both
    /// the export coroutine and the network factory call the poller until it returns a Capture.
    /// </summary>
    private Func<Capture> BeginPrepare(
        WorldSnapshot snapshot, string character, LocalLogHistory history, bool fromServer = false) {
        Func<bool?> poll = ewpObserver?.BeginExportFlush();
        return () => {
            bool? observerFlushed = poll == null ? true : poll();
            return observerFlushed == null
                ? null
                : Prepare(snapshot, character, history, fromServer, observerFlushed.Value);
        };
    }

    /// <summary>
    /// A non-null history marks a local client export. Its recording segments are sealed first, and
    /// recent diagnostic lines are captured only when no history is given. Framerate is reported
    /// only for exports started on this machine. A host with an open server also passes
    /// serverHistory for cleanup, and server-side requests always do when auto-clear is on. Every
    /// problem found is added to Issues for the manifest.
    /// </summary>
    private Capture Prepare(
        WorldSnapshot snapshot, string character, LocalLogHistory history,
        bool fromServer, bool observerFlushed) {
        if (history != null) {
            try {
                journal?.SealClientRecordings();
            } catch (Exception error) {
                Logger.LogWarning("Could not close local recording segments: " + error.Message);
            }
        }
        string[] hooks = chat?.Hooks.ToArray() ?? new[] { "Chat recorder did not start." };
        string[] recent = history == null ? diagnostics?.Capture() ?? Array.Empty<string>() : Array.Empty<string>();
        // The session comparison keeps an earlier session's framerate out of the report when the
        // coroutine runs before Update has seen a new session.
        string fps = !fromServer && recordFramerate != null && recordFramerate.Value &&
                     observedSession == session.Id
            ? framerate?.Report()
            : null;
        bool hostedServer = history != null && ZNet.instance && ZNet.instance.IsServer() && ZNet.IsOpenServer();
        // Server-side requests stage into the transfers folder, and local exports stage into the
        // exports folder.
        var item = new Capture(fromServer
                ? serverTransfers
                : output, session, character, journalDirectory,
            hooks, recent, history, history != null && autoClear.Value,
            observeEwp.Value, (fromServer || hostedServer) && autoClearServer.Value ? serverHistory : null,
            fromServer, snapshot, fps);
        if (!observerFlushed)
            item.Issues.Add("EWP recording could not finish saving or closing. See the EWP status in the export.");
        if (chat == null || chat.Hooks.Any(h => !h.EndsWith(": installed", StringComparison.Ordinal)))
            item.Issues.Add("One or more chat recorder hooks are unavailable; inspect chatHooks in manifest.json.");
        if (chat?.Failure != null)
            item.Issues.Add("Chat recording error: " + chat.Failure);
        if (diagnostics?.Failure != null)
            item.Issues.Add(diagnostics.Failure);
        return item;
    }

    /// <summary>
    /// A host with world saving on gets a local snapshot at once, so a save starts or a running one
    /// is reused. A client asks the server for the world only when server logs are included. A
    /// client without server logs gets no world. For example, on a client with includeServer false,
    /// withWorld is false whatever includeWorld says.
    /// </summary>
    private void BeginExport() {
        if (busy || disposed || clearJob != null) return;
        string blocked = ExportBlocked();
        if (blocked != null) {
            status = blocked;
            SayLocal(blocked);
            return;
        }
        session.Refresh();
        bool server = ZNet.instance.IsServer();
        bool remote = !server && includeServer.Value;
        bool withWorld = includeWorld.Value && (server || remote);
        WorldSnapshot worldSnapshot = withWorld && server
            ? new WorldSnapshot(worldSaves, WorldSnapshot.Now)
            : null;
        captureSession = session.Id;
        busy = true;
        clearStatus = folderStatus = null;
        lastExportMissing = false;
        progress = worldSnapshot == null
            ? "Collecting logs and project files..."
            : worldSnapshot.Reused
                ? WorldSnapshot.WaitingStatus
                : "Saving world...";
        cancellation = new CancellationTokenSource();
        // The remote flag is passed as the coroutine's server parameter.
        StartCoroutine(BeginAfterFrame(withWorld, remote, worldSnapshot));
    }

    /// <summary>
    /// Waits two frames, then polls the preparer once per frame until it returns a Capture. It
    /// stops on dispose, cancel, a session change or a block. The preparer is created only once, so
    /// the observer flush starts once. Next it records the world request and sends the server
    /// request. A refused request becomes a RemoteResult whose reason explains the refusal.
    /// </summary>
    private IEnumerator BeginAfterFrame(bool world, bool server, WorldSnapshot snapshot) {
        yield return null;
        yield return null;
        Func<Capture> prepare = null;
        string startingProgress = progress;
        while (capture == null) {
            // Leaves without Finish, because OnDestroy does the cleanup.
            if (disposed) yield break;
            if (cancellation.IsCancellationRequested) {
                Finish(null, "Export cancelled.");
                yield break;
            }
            try {
                session.Refresh();
                string blocked = ExportBlocked();
                if (captureSession != session.Id || blocked != null) {
                    // Updating captureSession first makes Finish treat this as the current
                    // session, so "World changed" reaches the status and chat.
                    captureSession = session.Id;
                    Finish(null, "World changed. Try again in game.");
                    yield break;
                }
                prepare = prepare ?? BeginPrepare(snapshot, Player.m_localPlayer.GetPlayerName(), logHistory);
                capture = prepare();
            } catch (Exception error) {
                Finish(null, "Export could not start: " + error.Message);
                yield break;
            }
            if (capture != null) break;
            progress = "Waiting for EWP recording...";
            yield return null;
        }
        try {
            // Restores the message from BeginExport after any "Waiting for EWP recording..."
            // frames.
            progress = startingProgress;
            remoteProgress = null;
            capture.WorldRequested = world;
            waitingServer = false;
            // The placeholder is used when no server files are requested.
            serverResult = new { requested = false, included = false };
            if (server) {
                waitingServer = true;
                if (!network.Request(capture.Staging,
                        world,
                        result => {
                            serverResult = result;
                            waitingServer = false;
                        })) {
                    waitingServer = false;
                    string availability = network.Availability;
                    // Maps availability texts to the reason stored in the result. "Server logs
                    // unavailable." leaves the reason null.
                    if (availability == "Waiting for the server Log Exporter.")
                        availability = "Try again once the server check finishes.";
                    else if (availability == "Server logs unavailable.") availability = null;
                    serverResult = new RemoteResult { worldRequested = world, reason = availability };
                }
            }
            // Polls at once so staging can start this frame.
            PollExport();
        } catch (Exception error) { Finish(null, "Export could not start: " + error.Message); }
    }

    /// <summary>
    /// Runs every frame while busy and picks its phase from the task fields. If a ZIP task exists,
    /// it publishes once parts are saved and then finishes. A failure after publication still
    /// passes the published path. If no staging task exists, it includes the world on the main
    /// thread and then starts staging on the pool. After staging it waits for the server reply and
    /// then starts the ZIP task.
    /// </summary>
    private void PollExport() {
        if (!busy || capture == null) return;
        if (publishedMessage == null)
            (serverResult as RemoteResult)?.keepAlive?.Invoke();
        if (zipJob != null) {
            ShowPublishedExport();
            if (!zipJob.IsCompleted) return;
            try {
                string path = zipJob.GetAwaiter().GetResult();
                Finish(path, null);
            } catch (Exception error) {
                Finish(capture != null && capture.Published ? capture.Final : null,
                    error is OperationCanceledException
                        ? "Export cancelled." : "Export failed: " + error.Message);
            }
            return;
        }

        Capture current = capture;
        CancellationToken token = cancellation.Token;
        if (stageJob == null) {
            if (token.IsCancellationRequested) {
                Finish(null, "Export cancelled.");
                return;
            }
            if (captureSession != session.Id) {
                Finish(null, "World changed. Try again in game.");
                return;
            }
            try {
                // Returns false while the world save is still running, so this phase repeats on
                // the next frame.
                if (!current.TryIncludeWorld(
                        () => token.IsCancellationRequested,
                        p => progress = p)) return;
                stageJob = Task.Run(
                    () => current.Stage(() => token.IsCancellationRequested,
                        p => progress = p));
            } catch (OperationCanceledException) {
                Finish(null, "Export cancelled.");
            } catch (Exception error) {
                Finish(null, "Export could not start: " + error.Message);
            }
            return;
        }
        if (!stageJob.IsCompleted) return;
        try {
            stageJob.GetAwaiter().GetResult();
        } catch (Exception error) {
            network.CancelRequest();
            // The faulted stageJob keeps later frames in this branch, and Finish runs once the
            // server callback clears waitingServer.
            if (waitingServer) return;
            Finish(null, error is OperationCanceledException
                ? "Export cancelled."
                : "Export failed: " + error.Message);
            return;
        }
        if (waitingServer) {
            progress = remoteProgress ?? "Local files collected. Waiting for the server...";
            return;
        }
        if (token.IsCancellationRequested) {
            Finish(null, "Export cancelled.");
            return;
        }
        // Copied before Task.Run, so Finish clearing the field does not change what the worker
        // receives.
        object remote = serverResult;
        zipJob = Task.Run(
            () => current.WriteZip(remote, () => token.IsCancellationRequested, p => progress = p, true));
        // The capture is disposed when the ZIP task ends. QueueStagingCleanup skips disposal while
        // zipJob is set.
        ReleaseAfter(current, zipJob);
    }

    /// <summary>
    /// Runs once per export, as soon as the capture reports it is published, which can happen while
    /// the ZIP task is still running. For example, 3 parts gives "3 ZIPs saved. Share all 3.", or
    /// "Local logs saved. Server files were unavailable.\nShare all 3 ZIPs." when server files are
    /// missing. The status, menu and folder opening change only when the export's session is still
    /// current.
    /// </summary>
    private void ShowPublishedExport() {
        if (publishedMessage != null || capture?.Published != true) return;
        int parts = capture.PartCount;
        string result = parts > 1 ? parts + " ZIPs saved. Share all " + parts + "." : "ZIP saved.";
        if (capture.ServerMissing)
            result = "Local logs saved. Server files were unavailable." +
                     (parts > 1 ? "\nShare all " + parts + " ZIPs." : "");
        if (capture.OmissionStatus != null) result += "\n" + capture.OmissionStatus;
        if (capture.WorldSaveReused) result += "\nUsed the save already in progress.";
        if (capture.IncludesEarlierChat) result += "\nIncludes chat from earlier sessions.";
        publishedMessage = result;
        lastExport = capture.Final;
        lastSession = captureSession;
        bool current = captureSession == session.Id;
        if (current) {
            status = result;
            menu?.ExportReady();
        }
        (serverResult as RemoteResult)?.confirm?.Invoke(capture.ServerCanConfirm);
        TryRemember(lastExport);
        if (current && automaticallyOpen.Value && !capture.ReviewBeforeOpening)
            Reveal(lastExport);
    }

    /// <summary>
    /// The single exit for every outcome. A null path means failure or cancellation, with the
    /// default message unless an error is given. A result from an earlier session is queued only
    /// when it produced a file. Cleanup is queued so staging files outlive any running staging or
    /// download work, and then every export field is reset for the next run.
    /// </summary>
    private void Finish(string path, string error) {
        busy = false;
        progress = null;
        var remote = serverResult as RemoteResult;
        string result = error ?? "Export stopped. Previous ZIPs are safe.";
        if (path != null) {
            ShowPublishedExport();
            result = publishedMessage;
            if (capture.OmissionStatus == null && capture.LogHistoryError != null)
                result += "\nCould not update log cleanup. See LogOutput.log.";
            if (capture.Issues.Count != 0)
                Logger.LogWarning("Capture warnings: " + capture.Issues.Count + ". See manifest.json in the export.");
            if (remote != null && remote.reason != null)
                Logger.LogWarning("Server export: " + remote.reason);
            if (capture.LogHistoryError != null)
                Logger.LogWarning(capture.LogHistoryError);
        } else if (remote != null) {
            // Tells the server that nothing from it was published.
            remote.confirm?.Invoke(false);
        }
        if (captureSession == session.Id) {
            status = result;
            notices.Enqueue("Log Exporter: " + result + (path == null ? "" : "\n" + Path.GetFileName(path)));
        } else if (path != null) {
            notices.Enqueue("Log Exporter: Previous session\n" + result + "\n" + Path.GetFileName(path));
        }
        Logger.LogInfo(result);
        network.CancelRequest();
        QueueStagingCleanup(network.PendingDownloadWork);
        stageJob = null;
        zipJob = null;
        cancellation?.Dispose();
        cancellation = null;
        serverResult = null;
        waitingServer = false;
        publishedMessage = null;
    }

    /// <summary>
    /// Runs the clear on the pool. It is refused during an export, a running clear or when nothing
    /// can be cleared.
    /// </summary>
    private void ClearLogs() {
        if (disposed || busy || clearJob != null || logHistory?.CanClear != true) return;
        clearJob = Task.Run(logHistory.ClearExported);
    }

    /// <summary>
    /// Reads the finished clear task on the main thread and turns its outcome into the menu's clear
    /// message.
    /// </summary>
    private void PollClear() {
        if (clearJob == null || !clearJob.IsCompleted) return;
        try {
            clearJob.GetAwaiter().GetResult();
            clearStatus = "Saved diagnostics cleared from future ZIPs.";
        } catch (Exception error) {
            clearStatus = "Could not clear exported diagnostics. See LogOutput.log.";
            Logger.LogWarning("Local log cleanup failed: " + error.Message);
        }
        clearJob = null;
    }

    private void Cancel() {
        // Has no effect once parts are published, because the ZIP is already saved.
        if (cancellation == null || (capture != null && capture.Published)) return;
        cancellation.Cancel();
        network.CancelRequest();
    }

    private void SayLocal(string text) {
        notices.Enqueue(text);
        Logger.LogInfo(text);
    }

    /// <summary>
    /// Writes the archive's file name to a temporary file, then swaps it in, so the marker always
    /// holds a complete name. File.Replace needs an existing target, so the first write uses Move.
    /// </summary>
    private void TryRemember(string path) {
        try {
            string file = Path.Combine(output, ".last-export");
            string temp = file + ".tmp";
            ArchiveCore.RejectLinks(file);
            ArchiveCore.RejectLinks(temp);
            File.WriteAllText(temp, Path.GetFileName(path));
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        } catch (Exception error) {
            Logger.LogWarning("Last export marker could not be saved: " + error.Message);
        }
    }

    /// <summary>
    /// Accepts only a bare file name. Content such as "a/b" differs from its file name "b" and
    /// yields null. Any read error also yields null.
    /// </summary>
    private string ReadLastExport() {
        try {
            string file = Path.Combine(output, ".last-export");
            ArchiveCore.RejectLinks(file);
            if (!File.Exists(file)) return null;
            string name = File.ReadAllText(file).Trim();
            return name == Path.GetFileName(name)
                ? Path.Combine(output, ArchiveCore.SafeRelative(name))
                : null;
        } catch {
            return null;
        }
    }

    private void TryReadLast() {
        try {
            string folder = ReadLastExport();
            // Only an export that still resolves to a folder or ZIP is kept.
            if (SavedExportFolder(folder, out _) != null) lastExport = folder;
        } catch {
        }
    }

    /// <summary>
    /// Clients only. Shell execution opens the folder in the system's file browser, and a missing
    /// folder is reported like any other failure.
    /// </summary>
    private void Reveal(string folder) {
        if (Application.isBatchMode || ZNet.instance && ZNet.instance.IsDedicated()) return;
        try {
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        } catch (Exception error) { FolderOpenFailed(folder, error); }
    }

    /// <summary>
    /// A folder holding ZIPs returns itself, and missing parts are checked against the set's names.
    /// A single existing .zip returns the exports folder with nothing missing. Anything else,
    /// including a folder with no ZIPs, returns null with missing set to true.
    /// </summary>
    private string SavedExportFolder(string path, out bool missing) {
        missing = false;
        if (path == null) return null;
        ArchiveCore.RejectLinks(path);
        if (Directory.Exists(path)) {
            var parts = new HashSet<string>(Directory.EnumerateFiles(path, "*.zip")
                .Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            if (parts.Count != 0) {
                missing = LogsetNames.HasMissingParts(Path.GetFileName(path), parts);
                return path;
            }
        } else if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(path)) {
            return output;
        }
        missing = true;
        return null;
    }

    private void FolderOpenFailed(string folder, Exception error) {
        // Appends to any existing folder message instead of replacing it.
        folderStatus = FolderResult(folderStatus,
            (error is DirectoryNotFoundException
                ? "The export folder is missing."
                : "Could not open the export folder.") + "\n" + folder);
        notices.Enqueue(folderStatus);
        Logger.LogWarning("Could not open the export folder: " + error.Message);
    }

    /// <summary>
    /// Falls back from the remembered path to the marker file, then to the exports folder.
    /// </summary>
    private void OpenFolder() {
        folderStatus = null;
        string selected = lastExport ?? ReadLastExport();
        string folder;
        try {
            folder = SavedExportFolder(selected, out lastExportMissing);
        } catch (Exception error) {
            FolderOpenFailed(selected, error);
            return;
        }
        // Forgets an export that no longer resolves, so the menu stops listing it.
        lastExport = folder == null ? null : selected;
        if (lastExportMissing)
            folderStatus = folder == null
                ? "The last export is missing. Check the exports folder."
                : "This export is missing ZIP parts. Export logs again before sharing.";
        Reveal(folder ?? output);
    }

    /// <summary>
    /// Grabs pending download work before the network object is released. It confirms to the server
    /// only when a published capture exists and no confirmation was sent yet. The diagnostics
    /// listener is removed before it is disposed, and the journal is released last. Staging cleanup
    /// is queued after the helpers are released.
    /// </summary>
    private void OnDestroy() {
        disposed = true;
        cancellation?.Cancel();
        var remoteWorker = network == null ? null : network.PendingDownloadWork;
        if (publishedMessage == null)
            (serverResult as RemoteResult)?.confirm?.Invoke(
                capture != null && capture.Published && capture.ServerCanConfirm);
        Release(remoteEwp);
        Release(network);
        Release(worldSaves);
        Release(menu);
        Release(chat);
        Release(ewpObserver);
        if (diagnostics != null)
            BepInEx.Logging.Logger.Listeners.Remove(diagnostics);
        Release(diagnostics);
        Release(journal);
        QueueStagingCleanup(remoteWorker);
    }

    /// <summary>
    /// Takes the capture out of the shared field. When a ZIP task exists, that task's continuation
    /// already owns disposal. Otherwise disposal waits for staging and download work, and with
    /// neither present it runs straight away on the pool.
    /// </summary>
    private void QueueStagingCleanup(Task remoteWorker) {
        Capture item = capture;
        capture = null;
        if (item == null) return;
        if (zipJob != null) return;
        ReleaseAfter(item, Task.WhenAll(new[] { stageJob, remoteWorker }.Where(t => t != null)));
    }

    private void ReleaseAfter(IDisposable item, Task work) {
        // Reading Exception marks a faulted task as observed. Dispose runs on the thread pool, not
        // the game thread.
        work.ContinueWith(completed => { _ = completed.Exception; Release(item); },
            TaskScheduler.Default);
    }

    /// <summary>
    /// Cleanup failures are logged and never stop the remaining releases.
    /// </summary>
    private void Release(IDisposable item) {
        try { if (item != null) item.Dispose(); }
        catch (Exception error) { Logger.LogWarning("Log Exporter cleanup: " + error.Message); }
    }

}
}
