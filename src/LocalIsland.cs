/*
 * Builds, a little per frame, a mask of land cells on an 8-unit lattice anchored at the start
 * temple, then answers whether a terrain reset or a bench position lies on that island. Update
 * must be called regularly: it drops the mask when the world changes, creates it only while Needed
 * holds, and advances it for about 1.5 ms per call. Allows and BenchAllowed return false until the
 * mask is Ready.
 */
using System.Diagnostics;
using UnityEngine;

namespace Architect
{
    internal static class LocalIsland
    {
        /// <summary>
        /// World units between neighbouring lattice cells.
        /// </summary>
        private const float Step = 8;
        private static World world;
        private static ArchitectServidor.MalhaIlha mesh;
        private static Vector3 origin;

        internal static bool Ready => mesh != null && mesh.Pronta && !mesh.Falhou;

        /// <summary>
        /// A local host needs the reset tool in hand, or a dismantle that may offer the reset and
        /// that reset. Otherwise it needs IslandRule 1 with the hammer.
        /// </summary>
        private static bool Needed()
            => Net.Local ? Tools.ResetInHand() || Dismantle.Busy || TerrainResetAdmin.Busy
            : Net.IslandRule == 1 && Plugin.ComMartelo();

        internal static void Update()
        {
            // A different world discards the mask so it is rebuilt around that world's temple.
            if (world != ZNet.World) { world = ZNet.World; mesh = null; }
            if (!Needed() || WorldGenerator.instance == null ||
                ZoneSystem.instance == null) return;
            if (mesh == null)
            {
                // Without the start temple's location there is no anchor, so building waits for a
                // later call.
                if (!ZoneSystem.instance.GetLocationIcon("StartTemple", out var temple))
                    return;
                // Snap the lattice origin to the start temple's position.
                origin = new Vector3(Mathf.Round(temple.x / Step) * Step, 0,
                    Mathf.Round(temple.z / Step) * Step);
                // Earth is passed as the cell test, so a lattice cell counts as land when the
                // generated height there is above the water level.
                mesh = new ArchitectServidor.MalhaIlha(0, 0, 512, 250000, Earth);
            }
            var clock = Stopwatch.StartNew();
            // The time budget spreads the build over many frames; checking the clock only after
            // each Passo lets one step run past the limit.
            while (!mesh.Pronta && !mesh.Falhou && clock.Elapsed.TotalMilliseconds < 1.5)
                mesh.Passo();
        }

        /// <summary>
        /// Cell (2, -1) samples the height at origin plus (16, -8) world units.
        /// </summary>
        private static bool Earth(int x, int z)
            => WorldGenerator.instance.GetHeight(origin.x + x * Step,
                origin.z + z * Step, out _) > ZoneSystem.instance.m_waterLevel;

        /// <summary>
        /// Searches a square of side 2·margin+1 cells centred on (x, z); margin 1 checks 9 cells.
        /// </summary>
        private static bool Near(int x, int z, int margin)
        {
            for (var dx = -margin; dx <= margin; dx++)
                for (var dz = -margin; dz <= margin; dz++)
                    if (mesh.Contem(x + dx, z + dz)) return true;
            return false;
        }

        internal static bool Allows(Vector3 center, float radius)
        {
            // Only a local host may reset here, and only once the mask is complete and has not
            // failed.
            if (!Net.Local || !Ready) return false;
            return TerrainResetRule.OnIsland(center.x, center.z, radius,
                origin.x, origin.z, (x, z) => {
                    var height = WorldGenerator.instance.GetHeight(
                        origin.x + x * Step, origin.z + z * Step, out _);
                    return TerrainResetRule.Solo(mesh.Contem(x, z), height,
                        ZoneSystem.instance.m_waterLevel, m => Near(x, z, m));
                });
        }

        private static bool Solo(float x, float z, float y)
        {
            // Rounds to the nearest cell: a point 13 units past the origin gives 13/8 = 1.625, so
            // cell 2.
            var cx = Mathf.RoundToInt((x - origin.x) / Step);
            var cz = Mathf.RoundToInt((z - origin.z) / Step);
            // The height is sampled at the exact point, while mask membership uses the rounded
            // cell.
            var height = WorldGenerator.instance.GetHeight(x, z, out _);
            return ArchitectServer.BenchGroundRule.Accepted(mesh.Contem(cx, cz),
                height, ZoneSystem.instance.m_waterLevel, y, m => Near(cx, cz, m));
        }

        internal static bool BenchAllowed(Vector3 p)
        {
            if (!Ready) return false;
            // Tests a 3×3 pattern of points one unit apart around p; any rejected point rejects
            // the bench.
            for (var x = -1; x <= 1; x++)
                for (var z = -1; z <= 1; z++)
                    if (!Solo(p.x + x, p.z + z, p.y)) return false;
            return true;
        }
    }
}
