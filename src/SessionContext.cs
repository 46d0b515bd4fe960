/*
 * Names the game session that journal lines and exports belong to. Refresh reads the current
 * network instance, its world and its server connection, and a change of any of them gives a new
 * random id, so lines from different worlds, servers or launches of a world never share one.
 */
using System;
using UnityEngine;

namespace ValheimLogExporter
{
    internal sealed class SessionContext
    {
        private ZNet network;
        private World world;
        private ZRpc server;
        private DateTime started = DateTime.UtcNow;

        /// <summary>32 hex digits ("N" format); a new one is made whenever the identity changes.</summary>
        internal string Id { get; private set; } = Guid.NewGuid().ToString("N");
        internal string WorldName { get; private set; }
        /// <summary>0 while no world is loaded.</summary>
        internal long WorldUid { get; private set; }

        internal void Refresh()
        {
            ZNet current = ZNet.instance ? ZNet.instance : null;
            World currentWorld = current == null ? null : current.GetWorld();
            ZRpc currentServer = current == null || current.IsServer() ? null : current.GetServerRPC();
            if (ReferenceEquals(current, network) && ReferenceEquals(currentWorld, world) && ReferenceEquals(currentServer, server))
                return;
            network = current;
            world = currentWorld;
            server = currentServer;
            Id = Guid.NewGuid().ToString("N");
            started = DateTime.UtcNow;
            WorldName = currentWorld?.m_name;
            WorldUid = currentWorld?.m_uid ?? 0;
        }

        /// <summary>The session as the manifest's "session" and the journal's session event record it.</summary>
        internal object Capture()
        {
            bool connected = network != null;
            return new
            {
                id = Id,
                worldName = WorldName,
                worldUid = WorldUid,
                role = !connected ? "none" : network.IsDedicated() ? "dedicated" : network.IsServer()
                    ? (ZNet.IsOpenServer() ? "open-server" : "single-player") : "client",
                peerId = connected ? ZNet.GetUID() : 0L,
                startedUtc = started.ToString("o")
            };
        }

        internal static object Position(Vector3 position) => new { x = position.x, y = position.y, z = position.z };
    }
}
