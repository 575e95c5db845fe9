/*
 * Builds a scrollable pop-up list by cloning the native logout dialog, showing up to eight rows
 * that either run their own action or toggle a checkbox, plus an execute button that hands the
 * whole item list to a callback. Open stores the items and callback, and Prepare builds the window
 * once and reuses it afterwards. While the list is open, a Harmony prefix on Menu.Update runs
 * ScheduleList.Update in place of the menu's own logic each frame. A second prefix makes
 * CheckAccess succeed whenever Owner.Admin is set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Architect
{
    [HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
    internal static class AdminPassesWard
    {
        /// <summary>
        /// Returning false skips the original CheckAccess and keeps the forced __result; returning
        /// true lets it run unchanged.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!Owner.Admin) return true;
            __result = true;
            return false;
        }
    }

    internal static class ScheduleList
    {
        private const int VisibleList = 8;
        private static GameObject window;
        private static RectTransform panel;
        private static TMP_Text title;
        private static Button execute, close;
        private static readonly List<Button> lines = new List<Button>();
        private static List<Item> items = new List<Item>();
        /// <summary>
        /// Index in items of the first visible row; Update keeps it between 0 and Count minus 8.
        /// </summary>
        private static int start;
        private static Action<List<Item>> onExecute;
        private static string label;
        /// <summary>
        /// Holds the frame number of the last close, or -1 before any close.
        /// </summary>
        internal static int ClosedInFrame = -1;
        private static Piece workbench;

        internal sealed class Item
        {
            internal string Text;
            internal bool Box;
            internal bool Marked;
            internal Action Action;
            internal bool IsActive = true;
        }

        internal static bool IsOpenNow => window != null && window.activeSelf;

        private static void Pos(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
        }

        private static TMP_Text Rot(Button b) { return b.GetComponentInChildren<TMP_Text>(true); }

        private static void Text(TMP_Text t, string s, bool left = false)
        {
            t.text = s; t.enableAutoSizing = true; t.fontSizeMin = 13f; t.fontSizeMax = 20f;
            t.richText = false; t.alignment = left ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Center;
        }

        private static void Prepare()
        {
            if (window != null) return;
            Menu menu = UnityEngine.Object.FindFirstObjectByType<Menu>();
            if (menu == null) throw new InvalidOperationException("Native menu unavailable.");

            // Reads the private m_logoutDialog field and clones its "dialog" child, so the window
            // reuses the native look. A missing child makes GetComponent run on null and throw,
            // which Open catches and logs.
            Transform source = (Transform)AccessTools.Field(typeof(Menu), "m_logoutDialog").GetValue(menu);
            Canvas canvas = source.GetComponentInParent<Canvas>(true);
            window = UnityEngine.Object.Instantiate(source.Find("dialog").gameObject, canvas.transform, false);
            window.name = "Architect_AgendaDeObra"; window.SetActive(false); panel = window.GetComponent<RectTransform>();
            execute = window.transform.Find("Button_yes").GetComponent<Button>();
            close   = window.transform.Find("Button_no").GetComponent<Button>();
            // Fresh events drop the listeners copied along with the cloned buttons.
            execute.onClick = new Button.ButtonClickedEvent(); close.onClick = new Button.ButtonClickedEvent();
            execute.onClick.AddListener(() => {
                // The callback and list are read before Close, because Close clears both; the
                // callback receives the items with the marks the user set.
                Action<List<Item>> exec = onExecute; List<Item> snapshot = items; Close();
                if (exec != null) exec(snapshot);
            });
            close.onClick.AddListener(Close);

            TMP_Text[] all = window.GetComponentsInChildren<TMP_Text>(true);
            foreach (TMP_Text t in all) if (!t.transform.IsChildOf(execute.transform) && !t.transform.IsChildOf(close.transform)) { title = t; break; }

            lines.Clear();
            for (int i = 0; i < VisibleList; i++)
            {
                // Each row is a clone of the execute button, and slot is copied per iteration so
                // the click adds the current scroll offset. For example, with start 3, row 2 opens
                // item 5.
                int slot = i; Button b = UnityEngine.Object.Instantiate(execute, window.transform, false); b.name = "Tarefa_" + i;
                b.onClick = new Button.ButtonClickedEvent(); b.onClick.AddListener(() => Clicked(start + slot)); lines.Add(b);
            }
        }

        private static void Clicked(int i)
        {
            if (items == null || i < 0 || i >= items.Count) return;
            Item it = items[i]; if (!it.IsActive) return;
            if (it.Box) { it.Marked = !it.Marked; Refresh(); return; }
            // The action is read before Close for the same reason as in the execute handler.
            Action action = it.Action; Close(); if (action != null) action();
        }

        internal static void Open(Piece bench, List<Item> l, string button, Action<List<Item>> exec)
        {
            try { Prepare(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Build schedule: " + ex.Message); return; }
            // A null list becomes empty, and scrolling restarts at the top.
            workbench = bench; items = l ?? new List<Item>(); label = button; onExecute = exec; start = 0;
            window.transform.SetAsLastSibling(); window.SetActive(true); Refresh();
        }

        internal static void Close()
        {
            bool wasOpen = IsOpenNow; if (window != null) window.SetActive(false);
            items = new List<Item>(); onExecute = null; workbench = null;
            // Only a visible window records the frame, so closing an already hidden list does not
            // swallow the next Menu.Update.
            if (wasOpen) { ClosedInFrame = Time.frameCount; if (Player.m_localPlayer != null) ZCursor.Hide(); }
        }

        private static void Refresh()
        {
            if (window == null) return; int visible = Mathf.Min(VisibleList, items.Count);
            // For example, three items give 150 + 3 × 36 = 258; an empty list still reserves one
            // row, giving 186.
            float height = 150f + Mathf.Max(1, visible) * 36f;
            Pos(panel, 0f, 0f, 560f, height); Pos(title.rectTransform, 0f, height / 2f - 34f, 500f, 36f);
            title.text = Architect.Text.T("Work schedule"); title.enableAutoSizing = false; title.fontSize = 24f;
            for (int i = 0; i < VisibleList; i++)
            {
                bool on = i < visible; lines[i].gameObject.SetActive(on);
                if (!on) continue;
                Item it = items[start + i]; Pos(lines[i].GetComponent<RectTransform>(), 0f, height / 2f - 80f - i * 36f, 500f, 32f);
                Text(Rot(lines[i]), (it.Box ? (it.Marked ? "[x]  " : "[  ]  ") : "") + it.Text, it.Box); lines[i].interactable = it.IsActive;
            }
            // checklist is true when no item has a box; then the marked count is left off the
            // label and no mark is required to execute.
            int marked = items.FindAll(x => x.Box && x.Marked).Count; bool checklist = !items.Exists(x => x.Box);
            Pos(execute.GetComponent<RectTransform>(), -100f, -height / 2f + 40f, 180f, 40f);
            Pos(close.GetComponent<RectTransform>(), 100f, -height / 2f + 40f, 180f, 40f);
            Text(Rot(execute), Architect.Text.T(label) + (checklist || onExecute == null ? "" : " (" + marked + ")"));
            execute.interactable = onExecute != null && (checklist || marked > 0); Text(Rot(close), Architect.Text.T("Close"));
        }

        internal static void Update()
        {
            if (!IsOpenNow) return;
            // With no workbench, only the player check applies; otherwise losing access or moving
            // more than 5 units away closes the list.
            if (Player.m_localPlayer == null || (workbench != null && (!BuildBench.CanUse(workbench)
                || Vector3.Distance(Player.m_localPlayer.transform.position, workbench.transform.position) > 5f))) { Close(); return; }
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab)) { Close(); return; }
            float wheel = Input.mouseScrollDelta.y;
            // Each wheel event scrolls one row; with 10 items, start stays between 0 and 2.
            if (Mathf.Abs(wheel) > 0.01f && items.Count > VisibleList)
            { start = Mathf.Clamp(start + (wheel > 0f ? -1 : 1), 0, items.Count - VisibleList); Refresh(); }
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class ScheduleListEntry
    {
        private static bool Prefix()
        {
            // Esc pressed while closing the list also reaches Menu.Update; do not let native
            // logic interpret that same key in this frame.
            if (ScheduleList.ClosedInFrame == Time.frameCount) return false;
            if (!ScheduleList.IsOpenNow) return true;

            ScheduleList.Update();
            return false;
        }
    }
}
