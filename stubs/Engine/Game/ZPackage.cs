// Stand-in for Valheim's ZPackage: a growable little-endian binary buffer with typed Write/Read
// (strings are length-prefixed UTF-8, byte arrays and nested packages are int-length-prefixed).
using UnityEngine;

public partial class ZPackage
{
    readonly System.IO.MemoryStream stream = new System.IO.MemoryStream();
    readonly System.IO.BinaryWriter writer;
    readonly System.IO.BinaryReader reader;

    public ZPackage()
    {
        writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true);
        reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8, true);
    }
    public ZPackage(byte[] data) : this() { stream.Write(data, 0, data.Length); stream.Position = 0; }
    public ZPackage(string base64) : this(System.Convert.FromBase64String(base64)) { }

    public byte[] GetArray() { return stream.ToArray(); }
    public string GetBase64() { return System.Convert.ToBase64String(GetArray()); }
    public int Size() { return (int)stream.Length; }
    public int GetPos() { return (int)stream.Position; }

    public void Write(int v) { writer.Write(v); }
    public void Write(long v) { writer.Write(v); }
    public void Write(float v) { writer.Write(v); }
    public void Write(bool v) { writer.Write(v); }
    public void Write(string v) { writer.Write(v ?? ""); }
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); writer.Write(v.w); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(ZPackage v) { Write(v.GetArray()); }

    public int ReadInt() { return reader.ReadInt32(); }
    public uint ReadUInt() { return reader.ReadUInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public string ReadString() { return reader.ReadString(); }
    public byte[] ReadByteArray()
    {
        int n = reader.ReadInt32();
        if (n < 0 || n > stream.Length - stream.Position) throw new System.IO.EndOfStreamException("bad array length " + n);
        return reader.ReadBytes(n);
    }
    public Vector3 ReadVector3() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(); return new Vector3(x, y, z); }
    public Quaternion ReadQuaternion() { float x = ReadSingle(), y = ReadSingle(), z = ReadSingle(), w = ReadSingle(); return new Quaternion(x, y, z, w); }
    public ZDOID ReadZDOID() { long u = ReadLong(); return new ZDOID(u, ReadUInt()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
}
