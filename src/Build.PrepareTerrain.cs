using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Architect
{
  internal static partial class Build
  {
static IEnumerator ApplyPreparationInParts(Transit.GroundPlan plan, Dictionary<string, int> need, Dictionary<string, GameObject> prefabs, List<Container> sources, Player pl, Piece workbench, string key)
{
var paid = new Dictionary<string, int>();
bool applied = false;
// The start position is captured before any yield, so a give-back still has a place to drop items
// even if the player moves away or is gone.
Vector3 origin = pl.transform.position;
try
{
// Recheck containers and capacity after authorization.
if (!IntactChestsToPay(sources)) throw new InvalidOperationException("The chests changed during authorization.");
// The chests were only checked before the server wait, so both the chests and the stone totals are
// checked again here.
foreach (var kv in need) if (TotalStored(kv.Key) < kv.Value) throw new InvalidOperationException("Not enough stones.");
if (!Mold)
{
yield return Terrain.TakeRocksInParts(anchor.y, n => { });
yield return Transit.ClearStripInParts(plan);
}
Trail.Tag("prepare: cleanup done, applying");
yield return Transit.ApplyGroundInParts(plan, () => PreparationValid(key), delegate { SubtractFromState(need, paid); });
// This is set only after the whole ground application has finished; any exception before it leaves
// it false and sends the finally block down the give-back path.
applied = true;
Trail.Tag("prepare: applied");
}
finally
{
// The give-back goes to the first linked chest if one exists, otherwise to the player's inventory;
// the drop position falls back to the start position in the same way.
if (!applied) foreach (var kv in paid) GiveBack(sources.Count > 0 && sources[0] != null ? sources[0].GetInventory() : (pl != null ? pl.GetInventory() : null), sources.Count > 0 && sources[0] != null ? sources[0].transform.position : origin, prefabs[kv.Key], kv.Value);
}
}
static IEnumerator PrepareTerrainFlow()
{
var bench = BuildBench.Active;
// The key is taken once, so any later mismatch with PreparationKey() means the build changed
// during one of the yields.
string key = PreparationKey();
var plan = planGround;
Player pl = Player.m_localPlayer;
Trail.Tag("prepare: flow, compilers");
yield return Transit.PrepareGround(plan);
Trail.Tag("prepare: compilers ready");
if (!Mold) yield return Transit.SearchNatureGradually(plan);
var sources = LinkedChests();
foreach (var c in sources)
{
var view = BauDaObra.Rede(c);
// A single chest that is busy or has no valid network view ends the whole flow without a message.
if (c.IsInUse() || view == null || !view.IsValid()) yield break;
// Ownership is claimed here because the snapshot loop below aborts unless this client still owns
// every chest.
view.ClaimOwnership();
}
yield return null;
// Between each piece the checks yield their turn: a mod later in the
// initialization order installing its behaviors at that moment waits
// for its own turn instead of crashing the game.
yield return CheckInParts();
bool groundMatches = false;
yield return Transit.CheckGroundInParts(plan, r => groundMatches = r);
if (Phase != Phase.Pinned || bench != BuildBench.Active || key != PreparationKey() ||
!BuildBench.Available() || planGround.Error != null || !groundMatches)
{
Plugin.Log.LogInfo("Prepare: ground check failed: " + (groundMatches ? planGround.Error ?? (key != PreparationKey() ? "build changed" : "bench changed") : Transit.LastMismatch));
// A retry is attempted only when the phase, bench and key are unchanged, so only a ground mismatch
// or a plan error leads to it.
if (Phase == Phase.Pinned && bench == BuildBench.Active && key == PreparationKey() && RetryGround(key)) yield break;
Plugin.Avisar("The ground or the build changed; check the bench."); yield break;
}
var need = new Dictionary<string, int>(); var prefabs = new Dictionary<string, GameObject>();
// GroundMaterial finds the requirements in this very computation:
// the plan says how many stones are needed. If it shows fewer than
// checked, something changed in the interval.
GroundMaterial(need, prefabs);
// The plan was captured at the start; a different stone count means planGround was replaced while
// the flow was waiting.
if (planGround.Stones != plan.Stones) yield break;
// These snapshots let IntactChests detect any inventory change made during the server wait.
var beforeChest = new Dictionary<Container, byte[]>();
foreach (var c in sources)
{
if (c.IsInUse() || !BauDaObra.Rede(c).IsOwner()) yield break;
beforeChest[c] = SaveInventory(c.GetInventory());
}
foreach (var kv in need) if (TotalStored(kv.Key) < kv.Value) { Plugin.Avisar("Not enough stones."); yield break; }
string gateToken;
var toBuild = ToBuild(pl, out var names);
var piecesForLimit = WithAuthorizedPiles(new List<Piece>(), need);
gateToken = Gate.Pedir(toBuild, piecesForLimit);
// Time.time is scaled game time. After 8 seconds the flow continues whether or not the server
// answered, and Gate.Consumir makes the final decision.
float wait = Time.time + 8;
while (!Gate.Respondeu(gateToken) && Time.time < wait) { yield return null; }
yield return Transit.CheckGroundInParts(plan, r => groundMatches = r);
if (Phase != Phase.Pinned || bench != BuildBench.Active || key != PreparationKey() || !BuildBench.Available() || !IntactChests(beforeChest) || !groundMatches)
{
Plugin.Avisar("The build, the ground or the chests changed during authorization."); yield break;
}
foreach (var kv in need) if (TotalStored(kv.Key) < kv.Value) { yield break; }
if (!Mold) { var nature = Transit.CleanupBlock(plan); if (nature != null) { Plugin.Avisar(nature); yield break; } }
// Material deduction, ownership and state recheck: no yield between
// the last recheck and the application.
if (!Gate.Consumir(gateToken, toBuild, piecesForLimit, out var why)) { Plugin.Avisar("The server did not authorize the preparation of this build."); yield break; }
yield return ApplyPreparationInParts(plan, need, prefabs, sources, pl, bench, key);
yield return null;
yield return null;
// Terraplenagem removes the ground but leaves the grass: nearby piles are plucked next.
if (!Mold && !RepairMode)
{
    yield return Transit.WeedCloseGradually(blueprintData.Pieces, anchor.y + Terrain.GroundLevel);
    Trail.Tag("prepare: weeded " + Transit.LastCount);
// The count is copied now because GrassAroundGradually overwrites LastCount.
int weeded = Transit.LastCount;
yield return Transit.GrassAroundGradually(blueprintData.Pieces, anchor.y + Terrain.GroundLevel);
Plugin.Log.LogInfo("Prepare ground: grass removed up to 70 cm from the walls (" + weeded + " points) and returned around (" + Transit.LastCount + " points)");
}
if (Phase != Phase.Pinned || bench != BuildBench.Active || key != PreparationKey() || !BuildBench.Available()) yield break;
yield return SaveProtectedPrep(plan);
if (!readyTerrain) yield break;
// A freshly refurbished building: its new ground is kept as the destination,
// with the key of this very preparation for a later build confirmation.
if (ForUpgrade)
{
    string upgradeKey = PreparationKey();
    BuildUpgrade.PreparedTerrain(blueprintData.File, anchor, rotation, upgradeKey);
    Transit.ForgetPlan();
    ErasePlace(); Clear();
    Plugin.Log.LogInfo("Upgrade: ground prepared (" + upgradeKey + ")");
    Plugin.Avisar(Text.T("Ground ready."));
    yield break;
}
// After the first time it has been prepared the place is confirmed even without startup:
// the next move does not take the platform as the base.
if (InTransit && !Mold) Transit.SaveDestination(blueprintData.File, PreparedPlan());
Transit.ForgetPlan();
// If BlueprintSupport is still taking measurements, it is left for a limited time.
if (InTransit)
{
// Unscaled time keeps the 60 s limit from stretching when the game's time scale changes.
float deadline = Time.unscaledTime + 60f;
while (true)
{
yield return CheckInParts();
if (ReadyToBuild())
{
Plugin.Avisar("Ground prepared. Installing the moved build.");
Plugin.Instancia.StartCoroutine(Countdown());
yield break;
}
// The loop also ends when support reports ready but the build still is not; that case falls
// through to the log below.
if (RepairMode || SuporteDaPlanta.Pronto || Time.unscaledTime > deadline) break;
yield return new WaitForSeconds(1f);
if (Phase != Phase.Pinned) yield break;
}
Plugin.Log.LogInfo("Moved build not installed after preparation: " + (CheckReason ?? "-") +
" | active " + (BuildBench.Active != null ? BuildBench.Active.transform.position.ToString() : "-") +
" | linked " + (BenchRequest.Assembly != null ? BenchRequest.Assembly.transform.position.ToString() : "-"));
Plugin.Avisar("Ground prepared, but the moved build was not installed: " + (VisibleBlock() ?? "check the bench."));
}
else Plugin.Avisar("Ground ready, checking the build.");
}
static IEnumerator ReviewPreview()
{
// This is a reentry guard; the finally block always clears it.
if (previewInProgress) yield break;
previewInProgress = true;
var startBlueprint = blueprintData;
var startAnchor = anchor;
var startRotation = rotation;
var startRamp = Transit.RampSides;
var startAction = actionVersion;
// Only the analysis yields the turn to other mods. Waiting between updates
// occurs after it, outside the matching attempts, so the old loop is not
// restarted for these pauses.
var stack = new Stack<IEnumerator>();
try
{
stack.Push(AnalyzeInParts());
bool pathDone = false;
while (stack.Count > 0)
{
if (startBlueprint != blueprintData || startAction != actionVersion ||
startAnchor != anchor || startRotation != rotation ||
startRamp != Transit.RampSides || Phase == Phase.Idle)
{ yield break; }
var cur = stack.Peek();
bool stepped = cur.MoveNext();
// The analysis itself moves anchor (its y value), so the snapshot is refreshed after each step.
// Only changes made between steps abort the preview.
startAnchor = anchor;
if (!stepped)
{
(cur as IDisposable)?.Dispose();
stack.Pop();
// Verification is pushed once, after the analysis stack empties, and only when the phase is not
// Aiming.
if (stack.Count == 0 && !pathDone && Phase != Phase.Aiming)
{ pathDone = true; stack.Push(VerifyInParts()); }
continue;
}
// Nested enumerators run inline, so the change check above runs before every nested step too; any
// other value is passed through to Unity.
if (cur.Current is IEnumerator nested) stack.Push(nested);
else yield return cur.Current;
}
if (startBlueprint != blueprintData || startAction != actionVersion ||
startAnchor != anchor || startRotation != rotation ||
startRamp != Transit.RampSides)
{ yield break; }
previewValid = true;
previousAnchor = anchor; previewRotation = rotation;
previewBlueprint = blueprintData;
previewRamp = startRamp;
}
finally
{
while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
previewInProgress = false;
// The next analysis waits at least 2 s, whether or not this one succeeded.
nextAnalysis = Time.time + 2f;
}
}
static IEnumerator ConfirmConstructionInParts()
{
if (confirmingConstruction) yield break;
confirmingConstruction = true;
var flow = BuildWork.Traverse(ConfirmConstructionFlow());
try
{
while (true)
{
bool more;
// MoveNext is wrapped on its own because C# forbids yield return inside a try that has a catch.
try
{
more = flow.MoveNext();
}
catch (Exception ex)
{
Plugin.Log.LogWarning("Confirm build: " + ex.Message);
yield break;
}
if (!more) yield break;
yield return flow.Current;
}
}
finally
{
((IDisposable)flow).Dispose();
confirmingConstruction = false;
}
}
static IEnumerator AnalyzeInParts()
{
if (blueprintData == null) yield break;
EnsureMats();
// Preview: terrain following. When standing ashore in a creek next to the sea,
// the platform joins the land: the flat base is no longer floating.
// As soon as there is no bench anchored from which the land difference is known —
// before the matching and after it has been lost — the plot follows the ground
// into which the pieces are settling, instead of the remembered platform.
if (Phase == Phase.Aiming && !lockedPlace && Terrain.ReadHeight(blueprintData, anchor, rotation, out var gh))
{
var v = new Vector3(anchor.x, gh + adjustY, anchor.z);
anchor.y = SuporteDaPlanta.Encaixe(blueprintData, v, rotation, out float sy) ? sy : v.y;
if (ghost != null) ghost.transform.position = anchor;
}
// Once the plot hangs in the air over the ground, the new preview reveals an irregular
// base a few centimeters above the plot: or the height of one step later, without having
// found the previous one, the climb would decide to go and look for the platform. While
// the mover is idle -- the lock only releases with the old position present -- the plot
// is brought down again to the new pieces' base.
if (Phase == Phase.Pinned && !lockedPlace && SuporteDaPlanta.Encaixe(blueprintData, anchor, rotation,
    out gh) && Mathf.Abs(gh - anchor.y) > 0.01f)
{
anchor.y = gh;
if (ghost != null) ghost.transform.position = anchor;
}
// The climb also hands the plot a correction, which yields a transient preview
// until the new position is available again.
if (ProtectedArea.MoveAway(blueprintData, ref anchor, rotation) > 0f && ghost != null)
ghost.transform.position = anchor;
foreach (var pc in blueprintData.Pieces)
{
    // When the budget runs out, the loop waits one frame and then continues with the same piece.
    if (Budget.Finished()) yield return null;
    pc.Pos = anchor + Q * pc.Local; pc.Rot = Q * pc.LocationRot;
    pc.World = BlueprintData.Transform(pc.Box, pc.Pos, pc.Rot);
}
// There is no sounding of the rescue marks: their heights are already
// known -- mount and ground are the height before the change and the rescue
// area is delimited by side probes -- and the search would examine an area
// already analyzed due to the old position.
if (Mold || RepairMode) Terrain.Hide();
else yield return Terrain.AnalyzeInParts(blueprintData, anchor, rotation, true);
if (Phase == Phase.Pinned && (Mold ? Transit.HeightAtSavedLimit(blueprintData.File,
    anchor, rotation, out float lim) : Transit.HeightAtLimit(anchor.y, out lim)))
{
Plugin.Log.LogInfo(blueprintData.Name + ": height adjusted to the terrain limit, " +
    anchor.y.ToString("F2") + " -> " + lim.ToString("F2") + " m");
// Setting lockedPlace stops both terrain-following adjustments above on later analyses.
anchor.y = lim; lockedPlace = true;
if (ghost != null) ghost.transform.position = anchor;
// The pieces are placed again because the anchor height just changed.
foreach (var pc in blueprintData.Pieces)
{
if (Budget.Finished()) yield return null;
pc.Pos = anchor + Q * pc.Local; pc.Rot = Q * pc.LocationRot;
pc.World = BlueprintData.Transform(pc.Box, pc.Pos, pc.Rot);
}
}
// Outside this place the step would go through land the solid-land sounding did not
// call wall: left as the last mapping, listing the neighbors could fail or go searching.
if (!Mold) yield return Terrain.AnalyzeInParts(blueprintData, anchor, rotation, true);
// Only a pinned build is linked to the bench and saved; aiming links nothing.
if (Phase != Phase.Pinned) yield break;
if (BuildBench.Active != null) BenchRequest.BindAssembly(BuildBench.Active, anchor);
SavePlace();
}
// The ground application goes on only while the same build is still pinned, with the key the
// preparation started with, and the bench is still available.
static bool PreparationValid(string key)
{
return Phase == Phase.Pinned && blueprintData != null && key == PreparationKey() && BuildBench.Available();
}
// Charges the stones of the preparation to the linked chests (and the authorized piles), right
// before the ground is written.
static void SubtractFromState(Dictionary<string, int> need, Dictionary<string, int> paid)
{
var chests = LinkedChests();
foreach (var kv in need) RemoveExact(chests, kv.Key, kv.Value, taken => paid[kv.Key] = (paid.TryGetValue(kv.Key, out var sum) ? sum : 0) + taken);
}
}
}
