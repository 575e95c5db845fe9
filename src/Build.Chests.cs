/*
 * Keeps the Build session's shared static state and the helpers around it: saving and erasing the
 * placement record, cancel and clear paths, the on-screen status line, overlap tests between
 * pieces and blueprint parts, and chest, pile and inventory helpers used when gathering materials.
 * Whenever Phase is Constructing, the cancel paths and Clear only set cancelConstruction and leave
 * the session in place. Chest contents are snapshotted as ZPackage byte arrays and compared byte
 * by byte to detect changes made after a snapshot. WithAuthorizedPiles fills reservedPiles, which
 * RemoveFromPiles later consumes one pile at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Architect
{
    internal static partial class Build
    {
        /// <summary>
        /// OnGUI, the cancel paths, RequestAtPoint and Line all branch on this value; Clear sets it
        /// back to TurnedOff.
        /// </summary>
        internal static Phase Phase = Phase.TurnedOff;

        private static List<string> files = new List<string>();
        /// <summary>
        /// MaterialsToConfirm accepts only entries starting with "missing materials:"; any other
        /// entry blocks confirmation. Clear empties it.
        /// </summary>
        private static readonly List<string> problems = new List<string>();
        private static readonly List<string> info = new List<string>();
        /// <summary>
        /// Its Count is the total shown in the dismantling progress bar.
        /// </summary>
        private static readonly List<Piece> demolish = new List<Piece>();
        private static readonly List<GameObject> marks = new List<GameObject>();
        private static readonly Dictionary<Vector3Int, List<BlueprintPart>> blueprintIndex = new Dictionary<Vector3Int, List<BlueprintPart>>();
        private static readonly Dictionary<Vector3Int, List<Piece>> existingIndex = new Dictionary<Vector3Int, List<Piece>>();
        private static Dictionary<string, int> needs = new Dictionary<string, int>();
        /// <summary>
        /// MaterialsToConfirm compares each amount here against TotalShown for the same item name.
        /// </summary>
        private static Dictionary<string, int> needsStructure = new Dictionary<string, int>();
        internal static readonly List<KeyValuePair<string, Dictionary<string, int>>> PerStation =
            new List<KeyValuePair<string, Dictionary<string, int>>>();
        private static readonly Dictionary<string, bool> stations = new Dictionary<string, bool>();

        private static int lastRemaining = -1;
        private static readonly Dictionary<string, int> shownStock = new Dictionary<string, int>();
        private static float readStock = -100f;
        /// <summary>
        /// Matches any run from '&lt;' to the next '&gt;', so Draw can strip rich-text tags for the
        /// shadow label.
        /// </summary>
        private static readonly Regex tags = new Regex("<[^>]+>");

        /// <summary>
        /// Writes one pipe-separated line: world id, blueprint file, anchor x, y and z, rotation,
        /// then "fixo" when lockedPlace is set or "build" otherwise. The "R" format with the
        /// invariant culture writes floats that parse back to the same value in any locale. Does
        /// nothing without blueprint data, and failures are logged as warnings rather than thrown.
        /// </summary>
        private static void SavePlace()
        {
            try
            {
                if (blueprintData == null) { return; }
                // WriteAllText does not create missing folders, so the folder is made first; this
                // is a no-op when it already exists.
                Directory.CreateDirectory(BlueprintData.StateFolder);
                File.WriteAllText(PlaceFile,
                    string.Join("|", new[]
                    {
                        Net.WorldId(), blueprintData.File,
                        anchor.x.ToString("R", CultureInfo.InvariantCulture),
                        anchor.y.ToString("R", CultureInfo.InvariantCulture),
                        anchor.z.ToString("R", CultureInfo.InvariantCulture),
                        rotation.ToString("R", CultureInfo.InvariantCulture),
                        lockedPlace ? "fixo" : "build"
                    }));
            }
            catch (Exception e) { Plugin.Log.LogWarning("place: " + e.Message); }
        }

        /// <summary>
        /// Any error while deleting is swallowed, so callers can erase unconditionally.
        /// </summary>
        private static void ErasePlace()
        {
            try { if (File.Exists(PlaceFile)) { File.Delete(PlaceFile); } }
            catch { }
        }

        /// <summary>
        /// The panel is closed and the saved placement erased even during construction, so an
        /// interrupted build is not restored later. While constructing, only the cancel flag is
        /// raised; otherwise the session is cleared and the tool selection cancelled.
        /// </summary>
        internal static void CancelViaBench()
        {
            BuildPanel.Close();
            ErasePlace();
            if (Phase == Phase.Constructing)
            {
                cancelConstruction = true;
                return;
            }
            Clear();
            Tools.CancelSelection();
        }

        internal static void CancelOnSwitchFunction()
        {
            // A running construction is never cancelled by a function switch.
            if (Phase == Phase.Constructing) { return; }
            if (Phase == Phase.Pinned)
            {
                // A pinned session also holds a bench request at the anchor and an assembly link,
                // which are released before the session state is cleared.
                PostoDaObra.Cancelar(anchor);
                BenchRequest.CancelAssemblyLink();
            }
            BuildPanel.Close();
            ErasePlace();
            Clear();
        }

        internal static bool RequestAtPoint(Vector3 point)
        {
            // True only while pinned and the point lies within 0.1 units of the anchor (squared
            // distance under 0.01).
            return Phase == Phase.Pinned && (anchor - point).sqrMagnitude < 0.01f;
        }

        internal static void Clear()
        {
            // During construction nothing is reset; the loop is asked to stop and the state stays
            // for it to finish with.
            if (Phase == Phase.Constructing) { cancelConstruction = true; return; }
            actionVersion++;
            previewValid = false;
            counting = false;
            seconds = 0;
            searching = false;
            preparation = null;
            preparationFile = null;
            readyTerrain = false;
            ForUpgrade = false;
            PiecesOnTerrain.Ignore = null;
            shownChestsCredit.Clear();
            lockedPlace = false;
            RepairMode = false;
            repairKey = null;
            PostoDaObra.Interromper();
            Selector.Close();
            DestroyGhost();
            ClearMarks();
            Terrain.Forget();
            SuporteDaPlanta.Esquecer();
            blueprintData = null;
            if (Phase != Phase.Constructing) { Phase = Phase.TurnedOff; }
            // The message lists are emptied last, after every other piece of session state has
            // been reset.
            problems.Clear();
            info.Clear();
        }

        internal static void OnGUI()
        {
            // Nothing is drawn without a local player. With dismantling inactive, the off and
            // opening phases draw nothing, and construction shows only a progress bar, never the
            // text line.
            if (Player.m_localPlayer == null) { return; }
            if (!Dismantle.IsActive &&
                (Phase == Phase.TurnedOff || Phase == Phase.Opening)) { return; }
            if (!Dismantle.IsActive && Phase == Phase.Constructing)
            {
                // While PendingComfort is busy, even the progress bar is suppressed.
                if (PendingComfort.Busy) { return; }
                if (demolishing)
                {
                    // While demolishing, progress counts demolished pieces against the demolish
                    // list instead of built pieces against the total.
                    ProgressoObraUI.Desenhar(demolished, demolish.Count, "Dismantling");
                    return;
                }
                ProgressoObraUI.Desenhar(doneNow, total, "Building");
                return;
            }
            // The scaled matrix from Plugin.Ampliar is applied only for Draw and then restored, so
            // other GUI code keeps its own matrix.
            Matrix4x4 previous = GUI.matrix;
            Plugin.Ampliar();
            Draw();
            GUI.matrix = previous;
        }

        private static void Draw()
        {
            // The styles are built on the first call from inside OnGUI. The shadow copy turns rich
            // text off and uses 90% opaque black.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label);
                style.alignment = TextAnchor.LowerCenter;
                style.wordWrap = true;
                style.fontSize = 14;
                style.richText = true;
                style.normal.textColor = Color.white;
                shadow = new GUIStyle(style);
                shadow.richText = false;
                shadow.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
            }
            string text = Text.T(Dismantle.IsActive ? Dismantle.Line() : Line());
            if (string.IsNullOrEmpty(text)) { return; }
            float width = Plugin.LarguraTela();
            float height = Plugin.AlturaTela();
            // The band sits 150 pixels above the bottom edge, spans 80% of the width and is 70
            // high; at 1920x1080 that gives x 192, y 930 and width 1536.
            Rect rect = new Rect(width * 0.1f, height - 150f, width * 0.8f, 70f);
            // The shadow style does not render rich text, so tags are removed first, otherwise
            // they would appear literally in the shadow.
            string clean = tags.Replace(text, "");
            // The shadow is drawn one pixel down and right, under the styled text.
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), clean, shadow);
            GUI.Label(rect, text, style);
        }

        // Workstations the build would require.
        private static List<Piece> Stations()
        {
            // With no blueprint the list is empty. Otherwise the workbench comes first when its
            // prefab is found, followed by each distinct crafting station the parts name, in part
            // order.
            List<Piece> result = new List<Piece>();
            if (blueprintData == null) { return result; }
            // The workbench is always included
            GameObject workbenchPrefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            Piece workbench = workbenchPrefab != null ? workbenchPrefab.GetComponent<Piece>() : null;
            if (workbench != null) { result.Add(workbench); }
            foreach (BlueprintPart entry in blueprintData.Pieces)
            {
                CraftingStation needed = entry.Piece.m_craftingStation;
                // Parts without a crafting station, or whose station has no Piece, add nothing.
                Piece station = needed != null ? needed.GetComponent<Piece>() : null;
                if (station != null && !result.Contains(station)) { result.Add(station); }
            }
            return result;
        }

        internal static bool InArea(Vector3 p)
        {
            return blueprintData != null && InZone(p);
        }

        internal static int Countdown_()
        {
            // -1 means no countdown is running.
            return counting ? seconds : -1;
        }

        private static string Line()
        {
            // Outside construction, every branch returns an empty string, so Draw shows nothing.
            if (Phase == Phase.Constructing)
            {
                return "construindo " + doneNow + "/" + total;
            }
            if (searching || blueprintData == null) { return ""; }
            return counting ? "" : "";
        }

        private static void CatalogChests(List<Piece> adjacent)
        {
            // The enumerator from CatalogChestsInParts is passed to BuildWork.Finish instead of
            // being stepped here.
            System.Collections.IEnumerator routine = CatalogChestsInParts(adjacent);
            BuildWork.Finish(routine);
        }

        /// <summary>
        /// Separating axis test for two oriented boxes. The candidate axes are the three face axes
        /// of each box plus the cross products of their edge pairs, and the boxes collide only if
        /// no axis separates them. For two axis-aligned unit cubes with centres 1 apart on x, the
        /// shrunk extents are 0.46 each, ra + rb = 0.92 &lt; 1, and the result is false.
        /// </summary>
        private static bool Collide(Bounds la, Vector3 pa, Quaternion qa, Bounds lb, Vector3 pb, Quaternion qb)
        {
            Vector3 ca = pa + qa * la.center;
            Vector3 cb = pb + qb * lb.center;
            Vector3 diff = cb - ca;
            Vector3[] ax = new Vector3[] { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward };
            Vector3[] bx = new Vector3[] { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
            // Each extent is shrunk by 0.04, so boxes that merely touch, or overlap by less than
            // 0.08 along an axis, do not count as colliding.
            Vector3 ea = la.extents - Vector3.one * 0.04f;
            Vector3 eb = lb.extents - Vector3.one * 0.04f;
            List<Vector3> axes = new List<Vector3>(ax);
            axes.AddRange(bx);
            foreach (Vector3 a in ax)
            {
                foreach (Vector3 b in bx)
                {
                    Vector3 cross = Vector3.Cross(a, b);
                    // Near-parallel edges give an almost zero cross product, which cannot be
                    // normalized into a usable axis, so pairs with a squared length of 1e-4 or
                    // less are skipped.
                    if (cross.sqrMagnitude > 1e-4f) { axes.Add(cross.normalized); }
                }
            }
            foreach (Vector3 axis in axes)
            {
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++)
                {
                    ra += ea[i] * Mathf.Abs(Vector3.Dot(ax[i], axis));
                    rb += eb[i] * Mathf.Abs(Vector3.Dot(bx[i], axis));
                }
                // The projected distance between centres exceeds the summed projected radii, so
                // this axis separates the boxes and the test ends at once.
                if (Mathf.Abs(Vector3.Dot(diff, axis)) > ra + rb) { return false; }
            }
            return true;
        }

        private static bool InterferesWithBuild(Piece p)
        {
            return blueprintData != null && InterferesWith(p, blueprintData.Pieces);
        }

        internal static bool InterferesWith(Piece p, List<BlueprintPart> pieces)
        {
            // A null piece never interferes.
            if (p == null) { return false; }
            // The collider follows the local piece rotation: a ramp may be smaller than its AABB
            Bounds b = BlueprintData.LocalBox(p.gameObject);
            Bounds o = BlueprintData.Transform(b, p.transform.position, p.transform.rotation);
            // The world box is shrunk by 0.04 to match the tolerance in Collide. It serves as a
            // cheap first filter, and the exact oriented test runs only for parts whose world box
            // it meets.
            o.Expand(-0.04f);
            foreach (BlueprintPart part in pieces)
            {
                if (o.Intersects(part.World) &&
                    Collide(b, p.transform.position, p.transform.rotation, part.Box, part.Pos, part.Rot)) { return true; }
            }
            return false;
        }


        private static bool CanMoveChest(Piece p, Container c)
        {
            Player player = Player.m_localPlayer;
            ZNetView p_view = p != null ? p.GetComponent<ZNetView>() : null;
            // Every condition must hold: the chest is owned, not in use, has a valid network view,
            // does not sit under a Rigidbody, and access is allowed at its position.
            return p != null && c != null && player != null && Owner.Chest(p) &&
                   !c.IsInUse() && p_view != null && p_view.IsValid() &&
                   p.GetComponentInParent<Rigidbody>() == null &&
                   Owner.Access(p.transform.position, 0f, false, false);
        }

        private static byte[] Inventory(Container c)
        {
            ZPackage package = new ZPackage();
            c.GetInventory().Save(package);
            return package.GetArray();
        }

        /// <summary>
        /// A null piece counts as already removed. Removal requires owning the network view, goes
        /// through WearNTear.Remove when the piece has one and destroys the object otherwise, and
        /// succeeds if the ZDO is gone, the view is invalid or the piece is destroyed. Exceptions
        /// are logged and reported as failure.
        /// </summary>
        private static bool RemovePieceForResources(Piece piece)
        {
            if (piece == null) { return true; }
            ZNetView view = piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) { return false; }
            try
            {
                // The ZDO is captured before removal because the view may no longer be valid
                // afterwards.
                ZDO zdo = view.GetZDO();
                WearNTear wear = piece.GetComponent<WearNTear>();
                if (wear != null) { wear.Remove(true); } else { ZNetScene.instance.Destroy(piece.gameObject); }
                return ZNetScene.instance.FindInstance(zdo) == null || !view.IsValid() || piece == null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Resource recovery: " + e.Message); return false; }
        }

        private static Inventory CopyInventory(Inventory iv)
        {
            // A scratch inventory of the same size receives a save and load round trip of the
            // original, so checks can change the copy while the original stays untouched.
            Inventory work = new Inventory("Check", null, iv.GetWidth(), iv.GetHeight());
            ZPackage package = new ZPackage();
            iv.Save(package);
            work.Load(new ZPackage(package.GetArray()));
            return work;
        }

        private static byte[] SaveInventory(Inventory iv)
        {
            ZPackage p = new ZPackage();
            iv.Save(p);
            return p.GetArray();
        }

        private static void ApplyInventory(Inventory origin, Inventory destination)
        {
            // The destination's contents are replaced with the origin's through a save and load,
            // then PileTakeAll is notified of the change.
            destination.Load(new ZPackage(SaveInventory(origin)));
            PileTakeAll.Changed(destination);
        }

        private static bool AllEqual(byte[] a, byte[] b)
        {
            // Arrays of different lengths fail at once; otherwise they match only if every byte
            // does.
            if (a.Length != b.Length) { return false; }
            for (int i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        // Recovered chests are blueprint-owned structures with a structural recipe.
        private static Dictionary<string, int> RecoverableRecipe(Container c,
            Dictionary<string, GameObject> prefabs)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            Piece p = c != null ? c.GetComponentInParent<Piece>() : null;
            // An empty recipe comes back when the piece is missing, cannot be removed, is not a
            // blueprint part, sits under a Rigidbody, or has a prefab name that does not start
            // with "piece_chest".
            if (p == null || !p.m_canBeRemoved || !Owner.BlueprintPart(p) ||
                p.GetComponentInParent<Rigidbody>() != null) { return result; }
            string recipeName = Utils.GetPrefabName(p.gameObject);
            if (!recipeName.StartsWith("piece_chest")) { return result; }
            foreach (Piece.Requirement r in p.m_resources)
            {
                // Only recoverable requirements with an item and a positive amount count. Repeated
                // item names are summed, so 10 and 2 of one item give 12, and the item prefab is
                // recorded when a prefab map is supplied.
                if (r.m_recover && r.m_resItem != null && r.m_amount > 0)
                {
                    string name = r.m_resItem.m_itemData.m_shared.m_name;
                    int total;
                    result.TryGetValue(name, out total);
                    result[name] = total + r.m_amount;
                    if (prefabs != null) { prefabs[name] = r.m_resItem.gameObject; }
                }
            }
            return result;
        }

        private static bool MaterialsToConfirm()
        {
            // True only if every structural need is covered by TotalShown and every listed problem
            // concerns missing materials. Empty needs and no problems also give true.
            foreach (KeyValuePair<string, int> need in needsStructure)
            {
                if (TotalShown(need.Key) < need.Value) { return false; }
            }
            foreach (string problem in problems)
            {
                if (!problem.StartsWith("missing materials:")) { return false; }
            }
            return true;
        }

        private static bool IntactChests(Dictionary<Container, byte[]> state)
        {
            // Each snapshotted chest must still exist, not be in use, have a valid view this
            // client owns, and hold contents byte-identical to the snapshot. The first mismatch
            // gives false; an empty map gives true.
            foreach (KeyValuePair<Container, byte[]> original in state)
            {
                Container container = original.Key;
                ZNetView view = container != null ? BauDaObra.Rede(container) : null;
                if (container == null || container.IsInUse() ||
                    view == null || !view.IsValid() || !view.IsOwner() ||
                    !AllEqual(original.Value, SaveInventory(container.GetInventory()))) { return false; }
            }
            return true;
        }

        // Splits off what the stored stock cannot cover and lowers the need to the stock
        private static Dictionary<string, int> SplitDebt(List<Container> chests,
            Dictionary<string, int> need)
        {
            Dictionary<string, int> extra = new Dictionary<string, int>();
            // The keys are copied because need is modified inside the loop, and changing a
            // dictionary while enumerating its own Keys would throw. With 20 wood needed and 12
            // stored, extra gets 8 and the need drops to 12.
            foreach (string name in new List<string>(need.Keys))
            {
                int stock = TotalStored(name);
                int n = need[name];
                if (stock < n) { extra[name] = n - stock; need[name] = stock; }
            }
            return extra;
        }

        // Order the nearby chests by distance to the bench. The selected chest goes first.
        private static List<Container> ChestOrder(List<Container> chests)
        {
            // Falls back to the anchor when no bench is active. The list is sorted in place, and
            // the same list is returned.
            Vector3 workbench = BuildBench.Active != null ? BuildBench.Active.transform.position : anchor;
            chests.Sort(delegate(Container a, Container b)
            {
                // The selected chest always sorts first; all others go by distance to the bench.
                if (a == chest) { return b == chest ? 0 : -1; }
                if (b == chest) { return 1; }
                return Vector3.Distance(a.transform.position, workbench)
                    .CompareTo(Vector3.Distance(b.transform.position, workbench));
            });
            return chests;
        }

        // Accessible chests around the bench, except those that stay, nearest first.
        internal static List<Container> BenchChests(Piece workbench, HashSet<Piece> stay)
        {
            List<Container> result = new List<Container>();
            // Returns an empty list without a bench or a local player. The stay set must not be
            // null whenever a piece with a container is found.
            if (workbench == null || Player.m_localPlayer == null) { return result; }
            List<Piece> pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(workbench.transform.position, Plugin.RaioBau.Value, pieces);
            foreach (Piece c in pieces)
            {
                // Only the first Container found in each piece's children is taken.
                Container inventory = c != null ? c.GetComponentInChildren<Container>() : null;
                if (inventory != null && !stay.Contains(c) && Owner.Chest(c) &&
                    Owner.Access(c.transform.position, 0f, false, false))
                { result.Add(inventory); }
            }
            result.Sort(delegate(Container a, Container b)
            {
                return Vector3.Distance(a.transform.position, workbench.transform.position)
                    .CompareTo(Vector3.Distance(b.transform.position, workbench.transform.position));
            });
            return result;
        }

        private static string Key(ItemDrop.ItemData it)
        {
            return it.m_shared.m_name;
        }

        internal static bool HasPersonal(Container c, ICollection<string> materials)
        {
            // Anything that is not a listed material counts as personal
            foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems())
            {
                // Returns true at the first item whose name is not in the materials; an empty
                // chest gives false.
                if (!materials.Contains(item.m_shared.m_name)) { return true; }
            }
            return false;
        }

        internal static HashSet<string> BuildMaterials(IEnumerable<BlueprintPart> newOnes)
        {
            // The second argument is null, so no prefab map is filled; only the item names of the
            // computed materials are kept.
            return new HashSet<string>(Material(new List<BlueprintPart>(newOnes), null).Keys);
        }

        private static Vector3 MaterialsCenter()
        {
            // An available active bench is used directly. Otherwise the nearest temporary bench to
            // the anchor is used, searched within the blueprint radius plus the chest radius plus
            // 10, and the anchor itself when none is found.
            if (BuildBench.Available()) { return BuildBench.Active.transform.position; }
            // Without an active bench, the nearest temporary one within the build range
            Piece temporary = null;
            foreach (Piece p in NearbyPieces(BlueprintRadius() + Plugin.RaioBau.Value + 10f))
            {
                if (PostoDaObra.MesaTemporaria(p) &&
                    (temporary == null || (p.transform.position - anchor).sqrMagnitude <
                        (temporary.transform.position - anchor).sqrMagnitude)) { temporary = p; }
            }
            return temporary != null ? temporary.transform.position : anchor;
        }

        private static List<Piece> BuildPiles()
        {
            List<Piece> piles = MaterialPiles.Near(MaterialsCenter(), Plugin.RaioBau.Value);
            // Piles inside the build's area are left alone.
            piles.RemoveAll(p => InZone(p.transform.position));
            return piles;
        }

        private static int TotalInChests(string name)
        {
            int n = 0;
            // Counts the named item across every linked chest.
            foreach (Container c in LinkedChests()) { n += c.GetInventory().CountItems(name, -1, true); }
            return n;
        }

        private static List<Piece> WithAuthorizedPiles(List<Piece> remove,
            Dictionary<string, int> need)
        {
            // The reservation is rebuilt on every call. The gap per item is the need minus the
            // chest stock, floored at zero.
            reservedPiles.Clear();
            Dictionary<string, int> gap = new Dictionary<string, int>();
            foreach (KeyValuePair<string, int> entry in need)
            {
                gap[entry.Key] = Mathf.Max(0, entry.Value - TotalInChests(entry.Key));
            }
            foreach (Piece p in BuildPiles())
            {
                Piece.Requirement r = MaterialPiles.Recipe(p);
                string recipe = r.m_resItem.m_itemData.m_shared.m_name;
                int left;
                // Piles are reserved while a gap remains, each lowering it by its recipe amount.
                // With 50 stone needed, 20 in chests and piles of 25, the first pile leaves a gap
                // of 5, the second 0, and the third is skipped.
                if (gap.TryGetValue(recipe, out left) && left > 0)
                {
                    reservedPiles.Add(p);
                    gap[recipe] = Mathf.Max(0, left - r.m_amount);
                    ZNetView view = p.GetComponent<ZNetView>();
                    // Ownership is claimed now because RemovePieceForResources later refuses piles
                    // whose view this client does not own.
                    if (view != null && view.IsValid()) { view.ClaimOwnership(); }
                }
            }
            // The caller's list is not modified; reserved piles are appended to a copy without
            // duplicates.
            List<Piece> merged = new List<Piece>(remove);
            foreach (Piece p in reservedPiles) { if (!merged.Contains(p)) { merged.Add(p); } }
            return merged;
        }

        private static void StoreLeftover(List<Container> chests, GameObject prefab, int n)
        {
            // A cloned item of the prefab is built with a stack of n and offered to the chests, or
            // to the player's inventory when there are no chests.
            ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            template.m_dropPrefab = prefab;
            template.m_stack = n;
            List<Inventory> destinations = new List<Inventory>();
            foreach (Container c in chests) { destinations.Add(c.GetInventory()); }
            if (chests.Count == 0 && Player.m_localPlayer != null)
            {
                destinations.Add(Player.m_localPlayer.GetInventory());
            }
            ItemDrop.ItemData left = StoreInChests.Transfer(destinations, template);
            foreach (Inventory iv in destinations) { PileTakeAll.Changed(iv); }
            // Whatever did not fit is handed to GiveBack near the first chest, or near the
            // materials centre when there are no chests.
            if (left != null)
            {
                GiveBack(null, chests.Count > 0 ? chests[0].transform.position : MaterialsCenter(),
                    prefab, left.m_stack);
            }
        }

        private static int RemoveFromPiles(List<Container> chests, string name, int n, Action<int> tookOut = null)
        {
            // Only reserved piles of the named item are used, in reservation order, until n is
            // covered. Null entries are skipped, and a pile that became protected or could not be
            // removed aborts with an exception. Returns what is still missing.
            foreach (Piece p in reservedPiles)
            {
                if (n <= 0) { break; }
                if (p == null) { continue; }
                Piece.Requirement recipe = MaterialPiles.Recipe(p);
                if (recipe == null || recipe.m_resItem.m_itemData.m_shared.m_name != name) { continue; }
                if (!Owner.Access(p.transform.position, 0f, false, false)) { throw new Exception("The stack became protected."); }
                if (!RemovePieceForResources(p)) { throw new Exception("Could not remove the authorized stack."); }
                // tookOut first gets the whole pile amount, then minus the stored leftover, so the
                // net reported is what was kept. If Utilize reports 5 used and 20 leftover from a
                // pile of 25, it gets +25 then -20.
                if (tookOut != null) { tookOut(recipe.m_amount); }
                int leftover;
                int used = PilesRule.Utilize(n, recipe.m_amount, out leftover);
                n -= used;
                if (leftover > 0) { StoreLeftover(chests, recipe.m_resItem.gameObject, leftover); if (tookOut != null) { tookOut(-leftover); } }
            }
            return n;
        }

        /// <summary>
        /// Its keys are exposed through storageReady.
        /// </summary>
        private static readonly Dictionary<BlueprintPart, Piece> keptChests = new Dictionary<BlueprintPart, Piece>();
        private static readonly HashSet<Piece> keptContainers = new HashSet<Piece>();
        // Blueprint chests already standing ready in place (kept by CatalogChests): their storage
        // is never placed again.
        private static ICollection<BlueprintPart> storageReady { get { return keptChests.Keys; } }
        /// <summary>
        /// Serializable record of a moved chest: its id, prefab, inventory text, and its positions
        /// and rotations before and after.
        /// </summary>
        [Serializable] private sealed class DisplacedChest
        {
            public string uid;
            public string prefab;
            public string inventory;
            public Vector3 previous;
            public Vector3 destination;
            public Quaternion previousRotation;
            public Quaternion targetRotation;
        }

        /// <summary>
        /// A chest's piece and container together with a pose and an inventory byte snapshot.
        /// </summary>
        private sealed class ChestChange
        {
            internal Piece P;
            internal Container C;
            internal Vector3 Pos;
            internal Quaternion Rot;
            internal byte[] Content;
        }
        /// <summary>
        /// Clear empties this with the rest of the session.
        /// </summary>
        private static readonly Dictionary<string, int> shownChestsCredit = new Dictionary<string, int>();

        private static readonly HashSet<Container> emptiedByBuild = new HashSet<Container>();

        /// <summary>
        /// Filled by WithAuthorizedPiles and consumed by RemoveFromPiles.
        /// </summary>
        private static readonly List<Piece> reservedPiles = new List<Piece>();

        private static int PartLine(BlueprintPart f)
        {
            return f.Line;
        }

        private static int CompareMagnitude(Vector2 a, Vector2 b)
        {
            // Comparing squared lengths gives the same order as comparing lengths, without square
            // roots.
            return a.sqrMagnitude.CompareTo(b.sqrMagnitude);
        }

        private static bool HasContainer(Piece p)
        {
            return p != null && p.GetComponentInChildren<Container>() != null;
        }

        private static bool HasItems(Container c)
        {
            return c.GetInventory().NrOfItems() > 0;
        }

        private static int CompareByName(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Items are ordered by the result of Name for each shared name, compared ordinally so
            // the order does not depend on culture.
            return string.Compare(Name(a.m_shared.m_name), Name(b.m_shared.m_name),
                StringComparison.Ordinal);
        }
    }
}
