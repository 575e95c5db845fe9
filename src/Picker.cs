/*
 * Lets the player pick a set of player-placed pieces, either by clicking one piece and flooding
 * outward through touching colliders or by painting a circle, square or rectangle on the ground.
 * The chosen pieces are then handed to the actions panel. The build list and the inBuild set are
 * always cleared and refilled together, and seed or markedArea decides how Redo rebuilds them.
 * Update must run each frame to read input and refresh highlights. Act records piecesArea and
 * centerArea before starting copy, refresh or dismantle, so later calls to FilterFor or Accepted
 * with that same center are limited to exactly those pieces.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Architect
{
    // The eyedropper: you choose a build (what it is, how much there is) and send it to the actions menu.
    // The copy, refresh and dismantle work is done by the actions it hands over to. What is here is the selection.

    internal static class Picker
    {
        /// <summary>
        /// ZDO boolean key that UnfilteredRequest reads; a ZDO with it set to true and no matching
        /// area filter counts as an unfiltered request.
        /// </summary>
        internal const string RequestMark = "architect_pedido_pipeta";
        internal static bool BuildMode => buildMode;

        /// <summary>
        /// Caps both the contact flood and the outline growth; the outline loop checks it only
        /// before each pass.
        /// </summary>
        const int MaxPieces = 20000;

        /// <summary>
        /// Ordered selection; inBuild holds the same pieces so the click test in Update is a set
        /// lookup, and barriers are pieces the flood may not enter.
        /// </summary>
        static readonly List<Piece> build = new List<Piece>();
        static readonly HashSet<Piece> inBuild = new HashSet<Piece>();
        static readonly HashSet<Piece> barriers = new HashSet<Piece>();
        /// <summary>
        /// Shared result buffer for OverlapBoxNonAlloc, so each collider's overlap query reports at
        /// most 512 hits.
        /// </summary>
        static readonly Collider[] buf = new Collider[512];
        /// <summary>
        /// -1 means the mask has not been built yet; the Mask getter fills it on first use.
        /// </summary>
        static int mask = -1;

        static bool buildMode = true;                   // eyedropper: build / area
        
        // Pieces of the last action's area, and its center
        static HashSet<Piece> piecesArea;
        /// <summary>
        /// Compared against centers on x and z only, see FilterFor.
        /// </summary>
        static Vector3 centerArea;

        static bool showing;
        static Vector3 aim;
        static readonly ShapeSelection shape = new ShapeSelection();
        static SelectionShape markedArea;               // the area built by the marked mode, to redo
        static float size = 4f;
        static Piece seed;
        static float nextHighlight;                     // the build's parts light up in the world

        static int Mask
        {
            get
            {
                // Built once and then reused by Aimed and the contact flood.
                if (mask == -1) mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small");
                return mask;
            }
        }
        
        internal static void Forget() => piecesArea = null;

        // The zdo carries the request mark and no area filter matches the center
        internal static bool UnfilteredRequest(ZDO zdo, Vector3 center) =>
            zdo != null && zdo.GetBool(RequestMark, false) && FilterFor(center) == null;

        // The pieces of the last action's area, if the center is that area's center; otherwise no filter
        internal static HashSet<Piece> FilterFor(Vector3 center)
        {
            if (piecesArea == null) return null;
            // Height is ignored because Act takes y from the player's height. A center 0.05 m off
            // on x and z gives 0.005 < 0.01 and matches; 0.1 m off on x alone gives 0.01 and does
            // not.
            Vector3 diff = center - centerArea; 
            diff.y = 0f;
            return diff.sqrMagnitude < 0.01f ? piecesArea : null;
        }
        internal static bool Accepted(Vector3 center, Piece p)
        {
            // With no active filter every piece is accepted.
            HashSet<Piece> r = FilterFor(center);
            return r == null || r.Contains(p);
        }

        internal static void Clear()
        {
            Forget();
            build.Clear();
            inBuild.Clear();
            barriers.Clear();
            seed = null;
            markedArea = null;
            BuildActionsPanel.Close();
            // The ring is hidden here too, so a later Update does not leave a stale shape on
            // screen.
            if (showing) { Ring.Hide(); showing = false; }
        }

        internal static void Update()
        {
            // Putting the picker away hides the ring at once, whatever the mode.
            if (Player.m_localPlayer == null || !Tools.PickerInHand())
            {
                if (showing) { Ring.Hide(); showing = false; }
                return;
            }

            if (Plugin.UiLivre() && Input.GetKeyDown(Plugin.TeclaForma.Value)) SwapMode();

            // The build's pieces are highlighted again every 0.15 s
            if (build.Count > 0 && Time.unscaledTime >= nextHighlight)
            {
                // Throttled with unscaled time so highlighting keeps going even when the game's
                // time scale changes.
                nextHighlight = Time.unscaledTime + 0.15f;
                foreach (Piece part in build)
                {
                    // Bench pieces are never highlighted, and a non-admin only sees pieces that
                    // Owner.BlueprintPart accepts.
                    if (part == null || BuildBench.Eh(part)) continue;
                    if (!Owner.Admin && !Owner.BlueprintPart(part)) continue;
                    WearNTear w = part.GetComponent<WearNTear>();
                    if (w != null) w.Highlight();
                }
            }

            // In area mode the clicks belong to Area, so the piece-click handling below is
            // skipped.
            if (!buildMode) { Area(); return; }

            if (!Plugin.UiLivre() || !Input.GetMouseButtonDown(0)) return;
            Piece piece = Aimed();
            if (piece == null) return;

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (shift)
            {
                // Shift-click: the piece becomes a barrier and the build is grabbed again from the seed
                if (seed == null || piece == seed) return;
                barriers.Add(piece);
                Grab(seed);
                return;
            }

            // A click on a piece of the current build reopens the actions; otherwise a new build is grabbed
            if (inBuild.Contains(piece))
            {
                Choose();
                return;
            }
            // Clicking outside the current build starts over, so earlier barriers no longer apply.
            barriers.Clear();                            // new build, new barriers
            Grab(piece);
        }

        // Cycles build, circle, square, rectangle, build
        static void SwapMode()
        {
            // Going by the message below, type 0 is circle, 1 square and 2 rectangle. Type 2 is
            // the last shape before returning to build mode.
            if (buildMode) { buildMode = false; shape.Type = 0; }
            else if (shape.Type == 2) buildMode = true;
            else shape.Type = SelectionShape.Following(shape.Type);
            if (showing) { Ring.Hide(); showing = false; }
            Plugin.Avisar(Text.T(buildMode ? "Selecting: build"
                : shape.Type == 0 ? "Selecting: circle"
                : shape.Type == 1 ? "Selecting: square" : "Selecting: rectangle"));
        }

        // Painted area: the parts that are there are marked
        static void Area()
        {
            if (!Plugin.UiLivre()) return;
            GameCamera cam = GameCamera.instance;
            if (cam == null) return;

            // The wheel sizes the shape, or its depth with alt; shift makes it faster
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 120f,
                LayerMask.GetMask("terrain", "piece", "Default", "static_solid")))
                aim = hit.point;

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Example: a Plugin.Roda value of 1 adds 0.5 to size, or 2 with shift; both size and
            // depth stay between 1 and 30.
            float scroll = Plugin.Roda() * (shift ? 2f : 0.5f);
            if (alt) shape.Depth = Mathf.Clamp(shape.Depth + scroll, 1f, 30f);
            else size = Mathf.Clamp(size + scroll, 1f, 30f);

            // Steps are 22.5° or 90° with shift, wrapped by Repeat, so 0 minus 22.5 gives 337.5.
            if (Input.GetKeyDown(Plugin.TeclaGirarEsq.Value)) shape.Angle = Mathf.Repeat(shape.Angle - (shift ? 90f : 22.5f), 360f);
            if (Input.GetKeyDown(Plugin.TeclaGirarDir.Value)) shape.Angle = Mathf.Repeat(shape.Angle + (shift ? 90f : 22.5f), 360f);

            // Drawn every frame; setting showing lets a mode swap or putting the tool away hide
            // it.
            shape.Show(aim, size, false);
            showing = true;

            if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(Plugin.TeclaConfirmar.Value))
                MarkArea(shape.Shape(aim, size, 0f));
        }

        // Player-placed pieces inside the shape, at most 20000
        static List<Piece> PiecesOf(SelectionShape f)
        {
            List<Piece> all = new List<Piece>();
            // With an unlimited radius every piece is returned; only its x and z are then tested
            // against the shape, so height plays no part here.
            Piece.GetAllPiecesInRadius(new Vector3(f.x, 0f, f.z), float.MaxValue, all);
            return new List<Piece>(all.Where(p =>
                p != null && f.Contains(p.transform.position.x, p.transform.position.z)
                && p.IsPlacedByPlayer() && p.GetComponent<WearNTear>() != null).Take(20000));
        }

        /// <summary>
        /// Entry point for a shape built outside this class, marked the same way as a painted one.
        /// </summary>
        internal static void MarkMapArea(SelectionShape f) => MarkArea(f);

        static void MarkArea(SelectionShape f)
        {
            Forget();
            seed = null;
            barriers.Clear();                            // new area marked: it forgets the barriers
            markedArea = f;
            build.Clear();
            inBuild.Clear();
            build.AddRange(PiecesOf(f));
            inBuild.UnionWith(build);
            // Zero forces the new selection to light up on the next Update.
            nextHighlight = 0f;

            Plugin.Log.LogInfo("Eyedropper: area " + f.Describe() + " with " + build.Count + " pieces");
            Choose();
        }

        static Piece Aimed()
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null) return null;
            // Only player-placed pieces that have WearNTear within 50 m can be picked; anything
            // else returns null and the click is ignored.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f, Mask)) return null;
            Piece p = hit.collider.GetComponentInParent<Piece>();
            return p != null && p.IsPlacedByPlayer() && p.GetComponent<WearNTear>() != null ? p : null;
        }

        static void Grab(Piece p)
        {
            Forget();
            seed = p;
            markedArea = null;                           // A build chosen in eyedropper replaces the marked area
            build.Clear();
            inBuild.Clear();
            // The current barriers apply, so a shift-click re-flood stops at every barrier marked
            // so far.
            build.AddRange(Connected(p, barriers));
            inBuild.UnionWith(build);
            nextHighlight = 0f;
            Plugin.Log.LogInfo("Eyedropper: " + build.Count + " pieces from " + Utils.GetPrefabName(p.gameObject) +
                " at " + p.transform.position + (barriers.Count > 0 ? "; " + barriers.Count + " barrier(s)" : ""));
            Choose();
        }

        // All pieces reached by contact from the start, not passing the barriers, plus those inside the outline
        internal static List<Piece> Connected(Piece start, HashSet<Piece> block)
        {
            List<Piece> r = new List<Piece>();
            if (start == null) return r;
            // All pieces of the player, by contact
            HashSet<Piece> seenItems = new HashSet<Piece> { start };
            Queue<Piece> q = new Queue<Piece>();
            q.Enqueue(start);
            // Breadth-first, so once the cap is reached the pieces nearest the start by contact
            // are the ones kept.
            while (q.Count > 0 && r.Count < MaxPieces)
            {
                Piece p = q.Dequeue();
                if (p == null) continue;
                r.Add(p);
                foreach (Collider c in p.GetComponentsInChildren<Collider>())
                {
                    if (c == null || !c.enabled || c.isTrigger) continue;
                    Bounds b = c.bounds;
                    // World-space bounds widened by 0.05 m on each side with no rotation, so a
                    // rotated piece is tested by its enclosing box and pieces that nearly touch
                    // still join.
                    int n = Physics.OverlapBoxNonAlloc(b.center, b.extents + Vector3.one * 0.05f, buf, Quaternion.identity, Mask);
                    for (int i = 0; i < n; i++)
                    {
                        Collider o = buf[i];
                        // Colliders on a rigidbody are not followed, so anything attached to one
                        // is not reached through contact.
                        if (o == null || o.isTrigger || o.attachedRigidbody != null) continue;
                        Piece q2 = o.GetComponentInParent<Piece>();
                        if (q2 == null || seenItems.Contains(q2) || (block != null && block.Contains(q2))) continue;
                        if (!q2.IsPlacedByPlayer() || q2.GetComponent<WearNTear>() == null) continue;
                        seenItems.Add(q2);
                        q.Enqueue(q2);
                    }
                }
            }

            // Pieces inside the region they leave surrounded, in layers
            int before = r.Count;
            // Gets the same seen set, so pieces already found by contact are not added twice.
            Outline(r, seenItems, block);
            if (r.Count > before)
                Plugin.Log.LogInfo("Eyedropper: " + before + " by contact, +" + (r.Count - before) + " inside the outline: "
                    + string.Join(", ", r.Skip(before).Take(12).Select(p => Utils.GetPrefabName(p.gameObject) + "@" + p.transform.position.ToString("F1") + " of " + p.GetCreator()).ToArray()));
            return r;
        }

        // Nearby pieces within 3 m of the build's colliders are joined, again and again while the build grows
        static void Outline(List<Piece> r, HashSet<Piece> seenItems, HashSet<Piece> block)
        {
            if (r.Count == 0) return;
            // Starts as a zero-size box at the first piece and grows to enclose every collider.
            // Expand(2) adds 1 m per side: a 10×4×10 box becomes 12×6×12, with extents (6,3,6) and
            // a search radius of 9 that reaches its corners.
            Bounds box = new Bounds(r[0].transform.position, Vector3.zero);
            List<Bounds> known = new List<Bounds>();
            foreach (Piece p in r)
            {
                if (p == null) continue;
                foreach (Collider c in p.GetComponentsInChildren<Collider>())
                {
                    if (c == null || !c.enabled || c.isTrigger) continue;
                    known.Add(c.bounds);
                    box.Encapsulate(c.bounds);
                }
            }
            box.Expand(new Vector3(2f, 2f, 2f));

            List<Piece> near = new List<Piece>();
            Piece.GetAllPiecesInRadius(box.center, box.extents.magnitude, near);
            bool grew = true;
            // Passes repeat while something was added, since new collider bounds can bring more
            // candidates within reach. The candidates stay the ones found from the first box, and
            // box.Contains keeps growth inside it.
            while (grew && r.Count < MaxPieces)
            {
                grew = false;
                foreach (Piece p in near)
                {
                    if (p == null || seenItems.Contains(p) || (block != null && block.Contains(p))) continue;
                    // Pieces under a rigidbody are excluded here as in the contact flood.
                    if (!p.IsPlacedByPlayer() || p.GetComponent<WearNTear>() == null || p.GetComponentInParent<Rigidbody>() != null) continue;
                    Vector3 pos = p.transform.position;
                    if (!box.Contains(pos)) continue;
                    bool inside = false;
                    foreach (Bounds b in known)
                    {
                        Bounds e = b;
                        // Expand(3) adds 3 to the size, so a candidate's pivot must lie within 1.5
                        // m of some known collider box; only the pivot is tested, not its
                        // colliders.
                        e.Expand(3f);
                        if (e.Contains(pos)) { inside = true; break; }
                    }
                    if (!inside) continue;
                    seenItems.Add(p);
                    r.Add(p);
                    grew = true;
                    foreach (Collider c in p.GetComponentsInChildren<Collider>())
                        if (c != null && c.enabled && !c.isTrigger) known.Add(c.bounds);
                }
            }
        }

        // Opened from the bench: the actions of the current build, or the eyedropper in hand
        internal static void ByBench()
        {
            // Any copy or dismantle in progress is closed first so only one area tool is active.
            if (Dismantle.IsActive) Dismantle.CancelOnSwitchFunction();
            if (CopyBlueprint.IsActive) CopyBlueprint.Close();
            // A list made only of destroyed pieces counts as empty and puts the tool in hand
            // instead.
            if (build.Exists(p => p != null)) Choose();
            else Tools.PutInHand("Architect: Select build", "Click a piece of the build.",
                "Take the hammer to select the build.");
        }

        // Rebuilds the selection from the marked area or from the seed
        static void Redo()
        {
            // Reapplying the stored shape picks up pieces placed or removed since it was marked.
            if (markedArea != null)
            {
                build.Clear();
                inBuild.Clear();
                build.AddRange(PiecesOf(markedArea));
                inBuild.UnionWith(build);
                return;
            }

            // If the seed was destroyed, the first surviving piece becomes the new seed and the
            // flood restarts from it.
            Piece s = seed != null ? seed : build.FirstOrDefault(p => p != null);
            // With no surviving piece both collections are emptied, so the panel shows zero
            // pieces.
            if (s == null) { build.Clear(); inBuild.Clear(); return; }     // nothing left to choose
            int before = build.Count;
            seed = s;
            build.Clear();
            inBuild.Clear();
            build.AddRange(Connected(s, barriers));
            inBuild.UnionWith(build);
            if (build.Count != before) Plugin.Log.LogInfo("Eyedropper: build redone, " + before + " -> " + build.Count + " pieces");
        }

        // Opens the actions panel for the current build
        static void Choose()
        {
            // Refreshed before counting so the panel title matches the world as it is now.
            Redo();
            List<Piece> pieces = build.Where(p => p != null).ToList();
            List<PieceInfo> info = new List<PieceInfo>();
            foreach (Piece p in pieces)
                info.Add(new PieceInfo
                {
                    Your = Owner.BlueprintPart(p), Bench = BuildBench.Eh(p),
                    Pile = MaterialPiles.IsPile(p), Vehicle = p.GetComponentInParent<Rigidbody>() != null
                });
            ActionsCountdown availability = BuildActionsRule.Count(info, Owner.Admin);
            BuildActionsPanel.Open(string.Format(Text.T("Build: {0} pieces ({1} yours)"), availability.Total, availability.Yours), availability, a =>
            {
                Plugin.Log.LogInfo("Eyedropper: click on " + a + "; seed " + (seed != null) + ", build " + build.Count + ", alive " + build.Count(p => p != null));
                // Redone again at click time, since pieces may change while the panel is open.
                Redo();
                List<Piece> now = build.Where(p => p != null).ToList();
                if (now.Count == 0) { Plugin.Avisar(Text.T("The build is no longer here.")); return; }
                // Copy maps to 0 and Refresh to 1; any other action becomes 2, dismantle.
                int q = a == BuildAction.Copy ? 0 : a == BuildAction.Refresh ? 1 : 2;
                Act(q, now);
            });
        }

        // Runs the action (0 copy, 1 refresh, 2 dismantle) over the area the pieces cover
        static void Act(int qual, List<Piece> pieces)
        {
            // Bounding rectangle of piece pivots, widened by 1 m. Pieces at x 10 and 20, z 5 and 9
            // give center (15, 7), half-sizes 6 and 3, a 12 × 6 m area.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Piece p in pieces)
            {
                Vector3 pos = p.transform.position;
                minX = Mathf.Min(minX, pos.x);
                maxX = Mathf.Max(maxX, pos.x);
                minZ = Mathf.Min(minZ, pos.z);
                maxZ = Mathf.Max(maxZ, pos.z);
            }
            float cx = (minX + maxX) * 0.5f;
            float cz = (minZ + maxZ) * 0.5f;
            float rx = (maxX - minX) * 0.5f + 1f;
            float rz = (maxZ - minZ) * 0.5f + 1f;
            Player local = Player.m_localPlayer;
            // y comes from the player because FilterFor compares x and z only.
            Vector3 center = new Vector3(cx, local != null ? local.transform.position.y : 0f, cz);
            // Stored before the action starts so the action's own calls to FilterFor or Accepted
            // with this center see exactly these pieces.
            centerArea = center;
            piecesArea = new HashSet<Piece>(pieces);
            Plugin.Log.LogInfo("Eyedropper: action " + qual + " at " + pieces.Count + " pieces, area " +
                cx.ToString("F1") + ", " + cz.ToString("F1") + " (" + (rx * 2f).ToString("F1") + " x " + (rz * 2f).ToString("F1") + " m)");

            // Copy and dismantle drop any pending plan; refresh drops it only after PrepareView
            // succeeds.
            if (qual != 1 && PlanUpgrade.HasPlan) PlanUpgrade.DiscardPlan();
            if (qual == 0) { CopyBlueprint.CopyArea(center, rx, rz); return; }
            if (qual == 2)
            {
                Plugin.Instancia.StartCoroutine(Dismantle.ConfirmWithArea(center, rx, rz));
                return;
            }

            // Refresh stops here with a message when PrepareView returns false, leaving the stored
            // filter in place.
            if (!PlanUpgrade.PrepareView()) { Plugin.Avisar(Text.T("Use a construction bench of yours.")); return; }
            if (PlanUpgrade.HasPlan) PlanUpgrade.DiscardPlan();
            SelectionShape f = SelectionShape.NewItem(SelectionShape.Rectangle, cx, cz, rx, rz, 0f);
            // Network ids of the selected pieces go along with the rectangle; pieces without a
            // valid ZNetView are left out.
            f.build = new List<string>();
            foreach (Piece p in pieces)
            {
                ZNetView zn = p.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid()) f.build.Add(zn.GetZDO().m_uid.ToString());
            }
            PlanUpgrade.CaptureBuild(f);
        }
    }
}
