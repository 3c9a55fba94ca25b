/*
 * Stand-in for the game's session objects: ZNet (role, peers, clock, reference positions and the
 * periodic player list), ZNetView (an object's link to its ZDO and its RPCs), ZNetScene (the
 * prefab registry and the instances of ZDOs) and ZSyncTransform (an object's pose carried in its
 * ZDO). A host starts them through Scene; peers join through ZNet.Connect.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;
    /// <summary>The role the menu chose before the world loads.</summary>
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private double m_netTime = 2040d;
    private float m_periodicSendTimer;
    private Vector3 m_referencePosition;
    private bool m_publicReferencePosition = true;

    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        long session = m_isServer ? 1L + new System.Random().Next(1, int.MaxValue) : 2L + ((long)new System.Random().Next(1, int.MaxValue) << 8);
        m_zdoMan = new ZDOMan(session);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(session);
        m_connectionStatus = m_isServer ? ConnectionStatus.Connected : ConnectionStatus.Connecting;
        ZSteamSocket.RegisterGlobalCallbacks();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_zdoMan.ShutDown();
        m_connectionStatus = ConnectionStatus.None;
        if (instance == this) instance = null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_netTime += dt;
        if (Player.m_localPlayer) m_referencePosition = Player.m_localPlayer.transform.position;
        m_zdoMan.Update(dt);
        SendPeriodicData(dt);
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server) return peer;
        return null;
    }

    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    /// <summary>A new connection: on a server another machine's client, on a client the server.
    /// The peer is registered once its PeerInfo arrives.</summary>
    public ZNetPeer Connect(ISocket socket)
    {
        var peer = new ZNetPeer(socket, !m_isServer);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
        peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        peer.m_rpc.Register<Vector3, bool>("RefPos", RPC_RefPos);
        if (!m_isServer) SendPeerInfo(peer);
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        var info = new ZPackage();
        info.Write(ZDOMan.GetSessionID());
        info.Write(Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "");
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    /// <summary>
    /// In this stub, RPC_PeerInfo stores the uid and name and registers the peer with no version or
    /// password check, unlike the game, which turns away a peer of another version or one with a
    /// wrong password.
    /// </summary>
    private void RPC_PeerInfo(ZRpc rpc, ZPackage info)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = info.ReadLong();
        peer.m_playerName = info.ReadString();
        if (m_isServer) SendPeerInfo(peer);
        else m_connectionStatus = ConnectionStatus.Connected;
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_zdoMan.RemovePeer(peer);
        if (m_isServer && peer.IsReady()) m_zdoMan.ReleaseNearbyZDOS(peer.m_refPos, ZDOMan.GetSessionID());
        m_routedRpc.RemovePeer(peer);
        peer.m_rpc.Dispose();
        if (peer.m_server) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID id)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer != null) peer.m_characterID = id;
    }

    private void RPC_RefPos(ZRpc rpc, Vector3 position, bool publicRefPos)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_refPos = position;
        peer.m_publicRefPos = publicRefPos;
    }

    private void RPC_PlayerList(ZRpc rpc, ZPackage list)
    {
        m_players.Clear();
        for (int count = list.ReadInt(); count > 0; count--)
            m_players.Add(new PlayerInfo { m_name = list.ReadString(), m_characterID = list.ReadZDOID(), m_publicPosition = list.ReadBool(), m_position = list.ReadVector3() });
    }

    /// <summary>Every two seconds: the server sends the player list, a client its reference position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendPeriodicData(float dt)
    {
        m_periodicSendTimer += dt;
        if (m_periodicSendTimer < 2f) return;
        m_periodicSendTimer = 0f;
        if (!m_isServer)
        {
            GetServerRPC()?.Invoke("RefPos", m_referencePosition, m_publicReferencePosition);
            if (Player.m_localPlayer) GetServerRPC()?.Invoke("CharacterID", LocalPlayerCharacterID);
            return;
        }
        m_players.Clear();
        if (!m_isDedicated && Player.m_localPlayer)
            m_players.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = LocalPlayerCharacterID, m_publicPosition = m_publicReferencePosition, m_position = m_referencePosition });
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady())
                m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos, m_position = peer.m_refPos });
        var list = new ZPackage();
        list.Write(m_players.Count);
        foreach (PlayerInfo player in m_players)
        {
            list.Write(player.m_name);
            list.Write(player.m_characterID);
            list.Write(player.m_publicPosition);
            list.Write(player.m_publicPosition ? player.m_position : Vector3.zero);
        }
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) peer.m_rpc.Invoke("PlayerList", list);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public Vector3 GetReferencePosition() => m_referencePosition;

    /// <summary>The players of the last list whose position is public, without the local one.</summary>
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        ZDOID self = LocalPlayerCharacterID;
        foreach (PlayerInfo player in m_players)
            if (player.m_publicPosition && player.m_characterID != self && !player.m_characterID.IsNone()) playerList.Add(player);
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set by ZNetScene while it instantiates the object of an existing ZDO.</summary>
    internal static ZDO m_initZDO;

    public bool m_persistent = true;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.SetPositionAndRotation(m_zdo.GetPosition(), m_zdo.GetRotation());
        }
        else if (ZDOMan.instance != null && ZNetScene.instance)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Register<T>(string name, Action<long, T> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Register<T1, T2>(string name, Action<long, T1, T2> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> handler) => m_functions[name.GetStableHashCode()] = handler;

    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZRoutedRpc.Everybody, method, parameters);

    internal void HandleRoutedRPC(long sender, int method, ZPackage arguments)
    {
        if (m_functions.TryGetValue(method, out Delegate handler))
            handler.DynamicInvoke(RpcArguments.Read(handler, sender, arguments));
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
            if (view) Destroy(view.gameObject);
        m_instances.Clear();
        if (instance == this) instance = null;
    }

    /// <summary>Adds a prefab after Awake, as a mod registering its own does.</summary>
    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view ? view.gameObject : null;
    }

    /// <summary>Removes an object and, when this instance owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Every loaded zone is ready; zones load around the local reference position.</summary>
    public bool IsAreaReady(Vector3 point) => ZNet.instance && InActiveArea(point, ZNet.instance.GetReferencePosition());

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2i zone = ZoneSystem.GetZone(point), center = ZoneSystem.GetZone(refPoint);
        return Math.Abs(zone.x - center.x) <= ZoneSystem.ActiveArea && Math.Abs(zone.y - center.y) <= ZoneSystem.ActiveArea;
    }

    /// <summary>Creates the objects of ZDOs near the reference position that have none here yet,
    /// and removes the objects whose ZDO is gone.</summary>
    private void Update()
    {
        if (!ZNet.instance || ZDOMan.instance == null) return;
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (pair.Value && ZDOMan.instance.GetZDO(pair.Key.m_uid) == pair.Key) continue;
            m_instances.Remove(pair.Key);
            if (pair.Value) UnityEngine.Object.Destroy(pair.Value.gameObject);
        }
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), new SimulationDistance(ZoneSystem.ActiveArea, 0, false), near);
        // This stub instantiates every ZDO in the active area that has no instance within the same
        // frame, unlike the game, which creates only a limited number of objects per frame.
        foreach (ZDO zdo in near)
        {
            if (m_instances.ContainsKey(zdo)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.m_initZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
        }
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    private ZNetView m_nview;
    private Rigidbody m_body;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    private void OnEnable() => MonoUpdaters.Syncs.Add(this);
    private void OnDisable() => MonoUpdaters.Syncs.Remove(this);

    internal void CustomFixedUpdate()
    {
        if (!m_nview.IsValid()) return;
        ClientSync(Time.fixedDeltaTime);
        if (m_nview.IsOwner()) OwnerSync();
    }

    /// <summary>Writes this object's pose and velocity into its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
        if (m_syncScale) zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        if (!m_body) return;
        if (m_syncBodyVelocity)
        {
            zdo.Set(ZDOVars.s_bodyVelHash, m_body.linearVelocity);
            zdo.Set(ZDOVars.s_bodyAVelHash, m_body.angularVelocity);
        }
        else zdo.Set(ZDOVars.s_velHash, m_body.linearVelocity);
    }

    /// <summary>Where another instance owns this object, moves it to the pose in its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClientSync(float dt)
    {
        // The dt argument goes unused here, and the pose is copied straight from the ZDO, unlike
        // the game, which interpolates and extrapolates towards the ZDO's pose over several
        // frames.
        if (m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) transform.position = zdo.GetPosition();
        if (m_syncRotation) transform.rotation = zdo.GetRotation();
        if (m_syncScale) transform.localScale = zdo.GetVec3(ZDOVars.s_scaleHash, transform.localScale);
    }

    public void SyncNow()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) OwnerSync();
    }
}
