/*
 * Runs the construction flow one step at a time, checking before each step that the same bench,
 * builder and action version are still in place and that no cancel or stop was asked for. Each
 * value the flow yields is passed to the caller. A failing step pins the phase and warns the
 * player. On every exit, the finally block clears the shared flags and picks the phase from how
 * the run ended.
 */
using System;
using System.Collections;

namespace Architect
{
    internal static partial class Build
    {
        /// <summary>Steps through the construction flow until it ends, is cancelled or fails, then settles the phase.</summary>
        private static IEnumerator Construct()
        {
            // A second start during a running build ends at once, so only one flow drives the
            // shared flags.
            if (buildingNow)
                yield break;
            buildingNow = true;
            cancelConstruction = stopConstruction = false;
            // Any later change to actionVersion ends this run at the next check.
            int myVersion = actionVersion;
            var bench = BuildBench.Active;
            var builder = Player.m_localPlayer;
            var flow = BuildWork.Traverse(ConstructFlow());
            try
            {
                while (true)
                {
                    if (myVersion != actionVersion || cancelConstruction || stopConstruction || bench == null
                        || Player.m_localPlayer != builder || builder == null || builder.IsDead())
                    {
                        yield break;
                    }
                    bool stepped = false;
                    object yielded = null;
                    Exception stepError = null;
                    // MoveNext is caught here rather than around the loop because C# does not
                    // allow yield return inside a try that has a catch.
                    try { stepped = flow.MoveNext(); if (stepped) yielded = flow.Current; }
                    catch (Exception exc) { stepError = exc; }
                    if (stepError != null) { Holding = false; movingChests = false; Phase = Architect.Phase.Pinned; Plugin.Log.LogError($"Build interrupted: {stepError}"); Plugin.Avisar("Build interrupted; check the bench."); yield break; }
                    if (!stepped)
                    {
                        yield break;
                    }
                    yield return yielded;
                }
            }
            finally
            {
                ((IDisposable)flow).Dispose();
                buildingNow = false;
                Holding = false;
                movingChests = false;
                // Cancelling or losing the bench or builder turns the build off and clears it. A
                // stop only pins it. A run that finished normally, or ended on a version change,
                // is pinned if still Constructing.
                if (cancelConstruction || bench == null || builder == null || Player.m_localPlayer != builder || builder.IsDead())
                {
                    Phase = Architect.Phase.TurnedOff;
                    cancelConstruction = stopConstruction = false;
                    Clear();
                }
                else if (stopConstruction)
                {
                    stopConstruction = false;
                    Phase = Architect.Phase.Pinned;
                    nextAnalysis = 0f;
                    Tools.CancelSelection();
                }
                else if (Phase == Architect.Phase.Constructing)
                    Phase = Architect.Phase.Pinned;
            }
        }
    }
}
