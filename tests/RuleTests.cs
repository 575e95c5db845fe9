/*
 * Pins down the pure decision rules with worked inputs. These cover reply time windows, reach
 * circles, chest support and payment, chest search order, charging of pending recipes, shortage
 * splitting, message text, pile arithmetic, session checks, support and earthwork math, height
 * steps, matching old against new pieces, and file saving. Dictionaries are built with D and
 * compared as text through Pairs, so those assertions also fix the order in which a rule yields
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Architect;
using Xunit;
using Pt = Architect.DifferentialUpgradeRule.Point;

namespace Architect.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Builds a dictionary from alternating key and value arguments, and a repeated key keeps
        /// its last value.
        /// </summary>
        internal static Dictionary<string, int> D(params object[] kv)
        {
            var d = new Dictionary<string, int>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = (int)kv[i + 1];
            return d;
        }

        /// <summary>
        /// Renders entries as key:value joined by commas in enumeration order, so an order mismatch
        /// fails as surely as a wrong value.
        /// </summary>
        static string Pairs(IEnumerable<KeyValuePair<string, int>> l) => string.Join(",", l.Select(p => p.Key + ":" + p.Value));

        [Fact]
        public void BenchQueryRule_WindowsByReplyKindAndPositionSlack()
        {
            // Accepted needs kind 1, an age (second minus third) from 0 up to but not including
            // 1.5, and a fourth argument from 0 up to but not including 0.25: 11.4 - 10 = 1.4
            // passes and 1.5 fails.
            Assert.True(BenchQueryRule.Accepted(1, 11.4f, 10f, 0.24f));
            Assert.False(BenchQueryRule.Accepted(1, 11.5f, 10f, 0f));   // 1.5 s is too old
            Assert.False(BenchQueryRule.Accepted(1, 10f, 10f, 0.25f));  // squared slack is strict
            Assert.False(BenchQueryRule.Accepted(1, 10f, 10f, -0.1f));
            Assert.False(BenchQueryRule.Accepted(0, 10f, 10f, 0f));
            Assert.False(BenchQueryRule.Accepted(1, 9f, 10f, 0f));      // received in the future
            Assert.False(BenchQueryRule.Accepted(1, 1f, -0.5f, 0f));    // negative receive time
            // Refused is the kind-0 counterpart with a 3 s window, and it rejects a negative third
            // argument even inside that window. Ghost takes kind 1 within 3 s, and Menu takes kind
            // 1 within 6 s, so 15.9 - 10 passes and 16 - 10 fails.
            Assert.True(BenchQueryRule.Refused(0, 12.9f, 10f, 0.24f));
            Assert.False(BenchQueryRule.Refused(0, 13f, 10f, 0f));
            Assert.False(BenchQueryRule.Refused(0, 10f, 10f, 0.25f));
            Assert.False(BenchQueryRule.Refused(1, 10f, 10f, 0f));
            Assert.False(BenchQueryRule.Refused(0, 1f, -0.5f, 0f));
            Assert.True(BenchQueryRule.Ghost(1, 12.9f, 10f));
            Assert.False(BenchQueryRule.Ghost(1, 13f, 10f));
            Assert.False(BenchQueryRule.Ghost(0, 10f, 10f));
            Assert.False(BenchQueryRule.Ghost(1, 9f, 10f));
            Assert.True(BenchQueryRule.Menu(1, 15.9f, 10f));
            Assert.False(BenchQueryRule.Menu(1, 16f, 10f));
            Assert.False(BenchQueryRule.Menu(0, 10f, 10f));
            Assert.False(BenchQueryRule.Menu(1, 1f, -1f));
        }

        [Fact]
        public void BenchReachRule_StrictCircleAndAllFourCorners()
        {
            // Strict circle: a distance of 2.9 within radius 3 passes, while exactly 3, or a zero
            // or negative radius, fails.
            Assert.True(BenchReachRule.Contains(0, 0, 2.9f, 0, 3f));
            Assert.False(BenchReachRule.Contains(0, 0, 0, 3f, 3f));     // on the edge is outside
            Assert.False(BenchReachRule.Contains(0, 0, 0, 0, 0f));
            Assert.False(BenchReachRule.Contains(0, 0, 0, 0, -1f));
            // Every corner must be inside. Corners at (±2, ±2) lie 2.83 out, but moving one edge
            // to 2.5 puts a corner about 3.2 away.
            Assert.True(BenchReachRule.Rectangle(0, 0, -2, -2, 2, 2, 3f));  // corners at 2.83
            Assert.False(BenchReachRule.Rectangle(0, 0, -2, -2, 2, 2.5f, 3f));
            Assert.False(BenchReachRule.Rectangle(0, 0, -2.5f, -2, 2, 2, 3f));
        }

        [Fact]
        public void HouseChestsRule_SupportedWithinFootprintMarginAndStory()
        {
            // The first and third arguments may lie up to 0.3 outside the 0..2 footprint (2.29
            // passes, 2.31 fails). With a second argument of 5, the last argument passes from just
            // above 3.8 up to 5.3.
            Assert.True(HouseChestsRule.Supported(1, 5, 1, 0, 2, 0, 2, 5f));
            Assert.True(HouseChestsRule.Supported(-0.29f, 5, 2.29f, 0, 2, 0, 2, 5.29f));
            Assert.True(HouseChestsRule.Supported(1, 5, 1, 0, 2, 0, 2, 3.81f));
            Assert.False(HouseChestsRule.Supported(-0.31f, 5, 1, 0, 2, 0, 2, 5f));
            Assert.False(HouseChestsRule.Supported(2.31f, 5, 1, 0, 2, 0, 2, 5f));
            Assert.False(HouseChestsRule.Supported(1, 5, -0.31f, 0, 2, 0, 2, 5f));
            Assert.False(HouseChestsRule.Supported(1, 5, 2.31f, 0, 2, 0, 2, 5f));
            Assert.False(HouseChestsRule.Supported(1, 5, 1, 0, 2, 0, 2, 5.31f));  // top too high
            Assert.False(HouseChestsRule.Supported(1, 5, 1, 0, 2, 0, 2, 3.79f));  // other story
        }

        [Fact]
        public void PayingChestsRule_KeepsFewestLeadingChestsThatPayAndFit()
        {
            Func<string, int> ten = _ => 10;
            ChestTally C(int spaces, Dictionary<string, int> recipe) => new ChestTally { Spaces = spaces, Recipe = recipe };
            var chests = new List<ChestTally> { C(4, D("stone", 5)), C(1, D("wood", 10)) };
            Dictionary<string, int> bal; bool outside;
            // Emptying both leaves 2 stacks with no room; keeping the first lends its 4 slots.
            Assert.Equal(1, PayingChestsRule.Keep(D("wood", 5), D("wood", 10), chests, ten, 0, out bal, out outside));
            Assert.False(outside);
            // The kept chest's stone stays out of the balance. Wood is 5 from the first argument,
            // plus 10 from emptying the second chest, minus the 10 owed.
            Assert.Equal("wood:5", Pairs(bal));
            // With 2 free slots, emptying both chests leaves one stack each of wood and stone, so
            // no chest needs keeping.
            Assert.Equal(0, PayingChestsRule.Keep(D("wood", 5), D("wood", 10), chests, ten, 2, out bal, out outside));
            // Debt never paid: outside, balance with every chest emptied.
            Assert.Equal(0, PayingChestsRule.Keep(D("wood", 5), D("wood", 100), chests, ten, 50, out bal, out outside));
            Assert.True(outside);
            // -85 is 5 plus 10 from the second chest minus 100, and the stone comes from the
            // emptied first chest.
            Assert.Equal(-85, bal["wood"]);
            Assert.Equal(5, bal["stone"]);
            // Keeping every chest is tried too.
            Assert.Equal(1, PayingChestsRule.Keep(D(), D(), new List<ChestTally> { C(1, D("stone", 50)) }, ten, 0, out bal, out outside));
            Assert.False(outside);
            // Slots round up (25 with stack 10 take 3); a stack below 1 counts as 1.
            PayingChestsRule.Keep(D("wood", 25), D(), new List<ChestTally>(), ten, 3, out bal, out outside);
            Assert.False(outside);
            PayingChestsRule.Keep(D("wood", 25), D(), new List<ChestTally>(), ten, 2, out bal, out outside);
            Assert.True(outside);
            PayingChestsRule.Keep(D("x", 2), D(), new List<ChestTally>(), _ => 0, 2, out bal, out outside);
            Assert.False(outside);
            PayingChestsRule.Keep(D("x", 2), D(), new List<ChestTally>(), _ => 0, 1, out bal, out outside);
            Assert.True(outside);
        }

        [Fact]
        public void ChestSearchRule_OriginThenRingsInDocumentedOrder()
        {
            // Ring 1 visits the front row first (side 0, +1, -1), then the two sides, then the
            // back corners, and straight back last.
            var one = ChestSearchRule.Candidates(1).Select(c => (c.Front, c.Side)).ToArray();
            Assert.Equal(new[] { (0, 0), (1, 0), (1, 1), (1, -1), (0, 1), (0, -1), (-1, 1), (-1, -1), (-1, 0) }, one);
            var two = ChestSearchRule.Candidates(2).Select(c => (c.Front, c.Side)).ToList();
            // Radius 2 yields each cell of the 5x5 square once, and the second ring starts at
            // index 9, after the origin and ring 1.
            Assert.Equal(25, two.Distinct().Count());
            Assert.Equal(25, two.Count);
            Assert.Equal(new[] { (2, 0), (2, 1), (2, -1), (2, 2), (2, -2), (1, 2) }, two.Skip(9).Take(6));
            Assert.Equal((-2, 1), two[24]);
            Assert.Equal(new[] { (0, 0) }, ChestSearchRule.Candidates(0).Select(c => (c.Front, c.Side)));
            var bad = ChestSearchRule.Candidates(-1);    // lazy: throws on enumeration only
            Assert.Throws<ArgumentOutOfRangeException>(() => bad.GetEnumerator().MoveNext());
        }

        [Fact]
        public void PendingComfortRule_StructureShareFitsAndOrderOfCharging()
        {
            // WholeStructure holds when the first value is at least 90% of the second (180 of 200
            // passes, 179 fails) and when the second is zero or negative.
            Assert.True(PendingComfortRule.WholeStructure(0, 0));
            Assert.True(PendingComfortRule.WholeStructure(0, -3));
            Assert.True(PendingComfortRule.WholeStructure(180, 200));
            Assert.False(PendingComfortRule.WholeStructure(179, 200));
            Assert.True(PendingComfortRule.Fits(D("wood", 3), D("wood", 3)));
            Assert.False(PendingComfortRule.Fits(D("wood", 4), D("wood", 3)));
            Assert.False(PendingComfortRule.Fits(D("iron", 1), D("wood", 3)));  // absent = 0
            var recipes = new List<IDictionary<string, int>> { D("wood", 5), D("wood", 3), D("wood", 2), D("stone", 1), D("stone", 10) };
            var structural = new List<bool> { true, false, false, false, true };
            var station = new List<bool> { false, true, true, false, true };
            // Structural 0 and 4 always go (stone turns negative); 1 takes the last wood,
            // crowding out 2; 3 lacks its station. Result is sorted.
            Assert.Equal(new[] { 0, 1, 4 }, PendingComfortRule.Now(structural, recipes, station, D("wood", 8, "stone", 5)));
            var input = D("wood", 8);
            PendingComfortRule.Now(new List<bool> { false }, new List<IDictionary<string, int>> { D("wood", 8) }, new List<bool> { true }, input);
            Assert.Equal(8, input["wood"]);  // caller's balance untouched
            // A zero amount of a material absent from the balance fits and is charged without a fault.
            Assert.Equal(new[] { 0 }, PendingComfortRule.Now(new List<bool> { false }, new List<IDictionary<string, int>> { D("x", 0) }, new List<bool> { true }, D()));
        }

        [Fact]
        public void UpgradeListRule_ReachDivideAndSplitOfShortages()
        {
            // CanCheck allows a horizontal reach of 50 inclusive: (30, 40) is exactly 50 from the
            // origin.
            Assert.True(UpgradeListRule.CanCheck(30, 40, 0, 0));     // exactly 50
            Assert.False(UpgradeListRule.CanCheck(30, 40.1f, 0, 0));
            // Divide spends the first argument on the others in order and returns what each still
            // lacks. 5 covers 3, leaves 2 of the 4 short and all 2 of the last. 8 leaves only 1 of
            // the last short, and a negative amount covers nothing.
            Assert.Equal(new[] { 0, 2, 2 }, UpgradeListRule.Divide(5, 3, 4, 2));
            Assert.Equal(new[] { 0, 0, 1 }, UpgradeListRule.Divide(8, 3, 4, 2));
            Assert.Equal(new[] { 1, 1, 1 }, UpgradeListRule.Divide(-5, 1, 1, 1));
            var stations = new List<KeyValuePair<string, Dictionary<string, int>>> {
                new("forge", D("wood", 3, "iron", 2)), new("bench", D("wood", 2, "copper", 1)), new("mill", D("stone", 5)) };
            // Only the stations can have received the single stock wood, since the second
            // dictionary's wood stays at 4. The stations' shortage of 5 - 1 = 4 wood goes out in
            // station order, forge 3 then bench 1. Stone 10 covers both the mill and the 3 stone.
            UpgradeListRule.Split(D("wood", 1, "stone", 10), D("wood", 4, "stone", 3), D("wood", 2, "iron", 1), stations,
                out var st, out var fu, out var sta);
            Assert.Equal("wood:4,stone:0", Pairs(st));   // a used material is listed even at zero
            Assert.Equal("wood:2,iron:1", Pairs(fu));
            Assert.Equal(new[] { "forge", "bench", "mill" }, sta.Select(s => s.Key));
            Assert.Equal("wood:3,iron:2", Pairs(sta[0].Value));   // station shortage 4: forge takes 3
            Assert.Equal("wood:1,copper:1", Pairs(sta[1].Value));
            Assert.Empty(sta[2].Value);
            // Null third and station arguments give empty lists rather than throwing, and the wood
            // shortage is reported in full against an empty stock.
            UpgradeListRule.Split(D(), D("wood", 1), null, null, out st, out fu, out sta);
            Assert.Equal("wood:1", Pairs(st));
            Assert.Empty(fu);
            Assert.Empty(sta);
        }

        [Fact]
        public void UpgradeBudgetRule_MissingAfterReuseAndStock()
        {
            // Missing subtracts the reuse and stock from each want and treats negative reuse as
            // zero: wood 10 - 3 - 4 = 3, iron 2 - 0 - 1 = 1, and big keeps int.MaxValue because
            // the int.MinValue reuse is ignored. Stone is fully covered and tar's want is
            // negative, so both are dropped.
            var m = UpgradeBudgetRule.Missing(
                D("wood", 10, "stone", 5, "iron", 2, "tar", -4, "big", int.MaxValue),
                D("wood", 3, "stone", 5, "iron", -7, "big", int.MinValue),
                D("wood", 4, "stone", 1, "iron", 1));
            Assert.Equal("wood:3,iron:1,big:" + int.MaxValue, Pairs(m));   // covered and negative wants are omitted
        }

        [Fact]
        public void StationsMessageRule_CleansSortsAndJoinsNames()
        {
            // Labels are trimmed and capitalised, blank or null labels are dropped, and duplicates
            // merge regardless of case. The rest are sorted and joined with commas and a final
            // and. A single name uses the singular wording, and none gives null.
            var names = D("forge", 0, "work", 0, "FORGE2", 0, "blank", 0, "mill", 0, "null", 0);
            Func<string, string> label = k => k switch { "forge" => "  forge ", "FORGE2" => "FORGE", "work" => "workbench",
                "blank" => "  ", "mill" => "mill", _ => null };
            Assert.Equal("Stations required for build: Forge, Mill and Workbench.",
                StationsMessageRule.Create("build", names.Keys, label));
            Assert.Equal("Station required for repair: Forge.", StationsMessageRule.Create("repair", new[] { "forge", "FORGE2" }, label));
            Assert.Equal("Stations required for x: Forge and Workbench.", StationsMessageRule.Create("x", new[] { "forge", "work" }, label));
            Assert.Null(StationsMessageRule.Create("x", new[] { "blank", "null" }, label));
            Assert.Null(StationsMessageRule.Create("x", new string[0], label));
        }

        [Fact]
        public void PilesRule_TakesAtMostOnePileAndCountsWholePilesAfterReserve()
        {
            // Utilize takes the smaller of the amount and one pile, and sets left to what remains
            // of that pile. A negative amount or a zero pile size throws.
            Assert.Equal(30, PilesRule.Utilize(30, 50, out int left));
            Assert.Equal(20, left);
            Assert.Equal(50, PilesRule.Utilize(70, 50, out left));
            Assert.Equal(0, left);
            Assert.Equal(0, PilesRule.Utilize(0, 50, out left));
            Assert.Equal(50, left);
            Assert.Throws<ArgumentOutOfRangeException>(() => PilesRule.Utilize(-1, 50, out left));
            Assert.Throws<ArgumentOutOfRangeException>(() => PilesRule.Utilize(1, 0, out left));
            // Quantity counts whole piles after the reserve: (130 - 20) / 50 = 2 and 99 / 50 = 1,
            // while a total under the reserve gives 0.
            Assert.Equal(2, PilesRule.Quantity(130, 50, 20));
            Assert.Equal(1, PilesRule.Quantity(99, 50, 0));
            Assert.Equal(0, PilesRule.Quantity(10, 50, 20));
            Assert.Throws<ArgumentOutOfRangeException>(() => PilesRule.Quantity(-1, 50, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => PilesRule.Quantity(1, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => PilesRule.Quantity(1, 50, -1));
        }

        [Fact]
        public void SessionRule_AutonomousOnlyOnAListenHostInAWorld()
        {
            // Only the first combination is autonomous, and flipping any single argument makes it
            // false.
            Assert.True(SessionRule.Autonomous(true, true, false, true, true));
            Assert.False(SessionRule.Autonomous(false, true, false, true, true));
            Assert.False(SessionRule.Autonomous(true, false, false, true, true));
            Assert.False(SessionRule.Autonomous(true, true, true, true, true));
            Assert.False(SessionRule.Autonomous(true, true, false, false, true));
            Assert.False(SessionRule.Autonomous(true, true, false, true, false));
            Assert.True(SessionRule.SameMode(false, false));
            Assert.False(SessionRule.SameMode(true, false));
        }

        [Fact]
        public void SupportRule_CoefficientPairAndThreshold()
        {
            // The result is 1 minus a loss times the third argument. The horizontal 0.2 × 2 gives
            // 0.6. When the last argument is true and the fourth is negative, the vertical 0.1 × 2
            // gives 0.8.
            Assert.Equal(0.6f, SupportRule.Coefficient(0.2f, 0.1f, 2f, -1f, false), 4);   // not below: horizontal only
            Assert.Equal(0.6f, SupportRule.Coefficient(0.2f, 0.1f, 2f, 0f, true), 4);
            Assert.Equal(0.8f, SupportRule.Coefficient(0.2f, 0.1f, 2f, -1f, true), 4);    // straight below: vertical
            Assert.Equal(0.8f, SupportRule.Coefficient(0.2f, 0.1f, 2f, -5f, true), 4);    // dy clamped to -1
            Assert.Equal(1f - (0.2f - 0.1f * 2f / 3f) * 2f, SupportRule.Coefficient(0.2f, 0.1f, 2f, -0.5f, true), 4);  // 60° slope
            Assert.Equal(0.9f, SupportRule.Coefficient(0.1f, 0.3f, 1f, -1f, true), 4);    // never worse than horizontal
            Assert.Equal(0.55f, SupportRule.Par(1f, 0.8f, 0.5f, 0.6f), 5);
            Assert.True(SupportRule.Sufficient(0.5f, 0.5f));
            Assert.False(SupportRule.Sufficient(0.49f, 0.5f));
        }

        [Fact]
        public void EarthworkRule_VertexLimitWidthAndWeight()
        {
            // Vertex rounds half up with a small tolerance: 0.4999 still rounds to 1 but 0.4998
            // does not, -0.5 gives 0 and -1.6 gives -2.
            Assert.Equal(1, EarthworkRule.Vertex(0.5f));
            Assert.Equal(1, EarthworkRule.Vertex(0.4999f));   // a hair below the half rounds up
            Assert.Equal(0, EarthworkRule.Vertex(0.4998f));
            Assert.Equal(0, EarthworkRule.Vertex(-0.5f));
            Assert.Equal(-2, EarthworkRule.Vertex(-1.6f));
            // WithinLimit accepts values up to 8 either side of the second argument, so 2 to 18
            // for 10, and rejects NaN or an infinite limit.
            Assert.True(EarthworkRule.WithinLimit(18f, 10f));
            Assert.True(EarthworkRule.WithinLimit(2f, 10f));
            Assert.False(EarthworkRule.WithinLimit(18.01f, 10f));
            Assert.False(EarthworkRule.WithinLimit(float.NaN, 10f));
            Assert.False(EarthworkRule.WithinLimit(0f, float.PositiveInfinity));
            Assert.Equal(3f, EarthworkRule.Width(0.5f));
            Assert.Equal(8f, EarthworkRule.Width(-2f));
            // Weight falls linearly from 1 at zero or below to 0 at the second argument: 1.5 of 3
            // gives 0.5, and 3 or more gives 0.
            Assert.Equal(1f, EarthworkRule.Weight(0f, 3f));
            Assert.Equal(1f, EarthworkRule.Weight(-1f, 3f));
            Assert.Equal(0.5f, EarthworkRule.Weight(1.5f, 3f), 5);
            Assert.Equal(0f, EarthworkRule.Weight(3f, 3f));
            Assert.Equal(0f, EarthworkRule.Weight(9f, 3f));
        }

        [Fact]
        public void FitRule_OriginThenAlternatingStepsOutToOne()
        {
            // Heights starts at the given value and alternates down and up in 0.05 steps out to
            // ±1, giving 20 each way plus the origin, 41 in all. NaN and negative infinity give
            // nothing.
            var h = FitRule.Heights(10f).ToList();
            Assert.Equal(41, h.Count);
            Assert.Equal(10f, h[0]);
            Assert.Equal(9.95f, h[1], 4);
            Assert.Equal(10.05f, h[2], 4);
            Assert.Equal(9f, h[39], 4);
            Assert.Equal(11f, h[40], 4);
            Assert.Empty(FitRule.Heights(float.NaN));
            Assert.Empty(FitRule.Heights(float.NegativeInfinity));
        }

        /// <summary>
        /// Builds a point turned deg degrees about y through the half-angle quaternion. sign
        /// negates it and scale moves it off unit length.
        /// </summary>
        static Pt P(string name, double x, double deg = 0, double sign = 1, double scale = 1)
        {
            double h = deg / 2 * Math.PI / 180;   // rotation about y
            return new Pt { Name = name, X = x, Qy = sign * scale * Math.Sin(h), Qw = sign * scale * Math.Cos(h) };
        }

        [Fact]
        public void DifferentialUpgradeRule_MatchingAndReconciliation()
        {
            var old = new List<Pt> { P("wall", 0.09), P("wall", 1), P("floor", 2), P("wall", 3, scale: 0), P("wall", 4), P("wall", 5) };
            var neu = new List<Pt> {
                P("wall", 0.12),           // 3 cm off, neighbouring 10 cm cell: kept
                P("wall", 1.05),           // 5 cm off: added
                P("wall", 2),              // other name
                P("wall", 3, scale: 0),    // zero quaternion never matches
                P("wall", 4, sign: -1),    // -q is the same rotation
                P("wall", 5, deg: 0.7),    // within 0.75°
                P("wall", 5),              // old 5 already used
                P("wall", 1, deg: 0.8) };  // beyond 0.75°
            var r = DifferentialUpgradeRule.Compare(old, neu);
            // Keep lists matched new indices, Add the unmatched new ones, and TakeOut the
            // unmatched old ones. An old piece matches once at most, so the second wall at 5 is
            // added.
            Assert.Equal(new[] { 0, 4, 5 }, r.Keep);
            Assert.Equal(new[] { 1, 2, 3, 6, 7 }, r.Add);
            Assert.Equal(new[] { 1, 2, 3 }, r.TakeOut);
            // A quaternion 2% over unit length does not match, even at the same place.
            Assert.Empty(DifferentialUpgradeRule.Compare(new List<Pt> { P("wall", 0, scale: 1.02) }, new List<Pt> { P("wall", 0) }).Keep);

            var toOriginal = new DifferentialUpgradeRule.Result();
            toOriginal.TakeOut.AddRange(new[] { 2, 3, 9 });
            // Indices 2 and 3 appear in both take-out lists, and only 2 is below the last
            // argument, 3. A null second result gives nothing.
            Assert.Equal(new[] { 2 }, DifferentialUpgradeRule.Extras(r, toOriginal, 3));
            Assert.Empty(DifferentialUpgradeRule.Extras(r, null, 10));

            // With 50 and 40 as the other arguments, 32 still counts as the same house and 31 as a
            // different one.
            Assert.False(DifferentialUpgradeRule.DifferentHouse(32, 50, 40));
            Assert.True(DifferentialUpgradeRule.DifferentHouse(31, 50, 40));

            // Angles within 1° of a multiple of 22.5 snap to it, and 359.5 wraps to 0. 46.1 is
            // 1.1° from 45, so it stays.
            Assert.Equal(45f, DifferentialUpgradeRule.ExactRotation(45.8f));
            Assert.Equal(0f, DifferentialUpgradeRule.ExactRotation(359.5f));
            Assert.Equal(22.5f, DifferentialUpgradeRule.ExactRotation(23.5f));   // exactly 1° off still snaps
            Assert.Equal(46.1f, DifferentialUpgradeRule.ExactRotation(46.1f));

            // A category starting with Building is structural. Other categories count only for
            // names such as fences, stake walls and beams.
            Assert.True(DifferentialUpgradeRule.Structural("BuildingWorkbench", "x"));
            Assert.True(DifferentialUpgradeRule.Structural("BuildingStonecutter", "x"));
            Assert.True(DifferentialUpgradeRule.Structural("Misc", "wood_fence"));
            Assert.True(DifferentialUpgradeRule.Structural("Misc", "stake_wall"));
            Assert.True(DifferentialUpgradeRule.Structural("Misc", "stakewall_x"));
            Assert.True(DifferentialUpgradeRule.Structural("DeepNorth", "ashwood_beam"));
            Assert.False(DifferentialUpgradeRule.Structural("DeepNorth", "piece_chair"));
            Assert.False(DifferentialUpgradeRule.Structural("DeepNorth", "rug_wolf"));
            Assert.False(DifferentialUpgradeRule.Structural("Furniture", "bed"));

            // Across these cases, the result is true only when the flag is false and the two
            // counts are equal and above zero.
            Assert.True(DifferentialUpgradeRule.LosesSupport(false, 2, 2));
            Assert.False(DifferentialUpgradeRule.LosesSupport(false, 2, 1));
            Assert.False(DifferentialUpgradeRule.LosesSupport(true, 2, 2));
            Assert.False(DifferentialUpgradeRule.LosesSupport(false, 0, 0));

            // Difference keeps positive gaps only, 10 - 4 = 6 wood, and drops stone and the equal
            // iron. A negative amount on either side throws.
            Assert.Equal("wood:6", Pairs(DifferentialUpgradeRule.Difference(D("wood", 10, "stone", 3, "iron", 1), D("wood", 4, "stone", 12, "iron", 1))));
            Assert.Throws<InvalidOperationException>(() => DifferentialUpgradeRule.Difference(D("wood", -1), D()));
            Assert.Throws<InvalidOperationException>(() => DifferentialUpgradeRule.Difference(D("wood", 1), D("wood", -1)));
        }

        [Fact]
        public void FileActionsRule_FirstSaveMovesLaterSavesReplaceWithBackup()
        {
            string dir = Path.Combine(Path.GetTempPath(), "architect-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "obra.txt"), bak = file + ".bak";
                // The first save writes the file. A save given a backup path moves the old content
                // there before writing, and no .tmp file is left behind.
                FileActionsRule.Save(file, "um");
                Assert.Equal("um", File.ReadAllText(file));
                FileActionsRule.Save(file, "dois", bak);
                Assert.Equal("dois", File.ReadAllText(file));
                Assert.Equal("um", File.ReadAllText(bak));
                FileActionsRule.Save(file, "tres");
                Assert.Equal("tres", File.ReadAllText(file));
                Assert.False(File.Exists(file + ".tmp"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
