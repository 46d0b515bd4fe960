/*
 * Switches a server's EWP recording from a client. On a client, Tick registers an RPC handler on
 * ready peers, asks the connected server's plugin for its recording state, and Request sends a
 * switch; the server's Ready reply carries the state back. On a server, the same handler answers
 * admins (checked as NetworkExport does) through the getters and the setter it was given. Frames
 * use TransferProtocol: Hello asks, Request switches (number 1 or 0), Ready answers with flags in
 * number (1 requested, 2 recording, 4 supported) and the status in text, and Error refuses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValheimLogExporter
{
    internal sealed class RemoteEwpControl : IDisposable
    {
        private const string RpcName = "ValheimLogExporter.EwpRecordingV1";
        private const string Checking = "Checking server recording...";
        private readonly SessionContext session;
        private readonly Func<bool> requested, recording, supported, serverAvailable;
        private readonly Func<string> status;
        private readonly Action<bool> setLocal;
        private readonly Action<string> warning, log;
        private readonly HashSet<ZRpc> registered = new HashSet<ZRpc>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// epoch is the session the registrations and answer belong to; answeredBy is the server
        /// connection whose Ready reply the state below came from.
        /// </summary>
        private string epoch;
        private ZRpc answeredBy;
        private double nextPeers, nextQuery;
        private bool disposed;

        internal bool Supported { get; private set; }
        internal bool Recording { get; private set; }
        internal bool Requested { get; private set; }
        /// <summary>True from a Request until the server's answer arrives.</summary>
        internal bool Changing { get; private set; }
        internal string Status { get; private set; } = Checking;
        /// <summary>True on a client whose connected server's plugin answered in this session.</summary>
        internal bool Available => !disposed && answeredBy != null && IsServerPeer(answeredBy) && answeredBy.IsConnected() && serverAvailable();
        private double Now => clock.Elapsed.TotalSeconds;

        internal RemoteEwpControl(SessionContext session, Func<bool> requested, Func<bool> recording, Func<bool> supported,
            Func<string> status, Action<bool> setLocal, Action<string> warning, Action<string> log, Func<bool> serverAvailable)
        {
            this.session = session; this.requested = requested; this.recording = recording; this.supported = supported;
            this.status = status; this.setLocal = setLocal; this.warning = warning; this.log = log;
            this.serverAvailable = serverAvailable;
        }

        private static bool IsServerPeer(ZRpc rpc) => ZNet.instance && !ZNet.instance.IsServer() && ZNet.instance.GetServerRPC() == rpc;

        internal void Tick()
        {
            if (disposed) return;
            session.Refresh();
            if (epoch != session.Id)
            {
                epoch = session.Id; answeredBy = null; nextPeers = nextQuery = 0;
                Supported = Recording = Requested = Changing = false; Status = Checking;
                foreach (ZRpc old in registered) old.Unregister(RpcName);
                registered.Clear();
            }
            if (Now < nextPeers) return;
            nextPeers = Now + 0.5;
            NetworkExport.RegisterReadyPeers(registered, RpcName, Receive);
            if (answeredBy == null) Refresh();
        }

        /// <summary>Asks the server for its state, at most every two seconds.</summary>
        internal void Refresh()
        {
            if (disposed || Now < nextQuery || !serverAvailable()) return;
            ZRpc server = ZNet.instance ? ZNet.instance.GetServerRPC() : null;
            if (server == null || !registered.Contains(server)) return;
            nextQuery = Now + 2;
            Send(server, TransferProtocol.Kind.Hello);
        }

        internal void Request(bool value)
        {
            if (!Available) return;
            Requested = value; Changing = true; Status = Checking;
            Send(answeredBy, TransferProtocol.Kind.Request, value ? 1 : 0);
        }

        private void Receive(ZRpc rpc, WirePayload payload)
        {
            try
            {
                session.Refresh();
                TransferProtocol.Frame frame = TransferProtocol.Decode(payload.Bytes);
                if (ZNet.instance && ZNet.instance.IsServer())
                {
                    if (frame.kind != TransferProtocol.Kind.Hello && frame.kind != TransferProtocol.Kind.Request) return;
                    if (!NetworkExport.Authorized(rpc))
                    {
                        Send(rpc, TransferProtocol.Kind.Error, 0, "Server logs require a server admin account.");
                        return;
                    }
                    if (frame.kind == TransferProtocol.Kind.Request)
                    {
                        try
                        {
                            setLocal(frame.number == 1);
                            log?.Invoke("EWP recording switched " + (frame.number == 1 ? "on" : "off") + " by " + rpc.GetSocket().GetHostName());
                        }
                        catch (Exception error) { warning("Could not switch EWP recording: " + error.Message); }
                    }
                    Send(rpc, TransferProtocol.Kind.Ready, (requested() ? 1 : 0) | (recording() ? 2 : 0) | (supported() ? 4 : 0), status());
                    return;
                }
                if (!IsServerPeer(rpc) || epoch != session.Id) return;
                if (frame.kind == TransferProtocol.Kind.Ready)
                {
                    answeredBy = rpc; Changing = false; Status = frame.text;
                    Requested = (frame.number & 1) != 0; Recording = (frame.number & 2) != 0; Supported = (frame.number & 4) != 0;
                }
                else if (frame.kind == TransferProtocol.Kind.Error)
                {
                    answeredBy = null; Changing = false; Status = frame.text;
                }
            }
            catch (Exception error) { warning("Server EWP recording: " + error.Message); }
        }

        private static void Send(ZRpc rpc, TransferProtocol.Kind kind, long number = 0, string text = "")
            => rpc.Invoke(RpcName, new object[] { new WirePayload(TransferProtocol.Encode(kind, "", number, text ?? "")) });

        public void Dispose()
        {
            disposed = true;
            foreach (ZRpc rpc in registered) rpc.Unregister(RpcName);
            registered.Clear();
        }
    }
}
