/*
 * Holds the shared state and helpers for replacing a built area with a blueprint: the plan, the
 * serializable journal records, the chest wrappers and the material tallies. CollectBoxes
 * snapshots the usable chests near the workbench before the recycling plan debits them.
 * RecalculateBudget reuses the last plan and reruns only the planning coroutine. MaybeRecover
 * polls for a journal file and resumes an interrupted upgrade. Release resets the shared fields
 * afterwards, including the static boxes, models and newOnes collections.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Architect
{
    static partial class BuildUpgrade
    {
        /// <summary>
        /// Text that OnGUI passes to the progress drawing while an upgrade is executing.
        /// </summary>
        static string label = "Dismantling";
        /// <summary>
        /// Chests gathered by CollectBoxes. The list is cleared at the start of each collection and
        /// again in Release.
        /// </summary>
        static readonly List<Box> boxes = new List<Box>();
        /// <summary>
        /// Prefabs keyed by material name, used by Material; a name missing here makes Material
        /// throw.
        /// </summary>
        static readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
        static readonly List<GameObject> newOnes = new List<GameObject>();
        internal static bool RequireTerrain = true;

        sealed class Alignment
        {
            internal string File;
            internal BlueprintData BlueprintData;
            internal Vector3 Anchor;
            internal float Rotation;
            internal int Note = -1;
        }

        /// <summary>
        /// The plan held in current and lastBudget. RecalculateBudget checks Workbench,
        /// Destination.File, Hash and the State count against fresh values before reusing it.
        /// </summary>
        sealed class PlanData
        {
            internal bool Repair;
            internal Piece Workbench;
            internal BlueprintData Destination;
            internal List<Piece> Origin;
            internal List<Piece> TakeOut;
            internal List<Piece> Extras;
            internal List<Piece> KeptItems;
            /// <summary>
            /// Only PendingItems starts as an empty list; Add stays null until it is assigned.
            /// </summary>
            internal List<BlueprintPart> Add, PendingItems = new List<BlueprintPart>();
            internal Vector3 Anchor;
            internal float Rotation;
            internal int Keep;
            internal string Hash, Original, MissingStation;
            internal List<Saved> State;
            internal SelectionShape Shape;
            internal Bounds Holds;
        }

        [Serializable]
        sealed class Item
        {
            public string prefab;
            public int quantity;
        }

        [Serializable]
        sealed class Saved
        {
            public string uid, name, data;
            public Vector3 pos;
            public Quaternion rot;
            public int samePlace;
        }

        /// <summary>
        /// Journal stored as JSON and read back by MaybeRecover, which resumes around center or,
        /// when center is zero, around the first old item's position.
        /// </summary>
        [Serializable]
        sealed class Record
        {
            public string world, player, bench, token, phase, file, hash;
            public Vector3 center;
            public bool paid;
            public List<Saved> oldItems = new List<Saved>();
            public List<string> newOnes = new List<string>();
            public List<Item> removal = new List<Item>();
            public List<Item> leftovers = new List<Item>();
            public List<SavedInventory> originalBoxes = new List<SavedInventory>();
            public List<Item> stockBefore = new List<Item>(), newCost = new List<Item>(), recoveredCredit = new List<Item>(), recycledStock = new List<Item>(), finalBalance = new List<Item>();
        }

        /// <summary>
        /// One chest taking part in payment. Before is a byte snapshot taken at collection, and
        /// Paid is a separate clone of the inventory, so debiting Paid leaves the real chest
        /// untouched.
        /// </summary>
        sealed class Box
        {
            internal Container Real;
            internal byte[] Before, After;
            internal Inventory Paid, Final;
            internal bool Recycle, Removed, Foreign;
            internal string Uid;
            /// <summary>
            /// A chest that may not be recycled to pay: someone else's, or one that cannot be
            /// removed (see ChestCanRecycle, which also refuses every chest during a repair).
            /// </summary>
            internal bool Locked => Foreign || Real == null || !ChestCanRecycle(Real.GetComponent<Piece>());
        }

        sealed class TerrainUp
        {
            internal string file, key;
            internal Vector3 anchor, center;
            internal float rotation, radius;
        }

        [Serializable]
        sealed class SavedInventory
        {
            public string uid, data;
        }

        sealed partial class ChestPlan
        {
            internal Dictionary<string, int> Cost, Credit, Demand, Leftover, Lacking;
            internal Piece Model;
            internal Dictionary<string, Dictionary<string, int>> Stations;
            internal int OutputsInside;
        }

        /// <summary>
        /// Candidates are all pieces within RaioBau of the workbench, plus the plan's Origin,
        /// TakeOut and Extras lists, with nulls and duplicates removed. A piece in both the radius
        /// and a plan list therefore yields only one Box.
        /// </summary>
        static void CollectBoxes(bool assume)
        {
            HashSet<Piece> taken = new HashSet<Piece>(current.TakeOut);
            var near = new List<Piece>();
            Piece.GetAllPiecesInRadius(current.Workbench.transform.position, Plugin.RaioBau.Value, near);
            near = near.Concat(current.Origin).Concat(current.TakeOut).Concat(current.Extras).Where(p => p != null).Distinct().ToList();
            boxes.Clear();
            // During a repair, only chests that PaysRepair accepts may pay.
            if (current.Repair) near = near.Where(PaysRepair).ToList();
            foreach (Piece c in near)
            {
                Container r = c != null ? c.GetComponentInChildren<Container>() : null;
                // A chest that is not the owner's but lies in an admin area is still taken, marked
                // Foreign, which makes Box.Locked true.
                bool foreign = !Owner.Chest(c) && Owner.InAdminArea(c);
                // Skips pieces with no container, containers in use, other people's chests outside
                // an admin area, chests marked for removal that cannot be recycled, and positions
                // the player cannot access.
                if (r == null || r.IsInUse() || (!Owner.Chest(c) && !foreign) || (taken.Contains(c) && !ChestCanRecycle(c)) || !Owner.Access(c.transform.position, 0, false, false))
                    continue;
                ZNetView c0 = BauDaObra.Rede(r);
                if (c0 == null || !c0.IsValid())
                    continue;
                // With assume set, network ownership is claimed before the snapshot; Rebudget
                // passes false and does not claim it.
                if (assume)
                    c0.ClaimOwnership();
                boxes.Add(new Box{ Real = r, Foreign = foreign, Uid = Uid(c), Before = Bytes(r.GetInventory()), Paid = CloneOf(r.GetInventory()) });
            }
        }
        /// <summary>
        /// False for null, for any piece during a repair, for pieces that cannot be removed or have
        /// no container, and for pieces with a Rigidbody in their parents.
        /// </summary>
        static bool ChestCanRecycle(Piece p) => p != null && (current == null || !current.Repair) && p.m_canBeRemoved && p.GetComponentInChildren<Container>() != null && p.GetComponentInParent<Rigidbody>() == null;

        /// <summary>
        /// Sets the owner and area context, then tallies materials over the area's pieces,
        /// excluding the workbench, bench pieces and anything holding a container. The finally
        /// block clears the context even when the tally throws.
        /// </summary>
        internal static Dictionary<string, int> AreaCredit(Piece workbench, SelectionShape shape)
        {
            Owner.Use(workbench);
            Owner.UseArea(shape);
            try
            {
                var found = new Dictionary<string, GameObject>();
                return Sum(AreaPieces(shape).Where(p => p != workbench && !BuildBench.Eh(p) && p.GetComponentInChildren<Container>() == null), true, found);
            }
            finally
            {
                Owner.Use(null);
                Owner.UseArea(null);
            }
        }

        /// <summary>
        /// Same context handling as AreaCredit; RecalculateBudget compares this count with the
        /// saved plan's State count.
        /// </summary>
        internal static int CountAsInBuild(Piece workbench, SelectionShape shape)
        {
            Owner.Use(workbench);
            Owner.UseArea(shape);
            try { return AreaPieces(shape).Count; }
            finally
            {
                Owner.Use(null);
                Owner.UseArea(null);
            }
        }

        /// <summary>
        /// The last plan is reused only when nothing is busy, it belongs to the same workbench and
        /// file, the file's content hash is unchanged and the area still holds the same number of
        /// pieces. Otherwise the method returns false without touching any state.
        /// </summary>
        internal static bool RecalculateBudget(Piece workbench, string file, SelectionShape shape)
        {
            if (Busy || lastBudget == null || lastBudget.Workbench != workbench || lastBudget.Destination.File != file || lastBudget.Hash != Plugin.Hash(File.ReadAllText(file)) || CountAsInBuild(workbench, shape) != lastBudget.State.Count)
                return false;
            current = lastBudget;
            // If IntactSource throws InvalidOperationException, current is cleared and the method
            // returns false.
            try { IntactSource(); }
            catch (InvalidOperationException) { current = null; return false; }
            cancel = false;
            benchOperation = workbench;
            operationVersion++;
            silent = true;
            Busy = true;
            // Returning true only means the coroutine started; planning finishes asynchronously
            // and ends with Release.
            Plugin.Instancia.StartCoroutine(IsProtected(Rebudget()));
            return true;
        }

        /// <summary>
        /// Collects chests without claiming ownership, then drives PlanRecycling(true) step by
        /// step, yielding each value it produces, and finally releases all shared state.
        /// </summary>
        static IEnumerator Rebudget()
        {
            CollectBoxes(false);
            IEnumerator flow = PlanRecycling(true);
            while (flow.MoveNext())
                yield return flow.Current;
            Release();
        }

        /// <summary>
        /// Runs at most once per five unscaled seconds, and only with a local player, a world and a
        /// scene. A missing journal clears pending. A read error is logged and the file is tried
        /// again on the next poll.
        /// </summary>
        static void MaybeRecover()
        {
            var p = Player.m_localPlayer;
            if (p == null || ZNet.World == null || ZNetScene.instance == null || Time.unscaledTime < nextRecovery) return;
            nextRecovery = Time.unscaledTime + 5;
            string path = Path.Combine(BlueprintData.StateFolder, "atualizacao-" + Key() + ".json");
            if (!File.Exists(path))
            {
                pending = null;
                return;
            }
            Record found;
            try { found = UpgradeRecordJson.Read<Record>(File.ReadAllText(path)); }
            catch (Exception e) { Plugin.Log.LogWarning("Update journal: " + e.Message); return; }
            if (found == null || found.oldItems == null) return;
            // For example, when center is zero and the first old item sits at (10,0,5), recovery
            // centres on (10,0,5); with no old items it stays at zero.
            Vector3 c = found.center != Vector3.zero ? found.center : found.oldItems.Count > 0 ? found.oldItems[0].pos : Vector3.zero;
            // pending is set before the distance check, so the position is recorded even while the
            // player is too far for UpgradeListRule.CanCheck to start the recovery.
            pending = c;
            if (!UpgradeListRule.CanCheck(p.transform.position.x, p.transform.position.z, c.x, c.z)) return;
            daily = path;
            record = found;
            cancel = false;
            operationVersion++;
            recovering = true;
            silent = false;
            Busy = true;
            Plugin.Instancia.StartCoroutine(IsProtected(Recover(c)));
        }

        /// <summary>
        /// Clears the owner context, closes the confirmation and empties all shared collections and
        /// plan references. It is called at the end of Rebudget.
        /// </summary>
        static void Release()
        {
            Owner.Use(null);
            Owner.UseArea(null);
            VanillaConfirmation.Close();
            // The build phase is switched off only when this upgrade was executing and left it in
            // Constructing.
            if (executing && Build.Phase == Phase.Constructing) Build.Phase = Phase.TurnedOff;
            Busy = executing = false;
            benchOperation = null;
            current = null;
            boxes.Clear();
            models.Clear();
            newOnes.Clear();
            planChests = null;
            SuporteDaPlanta.Esquecer();
        }

        /// <summary>
        /// While idle it only polls for recovery. While busy on a non-local network it calls
        /// Net.Ask every two seconds.
        /// </summary>
        internal static void Update()
        {
            if (!Busy) { MaybeRecover(); return; }
            if (!Net.Local && Time.unscaledTime >= nextRenewal)
            {
                nextRenewal = Time.unscaledTime + 2;
                Net.Ask();
            }
        }

        internal static void OnGUI()
        {
            // Progress is hidden while the confirmation dialog is open.
            if (executing && !VanillaConfirmation.IsOpenNow)
                ProgressoObraUI.Desenhar(doneItems, total, label);
        }

        internal static bool Checking => verifying;

        /// <summary>
        /// A repeated call during a check is ignored silently. Any other active operation produces
        /// a warning instead, and verifying and the owner are set before the check coroutine
        /// starts.
        /// </summary>
        internal static void CheckHouse(Piece workbench)
        {
            if (verifying)
                return;
            if (Busy || PendingComfort.Busy || Build.Phase != Phase.TurnedOff || Build.Busy || Dismantle.IsActive || Dismantle.Busy || CopyBlueprint.IsActive)
            {
                Plugin.Avisar("Waiting for the current operation.");
                return;
            }
            verifying = true;
            Owner.Use(workbench);
            Plugin.Instancia.StartCoroutine(ConferirProtegido(workbench));
        }

        static Dictionary<string, int> CopyTally(Dictionary<string, int> a) => new Dictionary<string, int>(a);

        /// <summary>
        /// Adds b times the multiplier into a, key by key; for example a{wood:3}, b{wood:2} and
        /// times 4 give wood 11. A negative multiplier subtracts, and checked arithmetic throws
        /// OverflowException on overflow.
        /// </summary>
        static void More(Dictionary<string, int> a, Dictionary<string, int> b, int times)
        {
            int had;
            foreach (KeyValuePair<string, int> kv in b)
            {
                a.TryGetValue(kv.Key, out had);
                a[kv.Key] = checked(had + kv.Value * times);
            }
        }

        /// <summary>
        /// Entries of zero or below are dropped, so only positive quantities become items.
        /// </summary>
        static List<Item> Lines(Dictionary<string, int> a) => a.Where(k => k.Value > 0).Select(k => new Item{ prefab = k.Key, quantity = k.Value }).ToList();

        /// <summary>
        /// Builds item data by cloning the prefab's ItemDrop data, then setting its drop prefab and
        /// stack. Names that are absent, or whose prefab is destroyed, throw
        /// InvalidOperationException.
        /// </summary>
        static ItemDrop.ItemData Material(string n, int quantity)
        {
            if (!models.TryGetValue(n, out GameObject p) || p == null)
                throw new InvalidOperationException("Unknown material: " + n);
            var d = p.GetComponent<ItemDrop>().m_itemData.Clone();
            d.m_dropPrefab = p;
            d.m_stack = quantity;
            return d;
        }

        /// <summary>
        /// Sums stack sizes per material token across all inventories; items without a token are
        /// ignored, and sums overflow with an exception.
        /// </summary>
        static Dictionary<string, int> Count(IEnumerable<Inventory> inventories)
        {
            var r = new Dictionary<string, int>();
            foreach (Inventory iv in inventories)
                foreach (ItemDrop.ItemData it in iv.GetAllItems())
                {
                    string n = UpgradeMaterial.Token(it);
                    if (n == null) continue;
                    int had;
                    r.TryGetValue(n, out had);
                    r[n] = checked(had + it.m_stack);
                }
            return r;
        }

        static Dictionary<string, int> Count(Inventory iv) => Count(new[] { iv });

        static int Has(Inventory iv, string token) => iv.GetAllItems().Where(it => UpgradeMaterial.Token(it) == token).Sum(it => it.m_stack);

        /// <summary>
        /// True when the piece has a recoverable resource with a positive amount whose item object
        /// name equals the token.
        /// </summary>
        static bool Provides(Piece p, string token) => p.m_resources.Any(r => r.m_resItem != null && r.m_recover && r.m_amount > 0 && r.m_resItem.gameObject.name == token);

        /// <summary>
        /// Rebuilds an inventory from saved bytes, such as Box.Before, with the given grid size.
        /// </summary>
        static Inventory ByteCopy(byte[] data, int width, int height)
        {
            var i = new Inventory("Reserve", null, width, height);
            i.Load(new ZPackage(data));
            return i;
        }

        /// <summary>
        /// Looks up the registered prefab by the chest piece's prefab name; returns null when the
        /// scene has no such prefab.
        /// </summary>
        static Piece ModelOf(Box c)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.Real.GetComponent<Piece>().gameObject));
            return prefab != null ? prefab.GetComponent<Piece>() : null;
        }

        /// <summary>
        /// Returns the destination pieces plus moved chests, placed at LocationsInside with their
        /// saved rotations, plus new output chests of the Model type at Locations with identity
        /// rotation. Each part's World box is computed from its local box. MoveModels,
        /// MoveRotations and LocationsInside are indexed in step with Mover, and Locations in step
        /// with Outputs.
        /// </summary>
        static List<BlueprintPart> AuthorizedPieces()
        {
            var parts = new List<BlueprintPart>(current.Destination.Pieces);
            for (int i = 0; i < planChests.Mover.Count; i++)
            {
                Piece m = planChests.MoveModels[i];
                Quaternion q = planChests.MoveRotations[i];
                parts.Add(new BlueprintPart { Name = Utils.GetPrefabName(m.gameObject), Piece = m, Prefab = m.gameObject, Pos = planChests.LocationsInside[i], Rot = q, World = BlueprintData.Transform(BlueprintData.LocalBox(m.gameObject), planChests.LocationsInside[i], q) });
            }
            for (int i = 0; i < planChests.Outputs.Count; i++)
            {
                Vector3 p = planChests.Locations[i];
                parts.Add(new BlueprintPart { Name = "piece_chest_wood", Piece = planChests.Model, Prefab = planChests.Model.gameObject, Pos = p, Rot = Quaternion.identity, World = BlueprintData.Transform(BlueprintData.LocalBox(planChests.Model.gameObject), p, Quaternion.identity) });
            }
            return parts;
        }
    }
}
