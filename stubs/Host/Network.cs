// Host example: stand-in for the game's network between host processes — a dedicated server (--server PORT) and
// players who join it (--connect PORT). Plain TCP on 127.0.0.1, each message one length-prefixed ZPackage frame:
// the client's hello (its peer id, name, platform id and character), routed RPCs (ZRoutedRpc.HostForward →
// HostDeliver on the other side, the server relays calls meant for another peer) and ZDOs (each peer sends the
// ZDOs it owns when they change or go; the server also sends on what the others own). Sockets are read on their
// own threads; messages are handled on the frame loop (Poll before each frame, Flush after it).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Host
{
    static class HostNet
    {
        public const long ServerSessionID = 1000;
        enum Msg { Hello, Rpc, Zdo, Gone }

        // One connection: the peer on its other end, and what was sent to it.
        sealed class Link : ISocket
        {
            public TcpClient Tcp;
            public long Uid;
            public string Platform = "";
            public volatile bool Closed;
            public readonly ConcurrentQueue<ZPackage> Inbox = new ConcurrentQueue<ZPackage>();
            public readonly Dictionary<ZDOID, byte[]> Sent = new Dictionary<ZDOID, byte[]>();
            public ZNetPeer Peer;
            public string GetHostName() => Platform;
        }

        static TcpListener listener;
        static readonly List<Link> links = new List<Link>();
        public static bool Active => listener != null || links.Count > 0;

        static void Out(string s) => System.Console.WriteLine(s);

        // Dedicated server: waits for players on the port.
        public static void Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Hook();
            Out("server: listening on 127.0.0.1:" + port);
        }

        // A player joins the server on the port: hello (peer id, name, platform id, character), then the server's id.
        public static void Connect(int port, string name, ZDOID character)
        {
            var link = new Link { Tcp = new TcpClient() };
            link.Tcp.Connect(IPAddress.Loopback, port);
            // The hello carries no password and no game version, both of which the game's own
            // handshake checks before a player may join, so any process that reaches the port is
            // let in.
            var hello = new ZPackage();
            hello.Write((int)Msg.Hello);
            hello.Write(ZDOMan.GetSessionID());
            hello.Write(name);
            hello.Write("Steam_" + (76561197960265728L + HostWorld.PlayerID));
            hello.Write(character);
            Write(link, hello);
            ZPackage welcome = Read(link.Tcp.GetStream()) ?? throw new InvalidOperationException("the server closed the connection");
            welcome.ReadInt();
            link.Uid = welcome.ReadLong();
            link.Peer = new ZNetPeer(link, true) { m_uid = link.Uid, m_playerName = "" };
            links.Add(link);
            Join();
            Start(link);
            Hook();
            Out("client: joined the server " + link.Uid + " on 127.0.0.1:" + port);
        }

        // After a relog the new ZNet gets the server peer again.
        public static void Join()
        {
            foreach (Link l in links) if (l.Peer != null && ZNet.instance != null) ZNet.instance.HostAddPeer(l.Peer);
        }

        static void Hook()
        {
            ZRoutedRpc.HostForward = Forward;
            ZDOMan.HostSend = (peer, zdo) => { foreach (Link l in links) if (l.Peer != null && (l.Uid == peer || listener == null)) SendZdo(l, zdo); };
        }

        static void Start(Link link)
        {
            var t = new Thread(() =>
            {
                try { for (ZPackage p; (p = Read(link.Tcp.GetStream())) != null;) link.Inbox.Enqueue(p); }
                catch (Exception) { }
                link.Closed = true;
            }) { IsBackground = true };
            t.Start();
        }

        static ZPackage Read(System.IO.Stream s)
        {
            var head = new byte[4];
            if (!Fill(s, head)) return null;
            var body = new byte[BitConverter.ToInt32(head, 0)];
            return Fill(s, body) ? new ZPackage(body) : null;
        }

        static bool Fill(System.IO.Stream s, byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r)
                if ((r = s.Read(b, n, b.Length - n)) <= 0) return false;
            return true;
        }

        static void Write(Link l, ZPackage p)
        {
            if (l.Closed) return;
            byte[] body = p.GetArray();
            try
            {
                var s = l.Tcp.GetStream();
                s.Write(BitConverter.GetBytes(body.Length), 0, 4);
                s.Write(body, 0, body.Length);
            }
            catch (Exception) { l.Closed = true; }
        }

        // ---- routed RPCs ----
        static void Forward(long target, string method, object[] args)
        {
            ZPackage p = Repack(ZDOMan.GetSessionID(), target, method, args);
            foreach (Link l in links)
                if (l.Peer != null && (listener == null || target == ZRoutedRpc.Everybody || l.Uid == target)) Write(l, p);
        }

        /// <summary>
        /// Only these nine argument types can travel. The game's RPC serializer also takes others,
        /// such as double and lists of strings, but here those throw, and so does a null argument.
        /// </summary>
        static void WriteArg(ZPackage p, object a)
        {
            switch (a)
            {
                case ZPackage z: p.Write(0); p.Write(z); break;
                case string s: p.Write(1); p.Write(s); break;
                case int i: p.Write(2); p.Write(i); break;
                case long l: p.Write(3); p.Write(l); break;
                case float f: p.Write(4); p.Write(f); break;
                case bool b: p.Write(5); p.Write(b); break;
                case UnityEngine.Vector3 v: p.Write(6); p.Write(v); break;
                case UnityEngine.Quaternion q: p.Write(7); p.Write(q); break;
                case ZDOID d: p.Write(8); p.Write(d); break;
                default: throw new ArgumentException("RPC argument of type " + (a == null ? "null" : a.GetType().Name) + " cannot be sent");
            }
        }

        static object ReadArg(ZPackage p)
        {
            switch (p.ReadInt())
            {
                case 0: return p.ReadPackage();
                case 1: return p.ReadString();
                case 2: return p.ReadInt();
                case 3: return p.ReadLong();
                case 4: return p.ReadSingle();
                case 5: return p.ReadBool();
                case 6: return p.ReadVector3();
                case 7: return p.ReadQuaternion();
                default: return p.ReadZDOID();
            }
        }

        // ---- ZDOs ----
        static void SendZdo(Link l, ZDO z)
        {
            var data = new ZPackage();
            z.Serialize(data);
            byte[] bytes = data.GetArray();
            // A ZDO is sent again only when its serialized bytes differ from the last copy sent on
            // this link. The game instead compares the data and owner revision numbers it keeps
            // for each peer.
            if (l.Sent.TryGetValue(z.m_uid, out byte[] was) && was.AsSpan().SequenceEqual(bytes)) return;
            l.Sent[z.m_uid] = bytes;
            var p = new ZPackage();
            p.Write((int)Msg.Zdo);
            p.Write(z.m_uid);
            p.Write(z.GetOwner());
            p.Write(bytes);
            Write(l, p);
        }

        // After a frame: each link gets the changed ZDOs that are not its own peer's (a client sends only its own),
        // and the removal of those sent before that are gone.
        public static void Flush()
        {
            if (ZDOMan.instance == null) return;
            long me = ZDOMan.GetSessionID();
            var all = ZDOMan.instance.HostAll.ToList();
            var live = new HashSet<ZDOID>(all.Select(z => z.m_uid));
            foreach (Link l in links)
            {
                if (l.Peer == null || l.Closed) continue;
                // Every ZDO that has changed goes out on each flush, with no limit. The game sends
                // in batches capped by bandwidth and ordered by distance from the peer.
                foreach (ZDO z in all)
                    if (z.GetOwner() != l.Uid && (listener != null || z.GetOwner() == me)) SendZdo(l, z);
                foreach (ZDOID id in l.Sent.Keys.Where(id => !live.Contains(id)).ToList())
                {
                    l.Sent.Remove(id);
                    var p = new ZPackage();
                    p.Write((int)Msg.Gone);
                    p.Write(id);
                    Write(l, p);
                }
            }
        }

        // Before a frame: new players, their messages, and the links that closed.
        public static void Poll()
        {
            while (listener != null && listener.Pending())
            {
                var link = new Link { Tcp = listener.AcceptTcpClient() };
                links.Add(link);
                Start(link);
            }
            foreach (Link l in links.ToList())
            {
                while (l.Inbox.TryDequeue(out ZPackage p))
                {
                    try { Handle(l, p); }
                    catch (Exception e) { Out("[Error: network] " + e.Message); }
                }
                if (!l.Closed) continue;
                links.Remove(l);
                l.Tcp.Close();
                if (l.Peer != null) ZNet.instance?.HostRemovePeer(l.Uid);
                Out(listener != null ? "server: " + (l.Peer?.m_playerName ?? "a client") + " left" : "client: the server closed the connection");
            }
        }

        static void Handle(Link l, ZPackage p)
        {
            switch ((Msg)p.ReadInt())
            {
                case Msg.Hello:
                {
                    l.Uid = p.ReadLong();
                    l.Peer = new ZNetPeer(l, false) { m_uid = l.Uid, m_playerName = p.ReadString() };
                    l.Platform = p.ReadString();
                    l.Peer.m_characterID = p.ReadZDOID();
                    ZNet.instance?.HostAddPeer(l.Peer);
                    var welcome = new ZPackage();
                    welcome.Write((int)Msg.Hello);
                    welcome.Write(ZDOMan.GetSessionID());
                    Write(l, welcome);
                    Out("server: " + l.Peer.m_playerName + " joined (peer " + l.Uid + ", " + l.Platform + ")");
                    break;
                }
                case Msg.Rpc:
                {
                    long sender = p.ReadLong(), target = p.ReadLong();
                    string method = p.ReadString();
                    var args = new object[p.ReadInt()];
                    for (int i = 0; i < args.Length; i++) args[i] = ReadArg(p);
                    ZRoutedRpc rpc = ZRoutedRpc.instance;
                    if (rpc == null) break;
                    // The server passes on what is meant for another player (or everybody).
                    if (listener != null && target != rpc.m_id)
                        foreach (Link o in links)
                            if (o != l && o.Peer != null && (target == ZRoutedRpc.Everybody || o.Uid == target)) Write(o, Repack(sender, target, method, args));
                    if (target == rpc.m_id || target == ZRoutedRpc.Everybody) rpc.HostDeliver(sender, method, args);
                    break;
                }
                case Msg.Zdo:
                {
                    ZDOID id = p.ReadZDOID();
                    long owner = p.ReadLong();
                    var data = new ZPackage(p.ReadByteArray());
                    ZDO z = ZDOMan.instance?.GetZDO(id);
                    if (z == null)
                    {
                        if (ZDOMan.instance == null) break;
                        z = new ZDO(id, UnityEngine.Vector3.zero);
                        z.Deserialize(data);
                        ZDOMan.instance.HostPut(z);
                    }
                    else z.Deserialize(data);
                    z.SetOwner(owner);
                    break;
                }
                case Msg.Gone:
                    ZDOMan.instance?.HostRemove(p.ReadZDOID());
                    break;
            }
        }

        static ZPackage Repack(long sender, long target, string method, object[] args)
        {
            var p = new ZPackage();
            p.Write((int)Msg.Rpc);
            p.Write(sender);
            p.Write(target);
            p.Write(method);
            p.Write(args.Length);
            foreach (object a in args) WriteArg(p, a);
            return p;
        }

        public static void Close()
        {
            foreach (Link l in links) { l.Closed = true; l.Tcp.Close(); }
            links.Clear();
            listener?.Stop();
            listener = null;
        }
    }
}
