/*
 * Coroutines for moving a build: applying a planned ground change to terrain components with
 * rollback, wrapping a coroutine so that failures end it and clear IsBusy, loading a data file
 * into a cache, removing a previously stored original before building, and then resetting that
 * spot's ground. Long loops yield a frame whenever Budget.Finished() reports true. Around each
 * Gate call, DismantleBenches.Dismiss and Owner.UseArea are set and then reset. TakeAndReset runs
 * EraseOriginalFirst to completion before it checks whether the original still stands and resets
 * terrain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace Architect
{
  internal static partial class Transit
  {
    /// <summary>
    /// Every failure is thrown as InvalidOperationException. No terrain array is replaced until
    /// every target has been computed and every snapshot rechecked, and charge runs only after
    /// those checks pass.
    /// </summary>
    internal static IEnumerator ApplyGroundInParts( GroundPlan plan, Func<bool> proceed, Action charge = null )
    {
      // Check first. Re-read it after yielding
      bool checks = false;
      // An iterator cannot have out parameters, so the result arrives through the callback. If the
      // callback never runs, checks stays false and the method throws.
      yield return CheckGroundInParts(plan, delegate(bool d) { checks = d; });
      if (!checks)
        throw new InvalidOperationException("Ground changed, is unavailable, or exceeds the heightmap limits.");

      // Two phases: copy everything with its conditions first, then apply and save without cutting
      // off in the middle a ground that has already been changed
      Dictionary<TerrainComp, CopyGround> copies = new Dictionary<TerrainComp, CopyGround>();
      foreach (var d in plan.Targets) {
        if (Budget.Finished()) yield return null;
        // proceed is asked again after every possible yield because the build may have changed
        // during the skipped frame.
        if (!proceed())
          throw new InvalidOperationException("The build was changed.");

        if (!plan.Changes(d.Key))
          continue;

        Vector3 center = new Vector3(d.Key.x, 0f, d.Key.y);
        // An empty vertex list for a changed target is treated as unloaded terrain and aborts the
        // whole apply.
        var vxToSave = Vertices(center, false, false);
        if (vxToSave.Count == 0)
          throw new InvalidOperationException("Terrain unloaded.");

        foreach (Vertex vx in vxToSave) {
          // Each terrain must still be valid and owned by this client. A component without a
          // ZNetView passes this check.
          var z0 = vx.tc.GetComponent<ZNetView>();
          if (z0 != null && (!z0.IsValid() || !z0.IsOwner()))
            throw new InvalidOperationException("The ground changed during authorization.");

          CopyGround cd;
          // There is one snapshot per TerrainComp, shared by every target whose vertices fall in
          // it, so later targets write into the same New arrays. Cloning keeps the snapshot
          // separate from the live arrays.
          if (!copies.TryGetValue(vx.tc, out cd)) {
            cd = new CopyGround {
              Mod    = (bool[])((bool[])fModAlt.GetValue(vx.tc)).Clone(),
              Level  = (float[])((float[])fLevel.GetValue(vx.tc)).Clone(),
              Smooth = (float[])((float[])fSmooth.GetValue(vx.tc)).Clone()
            };
            // The new arrays start as clones of the snapshot, so vertices the plan doesn't touch
            // keep their values. Mod, Level and Smooth stay untouched for the later comparison and
            // for rollback.
            cd.NewMod    = (bool[])cd.Mod.Clone();
            cd.NewLevel  = (float[])cd.Level.Clone();
            cd.NewSmooth = (float[])cd.Smooth.Clone();
            copies[vx.tc] = cd;
          }

          float baseH;
          float compOrigin;
          // If either the base height or the component origin cannot be read, the whole apply
          // aborts instead of writing a guessed delta.
          if (!BaseHeight(vx.hm, center, out baseH) ||
              !ReadCompOrigin(vx, center, out compOrigin))
            throw new InvalidOperationException("The ground deltas cannot be saved safely.");

          float deltaY;
          float smoothing;
          if (!FinalDeltas(baseH, compOrigin, d.Value, plan.BaseAfter[d.Key], out deltaY, out smoothing))
            throw new InvalidOperationException("The ground deltas cannot be saved safely.");

          // Writes go to index vx.i. If two targets reach the same vertex, the later target's
          // values win.
          cd.NewLevel[vx.i] = deltaY;
          cd.NewSmooth[vx.i] = smoothing;
          cd.NewMod[vx.i] = true;
        }
      }

      // This is the last yield and the last proceed check. Everything after it, including
      // validation, charge, the apply and any rollback, happens within one frame.
      if (Budget.Finished()) yield return null;
      if (!proceed())
        throw new InvalidOperationException("The build was changed.");

      foreach (var d in copies) {
        var z0 = d.Key.GetComponent<ZNetView>();
        if (z0 != null && (!z0.IsValid() || !z0.IsOwner()))
          throw new InvalidOperationException("The ground changed during authorization.");

        // Each snapshot is compared element by element with the live arrays. Any change made by
        // another writer since the snapshot aborts the apply before anything is written.
        if (!d.Value.Mod.SequenceEqual((bool[])fModAlt.GetValue(d.Key)) ||
            !d.Value.Level.SequenceEqual((float[])fLevel.GetValue(d.Key)) ||
            !d.Value.Smooth.SequenceEqual((float[])fSmooth.GetValue(d.Key)))
          throw new InvalidOperationException("The ground changed during authorization.");
      }

      // Last opportunity for the caller before any arrays of any terrain are touched. From here on,
      // the apply and its rollback are synchronous.
      if (charge != null)
        charge();

      // The apply and the rollback persist the same set of components.
      var touch = new HashSet<TerrainComp>(copies.Keys);
      try {
        foreach (var d in copies) {
          // SetValue swaps in the New array references. The snapshot arrays stay intact for
          // rollback.
          fModAlt.SetValue(d.Key, d.Value.NewMod);
          fLevel.SetValue(d.Key, d.Value.NewLevel);
          fSmooth.SetValue(d.Key, d.Value.NewSmooth);
        }
        Persist(touch);
      } catch {
        // If any swap or the Persist call throws, every component gets its snapshot arrays back
        // and is persisted again before the exception is rethrown.
        foreach (var d in copies) {
          fModAlt.SetValue(d.Key, d.Value.Mod);
          fLevel.SetValue(d.Key, d.Value.Level);
          fSmooth.SetValue(d.Key, d.Value.Smooth);
        }
        Persist(touch);
        throw;
      }
    }

    /// <summary>
    /// Advances e one step at a time and yields each value. Both an exception and the end of e clear
    /// IsBusy, and an exception is logged and shown to the player.
    /// </summary>
    static IEnumerator IsProtected( IEnumerator e )
    {
      // C# forbids yield return inside a try that has a catch, so MoveNext runs inside the try and
      // the yield happens outside it.
      for (;;) {
      bool has = false;
      object current = null;
      try {
        has = e.MoveNext();
        if (has)
          current = e.Current;
      }
      catch (Exception ex) {
        Plugin.Log.LogError("Move build: " + ex);
        Plugin.Avisar(ex.GetBaseException().Message);
        has = false;
      }

      if (!has) {
        IsBusy = false;
        yield break;
      }
      // Whatever e yields is passed through unchanged, so nested enumerators and wait instructions
      // still reach Unity's scheduler.
      yield return current;
      }
    }

    internal static IEnumerator PrepareRestore( string file, Dictionary<int, object> cache )
    {
      // Key -1 holds the parsed file. If it is already present, the file is not read again.
      if (!cache.ContainsKey(-1))
      {
        var lines = new Dictionary<int, Transit.Datum>();
        if (File.Exists(Transit.Data(file)))
        {
          string[] lines2 = File.ReadAllLines( Transit.Data(file) );
          for (int i = 0; i < lines2.Length; i++)
          {
            string text = lines2[i];
            if (Budget.Finished()) yield return null;

            // Lines have the form "number|zdo|inv". For example, "7|a|b" becomes lines[7]. Extra
            // fields are ignored, lines with fewer than three fields or a non-numeric first field
            // are skipped, and a repeated number keeps the last line. A missing file caches an
            // empty dictionary.
            string[] array = text.Split( '|' );
            int needs;
            if (array.Length >= 3 && Int32.TryParse( array[0], out needs ))
              lines[ needs ] = new Datum { zdo = array[1], inv = array[2] };
          }
        }
        cache[-1] = lines;
      }
    }

    internal static IEnumerator EraseOriginalFirst( string file )
    {
      string rec = StateFile( file );
      State former = System.IO.File.Exists( rec ) ? ReadState( rec ) : null;
      // Work happens only when the stored state's phase is "guardada". Only pieces with a valid
      // ZNetView are collected.
      if (former != null && former.Phase == "guardada")
      {
        var pieces = LoadedAll( former.Token ).Select((GameObject g) => g.GetComponent<Piece>())
                       .Where((Piece p) => p != null && p.GetComponent<ZNetView>() != null && p.GetComponent<ZNetView>().IsValid()).ToList();

        if (pieces.Count == 0)
        {
          // With no pieces found, absence is trusted only when the area is ready and the player is
          // within 45 m. Otherwise the coroutine stops without marking anything.
          if (!ZNetScene.instance.IsAreaReady(new Vector3(former.X, 0f, former.Z)) ||
              Vector3.Distance(Player.m_localPlayer.transform.position, new Vector3(former.X, 0f, former.Z)) >= 45f)
            yield break;

          MarkTaken( former.File );
          Plugin.Log.LogInfo("Move build: the original of " + Path.GetFileNameWithoutExtension(former.File) + " is no longer in the world");
          yield break;
        }

        // Ownership of every piece is claimed, and one frame is allowed to pass before the
        // dismantle request is sent.
        foreach (Piece p in pieces)
          p.GetComponent<ZNetView>().ClaimOwnership();

        yield return null;

        var shape = former.Shape;
        string request;
        // The flags are reset in finally, so an exception from the gate cannot leave them set.
        DismantleBenches.Dismiss = true;
        Owner.UseArea( shape );
        try {
          request = Gate.PedirDesmonte(new Vector3(former.X, 0f, former.Z), shape.Reach, pieces);
        }
        finally {
          Owner.UseArea(null);
          DismantleBenches.Dismiss = false;
        }

        // The coroutine waits up to 8 seconds of real time for a response. ConsumirDesmonte is
        // still called after a timeout, and its result alone decides whether to proceed.
        float deadline = Time.realtimeSinceStartup + 8f;
        while (!Gate.RespondeuDesmonte( request ) && Time.realtimeSinceStartup < deadline)
          yield return null;

        string message;
        bool answered;
        DismantleBenches.Dismiss = true;
        Owner.UseArea( shape );
        try {
          answered = Gate.ConsumirDesmonte(request, new Vector3(former.X, 0f, former.Z), shape.Reach, pieces, out message);
        }
        finally {
          Owner.UseArea(null);
          DismantleBenches.Dismiss = false;
        }
        if (!answered)
        {
          Plugin.Log.LogInfo("Move build: removing the original first was refused: " + message);
          Plugin.Avisar("Could not remove the original: " + message);
          yield break;
        }

        int done = 0;
        foreach (Piece p in pieces)
        {
          // Pieces may have been destroyed during the waits, so each one is checked and ownership
          // is reclaimed if it was lost.
          if (p == null)
            continue;

          ZNetView view = p.GetComponent<ZNetView>();
          if (view == null || !view.IsValid())
            continue;
          if (!view.IsOwner())
            view.ClaimOwnership();

          Container cont = p.GetComponentInChildren<Container>(true);
          // Container inventories are emptied before the piece is destroyed.
          if (cont != null && cont.GetInventory() != null)
            cont.GetInventory().RemoveAll();

          ZNetScene.instance.Destroy( p.gameObject );
          done++;

          // The coroutine yields after every 20 destroys. With 45 pieces, for example, it yields
          // after the 20th and the 40th.
          if (done % 20 == 0)
            yield return null;
        }

        // Only after removal are the token forgotten, trees and rocks erased, and the file marked
        // taken. The state record stays stored.
        Forget( former.Token );
        int naturalTake = EraseNature( former.File );
        MarkTaken( former.File );
        Plugin.Log.LogInfo("Move build: original of " + Path.GetFileNameWithoutExtension(former.File) + " removed before building (" + done + " pieces, " + naturalTake + " trees/rocks); the record stays stored");
        yield return new WaitForSeconds(1f);
      }
    }

    internal static IEnumerator TakeAndReset( string file, float radius )
    {
      // Removal runs as its own coroutine, and this coroutine waits until it finishes.
      yield return Plugin.Instancia.StartCoroutine( Transit.EraseOriginalFirst(file) );

      if (!Transit.StandingOriginal( file ))
      {
        State former = System.IO.File.Exists( Transit.StateFile(file) ) ? Transit.ReadState( Transit.StateFile(file) ) : null;
        // Ground is reset only when the original no longer stands, a state record exists, the
        // radius is positive and the player is an admin.
        if (former != null && radius > 0f && Owner.Admin)
        {
          int changed = Transit.ResetTerrain( former.X, former.Z, radius, Transit.ReadDestination(file) );
          Plugin.Log.LogInfo("Build schedule: ground of " + Path.GetFileNameWithoutExtension(file) + " back to the world's ground within a radius of " + Transit.F(radius) + " m (" + changed + " points)");
        }
      }
    }
  }
}
