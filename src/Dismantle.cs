/*
 * Lets the local player mark an area with the camera, works out which built pieces inside it can
 * be removed, and then removes them while moving their recovered materials and chest contents into
 * chests near the construction bench. Update drives the interactive phase: it moves the center to
 * the camera hit point, eases the radius toward the scrolled target, reruns Analyze four times a
 * second and, on a click, locks the area and links a request to the bench. Confirmation leads to a
 * three-second Countdown and then Execute, which wraps ExecuteFlow so that an exception ends with
 * a notice. ExecuteFlow analyzes again, waits for the server, places and reserves new chests, and
 * simulates the packing on copies of the destination inventories before it removes pieces from the
 * highest down, storing what each one returns. All state is static and shared, so the working,
 * counting and creatingRequest flags keep the phases from overlapping, and ExecuteFlow's finally
 * block resets them and closes the selection.
 */
namespace Architect;

using BepInEx;
using HarmonyLib;
using Splatform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Mass removal of built pieces inside a resizable area.
/// </summary>
[SuppressMessage("ReSharper", "AccessToStaticMemberViaDerivedType")]
[SuppressMessage("Usage", "CC0022:Should dispose object")]
internal static class Dismantle
{
    /// <summary>
    /// Holds the shape settings used to build the area; OpenWithArea and ConfirmWithArea set type
    /// 2, the request's depth and zero angle.
    /// </summary>
    internal static readonly ShapeSelection Selection = new();

    /// <summary>
    /// IsActive is true while a selection is open; Confirming tracks the confirmation window opened
    /// here, and SynchronizeConfirmation clears it when that window was closed elsewhere.
    /// </summary>
    internal static bool IsActive, Confirming;
    /// <summary>
    /// Set for the whole run of ExecuteFlow; Update returns early and Busy reports true while it is
    /// set.
    /// </summary>
    private static bool working;
    /// <summary>
    /// progress counts the pieces actually removed and totalProgress the selection size at the
    /// start; both feed the progress bar.
    /// </summary>
    private static int progress, totalProgress;
    private static string? lowerNotice;
    private static float noticeUntil;
    private static GUIStyle? noticeStyle;
    /// <summary>
    /// Cancel paths and the server turn-off set it; ExecuteFlow clears it at its start and tests it
    /// between steps.
    /// </summary>
    private static bool abort; // stops the operation in flight
    /// <summary>
    /// True from the start of removal until ExecuteFlow's finally block, so CancelOnSwitchFunction
    /// ignores a function switch in that span.
    /// </summary>
    private static bool takingOut;
    /// <summary>
    /// Wood still owed for the new chests during removal; StoreRecovered keeps returned wood out of
    /// storage until this reaches zero, and any remainder is taken from the player at the end.
    /// </summary>
    private static int chestsDebt;

    /// <summary>
    /// True only while an unlocked selection is idle, so nothing else is using the scroll wheel.
    /// </summary>
    internal static bool AdjustingRadius =>
        IsActive && !locked && !Confirming && !working && !counting && !creatingRequest;

    /// <summary>
    /// Builds the current shape from center and radius; its Reach serves as the horizontal extent
    /// in the distance and ward checks.
    /// </summary>
    private static SelectionShape Area(float slack = 0f) => Selection.Shape(center, radius, slack);
    private static Vector3 center;
    /// <summary>
    /// Horizontal unit direction from the center toward the player, captured only while the area is
    /// unlocked; chestLimit is the farthest projection of the selection along it.
    /// </summary>
    private static Vector3 chestsDirection = Vector3.forward;
    private static float chestLimit;
    /// <summary>
    /// Bounds of the selected pieces' solid colliders; existing destination chests must lie outside
    /// them by a 1.5 m margin, and the spot search receives them too.
    /// </summary>
    private static readonly List<Bounds> chestVolumes = new();
    private static float radius = 3f;
    private static readonly List<Piece> pieces = new();
    private static readonly List<string> problems = new();
    /// <summary>
    /// summary is the HUD text built by Analyze; groundNotice warns when the wood cannot pay for
    /// every new chest.
    /// </summary>
    private static string summary = "", groundNotice = "";
    /// <summary>
    /// Destination chests found by the last Analyze, ordered nearest to the bench first.
    /// </summary>
    private static List<Container> empties = new();
    private static Bounds chestsArea;
    /// <summary>
    /// Time of the next periodic Analyze in Update.
    /// </summary>
    private static float next;
    private static string ChestPrefab => "piece_chest_wood";
    /// <summary>
    /// While true, Update no longer moves the center or changes the radius, and
    /// PrepareDestinationChests keeps the previous chest direction.
    /// </summary>
    private static bool locked;
    /// <summary>
    /// Set by the last Analyze; ExecuteFlow reserves this many spots and stops if fewer are found.
    /// </summary>
    private static int chestsNeeded;
    private static string back = "";
    private static bool creatingRequest;
    /// <summary>
    /// True while the removal loop runs and reset in ExecuteFlow's finally block.
    /// </summary>
    internal static bool Holding;
    private static bool counting;
    /// <summary>
    /// Seconds left in the countdown, read through Countdown_.
    /// </summary>
    private static int seconds;
    /// <summary>
    /// The value the wheel and keys change; radius eases toward it every frame and snaps to it on
    /// the confirming click.
    /// </summary>
    private static float targetRadius = 3f;

    internal static IEnumerator Open()
    {
        // A failed preparation stops before any state changes.
        if (!BuildBench.PrepareSelection()) yield break;
        if (Build.Phase != Phase.TurnedOff && Build.Phase != Phase.Constructing)
            Build.CancelOnSwitchFunction();
        // Asks the server and waits up to five seconds of game time, one frame per pass; on a
        // timeout Responded stays false and the check below refuses.
        Net.Ask();
        float ate = Time.time + 5f;
        while (!Net.Responded && Time.time < ate) yield return null;
        // If the tool left the player's hand during the wait, nothing opens.
        if (!Tools.DismantleInHand()) yield break;
        if (!Net.Responded || !Net.IsActive || !Net.Dismantle) { Notify("You can't do that"); yield break; }
        // A dismantle request already linked to the bench is resumed instead of starting a new selection.
        if (BenchRequest.ResumeDismantle()) yield break;
        Picker.Forget(); // a new dismantling discovers its own pieces from a fresh scan
        // Radius and target start equal at 3 m, so no easing plays when the ring first appears.
        radius = targetRadius = 3f;
        IsActive = true;
        locked = false;
        Plugin.Dizer("DISMANTLE: aim at the center, scroll to change the radius, click to mark the area");
    }

    /// <summary>The server turned the function off: an operation in flight is aborted; otherwise the
    /// selection just closes.</summary>
    internal static void TurnedOffByServer()
    {
        // During an operation only abort is set; ExecuteFlow stops at its next check and its
        // finally block does the closing.
        if (working) { abort = true; return; }
        if (IsActive) Close();
    }

    /// <summary>
    /// The bench link is left alone here; callers that must drop it call
    /// BenchRequest.CancelDismantleLink first, as Update and CancelOnSwitchFunction do.
    /// </summary>
    internal static void Close()
    {
        if (Confirming) CloseConfirmation();
        IsActive = false;
        locked = false;
        Ring.Hide();
        Build.ClearMarks();
        pieces.Clear();
    }

    internal static bool Busy => working || counting || creatingRequest;

    private static IEnumerator CreateRequest()
    {
        // Already running, or no bench can be linked: nothing happens and locked stays as the
        // caller left it.
        if (creatingRequest || !BuildBench.CanLink()) yield break;
        // The try runs to the end without yielding, and the finally clears the flag even if
        // binding throws.
        creatingRequest = true;
        try
        {
            BenchRequest.BindDismantle(BuildBench.Active, center, radius);
            locked = true;
            Plugin.Avisar("Dismantle area linked.");
        }
        finally { creatingRequest = false; }
    }

    /// <summary>Opens the dismantle selection pre-filled with the area of a request received from another player.</summary>
    internal static IEnumerator OpenWithArea(Vector3 c, float halfWidth, float middleDepth)
    {
        if (!BuildBench.PrepareSelection()) yield break;
        if (Build.Phase != Phase.TurnedOff && Build.Phase != Phase.Constructing) Build.CancelOnSwitchFunction();
        Net.Ask();
        float ate = Time.time + 5f;
        while (!Net.Responded && Time.time < ate) yield return null;
        if (!Net.Responded || !Net.IsActive || !Net.Dismantle) { Notify("You can't do that"); yield break; }
        // The received request fixes the shape: type 2, the given depth, no rotation, and
        // halfWidth as the radius.
        Selection.Type = 2;
        Selection.Depth = middleDepth;
        Selection.Angle = 0;
        center = c;
        radius = targetRadius = halfWidth;
        IsActive = true;
        locked = false;
        // Analyzed right away, since Update never runs Analyze once the area is locked.
        Analyze();
        // Same checks as the click in Update; on failure the selection stays open and unlocked,
        // showing the first problem.
        if (pieces.Count == 0 || !Net.Released() || !Net.Dismantle || !Owner.Access(center, Area().Reach, false, false))
        { if (problems.Count > 0) Notify(problems[0]); yield break; }
        // Locked before CreateRequest, so an early return there still leaves the area fixed.
        locked = true;
        yield return CreateRequest();
    }

    /// <summary>
    /// Like OpenWithArea, but the area is locked at once and a confirmation window follows;
    /// accepting it links the request and starts the countdown.
    /// </summary>
    internal static IEnumerator ConfirmWithArea(Vector3 c, float halfWidth, float middleDepth)
    {
        if (!BuildBench.PrepareSelection()) yield break;
        if (Build.Phase != Phase.TurnedOff && Build.Phase != Phase.Constructing) Build.CancelOnSwitchFunction();
        Net.Ask();
        float ate = Time.time + 5f;
        while (!Net.Responded && Time.time < ate) yield return null;
        if (!Net.Responded || !Net.IsActive || !Net.Dismantle) { Notify("You can't do that"); yield break; }
        Selection.Type = 2;
        Selection.Depth = middleDepth;
        Selection.Angle = 0;
        center = c;
        radius = targetRadius = halfWidth;
        IsActive = true;
        locked = true;
        Analyze();
        if (pieces.Count == 0 || !Net.Released() || !Net.Dismantle || !Owner.Access(center, Area().Reach, false, false))
        {
            if (problems.Count > 0) Notify(problems[0]);
            // Unlike OpenWithArea, a failed check closes the selection and drops the picker state.
            Close();
            Picker.Forget();
            yield break;
        }

        SynchronizeConfirmation();
        // No second window while one of ours or another popup is already up.
        if (Confirming || UnifiedPopup.IsVisible()) yield break;
        Confirming = true;
        var question = string.Format(Text.T("Dismantle {0} pieces?"), pieces.Count);
        VanillaConfirmation.Open(question, () =>
        {
            Confirming = false;
            // Started on the plugin instance because the callback runs outside this coroutine.
            Plugin.Instancia.StartCoroutine(BindAndCount());
        }, () =>
        {
            Confirming = false;
            Close(); // Close releases the area without creating a request
            Picker.Forget();
            Tools.Choose("Architect: Select build");
        });
    }

    private static IEnumerator BindAndCount()
    {
        yield return CreateRequest();
        // CreateRequest may return without linking (already running, or no bench); then the
        // selection closes instead of counting down.
        if (!locked || !BenchRequest.IsDismantle(BuildBench.Active)) { Close(); yield break; }
        yield return Countdown();
    }

    /// <summary>Locks the selection to the area of a received request.</summary>
    internal static void LockRequest(Vector3 point, float size)
    {
        // No permission check and no window here: the area is only fixed and analyzed.
        center = point;
        radius = targetRadius = size;
        locked = true;
        IsActive = true;
        Analyze();
    }

    /// <summary>Opens a dismantle request selected by another player and asks for confirmation.</summary>
    internal static void OpenRequest(Vector3 point, float size)
    {
        // Ignored while an operation or countdown is running.
        if (working || counting) return;
        if (!Net.Released() || !Net.Dismantle) { Notify("You can't do that"); return; }
        SynchronizeConfirmation();

        var bench = BuildBench.Active;
        var requestZdo = bench != null ? bench.GetComponent<ZNetView>() : null;
        // When Picker.UnfilteredRequest holds for the bench's ZDO and this point, the player is
        // told to pick again and nothing gets locked.
        if (requestZdo != null && requestZdo.IsValid() && Picker.UnfilteredRequest(requestZdo.GetZDO(), point))
        {
            Notify("Select the build again with the pipette.");
            return;
        }

        center = point;
        radius = targetRadius = size;
        locked = true;             // the request already sent could not be reopened with a different center or radius
        IsActive = true;
        Analyze();
        // Accepting the prompt goes straight to Countdown, without CreateRequest.
        Prompt();
    }

    internal static void CancelRequest()
    {
        // Close clears IsActive, which Countdown tests each second, so a countdown in progress
        // ends without executing.
        abort = true;
        counting = false;
        Close();
    }

    /// <summary>Switching function cancels the dismantling and its link, unless pieces are already
    /// being taken out.</summary>
    internal static void CancelOnSwitchFunction()
    {
        // Once pieces are being taken out, the operation runs to its end and the switch is
        // ignored.
        if (takingOut) return;
        abort = true;
        counting = false;
        BenchRequest.CancelDismantleLink();
        Close();
    }

    private static IEnumerator Countdown()
    {
        counting = true;
        Plugin.Dizer($"Dismantle confirmed: {pieces.Count} pieces; 3-second countdown started.");
        // Counts 3, 2, 1 with one-second waits, and seconds reads 3 until the first wait ends.
        seconds = 3;
        while (seconds >= 1)
        {
            // Tested before each wait; a close during the last second is caught by the IsActive
            // test after the loop.
            if (!IsActive) { counting = false; yield break; }
            yield return new WaitForSeconds(1f);
            seconds--;
        }
        seconds = 0;
        counting = false;
        // Execute runs as a coroutine of its own, so counting is already false when it starts.
        if (IsActive) Plugin.Instancia.StartCoroutine(Execute());
    }

    /// <summary>Seconds left in the countdown, or -1 when none is running.</summary>
    internal static int Countdown_() => counting ? seconds : -1;

    /// <summary>True while the point is within the area's reach plus a small margin.</summary>
    internal static bool InCircle(Vector3 p)
    {
        float dx = p.x - center.x;
        float dz = p.z - center.z;
        // Compares squared horizontal distances against (Reach + 2)², which avoids a square root
        // and ignores height; with Reach 5 a point 6 m away counts and one 7.5 m away does not.
        float reach = Area().Reach + 2f;
        return dx * dx + dz * dz <= reach * reach;
    }

    internal static void Update()
    {
        // Runs before the guards, so a window closed elsewhere is noticed even while nothing is
        // selected.
        SynchronizeConfirmation();
        // During an operation or request creation the selection is frozen.
        if (!IsActive || working || creatingRequest) return;
        if (Player.m_localPlayer == null) { Close(); return; }
        // When Plugin.ComMartelo fails, the ring is hidden but the selection stays open.
        if (!Plugin.ComMartelo()) { Ring.Hide(); return; }

        // Back key or Escape, except during the countdown: a linked area also loses its bench link
        // first, and only then is a notice shown.
        if (!counting && Plugin.UiLivre() && (Input.GetKeyDown(Plugin.TeclaVoltar.Value) || Input.GetKeyDown(KeyCode.Escape)))
        { bool wasLinked = locked; if (wasLinked) BenchRequest.CancelDismantleLink(); Close(); Tools.CancelSelection(); if (wasLinked) Notify("Dismantle area canceled."); return; }
        // Eases at no less than 20 m/s and at 12 times the gap per second for large gaps; from 3
        // to 9 the speed is max(20, 72) = 72, about 1.2 m per frame at 60 fps.
        radius = Mathf.MoveTowards(radius, targetRadius, Time.deltaTime * Mathf.Max(20f, Mathf.Abs(targetRadius - radius) * 12f));
        // Drawn every frame, including while locked or counting down.
        Selection.Show(center, radius, true);

        // during the countdown the wheel is left to the game
        if (counting) return;

        // marked area: position and radius stay fixed
        if (locked) return;

        if (!Plugin.UiLivre()) return;

        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        float wheelSlack = Plugin.Roda();
        // Each notch or key press moves the target by 0.5 m, or 2 m with Shift.
        float step = shift ? 2f : 0.5f;
        // Selection.Keys receives the signed wheel step, and its result, together with the up and
        // down keys, decides whether the target grows or shrinks.
        float area = Selection.Keys(wheelSlack > 0f ? step : (wheelSlack < 0f ? -step : 0f));
        if (area > 0f || Input.GetKeyDown(Plugin.TeclaSubir.Value)) targetRadius += step;
        // Shrinking stops at 1 m: a target of 1.5 with a Shift step of 2 becomes 1.
        if (area < 0f || Input.GetKeyDown(Plugin.TeclaDescer.Value)) targetRadius = Mathf.Max(1f, targetRadius - step);

        if (!locked && GameCamera.instance != null)
        {
            var t = GameCamera.instance.transform;
            // The center follows the camera ray up to 120 m against these layers; without a hit it
            // keeps its last position.
            if (Physics.Raycast(t.position, t.forward, out var hit, 120f, LayerMask.GetMask("terrain", "piece", "Default", "static_solid"))) center = hit.point;
        }

        // Throttled because Analyze scans every piece and every collider of the selection.
        if (Time.time >= next) { next = Time.time + 0.25f; Analyze(); }

        if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(Plugin.TeclaConfirmar.Value))
        {
            // locks in exactly what the ring just showed: same frame, same target radius
            radius = targetRadius;
            // Analyzed at the final radius, so the checks below see exactly what gets locked.
            Analyze();
            if (pieces.Count == 0 || !Net.Released() || !Net.Dismantle || !Owner.Access(center, Area().Reach, false, false))
            { if (problems.Count > 0) Notify(problems[0]); return; }
            locked = true;
            // locked is set before the coroutine starts, so following frames return early.
            Plugin.Instancia.StartCoroutine(CreateRequest());
        }
    }

    private static void SynchronizeConfirmation()
    {
        // The confirmation window may have been closed elsewhere.
        if (Confirming && !VanillaConfirmation.IsOpenNow) Confirming = false;
    }

    /// <summary>
    /// Accepting starts the countdown; declining only clears Confirming and leaves the area locked.
    /// </summary>
    private static void Prompt()
    {
        SynchronizeConfirmation();
        if (Confirming || UnifiedPopup.IsVisible()) return;
        Confirming = true;
        VanillaConfirmation.Open($"Dismantle the {pieces.Count} selected pieces?", () =>
        {
            Confirming = false;
            Plugin.Instancia.StartCoroutine(Countdown());
        }, () => Confirming = false);
    }

    private static void CloseConfirmation()
    {
        Confirming = false;
        VanillaConfirmation.Close();
    }

    private static void Notify(string text)
    {
        lowerNotice = text;
        // Unscaled time, so notices expire even when the time scale is zero.
        noticeUntil = Time.unscaledTime + 7f;
        Plugin.Dizer(text);
    }

    internal static void OnGUI()
    {
        // A recent notice takes the place of the progress bar.
        if (Time.unscaledTime < noticeUntil && !string.IsNullOrEmpty(lowerNotice)) DrawSmallNotice(lowerNotice!);
        else if (working) DrawSmallProgress();

        // The rest only applies while our confirmation window is open.
        if (!Confirming) return;
        // The confirmation window does not outlive the selection.
        if (!IsActive || Player.m_localPlayer == null) CloseConfirmation();
    }

    private static void DrawSmallProgress()
    {
        ProgressoObraUI.Desenhar(progress, totalProgress, "Dismantling");
    }

    private static void DrawSmallNotice(string text)
    {
        text = Text.T(text);
        // Built lazily because GUI.skin can only be read inside OnGUI.
        noticeStyle ??= new GUIStyle(GUI.skin.label)
        { fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = true,
          normal = { textColor = new Color(0.96f, 0.93f, 0.83f) } };
        var old = GUI.matrix;
        // Scales up for screens taller than 1080 pixels and never down: 2160 gives 2, 720 keeps 1.
        float scale = Mathf.Max(1f, Screen.height / 1080f);
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
        try
        {
            float sw = Screen.width / scale, sh = Screen.height / scale;
            // Width is at most 500 units and leaves 16 units on each side of narrow screens;
            // height fits the wrapped text, clamped to 32–120.
            float w = Mathf.Min(500f, sw - 32f), h = Mathf.Clamp(noticeStyle.CalcHeight(new GUIContent(text), w), 32f, 120f);
            // Centered horizontally, with its bottom edge 60 units above the bottom of the screen.
            GUI.Label(new Rect((sw - w) / 2f, sh - 60f - h, w, h), text, noticeStyle);
        }
        finally { GUI.matrix = old; }
    }

    /// <summary>
    /// Returns a message when a bench is missing, or null, which callers treat as no problem.
    /// </summary>
    private static string? BenchAbsent(List<Piece> selected)
        => DismantleBenches.Message(selected, Build.Name);

    /// <summary>Whether a piece can be taken down by this operation.</summary>
    private static bool Removable(Piece p)
    {
        if (BuildBench.Eh(p) || BenchRequest.IsDismantle(p)) return false; // benches are never taken down
        if (p == null || !p.IsPlacedByPlayer() || !p.m_canBeRemoved) return false;
        if (p.GetComponent<Ship>() != null || p.GetComponent<Vagon>() != null) return false;
        // Owner.BlueprintPart or Owner.DemolishAsAdmin has to accept the piece, and the local
        // player must exist.
        if (Player.m_localPlayer == null || (!Owner.BlueprintPart(p) && !Owner.DemolishAsAdmin(p))) return false;
        // The last test uses the current area shape, so ExecuteFlow's recheck fails for pieces no
        // longer inside it.
        return Area().Contains(p.transform.position.x, p.transform.position.z);
    }

    private static void Sum(List<Piece> l, Dictionary<string, int> mat, Dictionary<string, GameObject> prefabs, List<ItemDrop.ItemData>? items)
    {
        // Amounts add up per item name across all pieces, e.g. two pieces returning 2 wood each
        // give 4; chest contents are collected only when items is not null, and per-piece calls
        // pass null.
        foreach (var p in l)
        {
            foreach (var r in p.m_resources)
            {
                // Resources without an item, not recoverable, or with no amount return nothing.
                if (r.m_resItem == null || !r.m_recover || r.m_amount <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                mat.TryGetValue(name, out int t);
                mat[name] = t + r.m_amount;
                prefabs[name] = r.m_resItem.gameObject;
            }
            if (p.GetComponentInChildren<Container>() is { } c && c.GetInventory() is { } iv && items != null)
                foreach (var it in iv.GetAllItems()) items!.Add(it);
        }
    }

    /// <summary>How many stacks the recovered materials take up if stored right away.</summary>
    private static int Piles(Dictionary<string, int> mat, Dictionary<string, GameObject> prefabs, int items)
    {
        // Each chest item counts as one stack of its own.
        int n = items;
        foreach (var kv in mat)
        {
            var id = prefabs[kv.Key].GetComponent<ItemDrop>();
            // Ceiling division by the stack size, assuming 50 when the prefab has no ItemDrop: 120
            // wood with a cap of 50 gives (120 + 49) / 50 = 3 stacks.
            int cap = id != null ? Mathf.Max(1, id.m_itemData.m_shared.m_maxStackSize) : 50;
            n += (kv.Value + cap - 1) / cap;
        }
        return n;
    }

    /// <summary>The chest piece used for the new destination chests.</summary>
    private static Piece? ChestPiece() => BauDaObra.PecaComum()?.gameObject.GetComponent<Piece>();

    /// <summary>Wood needed per chest and which item it is, read from the prefab itself.</summary>
    private static int WoodPerChest(Piece chest, out string woodName)
    {
        // The first resource with a positive amount is taken as the wood; with none the cost is 0
        // and the default name stays.
        woodName = "$item_wood";
        foreach (var r in chest.m_resources)
            if (r.m_resItem != null && r.m_amount > 0) { woodName = r.m_resItem.m_itemData.m_shared.m_name; return r.m_amount; }
        return 0;
    }

    /// <summary>Collects the pieces in the area and works out the problems, the chests needed and the summary.</summary>
    private static void Analyze()
    {
        problems.Clear();
        pieces.Clear();
        var pl = Player.m_localPlayer;
        // Without a bench it returns early with pieces empty and the other results from the
        // previous run.
        if (!BuildBench.Available()) { problems.Add("Use a construction bench of yours."); return; }

        var all = new List<Piece>();
        // Gathers pieces at any distance, then keeps only those that pass Removable and
        // Picker.Accepted.
        Piece.GetAllPiecesInRadius(center, float.MaxValue, all);
        foreach (var p in all) if (Removable(p) && Picker.Accepted(center, p)) pieces.Add(p);

        // Runs after pieces is filled because it reads their colliders.
        PrepareDestinationChests(pl);

        // Asks the server again, so a later pass can succeed.
        if (!Net.Released() || !Net.Dismantle) { problems.Add("server has not released it"); Net.Ask(); }
        if (Vector3.Distance(pl.transform.position, center) > 60f) problems.Add("get closer (within 60 m)");
        if (!Owner.Access(center, Area().Reach, false, false)) problems.Add("the area has a ward that is not yours");
        if (pieces.Count == 0) problems.Add("no player build in the circle");
        if (BenchAbsent(pieces) is { } ausente) problems.Add(ausente);

        var ch = ChestPiece();
        // An early return here leaves chestsNeeded and summary from the previous run.
        if (ch == null) { problems.Add("the game does not have " + ChestPrefab); return; }

        var inv = new Dictionary<string, int>();
        var obj = new Dictionary<string, GameObject>();
        var itens = new List<ItemDrop.ItemData>();
        Sum(pieces, inv, obj, itens);

        string woodName;
        int cost = WoodPerChest(ch, out woodName);
        const int chestSacos = 10; // standard wood chest size (stacks)
        inv.TryGetValue(woodName, out int wood);

        empties = NearbyVoids(pl);
        // Free slots in existing destinations are subtracted from the chest item count, which can
        // go negative and offset material stacks: 30 items and 25 free slots leave 5.
        chestsNeeded = Chests(inv, obj, itens.Count - Slots(empties), woodName, cost, chestSacos);

        groundNotice = "";
        // Chests the wood can pay for, counting recovered and carried wood, with Max guarding a
        // zero cost: 15 + 5 wood at 10 per chest gives 2.
        int carriable = (wood + pl.GetInventory().CountItems(woodName)) / Mathf.Max(1, cost);
        if (carriable < chestsNeeded)
        {
            groundNotice = carriable == 0
                ? "no wood for chests: everything stays on the ground"
                : "wood only for " + carriable + " chest(s): the rest stays on the ground";
            problems.Add("Get enough wood for the chests before dismantling.");
        }

        var sb = new System.Text.StringBuilder();
        // Invariant culture keeps the number formatting the same in every locale.
        sb.Append(string.Format(CultureInfo.InvariantCulture, "radius {0:0} m, {1} pieces, {2} chest items → {3} new chest(s)\n", radius, pieces.Count, itens.Count, chestsNeeded));
        var mats = new List<string>();
        foreach (var kv in inv) mats.Add(Build.Name(kv.Key) + " " + kv.Value);
        mats.Sort(StringComparer.CurrentCulture);
        back = string.Join(", ", mats.ToArray());
        sb.Append("returns: " + back);
        if (groundNotice.Length > 0) sb.Append("\n<color=orange>" + groundNotice + "</color>");
        summary = sb.ToString();
    }

    private static List<Container> NearbyVoids(Player pl)
    {
        // Keeps player-placed blueprint chests of the chest prefab that are not in use, lie
        // outside the selection volumes, are within Plugin.RaioBau of the bench and pass
        // BauDaObra.Eh.
        var l = new List<Container>();
        if (pl == null) return l;
        var all = new List<Piece>();
        Piece.GetAllPiecesInRadius(center, float.MaxValue, all);
        foreach (var p in all)
        {
            if (p == null || !p.IsPlacedByPlayer()) continue;
            if (!Owner.BlueprintPart(p)) continue;
            var c = p.GetComponentInChildren<Container>();
            if (c == null || c.GetInventory() == null || c.IsInUse()) continue;
            if (Utils.GetPrefabName(p.gameObject) != ChestPrefab) continue;
            // Only a chest outside the dismantled volume is a destination.
            if (!ChestLocationSearch.Outside(p.transform.position, chestVolumes, 1.5f)) continue;
            // Without an active bench no chest qualifies.
            if (BuildBench.Active == null || Vector3.Distance(c.transform.position, BuildBench.Active!.transform.position) > Plugin.RaioBau.Value) continue;
            if (BauDaObra.Eh(c)) l.Add(c);
        }
        // Sorted by squared distance from the bench, or from the player when there is no bench.
        Vector3 origin = BuildBench.Active != null ? BuildBench.Active!.transform.position : pl.transform.position;
        l.Sort((a, b) =>
        {
            return (a.transform.position - origin).sqrMagnitude.CompareTo((b.transform.position - origin).sqrMagnitude);
        });
        return l;
    }

    /// <summary>Free slots across a set of chests.</summary>
    private static int Slots(List<Container> l) { int n = 0; foreach (var c in l) n += c.GetInventory().GetEmptySlots(); return n; }

    /// <summary>How many new chests are needed: simulates the packing, with the wood each new chest costs
    /// taken from the recovered materials first.</summary>
    private static int Chests(Dictionary<string, int> mat, Dictionary<string, GameObject> prefabs, int items, string woodName, int cost, int freeSlots)
    {
        // Tries 0 to 99 new chests, paying n × cost out of the recovered wood, and returns the
        // first n whose n × freeSlots covers the stacks; with 60 wood, cost 10, a stack size of
        // 50, 25 items and 10 slots, 2 chests give 26 > 20 and 3 give 26 ≤ 30, so 3.
        mat.TryGetValue(woodName, out int wood);
        for (int n = 0; n < 100; n++)          // wood has to be paid into each chest here as well
        {
            var left = new Dictionary<string, int>(mat);
            if (wood > 0) left[woodName] = Mathf.Max(0, wood - n * cost);
            // Wood that is fully spent is removed so it takes no stack; a negative item count with
            // nothing else returns 0 at once.
            if (left.ContainsKey(woodName) && left[woodName] == 0) left.Remove(woodName);
            if (n * freeSlots >= Piles(left, prefabs, items)) return n;
        }
        // 100 is the cap when no count fits.
        return 100;
    }
    /// <summary>Works out the direction of the new chests and the volumes they must keep clear of.</summary>
    private static void PrepareDestinationChests(Player pl)
    {
        if (!locked && pl != null)
        {
            chestsDirection = pl.transform.position - center;
            chestsDirection.y = 0;
            // A player standing on the center falls back to world forward, so Normalize never gets
            // a zero vector.
            if (chestsDirection.sqrMagnitude < .01f) chestsDirection = Vector3.forward;
            chestsDirection.Normalize();
        }
        chestLimit = 0;
        bool usouPrimeiro = true;
        chestVolumes.Clear();
        foreach (var p in pieces)
        {
            if (p == null) continue;
            // The first piece seeds the bounds with zero size, and later ones extend them.
            if (usouPrimeiro) { chestsArea = new(p.transform.position, Vector3.zero); usouPrimeiro = false; }
            else chestsArea.Encapsulate(p.transform.position);
            chestLimit = Mathf.Max(chestLimit, Vector3.Dot(p.transform.position - center, chestsDirection));
            foreach (var col in p.GetComponentsInChildren<Collider>())
            {
                if (col.isTrigger) continue;
                var b = col.bounds;
                chestVolumes.Add(b);
                chestsArea.Encapsulate(b);
                // Projects the bounds center onto the direction and adds the extents weighted by
                // its components; facing +x with a center 4 m ahead and x extent 1.5 gives 5.5.
                float item = Vector3.Dot(b.center - center, chestsDirection) + Mathf.Abs(chestsDirection.x) * b.extents.x + Mathf.Abs(chestsDirection.z) * b.extents.z;
                chestLimit = Mathf.Max(chestLimit, item);
            }
        }
        // Nothing selected: the area itself bounds the chests.
        if (usouPrimeiro) chestsArea = new(center, new Vector3(Area().Reach * 2f, 1f, Area().Reach * 2f));
    }

    /// <summary>Stores what the removed pieces returned; the wood first pays off the new chests.</summary>
    private static void StoreRecovered(Dictionary<string, int> mat, Dictionary<string, GameObject> prefabs, List<Inventory> newItems, List<ItemDrop.ItemData> pendingItems, string wood)
    {
        // Iterates over a copy of the keys because entries are removed, so each call empties mat
        // and later calls add only newly returned materials.
        foreach (string name in new List<string>(mat.Keys))
        {
            int qtd = mat[name];
            mat.Remove(name);
            if (name == wood)
            {
                // Wood first pays the debt: with 20 owed, 15 returned wood is all withheld; a
                // later 8 pays the last 5 and stores 3.
                int out_ = Mathf.Min(qtd, chestsDebt);
                chestsDebt -= out_;
                qtd -= out_;
            }
            if (qtd <= 0) continue;
            var it = prefabs[name].GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = prefabs[name];
            it.m_stack = qtd;
            // Whatever does not fit goes to the pending list for extra chests or the ground.
            var sobra = StoreInChests.Transfer(newItems, it);
            if (sobra is not null) pendingItems.Add(sobra);
        }
    }

    /// <summary>Short status line; only shows the first problem while pieces are selected.</summary>
    internal static string Line()
    {
        // Nothing is shown during a notice, an operation, a countdown or a locked area; the orange
        // first problem appears only when pieces exist.
        if (Time.unscaledTime < noticeUntil && !string.IsNullOrEmpty(lowerNotice)) return "";
        if (working) return "";
        if (counting) return "";
        if (locked) return "";
        if (problems.Count > 0 && pieces.Count > 0) return "<color=orange>" + problems[0] + "</color>";
        return "";
    }

    internal static string Hud()
    {
        var sb = new System.Text.StringBuilder("<b>Architect: DISMANTLE</b>\n");
        if (working)
        {
            sb.Append("dismantling...");
            return sb.ToString();
        }
        sb.Append(summary).Append('\n');
        foreach (var problem in problems) sb.Append("<color=red>• " + problem + "</color>\n");
        sb.Append(locked ? "area marked: confirm in the window\n" : "<color=lime>click to mark and confirm</color>\n");
        sb.Append("scroll: radius (Shift: faster)");
        return sb.ToString();
    }

    /// <summary>Looks for up to n spots for new chests near the bench and adds them to places.</summary>
    private static IEnumerator Places(int n, List<Vector3> places)
    {
        // The player is captured so the search stops if the local player changes, as well as on
        // abort, a missing bench or a server withdrawal.
        var pl = Player.m_localPlayer;
        var result = new ChestLocationSearch.Result();
        yield return ChestLocationSearch.NearBench(ChestPiece(), BuildBench.Active != null ? BuildBench.Active.transform.position : center, center, chestVolumes, Build.Mar, n, places,
            () => abort || Player.m_localPlayer != pl || !BuildBench.Available() || !Net.Dismantle, PostoDaObra.Bom, result);
        Plugin.Dizer($"Chest search: {places.Count}/{n} reserved; {result.Candidates} spots, up to {result.Distance.ToString("0.0", CultureInfo.InvariantCulture)} m from the center.");
    }

    /// <summary>Runs the dismantling; an error ends it with a notice instead of leaving it half done silently.</summary>
    private static IEnumerator Execute()
    {
        // MoveNext runs inside try/catch because C# forbids yield return inside a try that has a
        // catch, so the yield sits outside it.
        var flow = ExecuteFlow();
        try
        {
            while (true)
            {
                object current;
                try
                {
                    if (!flow.MoveNext()) yield break;
                    current = flow.Current;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(e.ToString());
                    Notify("You can't do that");
                    yield break;
                }
                yield return current;
            }
        }
        finally { (flow as IDisposable)?.Dispose(); }
    }

    private static IEnumerator ExecuteFlow()
    {
        working = true;
        progress = 0;
        totalProgress = pieces.Count;
        abort = false;

        // Chests placed by this operation; if it ends before anything is removed, the ones still empty
        // are taken down again.
        var reservedChests = new List<Container>();
        // Becomes true just before removal; while it is false, the finally block takes down
        // reserved chests that are still empty.
        bool succeeded = false;
        try
        {
        var pl = Player.m_localPlayer;
        // The creator id used to find the chests this operation places.
        long me = Owner.FromBuild();
        Net.Ask();
        float ate = Time.time + 5f;
        while (!Net.Responded && Time.time < ate) yield return null;
        // Analyzed again because the scene can change during the countdown.
        Analyze();
        // Server problems are shown as the generic refusal.
        if (problems.Count > 0) { Notify(problems[0].StartsWith("server") ? "You can't do that" : problems[0]); yield break; }
        foreach (var p in pieces)
        {
            var cp = p.GetComponentInChildren<Container>();
            if (cp != null && cp.IsInUse()) { Notify("Do not interact with the chests during dismantling. Close them and confirm again."); yield break; }
        }
        if (abort || !Net.Released() || !Net.Dismantle) { Notify("You can't do that"); yield break; }
        // the list sent is the one the server has to confirm
        var ordenadas = new List<Piece>(pieces);
        // Sends the ordered list and waits up to 8 seconds; ConsumirDesmonte decides from the
        // reply, a timeout included.
        string orderKey = Gate.PedirDesmonte(center, Area().Reach, ordenadas);
        float answerUntil = Time.time + 8f;
        while (!Gate.RespondeuDesmonte(orderKey) && Time.time < answerUntil) yield return null;
        if (!Gate.ConsumirDesmonte(orderKey, center, Area().Reach, ordenadas, out string reason))
        { Plugin.Dizer("dismantle refused: " + reason); Notify("You can't do that"); yield break; }

        if (BenchAbsent(ordenadas) is { } ausente) { Notify(ausente); yield break; }

        var chest = ChestPiece();
        int cost = WoodPerChest(chest, out string wood);
        // Working copy, since Analyze and Close clear pieces.
        var pecas = new List<Piece>(pieces);
        Build.ClearMarks();

        var destinos = new List<Vector3>();
        yield return Places(chestsNeeded, destinos);
        if (destinos.Count < chestsNeeded) { Notify("Not enough dry, supported space found in the loaded area. The build was preserved."); yield break; }
        if (abort || !Net.Released() || !Net.Dismantle) yield break;

        // A new chest goes on each reserved spot; it is looked for on the next frame.
        foreach (var d in destinos)
        {
            var rot = PostoDaObra.Olhar(center, d);
            // The chest is placed now and searched for next frame within 0.6 m: created by this
            // player, empty and not yet reserved.
            Owner.PlaceAs(() => pl.PlacePiece(chest, d, rot, false, false));
            yield return null;
            var around = new List<Piece>();
            Piece.GetAllPiecesInRadius(d, .6f, around);
            Container? manager = null;
            foreach (var p in around)
            {
                if (p == null || p.GetCreator() != me || Utils.GetPrefabName(p.gameObject) != ChestPrefab) continue;
                var c = p.GetComponentInChildren<Container>();
                if (c != null && c.GetInventory().NrOfItems() == 0 && !reservedChests.Contains(c)) { manager = c; break; }
            }
            // The empty chests already placed are taken down by the finally block.
            if (manager == null) { Notify("Could not prepare all the chests; the build was preserved."); yield break; }
            BauDaObra.Marcar(manager);
            reservedChests.Add(manager);
        }
        // Chests inside the selection are never destinations.
        var ofTarget = new HashSet<Container>();
        foreach (var p in pecas)
        {
            if (p == null) continue;
            var manager = p.GetComponentInChildren<Container>();
            if (manager != null) ofTarget.Add(manager);
        }

        var newItems = new List<Inventory>(); // copies of the destinations, to test that everything fits
        var candidates = NearbyVoids(pl);
        // Chests from the selection are dropped, and every reserved chest is added once.
        candidates.RemoveAll(ofTarget.Contains);
        foreach (var r in reservedChests) if (!candidates.Contains(r)) candidates.Add(r);
        foreach (var c in candidates)
        {
            var iv = c.GetInventory();
            // Each destination's inventory is saved and loaded into a scratch inventory of the
            // same size, so the fit test leaves the real chests untouched.
            var sim = new Inventory("Check", null, iv.GetWidth(), iv.GetHeight());
            var zp = new ZPackage();
            iv.Save(zp);
            sim.Load(new ZPackage(zp.GetArray()));
            newItems.Add(sim);
        }
        var mat = new Dictionary<string, int>();
        var matPrefabs = new Dictionary<string, GameObject>();
        var itens = new List<ItemDrop.ItemData>();
        Sum(pecas, mat, matPrefabs, itens);

        mat.TryGetValue(wood, out int woodQtd);
        // The wood the new chests cost is subtracted before the test: 35 wood and 3 chests at 10
        // leave 5.
        mat[wood] = Mathf.Max(0, woodQtd - reservedChests.Count * cost);
        foreach (var kv in mat)
        {
            if (kv.Value <= 0) continue;
            var it = matPrefabs[kv.Key].GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_stack = kv.Value;
            // A remainder stops before anything is removed, and the empty reserved chests are
            // taken down.
            if (StoreInChests.Transfer(newItems, it) is not null) { Notify("Not enough capacity in the chests; the build was preserved."); yield break; }
        }
        foreach (var it in itens)
        {
            if (StoreInChests.Transfer(newItems, it) is not null) { Notify("Not enough capacity for the chest items; the build was preserved."); yield break; }
        }

        // Last check before anything is removed.
        if (abort || !Net.Released() || !Net.Dismantle) { yield break; }
        foreach (var p in pecas)
        {
            // A piece that is gone or no longer removable means the selection changed since it was
            // confirmed.
            if (p == null || !Removable(p)) { Notify("The selection changed; confirm the dismantling again."); yield break; }
            var cp = p.GetComponentInChildren<Container>();
            if (cp != null && cp.IsInUse()) { Notify("Close the chests before dismantling."); yield break; }
        }

        // From here on, the new chests stay even if the operation stops.
        succeeded = true;
        takingOut = true;

        // Ownership of the selected chests, so their contents can be moved out.
        foreach (var p in pecas)
        {
            var zdo = p.GetComponentInParent<ZNetView>();
            // Only pieces holding a container are claimed, so their contents can be moved.
            if (zdo != null && p.GetComponentInChildren<Container>() != null) zdo.ClaimOwnership();
        }

        // Existing empty chests of the player near the bench also receive the loot.
        var realDestinations = NearbyVoids(pl);
        realDestinations.RemoveAll(c => reservedChests.Contains(c) || ofTarget.Contains(c));
        foreach (var c in realDestinations)
        {
            var z = c.GetComponentInParent<ZNetView>();
            if (z != null && z.IsValid()) z.ClaimOwnership();
        }

        // A frame passes before ownership is checked below.
        yield return null;

        var novosIv = new List<Inventory>();
        foreach (var c in realDestinations)
        {
            var zc = c.GetComponentInParent<ZNetView>();
            if (zc == null || !zc.IsValid() || !zc.IsOwner() || c.IsInUse() || !BauDaObra.Eh(c)) continue; // never store into a chest in use or not owned here
            novosIv.Add(c.GetInventory());
        }
        // Reserved chests join the destinations without the ownership check.
        foreach (var c in reservedChests)
            if (c != null && !novosIv.Contains(c.GetInventory())) novosIv.Add(c.GetInventory());
        realDestinations = new List<Container>(realDestinations);
        realDestinations.AddRange(reservedChests);
        var pendingItems = new List<ItemDrop.ItemData>();
        int containerItems = 0;
        // Leftovers are dropped at the first reserved spot, or at the player without one.
        Vector3 fruitPlace = destinos.Count > 0 ? destinos[0] : pl.transform.position;
        // What the selected chests held goes into the destinations first.
        foreach (var p in pecas)
        {
            var cp = p.GetComponentInChildren<Container>();
            if (cp == null || cp.GetInventory() == null || cp.GetInventory().NrOfItems() == 0) continue;
            var cz = cp.GetComponentInParent<ZNetView>();
            // All owners are checked before any chest is emptied; succeeded is already true, so
            // the new chests stay.
            if (cz == null || !cz.IsOwner()) { Notify("another player has a chest from the circle open, try again"); yield break; }
        }
        // Every chest's owner is checked above before any chest is emptied, so a refusal loses nothing.
        foreach (var p in pecas)
        {
            var cp = p.GetComponentInChildren<Container>();
            if (cp == null || cp.GetInventory() == null || cp.GetInventory().NrOfItems() == 0) continue;
            var itensInternos = new List<ItemDrop.ItemData>();
            // Cloned before RemoveAll so the copies outlive the clearing.
            foreach (var it in cp.GetInventory().GetAllItems()) itensInternos.Add(it.Clone());
            cp.GetInventory().RemoveAll();
            foreach (var it in itensInternos)
            {
                var sobra = StoreInChests.Transfer(novosIv, it);
                if (sobra is not null) pendingItems.Add(sobra);
            }
        }
        // Materials returned by the pieces; their wood first pays for the new chests.
        Dictionary<string, int> storedFromPieces = new();
        var prefabs = new Dictionary<string, GameObject>();
        // The debt is the wood of every planned chest; StoreRecovered pays it from returned wood.
        chestsDebt = chestsNeeded * cost; // the wood these new chests need
        Plugin.Dizer($"dismantling {pecas.Count} pieces...");
        // Highest first, so upper pieces go before what supports them; a null piece sorts as
        // height 0.
        pecas.Sort((a, b) => (b != null ? b.transform.position.y : 0).CompareTo(a != null ? a.transform.position.y : 0));
        Holding = true;
        var sairam = new List<Piece>();
        foreach (var p in pecas)
        {
            // removal waits while the player is too far away
            while (Player.m_localPlayer != null && !abort && Net.Released() && Net.Dismantle && Vector3.Distance(Player.m_localPlayer.transform.position, center) > 80f)
                yield return new WaitForSeconds(1f);
            if (Player.m_localPlayer == null) yield break;
            // Abort or a server withdrawal leaves the loop, but the storing and finishing steps
            // below still run.
            if (abort || !Net.Released() || !Net.Dismantle) { abort = true; break; }
            if (p == null) continue;

            // Removed without effects; a piece without WearNTear is destroyed directly.
            var pieceMat = new Dictionary<string, int>();
            var one = new List<Piece>();
            one.Add(p);
            // Measured before removal, since the piece is gone afterwards.
            Sum(one, pieceMat, prefabs, null);
            var rz = p.GetComponent<ZNetView>();
            // The ZDO is captured first so Build.RemovalConfirmed can check it after the removal.
            var zdoRel = rz != null ? rz.GetZDO() : null;
            var wear = p.GetComponent<WearNTear>();
            if (wear != null) OperationWithoutEffects.Remove(wear);
            else
            {
                var net = p.GetComponent<ZNetView>();
                if (net != null && net.IsValid()) { net.ClaimOwnership(); ZNetScene.instance.Destroy(p.gameObject); }
            }
            // An unconfirmed removal stops the loop as an abort.
            if (!Build.RemovalConfirmed(p, rz, zdoRel)) { abort = true; break; }

            sairam.Add(p);
            progress = sairam.Count;
            foreach (var kv in pieceMat)
            {
                storedFromPieces.TryGetValue(kv.Key, out int old);
                storedFromPieces[kv.Key] = old + kv.Value;
            }
            // a destination that is gone or in use no longer receives anything
            novosIv.RemoveAll(iv => !realDestinations.Exists(c => c != null && !c.IsInUse() && c.GetInventory() == iv));
            // Stores after each piece, so what already came out is in chests if the run stops.
            StoreRecovered(storedFromPieces, prefabs, novosIv, pendingItems, wood);
            while (BuildPace.Removal.Wait(BuildPace.TakeOut)) yield return null;
        }

        yield return new WaitForSeconds(1f);

        // Destinations gone or in use during the wait are dropped.
        novosIv.RemoveAll(iv => !realDestinations.Exists(c => c != null && !c.IsInUse() && c.GetInventory() == iv));
        if (abort)
        {
            Plugin.Dizer($"dismantle stopped at {sairam.Count}/{pecas.Count} pieces; what already came out is in the chests");
            Notify("You can't do that");
        }
        else
        {
            // Unpaid wood comes from the player, capped at what they carry.
            if (chestsDebt > 0)
                pl.GetInventory().RemoveItem(wood, Mathf.Min(pl.GetInventory().CountItems(wood), chestsDebt));
            var salvos = new List<ItemDrop.ItemData>();
            // After a full run every destination is emptied and refilled in sorted order.
            foreach (var iv in novosIv)
            {
                foreach (var it in iv.GetAllItems()) salvos.Add(it.Clone());
                iv.RemoveAll();
            }
            salvos.Sort((a, b) =>
            {
                // Items with a recovered-material prefab come first, then by display name in
                // ordinal order.
                int ce = prefabs.ContainsKey(b.m_shared.m_name).CompareTo(prefabs.ContainsKey(a.m_shared.m_name));
                return ce == 0 ? string.Compare(Build.Name(a.m_shared.m_name), Build.Name(b.m_shared.m_name), StringComparison.Ordinal) : ce;
            });
            foreach (var it in salvos)
            {
                var sobra = StoreInChests.Transfer(novosIv, it);
                if (sobra is not null) pendingItems.Add(sobra);
            }
        }
        // Extra chests are built only after a full run; otherwise pending items go to the ground.
        if (pendingItems.Count > 0 && !abort)
        {
            yield return StoreInExtraChests(pendingItems, novosIv, pl, chest, wood, cost);
        }
        foreach (var it in pendingItems)
        {
            // Dropped 1 m above the spot; containerItems counts the dropped stacks.
            ItemDrop.DropItem(it, it.m_stack, fruitPlace + Vector3.up, Quaternion.identity);
            containerItems++;
        }

        BenchRequest.FinishDismantle();
        Net.Register($"dismantled at ({center.x:0.0}; {center.z:0.0}) radius {radius:0}: {sairam.Count} pieces, {novosIv.Count} chests");

        // Offers to reset the terrain under the removed build.
        if (!abort && sairam.Count > 0)
            TerrainResetAdmin.SuggestAfterDismantle(center, Area().Reach);

        // The completion notice appears only after a full run.
        if (!abort) Notify($"Dismantling complete: {sairam.Count} pieces. {novosIv.Count} chests" + (containerItems > 0 ? $"; {containerItems} stacks of items stayed on the ground." : "."));
        }
        finally
        {
            // Only empty reserved chests owned here are destroyed, so nothing that was stored is
            // lost.
            if (!succeeded) { foreach (var chest in reservedChests) if (chest != null && chest.GetInventory().NrOfItems() == 0) { var chestZ = chest.GetComponentInParent<ZNetView>(); if (chestZ != null && chestZ.IsValid() && chestZ.IsOwner()) ZNetScene.instance.Destroy(chestZ.gameObject); } }
            Holding = false;
            working = false;
            takingOut = false;
            Picker.Forget();
            // Always closes and forgets the picker state, however the flow ended.
            Close();
        }
    }

    /// <summary>Stores a set of items in chests built on the spot. The wood these chests cost is taken first
    /// from the items being stored, then from the destinations and finally from the player.</summary>
    private static IEnumerator StoreInExtraChests(List<ItemDrop.ItemData> pendingItems, List<Inventory> destinations,
        Player pl, Piece model, string wood, int cost)
    {
        // Up to 100 rounds, each placing one chest.
        for (int round = 0; round < 100 && pendingItems.Count > 0; round++)
        {
            // Wood: what the player and the destinations hold plus what is being stored.
            int available = pl.GetInventory().CountItems(wood);
            foreach (var iv in destinations) available += iv.CountItems(wood);
            foreach (var it in pendingItems) if (it.m_shared.m_name == wood) available += it.m_stack;
            // Wood is counted from the player, the destinations and the pending items before any
            // spot is searched.
            if (available < cost) { Notify("Not enough wood to store the leftovers in another chest."); yield break; }

            var places = new List<Vector3>();
            yield return Places(1, places);
            if (places.Count == 0) { Notify("Could not find dry, supported ground for the extra chest in the loaded area."); yield break; }
            if (abort || !Net.Released() || !Net.Dismantle) yield break;

            var pos = places[0];
            // Unlike ExecuteFlow, the new chest is looked for on the same frame; it must pass
            // Owner.Chest and not already be a destination.
            Owner.PlaceAs(() => pl.PlacePiece(model, pos, PostoDaObra.Olhar(center, pos), false, false));
            var around = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, .6f, around);
            Container? manager = null;
            foreach (var p in around)
            {
                if (p != null && Owner.Chest(p) && Utils.GetPrefabName(p.gameObject) == ChestPrefab)
                {
                    var c = p.GetComponentInChildren<Container>();
                    if (c != null && !destinations.Contains(c.GetInventory())) { manager = c; break; }
                }
            }
            if (manager == null) { Notify("Could not create the extra chest."); yield break; }

            // The cost is paid from pending wood first, then from the destinations, then from the
            // player; with cost 10, 4 pending and 3 stored, the player gives 3.
            int custo = cost;
            foreach (var it in pendingItems)
            {
                if (it.m_shared.m_name != wood || custo <= 0) continue;
                int amt = Mathf.Min(custo, it.m_stack);
                it.m_stack -= amt;
                custo -= amt;
            }
            // Stacks emptied by the payment are dropped from the list.
            pendingItems.RemoveAll(it => it.m_stack <= 0);
            foreach (var iv in destinations)
            {
                if (custo <= 0) break;
                int take = Mathf.Min(custo, iv.CountItems(wood));
                iv.RemoveItem(wood, take);
                custo -= take;
            }
            if (custo > 0) pl.GetInventory().RemoveItem(wood, custo);   // whatever is missing comes from the player (was counted)

            BauDaObra.Marcar(manager);
            destinations.Add(manager.GetInventory());

            // Pending items are replaced by what still did not fit, for the next round or the
            // ground.
            var leftovers = new List<ItemDrop.ItemData>();
            foreach (var it in pendingItems)
            {
                var rest = StoreInChests.Transfer(destinations, it);
                if (rest is not null) leftovers.Add(rest);
            }
            pendingItems.Clear();
            pendingItems.AddRange(leftovers);
            yield return null;
        }
    }
}
