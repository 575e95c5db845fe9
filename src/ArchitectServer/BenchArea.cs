using System;
using System.Collections.Generic;
using BraleRex;
using UnityEngine;

namespace ArchitectServer
{
    // Where a construction bench may stand. The client asks for its ghost and for its own
    // position (the hammer menu):
    //
    // client                                      server
    //  AreaBancada_v1 (id, position)        -->   AreaBancadaOk_v1 (id, same position, answer)
    //
    // answer: 0 refused, 1 allowed, 2 not known yet (the spawn island is still being mapped).
    //
    // With BenchOnlySpawnIsland the bench must stand in the Fire area of the areas file
    // (BraleRex, the same one Hearth and Home edits). A world without a Fire area gets the
    // natural island of the start altar as its Fire area. While the Fire area is that natural
    // island, the server decides as the client does (LocalIsland), so the client may decide by
    // itself; an edited Fire area stays on the server and the client asks for each spot.
    internal static class BenchArea
    {
        internal const string RpcArea = "Architect_AreaBancada_v1";        // client -> server
        internal const string RpcAreaOk = "Architect_AreaBancadaOk_v1";    // server -> client
        const int Refused = 0, Allowed = 1, Unknown = 2;
        const float Step = 8f;

        static bool started;
        static World world;
        static ArchitectServidor.MalhaIlha mesh;
        static Vector3 origin;
        static bool told;
        // the mapped island in cells of the areas file
        static HashSet<long> natural;
        // whether the Fire area differs from the natural island, for this map and cell count
        static AreaMap checkedMap;
        static int checkedCount;
        static bool edited;

        internal static void Update()
        {
            if (!started)
            {
                started = true;
                AreaService.Init("Architect", Plugin.Log);
                AreaService.AddSeed(AreaMap.Fire, "Spawn island", Seed, false);
            }
            AreaService.Update();
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // A new world drops the mesh: another world's island is never reused.
            if (world != ZNet.World)
            {
                world = ZNet.World;
                mesh = null;
                natural = null;
                checkedMap = null;
                told = false;
            }
            if (world == null || WorldGenerator.instance == null || ZoneSystem.instance == null) return;
            if (mesh == null)
            {
                Vector3 temple;
                if (!ZoneSystem.instance.GetLocationIcon("StartTemple", out temple)) return;
                // The lattice origin is the start altar snapped to the 8 m grid.
                origin = new Vector3(Mathf.Round(temple.x / Step) * Step, 0f, Mathf.Round(temple.z / Step) * Step);
                mesh = new ArchitectServidor.MalhaIlha(0, 0, 512, 250000, Land);
            }
            // About 2 ms of mapping per frame until the island is ready or failed.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!mesh.Pronta && !mesh.Falhou && clock.Elapsed.TotalMilliseconds < 2.0)
                mesh.Passo();
            if (told || (!mesh.Pronta && !mesh.Falhou)) return;
            told = true;
            if (mesh.Falhou)
                Plugin.Log.LogWarning("Spawn island not mapped (too large or no land at the start altar): benches are refused outside a Fire area.");
            else
                Plugin.Log.LogInfo("Spawn island mapped: " + mesh.Quantidade + " cells.");
        }

        static bool Ready()
        {
            return mesh != null && mesh.Pronta && !mesh.Falhou;
        }

        // A lattice cell is land when the generated height is above the water.
        static bool Land(int x, int z)
        {
            Color mask;
            return WorldGenerator.instance.GetHeight(origin.x + x * Step, origin.z + z * Step, out mask) > ZoneSystem.instance.m_waterLevel;
        }

        static bool Near(int x, int z, int margin)
        {
            for (int dx = -margin; dx <= margin; dx++)
                for (int dz = -margin; dz <= margin; dz++)
                    if (mesh.Contem(x + dx, z + dz)) return true;
            return false;
        }

        static bool Ground(float x, float z, float y)
        {
            int cx = Mathf.RoundToInt((x - origin.x) / Step);
            int cz = Mathf.RoundToInt((z - origin.z) / Step);
            Color mask;
            float height = WorldGenerator.instance.GetHeight(x, z, out mask);
            return BenchGroundRule.Accepted(mesh.Contem(cx, cz), height, ZoneSystem.instance.m_waterLevel, y, m => Near(cx, cz, m));
        }

        // The natural island rule, as the client's LocalIsland: nine points one metre apart.
        static bool OnIsland(Vector3 p)
        {
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    if (!Ground(p.x + x, p.z + z, p.y)) return false;
            return true;
        }

        // The mapped island in cells of the areas file (8 m, counted from world zero).
        static HashSet<long> Natural()
        {
            if (natural != null) return natural;
            int ox = Mathf.RoundToInt(origin.x / Step), oz = Mathf.RoundToInt(origin.z / Step);
            var cells = new HashSet<long>();
            foreach (long k in mesh.Exportar())
                cells.Add(AreaMap.Key(ox + (int)(k >> 32), oz + (int)k));
            return natural = cells;
        }

        // Seed of the Fire layer: null while the island is being mapped (asked again later).
        static HashSet<long> Seed()
        {
            if (!Plugin.BenchOnlySpawnIsland.Value || mesh != null && mesh.Falhou) return new HashSet<long>();
            return Ready() ? new HashSet<long>(Natural()) : null;
        }

        // The Fire area decides when it exists and is not just the natural island.
        static bool FireDecides()
        {
            AreaMap map = AreaService.Current;
            if (map == null || !map.HasLayer(AreaMap.Fire)) return false;
            if (!Ready()) return true;
            int count = map.Count(AreaMap.Fire);
            if (map != checkedMap || count != checkedCount)
            {
                checkedMap = map;
                checkedCount = count;
                edited = !map.Cells(AreaMap.Fire).SetEquals(Natural());
            }
            return edited;
        }

        static int Decide(Vector3 p)
        {
            if (!Plugin.BenchOnlySpawnIsland.Value) return Allowed;
            if (FireDecides()) return AreaService.Inside(AreaMap.Fire, p) ? Allowed : Refused;
            if (mesh != null && mesh.Falhou) return Refused;
            if (!Ready()) return Unknown;
            return OnIsland(p) ? Allowed : Refused;
        }

        // The last field of Estado_v3 (the island rule) goes only when the client can decide by
        // itself: every island allowed, or the natural island, which it maps the same way.
        internal static bool ClientKnowsArea()
        {
            return !Plugin.BenchOnlySpawnIsland.Value || !FireDecides();
        }

        // Admin terrain reset: every cell the circle touches must be island ground.
        internal static bool AllowsReset(Vector3 center, float radius)
        {
            if (!Ready()) return false;
            return Architect.TerrainResetRule.OnIsland(center.x, center.z, radius, origin.x, origin.z, (x, z) =>
            {
                Color mask;
                float height = WorldGenerator.instance.GetHeight(origin.x + x * Step, origin.z + z * Step, out mask);
                return Architect.TerrainResetRule.Solo(mesh.Contem(x, z), height, ZoneSystem.instance.m_waterLevel, m => Near(x, z, m));
            });
        }

        internal static void Receive(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZRoutedRpc.instance == null || package == null || package.Size() > 256) return;
            string id;
            Vector3 pos;
            try
            {
                id = package.ReadString();
                pos = package.ReadVector3();
            }
            catch (Exception) { return; }
            if (id.Length != 32 || package.GetPos() != package.Size() ||
                !Architect.TerrainResetRule.IsFinite(pos.x) || !Architect.TerrainResetRule.IsFinite(pos.y) || !Architect.TerrainResetRule.IsFinite(pos.z))
                return;
            // The player's permission and areas come first, then the island.
            string reason;
            List<Area> areas;
            var points = new List<Vector3>();
            points.Add(pos);
            int answer = Net.Can(sender, out reason, out areas) && Rules.Fits(areas, points, 0f, out reason) ? Decide(pos) : Refused;
            var reply = new ZPackage();
            reply.Write(id);
            reply.Write(pos);
            reply.Write(answer);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAreaOk, reply);
        }
    }
}
