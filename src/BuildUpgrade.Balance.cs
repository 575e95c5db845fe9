/*
 * Finishes a build upgrade and supplies the helpers around it. StoreBalance walks the kept boxes,
 * records any shortfall between what each box should hold and what was paid, and fills its
 * inventory. It then places new chests for moved items and for leftover outputs, tags each one
 * with the transaction token and calls Save after every change. Ring draws a ground marker cloned
 * from the guard stone's area marker, ProtectedArea shifts a blueprint anchor out of no-build
 * location circles, and CopyFile writes blueprint text under a non-colliding file name. Ring keeps
 * its objects in static fields until Hide is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Architect
{
  internal static partial class BuildUpgrade
  {
    /// <summary>
    /// Coroutine that shares boxes, record, planChests and newOnes with the rest of the partial
    /// class, and throws to abort when the server state changes mid-run.
    /// </summary>
    private static IEnumerator StoreBalance()
    {
      foreach (Box item in boxes.Where(c => !c.Recycle))
      {
        // When Budget.Finished() reports true, waits one frame and then carries on with the same
        // box.
        if (Budget.Finished()) yield return null;
        // For each prefab where the Final count exceeds the Paid count, the difference becomes a
        // leftover, e.g. Final wood 10 and paid 7 gives quantity 3. TryGetValue leaves had at 0
        // for unpaid prefabs, and prefabs found only in Paid are ignored.
        Dictionary<string, int> expected = Count(item.Final);
        Dictionary<string, int> paid = Count(item.Paid);
        foreach (var spend in expected)
        {
          int had;
          paid.TryGetValue(spend.Key, out had);
          if (spend.Value > had)
            record.leftovers.Add(new Item { prefab = spend.Key, quantity = spend.Value - had });
        }

        // The record with its new leftovers is saved before the inventory is overwritten.
        Save();
        Apply(item.Final, item.Real.GetInventory());
        // Snapshot of the inventory as it stands after Apply.
        item.After = Bytes(item.Real.GetInventory());
      }

      // The index i also reads MoveModels, LocationsInside, MoveRotations and MovedItems, so each
      // of those lists must be at least as long as Mover.
      for (int i = 0; i < planChests.Mover.Count; i++)
      {
        // Checked before every chest, so a server change stops the run between placements.
        if (!Net.Released() || !Net.Assemble || !Net.Dismantle)
          throw new InvalidOperationException("Update interrupted by the server.");

        Piece model = planChests.MoveModels[i];
        Vector3 position = planChests.LocationsInside[i];
        Quaternion rotation = planChests.MoveRotations[i];
        // Pieces already within 0.1 m are noted by Uid before placing, so the new chest can be
        // told apart from them afterwards.
        HashSet<string> ids = new HashSet<string>();
        List<Piece> nearby = new List<Piece>();
        Piece.GetAllPiecesInRadius(position, 0.1f, nearby);
        foreach (Piece old in nearby) ids.Add(Uid(old));

        while (Player.m_localPlayer == null) yield return null;
        OperationWithoutEffects.Place(Player.m_localPlayer, model, position, rotation);

        nearby.Clear();
        Piece.GetAllPiecesInRadius(position, 0.1f, nearby);
        // The new chest is the first nearby piece absent from the earlier snapshot, with a valid
        // network view and the model's piece name.
        Piece chest = nearby.FirstOrDefault(p =>
        {
          if (ids.Contains(Uid(p))) return false;
          ZNetView view = p.GetComponent<ZNetView>();
          return view != null && view.IsValid() && p.m_name == model.GetComponent<Piece>().m_name;
        });
        if (chest == null) throw new InvalidOperationException("Failed to create chest for leftovers.");

        // Tagging the chest's ZDO with the token links it to this upgrade record.
        chest.GetComponent<ZNetView>().GetZDO().Set("architect_upgrade_tx", record.token);
        record.newOnes.Add(Uid(chest));
        newOnes.Add(chest.gameObject);
        // The chest is recorded and saved before it receives items.
        Save();

        Apply(planChests.MovedItems[i], chest.GetComponentInChildren<Container>().GetInventory());
        Save();
        yield return new WaitForSeconds(0.1f);
      }

      // The first OutputsInside entries are placed at their reserved spot as is. Later ones must
      // pass PostoDaObra.Bom, which may also return an adjusted position.
      for (int i = 0; i < planChests.Outputs.Count; i++)
      {
        if (!Net.Released() || !Net.Assemble || !Net.Dismantle)
          throw new InvalidOperationException("Update interrupted by the server.");

        Vector3 reserved = planChests.Locations[i], position = reserved;
        if (i >= planChests.OutputsInside
          && !PostoDaObra.Bom(planChests.Model, reserved, Quaternion.identity, null, out position))
          throw new InvalidOperationException("The space reserved for leftovers changed.");

        HashSet<string> ids = new HashSet<string>();
        List<Piece> nearby = new List<Piece>();
        // The snapshot is taken at the reserved spot while the search below uses position, which
        // can differ for entries validated by PostoDaObra.Bom.
        Piece.GetAllPiecesInRadius(reserved, 0.1f, nearby);
        foreach (Piece old in nearby) ids.Add(Uid(old));

        while (Player.m_localPlayer == null) yield return null;
        OperationWithoutEffects.Place(Player.m_localPlayer, planChests.Model, position, Quaternion.identity);

        nearby.Clear();
        Piece.GetAllPiecesInRadius(position, 0.1f, nearby);
        Piece chest = nearby.FirstOrDefault(p =>
        {
          if (ids.Contains(Uid(p))) return false;
          ZNetView view = p.GetComponent<ZNetView>();
          // Besides name and a valid view, the chest must sit within 0.05 degrees of the identity
          // rotation it was placed with.
          return view != null && view.IsValid() && p.m_name == planChests.Model.GetComponent<Piece>().m_name
            && Quaternion.Angle(p.transform.rotation, Quaternion.identity) < 0.05f;
        });
        if (chest == null) throw new InvalidOperationException("Failed to create chest for leftovers.");

        chest.GetComponent<ZNetView>().GetZDO().Set("architect_upgrade_tx", record.token);
        record.newOnes.Add(Uid(chest));
        newOnes.Add(chest.gameObject);
        Save();

        Container destination = chest.GetComponent<Container>();
        Apply(planChests.Outputs[i], destination.GetInventory());
        Save();
        yield return new WaitForSeconds(0.1f);
      }
    }
  }

  /// <summary>
  /// Keeps one ring marker and one pooled point outline alive between calls, tinted red for
  /// dismantle jobs and white otherwise.
  /// </summary>
  static class Ring
  {
    private static GameObject go;
    private static CircleProjector cp;
    private static Material red;
    private static Material white;
    private static bool inRed;
    /// <summary>
    /// -1 never matches a real radius, so the next Show rebuilds the segments.
    /// </summary>
    private static float radiusDone = -1f;

    /// <summary>
    /// Reflected handle on the projector's segment builder; Show skips the call when it is null.
    /// </summary>
    private static readonly MethodInfo mCreate = AccessTools.Method(typeof(CircleProjector), "CreateSegments");
    private static GameObject outline;
    /// <summary>
    /// Pool of outline markers; painted counts how many have already been tinted.
    /// </summary>
    private static readonly List<GameObject> snippets = new List<GameObject>();
    private static int painted;
    private static bool redOutline;
    /// <summary>
    /// Copies the prefab, mask and speed from the guard stone's area marker. Returns false when the
    /// scene or that marker is missing, and Show and Outline then return without drawing.
    /// </summary>
    private static bool Create()
    {
      GameObject guard = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("guard_stone") : null;
      PrivateArea area = guard != null ? guard.GetComponent<PrivateArea>() : null;
      CircleProjector source = area != null ? area.m_areaMarker : null;
      if (source == null || source.m_prefab == null) return false;

      go = new GameObject("Architect_Anel");
      // The object stays inactive while the projector is set up and is enabled only once its
      // fields are filled.
      go.SetActive(false);
      cp = go.AddComponent<CircleProjector>();
      cp.m_prefab = source.m_prefab;
      cp.m_mask = source.m_mask;
      cp.m_speed = source.m_speed;
      cp.m_radius = 1f;
      cp.m_nrOfSegments = 8;
      go.SetActive(true);
      radiusDone = -1f;
      return true;
    }

    private static void Paint()
    {
      foreach (Transform section in go.transform)
      {
        foreach (Renderer r in section.GetComponentsInChildren<Renderer>())
          r.sharedMaterial = TintOf(r, inRed);
      }
    }

    /// <summary>
    /// Moves the ring every call but rebuilds its segments only when the radius or the colour
    /// changes.
    /// </summary>
    internal static void Show(Vector3 center, float radius, bool dismantleJob = false)
    {
      if (go == null && !Create()) return;

      go.transform.position = center;
      // Changes below 0.02 m with the same colour are skipped.
      if (Mathf.Abs(radius - radiusDone) < 0.02f && inRed == dismantleJob) return;
      inRed = dismantleJob;

      radiusDone = radius;
      cp.m_radius = radius;
      // About one segment per 1.2 m of circumference: radius 10 gives 2π·10/1.2 ≈ 52.4, so 52
      // segments, while radius 1 gives 5, which is clamped up to 8. The 220 cap takes effect near
      // radius 42.
      cp.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * radius / 1.2f), 8, 220);
      // Any failure to rebuild is swallowed, and the old segments are repainted.
      if (mCreate != null) { try { mCreate.Invoke(cp, null); } catch { } }
      Paint();
    }

    /// <summary>
    /// Each point is x, z, then a horizontal direction x and z. The ring is hidden while the
    /// outline shows.
    /// </summary>
    internal static void Outline(List<float[]> points, float height, bool dismantleJob = false)
    {
      if (go == null && !Create()) return;

      go.SetActive(false);
      if (outline == null) outline = new GameObject("Architect_Contorno");

      // The pool only grows; spare markers are deactivated below instead of destroyed.
      while (snippets.Count < points.Count)
      {
        GameObject snippet = UnityEngine.Object.Instantiate(cp.m_prefab, outline.transform);
        snippets.Add(snippet);
      }

      // Markers are retinted only when new ones were added or the colour changed.
      if (snippets.Count > painted || redOutline != dismantleJob)
      {
        foreach (GameObject snippet in snippets)
          foreach (Renderer r in snippet.GetComponentsInChildren<Renderer>(true))
            r.sharedMaterial = TintOf(r, dismantleJob);

        painted = snippets.Count;
        redOutline = dismantleJob;
      }

      for (int i = 0; i < snippets.Count; i++)
      {
        bool wanted = i < points.Count;
        if (snippets[i].activeSelf != wanted) snippets[i].SetActive(wanted);
        if (!wanted) continue;

        float[] p = points[i];
        Vector3 at = new Vector3(p[0], height, p[1]);

        // Casts down from 200 m above over 500 m on the projector's mask to snap the marker to the
        // ground, and keeps height when nothing is hit.
        if (Physics.Raycast(at + Vector3.up * 200f, Vector3.down,
            out RaycastHit hit, 500f, cp.m_mask))
          at.y = hit.point.y;

        snippets[i].transform.SetPositionAndRotation(at,
            Quaternion.LookRotation(new Vector3(p[2], 0f, p[3])));
      }
    }

    /// <summary>
    /// Works on a copy of the material, and boosts the emission to 1.5 times the colour when the
    /// shader has that property.
    /// </summary>
    private static Material Dye(Material origin, Color c)
    {
      Material m = new Material(origin);
      if (m.HasProperty("_Color")) m.color = c;
      if (m.HasProperty("_EmissionColor"))
      {
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", c * 1.5f);
      }
      return m;
    }

    /// <summary>
    /// Both tints are built once from the first renderer seen and reused afterwards; Hide does not
    /// clear them.
    /// </summary>
    private static Material TintOf(Renderer r, bool dismantleJob)
    {
      if (red == null) red = Dye(r.sharedMaterial, new Color(1f, 0.12f, 0.08f));
      if (white == null) white = Dye(r.sharedMaterial, Color.white);
      return dismantleJob ? red : white;
    }

    /// <summary>
    /// Destroys the ring and the outline and resets the pool and counters, so the next Show or
    /// Outline starts with Create.
    /// </summary>
    internal static void Hide()
    {
      if (go != null) UnityEngine.Object.Destroy(go);
      if (outline != null) UnityEngine.Object.Destroy(outline);
      go = null; cp = null; outline = null; snippets.Clear(); painted = 0;
      radiusDone = -1f;
    }
  }

  // Keeps the blueprint out of no-build location areas by shifting it outward in
  // quarter-metre steps while the rotation stays put.
  static class ProtectedArea
  {
    /// <summary>
    /// Static list of all locations, read by reflection; Near returns an empty list when it cannot
    /// be read.
    /// </summary>
    private static readonly FieldInfo all = AccessTools.Field(typeof(Location), "s_allLocations");
    private static readonly MethodInfo maxRadius =
      AccessTools.Method(typeof(Location), "GetMaxRadius");

    private struct Area { internal Vector2 c; internal float r; }

    /// <summary>
    /// Collects no-build locations whose centre lies within reach of the point, measured
    /// horizontally.
    /// </summary>
    private static List<Area> Near(Vector3 point, float reach)
    {
      List<Area> found = new List<Area>();
      if (!(all?.GetValue(null) is IEnumerable<Location> locations)) return found;

      foreach (Location loc in locations)
      {
        if (loc == null || !loc.m_noBuild) continue;

        Vector3 at = loc.transform.position;
        Vector2 here = new Vector2(at.x, at.z);
        if (Vector2.Distance(here, new Vector2(point.x, point.z)) > reach) continue;

        // The radius is the override when positive, otherwise GetMaxRadius, otherwise the exterior
        // radius when that method is absent.
        float r = loc.m_noBuildRadiusOverride > 0f ? loc.m_noBuildRadiusOverride
                : maxRadius != null ? (float)maxRadius.Invoke(loc, null) : loc.m_exteriorRadius;
        found.Add(new Area { c = here, r = r });
      }
      return found;
    }

    // Areas whose centres lie within 3 m of each other are merged into one entry
    // (x, radius, z) that keeps the largest radius.
    internal static List<Vector3> Areas(Vector3 point, float reach)
    {
      List<Vector3> lines = new List<Vector3>();
      // The 60 m margin also picks up areas whose centre lies beyond reach but whose circle can
      // still come close.
      foreach (Area a in Near(point, reach + 60f))
      {
        bool Here(Vector3 x) => new Vector2(x.x - a.c.x, x.z - a.c.y).magnitude < 3f;

        // Joins the first existing entry within 3 m; areas are added in the order Near returns
        // them.
        int open = lines.FindIndex(Here);
        if (open < 0) { lines.Add(new Vector3(a.c.x, a.r, a.c.y)); continue; }
        if (a.r > lines[open].y) lines[open] = new Vector3(lines[open].x, a.r, lines[open].z);
      }
      return lines;
    }

    // An entry from Areas, packed as (x, radius, z), covers the point when the point lies inside
    // its circle, measured horizontally.
    internal static bool Covers(Vector3 area, Vector3 point)
    {
      return new Vector2(point.x - area.x, point.z - area.z).magnitude < area.y;
    }

    /// <summary>
    /// True when any piece lies within an area's radius plus a 0.25 m margin.
    /// </summary>
    private static bool Inside(List<Area> areas, BlueprintData p, Vector3 anchor, Quaternion rot)
    {
      foreach (BlueprintPart part in p.Pieces)
      {
        Vector3 piece = anchor + rot * part.Local;
        Vector2 at = new Vector2(piece.x, piece.z);
        foreach (Area a in areas)
          if (Vector2.Distance(at, a.c) < a.r + 0.25f) return true;
      }
      return false;
    }

    // Walks outward from the nearest area. Returns how far it moved, 0 when nothing
    // overlaps and -1 when no free spot lies within 40 m.
    internal static float MoveAway(BlueprintData p, ref Vector3 anchor, float rotation)
    {
      if (p == null || p.Pieces.Count == 0) return 0f;
      Quaternion turn = Quaternion.Euler(0f, rotation, 0f);

      // The mean of the rotated offsets is the blueprint's centre; for two pieces at (0,0,0) and
      // (4,0,0) with no rotation it is (2,0,0).
      Vector3 center = Vector3.zero;
      foreach (BlueprintPart part in p.Pieces) center += turn * part.Local;
      center /= p.Pieces.Count;

      Vector3 target = anchor + center;
      List<Area> areas = Near(target, 150f);
      if (areas.Count == 0 || !Inside(areas, p, anchor, turn)) return 0f;

      // Nearest means the smallest distance to the circle's edge, which is negative when the
      // centre lies inside.
      Area nearest = areas[0];
      float bestGap = float.MaxValue;
      foreach (Area a in areas)
      {
        float gap = Vector2.Distance(a.c, new Vector2(target.x, target.z)) - a.r;
        if (gap < bestGap) { bestGap = gap; nearest = a; }
      }

      Vector2 outward = new Vector2(target.x, target.z) - nearest.c;
      // A centre on the area's centre has no direction, so it is pushed toward +z.
      if (outward.sqrMagnitude < 0.0001f) outward = Vector2.up;
      outward.Normalize();

      // Tries up to 160 steps and moves the whole anchor to the first spot clear of every area; a
      // success at 3.5 m returns 3.5.
      for (float step = 0.25f; step <= 40f; step += 0.25f)
      {
        Vector3 test = anchor + new Vector3(outward.x, 0f, outward.y) * step;
        if (!Inside(areas, p, test, turn)) { anchor = test; return step; }
      }
      return -1f;
    }
  }

  // Writes a blueprint copy under a safe, unused file name.
  static class CopyFile
  {
    /// <summary>
    /// Strips a .blueprint suffix, replaces control and invalid file-name characters with '_',
    /// trims spaces and dots and caps the length at 80. It throws when nothing is left. A reserved
    /// device stem gets a prefix, so "aux.txt" becomes "Blueprint aux.txt".
    /// </summary>
    internal static string SafeName(string name)
    {
      string n = (name ?? "").Trim();
      if (n.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase))
        n = n.Substring(0, n.Length - 10);

      System.Text.StringBuilder safe = new System.Text.StringBuilder();
      foreach (char c in n)
        safe.Append(char.IsControl(c) || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
      n = safe.ToString().Trim(' ', '.');
      if (n.Length > 80) n = n.Substring(0, 80).TrimEnd(' ', '.');
      if (n.Length == 0) throw new ArgumentException("Give the blueprint a name.");

      string stem = n.Split('.')[0].ToUpperInvariant();
      if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
        || stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT"))
        && stem[3] >= '1' && stem[3] <= '9')
        n = "Blueprint " + n;
      return n;
    }

    /// <summary>
    /// Tries "name", then "name (1)" up to "name (999)", and returns the full path of the file it
    /// wrote.
    /// </summary>
    internal static string Save(string folder, string name, IList<string> lines)
    {
      string safe = SafeName(name);
      Directory.CreateDirectory(folder);

      string final = null;
      for (int visible = 0; visible < 1000; visible++)
      {
        string candidate = safe + (visible == 0 ? "" : " (" + visible.ToString(CultureInfo.InvariantCulture) + ")");
        final = Path.Combine(folder, candidate + ".blueprint");
        FileStream stream;
        try
        {
          // CreateNew fails when the file exists, so claiming a name and creating the file happen
          // in one step.
          stream = new FileStream(final, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch (IOException)
        {
          // Only a name clash moves on to the next number; other IO errors propagate.
          if (File.Exists(final)) continue;
          throw;
        }

        try
        {
          // UTF-8 without a byte-order mark; the header comes first and then the given lines, in
          // order.
          using (StreamWriter writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
          {
            writer.WriteLine("#Name:" + candidate);
            writer.WriteLine("#Creator:Architect");
            writer.WriteLine("#Description:Copy of the build; no inventories or damage state.");
            writer.WriteLine("#Category:Architect");
            writer.WriteLine("#Pieces");
            foreach (string line in lines) writer.WriteLine(line);
          }
        }
        catch
        {
          // A failed write deletes the half-written file before the error is rethrown.
          try { File.Delete(final); } catch { }
          throw;
        }
        return final;
      }
      throw new IOException("There are already too many copies with this name.");
    }
  }
}
