/*
 * Pins one blueprint build at a chosen place and rotation, whether chosen by hand, from a schedule
 * entry or for an upgrade replacement, and gates the ground preparation under it. All state is
 * static and describes one current build: the blueprint, anchor, rotation, Phase, the ground plan
 * and the readiness flags. The pinning methods rebuild the file list, find the file, load it, set
 * anchor and rotation, lock the place and call Pin; any Phase other than Pinned afterwards counts
 * as failure. PrepareTerrain first handles the upgrade, obstruction and moved-original cases,
 * often through coroutines that reread the ground and call back into it. Then PrepareBlock must
 * pass and a ramp choice leads to PrepareAfterRead. A saved preparation is identified by
 * PreparationKey, kept as a file in the state folder and optionally as a mark on a bench's ZDO.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
namespace Architect {
  internal static partial class Build {
    /// <summary>
    /// ZDO string key under which a bench stores the preparation key; SwapBench writes it and
    /// HasMark compares it.
    /// </summary>
    private const string PrepareMark = "architect_terreno_preparado";

    private static bool preparing;
    private static bool readyTerrain;
    private static PrepareState preparation;
    private static string preparationFile;

    private static bool demolishing;
    private static int demolished;

    internal static string CheckReason;

    /// <summary>
    /// While set, PrepareTerrain keeps groundRetries and skips the offer to dismantle pieces found
    /// under the build.
    /// </summary>
    private static bool dismantlingBelow;
    /// <summary>
    /// Set by PinForUpgrade, or by PrepareTerrain when the upgrade plan at the anchor names this
    /// same file; PinForUpgrade clears it if Pin fails.
    /// </summary>
    internal static bool ForUpgrade;

    // count rounds of reading the ground again (0, 1 and 2)
    private static int groundRetries;

    // the run allows the rebuild when the upgrade's obstruction comes from it
    private static bool internalRetry;

    /// <summary>
    /// Set true just before Pin in both pinning methods and set back to false when the pin does not
    /// reach Phase.Pinned.
    /// </summary>
    private static bool lockedPlace;
    private static string repairKey;
    private static int actionVersion;
    private static bool cancelConstruction;
    private static bool buildingNow;
    private static bool stopConstruction;
    private static int index;
    private static BlueprintData blueprintData;
    private static Vector3 anchor;
    private static float rotation;
    private static float adjustY;
    private static bool automaticMode;
    private static GameObject ghost;
    private static float nextAnalysis;
    private static Container chest;
    private static Material matRaise;
    private static Material matLower;
    internal static Material matChest;
    private static GUIStyle style;
    private static bool previewInProgress;
    private static float analysisCost;
    private static bool confirmingConstruction;
    private static List<BlueprintPart> checkedPieces;
    private static Dictionary<string, string> lockedChecked;
    private static bool previewValid;
    private static BlueprintData previewBlueprint;
    private static Vector3 previousAnchor;
    private static float previewRotation;
    private static string previewRamp;
    private static bool counting;
    private static int doneNow;
    private static int total;
    private static int seconds;
    internal static bool Holding;
    private static bool suppressGhost;
    /// <summary>
    /// Null until the ground is read; its Error text is checked by prefix ("Calculating") and by
    /// substring ("existing construction under") to choose what happens next.
    /// </summary>
    private static Transit.GroundPlan planGround;
    private static HashSet<string> onHammer;
    private static Dictionary<string, Piece.Requirement[]> seeds;
    private static int ghostVersion;
    private static GUIStyle shadow;
    private static bool searching;
    private static bool movingChests;
    private static bool releasedChests;

    // Marking for the schedule: the selected build with its place and rotation
    internal static AgendaObra.Tarefa CurrentTask() {
      // Only a pinned build yields a task; otherwise the schedule gets null.
      if (blueprintData == null || Phase != Phase.Pinned) return null;
      // A build in transit is recorded as "mover" and any other as "montar"; the " (to be moved)"
      // suffix is removed from the stored name.
      AgendaObra.Tarefa t = new AgendaObra.Tarefa {
        Tipo = InTransit ? "mover" : "montar",
        Nome = blueprintData.Name.Replace(" (to be moved)", ""),
        Arquivo = blueprintData.File,
        Ponto = anchor, Giro = rotation
      };
      // A move keeps where its original stands, from the move's own state.
      if (InTransit) t.TemOrigem = Transit.Origin(blueprintData.File, out t.Ox, out t.Oz, out t.Reset);
      return t;
    }

    /// <summary>
    /// Reports stored stones against stones needed for the ground. It returns false once the ground
    /// is prepared, when there is no usable plan, or when nothing is needed.
    /// </summary>
    internal static bool PrepStones(out int tem, out int needs) {
      tem = needs = 0;
      if (blueprintData == null || Phase != Phase.Pinned || planGround == null
          || planGround.Error != null || readyTerrain) return false;
      Dictionary<string, int> map = new Dictionary<string, int>();
      GroundMaterial(map, null);
      foreach (KeyValuePair<string, int> kv in map) {
        needs += kv.Value;
        // Each material counts at most its own need, so a surplus of one cannot hide a shortage of
        // another. Example: need stone 30 and wood 10, stored 12 and 50, gives needs 40 and tem
        // 22.
        tem += Math.Min(kv.Value, TotalStored(kv.Key));
      }
      return needs > 0;
    }

    // Pinning by the schedule.
    internal static bool PinToSchedule(AgendaObra.Tarefa t) {
      // Refused while a build is already pinned, while busy, or without an available bench.
      if (t == null || Phase == Phase.Pinned || Busy || !BuildBench.Available()) return false;
      // Transit entries come first and saved blueprints follow; index is set into this combined
      // list before LoadWithoutPreview runs.
      files = Transit.Enumerate();
      files.AddRange(BlueprintData.Enumerate());
      // Full paths are compared ignoring case, so two spellings of the same file still match.
      index = files.FindIndex(delegate(string a) {
        return string.Equals(Path.GetFullPath(a), Path.GetFullPath(t.Arquivo), StringComparison.OrdinalIgnoreCase);
      });
      if (index < 0) { Plugin.Avisar(t.Nome + ": " + Text.T("is not in the Build list.")); return false; }
      LoadWithoutPreview();
      if (blueprintData == null) return false;
      anchor = t.Ponto;
      rotation = t.Giro;
      lockedPlace = true;
      Phase = Phase.Aiming;
      // The ramp marking comes from the schedule entry.
      Transit.RampSides = AgendaObra.Lados(t);
      if (ghost != null) { ghost.transform.position = anchor; ghost.transform.rotation = Q; }
      // Terrain is assembled here only for blueprints of up to 64 pieces; larger ones must wait
      // for the ground preview, as the 64-piece checks in ExecuteBySchedule and PrepareBlock
      // require.
      if (blueprintData.Pieces.Count <= 64) Terrain.Assemble(blueprintData);
      Terrain.NewPlace();
      Pin();
      // Pin alone decides success; if it leaves any other phase, the place is unlocked and the
      // entry reports failure.
      if (Phase != Phase.Pinned) {
        lockedPlace = false;
        Plugin.Avisar(t.Nome + ": " + Text.T("could not mark the build at the schedule spot."));
        return false;
      }
      Plugin.Log.LogInfo("Build schedule: " + t.Nome + " marked at " + anchor + " rotation " + rotation
        + " (" + AgendaObra.NomeRampa(AgendaObra.Lados(t), t.Giro) + ")");
      if (!RotinaObra.Ativa) Plugin.Avisar(t.Nome + ": " + Text.T("marked. Put the stones in the chest and choose Run in the schedule."));
      return true;
    }

    // A moved build whose pieces fall inside the original's area.
    private static bool OverlapsOrigin(AgendaObra.Tarefa t) {
      // Only the x and z of each piece are tested against the original's area; height plays no
      // part.
      return blueprintData != null && t.TemOrigem && InTransit
        && blueprintData.Pieces.Any(delegate(BlueprintPart pc) { return t.Origem.Contains(pc.Pos.x, pc.Pos.z); });
    }

    // Execution by the schedule. null if something starts, a reason otherwise.
    internal static string ExecuteBySchedule(AgendaObra.Tarefa t) {
      if (Net.AwaitingResponse()) return "Waiting for the current operation.";
      if (preparing || counting) return "Waiting for the current operation.";
      // When the new build overlaps a still-standing original, the original is removed first. The
      // call returns null because work has started, and the coroutine runs this method again.
      if (OverlapsOrigin(t) && Transit.StandingOriginal(blueprintData.File)) {
        Plugin.Avisar(t.Nome + ": " + Text.T("the new house sits on top of the original; taking the original out first."));
        Plugin.Instancia.StartCoroutine(TakeOriginalAndExecute(t));
        return null;
      }
      // The ramp marking comes from the schedule entry.
      Transit.RampSides = AgendaObra.Lados(t);
      // Analyze and Verify refresh the plan and problem list, so the checks that follow see
      // current ground.
      Analyze();
      Verify();
      if (!CurrentPreview && blueprintData != null && blueprintData.Pieces.Count > 64) return "Wait for the ground to be read.";
      string block = PrepareBlock();
      if (block != null) return block;
      Plugin.Avisar(t.Nome + ": " + Text.T("preparing the ground") + " (" + AgendaObra.NomeRampa(AgendaObra.Lados(t), t.Giro) + ").");
      Plugin.Instancia.StartCoroutine(ProtectedPreparation());
      return null;
    }
    // Takes the original out first, then runs the schedule entry again.
    private static IEnumerator TakeOriginalAndExecute(AgendaObra.Tarefa t) {
      // The file is captured before yielding, because blueprintData can change while the original
      // is being erased.
      string fileRef = blueprintData.File;
      yield return Plugin.Instancia.StartCoroutine(Transit.EraseOriginalFirst(fileRef));
      // If the original still stands after the erase attempt, nothing more is done and no message
      // is given.
      if (!Transit.StandingOriginal(fileRef)) {
        Transit.ForgetPlan();
        Terrain.NewPlace();
        yield return new WaitForSeconds(1.5f);
        string done = ExecuteBySchedule(t);
        if (done != null) Plugin.Avisar(done);
      }
    }

    internal static bool PreparedTerrain { get { return readyTerrain; } }
    internal static bool Preparing { get { return preparing; } }

    // Binds the build to a bench within 50 m; a prepared ground mark moves along with it.
    internal static bool SwapBench(Piece p) {
      if (Phase != Phase.Pinned || blueprintData == null || p == null) return false;
      Vector3 c = p.transform.position;
      Vector2 to = new Vector2(anchor.x - c.x, anchor.z - c.z);
      // Only horizontal distance counts. Example: anchor (100, 30, 100) and bench (130, 0, 140)
      // give an offset of (-30, -40), length 50, which is still allowed.
      if (to.magnitude > 50f) return false;
      string key = PreparationKey(), mark = null;
      // A bench mark is carried over only when a preparation file exists for the current key.
      if (!string.IsNullOrEmpty(key) &&
          File.Exists(Path.Combine(BlueprintData.StateFolder, "preparo-" + key + ".txt"))) mark = key;
      BenchRequest.BindAssembly(p, anchor);
      if (!string.IsNullOrEmpty(mark)) {
        ZNetView nv = p.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) {
          // Ownership is claimed before writing the mark to the bench's ZDO.
          nv.ClaimOwnership();
          nv.GetZDO().Set(PrepareMark, mark);
        }
      }
      // Setting nextAnalysis to 0 makes any time check against it already due.
      nextAnalysis = 0f;
      Plugin.Log.LogInfo("Build " + blueprintData.Name + " moved to the bench at " + c
        + (mark != null ? " (ground prepared together)" : ""));
      return true;
    }

    // The preparation's own key: for the same blueprint, position and rotation
    // it always compares the same before and after.
    private static string PreparationKey() {
      // An empty key stands for "no build"; PrepMatches, SwapBench and PreparationFile all treat
      // it as having no preparation.
      if (blueprintData == null) return "";
      CultureInfo i = CultureInfo.InvariantCulture;
      // The key changes if the world, the blueprint path or its write time changes. It also
      // changes with the .terreno file's write time when Mold is set, or with any change of anchor
      // or rotation. Invariant culture keeps the decimal separator fixed across locales, and "R"
      // keeps every float digit, so nearby positions do not collapse to the same text.
      return Plugin.Hash(Net.WorldId() + "|" + blueprintData.File + "|" +
        File.GetLastWriteTimeUtc(blueprintData.File).Ticks + "|" +
        (Mold ? File.GetLastWriteTimeUtc(Path.ChangeExtension(blueprintData.File, ".terreno")).Ticks : 0L) + "|" +
        anchor.x.ToString("R", i) + "|" + anchor.y.ToString("R", i) + "|" + anchor.z.ToString("R", i) + "|" +
        rotation.ToString("R", i));
    }

    private static string PreparationFile(string key) {
      Piece bench = BuildBench.Active;
      ZNetView nv = bench != null ? bench.GetComponent<ZNetView>() : null;
      // Without an active bench that has a valid network view, or without a key, there is no
      // preparation file path.
      if (nv == null || !nv.IsValid() || string.IsNullOrEmpty(key)) return null;
      return Path.Combine(BlueprintData.StateFolder, "preparo-" + key + ".txt");
    }

    /// <summary>
    /// Reads the terrain height at the heightmap vertex for integer world x and z, or null where no
    /// heightmap is loaded. PrepMatches passes it to PrepareState.Checks.
    /// </summary>
    private static float? ReadPrepareHeight(int x, int z) {
      Vector3 w = new Vector3(x, 0f, z);
      Heightmap hm = Heightmap.FindHeightmap(w);
      if (hm == null) return null;
      int ix, by;
      hm.WorldToVertex(w, out ix, out by);
      return hm.GetHeight(ix, by);
    }

    private static bool HasMark(string key) {
      // Both the active bench and the assembly bench are checked; a null entry is skipped and a
      // match on either one is enough.
      Piece[] nodes = { BuildBench.Active, BenchRequest.Assembly };
      foreach (Piece p in nodes) {
        if (p == null) continue;
        ZNetView nv = p.GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()
            && nv.GetZDO().GetString(PrepareMark, "") == key) return true;
      }
      return false;
    }

    private static bool CheckPreparation() {
      bool result = false;
      // The coroutine is driven to its end at once by BuildWork.Finish; if it never calls back,
      // the result stays false.
      IEnumerator work = CheckPreparationInParts(delegate(bool r) { result = r; });
      BuildWork.Finish(work);
      return result;
    }

    private static Transit.GroundPlan PreparedPlan() {
      Transit.GroundPlan g = new Transit.GroundPlan();
      if (preparation != null) {
        foreach (KeyValuePair<PrepareState.Point, float> pair in preparation.Targets) {
          Vector2Int at = new Vector2Int(pair.Key.X, pair.Key.Z);
          g.Targets[at] = pair.Value;
          // Before and Targets get the same height for each saved point, so the plan describes
          // ground already at its target. With no saved preparation the plan is empty.
          g.Before[at]  = pair.Value;
        }
      }
      return g;
    }

    private static void SavePrepare(Transit.GroundPlan plan) {
      // Like CheckPreparation, this finishes the save coroutine synchronously.
      IEnumerator work = SavePrepareInParts(plan);
      BuildWork.Finish(work);
    }

    // Everything the manual preparation asks before touching anything. null means start.
    internal static string PrepareBlock() {
      // The checks run in order and the first failing one is the message returned, so the earlier
      // reasons win over later ones.
      if (!CurrentPreview && blueprintData != null && blueprintData.Pieces.Count > 64) return "Wait for the ground to be read.";
      if (Phase != Phase.Pinned || blueprintData == null) return "First select the blueprint and the build location.";
      if (Busy || PendingComfort.Busy || Dismantle.Busy || BuildUpgrade.Busy) return "Waiting for the current operation.";
      if (Net.AwaitingResponse()) return "Waiting for the current operation.";
      if (!BuildBench.Available() || !Net.Released() || !Net.Assemble) return "You can't do that.";
      // This limit uses full 3D distance, unlike the horizontal 50 m bench rule in SwapBench.
      if (Vector3.Distance(Player.m_localPlayer.transform.position, anchor) > 60f)
        return "Get within 60 m of the build center.";
      if (readyTerrain) return "Ground already prepared.";
      if (planGround == null) return "Wait for the ground to be read.";
      if (planGround.Error != null) return planGround.Error;
      // A Mold build skips the cleanup, plant-support and feasibility checks; RepairMode skips the
      // support check as well.
      if (!Mold) {
        string cleanup = Transit.CleanupBlock(planGround);
        if (cleanup != null) return cleanup;
      }
      if (!Mold && !RepairMode) {
        if (!SuporteDaPlanta.Pronto || SuporteDaPlanta.Erro != null) return SuporteDaPlanta.Aguarde;
      }
      string infeasible;
      if (!Mold && Infeasible(out infeasible)) return infeasible;
      // For a move, ground, material and chest problems are left to the preparation and the stone
      // count below. Any other problem blocks, and the first one found is returned.
      if (InTransit) {
        foreach (string e in problems) {
          if (e.StartsWith("Ground needs preparing") || e.StartsWith("ground")
              || e.StartsWith("missing materials:") || e.StartsWith("no material chest")) continue;
          return e;
        }
      }
      Dictionary<string, int> need = new Dictionary<string, int>();
      GroundMaterial(need, null);
      // Each material must be fully stored. Example: 12 stored against 30 needed returns "Not
      // enough stones to prepare the ground: 12/30.".
      foreach (KeyValuePair<string, int> kv in need)
        if (TotalStored(kv.Key) < kv.Value)
          return "Not enough stones to prepare the ground: " + TotalStored(kv.Key) + "/" + kv.Value + ".";
      return null;
    }

    // Mark for preparing a replacement house.
    internal static bool PinForUpgrade(string file, Vector3 a, float g) {
      // Works like PinToSchedule, except the ramp sides are cleared and ForUpgrade is raised
      // before Pin. It also fails silently and leaves the upgrade flag off when the pin fails.
      if (Phase == Phase.Pinned || Busy || !BuildBench.Available()) return false;
      files = Transit.Enumerate();
      files.AddRange(BlueprintData.Enumerate());
      index = files.FindIndex(delegate(string x) {
        return string.Equals(Path.GetFullPath(x), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase);
      });
      if (index < 0) return false;
      LoadWithoutPreview();
      if (blueprintData == null) return false;
      anchor = a;
      rotation = g;
      lockedPlace = true;
      Phase = Phase.Aiming;
      Transit.RampSides = "";
      if (ghost != null) { ghost.transform.position = anchor; ghost.transform.rotation = Q; }
      ForUpgrade = true;
      if (blueprintData.Pieces.Count <= 64) Terrain.Assemble(blueprintData);
      Terrain.NewPlace();
      Pin();
      if (Phase != Phase.Pinned) { ForUpgrade = false; lockedPlace = false; return false; }
      Plugin.Log.LogInfo("Upgrade: new house " + blueprintData.Name + " marked for preparation at " + anchor + " rotation " + rotation);
      return true;
    }

    // Whether the saved preparation for this key still matches the ground.
    internal static bool PrepMatches(string key) {
      // Any failure to find, read, parse or match the saved preparation gives false.
      if (string.IsNullOrEmpty(key)) return false;
      string path = Path.Combine(BlueprintData.StateFolder, "preparo-" + key + ".txt");
      if (!File.Exists(path)) return false;
      try {
        PrepareState state = PrepareState.Read(File.ReadAllLines(path));
        return state != null && state.Checks(key, ReadPrepareHeight);
      } catch {
        return false;
      }
    }

    // Retry of the ground reading: at most two more times.
    private static bool RetryGround(string key) {
      // Allows two rereads: the counter goes from 0 to 1 and then to 2, and the third request is
      // refused.
      if (groundRetries >= 2) return false;
      groundRetries++;
      Plugin.Avisar(Text.T("Reading the ground again..."));
      Plugin.Instancia.StartCoroutine(ReadGroundAgain(key));
      return true;
    }

    // Clear the leftover nodes, take a fresh reading, and prepare again.
    private static IEnumerator ReadGroundThenPrepare() {
      Terrain.NewPlace();
      Transit.ForgetPlan();
      planGround = null;
      yield return new WaitForSeconds(1f);
      Analyze();
      Verify();
      // The plan is polled every second for up to 60 s of unscaled time while it is missing or
      // still reports "Calculating".
      float deadline = Time.unscaledTime + 60f;
      while (Time.unscaledTime < deadline
          && (planGround == null || (planGround.Error != null && planGround.Error.StartsWith("Calculating")))) {
        yield return new WaitForSeconds(1f);
        Analyze();
        Verify();
      }
      // internalRetry stops PrepareTerrain from resetting the round count. PrepareTerrain runs
      // even after the 60 s timeout, and PrepareBlock then reports whatever is still wrong.
      if (Phase == Phase.Pinned) {
        internalRetry = true;
        PrepareTerrain();
      }
    }

    private static IEnumerator ReadGroundAgain(string key) {
      Terrain.NewPlace();
      Transit.ForgetPlan();
      planGround = null;
      yield return new WaitForSeconds(1f);
      Analyze();
      Verify();
      float deadline = Time.unscaledTime + 60f;
      while (Time.unscaledTime < deadline &&
             (planGround == null || (planGround.Error != null && planGround.Error.StartsWith("Calculating")))) {
        yield return new WaitForSeconds(1f);
        Analyze();
        Verify();
      }
      // The work is dropped if the build was moved, rotated, reloaded or unpinned during the
      // reread.
      if (key != PreparationKey() || Phase != Phase.Pinned) yield break;
      // This path goes straight to PrepareAfterRead and skips PrepareTerrain's confirmations and
      // ramp choice.
      yield return PrepareAfterRead(key);
    }

    internal static void PrepareTerrain() {
      Trail.Tag("prepare: button");
      // a retry keeps its round count; a manual press always starts at zero rounds
      if (!(dismantlingBelow || internalRetry)) groundRetries = 0;
      internalRetry = false;
      // The round counter is reset before this busy check, so a refused manual press still clears
      // it.
      if (Busy) return;
      // The plan already points to the replacement: it's an upgrade
      if (!ForUpgrade && blueprintData != null && PlanUpgrade.PlanFileAt(anchor) != null
          && string.Equals(Path.GetFullPath(PlanUpgrade.PlanFileAt(anchor)),
                           Path.GetFullPath(blueprintData.File), StringComparison.OrdinalIgnoreCase)) ForUpgrade = true;
      // An upgrade: ignore the pieces of the plan's own area, read the ground and prepare.
      if (ForUpgrade && PiecesOnTerrain.Ignore == null) {
        HashSet<Piece> area = PlanUpgrade.PlanAreaPieces();
        if (area == null) { Plugin.Avisar(Text.T("Plan the upgrade first.")); return; }
        PiecesOnTerrain.Ignore = area;
        Plugin.Avisar(Text.T("Reading the ground again..."));
        Plugin.Instancia.StartCoroutine(ReadGroundThenPrepare());
        return;
      }
      // Pieces under the build: read the ground again, or offer to dismantle them and prepare.
      if (!dismantlingBelow && planGround != null
          && planGround.Error != null && planGround.Error.Contains("existing construction under")) {
        List<Piece> under = ObstructingPieces();
        // The error names pieces under the build, but none are found, so the ground is reread for
        // up to two rounds. After that the call falls through, and PrepareBlock reports the plan's
        // error.
        if (under.Count == 0 && groundRetries < 2) {
          groundRetries++;
          Plugin.Avisar(Text.T("Reading the ground again..."));
          Plugin.Instancia.StartCoroutine(ReadGroundThenPrepare());
          return;
        }
        if (under.Count > 0) {
          // Groups pieces by localized name, giving text such as "3 Wood wall, 1 Wood floor".
          string counts = string.Join(", ", under
            .GroupBy(delegate(Piece x) { return Localization.instance != null ? Localization.instance.Localize(x.m_name) : x.m_name; })
            .Select(delegate(IGrouping<string, Piece> g) { return g.Count() + " " + g.Key; })
            .ToArray());
          string msg = string.Format(Text.T("There are {0} piece(s) under the build ({1}). Dismantle and prepare?"), under.Count, counts);
          // The confirmation captures this exact list, so only the pieces shown to the player are
          // dismantled.
          Action doIt = delegate { Plugin.Instancia.StartCoroutine(DismantleBelowAndPrepare(under)); };
          VanillaConfirmation.Open(msg, doIt, delegate { });
          return;
        }
      }
      // The moved build falls on the original still standing: take the original out first.
      if (InTransit && blueprintData != null && Transit.StandingOriginal(blueprintData.File) &&
          Transit.FallsOnOriginal(blueprintData.File, blueprintData.Pieces.Select(delegate(BlueprintPart pc) { return pc.Pos; }))) {
        Plugin.Avisar(Text.T("the new house sits on top of the original; taking the original out first."));
        Plugin.Instancia.StartCoroutine(TakeOriginalAndPrepare());
        return;
      }
      Analyze();
      Verify();
      // whatever prohibits the preparation does not ask anything
      string refusal = PrepareBlock();
      if (refusal != null) { Plugin.Avisar(refusal); return; }
      // The key is captured now; if the build moves or rotates before the player answers, carry
      // does nothing.
      string reference = PreparationKey();
      Action<string> carry = delegate(string sides) {
        if (reference != PreparationKey()) return;
        Transit.RampSides = sides;
        Plugin.Instancia.StartCoroutine(PrepareAfterRead(reference));
      };
      // A repair keeps no ramps, so a single confirm.
      if (RepairMode || (ForUpgrade && BuildUpgrade.Repairing)) {
        VanillaConfirmation.Open(Text.T("Prepare ground?"), delegate { carry("-"); }, delegate { });
        return;
      }
      // A schedule build: propose its own ramps.
      AgendaObra.Tarefa task = AgendaObra.DaObraAtual();
      if (task != null && task.Rampa != null) {
        string sides = AgendaObra.Lados(task);
        VanillaConfirmation.Open(Text.T("Prepare ground?") + "\n(" + AgendaObra.NomeRampa(sides, task.Giro) + ")",
          delegate { carry(sides); }, delegate { });
        return;
      }
      // An empty side string means "with ramp" and "-" means "No ramp"; the schedule case above
      // passes its own sides instead.
      VanillaConfirmation.Choose("Prepare ground?", "With ramp", delegate { carry(""); },
        "No ramp", delegate { carry("-"); });
    }

    // All chests must be present, not in use, and owned.
    private static bool IntactChestsToPay(List<Container> sources) {
      // Each chest must exist, be free and have a valid, locally owned network view; an empty list
      // passes.
      foreach (Container s in sources) {
        ZNetView nv = s != null ? BauDaObra.Rede(s) : null;
        if (s == null || s.IsInUse() || nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
      }
      return true;
    }

    // Takes the original out first and then, with the way free, prepares again.
    private static IEnumerator TakeOriginalAndPrepare() {
      string fileRef = blueprintData.File;
      yield return Plugin.Instancia.StartCoroutine(Transit.EraseOriginalFirst(fileRef));
      if (!Transit.StandingOriginal(fileRef)) {
        Transit.ForgetPlan();
        Terrain.NewPlace();
        yield return new WaitForSeconds(1.5f);
        // The method re-enters only if the same blueprint is still loaded after the wait.
        if (blueprintData != null && blueprintData.File == fileRef) PrepareTerrain();
      }
    }

    // Breaks the pieces in the way of the build, dropping their materials.
    internal static int BreakObstructing() {
      int done = 0;
      foreach (Piece p in ObstructingPieces()) {
        Plugin.Log.LogInfo("Automatic schedule: breaking " + Utils.GetPrefabName(p.gameObject)
          + " at " + p.transform.position.ToString("F1") + " (was in the way of the build; owner " + p.GetCreator() + ")");
        ZNetView nv = p.GetComponent<ZNetView>();
        // Ownership is claimed before dropping materials and destroying the piece.
        nv.ClaimOwnership();
        System.Reflection.MethodInfo drop = AccessTools.Method(typeof(Piece), "DropResources");
        if (drop != null) {
          System.Reflection.ParameterInfo[] reqs = drop.GetParameters();
          object[] parameters = new object[reqs.Length];
          // Every parameter of DropResources gets its default value, or null when it has none, so
          // the call works with either signature. A failure is only logged, and the piece is
          // destroyed anyway.
          for (int i = 0; i < reqs.Length; i++) parameters[i] = reqs[i].HasDefaultValue ? reqs[i].DefaultValue : null;
          try { drop.Invoke(p, parameters); } catch (Exception e) { Plugin.Log.LogWarning("piece material: " + e.GetBaseException().Message); }
        }
        ZNetScene.instance.Destroy(p.gameObject);
        done++;
      }
      // After anything is broken, the terrain nodes are reset so the ground is read again; the
      // count of broken pieces is returned.
      if (done > 0) Terrain.NewPlace();
      return done;
    }
  }
}
