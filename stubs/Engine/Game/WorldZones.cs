// Stand-in for the Valheim game (assembly_valheim): world services around the terrain — zone system
// (ground heights read from the heightmaps), world generator (the host's height function), clutter,
// locations, dungeons, water volumes and the water level for floating things. Written from the mod's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = p.y;
        Heightmap hm = Heightmap.FindHeightmap(p);
        return hm != null && hm.GetWorldHeight(p, out height);
    }

    public float GetGroundHeight(Vector3 p)
    {
        return GetGroundHeight(p, out float h) ? h : p.y;
    }

    // A zone is loaded when terrain exists under the point.
    public bool IsZoneLoaded(Vector3 point) { return Heightmap.FindHeightmap(point) != null; }

    // Position of the first location with that prefab name.
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (var loc in Location.s_allLocations)
            if (loc != null && Utils.GetPrefabName(loc.gameObject) == name) { pos = loc.transform.position; return true; }
        pos = Vector3.zero;
        return false;
    }
}

public partial class WorldGenerator
{
    public static WorldGenerator instance;
    readonly Func<float, float, float> m_height;

    WorldGenerator(Func<float, float, float> height) { m_height = height; }

    // Host: sets the world's generated height function.
    public static void HostInit(Func<float, float, float> height) { instance = new WorldGenerator(height); }

    public float GetHeight(float wx, float wy) { return m_height(wx, wy); }

    // The mask colour carries no vegetation data here: it is always clear.
    public float GetHeight(float wx, float wy, out Color mask)
    {
        mask = Color.clear;
        return m_height(wx, wy);
    }
}

// No grass is drawn.
public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ResetGrass(Vector3 center, float radius) { }
}

public partial class Location : MonoBehaviour
{
    internal static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public float m_exteriorRadius = 20f;
    public float m_interiorRadius = 20f;

    void Awake() { s_allLocations.Add(this); }
    void OnDestroy() { s_allLocations.Remove(this); }

    float GetMaxRadius() { return Mathf.Max(m_exteriorRadius, m_interiorRadius); }
}

public partial class DungeonDB : MonoBehaviour { }

public partial class WaterVolume : MonoBehaviour { }

// Floating objects read the water surface: here the sea level of the zone system (no local water volumes).
public partial class Floating : MonoBehaviour
{
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        previousAndOut = null;
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}
