/*
 * Checks the server's placement rules with fixed numbers: when a construction bench's ground is
 * accepted, and how a terrain reset circle is validated, tested against points and modifiers, and
 * mapped onto the cells it touches. Callbacks handed to the rules record which margins or cells
 * they were asked about, so the tests pin both the answers and which checks were skipped.
 */
using System;
using System.Collections.Generic;
using ArchitectServer;
using Xunit;

namespace Architect.Tests
{
    public class ServerRuleTests
    {
        [Fact]
        public void BenchGroundRule_MeshThenWaterThenHoeMargins()
        {
            // Records each margin the rule asks the probe about, so the test can show which checks
            // ran and which were skipped.
            var asked = new List<int>();
            // Builds a probe that answers yes only for the one margin given. Near(-1) can never
            // help the first case, so that case passes on the mesh alone, as the Assert.Empty
            // after it confirms.
            Func<int, bool> Near(int ok) => m => { asked.Add(m); return m == ok; };
            Assert.True(BenchGroundRule.Accepted(true, 5f, 4f, 0f, Near(-1)));    // land in the mesh: no further checks
            Assert.Empty(asked);
            Assert.False(BenchGroundRule.Accepted(true, 4f, 4f, 3f, Near(7)));    // at water level the mesh does not help
            Assert.False(BenchGroundRule.Accepted(false, 5f, 4f, 4f, Near(2)));   // bench at water level
            // Both water-level refusals returned before the probe was asked, so the height checks
            // come ahead of any margin query.
            Assert.Empty(asked);
            Assert.True(BenchGroundRule.Accepted(false, 5f, 4f, 5f, Near(2)));    // dry ground: dirt margin
            Assert.False(BenchGroundRule.Accepted(false, 5f, 4f, 5f, Near(7)));
            // Each dry-ground call asked exactly one margin, 2, and asked it once.
            Assert.Equal(new[] { 2, 2 }, asked);
            // Ground at -4.4 with water at 4 lies 8.4 below the surface; this case asks the probe
            // for margin 7 instead of the dry-ground 2.
            Assert.True(BenchGroundRule.Accepted(false, -4.4f, 4f, 5f, Near(7))); // under water, within hoe range: fill margin
            Assert.False(BenchGroundRule.Accepted(false, -4.4f, 4f, 5f, Near(2)));
            // Lowering the ground only to -4.5 makes the depth 8.5, so the reach limit lies
            // between 8.4 and 8.5 below water. The answer is no even with a probe that accepts
            // margin 7.
            Assert.False(BenchGroundRule.Accepted(false, -4.5f, 4f, 5f, Near(7))); // 8.5 below water is out of reach
        }

        [Fact]
        public void TerrainResetRule_CircleValidationAndCellCoverage()
        {
            Assert.True(TerrainResetRule.Valid(0, 0, 1f));
            Assert.True(TerrainResetRule.Valid(10969f, -10969f, 30f));   // 10969 + 30 + 1 = 11000
            // One more metre gives 10970 + 30 + 1 = 11001, which crosses the limit; x and z are
            // each checked, as the z case below shows.
            Assert.False(TerrainResetRule.Valid(10970f, 0, 30f));
            Assert.False(TerrainResetRule.Valid(0, -10970f, 30f));
            // The radius must lie between 1 and 30: 0.99 and 30.01 fail, while 1 and 30 above
            // pass.
            Assert.False(TerrainResetRule.Valid(0, 0, 0.99f));
            Assert.False(TerrainResetRule.Valid(0, 0, 30.01f));
            // NaN and infinite inputs are refused. A NaN fails every ordered comparison, so these
            // cases make sure it cannot slip past the range checks.
            Assert.False(TerrainResetRule.Valid(float.NaN, 0, 5f));
            Assert.False(TerrainResetRule.Valid(0, float.PositiveInfinity, 5f));
            Assert.False(TerrainResetRule.Valid(0, 0, float.NaN));

            // The edge counts as inside: (3, 4) is exactly 5 from the origin, while z = 4.01
            // pushes the point out.
            Assert.True(TerrainResetRule.Inside(3, 4, 0, 0, 5f));
            Assert.False(TerrainResetRule.Inside(3, 4.01f, 0, 0, 5f));
            Assert.True(TerrainResetRule.Inside(10000.5f, 0, 10000f, 0, 0.5f));  // precision at large coordinates

            // The whole modifier circle must lie in the reset circle: centre distance 5 plus
            // radius 2 gives 7 and passes, while 2.01 gives 7.01 and fails.
            Assert.True(TerrainResetRule.ContainsModifier(3, 4, 2f, 0, 0, 7f));
            Assert.False(TerrainResetRule.ContainsModifier(3, 4, 2.01f, 0, 0, 7f));
            // Negative and NaN modifier radii are rejected, even at the reset centre.
            Assert.False(TerrainResetRule.ContainsModifier(0, 0, -0.1f, 0, 0, 7f));
            Assert.False(TerrainResetRule.ContainsModifier(0, 0, float.NaN, 0, 0, 7f));

            // Radius 3 (+1) at the origin touches cell (0,0) and its four side neighbours, not the corners.
            var asked = new HashSet<(int, int)>();
            // Approves every cell and records each one asked about, which shows the set of cells
            // the circle covers.
            Func<int, int, bool> all = (x, z) => { asked.Add((x, z)); return true; };
            Assert.True(TerrainResetRule.OnIsland(0, 0, 3f, 0, 0, all));
            Assert.Equal(new HashSet<(int, int)> { (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1) }, asked);
            // Every touched cell must pass: a missing corner (1,1) is never asked about, but a
            // missing side neighbour (1,0) fails the whole check.
            Assert.True(TerrainResetRule.OnIsland(0, 0, 3f, 0, 0, (x, z) => !(x == 1 && z == 1)));
            Assert.False(TerrainResetRule.OnIsland(0, 0, 3f, 0, 0, (x, z) => !(x == 1 && z == 0)));
            asked.Clear();
            Assert.True(TerrainResetRule.OnIsland(4, 0, 3f, 4, 0, all));   // cells counted from the island origin
            // With the centre and the island origin both at x = 4, the walk still asks for (-1,0)
            // and not (2,0).
            Assert.Contains((-1, 0), asked);
            Assert.DoesNotContain((2, 0), asked);
            // An origin past the 11000 limit, a NaN origin, a null probe or a radius under 1 each
            // make OnIsland answer no instead of throwing.
            Assert.False(TerrainResetRule.OnIsland(0, 0, 3f, 11000.5f, 0, all));
            Assert.False(TerrainResetRule.OnIsland(0, 0, 3f, float.NaN, 0, all));
            Assert.False(TerrainResetRule.OnIsland(0, 0, 3f, 0, 0, null));
            Assert.False(TerrainResetRule.OnIsland(0, 0, 0.5f, 0, 0, all));

            // Legacy reach widens the loaded area: radius 1 + 6 + 1 reaches the corner cells too.
            asked.Clear();
            Assert.True(TerrainResetRule.LoadedCoverage(0, 0, 1f, 6f, all));
            Assert.Contains((1, 1), asked);
            Assert.DoesNotContain((2, 0), asked);
            // An extra reach of 128 is the largest accepted; 128.5 and negative reaches are
            // refused.
            Assert.True(TerrainResetRule.LoadedCoverage(0, 0, 1f, 128f, all));
            Assert.False(TerrainResetRule.LoadedCoverage(0, 0, 1f, 128.5f, all));
            Assert.False(TerrainResetRule.LoadedCoverage(0, 0, 1f, -1f, all));
            // A null probe fails, and so does any missing cell; here the probe rejects column 0,
            // which holds the centre.
            Assert.False(TerrainResetRule.LoadedCoverage(0, 0, 1f, 0f, null));
            Assert.False(TerrainResetRule.LoadedCoverage(0, 0, 1f, 0f, (x, z) => x != 0));

            Func<int, bool> yes = _ => true;
            Assert.True(TerrainResetRule.Solo(false, 31f, 30f, yes));     // the bench sits at water + 1
            // Non-finite bench or water heights refuse the solo reset, even with the flag set and
            // a probe that always says yes.
            Assert.False(TerrainResetRule.Solo(true, float.NaN, 30f, yes));
            Assert.False(TerrainResetRule.Solo(true, 31f, float.PositiveInfinity, yes));
        }
    }
}
