/*
 * Runs an automatic build schedule: it draws material from chests and piles near a central bench
 * into a reserve held in memory, carries that material to each build site in helper chests, and
 * then drives each task through storing, moving, levelling and building. All state lives in static
 * fields. Read loads it once from a per-world text file, and Save writes the whole file back after
 * almost every change. Update is polled and advances the first unfinished queued task. Starting,
 * delivery, leftover collection and helper cleanup run as coroutines, and the starting,
 * delivering, collecting and cleaningHelpers flags keep each of them from running twice at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Architect {
  internal static partial class BuildRoutine {
    /// <summary>
    /// Every number in the state file is written and parsed with the invariant culture, so a file
    /// saved under one locale reads back the same under another.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    /// <summary>
    /// This marker is written into a task's delivered map once every helper at its site has been
    /// dismantled. Sites without it are queued for cleanup again. StartInParts removes the same
    /// literal so a rerun site gets cleaned again.
    /// </summary>
    const string CleanupDone = "@limpa-v2";
    /// <summary>
    /// This ZDO bool key marks chests and benches the schedule placed. IsHelper and the Harmony
    /// postfix read it, and MarkAuxiliary sets it.
    /// </summary>
    const string Helper = "architect_agenda_auxiliar";
    /// <summary>
    /// This ZDO bool key marks crafting stations the schedule placed at a site, so cleanup can
    /// destroy them and credit their recipe back to the reserve.
    /// </summary>
    const string AuxiliaryStation = "architect_agenda_estacao";
    /// <summary>
    /// Material held outside every chest, keyed by item prefab name. It is null until Read runs.
    /// Save writes only positive counts, and Read keeps only positive counts.
    /// </summary>
    static Dictionary<string, int> reserve;
    /// <summary>
    /// Set on the first Read so the file is parsed only once. Nothing in this class sets it back to
    /// false.
    /// </summary>
    static bool read;
    /// <summary>
    /// True while a schedule is running. It is saved as the first line of the state file.
    /// </summary>
    static bool active;
    /// <summary>
    /// The position of the bench the schedule started from. Chests and piles within ChestRadius of
    /// it form the base that pays into the reserve and receives it back.
    /// </summary>
    static Vector3? central;
    /// <summary>
    /// True when the queue covers every unfinished task. NextInQueue chains to a following task
    /// only in that case.
    /// </summary>
    static bool fullSchedule;
    /// <summary>
    /// Blocks a second Kickoff while a start is in progress. StartProtected clears it in its
    /// finally block.
    /// </summary>
    static bool starting;
    static float nextMissing;
    internal static string Notice;
    static float next;
    static string File() { return Path.Combine(BlueprintData.StateFolder, "rotina-" + Net.WorldId() + ".txt"); }
    /// <summary>
    /// Task keys in the order the schedule runs them.
    /// </summary>
    static List<string> queue = new List<string>();
    /// <summary>
    /// Keys of tasks whose whole material has already been drawn into the reserve. A queued task
    /// that is not in this set must go through Pay before any of its steps run.
    /// </summary>
    static HashSet<string> paidOnes = new HashSet<string>();
    static Dictionary<string, Dictionary<string, int>> deliveredOnes = new Dictionary<string, Dictionary<string, int>>();
    static readonly Dictionary<string, RecipeCache> recipes = new Dictionary<string, RecipeCache>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A cached entry is thrown away by FileRecipe when the file's write time or size changes, or
    /// when the ZNetScene instance changes. This forces material and stations to be counted again.
    /// </summary>
    sealed class RecipeCache { internal long Data, Size; internal ZNetScene Scene; internal Dictionary<string, int> Material; internal List<CraftingStation> Stations; }
    /// <summary>
    /// Keys of tasks waiting for material. While this list is not empty, the saved state is the
    /// waiting header and UpdateMissing keeps planning again every 2 s.
    /// </summary>
    static List<string> missingTasks = new List<string>();
    /// <summary>
    /// For each task name, the readable shortage lines that Plan built, such as "Stone 35/65".
    /// </summary>
    internal static readonly List<KeyValuePair<string, List<string>>> Missing = new List<KeyValuePair<string, List<string>>>();
    /// <summary>
    /// Cooldown table used by Can: each key maps to the time before which another attempt is
    /// refused.
    /// </summary>
    static readonly Dictionary<string, float> attemptNumber = new Dictionary<string, float>();
    static readonly HashSet<string> warmedRecipes = new HashSet<string>();
    /// <summary>
    /// Keys of sites with a leftover collection running. It blocks a second collection, and cleanup
    /// skips those sites until the collection finishes.
    /// </summary>
    static readonly HashSet<string> collecting = new HashSet<string>();
    /// <summary>
    /// Maps a site key to its position for sites whose helper pieces still need dismantling.
    /// </summary>
    static readonly Dictionary<string, Vector3> clear = new Dictionary<string, Vector3>();
    static readonly Dictionary<string, float> attemptCleanup = new Dictionary<string, float>();
    internal static bool Active { get { Read(); return active; } }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class RestoreAuxiliary {
      /// <summary>
      /// Runs after the game creates an object from network data. If the object's ZDO carries the
      /// helper flag, its resource list is emptied again. MarkAuxiliary clears resources only on
      /// the live instance, so without this a helper loaded again from the world would get back its
      /// prefab's refund. GetBool is found by reflection on the ZDO's runtime type.
      /// </summary>
      internal static void Postfix(object zdo, GameObject __result) {
        if (zdo == null || __result == null) return;
        var m = zdo.GetType().GetMethod("GetBool", new Type[] { typeof(string), typeof(bool) });
        if (m != null && (bool)m.Invoke(zdo, new object[] { Helper, false })) {
          var pr = __result.GetComponent<Piece>();
          if (pr != null) pr.m_resources = new Piece.Requirement[0];
        }
      }
    }

    /// <summary>
    /// Every field is first reset to an empty, stopped default. A missing file or an unknown header
    /// therefore leaves an idle schedule. If an exception stops parsing partway, the fields parsed
    /// before it keep their values and the rest keep their defaults.
    /// </summary>
    static void Read() {
      if (read) return;
      read = true;
      active = false;
      central = null;
      reserve = new Dictionary<string, int>();
      queue = new List<string>();
      paidOnes = new HashSet<string>();
      deliveredOnes = new Dictionary<string, Dictionary<string, int>>();
      fullSchedule = false;
      missingTasks.Clear();
      try {
        string path = File();
        if (!System.IO.File.Exists(path)) return;
        var lines = System.IO.File.ReadAllLines(path);
        // Only the three known headers are accepted: running, waiting and stopped.
        if (lines.Length < 1 || lines[0] != "v1|ativa" && lines[0] != "v1|espera" && lines[0] != "v1|parada") return;
        active = lines[0] == "v1|ativa";
        if (lines.Length > 1) {
          foreach (var part in lines[1].Split(';')) {
            var kv = part.Split('=');
            int v;
            // The reserve line is a list of "name=count" pairs joined by ';', for example
            // "Stone=65;Wood=20". Pairs that are malformed or have a count of zero or less are
            // dropped.
            if (kv.Length == 2 && int.TryParse(kv[1], out v) && v > 0) reserve[kv[0]] = v;
          }
        }
        if (lines.Length > 2) {
          var f = lines[2].Split('|');
          // The central line holds three floats separated by '|'. An empty line splits into a
          // single field, so central stays null. A malformed number throws, and the catch below
          // ends parsing there.
          if (f.Length == 3) central = new Vector3(float.Parse(f[0], C), float.Parse(f[1], C), float.Parse(f[2], C));
        }
        if (lines.Length > 3) queue = lines[3].Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (lines.Length > 4) paidOnes = new HashSet<string>(lines[4].Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries));
        // With three lines or fewer there is no queue line. The queue is then rebuilt from every
        // unfinished task, and all of those tasks count as paid.
        if (lines.Length <= 3) {
          queue = BuildSchedule.Read().Where(t => t.Situation != "feita").Select(BuildSchedule.Key).ToList();
          paidOnes = new HashSet<string>(queue);
        }
        // The sixth line holds "toda" for a full schedule. When that line is absent, a queue of
        // more than one task counts as full.
        fullSchedule = lines.Length > 5 ? lines[5] == "toda" : queue.Count > 1;
        // Each remaining line holds an escaped task key, a tab, and then item counts in the same
        // format as the reserve line. Escaping the key keeps a tab inside it from breaking the
        // split.
        for (int i = 6; i < lines.Length; i++) {
          var h = lines[i].Split('\t');
          if (h.Length != 2) continue;
          var d = new Dictionary<string, int>();
          foreach (var part in h[1].Split(';')) {
            var kv = part.Split('=');
            int v;
            if (kv.Length == 2 && int.TryParse(kv[1], out v) && v > 0) d[kv[0]] = v;
          }
          deliveredOnes[Uri.UnescapeDataString(h[0])] = d;
        }
        // Save writes the waiting keys into the queue line when the schedule is not running, so in
        // the waiting state that line is read back into missingTasks.
        if (lines[0] == "v1|espera") missingTasks = new List<string>(queue);
      } catch (Exception ex) { Plugin.Log.LogWarning("Automatic schedule: " + ex.Message); }
    }
    /// <summary>
    /// The whole file is written on each call. The header is "ativa" while running, "espera" while
    /// tasks wait for material, and "parada" otherwise. Failures are only logged.
    /// </summary>
    static void Save() {
      try {
        Directory.CreateDirectory(BlueprintData.StateFolder);
        var lines = new List<string>();
        lines.Add(active ? "v1|ativa" : missingTasks.Count > 0 ? "v1|espera" : "v1|parada");
        lines.Add(string.Join(";", reserve.Where(kv => kv.Value > 0).Select(kv => kv.Key + "=" + kv.Value.ToString(C)).ToArray()));
        lines.Add(central == null ? "" : central.Value.x.ToString("R", C) + "|" + central.Value.y.ToString("R", C) + "|" + central.Value.z.ToString("R", C));
        // When the schedule is not running, this line carries the waiting keys instead of the
        // queue, to match Read.
        lines.Add(string.Join("\t", (active ? queue : missingTasks).ToArray()));
        lines.Add(string.Join("\t", paidOnes.ToArray()));
        lines.Add(fullSchedule ? "toda" : "parcial");
        lines.AddRange(deliveredOnes.Select(kv => Uri.EscapeDataString(kv.Key) + "\t" + string.Join(";", kv.Value.Select(p => p.Key + "=" + p.Value.ToString(C)).ToArray())));
        System.IO.File.WriteAllLines(File(), lines.ToArray());
      } catch (Exception ex) { Plugin.Log.LogWarning("Automatic schedule: " + ex.Message); }
    }
    /// <summary>
    /// Adds 20% rounded up, plus 5. For example, 50 becomes ceil(60) + 5 = 65. Zero or a negative
    /// count gives 0.
    /// </summary>
    static int StonesWithSlack(int p) { return p > 0 ? Mathf.CeilToInt(p * 1.2f) + 5 : 0; }
    /// <summary>
    /// Sums a piece's requirements by item prefab name, merging entries that name the same item.
    /// Null entries and entries with no amount are skipped. A null piece gives an empty map.
    /// </summary>
    static Dictionary<string, int> Recipe(Piece p) {
      var cost = new Dictionary<string, int>();
      if (p == null || p.m_resources == null) return cost;
      foreach (var r in p.m_resources) {
        if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
        string name = Utils.GetPrefabName(r.m_resItem.gameObject);
        int d; cost.TryGetValue(name, out d); cost[name] = d + r.m_amount;
      }
      return cost;
    }
    /// <summary>
    /// Returns the cache entry for a file path. A stale entry is replaced by an empty one, so
    /// callers fill Material or Stations lazily. A missing file counts as size 0.
    /// </summary>
    static RecipeCache FileRecipe(string file) {
      var info = new FileInfo(file);
      long size = info.Exists ? info.Length : 0L;
      RecipeCache r;
      if (!recipes.TryGetValue(file, out r) || r.Data != info.LastWriteTimeUtc.Ticks || r.Size != size || r.Scene != ZNetScene.instance) {
        r = new RecipeCache { Data = info.LastWriteTimeUtc.Ticks, Size = size, Scene = ZNetScene.instance };
        recipes[file] = r;
      }
      return r;
    }
    /// <summary>
    /// Only assembly tasks ("montar") need stations, and each station name is listed once. A
    /// blueprint that fails to load returns an empty list that is not cached, so the next call
    /// tries again. The level warning is throttled to once every 300 s per file and station.
    /// </summary>
    static List<CraftingStation> Stations(BuildSchedule.Task t) {
      var list = new List<CraftingStation>();
      if (t.Type != "montar") return list;
      var cache = FileRecipe(t.File);
      if (cache.Stations != null) return cache.Stations;
      BlueprintData data;
      try { data = BlueprintData.Reference(t.File); } catch { return list; }
      foreach (var part in data.Pieces) {
        var piece = part.Piece;
        if (piece == null || piece.m_craftingStation == null) continue;
        var st = piece.m_craftingStation;
        if (!list.Any(x => x.m_name == st.m_name)) list.Add(st);
        var level = piece.GetType().GetField("m_minStationLevel");
        if (level != null && Convert.ToInt32(level.GetValue(piece)) > 1 && Can("nivel-estacao" + t.File + st.m_name, 300f))
          Plugin.Log.LogWarning("Automatic schedule: " + t.Name + " requires a level above 1 of " + st.m_name + "; the schedule provides only the basic station, without extensions.");
      }
      cache.Stations = list;
      return list;
    }
    /// <summary>
    /// The '@' prefix keeps this key apart from item names, so CollectLeftoverInParts skips it when
    /// it returns items.
    /// </summary>
    static string StationKey(CraftingStation st) { return "@estacao/" + st.m_name; }
    /// <summary>
    /// Returns the recipe cost of this task's stations that are not yet marked as delivered in its
    /// record. BenchAtLocation holds this amount back from the chests.
    /// </summary>
    static Dictionary<string, int> StationsToDeliver(BuildSchedule.Task t) {
      var cost = new Dictionary<string, int>();
      Dictionary<string, int> done;
      deliveredOnes.TryGetValue(BuildSchedule.Key(t), out done);
      foreach (var st in Stations(t)) {
        if (done != null && done.ContainsKey(StationKey(st))) continue;
        foreach (var kv in Recipe(st.GetComponent<Piece>())) { int d; cost.TryGetValue(kv.Key, out d); cost[kv.Key] = d + kv.Value; }
      }
      return cost;
    }
    /// <summary>
    /// Totals every piece's resources in the blueprint and caches the result per file. A failed
    /// load returns an empty map that is not cached.
    /// </summary>
    static Dictionary<string, int> BlueprintMaterial(string file) {
      var cache = FileRecipe(file);
      if (cache.Material != null) return cache.Material;
      var material = new Dictionary<string, int>();
      BlueprintData data;
      try { data = BlueprintData.Reference(file); } catch { return material; }
      foreach (var part in data.Pieces) {
        if (part.Piece == null || part.Piece.m_resources == null) continue;
        foreach (var r in part.Piece.m_resources) {
          if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
          string name = Utils.GetPrefabName(r.m_resItem.gameObject);
          int d; material.TryGetValue(name, out d); material[name] = d + r.m_amount;
        }
      }
      cache.Material = material;
      return material;
    }
    // Everything a build asks for: the stone for the terrain, its pieces and its stations.
    static Dictionary<string, int> Asks(BuildSchedule.Task t, out string error) {
      // Storing tasks and houses already assembled need nothing. Every other task needs a stone
      // count. A move task ends up needing only stone, because Stations returns nothing for it.
      // For example, 50 stones plus a blueprint needing 30 wood asks for Stone 65 and Wood 30,
      // plus any station recipes.
      error = null;
      var need = new Dictionary<string, int>();
      if (t.Type == "guardar" || t.Situation == "montada") return need;
      if (t.Stones <= 0) { error = t.Name + ": " + Text.T("missing the stone count for the preparation"); return need; }
      need["Stone"] = StonesWithSlack(t.Stones);
      if (t.Type == "montar")
        foreach (var kv in BlueprintMaterial(t.File)) { int d; need.TryGetValue(kv.Key, out d); need[kv.Key] = d + kv.Value; }
      foreach (var st in Stations(t))
        foreach (var kv in Recipe(st.GetComponent<Piece>())) { int d; need.TryGetValue(kv.Key, out d); need[kv.Key] = d + kv.Value; }
      return need;
    }
    /// <summary>
    /// Converts a prefab name to the item's shared name, which is the name inventories count by.
    /// Returns null when ObjectDB or the ItemDrop is missing.
    /// </summary>
    static string ItemName(string prefab) {
      var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
      var drop = go != null ? go.GetComponent<ItemDrop>() : null;
      return drop == null ? null : drop.m_itemData.m_shared.m_name;
    }
    /// <summary>
    /// Searches every loaded container. Distance is measured horizontally only, so chests at any
    /// height within ChestRadius count.
    /// </summary>
    static List<Container> Chests(Vector3 c) {
      var list = new List<Container>();
      foreach (var chest in UnityEngine.Object.FindObjectsOfType<Container>()) {
        // Chests in use, bench chests, the sites' helper chests, and those the player may not use
        // are left out.
        if (chest == null || chest.GetInventory() == null || chest.IsInUse()) continue;
        var piece = chest.GetComponentInParent<Piece>();
        if (piece == null || BuildBench.Eh(piece) || IsHelper(piece)) continue;
        if (!Owner.Chest(piece) && !Owner.Admin) continue;
        var at = chest.transform.position;
        if (new Vector2(at.x - c.x, at.z - c.z).magnitude > Plugin.ChestRadius.Value || !Owner.Access(at, 0f, false, false)) continue;
        list.Add(chest);
      }
      return list;
    }
    /// <summary>
    /// The stock is keyed by shared item name, not prefab name. Each material pile adds its recipe
    /// amount.
    /// </summary>
    static Dictionary<string, int> BaseStock(Vector3 c) {
      var stock = new Dictionary<string, int>();
      foreach (var chest in Chests(c))
        foreach (var it in chest.GetInventory().GetAllItems()) { int d; stock.TryGetValue(it.m_shared.m_name, out d); stock[it.m_shared.m_name] = d + it.m_stack; }
      foreach (var p in MaterialPiles.Near(c, Plugin.ChestRadius.Value)) {
        var r = MaterialPiles.Recipe(p);
        if (r == null || r.m_resItem == null) continue;
        string name = r.m_resItem.m_itemData.m_shared.m_name;
        int d; stock.TryGetValue(name, out d); stock[name] = d + r.m_amount;
      }
      return stock;
    }
    /// <summary>
    /// Counts one prefab's item in the base chests and piles. Returns 0 when the prefab has no item
    /// name.
    /// </summary>
    static int InBase(Vector3 c, string prefab) {
      string name = ItemName(prefab);
      if (name == null) return 0;
      int total = 0;
      foreach (var chest in Chests(c)) total += chest.GetInventory().CountItems(name, -1, true);
      foreach (var p in MaterialPiles.Near(c, Plugin.ChestRadius.Value)) {
        var r = MaterialPiles.Recipe(p);
        if (r != null && r.m_resItem != null && r.m_resItem.m_itemData.m_shared.m_name == name) total += r.m_amount;
      }
      return total;
    }
    /// <summary>
    /// Takes up to n items, first from chests in scan order and then from piles. A pile is
    /// destroyed whole, so the result can exceed n. For example, needing 10 from a pile of 30
    /// returns 30, and Pay adds all of it to the reserve.
    /// </summary>
    static int Take(Vector3 c, string prefab, int n) {
      string name = ItemName(prefab);
      if (name == null) return 0;
      int taken = 0;
      foreach (var chest in Chests(c)) {
        if (n <= 0) break;
        var inv = chest.GetInventory();
        // The loop runs over a copy because RemoveItem changes the inventory's list while it is
        // being walked.
        foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems())) {
          if (n <= 0) break;
          if (it.m_shared.m_name != name) continue;
          int take = Mathf.Min(n, it.m_stack);
          it.m_stack -= take;
          n -= take;
          taken += take;
          if (it.m_stack == 0) inv.RemoveItem(it);
        }
        PileTakeAll.Changed(inv);
      }
      foreach (var p in MaterialPiles.Near(c, Plugin.ChestRadius.Value)) {
        if (n <= 0) break;
        var r = MaterialPiles.Recipe(p);
        if (r == null || r.m_resItem == null || r.m_resItem.m_itemData.m_shared.m_name != name) continue;
        var nview = p.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) continue;
        nview.ClaimOwnership();
        int take = r.m_amount;
        ZNetScene.instance.Destroy(p.gameObject);
        n -= take;
        taken += take;
      }
      return taken;
    }

    /// <summary>
    /// Does the same as Take, but spreads the work across frames according to Budget. Each amount
    /// is reported through tookOut as soon as it is removed, so the caller records it in the
    /// reserve and saves before yielding. The loop stops if the chest disappears or comes into use
    /// partway.
    /// </summary>
    static System.Collections.IEnumerator TakeInParts(Vector3 c, string prefab, int n, Action<int> tookOut) {
      string name = ItemName(prefab);
      if (name == null) yield break;
      foreach (var chest in Chests(c)) {
        if (!Budget.Finished()) yield return null;
        if (n <= 0) break;
        var inv = chest.GetInventory();
        foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems())) {
          if (!Budget.Finished()) yield return null;
          if (chest == null || chest.IsInUse() || !active && reserve == null) yield break;
          if (n <= 0) break;
          if (it.m_shared.m_name != name) continue;
          int take = Mathf.Min(n, it.m_stack);
          it.m_stack -= take;
          n -= take;
          if (it.m_stack == 0) inv.RemoveItem(it);
          PileTakeAll.Changed(inv);
          tookOut(take);
        }
        if (n <= 0) break;
      }
      foreach (var p in MaterialPiles.Near(c, Plugin.ChestRadius.Value)) {
        if (!Budget.Finished()) yield return null;
        if (n <= 0) break;
        var r = MaterialPiles.Recipe(p);
        if (r == null || r.m_resItem == null || r.m_resItem.m_itemData.m_shared.m_name != name) continue;
        var nview = p.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) continue;
        nview.ClaimOwnership();
        int take = r.m_amount;
        ZNetScene.instance.Destroy(p.gameObject);
        n -= take;
        tookOut(take);
      }
    }

    /// <summary>
    /// Ignored while a start is already in progress. Otherwise the start runs as a coroutine on the
    /// plugin.
    /// </summary>
    internal static void Kickoff(Piece workbench, List<BuildSchedule.Task> so = null) {
      if (starting) return;
      starting = true;
      Plugin.Instance.StartCoroutine(StartProtected(workbench, so));
    }
    /// <summary>
    /// The finally block clears starting even when the start coroutine throws or is stopped.
    /// </summary>
    static System.Collections.IEnumerator StartProtected(Piece workbench, List<BuildSchedule.Task> so) {
      try {
      yield return BuildWork.Traverse(StartInParts(workbench, so));
      } finally { starting = false; }
    }
    /// <summary>
    /// The start sequence is: read state, preload blueprints, check every task's asks, plan against
    /// the base, draw material into the reserve, admit tasks in order while the reserve covers
    /// them, then activate and save.
    /// </summary>
    static System.Collections.IEnumerator StartInParts(Piece workbench, List<BuildSchedule.Task> so) {
      Read();
      if (active) { Plugin.Notify(Text.T("The automatic schedule is already in progress.")); yield break; }
      if (workbench == null) yield break;
      var c = workbench.transform.position;
      central = c;
      var ordered = BuildSchedule.Read().Where(t => t.Situation != "feita").ToList();
      // When the caller passes tasks, only those keys are started. Otherwise every unfinished task
      // is.
      var keys = so == null ? null : new HashSet<string>(so.Select(BuildSchedule.Key));
      var pending = ordered.Where(t => keys == null || keys.Contains(BuildSchedule.Key(t))).ToList();
      if (pending.Count == 0) { if (ordered.Count == 0) Plugin.Notify(Text.T("Build schedule completed.")); yield break; }
      // Blueprint files not yet loaded are loaded first, one per step, before anything else.
      foreach (var t in pending) {
        if (!Budget.Finished()) yield return null;
        if (t.Type == "montar") yield return BlueprintData.Preload(t.File);
      }
      // The first task with an error, such as a missing stone count, aborts the start before any
      // material is taken.
      foreach (var t in pending) {
        if (!Budget.Finished()) yield return null;
        string why; Asks(t, out why);
        if (why != null) { Plugin.Notify(why); yield break; }
      }
      // A build left over from an interrupted run must be redone, sequence and all: its
      // delivery and bench stay spent, or the tasks behind it would run out of material.
      foreach (var t in pending) {
        var k = BuildSchedule.Key(t);
        // A delivered record survives only for tasks that are still in the saved queue. Any other
        // task starts its delivery from zero.
        if (!queue.Contains(k)) { deliveredOnes.Remove(k); paidOnes.Remove(k); }
      }
      foreach (var t in pending) {
        Dictionary<string, int> d;
        // Removing the cleanup and collected flags lets these sites be collected and dismantled
        // again after this run.
        if (deliveredOnes.TryGetValue(BuildSchedule.Key(t), out d)) { d.Remove("@limpa-v2"); d.Remove("@recolhida"); }
      }
      // On screen there is one schedule; it runs whole and runs on as far as the reserve allows.
      fullSchedule = pending.Count == ordered.Count;
      Dictionary<string, int> balance;
      HashSet<string> newOnes;
      // Plan checks the tasks against base stock plus the reserve. balance receives the total
      // material of the tasks that fit, in order.
      Plan(c, pending, out balance, out newOnes);
      // Nothing can start: name what is missing, so the player knows what to bring.
      if (newOnes.Count == 0) {
        // This is the waiting state. Saving it lets UpdateMissing retry every 2 s, even after a
        // reload.
        missingTasks = pending.Select(BuildSchedule.Key).ToList();
        Save();
        var names = Missing.SelectMany(f => f.Value).ToArray();
        Plugin.Log.LogInfo("Automatic schedule: missing material: " + string.Join(", ", names));
        Plugin.Notify(Text.T("Missing materials for the schedule") + ": " + string.Join(", ", names));
        yield break;
      }
      // Reserved ahead of running, as many whole ones as the reserve covers. Two that each
      // fit its own do not fit together, and what should have been delivered walks around
      // afterwards, with no material left for the ones that did get through.
      foreach (var ask in balance) {
        if (!Budget.Finished()) yield return null;
        // Only what the reserve lacks is taken. For example, Stone 65 needed with 20 already
        // reserved takes 45. Each chunk is saved as soon as it is taken.
        var k = ask.Key; var n = Mathf.Max(0, ask.Value - Reservation(k));
        yield return TakeInParts(c, k, n, got => { reserve[k] = Reservation(k) + got; Save(); });
      }
      // Tasks are checked again against what actually reached the reserve, since chests can change
      // between planning and taking. Tasks are admitted in queue order until one does not fit, and
      // each admitted task's share is subtracted from the balance.
      balance = new Dictionary<string, int>(reserve);
      newOnes.Clear();
      foreach (var t in pending) {
        if (!Budget.Finished()) yield return null;
        Dictionary<string, int> delivery;
        string why;
        delivery = PendingDelivery(t, out why);
        if (delivery.Any(kv => kv.Value > 0 && (!balance.ContainsKey(kv.Key) || balance[kv.Key] < kv.Value))) break;
        foreach (var kv in delivery) {
          if (!Budget.Finished()) yield return null;
          if (kv.Value > 0) balance[kv.Key] -= kv.Value;
        }
        newOnes.Add(BuildSchedule.Key(t));
      }
      // No build could be taken out; say what is missing instead of pretending it is not.
      if (newOnes.Count == 0) {
        missingTasks = pending.Select(BuildSchedule.Key).ToList();
        // This second Plan only refills Missing for display; its result is not used.
        Plan(c, pending, out balance, out newOnes);
        Save();
        yield break;
      }
      // The queue holds every pending task, but only the admitted ones count as paid. Pay covers
      // the others later, one at a time.
      queue = pending.Select(BuildSchedule.Key).ToList();
      paidOnes = newOnes;
      Missing.Clear();
      missingTasks.Clear();
      active = true;
      Save();
      attemptNumber.Clear();
      Plugin.Log.LogInfo("Automatic schedule: started with " + newOnes.Count + " of " + queue.Count + " build(s); "
        + string.Join(", ", reserve.Select(kv => kv.Key + " " + kv.Value).ToArray()));
      if (so != null && pending.Count == 1) Plugin.Notify(pending[0].Name + ": " + Text.T("the steps are shown on the right side of the screen."));
      else Plugin.Notify(Text.T("Automatic schedule started; the material left the base. Follow the notice on the right."));
      yield break;
    }
    /// <summary>
    /// Returns the next unfinished task after t in queue order. Returns null unless a full schedule
    /// of at least two tasks is running, and also when t is not queued.
    /// </summary>
    internal static BuildSchedule.Task NextInQueue(List<BuildSchedule.Task> l, BuildSchedule.Task t) {
      Read();
      if (!active || !fullSchedule || queue.Count < 2) return null;
      int i = queue.IndexOf(BuildSchedule.Key(t));
      if (i < 0) return null;
      for (int k = i + 1; k < queue.Count; k++) {
        var next = l.FirstOrDefault(a => BuildSchedule.Key(a) == queue[k]);
        if (next != null && next.Situation != "feita") return next;
      }
      return null;
    }
    /// <summary>
    /// Decides whether a message belongs to the schedule. The stop message always does. The
    /// completion message does only when nothing is unfinished. A "&lt;name&gt;: completed."
    /// message does only when the name matches a queued task, ignoring case.
    /// </summary>
    internal static bool ScreenNotice(string s) {
      if (s == Text.T("Automatic schedule stopped.")) return true;
      if (s == Text.T("Build schedule completed.")) return !BuildSchedule.Read().Any(t => t.Situation != "feita");
      if (!s.Contains(": " + Text.T("completed."))) return false;
      var list = BuildSchedule.Read();
      return queue.Any(k => list.Any(t => BuildSchedule.Key(t) == k && s.StartsWith(t.Name + ": ", StringComparison.OrdinalIgnoreCase)));
    }
    // What the build still needs to arrive, with what it already brought counted.
    static Dictionary<string, int> PendingDelivery(BuildSchedule.Task t, out string error) {
      // Subtracts what was already delivered, never going below zero. For example, Stone 65 asked
      // with 40 delivered leaves 25. Delivered keys that are not asked for, including the '@'
      // entries, are ignored.
      var need = Asks(t, out error);
      Dictionary<string, int> done;
      if (deliveredOnes.TryGetValue(BuildSchedule.Key(t), out done))
        foreach (var key in need.Keys.ToList()) { int d; done.TryGetValue(key, out d); need[key] = Math.Max(0, need[key] - d); }
      return need;
    }
    /// <summary>
    /// Walks the tasks in order against one running balance. Each item's balance starts as base
    /// stock plus reserve. A task is carried only if it lacks nothing and no earlier task failed.
    /// Later tasks are still checked so Missing lists their shortages. The balance is drawn down
    /// even for failing tasks. For example, with 100 stone where A needs 65 and B needs 65, A is
    /// carried and B lacks "Stone 35/65".
    /// </summary>
    static void Plan(Vector3 c, List<BuildSchedule.Task> tasks, out Dictionary<string, int> carry, out HashSet<string> newOnes) {
      var chest = BaseStock(c);
      var balance = new Dictionary<string, int>();
      carry = new Dictionary<string, int>();
      newOnes = new HashSet<string>();
      Missing.Clear();
      bool stop = false;
      foreach (var t in tasks) {
        string err;
        var need = PendingDelivery(t, out err);
        var lacking = new List<string>();
        foreach (var kv in need) {
          // The base stock is keyed by shared item name, so the prefab key is converted first. An
          // item unknown to ObjectDB counts only the reserve.
          if (!balance.ContainsKey(kv.Key)) balance[kv.Key] = (ItemName(kv.Key) is var nm && nm != null && chest.ContainsKey(nm) ? chest[nm] : 0) + Reservation(kv.Key);
          int take = Mathf.Min(balance[kv.Key], kv.Value);
          if (take < kv.Value) lacking.Add(ReadableName(kv.Key) + " " + take + "/" + kv.Value);
          balance[kv.Key] = Math.Max(0, balance[kv.Key] - kv.Value);
        }
        if (!stop && lacking.Count == 0) {
          foreach (var kv in need) { int d; carry.TryGetValue(kv.Key, out d); carry[kv.Key] = d + kv.Value; }
          newOnes.Add(BuildSchedule.Key(t));
        } else {
          stop = true;
          if (lacking.Count > 0) Missing.Add(new KeyValuePair<string, List<string>>(t.Name, lacking));
        }
      }
    }
    /// <summary>
    /// Runs at most every 2 s while tasks wait, and only when central's area is loaded. Finished
    /// tasks are dropped, and an empty list ends the wait. Once any task fits, the wait restarts
    /// through Kickoff with a bench standing within 1.5 m of central.
    /// </summary>
    static void UpdateMissing() {
      if (missingTasks.Count == 0 || central == null || Time.unscaledTime < nextMissing) return;
      nextMissing = Time.unscaledTime + 2f;
      if (!Loaded(central.Value)) return;
      var list = BuildSchedule.Read();
      var tasks = missingTasks.Select(k => list.FirstOrDefault(a => BuildSchedule.Key(a) == k)).Where(a => a != null && a.Situation != "feita").ToList();
      if (tasks.Count == 0) { Missing.Clear(); missingTasks.Clear(); Save(); return; }
      Dictionary<string, int> carry;
      HashSet<string> ready;
      Plan(central.Value, tasks, out carry, out ready);
      if (ready.Count == 0) return;
      var pieces = new List<Piece>();
      Piece.GetAllPiecesInRadius(central.Value, 1.5f, pieces);
      var bench = pieces.FirstOrDefault(BuildBench.Eh);
      if (bench == null) return;
      Plugin.Log.LogInfo("Automatic schedule: material arrived; starting " + string.Join(", ", tasks.Select(t => t.Name).ToArray()));
      Kickoff(bench, tasks);
    }
    // Takes a build's whole material from the base into the reserve; false when the
    // base does not hold all of it.
    static bool Pay(BuildSchedule.Task t, Vector3 pl) {
      // Payment needs the player within ChestRadius of central, central's area loaded, and a 5 s
      // cooldown per task name.
      if (central == null || Dist(pl, central.Value.x, central.Value.z) > Plugin.ChestRadius.Value) return false;
      if (!Loaded(central.Value)) return false;
      if (!Can("pagar" + t.Name, 5f)) return false;
      string error;
      var need = PendingDelivery(t, out error);
      if (error != null) return false;
      // Every item is checked before anything is taken, so a partial base takes nothing.
      foreach (var kv in need) if (InBase(central.Value, kv.Key) + Reservation(kv.Key) < kv.Value) return false;
      foreach (var kv in need) reserve[kv.Key] = Reservation(kv.Key) + Take(central.Value, kv.Key, Math.Max(0, kv.Value - Reservation(kv.Key)));
      // If material vanished between the check and the take, whatever was taken stays in the
      // reserve and is saved. Payment is tried again on a later tick.
      if (need.Any(kv => Reservation(kv.Key) < kv.Value)) { Save(); return false; }
      paidOnes.Add(BuildSchedule.Key(t));
      Save();
      Plugin.Log.LogInfo("Automatic schedule: material for " + t.Name + " set aside at the central bench");
      Plugin.Notify(Text.T("Automatic schedule started; the material left the base. Follow the notice on the right."));
      return true;
    }

    // Drops the wait for missing material.
    internal static void HideMissing() { Read(); Missing.Clear(); missingTasks.Clear(); Save(); }

    /// <summary>
    /// Acts only when the given position is within 1.5 m of central. The reserve goes back into the
    /// base chests if the area is loaded, central is forgotten, and a running schedule is stopped.
    /// </summary>
    internal static void BenchLeft(Vector3 pos) {
      Read();
      if (central == null || Vector3.Distance(central.Value, pos) > 1.5f) return;
      Missing.Clear(); missingTasks.Clear();
      bool was = active;
      if (reserve.Any(kv => kv.Value > 0) && Loaded(central.Value)) StoreReserve(central.Value);
      central = null;
      if (was) { Plugin.Log.LogInfo("Automatic schedule: the central bench was broken"); Stop(); } else Save();
    }
    /// <summary>
    /// The reserve is kept. The stop is announced only when something was running or waiting.
    /// </summary>
    internal static void Stop() {
      Read();
      bool was = active || missingTasks.Count > 0;
      active = false;
      Missing.Clear(); missingTasks.Clear();
      Notice = null; Task = null;
      attemptNumber.Clear();
      Save();
      if (!was) return;
      Plugin.Log.LogInfo("Automatic schedule stopped; leftover reserve: " + string.Join(", ", reserve.Select(kv => kv.Key + " " + kv.Value).ToArray()));
      Plugin.Notify(Text.T("Automatic schedule stopped."));
    }
    static string ReadableName(string prefab) {
      var n = ItemName(prefab);
      return n == null || Localization.instance == null ? prefab : Localization.instance.Localize(n);
    }
    /// <summary>
    /// Returns true and arms a cooldown of wait seconds for the key. For example, Can("pagar"+name,
    /// 5) at time 10 is true, at 12 is false, and at 15 is true again.
    /// </summary>
    static bool Can(string key, float wait) {
      float any;
      if (attemptNumber.TryGetValue(key, out any) && Time.unscaledTime < any) return false;
      attemptNumber[key] = Time.unscaledTime + wait;
      return true;
    }

    internal static void Update() {
      // Runs at most every 2 s, and only with a local player in a world.
      if (Time.unscaledTime < next || Player.m_localPlayer == null || ZNet.World == null) return;
      next = Time.unscaledTime + 2f;
      Read();
      if (starting || delivering) return;
      ClearAuxiliaries(Player.m_localPlayer.transform.position);
      // While idle, the schedule checks waiting tasks and returns leftover reserve to the base.
      if (!active) { Notice = null; UpdateMissing(); GiveBackReserve(Player.m_localPlayer.transform.position); return; }
      var l = BuildSchedule.Read();
      // Picks the first queued task that still exists and is not done.
      var t = queue.Select(k => l.FirstOrDefault(a => BuildSchedule.Key(a) == k)).FirstOrDefault(a => a != null && a.Situation != "feita");
      if (t == null) {
        Notice = null; Task = null;
        // Every build is done: the schedule ends and the leftover reserve goes back to the base later.
        active = false; queue.Clear(); paidOnes.Clear(); Save();
        Plugin.Log.LogInfo("Automatic schedule finished; leftover in reserve: " + string.Join(", ", reserve.Where(kv => kv.Value > 0).Select(kv => kv.Key + " " + kv.Value).ToArray()));
        return;
      }
      if (starting || delivering || Build.Busy || Transit.IsBusy || Build.Preparing) return;
      var p = Player.m_localPlayer.transform.position;
      Task = t.Name;
      // A house already assembled, or one that is only stored, needs no payment.
      if (t.Situation == "montada" || t.Type == "guardar") { if (paidOnes.Add(BuildSchedule.Key(t))) Save(); }
      // The task is unpaid, so payment is tried. On failure, the player is told to come back to
      // central, with the distance.
      if (!paidOnes.Contains(BuildSchedule.Key(t))) {
        if (!Pay(t, p)) Notice = Text.T("Missing material for") + " " + t.Name + ": " + Text.T("return to the central bench") + (central == null ? "" : Far(p, central.Value.x, central.Value.z));
        return;
      }
      // A blueprint's material is counted once by a coroutine. Update returns until that has
      // finished.
      if (t.Type == "montar" && !warmedRecipes.Contains(t.File)) {
        if (!warmingUp) Plugin.Instance.StartCoroutine(WarmUpRecipe(t.File));
        if (!warmedRecipes.Contains(t.File)) return;
      }
      try { Storey(t, p); } catch (Exception ex) { Plugin.Log.LogError("Automatic schedule: " + ex); }
    }
    // Reading a blueprint not yet loaded is the expensive step; do it once, off the update path.
    static bool warmingUp;
    /// <summary>
    /// Only one warm-up runs at a time. If the preload fails, the file is not marked, so the next
    /// tick tries again.
    /// </summary>
    static System.Collections.IEnumerator WarmUpRecipe(string file) {
      warmingUp = true;
      try {
        yield return BlueprintData.Preload(file);
        BlueprintMaterial(file);
        warmedRecipes.Add(file);
      } finally { warmingUp = false; }
    }
    /// <summary>
    /// The name of the task being worked on, for display.
    /// </summary>
    internal static string Task;
    static bool delivering;
    static bool cleaningHelpers;
    static float nextReturn;
    /// <summary>
    /// Gives the horizontal distance rounded to metres, or nothing within 3 m. For example, 12.6
    /// becomes " · 13 m".
    /// </summary>
    static string Far(Vector3 pl, float x, float z) {
      float d = Dist(pl, x, z);
      return d <= 3f ? "" : " · " + Mathf.RoundToInt(d) + " m";
    }
    static float Dist(Vector3 a, float x, float z) { return new Vector2(a.x - x, a.z - z).magnitude; }
    /// <summary>
    /// True only when the network scene exists, the area around the point is ready, and a heightmap
    /// covers the point.
    /// </summary>
    static bool Loaded(Vector3 p) {
      return ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(p) && Heightmap.FindHeightmap(p) != null;
    }
    /// <summary>
    /// Performs one step of the task per call, chosen by type and situation. Each branch sets
    /// Notice and returns, so the next tick continues from wherever the task now stands.
    /// </summary>
    static void Storey(BuildSchedule.Task t, Vector3 pl) {
      if (Net.AwaitingResponse()) { Notice = Text.T("Waiting for the current operation."); return; }
      string where = " (" + Mathf.RoundToInt(t.Point.x) + ", " + Mathf.RoundToInt(t.Point.z) + ")";
      bool exists = (t.Type == "mover" || t.Type == "guardar") && System.IO.File.Exists(t.File);
      // A move or store task with no saved file that has not started yet: store the original when
      // within 45 m and its area is loaded, with a 10 s cooldown. A reset time, when given, is at
      // least half the task's size plus 2.
      if ((t.Type == "mover" || t.Type == "guardar") && !exists && t.Situation == "") {
        Notice = Text.T(t.Type == "mover" ? "Go to the build to be moved" : "Go to the original house to store it") + Far(pl, t.Ox, t.Oz);
        var were = new Vector3(t.Ox, 0f, t.Oz);
        if (Dist(pl, t.Ox, t.Oz) > 45f || !Loaded(were) || !Can("guardar" + t.Name, 10f)) return;
        string err = Transit.StoreBySchedule(t.Origin, t.Name, t.Reset > 0f ? Mathf.Max(t.Reset, BuildSchedule.Half(t) + 2f) : 0f, t.WithTerrain);
        if (err != null) Plugin.Log.LogInfo("Automatic schedule: store " + t.Name + ": " + err); else Plugin.Log.LogInfo("Automatic schedule: storing " + t.Name);
        if (err != null) Plugin.Notify(err);
        return;
      }
      // A move task that is already saved but whose original still stands: remove the original
      // before going to the destination, with a 15 s cooldown.
      if (t.Type == "mover" && exists && t.Situation == "" && !Transit.OriginalTaken(t.File)) {
        Notice = Text.T("Go to the build to be moved") + Far(pl, t.Ox, t.Oz);
        if (!t.HasOrigin || Dist(pl, t.Ox, t.Oz) > 45f || !Loaded(new Vector3(t.Ox, 0f, t.Oz))) return;
        Notice = Text.T("Removing from place");
        if (!Can("remove" + t.Name, 15f)) return;
        Plugin.Log.LogInfo("Automatic schedule: removing the original of " + t.Name + " before going to the destination");
        Plugin.Instance.StartCoroutine(Transit.TakeAndReset(t.File, t.Reset > 0f ? Mathf.Max(t.Reset, BuildSchedule.Half(t) + 2f) : 0f));
        return;
      }
      // A store task whose file exists or whose situation is set: take it away now.
      if (t.Type == "guardar") {
        Notice = Text.T("Go to the original house to store it") + Far(pl, t.Ox, t.Oz);
        if (Dist(pl, t.Ox, t.Oz) > 45f || !Loaded(new Vector3(t.Ox, 0f, t.Oz))) return;
        Notice = Text.T("Removing from place");
        if (!Can("remove" + t.Name, 15f)) return;
        BuildSchedule.TakeNow(t);
        return;
      }
      // Once the house stands at its destination, what remains is at its original place.
      if (t.Situation == "montada") { Notice = Text.T("Return to the build to be moved") + Far(pl, t.Ox, t.Oz); return; }
      Notice = Text.T(t.Type == "mover" ? "Go to the build's destination" : "Go to the build site") + Far(pl, t.Point.x, t.Point.z);
      if (Dist(pl, t.Point.x, t.Point.z) > 60f || !Loaded(t.Point)) return;
      // A house of the schedule still standing under the build site must be taken away first.
      BlueprintData destination;
      try { destination = BlueprintData.Reference(t.File); } catch { return; }
      // Waits while another unfinished move or store task's original still stands where it
      // overlaps this build's footprint.
      if (BuildSchedule.Read().Any(a => BuildSchedule.Key(a) != BuildSchedule.Key(t) && a.Situation != "feita" && a.HasOrigin && (a.Type == "mover" || a.Type == "guardar") && !Transit.OriginalTaken(a.File) && ScheduleRule.Overlaps(destination.Total, t.Point, t.Rotation, a))) { Notice = Text.T("There is an existing construction under the build; remove it before preparing."); return; }
      var doing = BuildSchedule.CurrentBuild();
      // When the pinned build is not this task, a bench and the material are delivered first, with
      // an 8 s cooldown and only one delivery at a time.
      if (doing == null || BuildSchedule.Key(doing) != BuildSchedule.Key(t)) {
        if (Build.Phase == Phase.Pinned) return;
        if (!Can("marcar" + t.Name, 8f)) return;
        Notice = Text.T("Placing the bench and the material");
        if (!delivering) Plugin.Instance.StartCoroutine(DeliverAtLocation(t, pl));
        return;
      }
      // After levelling reports an obstruction, blocking pieces are broken. The cooldown is
      // cleared so levelling is tried again on the next tick.
      if (!Build.PreparedTerrain) {
        Notice = Text.T("Leveling");
        if (!Can("preparar" + t.Name, 6f)) return;
        string outcome = Build.ExecuteBySchedule(t);
        if (outcome != null) {
          Notice = outcome; Plugin.Log.LogInfo("Automatic schedule: prepare " + t.Name + ": " + outcome);
          if (outcome.Contains("existing construction under the build")) {
            int cleared = Build.BreakObstructing();
            if (cleared > 0) { Notice = Text.T("Leveling"); attemptNumber.Remove("preparar" + t.Name); }
          }
        }
        return;
      }
      if (t.Type == "mover") {
        Notice = Text.T("Building the house");
        if (!Can("montar" + t.Name, 15f)) return;
        if (Build.ReadyToBuild()) {
          Plugin.Log.LogInfo("Automatic schedule: resuming the assembly of " + t.Name);
          Build.ConstructFromPanel();
        } else { var o = Build.VisibleBlock(); if (o != null) Notice = o; }
        return;
      }
      if (t.Type == "montar") {
        Notice = Text.T("Building");
        if (!Can("construir" + t.Name, 10f)) return;
        if (Build.ReadyToBuild()) { Plugin.Log.LogInfo("Automatic schedule: building " + t.Name); Build.ConstructFromPanel(); }
        else { var o = Build.VisibleBlock(); if (o != null) Notice = o; }
      }
    }
    /// <summary>
    /// Steps through the bench placement one part at a time while the schedule runs, and stops
    /// early if it ends or the player is gone. The enumerator is disposed in every case. A bench is
    /// made active and the build is pinned only when a bench came back.
    /// </summary>
    static System.Collections.IEnumerator DeliverAtLocation(BuildSchedule.Task t, Vector3 pl) {
      delivering = true;
      try {
        Piece workbench = null;
        var step = BuildWork.Traverse(BenchAtLocationInParts(t, pl, p => workbench = p));
        try {
          while (active && Player.m_localPlayer != null) {
            if (!step.MoveNext()) break;
            yield return step.Current;
          }
        } finally { ((IDisposable)step).Dispose(); }
        if (!active || workbench == null) yield break;
        BuildBench.Active = workbench;
        Build.PinToSchedule(t);
      } finally { delivering = false; }
    }
    /// <summary>
    /// Returns the site's bench only when all material and stations are in place, and null
    /// otherwise so delivery is tried again. The bench sits toward the player at the footprint
    /// radius plus 5 m, capped at 47. For example, bounds of ±6 by ±8 give radius 10, so the bench
    /// stands 15 m away.
    /// </summary>
    static Piece BenchAtLocation(BuildSchedule.Task t, Vector3 pl) {
      BlueprintData data;
      try { data = BlueprintData.Reference(t.File); } catch { return null; }
      var bounds = data.Total;
      var flat = new Vector2(Mathf.Max(Mathf.Abs(bounds.min.x), Mathf.Abs(bounds.max.x)), Mathf.Max(Mathf.Abs(bounds.min.z), Mathf.Abs(bounds.max.z)));
      float radius = flat.magnitude;
      var from = new Vector3(pl.x - t.Point.x, 0f, pl.z - t.Point.z);
      // When the player stands on the site point there is no direction, so a fixed one is used.
      if (from.sqrMagnitude < 0.01f) from = Vector3.back;
      from.Normalize();
      float distance = Mathf.Min(radius + 5f, 47f);
      var want = t.Point + from * distance;
      want.y = Build.Ground(want);
      var near = new List<Piece>();
      Piece.GetAllPiecesInRadius(t.Point, 50f, near);
      // A bench of the local player's within 20 m of the spot is reused, picking the closest one.
      var existing = near.OrderBy(p => Vector3.Distance(p.transform.position, want)).FirstOrDefault(p => BuildBench.Eh(p) && p.GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID() && Vector3.Distance(p.transform.position, want) <= 20f);
      if (existing != null) { want = existing.transform.position; Plugin.Log.LogInfo("Automatic schedule: using the construction bench already at " + want); }
      if (existing == null) {
        var prefab = BuildBench.PieceTemplate;
        if (prefab == null) return null;
        var rot = Quaternion.LookRotation(-from);
        var previousOnes = new HashSet<Piece>(near);
        OperationWithoutEffects.Place(Player.m_localPlayer, prefab, want, rot);
        near.Clear();
        Piece.GetAllPiecesInRadius(want, 1f, near);
        // The new bench is found by comparing pieces before and after placement.
        existing = near.FirstOrDefault(p => !previousOnes.Contains(p) && BuildBench.Eh(p));
        if (existing == null) { Plugin.Log.LogInfo("Automatic schedule: could not place the bench at " + want); return null; }
        MarkAuxiliary(existing);
        Plugin.Log.LogInfo("Automatic schedule: construction bench placed at " + want);
      }
      // The material still owed goes from the reserve into auxiliary chests beside the bench.
      var need = PendingDelivery(t, out string why);
      var spread = Vector3.Cross(Vector3.up, from);
      int count = 0;
      Container fill = null;
      var created = new List<Piece>();
      Piece.GetAllPiecesInRadius(want, 19.2f, created);
      // Helper chests already within 19.2 m are counted so new chests continue the alternating
      // layout. One that still has room is reused.
      foreach (Piece finished in created) if (finished != null && IsHelper(finished) && !BuildBench.Eh(finished)) { var box = finished.GetComponentInChildren<Container>(); if (box != null) { count++; if (Fits(box)) fill = box; } }
      int added = 0;
      bool full = false;
      string key = BuildSchedule.Key(t);
      Dictionary<string, int> gone;
      if (!deliveredOnes.TryGetValue(key, out gone)) { gone = new Dictionary<string, int>(); deliveredOnes[key] = gone; }
      var stations = StationsToDeliver(t);
      foreach (var kv in need) {
        int left; stations.TryGetValue(kv.Key, out left);
        // The stations' share is held back from the chests, because placing the stations below
        // spends it.
        int required = Math.Max(0, kv.Value - left);
        int towards = Mathf.Min(required, Reservation(kv.Key));
        // With no stations, the last paid task receives the reserve's entire stone, including
        // slack beyond its need.
        if (kv.Key == "Stone" && required > 0 && Stations(t).Count == 0) {
          var reservedFor = Last();
          towards = Reservation(kv.Key) > 0 && reservedFor != null && BuildSchedule.Key(reservedFor) == key ? Reservation(kv.Key) : towards;
        }
        var prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
        if (prefab == null || towards <= 0) continue;
        int more = towards;
        while (more > 0) {
          if (fill == null || !Fits(fill)) {
            // At most one new chest is placed per call. When it fills, delivery returns null and
            // the next attempt adds another.
            if (added >= 1) { full = true; break; }
            added++;
            // Chests sit 2.5 m beyond the bench and alternate sides. Count 0 goes to +1.2, 1 to
            // −1.2, 2 to +2.6, and 3 to −2.6.
            fill = Chest(want + from * 2.5f + spread * (count % 2 == 0 ? 1 : -1) * (1.2f + 1.4f * (count / 2)));
            count++;
            if (fill == null) continue;
          }
          int per = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
          int n = Mathf.Min(more, per);
          var left2 = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
          left2.m_dropPrefab = prefab;
          left2.m_stack = n;
          if (!fill.GetInventory().AddItem(left2)) { fill = null; continue; }
          more -= n;
          // The reserve and the delivered record change with each stack and are saved at once, so
          // a reload never counts a stack twice.
          reserve[kv.Key] = Reservation(kv.Key) - n;
          int done; gone.TryGetValue(kv.Key, out done); gone[kv.Key] = done + n;
          Save();
        }
      }
      if (full) { Save(); return null; }
      Save();
      Plugin.Log.LogInfo("Automatic schedule: " + count + " chest(s) with the material for " + t.Name + "; reserve now " + string.Join(", ", reserve.Where(kv => kv.Value > 0).Select(kv => kv.Key + " " + kv.Value).ToArray()));
      int crafting = 0;
      // A station already recorded and still standing is skipped, while a recorded one that is
      // gone stops delivery. A missing station is placed 4 m out plus 3 m per pair, ±2.5 m
      // sideways, and its cost leaves the reserve. A station already in range costs the reserve
      // nothing but is still recorded.
      foreach (var st in Stations(t)) {
        var cost = Recipe(st.GetComponent<Piece>());
        bool have = CraftingStation.HaveBuildStationInRange(st.m_name, want) != null;
        if (gone.ContainsKey(StationKey(st))) {
          if (have) continue;
          return null;
        }
        if (!have) {
          if (cost.Any(kv => Reservation(kv.Key) < kv.Value)) return null;
          var model = st.GetComponent<Piece>();
          if (model == null) return null;
          var from2 = want + from * (4f + 3f * (crafting / 2)) + spread * (crafting % 2 == 0 ? 2.5f : -2.5f);
          crafting++;
          from2.y = Build.Ground(from2);
          var before = new List<Piece>();
          Piece.GetAllPiecesInRadius(from2, 1f, before);
          OperationWithoutEffects.Place(Player.m_localPlayer, model, from2, Quaternion.LookRotation(-from));
          var now = new List<Piece>();
          Piece.GetAllPiecesInRadius(from2, 1f, now);
          var post = now.FirstOrDefault(p => !before.Contains(p) && Utils.GetPrefabName(p.gameObject) == Utils.GetPrefabName(model.gameObject));
          if (post == null || !MarkStation(post)) return null;
          foreach (var kv in cost) reserve[kv.Key] = Reservation(kv.Key) - kv.Value;
        }
        foreach (var kv in cost) { int d; gone.TryGetValue(kv.Key, out d); gone[kv.Key] = d + kv.Value; }
        gone[StationKey(st)] = 1;
        Save();
        if (CraftingStation.HaveBuildStationInRange(st.m_name, want) == null) return null;
      }
      // The bench is returned only when nothing is still owed.
      return PendingDelivery(t, out why).Any(kv => kv.Value > 0) ? null : existing;
    }
    /// <summary>
    /// Returns 0 for items that are not in the reserve.
    /// </summary>
    static int Reservation(string k) { int v; return reserve.TryGetValue(k, out v) ? v : 0; }

    /// <summary>
    /// Reads the helper flag from the piece's ZDO, using reflection for GetZDO and GetBool.
    /// </summary>
    static bool IsHelper(Piece p) {
      var nview = p.GetComponent<ZNetView>();
      if (nview == null) return false;
      var g = nview.GetType().GetMethod("GetZDO");
      var zdo = g == null ? null : g.Invoke(nview, null);
      if (zdo == null) return false;
      var m = zdo.GetType().GetMethod("GetBool", new Type[] { typeof(string), typeof(bool) });
      return m != null && (bool)m.Invoke(zdo, new object[] { Helper, false });
    }
    /// <summary>
    /// Skipped while the site has pending comfort work, when nothing was delivered there, when the
    /// site is already collected, or while a collection for it is running.
    /// </summary>
    internal static void CollectLeftover(BuildSchedule.Task t) {
      if (t == null || PendingComfort.HasPendingAt(t.Point)) return;
      Read();
      Dictionary<string, int> done;
      string key = BuildSchedule.Key(t);
      if (!deliveredOnes.TryGetValue(key, out done) || done.ContainsKey("@recolhida") || !collecting.Add(key)) return;
      Plugin.Instance.StartCoroutine(CollectProtected(t, key));
    }
    /// <summary>
    /// Pauses while a start or delivery runs. An exception ends the collection with a warning, and
    /// the key is always released.
    /// </summary>
    static System.Collections.IEnumerator CollectProtected(BuildSchedule.Task t, string key) {
      var step = BuildWork.Traverse(CollectLeftoverInParts(t));
      try {
        bool ok = true;
        while (ok) {
          if (starting || delivering) { yield return null; continue; }
          try { ok = step.MoveNext(); } catch (Exception ex) { ok = false; Plugin.Log.LogWarning("Schedule leftover: " + ex.Message); }
          if (!ok) break;
          yield return step.Current;
        }
      } finally { ((IDisposable)step).Dispose(); collecting.Remove(key); }
    }
    /// <summary>
    /// For each item, keeps the amount delivered minus the amount already collected. For example,
    /// 65 delivered with 20 collected earlier leaves 45 to look for.
    /// </summary>
    static System.Collections.IEnumerator CollectLeftoverInParts(BuildSchedule.Task t) {
      Read();
      Dictionary<string, int> free;
      if (!deliveredOnes.TryGetValue(BuildSchedule.Key(t), out free) || free.Count == 0 || free.ContainsKey("@recolhida")) yield break;
      var keep = new Dictionary<string, int>();
      foreach (var kv in free) {
        if (kv.Key.StartsWith("@", StringComparison.Ordinal)) continue;
        int got; free.TryGetValue("@recolhido/" + kv.Key, out got);
        keep[kv.Key] = Math.Max(0, kv.Value - got);
      }
      int back = 0;
      bool away = false;
      // Unfinished sites that already got material keep the helper chests within 50 m of them.
      var others = BuildSchedule.Read().Where(a => a.Situation != "feita" && BuildSchedule.Key(a) != BuildSchedule.Key(t) && deliveredOnes.ContainsKey(BuildSchedule.Key(a))).ToList();
      foreach (var chest in UnityEngine.Object.FindObjectsOfType<Container>()) {
        if (!Budget.Finished()) yield return null;
        if (chest == null || chest.GetInventory() == null) continue;
        var holder = chest.GetComponentInParent<Piece>();
        if (holder == null || !IsHelper(holder)) continue;
        var at = chest.transform.position;
        // Only helper chests within 55 m of the site point are searched.
        if (new Vector2(at.x - t.Point.x, at.z - t.Point.z).magnitude > 55f) continue;
        // A chest in use, or kept for another site, is skipped and the site is not marked as
        // collected, so collection is tried again later.
        if (chest.IsInUse() || others.Any(a => Dist(at, a.Point.x, a.Point.z) <= 50f)) { away = true; continue; }
        var nview = holder.GetComponent<ZNetView>();
        if (nview != null) nview.ClaimOwnership();
        var inv = chest.GetInventory();
        foreach (var kv in keep.ToList()) {
          if (!Budget.Finished()) yield return null;
          if (chest == null || chest.IsInUse()) { away = true; break; }
          if (PendingComfort.HasPendingAt(t.Point)) yield break;
          int left = kv.Value;
          string name = ItemName(kv.Key);
          if (left <= 0 || name == null) continue;
          foreach (var it in new List<ItemDrop.ItemData>(inv.GetAllItems())) {
            if (!Budget.Finished()) yield return null;
            if (chest == null || chest.IsInUse()) { away = true; break; }
            if (left <= 0) break;
            if (it.m_shared.m_name != name) continue;
            int n = Mathf.Min(left, it.m_stack);
            it.m_stack -= n; left -= n; back += n;
            // Each amount moved goes back into the reserve and is added under "@recolhido/<item>",
            // so a rerun never takes more than was delivered.
            reserve[kv.Key] = Reservation(kv.Key) + n;
            int got; free.TryGetValue("@recolhido/" + kv.Key, out got);
            free["@recolhido/" + kv.Key] = got + n;
            if (it.m_stack == 0) inv.RemoveItem(it);
            PileTakeAll.Changed(inv);
            Save();
          }
          keep[kv.Key] = left;
        }
        PileTakeAll.Changed(inv);
      }
      // The site is queued for dismantling in any case. The collected flag is set only when no
      // chest was skipped.
      clear[BuildSchedule.Key(t)] = t.Point;
      if (!away) free["@recolhida"] = 1;
      Save();
      if (back > 0) Plugin.Log.LogInfo("Automatic schedule: leftover of " + t.Name + " back in the reserve; reserve now " + string.Join(", ", reserve.Where(kv => kv.Value > 0).Select(kv => kv.Key + " " + kv.Value).ToArray()));
    }

    /// <summary>
    /// Only one cleanup runs at a time, and none starts while other work is busy.
    /// </summary>
    static void ClearAuxiliaries(Vector3 pl) {
      if (cleaningHelpers || starting || delivering || Build.Busy || Transit.IsBusy || Build.Preparing) return;
      cleaningHelpers = true;
      Plugin.Instance.StartCoroutine(ClearAuxiliariesProtected(pl));
    }
    /// <summary>
    /// Runs only when idle: not running, nothing waiting, central known, something in the reserve,
    /// and at most every 5 s. The player must be within ChestRadius of central, and central's area
    /// must be loaded.
    /// </summary>
    static void GiveBackReserve(Vector3 pl) {
      if (starting || delivering || active || missingTasks.Count > 0 || central == null || !reserve.Any(kv => kv.Value > 0) || Time.unscaledTime < nextReturn) return;
      nextReturn = Time.unscaledTime + 5f;
      if (Dist(pl, central.Value.x, central.Value.z) > Plugin.ChestRadius.Value || !Loaded(central.Value)) return;
      StoreReserve(central.Value);
    }
    /// <summary>
    /// Fills base chests in order with stacks of the item's maximum size. For example, 130 stone
    /// with a stack size of 50 goes in as 50, 50 and 30. Whatever does not fit stays in the
    /// reserve.
    /// </summary>
    static void StoreReserve(Vector3 c) {
      var chests = Chests(c);
      var returned = new List<string>();
      foreach (var kv in reserve.ToList()) {
        if (kv.Value <= 0) continue;
        var prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) continue;
        int left = kv.Value;
        // Treating the stack size as at least 1 keeps the loop moving if an item reports 0.
        int per = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        foreach (var chest in chests) {
          var inv = chest.GetInventory();
          while (left > 0) {
            int n = Mathf.Min(left, per);
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = n;
            if (!inv.AddItem(item)) break;
            left -= n;
          }
          PileTakeAll.Changed(inv);
          if (left <= 0) break;
        }
        if (left < kv.Value) returned.Add(kv.Key + " " + (kv.Value - left));
        reserve[kv.Key] = left;
      }
      Save();
      if (returned.Count > 0)
        Plugin.Log.LogInfo("Automatic schedule: leftover reserve returned to the base chests: " + string.Join(", ", returned.ToArray())
          + (reserve.Any(kv => kv.Value > 0) ? "; did not fit: " + string.Join(", ", reserve.Where(kv => kv.Value > 0).Select(kv => kv.Key + " " + kv.Value).ToArray()) : ""));
    }
    /// <summary>
    /// Unlike collection, this loop never pauses for a start. An exception ends the cleanup, and
    /// the flag is always cleared.
    /// </summary>
    static System.Collections.IEnumerator ClearAuxiliariesProtected(Vector3 pl) {
      var step = BuildWork.Traverse(ClearAuxiliariesInParts(pl));
      try {
        bool ok = true;
        while (ok) {
          try { ok = step.MoveNext(); } catch (Exception ex) { ok = false; Plugin.Log.LogWarning("Schedule cleanup: " + ex.Message); }
          if (!ok) break;
          yield return step.Current;
        }
      } finally { ((IDisposable)step).Dispose(); cleaningHelpers = false; }
    }
    /// <summary>
    /// Sites that are done or assembled and have delivered material but no cleanup marker are
    /// queued first.
    /// </summary>
    static System.Collections.IEnumerator ClearAuxiliariesInParts(Vector3 pl) {
      if (starting || delivering || Build.Busy || Transit.IsBusy || Build.Preparing) yield break;
      foreach (var t in BuildSchedule.Read().Where(a => a.Situation == "feita" || a.Situation == "montada")) {
        if (!Budget.Finished()) yield return null;
        if (deliveredOnes.ContainsKey(BuildSchedule.Key(t)) && !deliveredOnes[BuildSchedule.Key(t)].ContainsKey(CleanupDone)) clear[BuildSchedule.Key(t)] = t.Point;
      }
      // Dismantled places are revisited below until their work turns out done, so the
      // map does not carry every place the plan has ever had.
      foreach (var kv in clear.ToList()
        ) {
        if (!Budget.Finished()) yield return null;
        float next; if (attemptCleanup.TryGetValue(kv.Key, out next) && Time.unscaledTime < next) continue;
        var rect = kv.Value;
        if (Dist(pl, rect.x, rect.z) > 60f || !Loaded(rect)) continue;
        // A site with pending comfort work is tried again in 45 s.
        if (PendingComfort.HasPendingAt(rect)) { attemptCleanup[kv.Key] = Time.unscaledTime + 45f; continue; }
        var t = BuildSchedule.Read().FirstOrDefault(a => BuildSchedule.Key(a) == kv.Key);
        // Leftovers are collected before any dismantling, and the site is skipped while that
        // collection runs.
        if (t != null) CollectLeftover(t);
        if (collecting.Contains(kv.Key)) continue;
        var list = BuildSchedule.Read().Where(a => a.Situation != "feita" && BuildSchedule.Key(a) != kv.Key).ToList();
        // spent counts pieces left standing. Any such piece keeps the site queued and schedules
        // another try in 45 s.
        int chestsTaken = 0, spent = 0, other = 0;
        var found = new List<Piece>();
        Piece.GetAllPiecesInRadius(rect, 55f, found);
        foreach (var helper in found) {
          if (!Budget.Finished()) yield return null;
          if (starting || delivering || Build.Busy || Transit.IsBusy || Build.Preparing) yield break;
          if (helper == null || !Tag(helper, AuxiliaryStation) && !IsHelper(helper)) continue;
          var q = helper.transform.position;
          if (Dist(q, rect.x, rect.z) > 55f) continue;
          // A placed station stays if another unfinished site is within 50 m. Otherwise it loses
          // its mark, is destroyed, and its recipe is credited to the reserve.
          if (Tag(helper, AuxiliaryStation)) {
            if (list.Any(a => Dist(q, a.Point.x, a.Point.z) <= 50f)) { spent++; continue; }
            var helperNview = helper.GetComponent<ZNetView>();
            if (helperNview == null || !helperNview.IsValid()) { spent++; continue; }
            helperNview.ClaimOwnership();
            var cost = Recipe(helper);
            if (!SetMark(helper, AuxiliaryStation, false)) { spent++; continue; }
            ZNetScene.instance.Destroy(helper.gameObject);
            foreach (var need in cost) reserve[need.Key] = Reservation(need.Key) + need.Value;
            Save();
            continue;
          }
          var cb = helper.GetComponentInChildren<Container>();
          bool remove;
          // A chest goes only when it is empty and not in use. A bench goes only when it is not
          // active, has no request or pending work, is not central, and is not near another
          // unfinished site.
          if (cb != null) remove = !cb.IsInUse() && cb.GetInventory() != null && cb.GetInventory().GetAllItems().Count <= 0;
          else remove = BuildBench.Eh(helper) && !ReferenceEquals(BuildBench.Active, helper) && !BuildRoutine.WithRequest(helper) && !PendingComfort.HasPending(helper)
            && (central == null || Vector3.Distance(central.Value, q) >= 1.5f) && !list.Any(a => Dist(q, a.Point.x, a.Point.z) <= 50f);
          if (!remove) { spent++; continue; }
          var nview = helper.GetComponent<ZNetView>();
          if (nview == null || !nview.IsValid()) { spent++; continue; }
          nview.ClaimOwnership();
          ZNetScene.instance.Destroy(helper.gameObject);
          if (cb != null) chestsTaken++; else other++;
        }
        // When every helper here was removed, the site gets the cleanup marker and leaves the map.
        if (spent > 0) attemptCleanup[kv.Key] = Time.unscaledTime + 45f;
        else {
          attemptCleanup.Remove(kv.Key);
          Dictionary<string, int> d;
          if (deliveredOnes.TryGetValue(kv.Key, out d)) { d[CleanupDone] = 1; Save(); }
          clear.Remove(kv.Key);
          if (chestsTaken + other > 0) Plugin.Log.LogInfo("Automatic schedule: " + chestsTaken + " chest(s) and " + other + " auxiliary bench(es) dismantled at the build site");
        }
      }
    }
    /// <summary>
    /// Returns the last paid queued task that is still unfinished and is not a storing task.
    /// Delivery gives this task the stone left in the reserve.
    /// </summary>
    static BuildSchedule.Task Last() {
      var l = BuildSchedule.Read();
      return queue.Where(paidOnes.Contains).Select(k => l.FirstOrDefault(a => BuildSchedule.Key(a) == k)).LastOrDefault(a => a != null && a.Situation != "feita" && a.Type != "guardar");
    }
    /// <summary>
    /// True while the inventory holds fewer stacks than it has slots.
    /// </summary>
    static bool Fits(Container c) {
      var inv = c.GetInventory();
      return inv.GetAllItems().Count < inv.GetWidth() * inv.GetHeight();
    }
    // Places a wooden chest marked as auxiliary.
    static Container Chest(Vector3 pos) {
      // The chest placed here is found by comparing pieces within 0.8 m before and after
      // placement. Returns null when no new chest appears.
      var chest = ZNetScene.instance.GetPrefab("piece_chest_wood");
      var piece = chest == null ? null : chest.GetComponent<Piece>();
      if (piece == null) return null;
      pos.y = Build.Ground(pos);
      var before = new List<Piece>();
      Piece.GetAllPiecesInRadius(pos, 0.8f, before);
      OperationWithoutEffects.Place(Player.m_localPlayer, piece, pos, Quaternion.identity);
      var now = new List<Piece>();
      Piece.GetAllPiecesInRadius(pos, 0.8f, now);
      var created = now.FirstOrDefault(x => !before.Contains(x) && Utils.GetPrefabName(x.gameObject) == "piece_chest_wood");
      if (created != null) MarkAuxiliary(created);
      return created == null ? null : created.GetComponentInChildren<Container>();
    }
    /// <summary>
    /// True when the piece's ZDO holds a non-empty "architect_pedido_tipo" string. Cleanup keeps
    /// such a bench.
    /// </summary>
    static bool WithRequest(Piece p) {
      var z = p.GetComponent<ZNetView>();
      if (z == null || !z.IsValid()) return false;
      var g = z.GetType().GetMethod("GetZDO");
      var zdo = g == null ? null : g.Invoke(z, null);
      if (zdo == null) return false;
      var m = zdo.GetType().GetMethod("GetString", new Type[] { typeof(string), typeof(string) });
      return m != null && !string.IsNullOrEmpty(m.Invoke(zdo, new object[] { "architect_pedido_tipo", "" }) as string);
    }

    /// <summary>
    /// Reads a bool key from the piece's ZDO, treating a missing view, ZDO or method as false.
    /// </summary>
    static bool Tag(Piece p, string key) {
      var z = p.GetComponent<ZNetView>();
      if (z == null || !z.IsValid()) return false;
      var g = z.GetType().GetMethod("GetZDO");
      var zdo = g == null ? null : g.Invoke(z, null);
      if (zdo == null) return false;
      var m = zdo.GetType().GetMethod("GetBool", new Type[] { typeof(string), typeof(bool) });
      return m != null && (bool)m.Invoke(zdo, new object[] { key, false });
    }
    /// <summary>
    /// Claims ownership before writing the ZDO. Returns false when the view, ZDO or Set method is
    /// missing.
    /// </summary>
    static bool SetMark(Piece p, string key, bool amount) {
      var z = p.GetComponent<ZNetView>();
      if (z == null || !z.IsValid()) return false;
      z.ClaimOwnership();
      var g = z.GetType().GetMethod("GetZDO");
      var zdo = g == null ? null : g.Invoke(z, null);
      if (zdo == null) return false;
      var m = zdo.GetType().GetMethod("Set", new Type[] { typeof(string), typeof(bool) });
      if (m == null) return false;
      m.Invoke(zdo, new object[] { key, amount });
      return true;
    }
    static bool MarkStation(Piece p) { return SetMark(p, AuxiliaryStation, true); }
    /// <summary>
    /// Resources are cleared on this instance only. The flag written below lets the Harmony postfix
    /// clear them again whenever the object is recreated.
    /// </summary>
    static void MarkAuxiliary(Piece p) {
      // A helper carries no material of its own: what it earned went out with the reserve.
      p.m_resources = new Piece.Requirement[0];
      var z = p.GetComponent<ZNetView>();
      if (z == null) return;
      var g = z.GetType().GetMethod("GetZDO");
      if (g == null) return;
      var zdo = g.Invoke(z, null);
      if (zdo == null) return;
      var m = zdo.GetType().GetMethod("Set", new Type[] { typeof(string), typeof(bool) });
      if (m != null) m.Invoke(zdo, new object[] { Helper, true });
    }
  }
}
