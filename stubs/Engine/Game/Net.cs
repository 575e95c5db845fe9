// Stand-in for the Valheim game (assembly_valheim): the network session. ZNet holds this peer's role
// (server/client, dedicated), the peers the host connects and the loaded World; its Awake starts the
// ZDO table and the routed RPC of this peer. One process = one peer; the host's network layer
// (stubs/Host/Network.cs) adds the peers of other processes.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // The loaded world; set by the host.
    public static World World { get; set; }
    bool isServer = true, isDedicated;
    readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    public partial class CrossNetworkUserInfo
    {
        public Splatform.PlatformUserID m_id;
    }

    void Awake()
    {
        instance = this;
        // The host may create ZDOMan with a chosen session id beforehand.
        if (ZDOMan.instance == null) new ZDOMan(System.Random.Shared.NextInt64(1L, long.MaxValue));
        new ZRoutedRpc(ZDOMan.GetSessionID());
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() { return isServer; }
    public bool IsDedicated() { return isDedicated; }
    public ZNetPeer GetPeer(long uid) { return peers.Find(p => p.m_uid == uid); }
    public List<ZNetPeer> GetPeers() { return peers; }
    public ZNetPeer GetServerPeer() { return isServer ? null : peers.Find(p => p.m_server); }

    // Host controls of the session.
    public void HostSetRole(bool server, bool dedicated) { isServer = server; isDedicated = dedicated; }
    public void HostAddPeer(ZNetPeer peer) { peers.RemoveAll(p => p.m_uid == peer.m_uid); peers.Add(peer); }
    public void HostRemovePeer(long uid) { peers.RemoveAll(p => p.m_uid == uid); }
}

// The connection a peer is reached through; GetHostName gives its platform account (e.g. a Steam id).
public partial interface ISocket
{
    string GetHostName();
}

public partial class ZNetPeer
{
    public ISocket m_socket;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, bool server) { m_socket = socket; m_server = server; }
}

public partial class World
{
    public string m_name;
    public string m_seedName;
    public long m_uid;
    public List<ZNet.CrossNetworkUserInfo> m_playerHistory = new List<ZNet.CrossNetworkUserInfo>();

    public World(string name, string seedName, long uid) { m_name = name; m_seedName = seedName; m_uid = uid; }
}
