/*
 * Runs both ends of a chunked log-archive transfer over one registered RPC. On a client, Tick
 * registers the handler on ready peers and sends up to three Hello frames to the server. The Ready
 * reply sets availability. Request then starts a Download that takes a Header, writes Chunks to a
 * partial file, hash-checks it on a worker and passes a RemoteResult to the caller, whose confirm
 * callback answers Committed or Cancel. On the server, a Request from an admin creates a Serving
 * that prepares a capture, builds and hashes the ZIP on a worker, then streams chunks within the
 * window each Next frame grants. Each side holds one transfer at a time, bound to the session id
 * at its start and driven from Tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValheimLogExporter;
/// <summary>
/// Outcome given to a Download's done callback. included, sha256, confirm and keepAlive are set
/// only after a verified archive was moved into place. On failure only reason, worldRequested and
/// version are filled.
/// </summary>
internal sealed class RemoteResult
{
	public bool requested = true;
	public bool included;
	public bool worldRequested;
	public string reason;
	public string sha256;
	public string version;
	public long bytes;
	/// <summary>
	/// confirm(true) sends Committed with the hash so the server may delete its ZIP, and
	/// confirm(false) sends Cancel. Nothing is sent if the session or server peer has changed.
	/// </summary>
	internal Action<bool> confirm;
	/// <summary>
	/// Sends a Wait frame at most every five seconds, so the server's 180-second inactivity limit
	/// does not end the serving while the caller is still saving.
	/// </summary>
	internal Action keepAlive;
}

internal sealed class NetworkExport : IDisposable
{
	/// <summary>
	/// Both ends register and unregister the handler under this exact name.
	/// </summary>
	private const string RpcName = "ValheimLogExporter.ExportV3";
	private const string MergedChat = "merged-chat";
	private const string WindowCapability = "window-32";
	/// <summary>
	/// The server compares request text by exact string, so only this combined value enables the
	/// 32-chunk window.
	/// </summary>
	private const string ExtendedRequest = MergedChat + "/" + WindowCapability;
	private const int ChunksPerUpdate = 8;
	/// <summary>
	/// Window sizes are counted in 32768-byte chunks, so 32 chunks is 1 MiB per Next and the
	/// default 8 is 256 KiB.
	/// </summary>
	private const int ExtendedWindow = 32;
	private const int MaxHellos = 3;
	internal const string WaitingForServer = "Waiting for the server Log Exporter.";
	internal const string ServerUnavailable = "Server logs unavailable.";

	/// <summary>
	/// Client-side transfer state. Bytes go to partial and are moved to path only after the hash
	/// matches. ownsPartial marks that this request created partial and must delete it. failure is
	/// volatile because the verification worker polls it.
	/// </summary>
	private sealed class Download
	{
		internal ZRpc rpc; internal string id, epoch, path, partial, hash, version;
		internal long length, offset; internal int window; internal bool world, ownsPartial;
		internal double activity, nextWait;
		internal FileStream stream; internal Task verification; internal volatile string failure;
		internal Action<RemoteResult> done;
	}

	/// <summary>
	/// Server-side transfer state. allowance counts the chunks still allowed before the client's
	/// next Next frame. cleanup is set once a Committed frame carrying the matching hash arrives,
	/// after which further frames for this id are ignored.
	/// </summary>
	private sealed class Serving
	{
		internal ZRpc rpc; internal string id, epoch, file, hash;
		internal Func<Capture> prepare; internal Capture capture; internal Task<string> job;
		internal Task cleanup;
		internal FileStream stream; internal long length, offset;
		internal int allowance, window;
		internal bool includeChat;
		internal double activity, heartbeat;
		internal volatile string progress;
		internal CancellationTokenSource cancel = new CancellationTokenSource();
	}

	private readonly SessionContext session;
	private readonly Func<bool, string, Func<Capture>> beginPrepare;
	private readonly Func<bool> autoClear;
	private readonly Action<string> report, log;
	/// <summary>
	/// Peers whose RPC handler is registered. Registration is dropped for disconnected peers and
	/// for all peers on a session change.
	/// </summary>
	private readonly HashSet<ZRpc> registered = new HashSet<ZRpc>();
	private readonly Stopwatch clock = Stopwatch.StartNew();
	/// <summary>
	/// epoch is the session id that the current registrations and server confirmation belong to.
	/// </summary>
	private string epoch, availableVersion;
	private ZRpc confirmed;
	private bool extendedWindow;
	private string unavailable = WaitingForServer;
	private Download download;
	private Serving serving;
	private double nextPeers, nextHello;
	private int helloAttempts;
	private bool disposed;

	internal NetworkExport(SessionContext session, Func<bool, string, Func<Capture>> beginPrepare,
		Action<string> report, Action<string> log, Func<bool> autoClear = null)
	{
		this.session = session; this.beginPrepare = beginPrepare; this.report = report; this.log = log;
		this.autoClear = autoClear;
	}
	/// <summary>
	/// True only on a client whose server answered Ready with permission during the current
	/// session, and only while that connection is still open.
	/// </summary>
	internal bool Available => epoch == session.Id && confirmed != null && IsServerPeer(confirmed) && confirmed.IsConnected();
	/// <summary>
	/// After the third Hello and its 2-second wait pass with no Ready reply, this reports
	/// unavailability instead of waiting. A null unavailable value, left by a permitted Ready, also
	/// falls back to the unavailable text once the connection is lost.
	/// </summary>
	internal string Availability => Available ? "Server export available · Log Exporter " + availableVersion
		: (unavailable == WaitingForServer && helloAttempts == MaxHellos && Now >= nextHello
			? ServerUnavailable : unavailable ?? ServerUnavailable);
	internal Task PendingDownloadWork => download?.verification;
	private double Now => clock.Elapsed.TotalSeconds;
	private static bool IsServerPeer(ZRpc rpc) => ZNet.instance && !ZNet.instance.IsServer() &&
		ZNet.instance.GetServerRPC() == rpc;
	/// <summary>
	/// The peer must be a ready, connected peer on this server and its host name must be on the
	/// admin list.
	/// </summary>
	internal static bool Authorized(ZRpc rpc)
	{
		ZNet net = ZNet.instance;
		return net && net.IsServer() && rpc != null && rpc.IsConnected() &&
			net.GetPeers().Any(p => p.m_rpc == rpc && p.IsReady()) &&
			net.IsAdmin(rpc.GetSocket().GetHostName());
	}
	/// <summary>
	/// Resets the Hello counter and timers so the next Tick sends fresh Hellos. Has no effect on
	/// the server.
	/// </summary>
	internal void RecheckAvailability()
	{
		if (disposed || !ZNet.instance || ZNet.instance.IsServer()) return;
		unavailable = WaitingForServer; helloAttempts = 0; nextHello = nextPeers = 0;
	}
	/// <summary>
	/// Returns false without sending anything when busy or unavailable. If the send throws, done
	/// has already been called with the failure and true is still returned. The partial file sits
	/// beside the staging folder rather than inside it.
	/// </summary>
	internal bool Request(string staging, bool world, Action<RemoteResult> done)
	{
		session.Refresh();
		if (disposed || download != null || !Available) return false;
		var request = new Download { rpc = confirmed, id = Guid.NewGuid().ToString("N"), epoch = session.Id,
			path = Path.Combine(staging, "server.zip"), partial = staging + ".server.partial",
			world = world, version = availableVersion, done = done, activity = Now,
			window = extendedWindow ? ExtendedWindow : 8 };
		download = request;
		try { Send(request.rpc, TransferProtocol.Kind.Request, request.id, world ? 1 : 0,
			extendedWindow ? ExtendedRequest : MergedChat); }
		catch (Exception error) { FinishDownload("Server request failed: " + error.Message); }
		return true;
	}

	internal void Tick()
	{
		if (disposed) return;
		try
		{
			session.Refresh();
			// On a session change, registrations and confirmation are dropped. A download still
			// receiving fails, but one already verifying is left for TickDownload to finish.
			if (epoch != session.Id)
			{
				epoch = session.Id; confirmed = null; availableVersion = null;
				extendedWindow = false;
				unavailable = WaitingForServer; helloAttempts = 0; nextHello = 0;
				foreach (ZRpc old in registered) old.Unregister(RpcName);
				registered.Clear(); nextPeers = 0;
				if (download != null && download.verification == null)
					FinishDownload("Connection changed before server evidence was received. Local evidence is retained.");
			}
			// Peer registration and Hello retries are checked at most twice a second.
			if (Now >= nextPeers)
			{
				nextPeers = Now + 0.5;
				ZRpc[] peers = RegisterReadyPeers(registered, RpcName, Receive);
				// A Hello is retried every 2 seconds, up to MaxHellos times, only while no Ready
				// has arrived.
				if (unavailable == WaitingForServer && helloAttempts < MaxHellos && Now >= nextHello)
				{
					ZRpc server = peers.FirstOrDefault(IsServerPeer);
					if (server != null)
					{
						helloAttempts++; nextHello = Now + 2;
						TrySend(server, TransferProtocol.Kind.Hello);
					}
				}
			}
			TickDownload();
			TickServing();
		}
		catch (Exception error)
		{
			log("Server evidence transfer failed: " + error.Message);
			if (download != null) FinishDownload(error.Message);
			if (serving != null) StopServing();
		}
	}

	/// <summary>
	/// Registers handler under name on each ready, connected peer not yet in registered, drops the
	/// registrations of peers that are gone, and returns the ready peers.
	/// </summary>
	internal static ZRpc[] RegisterReadyPeers(HashSet<ZRpc> registered, string name, Action<ZRpc, WirePayload> handler)
	{
		ZRpc[] peers = ZNet.instance
			? ZNet.instance.GetPeers().Where(p => p.IsReady() && p.m_rpc.IsConnected()).Select(p => p.m_rpc).ToArray()
			: new ZRpc[0];
		foreach (ZRpc gone in registered.Where(r => !peers.Contains(r)).ToArray())
		{
			gone.Unregister(name); registered.Remove(gone);
		}
		foreach (ZRpc peer in peers)
			if (registered.Add(peer)) peer.Register<WirePayload>(name, handler);
		return peers;
	}

	/// <summary>
	/// One handler serves both sides. Frames from a stale session are dropped except Hello and
	/// Ready, which set up availability for the new one.
	/// </summary>
	private void Receive(ZRpc rpc, WirePayload payload)
	{
		try
		{
			session.Refresh();
			TransferProtocol.Frame frame = TransferProtocol.Decode(payload.Bytes);
			if (epoch != session.Id && frame.kind != TransferProtocol.Kind.Hello && frame.kind != TransferProtocol.Kind.Ready)
				return;
			if (frame.kind == TransferProtocol.Kind.Hello && ZNet.instance && ZNet.instance.IsServer())
			{
				bool allowed = Authorized(rpc);
				// Ready carries the capability in id, 1 or 0 in number for permission, and in text
				// either the version or the refusal reason.
				Send(rpc, TransferProtocol.Kind.Ready, allowed ? WindowCapability : "",
					allowed ? 1 : 0, allowed ? ExportPlugin.PluginVersion : "Server logs require a server admin account.", null);
				return;
			}
			if (frame.kind == TransferProtocol.Kind.Ready && IsServerPeer(rpc))
			{
				// A refusal leaves confirmed null, and its text becomes the unavailability
				// message.
				confirmed = frame.number == 1 ? rpc : null; availableVersion = frame.text;
				extendedWindow = confirmed != null && frame.id == WindowCapability;
				unavailable = frame.number == 1 ? null : frame.text ?? "";
				return;
			}
			if (frame.kind == TransferProtocol.Kind.Request && ZNet.instance && ZNet.instance.IsServer())
			{
				BeginServing(rpc, frame);
				return;
			}
			// Frames for the active serving need a matching peer and id. Access and session are
			// checked again on every frame.
			Serving sent = serving;
			if (sent != null && sent.rpc == rpc && sent.id == frame.id)
			{
				if (sent.cleanup != null) return;
				if (!Authorized(rpc) || sent.epoch != session.Id)
				{
					StopServing();
					return;
				}
				sent.activity = Now;
				if (frame.kind == TransferProtocol.Kind.Cancel) { StopServing(); return; }
				if (frame.kind == TransferProtocol.Kind.Wait) return;
				if (frame.kind == TransferProtocol.Kind.Next && sent.stream != null)
				{
					// Next must echo the server's current offset. Any other value throws, and the
					// catch sends Error and stops serving. A valid Next restores the full window.
					if (frame.number != sent.offset) throw new IOException("Unexpected server download offset.");
					sent.allowance = sent.window;
					return;
				}
				// Committed counts only after every byte was sent. A matching hash disposes the
				// stream and deletes the ZIP on a worker. A mismatch ends the serving without that
				// deletion.
				if (frame.kind == TransferProtocol.Kind.Committed && sent.stream != null &&
					sent.offset == sent.length)
				{
					if (frame.text == sent.hash)
					{
						sent.stream.Dispose(); sent.stream = null;
						// autoClear is read here on the main thread, before the worker starts.
						bool clearTraces = autoClear != null && autoClear();
						sent.cleanup = Task.Run(() => FinishDeliveredExport(sent, clearTraces));
					}
					else EndServing();
					return;
				}
			}
			// Client frames are accepted only for the live download, from the confirmed server,
			// with the same id and session, and only before verification has begun.
			Download incoming = download;
			if (incoming == null || incoming.rpc != rpc || incoming.id != frame.id ||
				incoming.verification != null || !IsServerPeer(rpc) || incoming.epoch != session.Id)
				return;
			incoming.activity = Now;
			if (frame.kind == TransferProtocol.Kind.Error || frame.kind == TransferProtocol.Kind.Cancel)
			{ FinishDownload(frame.text); return; }
			if (frame.kind == TransferProtocol.Kind.Wait) { report("Server: " + frame.text); return; }
			if (frame.kind == TransferProtocol.Kind.Header)
			{
				// The length must be from 1 byte to 16 GiB and the text must be a valid hash.
				// CreateNew throws if a partial file already exists, and ownsPartial is set only
				// after creation, so a file this request did not make is never deleted.
				if (incoming.stream != null || frame.number <= 0 || frame.number > TransferProtocol.MaxArchive || !TransferProtocol.IsHash(frame.text))
					throw new IOException("Invalid server archive header.");
				ArchiveCore.Space(Path.GetDirectoryName(incoming.path), frame.number);
				incoming.length = frame.number; incoming.hash = frame.text;
				incoming.stream = new FileStream(incoming.partial, FileMode.CreateNew, FileAccess.Write, FileShare.None);
				incoming.ownsPartial = true;
				// Next with offset 0 grants the first window.
				Send(rpc, TransferProtocol.Kind.Next, incoming.id, 0); return;
			}
			if (frame.kind == TransferProtocol.Kind.Chunk)
			{
				// Each chunk must start exactly at the current offset, be non-empty and not run
				// past the announced length.
				if (incoming.stream == null || frame.number != incoming.offset || frame.data.Length == 0 || frame.data.Length > incoming.length - incoming.offset)
					throw new IOException("Invalid server archive chunk.");
				incoming.stream.Write(frame.data, 0, frame.data.Length);
				incoming.offset += frame.data.Length;
				if (incoming.offset == incoming.length)
				{
					report("Verifying server download...");
					FileStream file = incoming.stream; incoming.stream = null;
					// The worker flushes, hashes and moves the file. It checks failure before and
					// after hashing, and the hash callback stops early once failure is set. A
					// cancelled download therefore leaves partial for DiscardDownload.
					incoming.verification = Task.Run(() =>
					{
						using (file) { if (incoming.failure != null) throw new OperationCanceledException(); file.Flush(true); }
						if (ArchiveCore.Hash(incoming.partial, () => incoming.failure != null) != incoming.hash)
							throw new IOException("Server archive hash mismatch.");
						if (incoming.failure != null) throw new OperationCanceledException();
						File.Move(incoming.partial, incoming.path); incoming.ownsPartial = false;
					});
				}
				else
				{
					report("Downloading server files: " + (incoming.offset / 1048576.0).ToString("F1") + " / " +
						(incoming.length / 1048576.0).ToString("F1") + " MiB");
					// Sends Next on each full window. With window 8 that is after 262144, 524288
					// and so on, which works because the server sends 32768-byte chunks except the
					// final one, and the final one completes the download instead.
					if (incoming.offset % (incoming.window * TransferProtocol.ChunkSize) == 0)
						Send(rpc, TransferProtocol.Kind.Next, incoming.id, incoming.offset);
				}
			}
		}
		catch (Exception error)
		{
			// A failure ends only the transfer that belongs to the peer that sent the frame.
			log("Server evidence: " + error.Message);
			if (download != null && download.rpc == rpc) FinishDownload(error.Message);
			if (serving != null && serving.rpc == rpc)
			{ TrySend(rpc, TransferProtocol.Kind.Error, serving.id, error.Message); StopServing(); }
		}
	}

	/// <summary>
	/// Polls verification from Tick and keeps the server alive with Wait frames while it runs. On
	/// success, download is cleared before done is called, so the callback may start a new Request.
	/// Before verification, losing the server or 180 seconds without a frame fails the download.
	/// </summary>
	private void TickDownload()
	{
		Download request = download;
		if (request == null) return;
		if (request.failure != null) { FinishDownload(request.failure); return; }
		if (request.verification != null)
		{
			if (!request.verification.IsCompleted) { KeepWaiting(request); return; }
			try
			{
				request.verification.GetAwaiter().GetResult();
				download = null; request.nextWait = 0;
				request.done(new RemoteResult { included = true, worldRequested = request.world,
					bytes = request.length, sha256 = request.hash, version = request.version,
					keepAlive = () => KeepWaiting(request),
					confirm = saved =>
					{
						if (epoch == request.epoch && IsServerPeer(request.rpc))
							TrySend(request.rpc, saved ? TransferProtocol.Kind.Committed : TransferProtocol.Kind.Cancel,
								request.id, saved ? request.hash : "");
					} });
			}
			catch (Exception error) { FinishDownload(error.Message); }
		}
		else if (!IsServerPeer(request.rpc) || !request.rpc.IsConnected() || Now - request.activity > 180)
			FinishDownload("Server download interrupted. Try again.");
	}

	/// <summary>
	/// Limits Wait frames to one per 5 seconds, sent only to the same server in the same session.
	/// </summary>
	private void KeepWaiting(Download request)
	{
		double now = Now;
		if (now < request.nextWait || epoch != request.epoch || !IsServerPeer(request.rpc)) return;
		request.nextWait = now + 5;
		TrySend(request.rpc, TransferProtocol.Kind.Wait, request.id);
	}

	/// <summary>
	/// number is the world flag, 0 or 1, and larger values are dropped silently. includeChat is
	/// true only when the text is neither MergedChat nor ExtendedRequest. If the peer has left,
	/// First throws and the catch reports the error.
	/// </summary>
	private void BeginServing(ZRpc rpc, TransferProtocol.Frame frame)
	{
		if (!TransferProtocol.IsId(frame.id) || frame.number > 1) return;
		if (!Authorized(rpc))
		{
			TrySend(rpc, TransferProtocol.Kind.Error, frame.id, "Server logs require a server admin account."); return;
		}
		if (serving != null)
		{
			TrySend(rpc, TransferProtocol.Kind.Error, frame.id, "Another server export is running. Try again shortly."); return;
		}
		bool extended = frame.text == ExtendedRequest;
		serving = new Serving { rpc = rpc, id = frame.id, epoch = session.Id,
			activity = Now, heartbeat = Now, progress = "Collecting server files...",
			includeChat = !extended && frame.text != MergedChat,
			window = extended ? ExtendedWindow : 8 };
		try
		{
			TrySend(rpc, TransferProtocol.Kind.Wait, serving.id, "Preparing server files...");
			string playerName = ZNet.instance.GetPeers().First(p => p.m_rpc == rpc).m_playerName;
			serving.prepare = beginPrepare(frame.number == 1, playerName);
		}
		catch (Exception error)
		{
			TrySend(rpc, TransferProtocol.Kind.Error, serving.id, "Server capture failed: " + error.Message);
			EndServing();
		}
	}

	/// <summary>
	/// Moves the serving forward one step per Tick. It waits for cleanup, rechecks access, polls
	/// prepare until a capture exists, waits while TryIncludeWorld returns false, builds the ZIP on
	/// a worker, then opens it, sends the Header and streams chunks.
	/// </summary>
	private void TickServing()
	{
		Serving task = serving; if (task == null) return;
		if (task.cleanup != null)
		{
			if (!task.cleanup.IsCompleted) return;
			if (task.cleanup.IsFaulted) log("Server export cleanup failed: " + task.cleanup.Exception.GetBaseException().Message);
			EndServing(); return;
		}
		if (task.epoch != session.Id || !Authorized(task.rpc))
		{
			if (!task.cancel.IsCancellationRequested)
				TrySend(task.rpc, TransferProtocol.Kind.Error, task.id, "Server export access changed.");
			StopServing(); return;
		}
		if (task.file == null)
		{
			if (task.job == null)
			{
				try
				{
					string before = task.progress;
					if (task.prepare != null)
					{
						task.capture = task.prepare();
						if (task.capture == null)
						{
							task.progress = "Waiting for EWP recording...";
							ReportProgress(task, before != task.progress);
							return;
						}
						task.prepare = null; task.progress = "Collecting server files...";
					}
					if (!task.capture.TryIncludeWorld(() => task.cancel.IsCancellationRequested,
						p => task.progress = p))
					{
						ReportProgress(task, before != task.progress);
						return;
					}
					task.job = Task.Run(() => WriteServerZip(task));
				}
				catch (Exception error)
				{
					TrySend(task.rpc, TransferProtocol.Kind.Error, task.id, "Server capture failed: " + error.Message);
					EndServing(); return;
				}
			}
			if (!task.job.IsCompleted)
			{
				ReportProgress(task);
				return;
			}
			try { task.file = task.job.GetAwaiter().GetResult(); log("Server ZIP ready to send: " + Path.GetFileName(task.file)); }
			catch (Exception error)
			{
				if (!task.cancel.IsCancellationRequested)
					TrySend(task.rpc, TransferProtocol.Kind.Error, task.id, "Server capture failed: " + error.Message);
				EndServing(); return;
			}
			task.job = null;
			if (task.cancel.IsCancellationRequested) {
				EndServing(); return;
			}
			// hash was set by the worker before it returned the file path.
			task.stream = File.OpenRead(task.file); task.length = task.stream.Length;
			if (task.length > TransferProtocol.MaxArchive)
			{
				TrySend(task.rpc, TransferProtocol.Kind.Error, task.id,
					"Server ZIP is too large to transfer. Find it in the server's ServerTransfers folder.");
				EndServing(); return;
			}
			Send(task.rpc, TransferProtocol.Kind.Header, task.id, task.length, task.hash);
			task.activity = Now;
		}
		// 180 seconds without any client frame or sent chunk ends the serving.
		if (Now - task.activity > 180) { EndServing(); return; }
		if (task.stream != null)
		{
			int queued = 0;
			// Each Tick sends at most the remaining allowance and at most 8 chunks, and stops
			// while the socket send queue holds 256 KiB or more.
			while (task.allowance > 0 && task.offset < task.length && queued++ < ChunksPerUpdate &&
				task.rpc.GetSocket().GetSendQueueSize() < 262144)
			{
				byte[] bytes = new byte[(int)Math.Min(TransferProtocol.ChunkSize, task.length - task.offset)];
				// A short read throws. Tick's catch then logs it and stops serving.
				if (task.stream.Read(bytes, 0, bytes.Length) != bytes.Length) throw new EndOfStreamException("Server ZIP shortened during transfer.");
				Send(task.rpc, TransferProtocol.Kind.Chunk, task.id, task.offset, "", bytes);
				task.offset += bytes.Length; task.allowance--; task.activity = Now;
			}
		}
	}

	/// <summary>
	/// Sends progress at once when its text changes, otherwise at most every 2 seconds as a
	/// heartbeat.
	/// </summary>
	private void ReportProgress(Serving task, bool changed = false)
	{
		if (!changed && Now - task.heartbeat <= 2) return;
		TrySend(task.rpc, TransferProtocol.Kind.Wait, task.id, task.progress);
		task.heartbeat = Now;
	}

	/// <summary>
	/// Runs on a worker thread. Staging, writing and hashing all poll the cancel token. The finally
	/// queues disposal of the capture whether the steps succeed, fail or are cancelled.
	/// </summary>
	private string WriteServerZip(Serving task)
	{
		try
		{
			CancellationToken token = task.cancel.Token;
			task.capture.Stage(() => token.IsCancellationRequested, p => task.progress = p);
			string file = task.capture.WriteZip(null, () => token.IsCancellationRequested,
				p => task.progress = p, task.includeChat);
			task.hash = ArchiveCore.Hash(file, () => token.IsCancellationRequested);
			return file;
		}
		finally { QueueStagingCleanup(task.capture); }
	}

	/// <summary>
	/// Deletes the ZIP only if its size and hash still equal what was sent. IO and access errors
	/// are logged, and clearTraces still runs afterwards.
	/// </summary>
	private void FinishDeliveredExport(Serving sent, bool clearTraces)
	{
		try
		{
			if (File.Exists(sent.file))
			{
				using (Stream proof = SafeLogFile.Read(sent.file))
					if (proof.Length == sent.length && ArchiveCore.Hash(proof) == sent.hash)
						File.Delete(sent.file);
			}
		}
		catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
		{ log("Could not remove delivered server ZIP: " + error.Message); }
		if (clearTraces) sent.capture.ConfirmServerExport();
	}

	internal void CancelRequest() => FinishDownload("Server download cancelled.");

	/// <summary>
	/// The first call records the reason and tells the server to cancel. While verification is
	/// running it returns early, and TickDownload calls it again when the worker ends, so done is
	/// called only once, with the first reason.
	/// </summary>
	private void FinishDownload(string error)
	{
		Download request = download; if (request == null) return;
		if (request.failure == null)
		{
			request.failure = error;
			TrySend(request.rpc, TransferProtocol.Kind.Cancel, request.id);
		}
		if (request.verification != null && !request.verification.IsCompleted) return;
		download = null; DiscardDownload(request);
		request.done(new RemoteResult { worldRequested = request.world, reason = request.failure, version = request.version });
	}

	/// <summary>
	/// Reading Exception marks a faulted task as observed. The moved archive is deleted too when
	/// verification succeeded, since this request is being discarded.
	/// </summary>
	private void DiscardDownload(Download request)
	{
		GC.KeepAlive(request.verification?.Exception);
		try { request.stream?.Dispose(); if (request.ownsPartial) File.Delete(request.partial);
			if (request.verification?.Status == TaskStatus.RanToCompletion) File.Delete(request.path); }
		catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
		{ log("Could not remove an unfinished server download: " + error.Message); }
	}

	/// <summary>
	/// Requests cancellation. While the archive worker runs, the serving stays in place and
	/// TickServing ends it once the job completes.
	/// </summary>
	private void StopServing()
	{
		Serving task = serving;
		if (task == null || task.cleanup != null) return;
		task.cancel.Cancel();
		// The archive worker owns untracked staging while running. Cleanup resumes when it observes cancellation.
		if (task.job == null || task.job.IsCompleted) EndServing();
	}

	private void EndServing()
	{
		// The slot is cleared first, so repeated calls do nothing.
		Serving task = serving; serving = null; if (task == null) return;
		GC.KeepAlive(task.job?.Exception);
		task.stream?.Dispose(); task.cancel.Dispose();
		Capture capture = task.capture;
		// A detached worker may still borrow the capture. It cleans up after that worker observes cancellation.
		if (task.job == null && capture != null && !capture.Published) QueueStagingCleanup(capture);
	}

	private void QueueStagingCleanup(Capture capture)
	{
		Task.Run(() =>
		{
			try { capture.Dispose(); }
			catch (Exception error) { log("Server export cleanup failed: " + error.Message); }
		});
	}
	/// <summary>
	/// Throws on send failure. Text is trimmed to 240 UTF-8 bytes first.
	/// </summary>
	private static void Send(ZRpc rpc, TransferProtocol.Kind kind, string id = "", long number = 0, string text = "", byte[] bytes = null)
	{
		rpc.Invoke(RpcName, new object[] { new WirePayload(TransferProtocol.Encode(kind, id, number, Short(text), bytes)) });
	}
	private static string Short(string value)
	{
		value = value ?? "";
		// Drops characters from the end, two at a time for a surrogate pair so no half pair
		// remains. For example, 250 ASCII characters become 240.
		while (Encoding.UTF8.GetByteCount(value) > 240)
			value = value.Substring(0, value.Length - (char.IsLowSurrogate(value[value.Length - 1]) ? 2 : 1));
		return value;
	}
	/// <summary>
	/// Best-effort notice that skips closed connections and swallows any send error.
	/// </summary>
	private static void TrySend(ZRpc rpc, TransferProtocol.Kind kind, string id = "", string text = "")
	{ try { if (rpc != null && rpc.IsConnected()) Send(rpc, kind, id, 0, text); } catch { } }
	/// <summary>
	/// While verification runs, FinishDownload returns early and leaves download set. Its files are
	/// then removed by a continuation once the worker ends. A serving with a running job is
	/// detached, and its token is disposed only after the job completes.
	/// </summary>
	public void Dispose()
	{
		disposed = true;
		foreach (ZRpc rpc in registered) rpc.Unregister(RpcName);
		registered.Clear();
		FinishDownload("Log Exporter stopped before the transfer finished.");
		Download pendingDownload = download;
		if (pendingDownload != null)
		{
			download = null;
			pendingDownload.verification.ContinueWith(_ => DiscardDownload(pendingDownload));
		}
		Serving task = serving;
		if (task != null)
		{
			task.cancel.Cancel();
			if (task.job != null && !task.job.IsCompleted)
			{
				serving = null;
				task.job.ContinueWith(completed =>
				{
					GC.KeepAlive(completed.Exception);
					task.cancel.Dispose();
				});
			}
			else EndServing();
		}
	}
}
