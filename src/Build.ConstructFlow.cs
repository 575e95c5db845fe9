/*
 * Runs a build as a coroutine, rechecking shared state after each wait because chests, parts and
 * network state can change in between. ConstructFlow first frees and claims the linked chests,
 * checks parts and materials and waits for gate authorization. It then takes the material debt
 * into the paid ledger, removes the pieces in demolish, optionally molds the terrain and places
 * parts one at a time, refunding whatever was paid but not used. Its finally block hands back any
 * balance still in paid, so an early exit keeps the materials. CreateGhostInParts builds an inert
 * preview of a blueprint over several frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace Architect {
	internal static partial class Build {
		static IEnumerator ConstructFlow() {
			// Exits before touching anything while movingChests is set.
			if (movingChests) yield break;
			yield return ReleaseContainers();
			// ReleaseContainers reports success through releasedChests; nothing further runs
			// without it.
			if (!releasedChests) yield break;
			var player = Player.m_localPlayer;
			Net.Ask();
			// The loop waits at most 5 seconds for a reply and then moves on either way;
			// CheckInParts and its problems list decide whether the build continues.
			var until = Time.time + 5f;
			while (!Net.Responded && Time.time < until) yield return null;
			yield return CheckInParts();
			if (problems.Count > 0) {
				Plugin.Avisar("cancelado: " + problems[0]);
				yield break;
			}

			var chestList = LinkedChests();
			foreach (var container in chestList) {
				var b = BauDaObra.Rede(container);
				// Every linked chest must have a valid network object and be closed before
				// ownership is claimed; one bad chest aborts the whole build.
				if (container.IsInUse() || b == null || !b.IsValid()) {
					Plugin.Avisar("Do not interact with the chests during the build.");
					yield break;
				}
				b.ClaimOwnership();
			}
			// Gives the ownership claims one frame before IsOwner is read for each chest.
			yield return null;
			foreach (var container in chestList)
				if (!BauDaObra.Rede(container).IsOwner() || container.IsInUse()) {
					Plugin.Avisar("could not get exclusive access to the chests");
					yield break;
				}
			yield return CheckInParts();
			if (problems.Count > 0 || !Net.Released()) {
				Plugin.Avisar("the build changed; check the bench again");
				yield break;
			}
			var toBuild = ToBuild(player, out var diagnosisInput);
			// Budget.Finished yields a frame once the per-frame work budget is spent, spreading
			// the heavy steps below across frames.
			if (Budget.Finished()) yield return null;
			var center = BuildBench.Active != null ? BuildBench.Active.transform.position : anchor;
			// In RepairMode every part counts as structure; otherwise BuildStations.Structure
			// picks the group around center.
			var structureGroup = RepairMode ? new HashSet<BlueprintPart>(toBuild) : BuildStations.Structure(toBuild, center);
			List<BlueprintPart> answered;
			// In transit nothing is diverted to answered, and toBuild keeps its order.
			if (InTransit) {
				answered = new List<BlueprintPart>();
			} else {
				// Outside transit, parts outside the structure group or already ready in storage skip
				// placement and go straight to the remaining list.
				answered = toBuild.FindAll(p => !structureGroup.Contains(p) || storageReady.Contains(p));
				toBuild = BuildStations.Sort(toBuild.FindAll(p => structureGroup.Contains(p) && !storageReady.Contains(p)), center);
			}
			if (Budget.Finished()) yield return null;
			var transit = InTransit;
			var blueprintPath = blueprintData.File;
			// bench is filled by Transit.PrepareRestore and read back by Transit.Restore for each
			// placed part.
			var bench = new Dictionary<int, object>();
			if (transit) yield return Transit.PrepareRestore(blueprintPath, bench);
			var full = new Dictionary<string, GameObject>();
			// Material returns the item-name-to-amount debt and fills full with each item's
			// prefab, which the refunds below use.
			var debt = Material(toBuild, full);
			SumSeeds(debt, full);
			// In transit nothing is taken from the chests, but full still holds the prefabs.
			if (transit) debt.Clear();
			if (Budget.Finished()) yield return null;
			var ground = PreparedPlan();
			if (Budget.Finished()) yield return null;
			chestList = LinkedChests();
			var missing = SplitDebt(chestList, debt);
			if (Budget.Finished()) yield return null;
			if (missing.Count > 0) {
				Plugin.Avisar("Not enough materials: " + Name(missing.Keys.First()) + ".");
				yield break;
			}
			chestList = LinkedChests();
			// Checks every item of the debt against TotalStored after SplitDebt and stops at the
			// first short item.
			foreach (var pair in debt)
				if (TotalStored(pair.Key) < pair.Value) {
					Plugin.Avisar("Not enough materials: " + Name(pair.Key) + ".");
					yield break;
				}
			var removedPieces = WithAuthorizedPiles(demolish, debt);
			if (Budget.Finished()) yield return null;
			var gateToken = Gate.Pedir(toBuild, removedPieces);
			if (Budget.Finished()) yield return null;
			// Waits up to 8 seconds; without an answer the flow continues, and Gate.Consumir makes
			// the final decision.
			var gateTimeout = Time.time + 8f;
			while (!Gate.Respondeu(gateToken) && Time.time < gateTimeout) yield return null;
			yield return CheckInParts();
			if (problems.Count > 0 || !Net.Released()) {
				Plugin.Avisar("the build changed during authorization");
				yield break;
			}
			foreach (var container in chestList)
				if (container == null || container.IsInUse() || !BauDaObra.Rede(container).IsOwner()) {
					Plugin.Avisar("baus mudaram durante autorizacao");
					yield break;
				}
			foreach (var pair in debt)
				if (TotalStored(pair.Key) < pair.Value) {
					Plugin.Avisar("Material changed during authorization");
					yield break;
				}
			// Snapshots actionVersion and blueprintData so that a newer action or another
			// blueprint during CheckPreparationInParts ends this run without a message.
			int started = actionVersion;
			var doneData = blueprintData;
			var preparationChecked = false; yield return CheckPreparationInParts(ok => preparationChecked = ok);
			if (started != actionVersion || blueprintData != doneData) yield break;
			if (!preparationChecked) {
				Plugin.Avisar("The ground changed; prepare again before building.");
				yield break;
			}
			// The gate token is consumed only after all rechecks pass; a refusal logs its reason
			// and stops before any material is taken.
			if (!Gate.Consumir(gateToken, toBuild, removedPieces, out var refused)) {
				Plugin.Dizer("build refused: " + refused);
				Plugin.Avisar("You can't do that");
				yield break;
			}
			doneNow = 0;
			total = toBuild.Count;
			demolishing = false;
			if (transit) Transit.Started(blueprintPath);
			Phase = Phase.Constructing;
			Holding = true;
			if (blueprintData.HasOwners && !InTransit) {
				if (Owner.Admin) Owner.KeepOwners(blueprintData);
				else Plugin.Log.LogInfo(blueprintData.Name + ": original owners saved, but only the admin builds under their name");
			}
			DestroyGhost();
			ClearMarks();
			Terrain.Hide();
			// paid holds amounts taken from the chests and not yet used; the finally block returns
			// whatever is left in it.
			var paid = new Dictionary<string, int>();
			var buildAnchor = anchor;
			try {
				List<BlueprintPart> failures = null;
				Dictionary<BlueprintPart, int> finalOrder = null;
				foreach (var pair in debt) {
					var name = pair.Key;
					// The callback adds up each partial removal: taking 10 of an item as 6 and
					// then 4 leaves paid at 10 for that name.
					RemoveExact(chestList, name, pair.Value, taken => paid[name] = (paid.TryGetValue(name, out var sum) ? sum : 0) + taken);
				}
				demolishing = true;
				demolished = 0;
				// demolished counts every entry visited, null ones included; the loop stops as
				// soon as Net.Released or Net.Assemble turns false.
				foreach (var piece in demolish) {
					demolished++;
					if (!Net.Released() || !Net.Assemble) break;
					if (piece == null) continue;
					var res = piece.m_resources;
					var at = piece.transform.position;
					var pieceNet = piece.GetComponent<ZNetView>();
					// The ZDO is captured before removal so RemovalConfirmed can still check the
					// piece after its GameObject is gone.
					var pieceId = pieceNet != null ? pieceNet.GetZDO() : null;
					var wnt = piece.GetComponent<WearNTear>();
					if (wnt != null)
						OperationWithoutEffects.Remove(wnt);
					else {
						var net = piece.GetComponent<ZNetView>();
						if (net != null && net.IsValid()) {
							net.ClaimOwnership();
							ZNetScene.instance.Destroy(piece.gameObject);
						}
					}
					// An unconfirmed removal ends the coroutine, and the finally block refunds the
					// paid materials.
					if (!RemovalConfirmed(piece, pieceNet, pieceId)) yield break;
					foreach (var r in res)
						if (r.m_resItem != null && r.m_recover && r.m_amount > 0)
							GiveBack(chest != null ? chest.GetInventory() : null, chest != null ? chest.transform.position : at,
								r.m_resItem.gameObject, r.m_amount);
					while (BuildPace.Removal.Wait(BuildPace.TakeOut)) yield return null;
				}
				demolishing = false;
				if (demolish.Count > 0) yield return new WaitForSeconds(1.5f);
				if (Mold) {
					var cleared = Transit.ClearPath(toBuild, anchor, rotation);
					if (cleared > 0) Plugin.Log.LogInfo("Move build: " + cleared + " trees/rocks/plants in the way removed");
				}
				if (Transit.HasTerrain(blueprintPath)) {
					var weeded = Transit.Weed(toBuild, anchor, rotation);
					var grassed = Transit.GrassAround(toBuild, anchor.y + Terrain.GroundLevel);
					Plugin.Log.LogInfo("Move build: weeded under the build over " + weeded + " m², grass restored around it at " + grassed + " pontos");
					var molding = Transit.Mold(blueprintPath, anchor, rotation, ground, message => Plugin.Avisar(message));
					while (molding.MoveNext()) yield return molding.Current;
				}
				int done = 0;
				total = toBuild.Count;
				failures = new List<BlueprintPart>();
				Holding = true;
				for (int i = 0; i < toBuild.Count; i++) {
					// Holds the build while the player is more than 80 m from the anchor, checking
					// once per second.
					while (Player.m_localPlayer != null && Net.Released() && Net.Assemble && Vector3.Distance(Player.m_localPlayer.transform.position, anchor) > 80f)
						yield return new WaitForSeconds(1f);
					if (Player.m_localPlayer == null || !Net.Released() || !Net.Assemble) {
						// Everything from index i on becomes a failure: with 10 parts and i at 3,
						// parts 3 to 9 give seven failures.
						failures.AddRange(toBuild.GetRange(i, toBuild.Count - i));
						break;
					}
					while (Budget.Finished() || BuildPace.Placement.Wait(BuildPace.Place)) yield return null;
					var part = toBuild[i];
					var placed = false;
					try {
						// Outside transit, a part away from the build stations near center is not
						// placed and counts as a failure.
						if (transit || BuildStations.Near(part.Piece, center)) {
							OperationWithoutEffects.Place(player, part.Piece, part.Pos, part.Rot);
							placed = CheckPlaced(part);
						}
						if (placed && transit)
							Transit.Restore(blueprintPath, part, bench);
					} catch (Exception e) {
						Plugin.Log.LogWarning("colocacao " + part.Name + ": " + e.Message);
					}
					if (placed) {
						done++;
						// Takes the placed part's own material out of paid, so only the cost of
						// unplaced parts is refunded below.
						if (!transit) Build.ConsumePaid(paid, Build.Material(new List<BlueprintPart> { part }, null));
					} else failures.Add(part);
					doneNow = done;
				}
				yield return new WaitForSeconds(1f);
				Holding = false;
				// Iterates over a copy because entries are zeroed inside the loop; zeroing keeps
				// the finally block from refunding the same amounts twice.
				foreach (var pair in paid.ToList()) {
					if (pair.Value > 0)
						GiveBack(chest != null ? chest.GetInventory() : null, chest != null ? chest.transform.position : buildAnchor, full[pair.Key], pair.Value);
					paid[pair.Key] = 0;
				}
				yield return CatalogChestsInParts(NearbyPieces(BlueprintRadius() + 5f));
				// Chests are adjusted only outside repair mode and only if at least one part was
				// placed.
				if (!RepairMode && failures.Count < toBuild.Count) {
					var adjusting = AdjustChests(ChestOrder(LinkedChests()), toBuild, missing, debt.Keys);
					while (adjusting.MoveNext()) yield return adjusting.Current;
				}
				Net.Register("build in stages: " + done + "/" + total + " pecas; falhas " + failures.Count);
				var finalRemaining = new List<BlueprintPart>(answered);
				var completedInDestination = 0;
				// Failed parts inside the structure group are counted instead of listed; only the
				// others join finalRemaining.
				foreach (var missed in failures) {
					if (structureGroup.Contains(missed)) {
						completedInDestination++;
						continue;
					}
					finalRemaining.Add(missed);
				}
				finalOrder = new Dictionary<BlueprintPart, int>();
				// Maps each blueprint piece to its index so finalRemaining can be sorted back into
				// blueprint order.
				for (int i = 0; i < blueprintData.Pieces.Count; i++) {
					if (Budget.Finished()) yield return null;
					finalOrder[blueprintData.Pieces[i]] = i;
				}
				finalRemaining.Sort((x, y) => finalOrder[x].CompareTo(finalOrder[y]));
				if (transit) Transit.Conclude(blueprintPath, failures.Select(f => f.Line));
				else yield return PendingComfort.SaveInParts(blueprintData.Name, anchor, BlueprintRadius(),
					toBuild.FindAll(p => !failures.Contains(p)), finalRemaining, null);
				if (!transit && completedInDestination == 0) AgendaObra.Montou(blueprintData.File, anchor, rotation);
				// No failures, or a non-transit run with none in the structure group, reads as
				// completed; otherwise the message reports done/total.
				var note = failures.Count == 0 || !transit && completedInDestination == 0 ? "Build completed" : !transit
					? "placed " + done + "/" + total + "; material for the rest returned"
					: "placed " + done + "/" + total + "; the rest stays stored to be moved";
				Plugin.Avisar(note);
				ConsertoObra.Consertar(anchor, BlueprintRadius() + 2f, Owner.FromBuild(), BlueprintHeight());
				if (completedInDestination == 0) PlanUpgrade.EndFromBench(BuildBench.Active);
				// With structure parts still missing outside transit, the phase becomes Pinned and
				// the method returns while keeping the blueprint state.
				if (completedInDestination > 0 && !transit) {
					Phase = Phase.Pinned; nextAnalysis = 0f; yield break;
				}
				if (!transit && finalRemaining.Count > 0) yield return PendingComfort.FurnishAfterConstruction(BuildBench.Active, anchor);
				BenchRequest.CancelAssemblyLink();
				PostoDaObra.LimparMesas(anchor);
				ErasePlace();
				// Clears the blueprint, place lock and repair state, ending the build.
				Phase = Phase.TurnedOff;
				blueprintData = null;
				lockedPlace = false;
				RepairMode = false;
				repairKey = null;
			} finally {
				// Runs on every exit path, including exceptions and yield breaks; after the normal
				// path all balances are already zero.
				foreach (var pair in paid)
					if (pair.Value > 0)
						GiveBack(chest != null ? chest.GetInventory() : null, chest != null ? chest.transform.position : buildAnchor, full[pair.Key], pair.Value);
			}
		}

		static IEnumerator CreateGhostInParts(BlueprintData target, GameObject root, int version) {
			var ghost = LayerMask.NameToLayer("ghost");
			// Caps the ghost at Plugin.FantasmaMax parts; a negative setting gives 0, so no parts
			// are created.
			var max = Mathf.Min(target.Pieces.Count, Mathf.Max(0, Plugin.FantasmaMax.Value));
			for (int i = 0; i < max; i++) {
				if (Budget.Finished()) yield return null;
				// Stops quietly once a newer ghost version, a destroyed root or another blueprint
				// replaces this request.
				if (version != ghostVersion || root == null || blueprintData != target) yield break;
				var part = target.Pieces[i];
				GameObject copy;
				// Both flags are on only around Instantiate and are always reset in finally, so
				// other code that spawns objects is not affected.
				TerrainOp.m_forceDisableTerrainOps = true;
				ZNetView.m_forceDisableInit = true;
				try { copy = UnityEngine.Object.Instantiate(part.Prefab, root.transform, false); }
				finally { ZNetView.m_forceDisableInit = false; TerrainOp.m_forceDisableTerrainOps = false; }
				copy.transform.localPosition = part.Local;
				copy.transform.localRotation = part.LocationRot;
				// Removes joints, bodies and terrain modifiers and turns off colliders and
				// scripts, so the copy is only visual.
				foreach (var joint in copy.GetComponentsInChildren<Joint>()) UnityEngine.Object.Destroy(joint);
				foreach (var body in copy.GetComponentsInChildren<Rigidbody>()) UnityEngine.Object.Destroy(body);
				foreach (var collider in copy.GetComponentsInChildren<Collider>()) collider.enabled = false;
				foreach (var mod in copy.GetComponentsInChildren<TerrainModifier>()) UnityEngine.Object.Destroy(mod);
				foreach (var script in copy.GetComponentsInChildren<MonoBehaviour>()) script.enabled = false;
				foreach (var trans in copy.GetComponentsInChildren<Transform>()) trans.gameObject.layer = ghost;
			}
			// The root is placed at anchor and rotation Q only when the loop finishes without
			// being superseded.
			root.transform.position = anchor;
			root.transform.rotation = Q;
		}
	}
}
