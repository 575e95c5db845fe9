/*
 * Brings a saved or aimed build plan into place and clears room for it. Resume rebuilds the pinned
 * plan from the place file once the network answers. LookUp scans around the anchor for the spot
 * the terrain evaluator scores best and pins it there. CatalogChestsInParts matches containers in
 * the plan to ones already standing, and ReleaseContainers drives PlanDisplacement, which finds
 * space near the bench for containers in the way, records them to disk, then moves them. All of
 * them share the static build state (blueprintData, anchor, rotation, Phase, ghost) and stop when
 * Phase or blueprintData changes under them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Architect
{
  static partial class Build
  {
    /// <summary>Restores the placement of the build saved by this client.</summary>
    internal static IEnumerator Resume()
    {
      // Runs only when no build is active and a place was saved; otherwise the coroutine ends at
      // once.
      if (Phase == Phase.TurnedOff && File.Exists(PlaceFile))
      {
        Net.Ask();
        // Waits at most five seconds, one frame at a time, for the network answer; if none comes,
        // Net.Released decides alone.
        float deadline = Time.time + 5f;
        while (!Net.Responded && Time.time < deadline) yield return null;
        // Phase is checked again because a plan may have been started during the wait.
        if (Net.Released() && Phase == Phase.TurnedOff)
        {
          try
          {
            // Fields are separated by '|': world id, blueprint path, anchor x, y and z, rotation,
            // and an optional seventh field "fixo" that locks the place.
            var p = File.ReadAllText(PlaceFile).Split('|');
            // A save from another world, or one whose blueprint file is gone, is ignored and left
            // on disk.
            if (p.Length < 6 || p[0] != Net.WorldId() || !File.Exists(p[1]))
            {
              yield break;
            }
            var data = BlueprintData.Load(p[1]);
            if (data == null || data.Pieces.Count == 0)
            {
              yield break;
            }
            blueprintData = data;
            files = BlueprintData.Enumerate();
            // If the blueprint is no longer in the enumerated list, IndexOf gives -1 and the index
            // falls back to 0.
            index = Mathf.Max(0, files.IndexOf(p[1]));
            // The invariant culture makes a saved "12.5" read the same on any locale; a malformed
            // value throws into the catch below.
            anchor = new Vector3(float.Parse(p[2], CultureInfo.InvariantCulture),
              float.Parse(p[3], CultureInfo.InvariantCulture), float.Parse(p[4], CultureInfo.InvariantCulture));
            rotation = float.Parse(p[5], CultureInfo.InvariantCulture);
            lockedPlace = p.Length > 6 && p[6] == "fixo";
            CreateGhost();
            if (ghost != null) { ghost.transform.position = anchor; ghost.transform.rotation = Q; }
            Terrain.NewPlace();
            Phase = Phase.Pinned;
            // Without a bench to attach to, the saved place is erased and the state cleared, so
            // the same file is not restored again.
            if (!BenchRequest.ResumeAssembly(anchor)) { ErasePlace(); Clear(); Plugin.Dizer("Planning without a bench discarded; use the hammer to select again."); yield break; }
            nextAnalysis = 0f;
            Plugin.Dizer($"saved area of {blueprintData.Name} restored");
          }
          catch (Exception e)
          {
            // A parse or load failure leaves the build off with no blueprint, while the place file
            // stays on disk.
            Plugin.Log.LogWarning($"place: {e.Message}");
            Phase = Phase.TurnedOff;
            blueprintData = null;
          }
        }
      }
    }

    /// <summary>Searches within 24 m for the flattest spot for the plan and locks it there.</summary>
    static IEnumerator LookUp()
    {
      searching = true;
      var center = anchor;
      // Candidates lie on a 2 m grid inside a 24 m circle around the current anchor.
      float R = 24f, step = 2f, best = float.PositiveInfinity;
      var where = center; bool found = false;
      var candidates = new List<Vector2>();
      for (float dx = -R; dx <= R; dx += step)
        for (float dz = -R; dz <= R; dz += step)
          if (dx * dx + dz * dz <= R * R) candidates.Add(new Vector2(dx, dz));
      // Nearer spots are scored first, and because the comparison below is strict, a tie keeps the
      // closer spot.
      candidates.Sort((a, b) => a.sqrMagnitude.CompareTo(b.sqrMagnitude));
      int n = 0;
      foreach (var d in candidates)
      {
        // The search stops quietly if aiming ends or the blueprint is dropped between frames.
        if (Phase != Phase.Aiming || blueprintData == null) { searching = false; yield break; }
        var p = new Vector3(center.x + d.x, 0f, center.z + d.y);
        float rise, gap;
        if (Terrain.Evaluate(blueprintData, p, rotation, out rise, out gap))
        {
          // The score grows by half the horizontal distance, so a spot at offset (6, 8), 10 m
          // away, must beat the others by 5 to win.
          gap += d.magnitude * 0.5f;
          // The height comes from the evaluator's rise, not from the anchor's y.
          if (gap < best) { best = gap; where = new Vector3(p.x, rise, p.z); found = true; }
        }
        // Yields a frame after every third candidate to spread the terrain checks out.
        if (++n % 3 == 0) yield return null;
      }
      searching = false;
      if (!found)
        Plugin.Avisar("could not find a spot within 24 m that works with just a hoe and stone without burying the floor; try another point or rotation");
      else
      {
        automaticMode = false; adjustY = 0f;
        anchor = where;
        if (ghost != null) { ghost.transform.position = anchor; ghost.transform.rotation = Q; }
        Terrain.NewPlace();
        Pin();
        Plugin.Dizer(string.Format(CultureInfo.InvariantCulture, "flattest spot: ({0:0}; {1:0}), locked; Backspace releases", where.x, where.z));
      }
    }

    static IEnumerator CatalogChestsInParts(List<Piece> adjacent)
    {
      // Both collections are rebuilt from scratch, and each standing container can be claimed by
      // at most one plan part.
      keptChests.Clear(); keptContainers.Clear();
      if (blueprintData == null) yield break;
      var nearbyChests = adjacent.Where(p => p != null && p.GetComponentInChildren<Container>() != null).ToList();
      foreach (var part in blueprintData.Pieces)
      {
        if (Budget.Finished()) yield return null;
        if (part.Piece.GetComponentInChildren<Container>() == null) continue;
        // Matches by prefab name and position: within 1 m in repair mode, otherwise within 0.04 m
        // (0.0016 is 0.04 squared) and under 0.75 degrees, so only a container already where the
        // plan puts it is kept.
        var chest = nearbyChests.FirstOrDefault(x =>
          !keptContainers.Contains(x) && Utils.GetPrefabName(x.gameObject) == part.Name &&
          (RepairMode ? (x.transform.position - part.Pos).sqrMagnitude <= 1f :
                        (((x.transform.position - part.Pos).sqrMagnitude < 0.0016f &&
                          Quaternion.Angle(x.transform.rotation, part.Rot) < 0.75f))));
        if (chest != null)
        {
          keptChests[part] = chest;
          keptContainers.Add(chest);
        }
      }
    }

    /// <summary>Reposition nearby containers covered by the plan before construction.</summary>
    static IEnumerator ReleaseContainers()
    {
      releasedChests = false;
      movingChests = true;
      Exception error = null;
      // PlanDisplacement is stepped by hand because a yield return cannot sit in a try block that
      // has a catch; each step is caught here and its value yielded outside the try.
      var routine = PlanDisplacement();
      while (true)
      {
        object yielded = null;
        bool moved = false;
        try { moved = routine.MoveNext(); if (moved) yielded = routine.Current; }
        catch (Exception e) { error = e; }
        // An exception ends the loop with releasedChests still false, which tells callers the
        // containers were not cleared.
        if (error != null || !moved) break;
        yield return yielded;
      }
      movingChests = false;
      if (error != null)
      {
        Plugin.Log.LogError($"Reposition containers: {error}");
        Plugin.Avisar(error.GetBaseException().Message);
      }
    }

    static IEnumerator PlanDisplacement()
    {
      var original = blueprintData;
      var player = Player.m_localPlayer;
      var bench = BuildBench.Active;
      if (player == null || original == null || bench == null)
        throw new InvalidOperationException("The build is not linked to the bench.");
      // Looks 5 m past the plan radius so containers at its edge are included.
      var nearby = NearbyPieces(BlueprintRadius() + 5f);
      CatalogChests(nearby);
      var targets = new List<ChestChange>();
      foreach (var piece in nearby)
      {
        // In repair mode the loop exits at once, targets stays empty and the containers count as
        // released.
        if (RepairMode)
          break;
        if (piece == null || keptContainers.Contains(piece)) continue;
        var container = piece.GetComponentInChildren<Container>();
        if (container == null || !InterferesWithBuild(piece)) continue;
        if (!CanMoveChest(piece, container))
          throw new InvalidOperationException("No permission to reposition a container touching the build.");
        // Ownership is claimed before the contents snapshot, so later checks can require IsOwner.
        piece.GetComponent<ZNetView>().ClaimOwnership();
        targets.Add(new ChestChange { P = piece, C = container, Content = Inventory(container) });
      }
      if (targets.Count == 0) { releasedChests = true; yield break; }
      var occupied = new List<Bounds>();
      // Occupied starts as the world bounds of every plan piece, so no destination overlaps the
      // build.
      foreach (var item in blueprintData.Pieces) occupied.Add(item.World);
      var displaced = new List<DisplacedChest>();
      foreach (var item in targets)
      {
        if (!CanMoveChest(item.P, item.C))
          throw new InvalidOperationException("Close the containers before building.");
        var found = new List<Vector3>();
        var searchResult = new ChestLocationSearch.Result();
        // Yaw snaps to the bench's yaw in 22.5 degree steps: a bench at 100 degrees gives 100/22.5
        // = 4.44, rounded to 4, so 90 degrees.
        var rot = Quaternion.Euler(0f, Mathf.Round(bench.transform.eulerAngles.y / 22.5f) * 22.5f, 0f);
        bool IsGood(Piece model, Vector3 point, Quaternion rotation, Transform ignore, out Vector3 level)
        {
          return PostoDaObra.Bom(model, point, rot, item.P.transform, out level);
        }
        // Asks for one location near the bench; the search is cancelled if the release is lost,
        // the blueprint swapped or the plan no longer pinned.
        var search = ChestLocationSearch.NearBench(item.P, bench.transform.position, anchor, occupied, Mar, 1,
          found, () => !Net.Released() || blueprintData != original || Phase != Phase.Pinned, IsGood, searchResult);
        while (search.MoveNext()) yield return search.Current;
        if (found.Count == 0)
          throw new InvalidOperationException("No safe loaded place to store the items outside the build. Nothing was demolished.");
        item.Pos = found[0]; item.Rot = rot;
        // Adding each destination to occupied keeps the next container from being placed on top of
        // it.
        occupied.Add(BlueprintData.Transform(BlueprintData.LocalBox(item.P.gameObject), item.Pos, item.Rot));
        var znet = item.P.GetComponent<ZNetView>();
        displaced.Add(new DisplacedChest
        {
          uid = znet.GetZDO().m_uid.ToString(), prefab = Utils.GetPrefabName(item.P.gameObject),
          previous = item.P.transform.position, previousRotation = item.P.transform.rotation,
          destination = item.Pos, targetRotation = item.Rot,
          inventory = Convert.ToBase64String(item.Content)
        });
      }

      // Persist ownership and destination before the first move.
      Directory.CreateDirectory(BlueprintData.StateFolder);
      // A fresh GUID name keeps earlier records from being overwritten; each entry holds the
      // previous place and base64 contents to trace the container back.
      File.WriteAllText(Path.Combine(BlueprintData.StateFolder, $"recipientes-{Guid.NewGuid():N}.json"), UpgradeRecordJson.Save(displaced));
      // The search spanned frames, so plan, release and assemble permission are checked again.
      if (blueprintData != original || !Net.Released() || !Net.Assemble)
        throw new InvalidOperationException("The build was changed.");
      // Every container is validated before any moves, so a failure here leaves all of them in
      // place.
      foreach (var item in targets)
      {
        if (!CanMoveChest(item.P, item.C) || !item.P.GetComponent<ZNetView>().IsOwner() ||
            !Inventory(item.C).SequenceEqual(item.Content))
          throw new InvalidOperationException("A container was changed before building.");
        if (!PostoDaObra.Bom(item.P, item.Pos, item.Rot, item.P.transform, out _))
          throw new InvalidOperationException("The space reserved for the items was taken.");
      }
      foreach (var item in targets)
      {
        var znet = item.P.GetComponent<ZNetView>();
        PostoDaObra.Sincronizar(item.C);
        // Transform, ZDO position and rotation, and the sync component are all updated so the move
        // shows locally and for other clients.
        item.P.transform.SetPositionAndRotation(item.Pos, item.Rot);
        znet.GetZDO().SetPosition(item.Pos);
        znet.GetZDO().SetRotation(item.Rot);
        var z = item.P.GetComponent<ZSyncTransform>();
        if (z != null) z.SyncNow();
        // Later physics queries in this same frame see the container at its new place.
        Physics.SyncTransforms();
        // A content change here aborts with the earlier containers already moved.
        if (!Inventory(item.C).SequenceEqual(item.Content))
          throw new InvalidOperationException("Container contents changed; the build was interrupted.");
      }
      Plugin.Log.LogInfo($"Containers repositioned without changing contents: {targets.Count}");
      readStock = -100f; releasedChests = true;
    }
  }
}
