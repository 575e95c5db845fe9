// Stand-in for Valheim's ZDO data model: ZDOID, ZDO (a networked object's position, rotation, owner,
// prefab hash and typed key/value data keyed by the stable hash of the key name), ZDOMan (this peer's
// table of ZDOs), ZDOVars (well-known keys) and the deterministic string hash.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value in every process and run.
    public static int GetStableHashCode(this string str)
    {
        // The game computes this hash with a different algorithm, so these values, and the ZDOVars
        // keys built from them, won't match hashes the game itself gives for the same names.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h = (h ^ (uint)(c & 0xFF)) * 16777619; h = (h ^ (uint)(c >> 8)) * 16777619; }
            return (int)h;
        }
    }
}

public partial struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID o && Equals(o); }
    public override int GetHashCode() { return System.HashCode.Combine(UserID, ID); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static partial class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    int prefab;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    long owner;
    internal bool destroyed;
    // Bools are kept as ints (1/0).
    Dictionary<int, int> ints = new Dictionary<int, int>();
    Dictionary<int, long> longs = new Dictionary<int, long>();
    Dictionary<int, float> floats = new Dictionary<int, float>();
    Dictionary<int, string> strings = new Dictionary<int, string>();
    Dictionary<int, Vector3> vec3s = new Dictionary<int, Vector3>();
    Dictionary<int, Quaternion> quats = new Dictionary<int, Quaternion>();
    Dictionary<int, byte[]> bytes = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; this.position = position; }

    public bool IsValid() { return !destroyed; }
    public int GetPrefab() { return prefab; }
    public void SetPrefab(int hash) { prefab = hash; }
    public Vector3 GetPosition() { return position; }
    public void SetPosition(Vector3 p) { position = p; }
    public Quaternion GetRotation() { return rotation; }
    public void SetRotation(Quaternion r) { rotation = r; }
    public long GetOwner() { return owner; }
    public void SetOwner(long uid) { owner = uid; }
    public bool IsOwner() { return owner != 0L && owner == ZDOMan.GetSessionID(); }

    static T Get<T>(Dictionary<int, T> d, int key, T def) { return d.TryGetValue(key, out T v) ? v : def; }

    public void Set(int hash, int v) { ints[hash] = v; }
    public void Set(int hash, long v) { longs[hash] = v; }
    public void Set(int hash, float v) { floats[hash] = v; }
    public void Set(int hash, bool v) { ints[hash] = v ? 1 : 0; }
    public void Set(int hash, string v) { strings[hash] = v ?? ""; }
    public void Set(int hash, Vector3 v) { vec3s[hash] = v; }
    public void Set(string name, int v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, float v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, bool v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, string v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, Vector3 v) { Set(name.GetStableHashCode(), v); }

    public int GetInt(int hash, int defaultValue = 0) { return Get(ints, hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(longs, hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(floats, hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { return Get(strings, hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(vec3s, hash, defaultValue); }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return Get(quats, hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return Get(bytes, hash, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }

    // Prefab, position, rotation and all data; ownership is a session matter and is not carried.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(prefab); pkg.Write(position); pkg.Write(rotation);
        pkg.Write(ints.Count); foreach (var e in ints) { pkg.Write(e.Key); pkg.Write(e.Value); }
        pkg.Write(longs.Count); foreach (var e in longs) { pkg.Write(e.Key); pkg.Write(e.Value); }
        pkg.Write(floats.Count); foreach (var e in floats) { pkg.Write(e.Key); pkg.Write(e.Value); }
        pkg.Write(strings.Count); foreach (var e in strings) { pkg.Write(e.Key); pkg.Write(e.Value); }
        pkg.Write(vec3s.Count); foreach (var e in vec3s) { pkg.Write(e.Key); pkg.Write(e.Value); }
        pkg.Write(quats.Count); foreach (var e in quats) { pkg.Write(e.Key); pkg.Write(e.Value); }
        pkg.Write(bytes.Count); foreach (var e in bytes) { pkg.Write(e.Key); pkg.Write(e.Value); }
    }

    public void Deserialize(ZPackage pkg)
    {
        int pf = pkg.ReadInt(); Vector3 pos = pkg.ReadVector3(); Quaternion rot = pkg.ReadQuaternion();
        var i = new Dictionary<int, int>(); var l = new Dictionary<int, long>(); var f = new Dictionary<int, float>();
        var s = new Dictionary<int, string>(); var v = new Dictionary<int, Vector3>(); var q = new Dictionary<int, Quaternion>();
        var b = new Dictionary<int, byte[]>();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); i[k] = pkg.ReadInt(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); l[k] = pkg.ReadLong(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); f[k] = pkg.ReadSingle(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); s[k] = pkg.ReadString(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); v[k] = pkg.ReadVector3(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); q[k] = pkg.ReadQuaternion(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); b[k] = pkg.ReadByteArray(); }
        // Applied only once the whole package has been read.
        prefab = pf; position = pos; rotation = rot;
        ints = i; longs = l; floats = f; strings = s; vec3s = v; quats = q; bytes = b;
    }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    // Receives ForceSendZDO requests (target peer, ZDO) once a network layer is attached.
    public static System.Action<long, ZDO> HostSend;
    readonly long sessionID;
    uint nextID = 1;
    readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { this.sessionID = sessionID; instance = this; }

    public static long GetSessionID() { return instance != null ? instance.sessionID : 0L; }
    internal IEnumerable<ZDO> All => objects.Values;

    // A new ZDO owned by this peer.
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(sessionID, nextID++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(sessionID);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return !id.IsNone() && objects.TryGetValue(id, out ZDO z) ? z : null; }

    // Only the owner may destroy a ZDO.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        objects.Remove(zdo.m_uid);
        zdo.destroyed = true;
    }

    // Network layer (host): the ZDOs here, a ZDO received from another peer, and one that peer removed.
    public IEnumerable<ZDO> HostAll => objects.Values;
    public void HostPut(ZDO zdo) { objects[zdo.m_uid] = zdo; }
    public void HostRemove(ZDOID id)
    {
        if (objects.Remove(id, out ZDO zdo)) zdo.destroyed = true;
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        // If HostSend is unset, the request is dropped silently; the game's ZDOMan instead sends
        // the ZDO to that peer through its own connections.
        if (zdo != null && peerID != sessionID) HostSend?.Invoke(peerID, zdo);
    }
}
