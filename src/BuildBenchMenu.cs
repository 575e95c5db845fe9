/*
 * Builds a six-button action window for a bench piece by cloning the game's logout dialog, then
 * sends the chosen action to the build, upgrade, dismantle, furniture, selection, schedule or
 * cancel code. Open builds the window once through Prepare, stores the bench in shared static
 * state, shows the window and calls Read to set button states and the status line. A Harmony
 * prefix on Menu.Update takes over the native menu while the window is open. It calls Update each
 * frame, which refreshes Read every half second and closes the window on distance, Escape, Tab or
 * busy subsystems.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Architect;

internal static class BuildBenchMenu {
	internal static bool IsOpen => window != null && window.activeInHierarchy;
	/// <summary>
	/// Frame number of the last close that happened while the window was open, or -1 before any.
	/// The Menu.Update prefix skips the native menu for that one frame so it does not also react to
	/// the close.
	/// </summary>
	internal static int ClosedInFrame = -1;
	private static GameObject window;
	/// <summary>
	/// Indexed by action number; Execute dispatches on the same index that the click listener
	/// captured.
	/// </summary>
	private static readonly Button[] buttons = new Button[6];
	/// <summary>
	/// Bench the window is open for; Close resets it to null, and Assembly and Read read it on
	/// every refresh.
	/// </summary>
	private static Piece workbench;
	private static Button close;
	private static TMPro.TMP_Text title;
	private static TMPro.TMP_Text state;
	/// <summary>
	/// Unscaled time of the next Read refresh, so the timer keeps running while game time is
	/// paused.
	/// </summary>
	private static float next;

	/// <summary>
	/// Centred anchors and pivot make x and y an offset from the parent's centre, and w and h an
	/// absolute size.
	/// </summary>
	private static void Pos(RectTransform r, float x, float y, float w, float h) {
		r.anchorMin = r.anchorMax = r.pivot = new(0.5f, 0.5f);
		r.anchoredPosition = new(x, y);
		r.sizeDelta = new(w, h);
	}

	/// <summary>
	/// Puts the text in the lower part of the button so the 58-pixel icon placed at y 32 stays
	/// clear above it.
	/// </summary>
	private static void Label(Button b, string text) {
		var t = b.GetComponentInChildren<TMPro.TMP_Text>(true);
		t.text = Text.T(text);
		t.enableAutoSizing = true;
		t.fontSizeMin = 13f; t.fontSizeMax = 22f; t.richText = false;
		Pos(t.rectTransform, 0, -25, 146, 64);
	}

	/// <summary>
	/// Returns null when ObjectDB is not loaded, the item is unknown, it has no ItemDrop or it has
	/// no icons.
	/// </summary>
	private static Sprite Item(string name) {
		var p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
		var d = p != null ? p.GetComponent<ItemDrop>() : null;
		return d != null && d.m_itemData.m_shared.m_icons.Length > 0 ? d.m_itemData.m_shared.m_icons[0] : null;
	}

	/// <summary>
	/// Runs only once while a window exists. The window is a copy of the "dialog" child of Menu's
	/// private logout dialog, placed on the same canvas so it keeps the native look. A missing
	/// child throws, and Open catches it.
	/// </summary>
	private static void Prepare() {
		if (window != null) return;
		var menu = Object.FindFirstObjectByType<Menu>();
		if (menu == null) throw new InvalidOperationException("Native menu unavailable.");
		var field = AccessTools.Field(typeof(Menu), "m_logoutDialog");
		var source = (Transform)field.GetValue(menu);
		var canvas = source.GetComponentInParent<Canvas>(true);
		window = Object.Instantiate(source.Find("dialog").gameObject, canvas.transform, false);
		window.transform.localScale = Vector3.one * 0.75f;
		window.name = "Architect_QuatroAcoes";
		window.SetActive(false);
		Pos(window.GetComponent<RectTransform>(), 0, 0, 1100, 310);
		var original = window.transform.Find("Button_yes").GetComponent<Button>();
		close = window.transform.Find("Button_no").GetComponent<Button>();
		// New events drop any listeners copied from the source dialog, so only the listeners added
		// here run.
		original.onClick = new(); close.onClick = new(); close.onClick.AddListener(Close);
		Pos((RectTransform)close.transform, 0, -124, 132, 32);
		close.GetComponentInChildren<TMPro.TMP_Text>(true).text = Text.T("Close");
		// The title is the first text that belongs to neither button. If none is found, title
		// stays null and the next line throws into Open's catch.
		foreach (var t in window.GetComponentsInChildren<TMPro.TMP_Text>(true))
			if (!t.transform.IsChildOf(original.transform) && !t.transform.IsChildOf(close.transform)) {
				title = t;
				break;
			}
		Pos(title.rectTransform, 0, 123, 860, 38);
		title.text = Text.T("Construction bench");
		title.fontSize = 26f; title.enableAutoSizing = false;
		// Cloned from the title so the status line shares its font and style.
		state = Object.Instantiate(title, window.transform, false);
		Pos(state.rectTransform, 0, 88, 860, 30);
		state.fontSize = 15f; state.enableAutoSizing = true; state.fontSizeMin = 12f; state.fontSizeMax = 16f;
		// Icon order matches action index. Slot 5 falls back to the Feathers icon, and any slot
		// may stay null, which leaves an empty image.
		Sprite[] icons = { Item("Hoe"), ToolIcons.Assemble(), BuildPanel.StationIcon("$piece_workbench"), ToolIcons.Select(), ToolIcons.Plan(), BuildPanel.StationIcon("$piece_cartographytable") ?? Item("Feathers") };
		for (int i = 0; i < 6; i++) {
				// Copying the loop index gives each listener its own action number instead of the
				// final value of i.
				int action = i;
				var b = Object.Instantiate(original, window.transform, false);
				buttons[i] = b;
				b.name = "Acao_" + i;
				b.onClick = new(); b.onClick.AddListener(()=>Execute(action));
				// Buttons sit 178 apart: i 0 is at x -445 and i 5 at 445. A width of 166 leaves 12
				// pixels between them, so the row spans -528 to 528 inside the 1100-wide window.
				Pos((RectTransform)b.transform, -445 + i * 178, -5, 166, 140);
				var ic = new GameObject("Icone", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
				ic.transform.SetParent(b.transform, false);
				var img = ic.GetComponent<Image>(); img.sprite = icons[i]; img.preserveAspect = true; img.raycastTarget = false;
				Pos(ic.GetComponent<RectTransform>(), 0, 32, 58, 58);
		}
		original.gameObject.SetActive(false);
	}

	/// <summary>
	/// Refuses to open while the bench is unusable or Build, Dismantle or PendingComfort is busy. A
	/// pinned build without an assembly request moves to this bench, while Active is set only when
	/// idle or assembling.
	/// </summary>
	internal static void Open(Piece p) {
		if (!BuildBench.CanUse(p) || Build.Busy || Dismantle.Busy || PendingComfort.Busy) return;
		try {
			Prepare();
			workbench = p;
			if (Build.Phase == Phase.Pinned && !Assembly) Build.SwapBench(p);
			if (Build.Phase == Phase.Idle || Assembly) BuildBench.Active = p;
			// Last sibling draws above other canvas children. Read runs at once and again after
			// half a second.
			window.transform.SetAsLastSibling(); window.SetActive(true); Read(); next = Time.unscaledTime + 0.5f;
		} catch (Exception e) {
			Close();
			if (window != null) Object.Destroy(window);
			window = null;
			Plugin.Log.LogError("Bench menu: " + e);
			Plugin.Avisar("Could not open the bench actions.");
		}
	}

	internal static void Close() {
		bool open = IsOpen; if (open) ClosedInFrame = Time.frameCount;
		if (window != null) window.SetActive(false); workbench = null;
		// The cursor is hidden only when the window was really open and a local player exists.
		if (open && Player.m_localPlayer != null) ZCursor.Hide();
	}

	/// <summary>
	/// True when the bench has a valid network view, its request is "montar" and
	/// Build.RequestAtPoint accepts the stored centre, which defaults to zero. It is evaluated on
	/// every access.
	/// </summary>
	private static bool Assembly => workbench && workbench.GetComponent<ZNetView>() is { } view && view.IsValid()
		&& BuildBench.Request(workbench) == "montar" && Build.RequestAtPoint(view.GetZDO().GetVec3("architect_pedido_centro", Vector3.zero));

	private static void Read() {
		// Free means none of the four busy subsystems is working; every button needs it.
		if (Assembly) Build.UpdatePanelLight(); bool free = !Build.Busy && !Dismantle.Busy && !PendingComfort.Busy && !BuildUpgrade.Busy;
		bool prepared = Assembly && Build.PreparedTerrain;
		bool upgrade = workbench && PlanUpgrade.UpgradeText(workbench) != null;
		string missing = Assembly ? Build.PrepareBlock() : "Select a blueprint with the hammer.";
		bool upgradeReady = !Assembly && upgrade && BuildUpgrade.ReadyTerrain(workbench);
		bool dismantle = !Assembly && !upgrade && BenchRequest.IsDismantle(workbench);
		bool copy = !Assembly && BuildBench.Request(workbench) == "copiar";
		// Enabled for an assembly whose ground is not prepared and has no blocking message, or for
		// an upgrade without ready terrain while the build phase is TurnedOff.
		buttons[0].interactable = free && (Assembly && !prepared && missing == null
			|| !Assembly && upgrade && !upgradeReady && Build.Phase == Phase.TurnedOff);
		Label(buttons[0], prepared || upgradeReady ? "Ground\nprepared" : "Preparar\nterreno");
		buttons[1].interactable = free && (Assembly && Build.ReadyToBuild()
			|| !Assembly && upgrade && upgradeReady && Build.Phase == Phase.Idle || dismantle && Build.Phase == Phase.TurnedOff);
		// Dismantle wins over upgrade, and upgrade wins over the default build label.
		Label(buttons[1], dismantle ? "Dismantle" : upgrade && !Assembly ? "Atualizar\nobra" : "Construir\nobra");
		buttons[2].interactable = free && Build.Phase == Phase.Idle && !CopyBlueprint.IsActive && !Dismantle.IsActive;
		Label(buttons[2], "Furnish");
		buttons[5].interactable = free;
		Label(buttons[5], "Build\nschedule");
		buttons[3].interactable = free && Build.Phase == Phase.TurnedOff;
		Label(buttons[3], ConsertoObra.TemRegistro(workbench) ? "Reparar\nobra" : "Select\nbuild");
		buttons[4].interactable = free && Build.Phase != Phase.Constructing;
		Label(buttons[4], "Cancel\nall");
		// Precedence runs assembly, upgrade, dismantle, copy, then default. For example, an
		// assembly with prepared ground that is not ready shows VisibleBlock's message, or the
		// materials hint when that is null.
		state.text = Text.T(Assembly
			? (prepared
				? (Build.ReadyToBuild()
					? "Ground ready. Build available."
					: Build.VisibleBlock() ?? "Check the materials and stations.")
				: missing ?? "Prepare the ground to unlock the build.")
			: upgrade
				? (upgradeReady ? "Build upgrade selected." : "Prepare the ground to unlock the upgrade.")
				: dismantle ? "Dismantling marked at this bench."
				: copy ? "Copy marked at this bench." : "Select a build with the hammer.");
	}

	private static void Execute(int action) {
		// Bench and Assembly are read before Close because Close nulls workbench, which Assembly
		// depends on.
		var self = workbench; if (!BuildBench.CanUse(self)) return; bool assembly = Assembly; Close(); BuildBench.Active = self;
		if (action == 0) {
			if (!assembly && PlanUpgrade.UpgradeText(self) != null) BuildUpgrade.PrepareTerrain(self); else Build.PrepareTerrain();
		} else if (action == 1) {
			// Dismantle applies only when there is neither an assembly nor an upgrade. A pinned
			// "montar" request goes to the bench interaction, and anything else goes to the
			// upgrade interaction.
			if (!assembly && PlanUpgrade.UpgradeText(self) == null && BenchRequest.IsDismantle(self)) BenchRequest.Interact(self);
			else if (Build.Phase == Phase.Pinned && BuildBench.Request(self) == "montar") Build.InteractBench();
			else PlanUpgrade.InteractUpgrade(self);
		} else if (action == 2) BuildBench.InteractFurniture(self);
		else if (action == 3) { if (ConsertoObra.TemRegistro(self)) ConsertoObra.Interagir(self); else Picker.ByBench(); }
		else if (action == 5) AgendaObra.Abrir(self);
		else if (action == 4) CancelAll(self);
	}

	private static void CancelAll(Piece p) {
		// The callback checks again because the bench or busy state may change while the
		// confirmation is open.
		VanillaConfirmation.Open(Text.T("Cancel everything at this bench?"), () => {
			if (!BuildBench.CanUse(p) || Build.Busy || Dismantle.Busy || BuildUpgrade.Busy) return;
			PlanUpgrade.DiscardPlan(); PlanUpgrade.CloseSelection(); BuildUpgrade.ForgetBudget();
			if (Dismantle.IsActive) Dismantle.CancelOnSwitchFunction();
			if (CopyBlueprint.IsActive) CopyBlueprint.Close();
			var viewPending = p.GetComponent<ZNetView>();
			string viewRequest = viewPending != null && viewPending.IsValid() ? viewPending.GetZDO().GetString("architect_pedido_tipo", "") : "";
			// Clears only a "copiar" request, and claims ownership before writing the network
			// value.
			if (viewRequest == "copiar" && viewPending != null) { viewPending.ClaimOwnership(); viewPending.GetZDO().Set("architect_pedido_tipo", ""); }
			// An idle or constructing build is left untouched.
			if (Build.Phase != Phase.Idle && Build.Phase != Phase.Constructing) Build.CancelOnSwitchFunction();
			BenchRequest.CancelAllLinks(); if (VistaCima.Aberto) VistaCima.Fechar(); Picker.Clear(); BuildBench.Active = p; Plugin.Avisar(Text.T("All cancelled."));
		}, () => {});
	}

	internal static void Update() {
		// A hidden window with a bench still set is tidied through Close.
		if (!IsOpen) { if (workbench) Close(); return; }
		if (Player.m_localPlayer == null || !workbench || !BuildBench.CanUse(workbench) || Build.Busy || Dismantle.Busy
			|| PendingComfort.Busy || Vector3.Distance(Player.m_localPlayer.transform.position, workbench.transform.position) > 5f) { Close(); return; }
		if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab)) { Close(); return; }
		if (Time.unscaledTime >= next) { next = Time.unscaledTime + .5f; Read(); }
	}
}

[HarmonyPatch(typeof(Menu), "Update")]
internal static class EntryFourActions {
	/// <summary>
	/// Returning false skips the native Menu.Update. The order is: a close this frame, then the
	/// other actions panel, then this window.
	/// </summary>
	private static bool Prefix() {
		if (BuildBenchMenu.ClosedInFrame == Time.frameCount) return false;
		if (BuildActionsPanel.IsOpen) { BuildActionsPanel.Update(); return false; }
		if (!BuildBenchMenu.IsOpen) return true;
		BuildBenchMenu.Update(); return false;
	}
}
