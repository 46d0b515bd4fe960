/*
 * Records which EWP rules are admitted for execution, with their context, and maps each rule back
 * to the configuration entry it came from. The constructor resolves EWP members by reflection and
 * checks their types. A prefix on the delayed-execution Add method records admissions, and hooks
 * on RebuildFromCache and FromData build the source labels. Tick runs on the main thread and
 * starts or stops recording from the requested flag. Start creates the trace writer and installs
 * the admission patch. Stop removes the patch and asks the writer to stop, and CompleteStop writes
 * the summary once the writer's worker has exited. Static Harmony callbacks reach the instance
 * through active, and all shared maps and counters are guarded by gate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimLogExporter
{
    // Metadata-only observation of EWP rule admission. It mutates nothing in
    // EWP's rules, ZDO state, map blobs, or files.
    internal sealed class EwpActivityObserver : IDisposable
    {
        /// <summary>
        /// Caps the entries and sources maps. Rules beyond the cap are counted in overflow
        /// (admissions) or unmappedSources (labelling) and are not stored.
        /// </summary>
        private const int MaxRules = 100000;
        /// <summary>
        /// Per-field cap on stored prefab and args text, enforced by Text and Patterns.
        /// </summary>
        private const int MaxText = 2048;
        // Retained catalog text length in UTF-16 characters; reset on each EWP reload.
        private const int MaxCatalogCharacters = 16 * 1024 * 1024;
        /// <summary>
        /// ExactBinding makes a lookup with explicit parameter types return null unless the
        /// signature matches exactly, and the checks in InstallHooks and InstallSources turn that
        /// null into a failure.
        /// </summary>
        private const BindingFlags StaticHooks = BindingFlags.ExactBinding | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// The one instance that the static hooks forward to. It is set only after the admission
        /// signatures pass and is cleared on Dispose if it still points here.
        /// </summary>
        private static EwpActivityObserver active;
        /// <summary>
        /// Admissions and catalog hooks use separate Harmony ids, so Stop can unpatch admissions
        /// while the catalog hooks stay installed until Dispose. Each observer has its own ids and
        /// unpatches by them, so disposing an older observer leaves a newer one's hooks installed.
        /// </summary>
        private readonly Harmony harmony = new Harmony("com.alberel.valheimlogexporter.ewp-observer." + Guid.NewGuid().ToString("N"));
        private readonly Harmony catalogHarmony = new Harmony("com.alberel.valheimlogexporter.ewp-catalog." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Keyed by object identity, so two rule objects with equal contents still get separate
        /// ids.
        /// </summary>
        private readonly Dictionary<object, Entry> entries = new Dictionary<object, Entry>(ReferenceComparer.Instance);
        /// <summary>
        /// Maps each raw YAML item seen during a rebuild to its "path#entry=n" label, which
        /// Converted looks up.
        /// </summary>
        private readonly Dictionary<object, string> sources = new Dictionary<object, string>(ReferenceComparer.Instance);
        private readonly object gate = new object();
        private readonly Journal journal;
        private readonly string directory;
        private readonly SessionContext session;
        private readonly Action<string> warning;
        private readonly Func<bool> clientRecording;
        private MethodInfo admissionMethod;
        private FieldInfo prefabs;
        private FieldInfo type;
        private FieldInfo args;
        private FieldInfo contextPrefab;
        private FieldInfo contextArgs;
        private FieldInfo contextPosition;
        private FieldInfo contextObject;
        /// <summary>
        /// Stays set after Stop until CompleteStop runs. Tick uses it both to detect a pending
        /// asynchronous stop and to block a restart until that stop finishes.
        /// </summary>
        private EwpTraceWriter trace;
        /// <summary>
        /// Built by Stop and run once by CompleteStop to write the final status record.
        /// </summary>
        private Action stopSummary;
        private bool enabled;
        private bool faulted;
        /// <summary>
        /// Previous value of the requested flag, used to spot the moment a request is switched on.
        /// </summary>
        private bool requestedLast;
        private bool catalogObserved;
        private long nextId;
        private long overflow;
        private long unmappedSources;
        /// <summary>
        /// Increases on every EWP rebuild. The trace key "epoch:id" keeps records from separate
        /// catalogs apart, even though nextId itself never resets.
        /// </summary>
        private long epoch;
        private long catalogCharacters;
        /// <summary>
        /// Throttles polling of the trace writer's failure to about once per second.
        /// </summary>
        private double nextFailureCheck;
        internal bool Recording { get { return enabled && !faulted; } }
        internal bool Supported { get { return admissionMethod != null; } }
        internal string Status { get; private set; } = "Off";
        private string failure;
        private string catalogFailure;

        internal EwpActivityObserver(Journal journal, SessionContext session, Action<string> warning,
                                     string directory, Func<bool> clientRecording = null)
        {
            this.journal = journal;
            this.session = session;
            this.warning = warning;
            this.directory = directory;
            this.clientRecording = clientRecording;
            InstallHooks();
        }

        /// <summary>
        /// Monotonic seconds from Stopwatch ticks; for example, timestamp 30,000,000 at frequency
        /// 10,000,000 gives 3.0.
        /// </summary>
        private static double Clock { get { return (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency; } }

        // Called only on Unity's main thread.
        internal void Tick(bool requested)
        {
            // Finish an asynchronous stop even when compatibility is now off;
            // this is required for a final logout/save summary after play ends.
            if (!enabled && trace != null && !trace.WorkerAlive) CompleteStop();
            // Warns only on the tick where the request turns on while the observer is faulted, not
            // on every tick.
            if (requested && !requestedLast && faulted) warning(Status);
            requestedLast = requested;

            // A fault raised in a hook or by the worker while recording forces a stop here.
            if (faulted && enabled)
            {
                Stop();
                Status = "Unavailable: " + failure;
                warning(Status);
            }
            // Requiring trace == null means a new recording cannot begin until the previous
            // asynchronous stop has completed.
            if (requested && !enabled && !faulted && trace == null) Start();
            else if (!requested && enabled) Stop();
            // Clearing the fault while nothing is requested lets a later request retry. A failure
            // in InstallHooks stays permanent because admissionMethod remains null.
            if (!requested && admissionMethod != null) faulted = false;
            if (enabled && Clock >= nextFailureCheck)
            {
                nextFailureCheck = Clock + 1;
                // A worker failure marks the observer faulted, and the next Tick stops recording
                // through the branch above.
                string workerFailure = trace?.Failure;
                if (workerFailure != null) { failure = workerFailure; faulted = true; }
            }
        }

        private void InstallHooks()
        {
            try
            {
                Type rule = AccessTools.TypeByName("ExpandWorld.Prefab.Rule");
                // This message is what Status and the export later report when the rule type is
                // absent.
                if (rule == null) throw new InvalidOperationException("EWP is not installed. ZIP export still works.");
                Assembly assembly = rule.Assembly;
                Type functions = assembly.GetType("Data.Functions");
                Type objectFunctions = assembly.GetType("Data.ObjectFunctions");
                Type delayedExecution = assembly.GetType("ExpandWorld.Prefab.DelayedExec");
                if (functions == null || objectFunctions == null || delayedExecution == null)
                    throw new InvalidOperationException("Compatible EWP types are not loaded.");

                // Add must take exactly (Rule, Functions). Its prefix receives those two arguments
                // as __0 and __1.
                MethodInfo add = delayedExecution.GetMethod("Add", StaticHooks, null, new[] { rule, functions }, null);
                prefabs = rule.GetField("Prefabs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                type = rule.GetField("Type", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                args = rule.GetField("Args", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // These Functions and ObjectFunctions fields provide the prefab, args, position
                // and ZDO for each admission. Their exact types are checked next.
                contextPrefab = functions.GetField("<prefab>P", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                contextArgs = functions.GetField("<args>P", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                contextPosition = functions.GetField("<pos>P", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                contextObject = objectFunctions.GetField("<zdo>P", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Every check must pass before admissionMethod and active are set. Any exception
                // lands in the catch, which leaves Supported false.
                if (contextPrefab?.FieldType != typeof(string) || contextArgs?.FieldType != typeof(string[]) ||
                    contextPosition?.FieldType != typeof(Vector3) || contextObject?.FieldType != typeof(ZDO))
                    throw new InvalidOperationException("EWP observer context check failed.");
                if (add?.ReturnType != typeof(void) || prefabs?.FieldType != typeof(string) ||
                    type?.FieldType.IsEnum != true || args?.FieldType != typeof(string[]))
                    throw new InvalidOperationException("EWP observer signature check failed.");
                admissionMethod = add;
                active = this;
                // Any failure in source labelling is handled inside InstallSources, so admission
                // recording still works without labels.
                InstallSources(rule);
            }
            catch (Exception error)
            {
                failure = error.Message;
                faulted = true;
                admissionMethod = null;
                Status = "Unavailable: " + failure;
            }
        }

        private void InstallSources(Type rule)
        {
            try
            {
                Type loading = rule.Assembly.GetType("ExpandWorld.Prefab.Loading");
                Type yaml = rule.Assembly.GetType("ExpandWorld.Prefab.RuleYaml");
                if (loading == null || yaml == null) throw new InvalidOperationException("EWP rule source types are unavailable.");
                // FromData turns one YAML item into an array of rules. RebuildFromCache receives
                // the file paths and a dictionary of their parsed contents.
                MethodInfo convert = loading.GetMethod("FromData", StaticHooks, null, new[] { yaml }, null);
                MethodInfo rebuild = loading.GetMethod("RebuildFromCache", StaticHooks);
                ParameterInfo[] rebuildArgs = rebuild?.GetParameters();
                // The return types and parameter shapes are verified, because Rebuilding and
                // Converted cast their arguments to IEnumerable, IDictionary and Array.
                if (convert?.ReturnType != rule.MakeArrayType() || rebuild?.ReturnType != typeof(void) || rebuildArgs.Length != 2 ||
                    !(typeof(IEnumerable<string>).IsAssignableFrom(rebuildArgs[0].ParameterType)) || !(typeof(IDictionary).IsAssignableFrom(rebuildArgs[1].ParameterType)))
                    throw new InvalidOperationException("EWP rule source signature check failed.");
                // The prefix resets the label maps before EWP reloads, and the postfix then labels
                // every rule each YAML item produces.
                catalogHarmony.Patch(rebuild, prefix: new HarmonyMethod(typeof(EwpActivityObserver), nameof(Rebuilding)));
                catalogHarmony.Patch(convert, postfix: new HarmonyMethod(typeof(EwpActivityObserver), nameof(Converted)));
            }
            catch (Exception error)
            {
                SourceFailure(error.Message);
                // Unpatching here means the first patch is never left active without its partner.
                try { catalogHarmony.UnpatchOwn(); } catch { }
            }
        }

        /// <summary>
        /// Clears catalogObserved, so Start reports that sources are unavailable. If recording is
        /// already on, Status is updated immediately.
        /// </summary>
        private void SourceFailure(string message)
        {
            catalogFailure = message; catalogObserved = false;
            if (enabled) Status = "Recording EWP activity. Rule sources unavailable.";
        }

        private void Start()
        {
            try
            {
                if (admissionMethod == null) throw new InvalidOperationException(failure ?? "Compatible observer hook unavailable.");
                // The writer is created before enabled is set, so Admitted never sees enabled with
                // a null trace.
                trace = new EwpTraceWriter(directory, ExportPlugin.ProcessId, 8192,
                                           Journal.SegmentBytes, clientRecording);
                enabled = true;
                // If patching throws, the catch calls Stop, which unpatches and asks the writer
                // just created to stop.
                harmony.Patch(admissionMethod, prefix: new HarmonyMethod(typeof(EwpActivityObserver), nameof(Admitted)));
                // Without a catalog failure or an observed rebuild, rules stay labelled
                // runtime-only until EWP reloads.
                Status = catalogFailure != null ? "Recording EWP activity. Rule sources unavailable." :
                         catalogObserved ? "Recording EWP activity." : "Recording EWP activity. Rule names become available after EWP reloads.";
                warning("EWP activity observation is ON. It adds CPU, memory and disk overhead. " +
                        "Counts are not timings; remote server activity requires enabling this on that server.");
                // The assembly name and module version id identify the exact EWP build the hooks
                // were validated against.
                journal.Write("events", session.Id, new {
                    action = "ewp-observer-enabled", epoch, status = Status,
                    assembly = admissionMethod.Module.Assembly.FullName,
                    mvid = admissionMethod.Module.ModuleVersionId.ToString(),
                    sourceCoverage = "Source labels come from the loaded rule cache. Unmapped rules are runtime-only.",
                    catalogFailure,
                    compatibility = "Recording hooks matched the loaded EWP assembly.",
                    limits = new { maxRuntimeRules = MaxRules, maxMetadataCharacters = MaxText,
                                   maxCatalogCharacters = MaxCatalogCharacters, metadataMayBeTruncated = true }
                });
                // The first worker-failure poll happens one second after start.
                nextFailureCheck = Clock + 1;
            }
            catch (Exception error)
            {
                failure = error.Message;
                faulted = true;
                // Stop runs while enabled and faulted are both still true, so the summary it
                // prepares is recorded as "ewp-observer-failed" with this failure.
                Stop();
                Status = "Unavailable: " + failure;
                warning(Status);
            }
        }

        /// <summary>
        /// Any non-string value becomes empty text. A 3000-character string keeps its first 2048
        /// characters.
        /// </summary>
        private static string Text(object value)
        {
            string text = value as string ?? "";
            return text.Length <= MaxText ? text : text.Substring(0, MaxText);
        }
        /// <summary>
        /// Joins patterns with " | " under a total cap of MaxText, and the separator itself may be
        /// cut short. For example, two 1500-character patterns give 1500 + 3 + 545 = 2048
        /// characters.
        /// </summary>
        private static string Patterns(string[] values)
        {
            var builder = new StringBuilder();
            if (values != null)
                foreach (string pattern in values)
                {
                    if (builder.Length >= MaxText) break;
                    if (builder.Length > 0) builder.Append(" | ", 0, Math.Min(3, MaxText - builder.Length));
                    string safe = pattern ?? "";
                    builder.Append(safe, 0, Math.Min(safe.Length, MaxText - builder.Length));
                }
            return builder.ToString();
        }

        /// <summary>
        /// Returns the cached entry first. The admission flag decides whether a rejection counts as
        /// an omitted admission or an unmapped source. New entries start as "runtime-only" until
        /// Converted labels them.
        /// </summary>
        private Entry Get(object rule, bool admission = false)
        {
            if (entries.TryGetValue(rule, out Entry cached)) return cached;
            if (entries.Count >= MaxRules) { if (admission) overflow++; else unmappedSources++; return null; }
            object values = args.GetValue(rule);
            Entry created = new Entry {
                Id = ++nextId, Prefabs = Text(prefabs.GetValue(rule)), Type = Enum.GetName(type.FieldType, type.GetValue(rule)),
                Args = Patterns(values as string[]), Source = "runtime-only"
            };
            // A rule that would exceed the catalog budget is not cached. A later call for the same
            // rule re-creates it and checks the budget again.
            if (catalogCharacters + created.Prefabs.Length + created.Args.Length > MaxCatalogCharacters)
            { if (admission) overflow++; else unmappedSources++; return null; }
            catalogCharacters += created.Prefabs.Length + created.Args.Length;
            entries.Add(rule, created);
            return created;
        }

        /// <summary>
        /// The ZDO field exists only on ObjectFunctions. When a ZDO is present its position is
        /// used; otherwise the position stored in the Functions object is used.
        /// </summary>
        private object Context(object functions, string actionType)
        {
            if (functions == null) return null;
            ZDO zdo = contextObject.DeclaringType.IsInstanceOfType(functions) ? contextObject.GetValue(functions) as ZDO : null;
            Vector3 position = zdo != null ? zdo.GetPosition() : (Vector3)contextPosition.GetValue(functions);
            string[] values = contextArgs.GetValue(functions) as string[];
            // Persist only the first argument of State and Poke actions,
            // capped at 128 characters; other arguments are never stored.
            string bounded = (actionType == "State" || actionType == "Poke") && values != null && values.Length > 0
                ? values[0] : null;
            // For example, a 200-character event name is stored as its first 128 characters with
            // eventNameTruncated set to true.
            bool truncated = bounded != null && bounded.Length > 128;
            if (truncated) bounded = bounded.Substring(0, 128);
            return new {
                zdo = zdo?.m_uid.ToString(), prefab = Text(contextPrefab.GetValue(functions)),
                position = new { x = position.x, y = position.y, z = position.z },
                eventName = bounded, eventNameTruncated = truncated
            };
        }

        /// <summary>
        /// Harmony passes the Rule as __0 and the Functions as __1. The prefix returns void, so
        /// EWP's Add always runs. An exception only marks the observer faulted, and the next Tick
        /// then stops recording.
        /// </summary>
        private static void Admitted(object __0, object __1)
        {
            EwpActivityObserver observer = active;
            if (observer == null || !observer.enabled || observer.faulted) return;
            try {
                lock (observer.gate) {
                    Entry rule = observer.Get(__0, true);
                    if (rule == null) return;
                    // The catalog object is built once per entry and reused, so the trace gets the
                    // same rule metadata each time. Converted resets it to null when the source
                    // label changes.
                    if (rule.Catalog == null) rule.Catalog = new { prefab = rule.Prefabs, type = rule.Type, args = rule.Args, source = rule.Source };
                    // The key "epoch:id" pairs each admission with its rule's catalog for the
                    // current EWP reload.
                    observer.trace.Enqueue(observer.session.Id, new {
                        action = "ewp-rule-admission", epoch = observer.epoch, id = rule.Id,
                        context = observer.Context(__1, rule.Type)
                    }, observer.epoch + ":" + rule.Id, rule.Catalog);
                }
            }
            catch (Exception error) { observer.failure = error.Message; observer.faulted = true; }
        }

        /// <summary>
        /// Runs even while recording is off, so labels are ready when recording starts. Every
        /// reload discards all entries and labels, resets the character budget and advances epoch.
        /// </summary>
        private static void Rebuilding(object __0, object __1)
        {
            EwpActivityObserver observer = active;
            if (observer == null || observer.faulted) return;
            try { lock (observer.gate) {
                observer.sources.Clear(); observer.entries.Clear(); observer.catalogCharacters = 0; observer.epoch++; observer.catalogObserved = false;
                var paths = __0 as IEnumerable; var content = __1 as IDictionary;
                if (paths == null || content == null) throw new InvalidOperationException("EWP reload mapping unavailable.");
                // The trailing separator is trimmed and then added back once, so the prefix test
                // matches only the whole config directory and not a sibling such as "config2".
                string root = Path.GetFullPath(BepInEx.Paths.ConfigPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var pathObject in paths)
                {
                    string path = pathObject as string;
                    if (path == null || !content.Contains(path) || !(content[path] is IEnumerable values)) continue;
                    string full = Path.GetFullPath(path);
                    // For example, with config root "D:\g\config\", the path
                    // "D:\g\config\rules\a.yaml" becomes "rules\a.yaml", and any path outside the
                    // root becomes "external/a.yaml".
                    string label = full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : "external/" + Path.GetFileName(path);
                    int index = 0;
                    foreach (object item in values) {
                        // The index advances before the limit checks, so entry numbers still match
                        // positions in the file when earlier items are skipped.
                        index++;
                        if (observer.sources.Count >= MaxRules) { observer.unmappedSources++; continue; }
                        string catalog = Text(label) + "#entry=" + index.ToString(CultureInfo.InvariantCulture);
                        if (observer.catalogCharacters + catalog.Length > MaxCatalogCharacters) { observer.unmappedSources++; continue; }
                        observer.catalogCharacters += catalog.Length;
                        observer.sources[item] = catalog;
                    }
                }
                // A successful rebuild clears any earlier catalog failure.
                observer.catalogObserved = true; observer.catalogFailure = null;
                if (observer.enabled) observer.Status = "Recording EWP activity.";
            } } catch (Exception error) { observer.SourceFailure(error.Message); }
        }

        /// <summary>
        /// Each rule produced from a labelled YAML item gets that label plus a one-based
        /// "#variant=n". Calling Get here creates entries before any admission, and those entries
        /// count against the same limits.
        /// </summary>
        private static void Converted(object __0, Array __result)
        {
            EwpActivityObserver observer = active;
            if (observer == null || observer.faulted || __result == null) return;
            try { lock (observer.gate) { if (!observer.sources.TryGetValue(__0, out string source)) return;
                int index = 0;
                foreach (object item in __result) { index++; Entry rule = observer.Get(item);
                    if (rule != null) { rule.Source = source + "#variant=" + index.ToString(CultureInfo.InvariantCulture); rule.Catalog = null; }
                } } } catch (Exception error) { observer.SourceFailure(error.Message); }
        }

        // Starts flushing the trace writer's pending records; the returned poll
        // yields null until the flush completes, then reports whether it succeeded.
        internal Func<bool?> BeginExportFlush()
        {
            // The writer, session and epoch are captured now, so a later restart or reload does
            // not change what this flush reports.
            EwpTraceWriter writer = trace;
            if (writer == null) return null;
            string recordingSession = session.Id; long recordingEpoch = epoch;
            Func<bool?> poll = writer.BeginFlush(2000, true);
            // The returned poll keeps yielding null until the writer's flush poll gives a result,
            // then writes the status record once per call.
            return () => { bool? state = poll(); return state == null ? (bool?)null :
                ReportFlush(writer, recordingSession, recordingEpoch, "ewp-observer-status", state.Value,
                            faulted ? failure : writer.Failure); };
        }

        /// <summary>
        /// Writes an "events" record with the counters and the writer snapshot. If the journal
        /// write fails, the observer is marked faulted and false is returned.
        /// </summary>
        private bool ReportFlush(EwpTraceWriter writer, string recordingSession, long recordingEpoch,
                                 string action, bool flushed, string reason)
        {
            try { journal.Write("events", recordingSession, new { action, epoch = recordingEpoch, flushed,
                omittedAdmissions = overflow, unmappedSources, catalogFailure, failure = reason, counters = writer.Snapshot() });
                return flushed; }
            catch (Exception error) { failure = error.GetType().Name + ": " + error.Message; faulted = true; return false; }
        }

        /// <summary>
        /// The summary is built only if recording was active with a writer. Its flushed value is
        /// evaluated later, in CompleteStop, and is true only when the worker has exited and a
        /// zero-wait Flush succeeds.
        /// </summary>
        private void Stop()
        {
            EwpTraceWriter writer = trace;
            if (enabled && writer != null)
            {
                string recordingSession = session.Id; string stopFailure = faulted ? failure : null; long recordingEpoch = epoch;
                stopSummary = () => { string workerFailure = stopFailure ?? writer.Failure;
                    ReportFlush(writer, recordingSession, recordingEpoch,
                                workerFailure == null ? "ewp-observer-stopped" : "ewp-observer-failed",
                                !writer.WorkerAlive && writer.Flush(0, true), workerFailure); };
            }
            // An unpatch error is recorded, but it does not block the state change below.
            try { harmony.UnpatchOwn(); } catch (Exception error) { failure = error.Message; }
            // Status stays "Saving" until Tick sees that the worker has exited and calls
            // CompleteStop.
            enabled = false; writer?.RequestStop(); Status = writer == null ? "Off" : "Saving EWP recording...";
        }

        private void CompleteStop()
        {
            // Runs the summary at most once, then drops the writer so a new Start is possible.
            stopSummary?.Invoke(); stopSummary = null; trace = null;
            Status = faulted ? "Unavailable: " + failure : "Off";
        }

        /// <summary>
        /// Waits up to 2000 for the flush before disposing the writer, then writes the summary. The
        /// catalog hooks and maps are released only after active stops pointing here.
        /// </summary>
        public void Dispose()
        {
            Stop();
            trace?.Flush(2000, true); trace?.Dispose(); CompleteStop();
            if (ReferenceEquals(active, this)) active = null;
            catalogHarmony.UnpatchOwn();
            lock (gate) {
                entries.Clear(); sources.Clear();
            }
        }

        /// <summary>
        /// Per-rule metadata retained for the current epoch. Catalog is the object attached to
        /// trace records.
        /// </summary>
        private sealed class Entry
        {
            internal long Id;
            internal string Prefabs;
            internal string Type;
            internal string Args;
            internal string Source;
            internal object Catalog;
        }

        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores any GetHashCode override on the rule type, which
        /// keeps the hash consistent with the ReferenceEquals comparison.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object x) { return RuntimeHelpers.GetHashCode(x); }
        }
    }

    internal static class EwpRecordingStatus
    {
        /// <summary>
        /// Returns the detail text to show for a status, or null when nothing needs showing. A
        /// leading "Unavailable: " is removed first, so "Unavailable: X" yields "X" unless X is one
        /// of the cases below.
        /// </summary>
        internal static string Detail(string status, bool confirmed)
        {
            if (status?.StartsWith("Unavailable: ", StringComparison.Ordinal) == true)
                status = status.Substring("Unavailable: ".Length);
            switch (status)
            {
                case null:
                case "Off":
                case "Enable only while testing.":
                case "Current recording status shown.":
                case "This tracks each EWP rule that triggers and saves the activity in a log.":
                case "":
                    // For idle or explanatory statuses, a confirmed state shows nothing; otherwise
                    // the detail is a generic unavailable message.
                    return confirmed ? null : "EWP recording unavailable.";
                case "Checking server recording...":
                    return confirmed ? null : status;
                case "EWP is not installed; tracing unavailable. Normal export still works.":
                    // Maps this message to the shorter install message.
                    return "EWP is not installed. ZIP export still works.";
                default:
                    // A confirmed recording status shows nothing, and any other status is shown as
                    // it is.
                    return confirmed && status.StartsWith("Recording EWP activity.", StringComparison.Ordinal) ? null : status;
            }
        }
    }
}
