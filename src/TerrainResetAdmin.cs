/*
 * Runs an admin-only tool that resets terrain inside a circle to natural ground. Update, while the
 * reset tool is in hand, follows the aimed point and the wheel-set radius and, on confirmation,
 * starts ExecuteProtected; SuggestAfterDismantle offers the same reset after a dismantle. Execute
 * then waits in turn for a network answer, reset ownership and a server gate, rechecking
 * conditions after each wait before it applies the plan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Architect {
  static class TerrainResetAdmin {
    /// <summary>
    /// working marks a running reset and blocks new ones; isActive marks the aiming mode with its
    /// ring.
    /// </summary>
    static bool isActive, working;
    static Vector3 center;
    /// <summary>
    /// Clicks within 0.25 s of opened are ignored; nextNotice limits the busy warning to one per 3
    /// s.
    /// </summary>
    static float radius = 3f, opened, nextNotice;
    /// <summary>
    /// cancel is raised by Close during a run and read through Interrupted; byDismantle lets
    /// Execute continue without the reset tool in hand.
    /// </summary>
    static bool cancel, byDismantle;
    /// <summary>
    /// Bumped by each Close, so a confirmation from Update that is accepted after a Close does
    /// nothing.
    /// </summary>
    static int resetVersion;
    internal static bool Busy { get { return working; } }
    /// <summary>
    /// The offered radius is the least of r, the horizontal distance to the nearest player-placed
    /// piece minus 1 m, and MaxRadius: r 10 with a piece 6 m away gives 5 m, while a piece 1.5 m
    /// away gives 0.5 m, below MinRadius, so no prompt appears.
    /// </summary>
    internal static void SuggestAfterDismantle(Vector3 c, float r) {
      if (!Net.Admin || !Net.Released()) return;
      float building = float.MaxValue; var found = new List<Piece>();
      Piece.GetAllPiecesInRadius(c, float.MaxValue, found);
      foreach (var p in found) if (p != null && p.IsPlacedByPlayer()) { var offset = p.transform.position - c; offset.y = 0; building = Mathf.Min(building, offset.magnitude); }
      float radiusReset = Mathf.Min(Mathf.Min(r, building - 1f), TerrainResetRule.MaxRadius);
      if (radiusReset < TerrainResetRule.MinRadius) { Plugin.Log.LogInfo("Reset after dismantling: build at " + building.ToString("F1") + " m from the center; no prompt"); return; }
      VanillaConfirmation.Open(string.Format(Text.T("Reset the area's terrain ({0} m) too? A backup is saved first."), radiusReset.ToString("F0")), () => {
        if (working) { Plugin.Avisar("Wait for the current operation to finish before resetting the ground."); return; }
        float h; if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(c, out h)) c.y = h;
        string reason = Net.Local ? ValidateLocal(c, radiusReset) : (LoadedArea(c, radiusReset) ? null : "Load the area and its surroundings before resetting.");
        if (reason != null) { Plugin.Avisar(reason); return; }
        // Close runs while working is still false so it does not raise cancel, which is then
        // cleared before the run starts.
        Close(); cancel = false; working = true; byDismantle = true;
        Plugin.Instancia.StartCoroutine(ExecuteProtected(c, radiusReset));
      }, () => {});
    }
    internal static void Close() { resetVersion++; if (working) cancel = true; if (isActive) Ring.Hide(); isActive = false; }

    static bool Interrupted() { return cancel || Player.m_localPlayer == null || Player.m_localPlayer.IsDead(); }
    static bool OtherOperation() { return Build.BusyWithoutReset || Build.Phase != Phase.Idle || Dismantle.IsActive || Dismantle.Busy || BuildUpgrade.Busy || PendingComfort.Busy || ConsertoObra.Ocupada || Transit.IsBusy || Transit.ChoosingReset; }

    /// <summary>
    /// Cell indices times 8 give world positions; every cell needs a ready scene area and a
    /// heightmap, over a radius widened by the largest legacy reset reach.
    /// </summary>
    static bool LoadedArea(Vector3 c, float r) {
      if (ZNetScene.instance == null) return false;
      return TerrainResetRule.LoadedCoverage(c.x, c.z, r, Transit.LargestLegacyRadiusReset(),
        (x, z) => ZNetScene.instance.IsAreaReady(new Vector3(x * 8f, c.y, z * 8f)) && Heightmap.FindHeightmap(new Vector3(x * 8f, 0f, z * 8f)) != null);
    }

    /// <summary>
    /// Returns null when a local reset may proceed, otherwise the message to show.
    /// </summary>
    internal static string ValidateLocal(Vector3 c, float r) {
      if (!Net.Local || !Net.Released() || !Net.Admin) return "Reset is admin only.";
      if (!TerrainResetRule.Valid(c.x, c.z, r) || !Gate.Finita(c) || Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, c) > TerrainResetRule.MaxDistance) return "Invalid or distant area.";
      if (!LoadedArea(c, r)) return "Load the area and its surroundings before resetting. Old modifiers must also be loaded.";
      return null;
    }

    internal static void Update() {
      // While a reset runs, only Escape or the back key act, and Close then requests cancellation.
      if (working) { if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(Plugin.TeclaVoltar.Value)) Close(); return; }
      if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || !Tools.ResetInHand() || !Net.Released() || !Net.Admin) { if (isActive) Close(); return; }
      if (!Build.BusyWithoutReset && (Build.Phase == Phase.Pinned || Build.Phase == Phase.Aiming)) Build.CancelOnSwitchFunction();
      if (OtherOperation()) { Close(); if (Time.unscaledTime >= nextNotice) { nextNotice = Time.unscaledTime + 3f; Plugin.Avisar("Wait for the current operation to finish before resetting the ground."); } return; }
      if (!isActive) { isActive = true; radius = 3f; opened = Time.unscaledTime; Plugin.Dizer("RESET GROUND (ADMIN): aim at the ground, adjust the radius with the wheel and click to confirm."); }
      if (!Plugin.UiLivre()) return;
      if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(Plugin.TeclaVoltar.Value)) { Close(); Tools.CancelSelection(); return; }
      bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
      // A Plugin.Roda value of 1 moves the radius 0.5 m, or 2 m with Shift, clamped to 1–30 m:
      // from 3 m that gives 3.5 or 5 m.
      radius = Mathf.Clamp(radius + Plugin.Roda() * (shift ? 2f : 0.5f), TerrainResetRule.MinRadius, TerrainResetRule.MaxRadius);
      GameCamera cam = GameCamera.instance;
      if (cam == null) return;
      RaycastHit hit;
      if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, TerrainResetRule.MaxDistance, LayerMask.GetMask("terrain"))) { Ring.Hide(); return; }
      center = hit.point; Ring.Show(center, radius, true);
      if (Time.unscaledTime - opened > 0.25f && (Input.GetMouseButtonDown(0) || Input.GetKeyDown(Plugin.TeclaConfirmar.Value))) {
        // The copies keep later aiming from changing the confirmed area.
        Vector3 c = center; float r = radius;
        if (!LoadedArea(c, r)) { Plugin.Avisar("Load the area and its surroundings before resetting."); return; }
        if (Net.Local) { string reason = ValidateLocal(c, r); if (reason != null) { Plugin.Avisar(reason); return; } }
        int version = resetVersion;
        VanillaConfirmation.Open("Reset natural ground in a radius of " + r.ToString("F1") + " m? This removes elevation, cuts and paint. Constructions may lose support. A backup will be saved before the reset.", () => {
          // Time passes while the dialog is open, so the version, working and other operations are
          // checked again.
          if (version != resetVersion || working || OtherOperation()) return;
          cancel = false; working = true;
          Plugin.Instancia.StartCoroutine(ExecuteProtected(c, r));
        }, () => {});
      }
    }

    /// <summary>
    /// Each wait is bounded (5, 2 and 8 s) and may time out; the checks after it decide whether to
    /// go on.
    /// </summary>
    static IEnumerator Execute(Vector3 c, float r) {
      Net.Ask(); float limit = Time.realtimeSinceStartup + 5f;
      while (!Net.Responded && Time.realtimeSinceStartup < limit) yield return null;
      if (Interrupted() || !Net.Released() || !Net.Admin || (!Tools.ResetInHand() && !byDismantle) || OtherOperation() || !LoadedArea(c, r)) yield break;
      Transit.ResetPlan plan = Transit.CaptureReset(c, r);
      Transit.RequestResetOwnership(plan); yield return null;
      limit = Time.realtimeSinceStartup + 2f;
      while (!Transit.HasReset(plan) && Time.realtimeSinceStartup < limit) yield return null;
      if (Interrupted()) yield break;
      if (!Transit.CheckReset(plan)) { Plugin.Avisar("The ground changed or exclusive access could not be obtained."); yield break; }
      var id = Gate.PedirReset(c, r);
      limit = Time.realtimeSinceStartup + 8f;
      while (!Gate.RespondeuReset(id) && Time.realtimeSinceStartup < limit) yield return null;
      if (Interrupted()) yield break;
      string denyReason;
      // All conditions are rechecked just before applying, since state may change during the
      // waits; ConsumirReset is the last gate.
      if ((!Tools.ResetInHand() && !byDismantle) || OtherOperation() || !LoadedArea(c, r) || !Transit.CheckReset(plan) || Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, c) > TerrainResetRule.MaxDistance || !Gate.ConsumirReset(id, c, r, out denyReason)) { Plugin.Avisar("Reset not authorized. The whole area must be on the spawn island and released by the server."); yield break; }
      int n = Transit.ApplyReset(plan);
      Net.Register("ground reset by admin: " + n + " records in radius " + r.ToString("F1") + " m");
      Plugin.Avisar("Ground restored to natural.");
    }
    static IEnumerator ExecuteProtected(Vector3 c, float r) {
      // C# forbids yield return inside a try that has a catch, so only MoveNext and Current are
      // guarded; the outer finally clears the flags and calls Close when the run ends, fails or is
      // disposed.
      IEnumerator inner = Execute(c, r);
      try {
        while (true) {
          object current;
          try {
            if (!inner.MoveNext()) yield break;
            current = inner.Current;
          } catch (Exception e) {
            // An InvalidOperationException shows its own message; other errors show a generic
            // notice.
            Plugin.Log.LogError("Ground reset: " + e); Plugin.Avisar(e is InvalidOperationException ? e.Message : "Reset interrupted. Check the area; the backup is saved before any change.");
            yield break;
          }
          yield return current;
        }
      } finally { working = false; byDismantle = false; Close(); }
    }
  }
}
