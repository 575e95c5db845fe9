using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Architect
{
    /// <summary>
    /// Background calculations and coroutine helpers for builds.
    /// </summary>
    internal static class BuildWork
    {
        /// <summary>
        /// Count of Tally tasks started and not yet finished. It is touched only through
        /// Interlocked because the tasks end on pool threads.
        /// </summary>
        static int counts;

        /// <summary>
        /// CompareExchange with 0 and 0 never changes the count. It serves as an atomic read.
        /// </summary>
        internal static bool Calculating => Interlocked.CompareExchange(ref counts, 0, 0) > 0;

        /// <summary>
        /// Runs a calculation as a background task, counted while it runs.
        /// </summary>
        internal static Task<T> Tally<T>(Func<T> calculate)
        {
            // The increment comes before StartNew, so Calculating is already true when Tally
            // returns, even before the task is scheduled.
            Interlocked.Increment(ref counts);
            return Task.Factory.StartNew(() =>
            {
                // The finally decrements even when calculate throws. The exception stays inside
                // the returned task.
                try { return calculate(); }
                finally { Interlocked.Decrement(ref counts); }
            });
        }

        internal static Task Tally(Action calculate)
        {
            // The action is wrapped as a function returning 0 so both overloads share one count.
            return Tally(() => { calculate(); return 0; });
        }

        /// <summary>
        /// Consumes a coroutine instantly, nested coroutines included.
        /// </summary>
        internal static void Finish(IEnumerator flow)
        {
            try
            {
                while (flow.MoveNext())
                {
                    // A yielded IEnumerator runs to its end before the parent resumes. Other
                    // yielded values, null included, are ignored, so no frame ever passes.
                    if (flow.Current is IEnumerator child) Finish(child);
                }
            }
            finally
            {
                // Dispose runs the iterator's own finally blocks when an exception stops it early.
                if (flow is IDisposable d) d.Dispose();
            }
        }

        /// <summary>
        /// Flattens nested coroutines: a yielded IEnumerator is run as a child,
        /// and a frame is yielded whenever the budget is used up.
        /// </summary>
        internal static IEnumerator Traverse(IEnumerator flow)
        {
            // An explicit stack replaces recursion, so deep nesting does not deepen the call
            // stack.
            var pile = new Stack<IEnumerator>();
            pile.Push(flow);
            try
            {
                while (pile.Count > 0)
                {
                    // Checked before every step. When Budget reports finished, a null is yielded
                    // to wait one frame and work then continues.
                    if (Budget.Finished()) yield return null;
                    var e = pile.Peek();
                    if (!e.MoveNext())
                    {
                        // A finished iterator is disposed and popped, and its parent resumes on
                        // the next pass.
                        if (e is IDisposable d) d.Dispose();
                        pile.Pop();
                        continue;
                    }
                    // Values that are not enumerators are passed up unchanged to whoever runs this
                    // coroutine.
                    if (e.Current is IEnumerator child)
                        pile.Push(child);
                    else
                        yield return e.Current;
                }
            }
            finally
            {
                // If the traversal is disposed before its end, the remaining iterators are
                // disposed innermost first, in pop order.
                while (pile.Count > 0)
                    if (pile.Pop() is IDisposable d) d.Dispose();
            }
        }
    }

    internal static class OperationWithoutEffects
    {
        /// <summary>Small yaw offset, in degrees, added to every placement.</summary>
        const float SaveSlack = 0.02f;

        /// <summary>
        /// Places the piece without its placement effect, under the identity of
        /// its original creator when one is known.
        /// </summary>
        internal static void Place(Player player, Piece piece,
            UnityEngine.Vector3 pos, UnityEngine.Quaternion rot)
        {
            // Rotation about the world up axis, so every placed piece ends 0.02 degrees off the
            // requested yaw.
            rot = UnityEngine.Quaternion.Euler(0f, SaveSlack, 0f) * rot;
            // The piece's effect list is swapped only during placement. The finally restores it
            // even when PlacePiece throws.
            EffectList effect = piece.m_placeEffect;
            long creator = Owner.CreatorOf(Utils.GetPrefabName(piece.gameObject), pos);
            try
            {
                piece.m_placeEffect = new EffectList();
                // A creator of 0 means none is recorded for this prefab at this position.
                if (creator != 0)
                {
                    long who = creator;
                    string tally = Owner.TallyOf(
                        Utils.GetPrefabName(piece.gameObject), pos);
                    Owner.PlaceAsCreator(who, tally,
                        () => player.PlacePiece(piece, pos, rot, fake: false,
                            noEitrCost: false));
                }
                else
                {
                    Owner.PlaceAs(() => player.PlacePiece(piece, pos, rot,
                        fake: false, noEitrCost: false));
                }
            }
            finally { piece.m_placeEffect = effect; }
        }

        internal static void Remove(WearNTear p)
        {
            // The piece must be in the set before Remove, because the RPC_Remove prefix looks it
            // up there.
            Removals.Add(p);
            p.Remove(true); // on the server this returns to us as RPC_Remove
        }

        /// <summary>
        /// The prefix consumes entries. One whose RPC_Remove never arrives stays here.
        /// </summary>
        internal static readonly HashSet<WearNTear> Removals = new HashSet<WearNTear>();
    }

    /// <summary>
    /// Architect removal with no destroyed effect or fragments: clears them
    /// only around our own removals, which arrive as RPC_Remove.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
    static class ArchitectRemovalNoEffects
    {
        /// <summary>
        /// Values taken from the piece, to be restored once RPC_Remove ends.
        /// </summary>
        internal sealed class State
        {
            internal EffectList effect;
            internal bool fragments;
        }

        static void Prefix(WearNTear __instance, ref State __state)
        {
            // HashSet.Remove both tests and consumes the entry. Removals not made here keep their
            // effects, and __state stays null.
            if (!OperationWithoutEffects.Removals.Remove(__instance)) return;
            __state = new State { effect = __instance.m_destroyedEffect,
                fragments = __instance.m_autoCreateFragments };
            __instance.m_destroyedEffect = new EffectList();
            __instance.m_autoCreateFragments = false;
        }

        /// <summary>
        /// A finalizer runs even when RPC_Remove throws. Unity's == null also matches a destroyed
        /// component, so nothing is written back to one.
        /// </summary>
        static void Finalizer(WearNTear __instance, State __state)
        {
            if (__state == null || __instance == null) return;
            __instance.m_destroyedEffect = __state.effect;
            __instance.m_autoCreateFragments = __state.fragments;
        }
    }

    /// <summary>
    /// Keeps a copy of the base heights each heightmap receives when its
    /// terrain modifications are applied, so the original ground height can
    /// be read at any point of it later.
    /// </summary>
    internal static class TerrainCompOrigin
    {
        /// <summary>Number of heightmaps whose first capture was forced by a poke.</summary>
        internal static int ForcedRegenerations;

        /// <summary>
        /// Step is the number of vertices per side of the captured grid.
        /// </summary>
        sealed class Reading
        {
            internal float[] Heights;
            internal int Step;
            internal bool TriedCapture;
        }

        /// <summary>
        /// If the field cannot be found, width is null, the side is 0, and no capture is ever
        /// stored.
        /// </summary>
        static readonly FieldInfo width = typeof(Heightmap)
            .GetField("m_width", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Entries are dropped once their heightmap is collected.
        /// </summary>
        static readonly ConditionalWeakTable<Heightmap, Reading> readings =
            new ConditionalWeakTable<Heightmap, Reading>();

        internal static void CaptureArea(Heightmap map, List<float> heights)
        {
            if (map == null) return;
            Reading r = readings.GetValue(map, _ => new Reading());
            // Vertices per side are width + 1. For example, width 64 gives 65 × 65 = 4225 heights.
            int side = width == null ? 0 : (int)width.GetValue(map) + 1;
            // A count that does not match clears the reading, so an older grid is never read
            // against a new size.
            if (heights == null || side <= 0 || side * side != heights.Count)
            {
                r.Heights = null;
                return;
            }
            // Copied, so later edits to the list do not alter the stored base.
            r.Heights = heights.ToArray();
            r.Step = side;
        }

        /// <summary>
        /// Reads the original height at the nearest vertex; false when no valid
        /// reading is available, and the origin is then zero.
        /// </summary>
        internal static bool Read(Heightmap map, UnityEngine.Vector3 point, out float origin)
        {
            origin = 0f;
            if (map == null) return false;
            Reading r = readings.GetValue(map, _ => new Reading());
            // At most one poke per heightmap. TriedCapture stays true even if no capture follows.
            if (r.Heights == null && !r.TriedCapture)
            {
                r.TriedCapture = true;
                ForcedRegenerations++;
                Plugin.Log.LogInfo("Ground base: first forced capture in zone " +
                    map.transform.position + "; total " + ForcedRegenerations);
                // If the poke leads to a capture before it returns, the check below finds Heights
                // set. Otherwise this read fails and later reads fail with no new poke.
                map.Poke(0, false);
            }
            if (r.Heights == null) return false;

            map.WorldToVertex(point, out int x, out int y);
            if (x < 0 || y < 0 || x >= r.Step || y >= r.Step) return false;
            // Heights are local to the map, so its world y is added. The grid is row-major: Step
            // 65, x 3, y 2 gives index 133.
            origin = r.Heights[y * r.Step + x] + map.transform.position.y;
            // Non-finite heights make the read fail.
            return !float.IsNaN(origin) && !float.IsInfinity(origin);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(TerrainComp), "ApplyToHeightmap")]
    static class CaptureOriginTerrainComp
    {
        /// <summary>
        /// __1 and __4 are the second and fifth arguments by position. The prefix runs before
        /// ApplyToHeightmap applies the modifications.
        /// </summary>
        static void Prefix(List<float> __1, Heightmap __4)
        {
            TerrainCompOrigin.CaptureArea(__4, __1);
        }
    }
}
