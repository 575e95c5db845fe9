using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// The "Plan upgrade" tool: the player marks the build around a bench, picks the blueprint it
    /// should become and gets the material estimate. Nothing is dismantled or built here; the plan
    /// stays linked to the bench, whose actions prepare the ground and run the upgrade
    /// (BuildUpgrade).
    /// </summary>
    internal static class PlanUpgrade
    {
        static readonly ShapeSelection Selection = new ShapeSelection();
        static bool selecting, listing, waiting, hasPlan;
        static Vector3 center;
        static float radius = 8f, targetRadius = 8f;
        // the plan: the bench it belongs to, the blueprint it becomes and the area it replaces
        static Piece bench;
        static string file;
        static SelectionShape shape;
        // the last estimate and what the analysis found
        static string previous;
        static List<string> addedExtras = new List<string>();
        static List<KeyValuePair<string, int>> missingStructure = new List<KeyValuePair<string, int>>();
        static List<KeyValuePair<string, int>> missingFurniture = new List<KeyValuePair<string, int>>();
        static List<KeyValuePair<string, List<KeyValuePair<string, int>>>> missingStations =
            new List<KeyValuePair<string, List<KeyValuePair<string, int>>>>();
        static int areMissing;
        static GUIStyle style;

        /// <summary>The area is being aimed: the wheel sets its size.</summary>
        internal static bool Selecting => selecting;

        /// <summary>The list of blueprints to estimate is open.</summary>
        internal static bool Listing => listing && Selector.IsOpen;

        internal static bool HasPlan => hasPlan;

        /// <summary>The blueprint the plan upgrades to, or null without a plan.</summary>
        internal static string PlanFile => hasPlan ? file : null;

        /// <summary>With the tool already in hand, a click opens it again once nothing of it is open.</summary>
        internal static bool CanReopen()
        {
            return !selecting && !Listing && !waiting && !BuildUpgrade.Busy;
        }

        /// <summary>Starts aiming the area of the build to upgrade.</summary>
        internal static void Open()
        {
            if (BuildUpgrade.Busy || waiting) { Plugin.Avisar(Text.T("Waiting for the current operation.")); return; }
            if (!PrepareView()) return;
            center = Player.m_localPlayer.transform.position;
            radius = targetRadius = 8f;
            selecting = true;
            Plugin.Dizer("PLAN UPGRADE: aim at the build, scroll to change the radius, click to choose the blueprint");
        }

        /// <summary>
        /// Readies a plan made from outside the tool (eyedropper, top view): closes what is open
        /// and takes a bench of the player's.
        /// </summary>
        internal static bool PrepareView()
        {
            CloseSelection();
            if (BuildUpgrade.Busy || waiting || !BuildBench.PrepareSelection()) return false;
            bench = BuildBench.Active;
            return bench != null;
        }

        internal static void CloseSelection()
        {
            selecting = false;
            Ring.Hide();
            if (listing)
            {
                listing = false;
                if (Selector.IsOpen) Selector.Close();
            }
        }

        internal static void DiscardPlan()
        {
            hasPlan = waiting = false;
            file = null;
            shape = null;
            previous = null;
            addedExtras.Clear();
            missingStructure.Clear();
            missingFurniture.Clear();
            missingStations.Clear();
            areMissing = 0;
        }

        /// <summary>The player left or died: nothing of the tool stays open or planned.</summary>
        internal static void ClearSession()
        {
            CloseSelection();
            DiscardPlan();
            bench = null;
        }

        /// <summary>The bench of the plan is gone, or its build was finished: the plan ends.</summary>
        internal static void EndFromBench(Piece p)
        {
            if (p == null || p != bench) return;
            CloseSelection();
            DiscardPlan();
        }

        /// <summary>Plans the build the eyedropper picked: its pieces are in the shape.</summary>
        internal static void CaptureBuild(SelectionShape f)
        {
            bench = BuildBench.Active;
            OpenList(f);
        }

        /// <summary>
        /// Copies the build inside the rectangle to a new blueprint, so the top view can show it and
        /// let the player choose where it goes; done gets the file and the pieces copied.
        /// </summary>
        internal static void CaptureRectangleForMap(Vector3 c, float halfWidth, float halfDepth, Action<string, List<Piece>> done)
        {
            var area = SelectionShape.NewItem(SelectionShape.Rectangle, c.x, c.z, halfWidth, halfDepth, 0f);
            var pieces = AreaPieces(area);
            if (pieces.Count == 0) { Plugin.Avisar(Text.T("None of your pieces are inside the area.")); return; }
            string copy;
            try
            {
                copy = CopyBlueprint.Save("Upgrade " + DateTime.Now.ToString("yyyy-MM-dd HH.mm"), pieces, c, 0f,
                    (x, z) => area.Contains(x, z), new Bounds(c, new Vector3(halfWidth * 2f + 4f, 1f, halfDepth * 2f + 4f)), false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Plan upgrade: " + e.Message);
                Plugin.Avisar(e.GetBaseException().Message);
                return;
            }
            Build.UpdateList();
            done(copy, pieces);
        }

        /// <summary>
        /// Links the plan to a blueprint placed on the map: the shape holds the fixed spot and the
        /// pieces are the build it replaces.
        /// </summary>
        internal static void LinkInPlace(SelectionShape f, string blueprint, List<Piece> pieces)
        {
            if (pieces != null)
            {
                f.build = new List<string>();
                foreach (var p in pieces)
                {
                    var nv = p != null ? p.GetComponent<ZNetView>() : null;
                    if (nv != null && nv.IsValid()) f.build.Add(nv.GetZDO().m_uid.ToString());
                }
            }
            if (bench == null) bench = BuildBench.Active;
            shape = f;
            Calculate(blueprint);
        }

        /// <summary>Moves the planned blueprint to another spot chosen on the map and estimates again.</summary>
        internal static void RepositionOnMap(float x, float z, float rotation)
        {
            if (!hasPlan || shape == null) return;
            shape.fixedPos = true;
            shape.anchorX = x;
            shape.anchorZ = z;
            shape.anchorRotation = rotation;
            BuildUpgrade.ForgetBudget();
            Calculate(file);
        }

        /// <summary>Hover text of the plan's bench; null for any other bench.</summary>
        internal static string UpgradeText(Piece p)
        {
            if (!hasPlan || p == null || p != bench) return null;
            string state = waiting ? "calculating" : areMissing > 0 ? "materials missing" : "materials ready";
            return "Upgrade: " + Path.GetFileNameWithoutExtension(file) + " — " + state
                + "\n[<color=yellow><b>$KEY_Use</b></color>] Open build actions";
        }

        /// <summary>The bench's "Upgrade build": runs the plan, which asks for confirmation first.</summary>
        internal static void InteractUpgrade(Piece p)
        {
            if (!hasPlan || p == null || p != bench) { Plugin.Avisar(Text.T("Plan the upgrade first.")); return; }
            if (BuildUpgrade.Busy) { Plugin.Avisar(Text.T("Waiting for the current operation.")); return; }
            BuildUpgrade.Start(bench, file, shape);
        }

        /// <summary>The plan's blueprint when it is budgeted at this anchor, measured horizontally.</summary>
        internal static string PlanFileAt(Vector3 anchor)
        {
            if (!hasPlan || !BuildUpgrade.BudgetedPlace(file, out _, out var a, out _)) return null;
            return new Vector2(a.x - anchor.x, a.z - anchor.z).magnitude < 0.05f ? file : null;
        }

        /// <summary>The pieces of the build the plan replaces, or null without a plan.</summary>
        internal static HashSet<Piece> PlanAreaPieces()
        {
            if (!hasPlan || shape == null) return null;
            return new HashSet<Piece>(AreaPieces(shape));
        }

        /// <summary>The analysis names the blueprint the build was recognised as and what it keeps as additions.</summary>
        internal static void RegisterAnalysis(string original, List<string> extras)
        {
            previous = original;
            addedExtras = extras ?? new List<string>();
        }

        /// <summary>
        /// The estimate: what the cost still lacks is split into stations, structure and furniture,
        /// the covered amounts paying stations first, then structure, then furniture.
        /// </summary>
        internal static void FullBudget(Dictionary<string, int> cost, Dictionary<string, int> credit,
            Dictionary<string, int> lacking, Dictionary<string, int> structure,
            Dictionary<string, Dictionary<string, int>> stations)
        {
            var covered = new Dictionary<string, int>();
            foreach (var kv in cost)
            {
                lacking.TryGetValue(kv.Key, out int missing);
                covered[kv.Key] = Math.Max(0, kv.Value - missing);
            }
            // Furniture is the rest of the cost: the pieces that are not structure, and the chests.
            var furniture = new Dictionary<string, int>(cost);
            foreach (var part in new[] { structure }.Concat(stations.Values))
                foreach (var kv in part)
                    if (furniture.ContainsKey(kv.Key)) furniture[kv.Key] = Math.Max(0, furniture[kv.Key] - kv.Value);
            foreach (var key in furniture.Where(kv => kv.Value == 0).Select(kv => kv.Key).ToList()) furniture.Remove(key);
            UpgradeListRule.Split(covered, structure, furniture, stations.ToList(),
                out missingStructure, out missingFurniture, out missingStations);
            areMissing = lacking.Values.Count(v => v > 0);
            if (waiting && file != null && bench != null)
            {
                waiting = false;
                hasPlan = true;
                Plugin.Avisar(Text.T(areMissing == 0 ? "Upgrade planned: the materials are at hand." : "Upgrade planned: materials are missing."));
            }
        }

        /// <summary>The estimate could not be made; the reason is in the log.</summary>
        internal static void BudgetFailed()
        {
            if (!waiting) return;
            waiting = false;
            if (!hasPlan) file = null;
            Plugin.Avisar(Text.T("Could not estimate the upgrade; see the log."));
        }

        internal static void Update()
        {
            // An estimate that ended without a budget (nothing to change, or refused at the start).
            if (waiting && !BuildUpgrade.Busy) { waiting = false; if (!hasPlan) file = null; }
            if (listing && !Selector.IsOpen) listing = false;
            if (!selecting) return;
            if (Player.m_localPlayer == null || bench == null) { CloseSelection(); return; }
            if (!Plugin.ComMartelo()) { Ring.Hide(); return; }
            if (Plugin.UiLivre() && (Input.GetKeyDown(Plugin.TeclaVoltar.Value) || Input.GetKeyDown(KeyCode.Escape)))
            {
                CloseSelection();
                Tools.CancelSelection();
                return;
            }
            // Eases toward the target like the dismantle ring.
            radius = Mathf.MoveTowards(radius, targetRadius, Time.deltaTime * Mathf.Max(20f, Mathf.Abs(targetRadius - radius) * 12f));
            Selection.Show(center, radius);
            if (!Plugin.UiLivre()) return;

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            float wheel = Plugin.Roda();
            float step = shift ? 2f : 0.5f;
            float size = Selection.Keys(wheel > 0f ? step : (wheel < 0f ? -step : 0f));
            if (size > 0f || Input.GetKeyDown(Plugin.TeclaSubir.Value)) targetRadius += step;
            if (size < 0f || Input.GetKeyDown(Plugin.TeclaDescer.Value)) targetRadius = Mathf.Max(1f, targetRadius - step);

            if (GameCamera.instance != null)
            {
                var t = GameCamera.instance.transform;
                if (Physics.Raycast(t.position, t.forward, out var hit, 120f, LayerMask.GetMask("terrain", "piece", "Default", "static_solid"))) center = hit.point;
            }

            if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(Plugin.TeclaConfirmar.Value))
            {
                radius = targetRadius;
                OpenList(Selection.Shape(center, radius));
            }
        }

        internal static void OnGUI()
        {
            if (!hasPlan && !waiting) return;
            if (Tools.Selected() != Tools.PlanName || Selector.IsOpen || VanillaConfirmation.Modal || selecting) return;
            var lines = new List<string>();
            lines.Add("Upgrade to " + Path.GetFileNameWithoutExtension(file ?? ""));
            if (previous != null) lines.Add("Current build: " + previous + (addedExtras.Count > 0 ? "; " + addedExtras.Count + " additions" : ""));
            if (waiting) lines.Add("Calculating...");
            else
            {
                Section(lines, "Structure", missingStructure);
                Section(lines, "Furniture", missingFurniture);
                foreach (var st in missingStations) Section(lines, Build.Name(st.Key), st.Value);
                lines.Add(areMissing == 0 ? "All materials at hand." : "Missing materials are in red.");
                lines.Add("Prepare the ground and upgrade at the bench.");
            }
            // Built once, during OnGUI, where GUI.skin can be read; rich text shows the shortages in red.
            if (style == null) style = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true };
            float w = 360f, h = 12f + lines.Count * 22f;
            var r = new Rect(Screen.width - w - 20f, 120f, w, h);
            GUI.Box(r, GUIContent.none);
            for (int i = 0; i < lines.Count; i++)
                GUI.Label(new Rect(r.x + 10f, r.y + 6f + i * 22f, w - 20f, 22f), lines[i], style);
        }

        // One line per material the section uses; a shortage shows in red.
        static void Section(List<string> lines, string title, List<KeyValuePair<string, int>> items)
        {
            if (items.Count == 0) return;
            lines.Add(title + ":");
            foreach (var kv in items)
                lines.Add("  " + Item(kv.Key) + (kv.Value > 0 ? " <color=red>-" + kv.Value + "</color>" : " ok"));
        }

        static string Item(string token)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(token) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? Build.Name(drop.m_itemData.m_shared.m_name) : token;
        }

        static List<Piece> AreaPieces(SelectionShape area)
        {
            Owner.Use(bench);
            Owner.UseArea(area);
            try { return BuildUpgrade.AreaPieces(area); }
            finally
            {
                Owner.Use(null);
                Owner.UseArea(null);
            }
        }

        // The area is chosen: the blueprints are listed to pick the one to estimate.
        static void OpenList(SelectionShape area)
        {
            selecting = false;
            Ring.Hide();
            if (bench == null || BuildUpgrade.CountAsInBuild(bench, area) == 0)
            {
                Plugin.Avisar(Text.T("None of your pieces are inside the area."));
                return;
            }
            shape = area;
            var files = BlueprintData.Enumerate();
            if (files.Count == 0) { Plugin.Avisar(Text.T("No blueprints found.")); return; }
            Selector.Open(files, i => Calculate(files[i]));
            // Open resets the labels, so the estimate's labels come after it.
            BuildingSelectionUI.ToBudget();
            listing = true;
        }

        // Estimates the upgrade to the blueprint; the answer comes through FullBudget or BudgetFailed.
        static void Calculate(string blueprint)
        {
            listing = false;
            if (bench == null || shape == null || blueprint == null) return;
            hasPlan = false;
            file = blueprint;
            waiting = true;
            previous = null;
            addedExtras.Clear();
            // The last plan is reused when nothing changed since it was made.
            if (!BuildUpgrade.RecalculateBudget(bench, file, shape))
                BuildUpgrade.Start(bench, file, shape, true, true);
            // Refused at the start: another operation runs, or an interrupted update is pending.
            if (waiting && !BuildUpgrade.Busy)
            {
                waiting = false;
                file = null;
                Plugin.Avisar(Text.T("Could not estimate the upgrade now."));
                return;
            }
            if (waiting) Plugin.Avisar(Text.T("Calculating the upgrade..."));
        }
    }
}
