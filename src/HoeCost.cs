/*
 * Simulates hoe strikes on a grid of terrain points to count the raise strikes needed to lift
 * every principal point to its target height, and charges stones per strike. Calculate checks the
 * tool and heights, then CalculateOld runs CalculateOne on copies of the points: first a greedy
 * plan, then, if that needs more than one raise, two coverage-scored plans, one of them guided by
 * PlanCoverage. Inside CalculateOne, free smoothing strikes are applied until none helps, then one
 * raise strike is forced, and this repeats. The winning copy's Base and Height are written back
 * into the caller's points.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Architect;

internal static class HoeCost
{
    /// <summary>
    /// Tool parameters. Radius, Delta and Power drive AfterRaise, SmoothRadius and SmoothPower
    /// drive Smooth, and Stones is the cost of one raise.
    /// </summary>
    internal sealed class Tool
    {
        internal float Radius;
        internal float Delta;
        internal float Power;
        internal float SmoothRadius;
        internal float SmoothPower;
        internal int Stones;

        /// <summary>
        /// Compares fields with ==, so a tool that has any NaN field never equals another tool, not
        /// even itself.
        /// </summary>
        internal bool Equal(Tool b) => b != null
            && Radius == b.Radius && Delta == b.Delta && Power == b.Power
            && SmoothRadius == b.SmoothRadius && SmoothPower == b.SmoothPower
            && Stones == b.Stones;
    }

    /// <summary>
    /// Key holds the grid vertex as (x, z). Base stays within ±8 of Natural through AfterRaise, and
    /// Height stays within ±1 of Base through Smooth.
    /// </summary>
    internal sealed class Point
    {
        internal Vector2Int Key;
        internal float Natural;
        internal float Base;
        internal float Height;
        internal float Target;
        internal bool Principal;
    }

    /// <summary>
    /// Elevate is true for a charged raise strike and false for a free smoothing strike.
    /// </summary>
    internal sealed class Action
    {
        internal Vector2Int Center;
        internal float Reference;
        internal bool Elevate;
    }

    internal sealed class Result
    {
        /// <summary>
        /// Counts only raise strikes, so smoothing actions in Actions add nothing to Stones.
        /// </summary>
        internal int Uses;
        internal int Stones;
        internal readonly List<Action> Actions = new List<Action>();
    }

    private static float Clamp(float h, float min, float max) { return Mathf.Clamp(h, min, max); }

    /// <summary>
    /// Worked example: x = 2.5 gives FloorToInt(3.0) = 3, while x = -2.5 gives FloorToInt(-2.0) =
    /// -2.
    /// </summary>
    internal static Vector2Int StrikeCenter(Vector3 position)
    {
        // Nearest vertex, with halves rounded upward.
        return new Vector2Int(Mathf.FloorToInt(position.x + 0.5f), Mathf.FloorToInt(position.z + 0.5f));
    }

    /// <summary>
    /// Euclidean distance in grid units from the point's vertex to the vertex under the strike, not
    /// to the raw position.
    /// </summary>
    private static float StrikeDistance(Point p, Vector3 position)
    {
        Vector2Int c = StrikeCenter(position);
        float dx = p.Key.x - c.x, dz = p.Key.y - c.y;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    internal static void Elevate(Point p, Vector3 position, Tool f)
    {
        Elevate(p, position.y, StrikeDistance(p, position), f);
    }

    internal static void Smooth(Point p, Vector3 position, Tool f)
    {
        Smooth(p, position.y, StrikeDistance(p, position), f);
    }

    /// <summary>
    /// Computes the raise without changing p, so callers can test a strike first. The net effect is
    /// finalBase = Natural + clamp(best - Natural, -8, 8), and Height is set equal to Base.
    /// Example: Radius 2, Delta 1, Power 1, distance 1 gives falloff 0.5 and d 0.5. With reference
    /// 3, Height 2.8, Base 2.5 and Natural 2, best is 3.5, capped to 3.3, so the new Base and
    /// Height are both 3.3.
    /// </summary>
    private static void AfterRaise(Point p, float reference, float distance, Tool f,
        out float finalBase, out float finalHeight)
    {
        finalBase = p.Base;
        finalHeight = p.Height;
        if (distance > f.Radius) return;
        float falloff = 1f;
        // A Power of 0 leaves falloff at 1, so every point within Radius gets the full Delta.
        if (f.Power > 0f)
        {
            falloff = 1f - distance / f.Radius;
            if (f.Power != 1f) falloff = Mathf.Pow(falloff, f.Power);
        }
        float d = f.Delta * falloff;
        float best = reference + d;
        // A point already above reference + d is left untouched.
        if (best < p.Height) return;
        // A single strike never lifts Height by more than d, however low the point sits below the
        // reference.
        if (best > p.Height + d) best = p.Height + d;
        float adjusted = best - p.Height + (p.Height - p.Base);
        finalBase = p.Natural + Clamp(p.Base - p.Natural + adjusted, -8f, 8f);
        finalHeight = finalBase;
    }

    internal static void Elevate(Point p, float reference, float distance, Tool f)
    {
        AfterRaise(p, reference, distance, f, out float b, out float h);
        p.Base = b; p.Height = h;
    }

    /// <summary>
    /// Pulls Height toward reference, with weight 1 at distance 0 and weight 0 at SmoothRadius. The
    /// result reduces to Base + clamp(adjusted - Base, -1, 1), so smoothing never moves Height more
    /// than one unit from Base.
    /// </summary>
    internal static void Smooth(Point p, float reference, float distance, Tool f)
    {
        if (distance > f.SmoothRadius) return;
        float fraction = distance / f.SmoothRadius;
        // A power of 3 takes the cube by multiplication instead of Mathf.Pow.
        fraction = f.SmoothPower == 3f ? fraction * fraction * fraction : Mathf.Pow(fraction, f.SmoothPower);
        float adjusted = Mathf.Lerp(p.Height, reference, 1f - fraction);
        p.Height = p.Base + Clamp(p.Height - p.Base + (adjusted - p.Height), -1f, 1f);
    }

    private struct Neighbor
    {
        internal int Index;
        internal float Distance;
    }

    /// <summary>
    /// For each point, scans a square of half-width ceil(radius) and keeps the offsets within the
    /// Euclidean radius that hit a known point. The point itself is included at distance 0.
    /// Example: with radius 1.5, (1,1) at 1.414 is kept and (2,0) at 2 is dropped.
    /// </summary>
    private static List<Neighbor>[] Neighbors(List<Point> points, Dictionary<Vector2Int, int> indices, float radius)
    {
        int range = Mathf.CeilToInt(radius);
        var result = new List<Neighbor>[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            result[i] = new List<Neighbor>();
            Vector2Int k = points[i].Key;
            for (int dx = -range; dx <= range; dx++)
                for (int dz = -range; dz <= range; dz++)
                {
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    int j;
                    if (d <= radius && indices.TryGetValue(new Vector2Int(k.x + dx, k.y + dz), out j))
                        result[i].Add(new Neighbor { Index = j, Distance = d });
                }
        }
        return result;
    }

    private static List<Point> Copy(List<Point> points)
    {
        var result = new List<Point>();
        foreach (Point p in points)
            result.Add(new Point { Key = p.Key, Natural = p.Natural, Base = p.Base,
                Height = p.Height, Target = p.Target, Principal = p.Principal });
        return result;
    }

    // Finds a set of principal strikes whose raises together bring every
    // unreached principal point's base within one unit of its target. The
    // plan is used only when it needs fewer than half as many strikes as
    // there are such points.
    private static Queue<int> PlanCoverage(List<Point> points, List<int> main,
        List<Neighbor>[] neighbors, Tool f)
    {
        // Each target point needs one bit of a ulong, which limits the count to 64.
        if (main.Count > 64) return null;
        var index = new Dictionary<int, int>();
        foreach (int i in main)
            if (points[i].Height < points[i].Target && points[i].Base + 1f < points[i].Target)
                index.Add(i, index.Count);
        // Only principal points whose smoothing alone cannot reach the target (Base + 1 < Target)
        // need a raise, so each one gets a bit position.
        if (index.Count == 0) return null;
        var sets = new List<ulong>();
        ulong union = 0UL;
        foreach (int i in main)
        {
            ulong mask = 0UL;
            foreach (Neighbor n in neighbors[i])
            {
                int member;
                float b, after;
                if (!index.TryGetValue(n.Index, out member)) continue;
                // A strike centred on principal i uses i's current Height as its reference, just
                // as the forced raise in CalculateOne does.
                AfterRaise(points[n.Index], points[i].Height, n.Distance, f, out b, out after);
                if (b + 1f >= points[n.Index].Target) mask |= 1UL << member;
            }
            sets.Add(mask);
            union |= mask;
        }
        // In C# a ulong shift by 64 wraps to a shift by 0, so a full 64-bit mask needs MaxValue.
        ulong full = index.Count == 64 ? ulong.MaxValue : (1UL << index.Count) - 1UL;
        // If some point cannot be brought within reach by any single principal strike, no cover
        // exists.
        if (union != full) return null;
        List<int> cover = HoeCoverage.Resolver(sets, full);
        if (cover == null || cover.Count * 2 >= index.Count) return null;
        var result = new Queue<int>();
        foreach (int i in cover) result.Enqueue(main[i]);
        return result;
    }

    /// <summary>
    /// The point as Calculate takes it: the same object, so the Base and Height that Calculate
    /// works out come back to the caller's point.
    /// </summary>
    internal static Point Prepare(Point p, Tool f)
    {
        return p;
    }

    internal static Result Calculate(List<Point> points, Tool f)
    {
        // Outside the finite, heightmap-representable range the simulated
        // arithmetic no longer matches the game. Abandon rather than charge
        // a prediction whose strike count the game will not match.
        if (f == null || !(f.Radius > 0f) || f.Radius > 8f || !(f.Delta > 0f) || f.Delta > 8f
            || !(f.SmoothRadius > 0f) || f.SmoothRadius > 8f || !(f.Power >= 0f)
            || !(f.SmoothPower > 0f) || float.IsInfinity(f.Power) || float.IsInfinity(f.SmoothPower)
            || f.Stones < 0)
            throw new InvalidOperationException("Unsupported hoe parameters.");
        // Checks every point before any logging or simulation. The negated comparisons above also
        // reject NaN tool values.
        foreach (Point p in points)
            if (float.IsNaN(p.Height) || float.IsInfinity(p.Height) || float.IsNaN(p.Base) ||
                float.IsInfinity(p.Base) || float.IsNaN(p.Natural) || float.IsInfinity(p.Natural) ||
                !EarthworkRule.WithinLimit(p.Target, p.Natural))
                throw new InvalidOperationException("Terrain height unavailable or outside the heightmap limit.");
        return CalculateOld(points, f);
    }

    /// <summary>
    /// Greedy results with at most one raise are kept as they are. Otherwise a coverage plan
    /// replaces the greedy one only if it needs strictly fewer raises, so ties keep the greedy
    /// plan.
    /// </summary>
    internal static Result CalculateOld(List<Point> points, Tool f)
    {
        int m1 = 0;
        foreach (Point p in points) if (p.Principal) m1++;
        Trail.Tag("cost: start points " + points.Count + " main " + m1);
        // The simulations mutate their inputs, so each runs on its own copy. The copies keep the
        // list order, which lets results be copied back by index.
        List<Point> start = Copy(points);
        Result lastOld = CalculateOne(start, f, false);
        if (lastOld.Uses <= 1)
        {
            for (int i = 0; i < points.Count; i++)
            {
                points[i].Base = start[i].Base; points[i].Height = start[i].Height;
            }
            return lastOld;
        }
        List<Point> best = start;
        Result bestResult = lastOld;

        int main = 0;
        foreach (Point p in points) if (p.Principal) main++;
        // m = 1 scores candidates by coverage, and m = 2 also follows PlanCoverage's set-cover
        // plan.
        for (int m = 1; m <= 2; m++)
        {
            // PlanCoverage would return null above 64 principals, so the guided run would only
            // repeat m = 1.
            if (m == 2 && main > 64) break;
            List<Point> coverageCopy = Copy(points);
            Result coverage;
            // A failing coverage run is skipped, while a failing greedy run throws to the caller.
            try { coverage = CalculateOne(coverageCopy, f, true, m == 2); }
            catch (InvalidOperationException) { continue; }
            if (coverage.Uses < bestResult.Uses)
            {
                bestResult = coverage;
                best = coverageCopy;
            }
        }

        for (int i = 0; i < points.Count; i++)
        {
            points[i].Base = best[i].Base; points[i].Height = best[i].Height;
        }
        return bestResult;
    }

    /// <summary>
    /// coverage selects scored forced raises instead of the highest-first rule, and find enables
    /// PlanCoverage. The validation is repeated here because CalculateOld also calls this method
    /// directly.
    /// </summary>
    private static Result CalculateOne(List<Point> points, Tool f, bool coverage, bool find = false)
    {
        if (f == null || !(f.Radius > 0f) || f.Radius > 8f || !(f.Delta > 0f) || f.Delta > 8f
            || !(f.SmoothRadius > 0f) || f.SmoothRadius > 8f || !(f.Power >= 0f)
            || !(f.SmoothPower > 0f) || float.IsInfinity(f.Power) || float.IsInfinity(f.SmoothPower)
            || f.Stones < 0)
            throw new InvalidOperationException("Unsupported hoe parameters.");
        var result = new Result();
        var indices = new Dictionary<Vector2Int, int>();
        var main = new List<int>();
        for (int i = 0; i < points.Count; i++)
        {
            Point p = points[i];
            if (float.IsNaN(p.Height) || float.IsInfinity(p.Height) || float.IsNaN(p.Base) ||
                float.IsInfinity(p.Base) || float.IsNaN(p.Natural) || float.IsInfinity(p.Natural) ||
                !EarthworkRule.WithinLimit(p.Target, p.Natural))
                throw new InvalidOperationException("Terrain height unavailable or outside the heightmap limit.");
            indices.Add(p.Key, i);
            if (p.Principal) main.Add(i);
        }
        // Orders principals highest first, breaking ties by x then y, so each run visits them in a
        // fixed order.
        main.Sort((a, b) =>
        {
            int c = points[b].Height.CompareTo(points[a].Height);
            if (c != 0) return c;
            c = points[a].Key.x.CompareTo(points[b].Key.x);
            return c != 0 ? c : points[a].Key.y.CompareTo(points[b].Key.y);
        });

        var neighbors = Neighbors(points, indices, f.Radius);
        var smoothNeighbors = Neighbors(points, indices, f.SmoothRadius);
        // A snapshot of the starting heights, used as the overshoot baseline for non-principal
        // points.
        var terrain = new float[points.Count];
        for (int i = 0; i < points.Count; i++) terrain[i] = points[i].Height;

        // Forcing may legitimately walk a long coverage trajectory; bound it
        // generously but finitely and abandon (so nothing charged) past it.
        Queue<int> plan = null;
        // checked throws OverflowException if the point count times 128 exceeds int.
        int cap = Math.Max(1000, checked(points.Count * 128));
        int guard = 0;
        while (true)
        {
            bool changed = false;
            foreach (int i in main)
            {
                Point p = points[i];
                if (p.Height >= p.Target) continue;
                // The smoothing reference is the tallest point within the smoothing radius,
                // including p itself, capped at p's target.
                float reference = p.Height;
                foreach (Neighbor n in smoothNeighbors[i])
                    reference = Mathf.Max(reference, points[n.Index].Height);
                reference = Mathf.Min(reference, p.Target);
                // Smooth cannot lift Height above Base + 1, so a strike that cannot move p above
                // its current height is skipped.
                if (Mathf.Min(reference, p.Base + 1f) <= p.Height) continue;
                bool blocked = false;
                foreach (Neighbor n in smoothNeighbors[i])
                {
                    Point q = points[n.Index];
                    // Clone's live state: elevation already applied in this strike is seen.
                    var after = new Point { Key = q.Key, Natural = q.Natural,
                        Base = q.Base, Height = q.Height, Target = q.Target };
                    Smooth(after, reference, n.Distance, f);
                    if (after.Height <= q.Height + 0.0001f) continue; // unmoved: skipped
                    // Principal neighbours may overshoot their target by 0.15. Other points may
                    // reach one unit above the higher of their target and their starting height.
                    float limit = q.Principal ? q.Target + 0.15f : Math.Max(q.Target, terrain[n.Index]) + 1f;
                    if (after.Height > limit) { blocked = true; break; }
                }
                if (blocked) continue;
                // Applied only after every neighbour has passed the test, so a blocked strike
                // leaves no partial change.
                foreach (Neighbor n in smoothNeighbors[i])
                    Smooth(points[n.Index], reference, n.Distance, f);
                result.Actions.Add(new Action { Center = p.Key, Reference = reference });
                changed = true;
                // Only accepted strikes consume the action budget.
                if (++guard > cap) throw new InvalidOperationException(
                    "Hoe planning exceeded the action limit; no stones were charged.");
            }
            // Smoothing is free, so the loop keeps smoothing until nothing moves and only then
            // pays for a raise.
            if (changed) continue;

            int forced = -1;
            float ascent = float.NegativeInfinity;
            long desire = -1;
            double coverageBenefit = -1;
            // Replans only once the previous plan is used up, against the heights as they are now.
            if (find && (plan == null || plan.Count == 0)) plan = PlanCoverage(points, main, neighbors, f);
            if (plan != null)
                while (plan.Count > 0 && forced < 0)
                {
                    int cand = plan.Dequeue();
                    // A planned centre is used only if some principal within its raise radius is
                    // still below target. Stale entries are dropped.
                    foreach (Neighbor n in neighbors[cand])
                        if (points[n.Index].Principal && points[n.Index].Height < points[n.Index].Target)
                        { forced = cand; break; }
                }
            // Candidates are every point within raise radius of an unreached principal, including
            // the principal itself, each listed once in first-seen order.
            var candidates = new List<int>();
            var seen = new HashSet<int>();
            foreach (int i in main)
            {
                if (points[i].Height >= points[i].Target) continue;
                foreach (Neighbor n in neighbors[i])
                    if (seen.Add(n.Index)) candidates.Add(n.Index);
            }
            // Each pass loosens the allowed overshoot: tight, one unit, then unbounded.
            for (int pass = 0; pass < 3 && forced < 0; pass++)
            {
                float slack = pass == 0 ? 0.15f : (pass == 1 ? 1f : float.MaxValue);
                foreach (int c in candidates)
                {
                    // In the greedy mode the highest candidate still below its own target wins,
                    // and the slack is not used.
                    if (!coverage)
                    {
                        if (points[c].Height < points[c].Target && points[c].Height > ascent)
                        { forced = c; ascent = points[c].Height; }
                        continue;
                    }
                    int desired = 0; double contribution = 0d;
                    float principalStart = points[c].Height;
                    // The last pass skips the overshoot test, so a candidate is still found when
                    // every strike overshoots.
                    if (pass < 2)
                    {
                        bool blowsCap = false;
                        foreach (Neighbor n in neighbors[c])
                        {
                            Point candidatePoint = points[n.Index];
                            AfterRaise(candidatePoint, principalStart, n.Distance, f,
                                out _, out float candidateAfter);
                            if (candidateAfter <= candidatePoint.Height + 0.0001f) continue;
                            float candidateLimit = (candidatePoint.Principal ? candidatePoint.Target
                                : Math.Max(candidatePoint.Target, terrain[n.Index])) + slack;
                            if (candidateAfter > candidateLimit + 0.0001f) { blowsCap = true; break; }
                        }
                        if (blowsCap) continue;
                    }
                    // contribution adds the rise in min(Target, Base + 1) to the height gain
                    // capped at the target. desired counts the principals whose base moves within
                    // one unit of their target.
                    foreach (Neighbor n in neighbors[c])
                    {
                        Point p = points[n.Index];
                        if (!p.Principal || p.Height >= p.Target) continue;
                        AfterRaise(p, principalStart, n.Distance, f, out float baseAfter, out float after);
                        float oldGap = Mathf.Min(p.Target, p.Base + 1f);
                        float newGap = Mathf.Min(p.Target, baseAfter + 1f);
                        if (newGap > oldGap) contribution += (double)newGap - oldGap;
                        if (p.Base + 1f < p.Target && baseAfter + 1f >= p.Target) desired++;
                        if (after > p.Height)
                            contribution += Math.Max(0d, (double)Mathf.Min(after, p.Target) - p.Height);
                    }
                    if (contribution <= 0d) continue;
                    // Ranks by desired, then contribution, then the candidate's own height. On a
                    // full tie the earlier candidate stays.
                    if (desired > desire || (desired == desire && (contribution > coverageBenefit ||
                        (contribution == coverageBenefit && points[c].Height > ascent))))
                    { forced = c; desire = desired; coverageBenefit = contribution; ascent = points[c].Height; }
                }
            }
            if (forced < 0) break;
            Point p0 = points[forced];
            // The raise reference is the centre's current height, matching the scoring above.
            float reference0 = p0.Height;
            bool rose = false;
            foreach (Neighbor n in neighbors[forced])
            {
                Point q = points[n.Index];
                AfterRaise(q, reference0, n.Distance, f, out float b, out float a);
                // Decided before the raise is applied, by comparing each predicted result with the
                // current values.
                if (b != q.Base || a != q.Height) rose = true;
            }
            foreach (Neighbor n in neighbors[forced])
                Elevate(points[n.Index], reference0, n.Distance, f);
            // A raise that changes nothing would repeat forever, so it ends the run instead.
            if (!rose) throw new InvalidOperationException("Cannot raise this ground with the hoe.");
            result.Actions.Add(new Action { Center = p0.Key, Reference = reference0, Elevate = true });
            result.Uses++;
            if (++guard > cap) throw new InvalidOperationException(
                "Hoe planning exceeded the action limit; no stones were charged.");
        }
        // The loop ends when no candidate is found, which may leave principals below target, so
        // every principal is checked here.
        foreach (Point p in points)
            if (p.Principal && p.Height < p.Target)
                throw new InvalidOperationException("The hoe sequence did not reach the build height.");
        // checked makes a Uses × Stones result too large for int throw instead of wrapping.
        result.Stones = checked(result.Uses * f.Stones);
        return result;
    }
}
