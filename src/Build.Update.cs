/*
 * Drives blueprint placement each frame and decides when a pinned blueprint may be built. Update
 * reads the local player, tool and keys, moves the ghost while Aiming, and re-runs Analyze on a
 * timer scaled by its measured cost; in Pinned it starts ReviewPreview roughly once a second.
 * Blueprints of at most 64 pieces are checked synchronously with Analyze and Verify, while larger
 * ones need a CurrentPreview produced by the ReviewPreview coroutine, with actionVersion catching
 * changes made while a coroutine waits. Repair mode turns on when a saved location matches the
 * current anchor and rotation and enough sampled pieces already stand there. The remaining members
 * turn the problems, needs and stations gathered by analysis into panel text, material lists and
 * the bench confirmation that leads to Countdown and Construct.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using UnityEngine;

namespace Architect
{
    internal static partial class Build
    {
        /// <summary>
        /// Returns this player's placed pieces (every owner's when Owner.Admin) whose solid
        /// colliders sit near the ground and come within 1.5 m horizontally of a planned ground
        /// cell. For example, a box spanning x 10.2 to 11.8 that overlaps cell (13, z) in z gives
        /// dx = 1.2 and dz = 0, so 1.44 &lt; 2.25 and the piece is an obstruction.
        /// </summary>
        internal static List<Piece> ObstructingPieces()
        {
            var result = new List<Piece>();
            // Min and Max below would throw on an empty key set, so an empty core gives an empty
            // list.
            if (planGround == null || planGround.Core == null || planGround.Core.Count == 0) return result;
            // Core keys are grid cells whose y component holds world z.
            int x0 = planGround.Core.Keys.Min(k => k.x), x1 = planGround.Core.Keys.Max(k => k.x);
            int z0 = planGround.Core.Keys.Min(k => k.y), z1 = planGround.Core.Keys.Max(k => k.y);
            var opened = new HashSet<Vector2Int>(planGround.Core.Keys);
            // Without a Game instance the id is 0, so non-admins match only pieces whose creator
            // is 0.
            long playerId = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0;
            foreach (Piece p in UnityEngine.Object.FindObjectsOfType<Piece>())
            {
                // Skips pieces for which BuildBench.Eh returns true, item drops and pieces the
                // player did not place.
                if (p == null || BuildBench.Eh(p) || p.GetComponent<ItemDrop>() != null || !p.IsPlacedByPlayer()) continue;
                if (PiecesOnTerrain.Ignore != null && PiecesOnTerrain.Ignore.Contains(p)) continue;
                ZNetView v = p.GetComponent<ZNetView>();
                if (v == null || !v.IsValid() || !(Owner.Admin || p.GetCreator() == playerId)) continue;
                bool hit = false;
                foreach (Collider col in p.GetComponentsInChildren<Collider>())
                {
                    if (hit) break;
                    // Colliders belonging to a nested child piece are left for that piece's own
                    // pass.
                    if (!col.enabled || col.isTrigger || col.GetComponentInParent<Piece>() != p) continue;
                    Bounds b = col.bounds;
                    // Cheap rejection against the core's bounding rectangle widened by the same
                    // 1.5 m margin used below.
                    if (b.max.x + 1.5f < x0 || b.min.x - 1.5f > x1 || b.max.z + 1.5f < z0 || b.min.z - 1.5f > z1) continue;
                    // A piece whose bottom is more than 1 m above the ground at its centre, or
                    // where no ground height is found, is not treated as blocking the ground.
                    if (!ZoneSystem.instance.GetGroundHeight(b.center, out float gy) || b.min.y > gy + 1f) continue;
                    for (int gx = Mathf.CeilToInt(b.min.x - 1.5f); gx <= Mathf.FloorToInt(b.max.x + 1.5f) && !hit; gx++)
                    for (int gz = Mathf.CeilToInt(b.min.z - 1.5f); gz <= Mathf.FloorToInt(b.max.z + 1.5f) && !hit; gz++)
                        if (opened.Contains(new Vector2Int(gx, gz)))
                        {
                            // Per-axis distance from the integer cell point to the box, zero when
                            // the point lies within the box on that axis; 2.25 is the 1.5 m radius
                            // squared.
                            float dx = Mathf.Max(0f, Mathf.Max(b.min.x - gx, gx - b.max.x)), dz = Mathf.Max(0f, Mathf.Max(b.min.z - gz, gz - b.max.z));
                            if (dx * dx + dz * dz < 2.25f) hit = true;
                        }
                }
                if (hit) result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Repair mode needs a repair record for this file and a saved place within 5 cm and 0.1°
        /// of the current anchor and rotation; otherwise it is cleared. The key caches the result
        /// so CountPresent runs once per place, and setting repairKey to null forces a recount.
        /// </summary>
        internal static void UpdateRepair()
        {
            if (blueprintData == null || InTransit || !Transit.HasRepair(blueprintData.File) ||
                !FixedLocation.PlaceOf(blueprintData.File, out Vector3 at, out float spin) ||
                (new Vector2(at.x - anchor.x, at.z - anchor.z).magnitude > 0.05f || Mathf.Abs(Mathf.DeltaAngle(spin, rotation)) > 0.1f))
            {
                RepairMode = false;
                repairKey = null;
                return;
            }
            string key = blueprintData.File + "|" + at.x + "|" + at.z + "|" + spin;
            if (key == repairKey) return;
            repairKey = key;
            RepairMode = CountPresent();
            if (RepairMode) Plugin.Log.LogInfo(blueprintData.Name + ": modo reparo");
        }

        /// <summary>
        /// Samples about 150 blueprint parts and reports whether at least 30 % already stand in
        /// place. With 1000 parts the step is 6, giving 167 samples; 51 present passes (510 ≥ 501)
        /// but 50 does not.
        /// </summary>
        private static bool CountPresent()
        {
            int total = 0, present = 0;
            int step = Math.Max(1, blueprintData.Pieces.Count / 150);
            List<Piece> near = new List<Piece>();
            for (int i = 0; i < blueprintData.Pieces.Count; i += step)
            {
                BlueprintPart pc = blueprintData.Pieces[i];
                // World position of the part: its local offset rotated by the current yaw and
                // added to the anchor.
                Vector3 wpos = anchor + Q * pc.Local;
                total++;
                near.Clear();
                // The 0.3 m search is narrowed to same prefab within 5 cm before counting the part
                // as present.
                Piece.GetAllPiecesInRadius(wpos, 0.3f, near);
                foreach (Piece ex in near)
                    if (ex != null && Utils.GetPrefabName(ex.gameObject) == pc.Name && Vector3.Distance(ex.transform.position, wpos) < 0.05f)
                    { present++; break; }
            }
            return total > 0 && present * 10 >= total * 3;
        }

        internal static bool LockedPlace { get { return lockedPlace; } }

        /// <summary>
        /// Moves the build onto its saved location and pins it, provided a bench is available and
        /// the saved place is within 50 m horizontally of the active bench.
        /// </summary>
        internal static void PinToSavedPlace()
        {
            if (blueprintData == null || InTransit || Phase == Phase.Pinned || !BuildBench.Available()) return;
            if (!FixedLocation.PlaceOf(blueprintData.File, out Vector3 at, out float spin)) return;
            Vector3 bp = BuildBench.Active.transform.position;
            if (new Vector2(at.x - bp.x, at.z - bp.z).magnitude > 50f) return;
            anchor = at;
            rotation = spin;
            lockedPlace = true;
            Phase = Phase.Aiming;
            // Clearing the key makes UpdateRepair recount present pieces for the new anchor.
            repairKey = null;
            UpdateRepair();
            if (ghost != null) { ghost.transform.position = anchor; ghost.transform.rotation = Q; }
            Terrain.NewPlace();
            Pin();
            // Pin can leave the phase unchanged; lock and repair state are then rolled back so
            // Aiming continues as before.
            if (Phase != Phase.Pinned)
            {
                lockedPlace = false;
                RepairMode = false;
                repairKey = null;
                return;
            }
            Plugin.Log.LogInfo("Build pinned at the saved location of " + blueprintData.Name + " at " + anchor + " rotation " + rotation);
            Plugin.Avisar(blueprintData.Name + Text.T(RepairMode ? ": repairing." : ": at the saved location."));
        }

        /// <summary>
        /// True while aiming or pinned with the assemble tool in hand, or while Dismantle is active
        /// and Plugin.ComMartelo() holds.
        /// </summary>
        internal static bool Aiming => ((Phase == Phase.Aiming || Phase == Phase.Pinned) && Tools.AssembleInHand()) || (Dismantle.IsActive && Plugin.ComMartelo());

        /// <summary>
        /// Matches by reference or by same prefab name within 5 cm of any blueprint part's piece;
        /// this is a linear scan over all parts.
        /// </summary>
        internal static bool IsBlueprintPiece(Piece p)
        {
            if (p == null || blueprintData == null) return false;
            return blueprintData.Pieces.Any(pc => pc.Piece == p ||
                (pc.Piece != null && Utils.GetPrefabName(pc.Piece.gameObject) == Utils.GetPrefabName(p.gameObject) &&
                 Vector3.Distance(pc.Piece.transform.position, p.transform.position) < 0.05f));
        }

        /// <summary>
        /// Maps a position to a 0.2 m grid cell, e.g. x = 1.03 gives floor(5.15) = 5; lookups scan
        /// the 27 surrounding cells so near-boundary matches are found.
        /// </summary>
        private static Vector3Int IndexKey(Vector3 p)
        {
            return new Vector3Int(Mathf.FloorToInt(p.x * 5f), Mathf.FloorToInt(p.y * 5f), Mathf.FloorToInt(p.z * 5f));
        }

        internal static bool RepairMode { get { return Transit.RepairMode; } set { Transit.RepairMode = value; } }

        /// <summary>
        /// Water level of the world, or 30 when no ZoneSystem exists.
        /// </summary>
        internal static float Mar { get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; } }
        private static Quaternion Q { get { return Quaternion.Euler(0, rotation, 0); } }

        /// <summary>
        /// Per-frame entry point. Order matters: player and phase checks first, background preview
        /// scheduling, ghost lifetime, then input, which is read only with Plugin.ComMartelo()
        /// true, the UI free and the tool in hand when pinned.
        /// </summary>
        internal static void Update()
        {
            if (Player.m_localPlayer == null)
            {
                // Losing the local player drops any build in progress.
                if (Phase != Phase.Idle) Clear();
                return;
            }
            if (preparing) return;
            if (Phase == Phase.Idle || Phase == Phase.Opening) return;
            if (Player.m_localPlayer == null) { Clear(); return; }

            // Background preview for a pinned build, at most once a second and never during the
            // countdown.
            if (Phase == Phase.Pinned && Time.time >= nextAnalysis && !previewInProgress && !counting)
            {
                nextAnalysis = Time.time + 1f;
                Plugin.Instancia.StartCoroutine(ReviewPreview());
            }

            // The ghost exists only while Aiming and is recreated at the anchor if it went
            // missing.
            if (Phase != Phase.Aiming) DestroyGhost();
            else if (ghost == null && blueprintData != null)
            {
                CreateGhost();
                if (ghost != null) { ghost.transform.position = anchor; ghost.transform.rotation = Q; }
            }

            if (!Plugin.ComMartelo())
            {
                if (ghost != null) ghost.SetActive(false);
                return;
            }

            // Pinned without the assemble tool: ghost hidden and all input ignored.
            bool behind = Phase == Phase.Pinned && !Tools.AssembleInHand();
            if (ghost != null) ghost.SetActive(!behind);
            if (behind) return;
            if (!Plugin.UiLivre()) return;
            bool alt = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // During construction only the back key counts; it sets stopConstruction.
            if (Phase == Phase.Constructing)
            {
                if (Input.GetKeyDown(Plugin.TeclaVoltar.Value))
                {
                    stopConstruction = true;
                    Plugin.Dizer("stopping the build; the material of the missing pieces goes back to the chest");
                }
                return;
            }

            bool click = Input.GetMouseButtonDown(0);
            float wheel = Plugin.Roda();

            if (Phase == Phase.Aiming)
            {
                // Input is ignored while LookUp is searching.
                if (searching) return;
                if (Input.GetKeyDown(Plugin.TeclaVoltar.Value)) { OpenList(); return; }
                if (blueprintData != null && Input.GetKeyDown(Plugin.TeclaAuto.Value)) { Plugin.Instancia.StartCoroutine(LookUp()); return; }
                if (Input.GetKeyDown(Plugin.TeclaProxima.Value)) Swap(1);
                if (Input.GetKeyDown(Plugin.TeclaAnterior.Value)) Swap(-1);

                // The wheel turns 22.5° per notch, or with Shift raises and lowers the height 0.25
                // m per notch.
                if (wheel != 0 && !alt) rotation = Mathf.Repeat(rotation + wheel * 22.5f, 360f);
                if (wheel != 0) { if (alt) adjustY += wheel * 0.25f; }

                // Mathf.Repeat keeps rotation in [0, 360), so 0 − 22.5 becomes 337.5; Shift turns
                // by 90°.
                if (Input.GetKeyDown(Plugin.TeclaGirarEsq.Value)) rotation = Mathf.Repeat(rotation - (alt ? 90 : 22.5f), 360f);
                if (Input.GetKeyDown(Plugin.TeclaGirarDir.Value)) rotation = Mathf.Repeat(rotation + (alt ? 90 : 22.5f), 360f);

                if (Input.GetKeyDown(Plugin.TeclaSubir.Value)) adjustY += alt ? 1f : 0.25f;
                if (Input.GetKeyDown(Plugin.TeclaDescer.Value)) adjustY -= alt ? 1f : 0.25f;
                // Toggling automatic mode also discards any manual height offset.
                if (Input.GetKeyDown(Plugin.TeclaSoSubir.Value)) { automaticMode = !automaticMode; adjustY = 0; }

                if (blueprintData == null) return;
                TakeAim();

                if (Time.time >= nextAnalysis)
                {
                    // Analyze's cost is measured so the next run is spaced to its cost.
                    Stopwatch cost = Stopwatch.StartNew();
                    Analyze();
                    analysisCost = (float)cost.Elapsed.TotalSeconds;
                    nextAnalysis = Time.time + Interval(0.25f, 4f);
                }
                // Mouse click or the confirm key pins at the current aim.
                if (click || Input.GetKeyDown(Plugin.TeclaConfirmar.Value)) Pin();
            }
            else
            {
                // Reached when pinned with the tool in hand; a review starts here only if the
                // earlier check was skipped because one was running or counting.
                if (Time.time >= nextAnalysis)
                {
                    nextAnalysis = Time.time + 1f;
                    if (!previewInProgress) Plugin.Instancia.StartCoroutine(ReviewPreview());
                }
            }
        }

        /// <summary>
        /// Next analysis delay: four times the last cost, at least 0.25 s; 0.1 s of work gives 0.4
        /// s.
        /// </summary>
        private static float Interval(float minimum, float times) { return Mathf.Max(minimum, analysisCost * times); }
        /// <summary>
        /// Refreshes panel data only when the last Analyze took under 50 ms.
        /// </summary>
        internal static void UpdatePanelLight() { if (analysisCost < 0.05f) UpdatePanel(); }

        /// <summary>
        /// CheckInParts throws if the build changes while waiting, which ends this flow before the
        /// countdown.
        /// </summary>
        private static IEnumerator ConfirmConstructionFlow()
        {
            yield return CheckInParts();
            if (ReadyToBuild()) yield return Countdown();
        }

        /// <summary>
        /// A preview counts only if it was made for this blueprint, anchor, rotation and ramp
        /// setting.
        /// </summary>
        private static bool CurrentPreview
        {
            get
            {
                return previewValid && previewBlueprint == blueprintData && previousAnchor == anchor &&
                    previewRotation == rotation && previewRamp == Transit.RampSides;
            }
        }

        private static void SolicitPreview()
        {
            if (!previewInProgress) Plugin.Instancia.StartCoroutine(ReviewPreview());
        }

        /// <summary>
        /// Small blueprints are checked in place. Large ones wait for any running preview, abort if
        /// the action version or blueprint changed, then force a fresh review and abort if it no
        /// longer matches.
        /// </summary>
        private static IEnumerator CheckInParts()
        {
            if (blueprintData != null && blueprintData.Pieces.Count <= 64)
            {
                Analyze();
                Verify();
                yield break;
            }
            int version = actionVersion;
            BlueprintData target = blueprintData;
            while (previewInProgress) yield return null;
            if (version != actionVersion || target != blueprintData)
                throw new InvalidOperationException("The build was changed.");
            // Invalidating first ensures CurrentPreview reflects this review, not an older one.
            previewValid = false;
            yield return ReviewPreview();
            if (!CurrentPreview) throw new InvalidOperationException("The build was changed.");
        }

        /// <summary>
        /// Whether an existing piece stands at some blueprint part's place, searched through the
        /// neighbouring cells of blueprintIndex.
        /// </summary>
        private static bool BlueprintPiece(Piece p)
        {
            if (p == null) return false;
            Vector3Int key = IndexKey(p.transform.position);
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
                if (blueprintIndex.TryGetValue(new Vector3Int(key.x + dx, key.y + dy, key.z + dz), out List<BlueprintPart> cell))
                    foreach (BlueprintPart pc in cell)
                        if (AtBlueprintPlace(pc, p)) return true;
            return false;
        }

        /// <summary>
        /// Reverse lookup: whether some indexed existing piece stands at this part's place.
        /// </summary>
        private static bool PlacedInIndex(BlueprintPart pc)
        {
            Vector3Int key = IndexKey(pc.Pos);
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
                if (existingIndex.TryGetValue(new Vector3Int(key.x + dx, key.y + dy, key.z + dz), out List<Piece> cell))
                    foreach (Piece p in cell)
                        if (AtBlueprintPlace(pc, p)) return true;
            return false;
        }

        private static bool Inside()
        {
            Player player = Player.m_localPlayer;
            return player != null && blueprintData != null && InZone(player.transform.position);
        }

        /// <summary>
        /// Hover text for the bench while pinned; null otherwise. $KEY_Use is a localization token
        /// for the use key.
        /// </summary>
        internal static string BenchText()
        {
            if (Phase != Phase.Pinned || blueprintData == null) return null;
            return "Planning bench\n[<color=yellow><b>$KEY_Use</b></color>] Open build " + blueprintData.Name;
        }

        /// <summary>
        /// Opens the build panel and, only when ReadyToBuild holds, a confirmation that runs
        /// ConstructFromPanel.
        /// </summary>
        internal static void InteractBench()
        {
            if (Phase != Phase.Pinned || blueprintData == null) { Plugin.Avisar("select a blueprint and confirm the area in Build before using the table"); return; }
            if (counting || UnifiedPopup.IsVisible() || VanillaConfirmation.IsOpenNow) return;
            UpdatePanelLight();
            BuildPanel.Open();
            if (ReadyToBuild())
                VanillaConfirmation.Open(BuildQuestion(), ConstructFromPanel, () => { });
        }

        /// <summary>
        /// Adds a support warning to the question unless the terrain is all level or no warning is
        /// flagged, choosing between the count relying on leveled ground and the count that may
        /// fall.
        /// </summary>
        private static string BuildQuestion()
        {
            string question = "Build " + blueprintData.Pieces.Count + " pieces?";
            if (Terrain.AllAtLevel || !SuporteDaPlanta.ComAviso) return question;
            string notice = SuporteDaPlanta.Aviso;
            if (notice != null)
            {
                Plugin.Dizer(notice);
                Plugin.Log.LogInfo("build released with " + notice);
            }
            return question + " (" + (SuporteDaPlanta.AprovadoAplainando
                ? SuporteDaPlanta.SemApoio + " depend on the leveled ground"
                : SuporteDaPlanta.CaemMesmoAssim + " podem cair") + ")";
        }

        /// <summary>
        /// Bench confirmation; when ofBuild is false the player must be inside the build zone. The
        /// first problem is shown, with ground problems replaced by the more specific support,
        /// obstruction or missing-area text.
        /// </summary>
        internal static bool Bench(bool ofBuild)
        {
            if (Phase != Phase.Pinned || blueprintData == null || counting || UnifiedPopup.IsVisible()) return false;
            if (!ofBuild && !Inside()) return false;
            Analyze();
            Verify();
            if (problems.Count > 0)
            {
                string blocked = problems[0];
                if (blocked.StartsWith("ground") && !SuporteDaPlanta.Pronto) blocked = SuporteDaPlanta.Resumo;
                else if (blocked.StartsWith("ground") && SuporteDaPlanta.Erro != null) blocked = SuporteDaPlanta.Resumo;
                else if (blocked.StartsWith("ground") && Terrain.Obstruction != null) blocked = Terrain.Obstruction;
                else if (blocked.StartsWith("ground"))
                {
                    // Sums every terrain shortfall counter into one area figure.
                    int all = Terrain.NHoeRaise + Terrain.NHoeLower + Terrain.NStone + Terrain.NPickaxe + Terrain.NRock + Terrain.NWater + Terrain.NLimit;
                    blocked = "ground: missing " + all + " m²";
                }
                Plugin.Dizer("not possible yet: " + blocked);
                Plugin.Avisar(blocked);
                return false;
            }
            // The confirmation starts Countdown directly, relying on the problem check above.
            VanillaConfirmation.Open(BuildQuestion(), () => Plugin.Instancia.StartCoroutine(Countdown()), () => { });
            return true;
        }

        internal static void UpdatePanel()
        {
            if (Phase == Phase.Pinned && blueprintData != null)
            { Analyze(); Verify(); }
        }

        /// <summary>
        /// Picks the first problem worth showing, skipping material and chest ones, and truncates
        /// long text to 92 characters plus an ellipsis; with no problems it shows the support
        /// notice unless the terrain is all level.
        /// </summary>
        internal static string VisibleBlock()
        {
            if (planGround != null && planGround.Error != null) return planGround.Error;
            foreach (var p in problems)
            {
                if (p.StartsWith("missing materials:") || p.StartsWith("no material chest")) continue;
                if (p.StartsWith("ground"))
                {
                    if (!SuporteDaPlanta.Pronto) return SuporteDaPlanta.Aguarde;
                    if (SuporteDaPlanta.Erro != null) return SuporteDaPlanta.Resumo;
                    if (Terrain.Obstruction != null) return Terrain.Obstruction;
                    return "Check the support of the pieces on the ground";
                }
                if (p.StartsWith("pecas travadas:")) return "Some pieces are unavailable for this character or server";
                if (p.StartsWith("Station required") || p.StartsWith("Stations required"))
                {
                    // Station problems are hidden while only terrain preparation is pending.
                    if (PrepOnly) continue;
                    return p;
                }
                if (p.Length > 95) return p.Substring(0, 92) + "…";
                return p;
            }
            string notice = Terrain.AllAtLevel ? null : SuporteDaPlanta.Aviso;
            if (notice != null && notice.Length > 140) return notice.Substring(0, 137) + "…";
            return notice;
        }

        internal static string BlueprintLabel()
        {
            if (blueprintData == null) return "";
            return blueprintData.Name;
        }

        internal static string Reasons()
        {
            return string.Join(" | ", problems.ToArray());
        }

        internal static string ScreenName
        {
            get { return blueprintData != null && Phase != Phase.Idle ? blueprintData.Name : PendingComfort.VisibleBlueprint; }
        }

        /// <summary>
        /// Small blueprints need no preview; larger ones need a current one. Also requires pinned,
        /// no countdown, not an upgrade, and MaterialsToConfirm.
        /// </summary>
        internal static bool ReadyToBuild()
        {
            return ((blueprintData != null && blueprintData.Pieces.Count <= 64) || CurrentPreview) &&
                Phase == Phase.Pinned && blueprintData != null && !counting && !ForUpgrade && MaterialsToConfirm();
        }

        /// <summary>
        /// Sorts by display name through Name in the current culture.
        /// </summary>
        static int ListOrder(KeyValuePair<string, int> a, KeyValuePair<string, int> b)
        { return string.Compare(Name(a.Key), Name(b.Key), StringComparison.CurrentCulture); }

        internal static List<KeyValuePair<string, int>> StructureRequests()
        {
            if (PrepOnly) return PrepareList();
            var list = new List<KeyValuePair<string, int>>(needsStructure);
            list.Sort(ListOrder);
            return list;
        }

        /// <summary>
        /// True until the terrain is ready; lists then show only preparation needs.
        /// </summary>
        private static bool PrepOnly { get { return !readyTerrain; } }
        internal static bool TerrainList { get { return Phase == Phase.Pinned && PrepOnly; } }

        /// <summary>
        /// Preparation needs only stone, in planGround.Stones units; the name comes from the Stone
        /// prefab or the $item_stone token when no scene exists.
        /// </summary>
        static List<KeyValuePair<string, int>> PrepareList()
        {
            if (planGround == null || planGround.Error != null || planGround.Stones <= 0) return new List<KeyValuePair<string, int>>();
            GameObject stone = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Stone") : null;
            string name = stone != null ? stone.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : "$item_stone";
            var result = new List<KeyValuePair<string, int>>();
            result.Add(new KeyValuePair<string, int>(name, planGround.Stones));
            return result;
        }

        /// <summary>
        /// Splits needs into structure, furniture and stations. While preparing, only missing stone
        /// is listed, i.e. need minus what tem holds. Otherwise structure takes the needsStructure
        /// amount and furniture the rest: 50 wood with 30 structural gives 30 and 20.
        /// </summary>
        internal static void Groups(Dictionary<string, int> tem, out List<KeyValuePair<string, int>> structure,
            out List<KeyValuePair<string, int>> furniture, out List<KeyValuePair<string, List<KeyValuePair<string, int>>>> stations)
        {
            if (PrepOnly)
            {
                structure = new List<KeyValuePair<string, int>>();
                foreach (var kv in PrepareList())
                {
                    tem.TryGetValue(kv.Key, out int made);
                    if (kv.Value - made > 0) structure.Add(new KeyValuePair<string, int>(kv.Key, kv.Value - made));
                }
                furniture = new List<KeyValuePair<string, int>>();
                stations = new List<KeyValuePair<string, List<KeyValuePair<string, int>>>>();
                return;
            }
            var structureNeeds = new Dictionary<string, int>();
            var furnitureNeeds = new Dictionary<string, int>();
            foreach (var kv in needs)
            {
                needsStructure.TryGetValue(kv.Key, out int structured);
                if (structured > 0) structureNeeds[kv.Key] = structured;
                if (kv.Value - structured > 0) furnitureNeeds[kv.Key] = kv.Value - structured;
            }
            UpgradeListRule.Split(tem, structureNeeds, furnitureNeeds, null,
                out structure, out furniture, out stations);
            Comparison<KeyValuePair<string, int>> order = new Comparison<KeyValuePair<string, int>>(ListOrder);
            structure.Sort(order);
            furniture.Sort(order);
        }

        internal static List<KeyValuePair<string, int>> Requests()
        {
            if (PrepOnly) return PrepareList();
            var list = new List<KeyValuePair<string, int>>(needs);
            list.Sort(new Comparison<KeyValuePair<string, int>>(ListOrder));
            return list;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored station map.
        /// </summary>
        internal static Dictionary<string, bool> StationsOfBuild()
        {
            return PrepOnly ? new Dictionary<string, bool>() : new Dictionary<string, bool>(stations);
        }

        /// <summary>
        /// Station requirements for the structure or non-structure group, located at the active
        /// bench or else the anchor. In repair mode only the structure group is reported, from
        /// checkedPieces.
        /// </summary>
        internal static List<BuildStations.Requirement> GroupStations(bool structure)
        {
            if (PrepOnly || blueprintData == null || InTransit) return new List<BuildStations.Requirement>();
            Vector3 at = BuildBench.Active != null ? BuildBench.Active.transform.position : anchor;
            if (RepairMode)
            {
                if (!structure || checkedPieces == null) return new List<BuildStations.Requirement>();
                return BuildStations.Requirements(checkedPieces, at);
            }
            HashSet<BlueprintPart> group = BuildStations.Structure(blueprintData.Pieces, at);
            return BuildStations.Requirements(blueprintData.Pieces.FindAll(pc =>
                group.Contains(pc) == structure), at);
        }

        /// <summary>
        /// Refuses while a network request is pending. Large blueprints go through the staged
        /// confirmation, started once; small ones are analyzed now and, if not ready, the missing
        /// stations are reported.
        /// </summary>
        internal static void ConstructFromPanel()
        {
            if (Net.AwaitingResponse()) { Plugin.Avisar("Waiting for the current operation."); return; }
            if (blueprintData != null && blueprintData.Pieces.Count > 64)
            {
                if (!confirmingConstruction) Plugin.Instancia.StartCoroutine(ConfirmConstructionInParts());
                return;
            }
            Analyze();
            Verify();
            if (!ReadyToBuild())
            {
                var missing = new List<string>();
                foreach (var kv in stations) if (!kv.Value) missing.Add(kv.Key);
                Plugin.Avisar(StationsMessageRule.Create(Texto.T("construir"), missing, Name) ?? "You can't do that");
                return;
            }
            Plugin.Instancia.StartCoroutine(Countdown());
        }

        /// <summary>
        /// Three-second countdown that refuses to start while any other build, upgrade, repair,
        /// chest move or terrain reset is busy, and that stops if the action version or phase
        /// changes before Construct is started.
        /// </summary>
        private static IEnumerator Countdown()
        {
            if (counting || buildingNow || movingChests || BuildUpgrade.Busy || ConsertoObra.Ocupada || TerrainResetAdmin.Busy || Phase != Phase.Pinned) yield break;
            int version = actionVersion;
            counting = true;
            seconds = 3;
            while (seconds >= 1)
            {
                if (version != actionVersion) yield break;
                if (Phase != Phase.Pinned) { counting = false; yield break; }
                yield return new WaitForSeconds(1f);
                seconds--;
            }
            if (version != actionVersion) yield break;
            seconds = 0;
            counting = false;
            if (Phase == Phase.Pinned) Plugin.Instancia.StartCoroutine(Construct());
        }

    }
}
