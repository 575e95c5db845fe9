/*
 * Adds six pseudo-pieces to the hammer's piece table as cursor tools and turns their selection
 * into actions. On each Update call it makes sure the tools exist and are known, polls the server
 * through Net, refreshes the piece list when visibility changes, and compares the selected tool
 * with previousSel to open or cancel the Build, Dismantle, Copy and Plan sessions. Visibility
 * comes from Show, and every InHand check goes through it by way of Selected. Choose and PutInHand
 * select a tool from code, and Choose sets ignoreSwap so that the switch opens no menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
  /// <summary>
  /// The six cursor tools, inserted into the hammer's piece table right after the repair piece.
  /// </summary>
  static class Tools
  {
    private const string BlueprintName = "Architect: Build";
    /// <summary>
    /// These names serve both as Piece.m_name and as known-recipe keys; Selected, IsTool and
    /// Visible compare the selected piece's name against them.
    /// </summary>
    internal const string AssembleName = "Architect: Build";
    internal const string CopyName = "Architect: Copy blueprint";
    internal const string PlanName = "Architect: Plan upgrade";
    internal const string DismantleName = "Architect: Dismantle";
    internal const string ResetName = "Architect: Reset terrain";
    internal const string PickerName = "Architect: Select build";
    // Seconds between server polls.
    private const float Question = 2f;
    // How long a server reply stays valid, in seconds.
    private const float Validity = 12f;

    /// <summary>
    /// Private Player members are reached by reflection, and each one is null-checked before use in
    /// case the lookup finds nothing.
    /// </summary>
    static readonly FieldInfo fKnown = AccessTools.Field(typeof(Player), "m_knownRecipes");

    static readonly MethodInfo mUpdate = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

    /// <summary>
    /// Choose sets this when it changes the selected tool; Update consumes it at the next detected
    /// switch, so a switch made from code opens no menu.
    /// </summary>
    static bool ignoreSwap;

    /// <summary>
    /// root is the parent of the six tool objects, so destroying it in Remove destroys them all.
    /// </summary>
    static GameObject root, goBlueprint, goDismantle, goCopy, goPlan, goReset, goPicker;

    /// <summary>
    /// Holds the table the tools were last inserted into; RevertToNormal, CancelSelection and
    /// Remove all work on it.
    /// </summary>
    static PieceTable tableDone;

    /// <summary>
    /// Holds the player the current session belongs to; when the player changes, Update restarts
    /// the session.
    /// </summary>
    static Player playerSession;

    /// <summary>
    /// True when Build was just selected and its menu should open once Build is idle.
    /// </summary>
    static bool openPendingAssemble;
    static float nextQuestion;

    /// <summary>
    /// Holds a tool still waiting to be selected by InHandPending, together with its notice and the
    /// time retrying stops.
    /// </summary>
    static string inHand;
    static string inHandNotice;
    static float inHandUntil;

    /// <summary>
    /// Holds the tool name seen on the previous Update, or empty for none; a difference marks a
    /// switch.
    /// </summary>
    static string previousSel = "";

    /// <summary>Select a hammer piece by name; false if it is not in the table or the selection fails.</summary>
    internal static bool Choose(string name)
    {
      var pl = Player.m_localPlayer;
      if (pl == null) return false;

      // The player's build table is read through reflection; a null table means there is nothing
      // to choose from.
      var pieceTable = AccessTools.Field(typeof(Player), "m_buildPieces").GetValue(pl) as PieceTable;
      if (pieceTable == null) return false;

      GameObject piece = null;
      foreach (var current in pieceTable.m_pieces)
      {
        var pc = current != null ? current.GetComponent<Piece>() : null;
        if (pc != null && pc.m_name == name) { piece = current; break; }
      }
      if (piece == null) return false;

      var shared = piece.GetComponent<Piece>();
      // The category is set first, so the table's tab matches the piece about to be selected.
      AccessTools.Field(typeof(PieceTable), "m_selectedCategory").SetValue(pieceTable, shared.m_category);

      // This is true only when the call changes which tool is selected, and it is cleared again
      // below if the selection does not take.
      ignoreSwap = Selected() != name;

      // Returns true once SetSelectedPiece does not throw; an exception is logged and gives false.
      try { pl.SetSelectedPiece(shared); if (pl.GetSelectedPiece() != shared) ignoreSwap = false; return true; }
      catch (Exception ex) { Plugin.Log.LogWarning("Choose function: " + ex.Message); }
      return false;
    }

    /// <summary>The icon of an item prefab, falling back to that of a piece prefab.</summary>
    static Sprite Icon(string prefab)
    {
      var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
      var drop = item != null ? item.GetComponent<ItemDrop>() : null;
      if (drop != null && drop.m_itemData.m_shared.m_icons.Length > 0)
        return drop.m_itemData.m_shared.m_icons[0];
      var scene = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
      var piece = scene != null ? scene.GetComponent<Piece>() : null;
      return piece != null ? piece.m_icon : null;
    }

    /// <summary>One cursor tool: a persistent pseudo-piece with nothing to build.</summary>
    static GameObject Create(string name, string description, Sprite icon)
    {
      // Builds an object name with no colon or spaces: Architect: Plan upgrade becomes
      // Architect_Plan_upgrade.
      var go = new GameObject(name.Replace(": ", "_").Replace(' ', '_'));
      go.transform.SetParent(root.transform, false);
      go.AddComponent<ZNetView>();
      var p = go.AddComponent<Piece>();
      p.m_name = name;
      p.m_description = description;
      p.m_icon = icon;
      p.m_category = Piece.PieceCategory.All;
      // Gets an empty requirement list and no station; the piece exists only to be selected.
      p.m_resources = new Piece.Requirement[0];
      p.m_craftingStation = null;
      p.m_enabled = true;

      return go;
    }

    /// <summary>Build the tools, put them in the hammer's table and make them known to the player.</summary>
    static void Ensure(Player pl)
    {
      if (ObjectDB.instance == null) return;

      // If any link from ObjectDB to the hammer's table is missing, the call ends with nothing
      // changed.
      var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
      var drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
      var table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
      if (table == null) return;

      BuildBench.Ensure(table, pl);

      if (root == null)
      {
        // root is kept inactive and across scene loads, so the tool objects beneath it persist
        // without running as live objects.
        root = new GameObject("Architect_Tools");
        root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(root);
      }

      if (goBlueprint == null)
      {
        // The tools are built only once, keyed on goBlueprint; Remove nulls it so the next call
        // builds fresh ones.
        goPlan = Create(PlanName, "Material estimate. Does not dismantle or build anything.", ToolIcons.Plan());
        goCopy = Create(CopyName, "Aim at the building, select its pieces and save a named blueprint.", ToolIcons.Copy());
        goBlueprint = Create(AssembleName, "", ToolIcons.Assemble());
        goDismantle = Create(DismantleName, "", ToolIcons.Dismantle());
        goPicker = Create(PickerName, "Click a build to choose what to do. Q switches to area.", ToolIcons.Select());
        goReset = Create(ResetName, "Admin: restores natural height and painting in the selected circle. Spawn island only.", Icon("Hoe"));
      }

      var added = false;

      // If any tool is missing from the table, all of them are taken out and re-inserted as one
      // block.
      if (!table.m_pieces.Contains(goBlueprint) || !table.m_pieces.Contains(goDismantle) || !table.m_pieces.Contains(goCopy) || !table.m_pieces.Contains(goPlan) || !table.m_pieces.Contains(goReset) || !table.m_pieces.Contains(goPicker))
      {
        table.m_pieces.Remove(goBlueprint);
        table.m_pieces.Remove(goDismantle);
        table.m_pieces.Remove(goCopy);
        table.m_pieces.Remove(goReset);
        table.m_pieces.Remove(goPicker);

        // The insertion point defaults to the start of the list when no repair piece is found.
        var anchor = 0;

        for (var i = 0; i < table.m_pieces.Count; i++)
        {
          var p = table.m_pieces[i] != null ? table.m_pieces[i].GetComponent<Piece>() : null;
          if (p != null && p.m_repairPiece)
          {
            anchor = i + 1;
            break;
          }
        }

        table.m_pieces.Remove(goPlan);
        // Each Insert at anchor pushes the earlier ones right: with the repair piece at 0, Build
        // lands at 1, Dismantle at 2, Copy at 3, Plan at 4, then Select at 5 and Reset at 6.
        table.m_pieces.Insert(anchor, goPlan);
        table.m_pieces.Insert(anchor, goCopy);
        table.m_pieces.Insert(anchor, goDismantle);
        table.m_pieces.Insert(anchor, goBlueprint);
        table.m_pieces.Insert(anchor + 4, goPicker);
        table.m_pieces.Insert(anchor + 5, goReset);

        added = true;
      }

      // HashSet.Add returns true only for a new name, so added reports whether the player learned
      // any tool on this call.
      var known = fKnown != null ? fKnown.GetValue(pl) as HashSet<string> : null;

      if (known != null)
      {
        if (known.Add(CopyName))
          added = true;

        if (known.Add(PlanName))
          added = true;

        if (known.Add(AssembleName))
          added = true;

        if (known.Add(DismantleName))
          added = true;

        if (known.Add(ResetName))
          added = true;

        if (known.Add(PickerName))
          added = true;
      }

      // The first six entries are logged and the available pieces refreshed only when something
      // changed or the table is a new one; a failing refresh is ignored.
      if (added || table != tableDone)
      {
        var sb = new StringBuilder("hammer: " + table.m_pieces.Count + " pieces; start of list:");

        for (var i = 0; i < Mathf.Min(6, table.m_pieces.Count); i++)
        {
          var p = table.m_pieces[i] != null ? table.m_pieces[i].GetComponent<Piece>() : null;
          sb.Append(" [" + i + "] " + (p != null ? p.m_name + "/" + p.m_category + (p.m_enabled ? "" : "(off)") : "null"));
        }

        sb.Append(" | knows Build: " + (known != null && known.Contains(AssembleName)) + ", Dismantle: " + (known != null && known.Contains(DismantleName)));
        Plugin.Log.LogInfo(sb.ToString());

        tableDone = table;

        if (mUpdate != null)
        {
          try { mUpdate.Invoke(pl, null); }
          catch { }
        }
      }
    }

    /// <summary>Clear remembered selections in the first category that point at the tool slots.</summary>
    static void RevertToNormal()
    {
      if (tableDone == null || tableDone.m_selectedPiece == null) return;

      for (var i = 0; i < tableDone.m_selectedPiece.Length; i++)
      {
        var tab = tableDone.m_selectedPiece[i];

        // Any entry with y 0 and x from 1 to 5 is reset to (0, 0).
        if (tab.y == 0 && tab.x >= 1 && tab.x <= 5)
          tableDone.m_selectedPiece[i] = Vector2Int.zero;
      }
    }

    internal static string Selected()
    {
      var pl = Player.m_localPlayer;

      // Returns empty unless the hammer is in place mode; a tool that Show hides also counts as
      // nothing selected, so every InHand check is false for it.
      if (pl == null || !pl.InPlaceMode() || !Plugin.ComMartelo())
        return "";

      var sel = pl.GetSelectedPiece();

      if (sel == null)
        return "";

      if (IsTool(sel.m_name) && Visible(sel.m_name))
        return sel.m_name;

      return "";
    }

    internal static bool AnySelected() => Selected() != "";

    internal static bool CopyInHand()
    {
      return Selected() == CopyName;
    }

    internal static bool ResetInHand()
    {
      return Selected() == ResetName;
    }

    internal static bool PickerInHand()
    {
      return Selected() == PickerName;
    }

    internal static bool CopyOrPickerInHand()
    {
      var name = Selected();
      return name == CopyName || name == PickerName;
    }

    internal static bool AssembleInHand()
    {
      return Selected() == AssembleName;
    }

    internal static bool DismantleInHand()
    {
      return Selected() == DismantleName;
    }

    /// <summary>Put hammer building back the way it was: revert the selection, forget it, and pick the repair piece.</summary>
    internal static void CancelSelection()
    {
      RevertToNormal();

      var pl = Player.m_localPlayer;

      if (pl != null && tableDone != null)
      {
        // The first repair piece in the table is selected; a NullReferenceException from the
        // selection just stops the search.
        foreach (var current in tableDone.m_pieces)
        {
          var shared = current != null ? current.GetComponent<Piece>() : null;

          if (shared != null && shared.m_repairPiece)
          {
            try { pl.SetSelectedPiece(shared); break; }
            catch (NullReferenceException) { break; }
          }
        }
      }

      // Clearing previousSel makes the next Update treat whatever is selected as a new switch.
      previousSel = "";
    }

    internal static void UseAssemble()
    {
      var pl = Player.m_localPlayer;

      if (pl != null && goBlueprint != null)
      {
        pl.SetSelectedPiece(goBlueprint.GetComponent<Piece>());
        // Recording Build as the previous selection means Update sees no switch, so it opens no
        // Build menu for it.
        previousSel = AssembleName;
        openPendingAssemble = false;
      }
    }

    internal static void Remove()
    {
      if (tableDone != null)
      {
        // Removes the tools from the table and refreshes the list, then destroys root together
        // with its children.
        tableDone.m_pieces.Remove(goBlueprint);
        tableDone.m_pieces.Remove(goDismantle);
        tableDone.m_pieces.Remove(goCopy);
        tableDone.m_pieces.Remove(goPlan);
        tableDone.m_pieces.Remove(goReset);
        tableDone.m_pieces.Remove(goPicker);

        var pl = Player.m_localPlayer;

        if (pl != null && mUpdate != null)
        {
          try { mUpdate.Invoke(pl, null); }
          catch { }
        }
      }

      if (root != null)
        UnityEngine.Object.Destroy(root);

      root = null;
      // With these fields nulled, a later Ensure builds and inserts new tools.
      goBlueprint = goDismantle = goCopy = goReset = goPicker = null;
      tableDone = null;
      previousSel = "";
    }

    internal static bool IsTool(string name)
    {
      return name == AssembleName || name == DismantleName || name == CopyName || name == PlanName
        || name == ResetName || name == PickerName;
    }

    /// <summary>Whether a tool may appear: the server answered recently and is active; the reset needs admin and its menu, the others a bench nearby.</summary>
    static bool Show(GameObject go)
    {
      // Every tool needs Net to have responded, to report itself active, and to have Net.When no
      // more than 12 seconds old.
      if (go == null || !Net.Responded || !Net.IsActive || Time.time - Net.When > Validity)
        return false;

      // The reset is the only tool that does not depend on a nearby bench.
      if (go == goReset)
        return Net.Admin && LocalBenchPermission.InMenu;

      if (!BuildBench.HasNearby)
        return false;

      // Copy, Dismantle and Plan are hidden here; of the rest, Build follows Net.Assemble and
      // Select follows either permission.
      if (go == goCopy || go == goDismantle || go == goPlan) return false;

      if (go == goBlueprint) return Net.Assemble;
      if (go == goDismantle) return Net.Dismantle;
      if (go == goPicker) return Net.Assemble || Net.Dismantle;
      if (go == goPlan) return Net.Assemble && Net.Dismantle;
      if (go == goCopy) return true;

      return false;
    }

    internal static bool Visible(string name)
    {
      if (name == AssembleName) return Show(goBlueprint);
      if (name == DismantleName) return Show(goDismantle);
      if (name == CopyName) return Show(goCopy);
      if (name == PlanName) return Show(goPlan);
      if (name == ResetName) return Show(goReset);
      return name == PickerName && Show(goPicker);
    }

    static string showing = "";

    /// <summary>The bench and tool pieces in the table whose visibility matches visibleItems.</summary>
    internal static List<Piece> TablePieces(PieceTable t, bool visibleItems)
    {
      var r = new List<Piece>();

      if (t == null)
        return r;

      var bench = BuildBench.PieceTemplate;

      // The bench template is sorted by BuildBench.InMenu rather than by Show.
      if (bench != null && t.m_pieces.Contains(bench.gameObject) && BuildBench.InMenu == visibleItems)
        r.Add(bench);

      foreach (var current in t.m_pieces)
      {
        if (current == null) continue;
        // Ordinary pieces are skipped, so the result holds at most the bench and the six tools.
        if (current != goBlueprint && current != goDismantle && current != goCopy && current != goPlan && current != goReset && current != goPicker) continue;
        if (Show(current) != visibleItems) continue;
        var p = current.GetComponent<Piece>();
        if (p != null) r.Add(p);
      }

      return r;
    }

    /// <summary>Poll the server at a steady, cheap rate.</summary>
    static void Prompt()
    {
      if (Time.time >= nextQuestion)
      {
        // Sends at most one Net.Ping every two seconds.
        nextQuestion = Time.time + Question;
        Net.Ping();
      }
    }

    /// <summary>If what is shown changed, re-fetch the list so the right pieces appear.</summary>
    static void FollowServer(Player pl)
    {
      // Builds one letter per visible item: the bench in its menu with Build and Select shown
      // gives BMS. Only a change in this string triggers the work below.
      var now = (BuildBench.InMenu ? "B" : "") + (Show(goBlueprint) ? "M" : "") + (Show(goDismantle) ? "D" : "") + (Show(goCopy) ? "C" : "") + (Show(goPlan) ? "P" : "") + (Show(goReset) ? "R" : "") + (Show(goPicker) ? "S" : "");

      if (now == showing) return;
      showing = now;

      var selection = pl.GetSelectedPiece();

      // A selected tool that became hidden has its remembered tab slots cleared; a selected bench
      // model with the bench menu closed cancels the selection.
      if (selection != null && IsTool(selection.m_name) && !Visible(selection.m_name))
        RevertToNormal();
      else if (BuildBench.Model(selection) && !BuildBench.InMenu)
        CancelSelection();

      // Refreshes the available pieces so newly shown or hidden tools appear or disappear.
      if (mUpdate != null)
        mUpdate.Invoke(pl, null);
    }

    /// <summary>Select a tool by name; if that fails, keep trying for a minute and equip a hammer from the inventory.</summary>
    internal static void PutInHand(string name, string notice, string noHammer)
    {
      // A new request replaces any pending one.
      inHand = null;

      if (Choose(name))
      {
        Plugin.Avisar(Text.T(notice));
        return;
      }

      var pl = Player.m_localPlayer;

      if (pl == null) return;

      inHand = name;
      inHandNotice = notice;
      // If the tool cannot be chosen now, InHandPending keeps retrying it for 60 seconds.
      inHandUntil = Time.time + 60f;

      ItemDrop.ItemData also = null;

      foreach (var current in pl.GetInventory().GetAllItems())
      {
        // Takes the first inventory item with a build table whose drop prefab is named Hammer.
        if (current.m_shared.m_buildPieces != null && current.m_dropPrefab != null && current.m_dropPrefab.name == "Hammer")
        {
          also = current;
          break;
        }
      }

      // Equipping the hammer lets a later retry find the tool; if a hammer is already equipped
      // there is only the wait, and if there is none a warning is shown.
      if (also != null && !pl.IsItemEquiped(also))
      {
        pl.EquipItem(also);
        return;
      }

      if (also == null)
        Plugin.Avisar(Text.T(noHammer));
    }

    static void InHandPending()
    {
      if (inHand == null) return;

      // Once the 60 seconds pass, the request is dropped without a notice.
      if (Time.time > inHandUntil)
      {
        inHand = null;
        return;
      }

      if (Choose(inHand))
      {
        inHand = null;
        Plugin.Avisar(Text.T(inHandNotice));
      }
    }

    internal static void Update()
    {
      var pl = Player.m_localPlayer;

      if (pl == null || pl.IsDead())
      {
        // The object cast compares the reference itself and skips Unity's overloaded null check,
        // so a destroyed player still counts as a session and its tool sessions are closed once.
        if ((object)playerSession != null)
        {
          BuildUpgrade.CancelFromBench(null);
          Build.Clear();
          Dismantle.CancelRequest();
          Picker.Clear();
          CopyBlueprint.Close();
          PlanUpgrade.ClearSession();
          Transit.CancelFromBench(null);
          TerrainResetAdmin.Close();
          VanillaConfirmation.Close();
          BuildBench.CloseMenu();
        }

        // This state is reset on every frame without a living player, so the next player starts a
        // new session.
        previousSel = "";
        playerSession = null;
        openPendingAssemble = false;
        inHand = null;
        return;
      }

      // Runs before the busy checks, so a pending selection is retried even while an upgrade or a
      // reset is running.
      InHandPending();

      // An upgrade being applied keeps its session.
      if (BuildUpgrade.Busy)
        return;

      var hammerHeld = Plugin.ComMartelo() && pl.InPlaceMode();

      Prompt();

      // While a terrain reset runs, the selection is left alone.
      if (TerrainResetAdmin.Busy)
        return;

      // Without the hammer in place mode nothing else runs, except on the first frame for a new
      // player.
      if (!hammerHeld && playerSession == pl)
        return;

      // The selection is captured before Ensure and FollowServer, which may rebuild the table; if
      // it changed, it is put back unless it is a tool that is now hidden.
      var sel = pl.GetSelectedPiece();

      Ensure(pl);
      FollowServer(pl);

      if (sel != null && pl.GetSelectedPiece() != sel)
      {
        if (!IsTool(sel.m_name) || Visible(sel.m_name))
          pl.SetSelectedPiece(sel);
        else
          CancelSelection();
      }

      if (playerSession != pl)
      {
        // A new session clears Build and resumes it in a coroutine, and stores the current tool as
        // previousSel so this frame is not taken as a switch.
        playerSession = pl;
        Build.Clear();
        Plugin.Instancia.StartCoroutine(Build.Resume());

        if (Selected().Length > 0)
          RevertToNormal();

        previousSel = Selected();
        return;
      }

      BauDaObra.Modelo();
      BauDaObra.AjustarPerto(pl.transform.position);

      var selected = Selected();
      var assemble = selected == AssembleName;
      var plan = selected == PlanName;

      // The plan selection closes when the plan tool is not held and VistaCima.Aberto is false;
      // its listing alone may stay open while Select is held.
      if (!plan && !VistaCima.Aberto && (PlanUpgrade.Selecting || PlanUpgrade.Listing && selected != PickerName))
        PlanUpgrade.CloseSelection();

      if (!assemble && !PlanUpgrade.Listing && Selector.IsOpen && !Selector.NamesOnly)
        Selector.Close();

      // Switching to another tool ends a build in progress, unless it is already being constructed
      // or is the upgrade's new house, pinned from the bench while the eyedropper or plan tool is in hand.
      if (selected.Length > 0 && !assemble && !Build.ForUpgrade && Build.Phase != Phase.Idle && Build.Phase != Phase.Constructing)
        Build.CancelOnSwitchFunction();

      // Dismantle and Copy sessions survive a switch to Select, and any other tool ends them.
      if (selected.Length > 0 && selected != DismantleName && selected != PickerName && Dismantle.IsActive)
        Dismantle.CancelOnSwitchFunction();

      if (selected.Length > 0 && selected != CopyName && selected != PickerName && CopyBlueprint.IsActive)
        CopyBlueprint.Close();

      // On a switch, Build gets a pending open unless it is already aiming or pinned; selecting
      // any tool other than Build clears it.
      if (selected != previousSel)
        openPendingAssemble = assemble && Build.Phase != Phase.Aiming && Build.Phase != Phase.Pinned;

      if (!assemble)
        openPendingAssemble = false;

      // Clicking with a tool already in hand raises no equip event, so open its menu here too.
      if (selected == CopyName && !CopyBlueprint.IsActive && Plugin.UiLivre() && Input.GetMouseButtonDown(0))
      {
        CopyBlueprint.Open();
        return;
      }

      if (plan && selected == previousSel && PlanUpgrade.CanReopen() && Plugin.UiLivre() && Input.GetMouseButtonDown(0))
      {
        PlanUpgrade.Open();
        return;
      }

      // A repeated click with Build or Dismantle already in hand opens its menu only when neither
      // Build nor Dismantle is busy or active.
      if (selected == previousSel && Plugin.UiLivre() && Input.GetMouseButtonDown(0)
        && Build.Phase == Phase.Idle && !Build.Busy && !Dismantle.IsActive && !Dismantle.Busy)
      {
        if (assemble) { Plugin.Instancia.StartCoroutine(Build.Open()); return; }
        if (selected == DismantleName) { Plugin.Instancia.StartCoroutine(Dismantle.Open()); return; }
      }

      if (selected == previousSel)
      {
        // A pending open waits here until Build returns to idle.
        if (openPendingAssemble && Build.Phase == Phase.Idle)
        {
          openPendingAssemble = false;
          Plugin.Instancia.StartCoroutine(Build.Open());
        }

        return;
      }

      previousSel = selected;

      // A switch made by Choose is recorded but opens nothing.
      if (ignoreSwap)
      {
        ignoreSwap = false;
        openPendingAssemble = false;
        return;
      }

      // Returning to Build while a build is aimed or pinned keeps that state instead of reopening
      // the menu.
      if (assemble && (Build.Phase == Phase.Pinned || Build.Phase == Phase.Aiming))
      {
        openPendingAssemble = false;
        return;
      }

      if (plan)
      {
        PlanUpgrade.Open();
        return;
      }

      if (selected == CopyName)
      {
        CopyBlueprint.Open();
        return;
      }

      if (openPendingAssemble && Build.Phase == Phase.Idle)
      {
        openPendingAssemble = false;
        Plugin.Instancia.StartCoroutine(Build.Open());
        return;
      }

      // Dismantle opens on a switch only if no dismantle is running and no build is being
      // constructed.
      if (selected == DismantleName && !Dismantle.IsActive && Build.Phase != Phase.Constructing)
        Plugin.Instancia.StartCoroutine(Dismantle.Open());
    }
  }
}
