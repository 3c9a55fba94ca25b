/*
 * Stand-in for the game's ZDO manager: it creates, finds and destroys ZDOs by id, prefab and
 * 64 m zone, and keeps every peer up to date. Each frame ZDOMan.Update calls SendZDOToPeers2,
 * which gives every peer a send pass (SendZDOs) every 0.05 s: nothing while the socket holds
 * more than 10240 bytes, otherwise the ZDOs of the zones around the peer's reference point that
 * changed since the peer last got them (CreateSyncList, sorted by ServerSortSendZDOS) are packed
 * into one ZDOData package of up to 10240 bytes. RPC_ZDOData applies a received package entry by
 * entry: the ZDO looked up, then owner and data taken when their revisions are newer. On the
 * server, Update also runs a release pass every 2 s (ReleaseZDOS) for its own session and for each
 * peer's reference point.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps ZDOs in two tables, one by id and one by 64 m zone, which AddToTables, MoveSector and
/// DestroyZDO update together. A ZDO is queued for a peer when its id is forced or when ShouldSend
/// sees a newer data or owner revision than the one recorded for that peer. Each package sent or
/// received records those revisions per peer, so the same state is not sent back.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object other) => other is Vector2i v && v == this;
    public override int GetHashCode() => x * 92821 ^ y;
    public override string ToString() => $"({x}, {y})";
}

/// <summary>How many zones around a centre zone are searched.</summary>
public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

public class ZDOMan
{
    public class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public uint m_dataRevision;
            public ushort m_ownerRevision;
            public float m_syncTime;

            public PeerZDOInfo(uint dataRevision, ushort ownerRevision, float syncTime)
            {
                m_dataRevision = dataRevision;
                m_ownerRevision = ownerRevision;
                m_syncTime = syncTime;
            }
        }

        public ZNetPeer m_peer;
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
        public HashSet<ZDOID> m_invalidSector = new HashSet<ZDOID>();

        public void ForceSendZDO(ZDOID id) => m_forceSend.Add(id);

        /// <summary>True when the peer has not seen this ZDO's current owner and data.</summary>
        public bool ShouldSend(ZDO zdo) =>
            m_forceSend.Contains(zdo.m_uid) || !m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info) ||
            zdo.DataRevision > info.m_dataRevision || zdo.OwnerRevision > info.m_ownerRevision;
    }

    public static ZDOMan instance;
    private static long s_sessionID;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2i, List<ZDO>> m_objectsBySector = new Dictionary<Vector2i, List<ZDO>>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly HashSet<ZDOID> m_clientChangeQueue = new HashSet<ZDOID>();
    private readonly List<ZDO> m_tempNearObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempToSync = new List<ZDO>();
    private readonly List<ZDO> m_tempSectorObjects = new List<ZDO>();
    private uint m_nextUid = 1;
    private float m_sendTimer;
    private float m_releaseTimer;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefab);
        zdo.SetOwner(s_sessionID);
        AddToTables(zdo);
        return zdo;
    }

    private void AddToTables(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        Vector2i sector = zdo.GetSector();
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) m_objectsBySector.Add(sector, list = new List<ZDO>());
        list.Add(zdo);
    }

    internal void MoveSector(ZDO zdo, Vector2i from)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        if (m_objectsBySector.TryGetValue(from, out List<ZDO> list)) list.Remove(zdo);
        Vector2i sector = zdo.GetSector();
        if (!m_objectsBySector.TryGetValue(sector, out list)) m_objectsBySector.Add(sector, list = new List<ZDO>());
        list.Add(zdo);
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        if (m_objectsBySector.TryGetValue(zdo.GetSector(), out List<ZDO> list)) list.Remove(zdo);
        ZDOExtraData.Release(zdo.m_uid);
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers) peer.ForceSendZDO(id);
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_uid == peerID) peer.ForceSendZDO(id);
    }

    /// <summary>A changed ZDO is sent again to every peer.</summary>
    public void SetDirtySector(ZDO zdo) => zdo.DataRevision++;

    internal void ClientChanged(ZDOID id)
    {
        if (ZNet.instance && !ZNet.instance.IsServer()) m_clientChangeQueue.Add(id);
    }

    /// <summary>Adds the ZDOs of one zone's bucket of a prefab per call, in zone order; true once
    /// the last zone is done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var sectors = new List<Vector2i>(m_objectsBySector.Keys);
        sectors.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        if (index >= sectors.Count) return true;
        foreach (ZDO zdo in m_objectsBySector[sectors[index]])
            if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index++;
        return index >= sectors.Count;
    }

    public List<ZDO> GetPortalList()
    {
        var portals = new List<ZDO>();
        if (!Game.instance) return portals;
        var hashes = new HashSet<int>();
        foreach (GameObject prefab in Game.instance.m_portalPrefabs) hashes.Add(prefab.name.GetStableHashCode());
        foreach (ZDO zdo in m_objectsByID.Values)
            if (hashes.Contains(zdo.GetPrefab())) portals.Add(zdo);
        return portals;
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> objects)
    {
        int area = distance.m_area + (distance.m_includeDistant ? distance.m_distantArea : 0);
        for (int y = sector.y - area; y <= sector.y + area; y++)
            for (int x = sector.x - area; x <= sector.x + area; x++)
                if (m_objectsBySector.TryGetValue(new Vector2i(x, y), out List<ZDO> list)) objects.AddRange(list);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer netPeer)
    {
        var peer = new ZDOPeer { m_peer = netPeer };
        m_peers.Add(peer);
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    public void RemovePeer(ZNetPeer netPeer) => m_peers.RemoveAll(peer => peer.m_peer == netPeer);

    private ZDOPeer FindPeer(ZRpc rpc)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_rpc == rpc) return peer;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        if (ZNet.instance && ZNet.instance.IsServer()) ReleaseZDOS(dt);
        SendZDOToPeers2(dt);
    }

    private void ReleaseZDOS(float dt)
    {
        m_releaseTimer += dt;
        if (m_releaseTimer < 2f) return;
        m_releaseTimer = 0f;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
        foreach (ZDOPeer peer in m_peers.ToArray()) ReleaseNearbyZDOS(peer.m_peer.m_refPos, peer.m_peer.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendZDOToPeers2(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f) return;
        m_sendTimer = 0f;
        foreach (ZDOPeer peer in m_peers.ToArray()) SendZDOs(peer, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int queued = peer.m_peer.m_socket.GetSendQueueSize();
        if (!flush && queued > 10240) return false;
        int available = 10240 - queued;
        m_tempToSync.Clear();
        CreateSyncList(peer, m_tempToSync);
        if (m_tempToSync.Count == 0 && peer.m_invalidSector.Count == 0) return false;
        var package = new ZPackage();
        package.Write(peer.m_invalidSector.Count);
        foreach (ZDOID id in peer.m_invalidSector) package.Write(id);
        peer.m_invalidSector.Clear();
        float now = Time.time;
        var data = new ZPackage();
        foreach (ZDO zdo in m_tempToSync)
        {
            if (package.Size() > available) break;
            peer.m_forceSend.Remove(zdo.m_uid);
            package.Write(zdo.m_uid);
            package.Write(zdo.OwnerRevision);
            package.Write(zdo.DataRevision);
            package.Write(zdo.GetOwner());
            package.Write(zdo.GetPosition());
            data.Clear();
            zdo.Serialize(data);
            package.Write(data);
            peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, now);
        }
        package.Write(ZDOID.None);
        peer.m_peer.m_rpc.Invoke("ZDOData", package);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        Vector3 refPos = peer.m_peer.GetRefPos();
        m_tempSectorObjects.Clear();
        FindSectorObjects(ZoneSystem.GetZone(refPos), new SimulationDistance(ZoneSystem.ActiveArea, 0, false), m_tempSectorObjects);
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO forced = GetZDO(id);
            if (forced != null && !m_tempSectorObjects.Contains(forced)) m_tempSectorObjects.Add(forced);
        }
        foreach (ZDO zdo in m_tempSectorObjects)
            if (peer.ShouldSend(zdo)) toSync.Add(zdo);
        ServerSortSendZDOS(toSync, refPos, peer);
    }

    /// <summary>Forced ZDOs first, then nearer ones first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerSortSendZDOS(List<ZDO> objects, Vector3 refPos, ZDOPeer peer)
    {
        foreach (ZDO zdo in objects)
            zdo.m_tempSortValue = Vector3.Distance(zdo.GetPosition(), refPos) - (peer.m_forceSend.Contains(zdo.m_uid) ? 1000f : 0f);
        objects.Sort(ServerSendCompare);
    }

    private static int ServerSendCompare(ZDO a, ZDO b) => a.m_tempSortValue.CompareTo(b.m_tempSortValue);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer peer = FindPeer(rpc);
        if (peer == null) return;
        float now = Time.time;
        for (int invalid = pkg.ReadInt(); invalid > 0; invalid--) pkg.ReadZDOID();
        while (true)
        {
            ZDOID id = pkg.ReadZDOID();
            if (id.IsNone()) break;
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            ZPackage data = pkg.ReadPackage();
            ZDO zdo = GetZDO(id);
            if (zdo == null)
            {
                zdo = new ZDO(id, position);
                AddToTables(zdo);
            }
            if (ownerRevision > zdo.OwnerRevision)
            {
                zdo.SetOwnerInternal(owner);
                zdo.OwnerRevision = ownerRevision;
            }
            if (dataRevision > zdo.DataRevision)
            {
                zdo.SetPosition(position);
                zdo.Deserialize(data);
                zdo.DataRevision = dataRevision;
            }
            peer.m_zdos[id] = new ZDOPeer.PeerZDOInfo(dataRevision, ownerRevision, now);
        }
    }

    /// <summary>Gives uid the ZDOs in its active area that have no owner or whose owner is gone,
    /// and lets go of those it owns in the ring beyond.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        m_tempNearObjects.Clear();
        FindSectorObjects(ZoneSystem.GetZone(refPosition), new SimulationDistance(ZoneSystem.ActiveArea, ZoneSystem.ActiveArea, true), m_tempNearObjects);
        foreach (ZDO zdo in m_tempNearObjects)
        {
            if (!zdo.Persistent) continue;
            long owner = zdo.GetOwner();
            bool near = ZNetScene.InActiveArea(zdo.GetPosition(), refPosition);
            if (owner == uid && !near) zdo.SetOwner(0L);
            else if (near && (owner == 0L || (owner != s_sessionID && !m_peers.Exists(peer => peer.m_peer.m_uid == owner))))
                zdo.SetOwner(uid);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutDown()
    {
        m_objectsByID.Clear();
        m_objectsBySector.Clear();
        m_peers.Clear();
        ZDOExtraData.Reset();
        if (instance == this) instance = null;
    }
}
