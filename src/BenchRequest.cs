/*
 * Keeps one build request and one dismantle request tied to bench pieces by writing a type, center
 * and radius into each piece's ZDO, and tracks the locally bound pieces in two static fields. The
 * Bind methods claim ownership, write the keys and register a map pin. The Resume methods rebuild
 * the local link from the data stored on a bench. Finish and Cancel clear the type, and
 * re-register the pin only for flagged benches. Removal runs from a Harmony prefix on
 * WearNTear.Destroy and cancels the work bound to a bench being destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// A build or dismantle request bound to a bench and stored in its ZDO: type,
    /// center and radius.
    /// </summary>
    internal static class BenchRequest
    {
        /// <summary>
        /// The type key holds "montar" for a build, "desmontar" for a dismantle, or "" for none.
        /// BuildBench reads the same key by its literal string, so renaming it here alone would
        /// split the two.
        /// </summary>
        private const string Type = "architect_pedido_tipo";
        private const string Point = "architect_pedido_centro";
        private const string Radius = "architect_pedido_raio";

        /// <summary>
        /// These are local-only links. The ZDO type is the shared record, and every check of a
        /// bench's request reads it from there.
        /// </summary>
        private static Piece assembly;
        private static Piece dismantleJob;

        internal static Piece Assembly => assembly;
        internal static bool HasDismantle => dismantleJob != null;

        /// <summary>
        /// Only the active bench is tried, and it must already hold "desmontar". The stored
        /// selection is reloaded and the request is locked at the stored center, defaulting to the
        /// bench position and 8 m when the keys are missing.
        /// </summary>
        internal static bool ResumeDismantle()
        {
            Piece bench = BuildBench.Active;
            if (bench == null || !IsDismantle(bench))
            {
                return false;
            }
            dismantleJob = bench;
            ZNetView n = bench.GetComponent<ZNetView>();
            Dismantle.Selection.Read(n.GetZDO());
            Dismantle.LockRequest(n.GetZDO().GetVec3(Point, bench.transform.position),
                n.GetZDO().GetFloat(Radius, 8f));
            return true;
        }

        /// <summary>
        /// p must carry a valid ZNetView, since nothing here checks for it. Ownership is claimed
        /// before the writes so this client owns the ZDO it changes.
        /// </summary>
        internal static void BindDismantle(Piece p, Vector3 center, float radius)
        {
            dismantleJob = p;
            ZNetView n = p.GetComponent<ZNetView>();
            n.ClaimOwnership();
            n.GetZDO().Set(Type, "desmontar");
            // Records whether Picker had a filter at the center at the moment of binding.
            n.GetZDO().Set("architect_pedido_pipeta", Picker.FilterFor(center) != null);
            n.GetZDO().Set(Point, center);
            n.GetZDO().Set(Radius, radius);
            Dismantle.Selection.Save(n.GetZDO());
            BuildPins.Register(p);
        }

        internal static bool IsDismantle(Piece p)
        {
            ZNetView n = p != null ? p.GetComponent<ZNetView>() : null;
            return n != null && n.IsValid() && n.GetZDO().GetString(Type, "") == "desmontar";
        }

        /// <summary>
        /// The field is set even when the view is invalid. Active only moves to flagged benches,
        /// and the ZDO writes and pin happen only with a valid view.
        /// </summary>
        internal static void BindAssembly(Piece p, Vector3 center)
        {
            assembly = p;
            if (BuildBench.Eh(p))
            {
                BuildBench.Active = p;
            }
            ZNetView n = p.GetComponent<ZNetView>();
            if (n != null && n.IsValid())
            {
                n.ClaimOwnership();
                n.GetZDO().Set(Type, "montar");
                n.GetZDO().Set("architect_pedido_nome", Build.BlueprintLabel());
                n.GetZDO().Set(Point, center);
                BuildPins.Register(p);
            }
        }

        /// <summary>
        /// Scans 80 m around center and keeps the nearest piece that passes every filter, compared
        /// by squared distance. For example, candidates 3 m and 10 m away give 9 and 100, so the 3
        /// m one is bound.
        /// </summary>
        internal static bool ResumeAssembly(Vector3 center)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null)
            {
                return false;
            }
            List<Piece> around = new List<Piece>();
            Piece.GetAllPiecesInRadius(center, 80f, around);
            // This local shadows the static field. The field changes only through BindAssembly
            // below.
            Piece assembly = null;
            foreach (Piece p in around)
            {
                if (p == null || !Owner.Bench(p) || !BuildBench.Eh(p) || !PostoDaObra.MesaTemporaria(p) || IsDismantle(p) || !CurrentAssembly(p))
                {
                    continue;
                }
                if (assembly == null || (p.transform.position - center).sqrMagnitude < (assembly.transform.position - center).sqrMagnitude)
                {
                    assembly = p;
                }
            }
            if (assembly == null)
            {
                return false;
            }
            BindAssembly(assembly, center);
            return true;
        }

        /// <summary>
        /// The field is cleared before anything else, so a second call finds null and returns.
        /// </summary>
        internal static void FinishDismantle()
        {
            Piece p = dismantleJob;
            dismantleJob = null;
            if (p == null)
            {
                return;
            }
            BuildPins.Remove(p);
            ZNetView n = p.GetComponent<ZNetView>();
            if (n == null || !n.IsValid())
            {
                return;
            }
            n.ClaimOwnership();
            // After the type is cleared, a flagged bench keeps existing and gets its pin back. Any
            // other piece that held the request is removed through WearNTear.Remove.
            n.GetZDO().Set(Type, "");
            // A bench stays; any other piece holding the request is removed.
            if (BuildBench.Eh(p))
            {
                BuildPins.Register(p);
                return;
            }
            WearNTear wearNTear = p.GetComponent<WearNTear>();
            if (wearNTear != null)
            {
                wearNTear.Remove(false);
            }
        }

        /// <summary>
        /// Falls back to Active when no dismantle piece is bound. It acts only when the stored type
        /// is "desmontar", so a bench holding a build request is left as it is.
        /// </summary>
        internal static void CancelDismantleLink()
        {
            Piece p = dismantleJob != null ? dismantleJob : BuildBench.Active;
            dismantleJob = null;
            if (p == null)
            {
                return;
            }
            ZNetView n = p.GetComponent<ZNetView>();
            if (n == null || !n.IsValid() || n.GetZDO().GetString(Type, "") != "desmontar")
            {
                return;
            }
            BuildPins.Remove(p);
            n.ClaimOwnership();
            n.GetZDO().Set(Type, "");
            if (BuildBench.Eh(p))
            {
                BuildPins.Register(p);
            }
        }

        /// <summary>
        /// Mirror of CancelDismantleLink for "montar", which also blanks the stored build name.
        /// </summary>
        internal static void CancelAssemblyLink()
        {
            Piece p = assembly != null ? assembly : BuildBench.Active;
            assembly = null;
            if (p == null)
            {
                return;
            }
            ZNetView n = p.GetComponent<ZNetView>();
            if (n == null || !n.IsValid() || n.GetZDO().GetString(Type, "") != "montar")
            {
                return;
            }
            BuildPins.Remove(p);
            n.ClaimOwnership();
            n.GetZDO().Set(Type, "");
            n.GetZDO().Set("architect_pedido_nome", "");
            if (BuildBench.Eh(p))
            {
                BuildPins.Register(p);
            }
        }

        /// <summary>
        /// After both links are dropped, every loaded flagged bench that passes Owner.Bench and
        /// holds either type is cleared and re-pinned.
        /// </summary>
        internal static void CancelAllLinks()
        {
            CancelDismantleLink();
            CancelAssemblyLink();
            // Also clears requests on benches that are not the local active one.
            foreach (Piece p in Object.FindObjectsOfType<Piece>())
            {
                if (p == null || !BuildBench.Eh(p) || !Owner.Bench(p))
                {
                    continue;
                }
                ZNetView n = p.GetComponent<ZNetView>();
                if (n == null || !n.IsValid())
                {
                    continue;
                }
                string tipo = n.GetZDO().GetString(Type, "");
                if (tipo != "desmontar" && tipo != "montar")
                {
                    continue;
                }
                BuildPins.Remove(p);
                n.ClaimOwnership();
                n.GetZDO().Set(Type, "");
                n.GetZDO().Set("architect_pedido_nome", "");
                BuildPins.Register(p);
            }
        }

        /// <summary>
        /// Binds p as the dismantle piece without checking its stored type. It then opens the
        /// request at the stored center and radius, defaulting to p's position and 8 m.
        /// </summary>
        internal static void Interact(Piece p)
        {
            Player pl = Player.m_localPlayer;
            ZNetView n = p != null ? p.GetComponent<ZNetView>() : null;
            if (pl == null || !Owner.Bench(p) || n == null || !n.IsValid()
                || !Owner.Access(p.transform.position, 0f, false, false))
            {
                return;
            }
            dismantleJob = p;
            Dismantle.Selection.Read(n.GetZDO());
            Dismantle.OpenRequest(n.GetZDO().GetVec3(Point, p.transform.position),
                n.GetZDO().GetFloat(Radius, 8f));
        }

        /// <summary>
        /// True only for a "montar" type whose stored center Build.RequestAtPoint accepts. A
        /// missing center is read as Vector3.zero.
        /// </summary>
        private static bool CurrentAssembly(Piece p)
        {
            ZNetView n = p.GetComponent<ZNetView>();
            return n != null && n.IsValid() && n.GetZDO().GetString(Type, "") == "montar"
                && Build.RequestAtPoint(n.GetZDO().GetVec3(Point, Vector3.zero));
        }

        /// <summary>A bench is being destroyed: the work bound to it is cancelled.</summary>
        internal static void Removal(Piece p)
        {
            // These two calls run before the checks below, so they happen for every destroyed
            // piece passed in.
            BuildBench.OnRemove(p);
            BuildPins.Remove(p);
            if (p == null || PostoDaObra.Retirando(p))
            {
                return;
            }
            Player pl = Player.m_localPlayer;
            if (pl == null || !Owner.Bench(p))
            {
                return;
            }
            if (BuildBench.Eh(p))
            {
                PendingComfort.ForgetNearby(p.transform.position);
                AgendaObra.BancadaSaiu(p.transform.position);
                RotinaObra.BancadaSaiu(p.transform.position);
            }
            // && binds tighter than ||, so a build is cancelled when the piece holds a current
            // build, or when it is the bound assembly while Phase is Pinned. A dismantle is
            // cancelled only when the piece is the locally bound one.
            if (IsDismantle(p) && p == dismantleJob)
            {
                dismantleJob = null;
                Dismantle.CancelRequest();
                Tools.CancelSelection();
            }
            else if ((CurrentAssembly(p) || p == assembly && Build.Phase == Phase.Pinned))
            {
                assembly = null;
                Build.CancelViaBench();
            }
        }
    }

    // Cancels the request bound to a piece when its owner destroys it.
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class CancelRequestOnDemolition
    {
        /// <summary>
        /// Only the client that owns the object runs Removal. A missing Piece component reaches
        /// Removal as null, which returns right after the two unconditional calls.
        /// </summary>
        private static void Prefix(WearNTear __instance)
        {
            ZNetView n = __instance.GetComponent<ZNetView>();
            if (n != null && n.IsValid() && n.IsOwner())
            {
                BenchRequest.Removal(__instance.GetComponent<Piece>());
            }
        }
    }
}
