/*
 * Repairs damaged pieces that one creator placed inside a horizontal circle, running as a
 * coroutine on the plugin so the work spreads over frames. After a one-second wait it gathers
 * pieces, filters them by distance and owner, repairs those below full health, then passes the
 * repaired and seen counts to Net.Register.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Architect;

internal static class BuildRepair
{
    private static bool repairing;
    internal static bool Busy => repairing;

    /// <summary>
    /// Does nothing when Plugin.Instance is null, because the coroutine needs a live MonoBehaviour
    /// to run on.
    /// </summary>
    internal static void Repair(Vector3 center, float radius, long owner, float height = 0f)
    {
        if (Plugin.Instance != null)
            Plugin.Instance.StartCoroutine(Run(center, radius, owner, height));
    }

    private static IEnumerator Run(Vector3 center, float radius, long owner, float height)
    {
        yield return new WaitForSeconds(1f);
        List<Piece> pieces = new();
        // The query uses the 3D hypotenuse so that pieces up to `height` above or below the center
        // are still gathered. For example, radius 6 and height 8 query 10. The check below then
        // trims the result to the flat circle.
        Piece.GetAllPiecesInRadius(center,
            Mathf.Sqrt(radius * radius + height * height), pieces);
        int repaired = 0, seen = 0;
        foreach (Piece piece in pieces)
        {
            if (Budget.Finished()) yield return null;
            if (piece == null) continue;
            Vector2 d = new(
                piece.transform.position.x - center.x,
                piece.transform.position.z - center.z);
            if (d.sqrMagnitude > radius * radius) continue;
            if (piece == null || !piece.IsPlacedByPlayer() || piece.GetCreator() != owner)
                continue;
            WearNTear wear = piece.GetComponent<WearNTear>();
            ZNetView view = piece.GetComponent<ZNetView>();
            // Stored health falls back to the component's maximum. A piece counts as damaged only
            // when it is more than 0.01 below that maximum.
            if (wear != null && view != null && view.IsValid() && view.GetZDO().GetFloat(
                    ZDOVars.s_health, wear.m_health) is var health && health < wear.m_health - 0.01f)
            {
                try
                {
                    if (wear.Repair())
                        repaired++;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("repair: " + e.Message);
                }
            }
            // `seen` counts only owned pieces inside the circle, so the final report is repaired
            // out of those.
            if (++seen % 150 == 0)
                yield return null;
        }
        Net.Register("repair at the end of the build: " + repaired + " of " + seen + " pieces");
    }
}
