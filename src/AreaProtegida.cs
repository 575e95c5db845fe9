/*
 * Finds the game's no-build locations near a point and pushes a blueprint's anchor out of them.
 * Every query goes through Perto, which reads the Location class's private static list of all
 * locations by reflection and reduces each no-build location to a centre on the XZ plane plus a
 * radius. Areas turns that list into deduplicated markers. Afastar uses Dentro to test for
 * overlap, then steps the anchor outward until no piece lands inside any area.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Architect;

internal static class AreaProtegida
{
    /// <summary>
    /// Either handle is null if its private member is not found. A null list handle makes Perto
    /// return an empty list, and a null radius method makes it fall back to the exterior radius.
    /// </summary>
    private static readonly FieldInfo todas = AccessTools.Field(typeof(Location), "s_allLocations");
    private static readonly MethodInfo raioMax = AccessTools.Method(typeof(Location), "GetMaxRadius");

    private static List<Area> Perto(Vector3 ponto, float alcance)
    {
        var fora = new List<Area>();
        if (todas?.GetValue(null) is not IEnumerable<Location> locais) return fora;
        foreach (var l in locais)
        {
            if (l == null || !l.m_noBuild) continue;
            var p = l.transform.position;
            var c = new Vector2(p.x, p.z);
            // Range is measured to the location's centre only, so callers widen it to catch areas
            // whose radius reaches the point, such as alcance + 60 in Areas and 150 in Afastar.
            if (Vector2.Distance(c, new Vector2(ponto.x, ponto.z)) > alcance) continue;
            float r = l.m_noBuildRadiusOverride > 0f ? l.m_noBuildRadiusOverride : raioMax != null ? (float)raioMax.Invoke(l, null) : l.m_exteriorRadius;
            fora.Add(new Area { c = c, r = r });
        }
        return fora;
    }

    private struct Area { internal Vector2 c; internal float r; }

    internal static List<Vector3> Areas(Vector3 ponto, float alcance)
    {
        var marcas = new List<Vector3>();
        foreach (var a in Perto(ponto, alcance + 60f))
        {
            // Centres closer than 3 units count as one marker, which keeps the larger radius. Each
            // marker packs the radius into y as (x, r, z).
            int i = marcas.FindIndex(x => new Vector2(x.x - a.c.x, x.z - a.c.y).magnitude < 3f);
            if (i < 0) marcas.Add(new Vector3(a.c.x, a.r, a.c.y));
            else if (a.r > marcas[i].y) marcas[i] = new Vector3(marcas[i].x, a.r, marcas[i].z);
        }
        return marcas;
    }

    private static bool Dentro(List<Area> areas, Planta p, Vector3 ancora, Quaternion rot)
    {
        foreach (var peca in p.Pecas)
        {
            var pos = ancora + rot * peca.Local;
            var pt = new Vector2(pos.x, pos.z);
            foreach (var a in areas)
                if (Vector2.Distance(pt, a.c) < a.r + 0.25f) return true;
        }
        return false;
    }

    internal static float Afastar(Planta p, ref Vector3 ancora, float giro)
    {
        if (p == null || p.Pecas.Count == 0) return 0f;
        var rot = Quaternion.Euler(0f, giro, 0f);
        var soma = Vector3.zero;
        foreach (var peca in p.Pecas) soma += rot * peca.Local;
        soma /= p.Pecas.Count;
        var mundo = ancora + soma;
        var areas = Perto(mundo, 150f);
        if (areas.Count == 0 || !Dentro(areas, p, ancora, rot)) return 0f;
        var perto = areas[0];
        float melhor = float.MaxValue;
        foreach (var a in areas)
        {
            float d = Vector2.Distance(a.c, new Vector2(mundo.x, mundo.z)) - a.r;
            if (d < melhor) { melhor = d; perto = a; }
        }
        var para = new Vector2(mundo.x, mundo.z) - perto.c;
        if (para.sqrMagnitude < 0.0001f) para = Vector2.up;
        para.Normalize();
        // The anchor moves away from the area whose edge is nearest the centroid, in 0.25 steps up
        // to 40 units. The return value is the distance moved, 0 when nothing overlaps, or -1 when
        // no position within 40 clears every area.
        for (float t = 0.25f; t <= 40f; t += 0.25f)
        {
            var novo = ancora + new Vector3(para.x, 0f, para.y) * t;
            if (!Dentro(areas, p, novo, rot))
            {
                ancora = novo;
                return t;
            }
        }
        return -1f;
    }
}
