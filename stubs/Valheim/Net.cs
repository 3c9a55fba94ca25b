/*
 * Stand-in for the game's networking: ZNet (the session, its peers and clock), ZNetPeer and its
 * socket, ZRpc (named calls over one connection), ZRoutedRpc (calls routed by peer id through the
 * server), the Steam socket's callback registration, and the RPC argument (de)serialization
 * shared by them. A peer's socket records what is sent to it; what a peer sends is handed in
 * through ZRpc.Receive, which goes through the game's own package handling.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage package);
    int GetSendQueueSize();
    void Close();
}

/// <summary>A connection to another machine: it keeps every package sent to it, and hands in
/// what that machine sends, as its own ZRpc and ZRoutedRpc would.</summary>
public class PeerSocket : ISocket
{
    public readonly List<ZPackage> Sent = new List<ZPackage>();
    public bool Connected = true;
    /// <summary>Bytes still waiting to leave; a run sets it to model a slow link.</summary>
    public int Queued;

    public bool IsConnected() => Connected;
    public void Send(ZPackage package) => Sent.Add(new ZPackage(package.GetArray()));
    public int GetSendQueueSize() => Queued;
    public void Close() => Connected = false;

    /// <summary>Another machine connects and introduces itself with its session id.</summary>
    public static ZNetPeer Join(long uid, string playerName = "Remote")
    {
        ZNetPeer peer = ZNet.instance.Connect(new PeerSocket());
        var info = new ZPackage();
        info.Write(uid);
        info.Write(playerName);
        Call(peer, "PeerInfo", info);
        return peer;
    }

    /// <summary>The other machine calls a method on this connection.</summary>
    public static void Call(ZNetPeer peer, string method, params object[] parameters) => peer.m_rpc.Receive(ZRpc.Pack(method, parameters));

    /// <summary>A routed call from sender to target arrives on this connection: sent by the other
    /// machine itself, or relayed by the server.</summary>
    public static void CallRouted(ZNetPeer peer, long sender, long target, string method, params object[] parameters) =>
        CallRouted(peer, sender, target, ZDOID.None, method, parameters);

    /// <summary>A routed call to the object of a ZDO arrives on this connection.</summary>
    public static void CallRouted(ZNetPeer peer, long sender, long target, ZDOID zdo, string method, params object[] parameters) =>
        Call(peer, "RoutedRPC", ZRoutedRpc.Pack(sender, target, zdo, method, parameters));

    /// <summary>The arguments of every routed call named method that went out on this connection.</summary>
    public List<ZPackage> Routed(string method)
    {
        var found = new List<ZPackage>();
        foreach (ZPackage package in Sent)
        {
            package.SetPos(0);
            if (package.ReadInt() != "RoutedRPC".GetStableHashCode()) continue;
            var call = ZRoutedRpc.Unpack(package.ReadPackage());
            if (call.Method == method.GetStableHashCode()) found.Add(call.Arguments);
        }
        return found;
    }
}

public class ZRpc : IDisposable
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private int m_sentData;
    private int m_recvData;

    public ZRpc(ISocket socket) { m_socket = socket; }

    public void Register(string name, Action<ZRpc> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Register<T>(string name, Action<ZRpc, T> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> handler) => m_functions[name.GetStableHashCode()] = handler;

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        ZPackage package = Pack(method, parameters);
        m_sentData += package.Size();
        m_socket.Send(package);
    }

    internal static ZPackage Pack(string method, object[] parameters)
    {
        var package = new ZPackage();
        package.Write(method.GetStableHashCode());
        foreach (object parameter in parameters) package.WriteObject(parameter);
        return package;
    }

    /// <summary>A package that arrived from the other end.</summary>
    public void Receive(ZPackage package)
    {
        m_recvData += package.Size();
        package.SetPos(0);
        HandlePackage(package);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandlePackage(ZPackage package)
    {
        int hash = package.ReadInt();
        if (hash == 0 || !m_functions.TryGetValue(hash, out Delegate handler)) return;
        handler.DynamicInvoke(RpcArguments.Read(handler, this, package));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose() => m_socket.Close();
}

/// <summary>Reads a handler's arguments after the leading one (the caller) from a package.</summary>
internal static class RpcArguments
{
    internal static object[] Read(Delegate handler, object first, ZPackage package)
    {
        ParameterInfo[] parameters = handler.Method.GetParameters();
        // A closed static delegate or a lambda may carry its target as an extra first parameter.
        int offset = parameters.Length - handler.GetType().GetMethod("Invoke").GetParameters().Length;
        var arguments = new object[parameters.Length - offset];
        arguments[0] = first;
        for (int i = 1; i < arguments.Length; i++) arguments[i] = package.ReadObject(parameters[i + offset].ParameterType);
        return arguments;
    }
}

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_publicRefPos;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public Action<long> m_onNewPeer;
    private readonly bool m_server;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private long m_id;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Register<T>(string name, Action<long, T> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Register<T1, T2>(string name, Action<long, T1, T2> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> handler) => m_functions[name.GetStableHashCode()] = handler;
    public void Register<T1, T2, T3, T4, T5, T6>(string name, Action<long, T1, T2, T3, T4, T5, T6> handler) => m_functions[name.GetStableHashCode()] = handler;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters) =>
        Route(Pack(m_id, targetPeerID, targetZDO, methodName, parameters), targetPeerID);

    internal static ZPackage Pack(long sender, long target, ZDOID targetZDO, string method, object[] parameters)
    {
        var data = new ZPackage();
        data.Write(sender);
        data.Write(target);
        data.Write(targetZDO);
        data.Write(method.GetStableHashCode());
        var arguments = new ZPackage();
        foreach (object parameter in parameters) arguments.WriteObject(parameter);
        data.Write(arguments);
        return data;
    }

    internal static (long Sender, long Target, ZDOID Zdo, int Method, ZPackage Arguments) Unpack(ZPackage data)
    {
        data.SetPos(0);
        return (data.ReadLong(), data.ReadLong(), data.ReadZDOID(), data.ReadInt(), data.ReadPackage());
    }

    /// <summary>Delivers here when this session is a target, and passes the call on: the server to
    /// the target peer (every peer for Everybody), a client to the server.</summary>
    private void Route(ZPackage data, long target)
    {
        if (target == m_id || target == Everybody) Handle(data);
        if (target == m_id) return;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (m_server && peer.m_uid != target && target != Everybody) continue;
            if (m_server && target == Everybody && peer.m_uid == Sender(data)) continue;
            if (peer.IsReady()) peer.m_rpc.Invoke("RoutedRPC", data);
        }
    }

    private static long Sender(ZPackage data) => Unpack(data).Sender;

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage data)
    {
        if (m_server) Route(data, Unpack(data).Target);
        else Handle(data);
    }

    private void Handle(ZPackage data)
    {
        var call = Unpack(data);
        if (call.Zdo.IsNone())
        {
            if (m_functions.TryGetValue(call.Method, out Delegate handler))
                handler.DynamicInvoke(RpcArguments.Read(handler, call.Sender, call.Arguments));
            return;
        }
        GameObject target = ZNetScene.instance ? ZNetScene.instance.FindInstance(call.Zdo) : null;
        if (target) target.GetComponent<ZNetView>()?.HandleRoutedRPC(call.Sender, call.Method, call.Arguments);
    }
}

public class ZSteamSocket
{
    private static Callback<SteamNetConnectionStatusChangedCallback_t> m_statusChanged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterGlobalCallbacks()
    {
        if (m_statusChanged != null) return;
        m_statusChanged = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnStatusChanged);
    }

    private static void OnStatusChanged(SteamNetConnectionStatusChangedCallback_t data) { }
}
