// Stand-in for the Valheim game (assembly_valheim): Utils helpers, the integer grid vector Vector2i, and
// Splatform's platform user id. Written from the mod's callers.
using UnityEngine;

public static partial class Utils
{
    // "piece_wall (Clone)" / "piece_wall(Clone)" / "piece_wall (1)" -> "piece_wall".
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        if (cut >= 0) name = name.Substring(0, cut);
        return name.Trim();
    }
}

public partial struct Vector2i : System.IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i v && Equals(v); }
    public override int GetHashCode() { return x * 73856093 ^ y * 19349663; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

namespace Splatform
{
    public partial struct PlatformUserID { }
}
