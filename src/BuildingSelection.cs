/*
 * Shows a modal list picker made by cloning a dialog from the game's menu, and hands back the
 * choice through a Draw call that is polled. Selector owns a choice. Open or OpenNames stores the
 * list and a callback and resets the picker. Selector.OnGUI calls Draw while open and closes on
 * -2, or closes and runs the callback when Draw returns an index in range. ShapeSelection holds a
 * shape type, depth and angle that keys change and a ZDO stores. Two Harmony patches keep the
 * cursor free and block player input while Selector or the other listed modal flags are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Architect
{
    internal static class BuildingSelectionUI
    {
        /// <summary>
        /// True while the list of up to five rows is open under the choose button.
        /// </summary>
        internal static bool Expanded;
        /// <summary>
        /// Selected position in names; Draw clamps it into [0, Count-1] whenever the list changes.
        /// </summary>
        internal static int Index;
        static Image arrow;
        static string header = "Builds";
        static string confirmation = "Preview";
        static GameObject window;
        static RectTransform panel;
        static TMP_Text title;
        static Button choose;
        static Button yes;
        static Button no;
        static readonly List<Button> lines = new List<Button>();
        static List<string> names = new List<string>();
        /// <summary>
        /// Pending answer. -1 means none yet, -2 means cancel, and 0 or more is the chosen index.
        /// Button listeners set it and the next Draw consumes it.
        /// </summary>
        static int result = -1;
        /// <summary>
        /// Frame in which keys and wheel were last read, so several Draw calls in one frame act on
        /// Escape or a scroll only once.
        /// </summary>
        static int frame = -1;
        /// <summary>
        /// Index of the name in the first row, kept within [0, max(0, Count-5)].
        /// </summary>
        static int start;
        /// <summary>
        /// Restart resets the labels, so a caller sets them after Restart, as Selector.OpenNames
        /// does.
        /// </summary>
        internal static void Labels(string head, string conf)
        {
            header = head;
            confirmation = conf;
        }
        internal static void ToBudget()
        {
            header = "Next blueprint";
            confirmation = "Calculate";
        }
        /// <summary>
        /// Hides the window and clears the selection, scroll and pending answer, then brings back
        /// the default labels.
        /// </summary>
        internal static void Restart()
        {
            Close();
            Expanded = false;
            Index = start = 0;
            result = -1;
            header = "Builds";
            confirmation = "Preview";
        }
        /// <summary>
        /// Index and start are kept, so a later Draw without Restart reopens on the same selection.
        /// </summary>
        internal static void Close()
        {
            if (window != null) window.SetActive(false);
            Expanded = false;
            result = -1;
        }
        /// <summary>
        /// Anchors and pivot go to the centre, so x and y are offsets from the parent's centre and
        /// w and h the size.
        /// </summary>
        static void Pos(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5F, 0.5F);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
        }
        static TMP_Text Label(Button b)
        { return b.GetComponentInChildren<TMP_Text>(true); }
        /// <summary>
        /// The string goes through Architect.Text.T before display. Rich text is off, so names
        /// containing angle brackets show literally.
        /// </summary>
        static void Text(TMP_Text t, string s)
        {
            t.text = Architect.Text.T(s);
            t.enableAutoSizing = true;
            t.fontSizeMin = 14;
            t.fontSizeMax = 22;
            t.richText = false;
        }
        /// <summary>
        /// Builds the window once. After a scene change the destroyed window compares equal to
        /// null, so it is built again.
        /// </summary>
        static void Prepare()
        {
            if (window != null) return;
            // The rows of a window lost with the scene (a relog) go with it.
            lines.Clear();
            Menu menu = UnityEngine.Object.FindFirstObjectByType<Menu>();
            // The private m_logoutDialog field is read by reflection, and its "dialog" child is
            // cloned onto the same canvas so the picker takes the game's look.
            Transform source = (Transform)AccessTools.Field(typeof(Menu), "m_logoutDialog").GetValue(menu);
            Canvas canvas = source.GetComponentInParent<Canvas>(true);
            window = UnityEngine.Object.Instantiate(source.Find("dialog").gameObject, canvas.transform, false);
            window.name = "Architect_SelecionarBlueprint";
            window.SetActive(false);
            panel = window.GetComponent<RectTransform>();
            yes = window.transform.Find("Button_yes").GetComponent<Button>();
            no = window.transform.Find("Button_no").GetComponent<Button>();
            // New events replace the cloned listeners, so these buttons run only the actions added
            // here.
            yes.onClick = new Button.ButtonClickedEvent();
            no.onClick = new Button.ButtonClickedEvent();
            yes.onClick.AddListener(() => { if (names.Count > 0) result = Index; });
            no.onClick.AddListener(() => { result = -2; });
            // The title is the first text that lies under neither button.
            foreach (TMP_Text item in window.GetComponentsInChildren<TMP_Text>(true))
                if (!item.transform.IsChildOf(yes.transform) && !item.transform.IsChildOf(no.transform)) { title = item; break; }
            // choose and the five rows are clones of yes, each given an empty event, so they share
            // its style.
            choose = UnityEngine.Object.Instantiate<Button>(yes, window.transform, false);
            choose.name = "ChooseBlueprint";
            choose.onClick = new Button.ButtonClickedEvent();
            choose.onClick.AddListener(() =>
            {
                if (names.Count == 0) return;
                Expanded = !Expanded;
                // Opening places Index in the third row. With Index 7 and 20 names, start is
                // clamp(5, 0, 15) = 5. With 3 names the upper bound is max(0, -2) = 0.
                start = Mathf.Clamp(Index - 2, 0, Mathf.Max(0, names.Count - 5));
                Refresh();
            });
            GameObject mark = new GameObject("Arrow", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            mark.transform.SetParent(choose.transform, false);
            arrow = mark.GetComponent<Image>();
            // Each row y fills the pixels where |x - 5.5| <= 0.75y. That gives none at y 0, two at
            // y 1 and ten at y 7. Refresh turns the triangle 180 degrees while the list is open.
            Texture2D texture = new Texture2D(12, 8, TextureFormat.RGBA32, false);
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 12; x++)
                    texture.SetPixel(x, y, Mathf.Abs(x - 5.5F) <= y * 0.75F ? Color.white : Color.clear);
            texture.Apply();
            arrow.sprite = Sprite.Create(texture, new Rect(0, 0, 12, 8), new Vector2(0.5F, 0.5F));
            arrow.color = new Color(1F, 0.82F, 0.48F);
            arrow.raycastTarget = false;
            Pos(mark.GetComponent<RectTransform>(), 150, 0, 12, 8);
            for (int n = 0; n < 5; n++)
            {
                // The loop variable is copied so each closure keeps its own row number.
                int slot = n;
                Button row = UnityEngine.Object.Instantiate<Button>(yes, window.transform, false);
                row.name = "Blueprint_" + n;
                row.onClick = new Button.ButtonClickedEvent();
                row.onClick.AddListener(() =>
                {
                    Index = start + slot;
                    Expanded = false;
                    Refresh();
                });
                lines.Add(row);
            }
        }
        /// <summary>
        /// Lays out the window from its height. The height is 220 when closed, or 230 + 34 per
        /// visible row when open. For example, 5 rows give 400. With 3 names the height is 332, the
        /// rows sit at 27, -7 and -41, and yes and no sit at -122.
        /// </summary>
        static void Refresh()
        {
            bool open = Expanded && names.Count > 0;
            int visible = open ? Mathf.Min(5, names.Count) : 0;
            float height = open ? 230 + visible * 34 : 220;
            Pos(panel, 0, 0, 400, height);
            Pos(title.rectTransform, 0, height / 2 - 38, 340, 38);
            Text(title, header);
            Pos(choose.GetComponent<RectTransform>(), 0, height / 2 - 94, 340, 42);
            // names[Index] is in range because Draw clamps Index whenever names changes.
            Text(Label(choose), names.Count > 0 ? names[Index] : "No builds");
            choose.interactable = names.Count > 0;
            arrow.transform.localRotation = Quaternion.Euler(0, 0, open ? 180 : 0);
            for (int i = 0; i < 5; i++)
            {
                bool shown = i < visible;
                lines[i].gameObject.SetActive(shown);
                if (shown)
                {
                    Pos(lines[i].GetComponent<RectTransform>(), 0, height / 2 - 139 - i * 34, 330, 32);
                    // start + i stays inside names. With 5 or more names, start is at most
                    // Count-5. With fewer, start is 0 and only Count rows show.
                    Text(Label(lines[i]), names[start + i]);
                }
            }
            Pos(yes.GetComponent<RectTransform>(), -88, -height / 2 + 44, 150, 42);
            Pos(no.GetComponent<RectTransform>(), 88, -height / 2 + 44, 150, 42);
            Text(Label(yes), confirmation);
            Text(Label(no), "Cancel");
            yes.interactable = names.Count > 0;
        }
        /// <summary>
        /// Returns -1 while waiting, -2 on cancel or Escape, or the chosen index. It must be called
        /// repeatedly, since clicks only set result for a later call to pick up.
        /// </summary>
        internal static int Draw(List<string> list)
        {
            Prepare();
            list = list ?? new List<string>();
            // Lists are compared by content, so a list rebuilt with the same names causes no
            // refresh.
            bool changed = names.Count != list.Count;
            for (int i = 0; !changed && i < list.Count; i++) changed = names[i] != list[i];
            if (changed)
            {
                names = new List<string>(list);
                // With Index 4 and a new list of 2 names, Index becomes 1.
                Index = Mathf.Clamp(Index, 0, Mathf.Max(0, names.Count - 1));
                start = Mathf.Clamp(start, 0, Mathf.Max(0, names.Count - 5));
            }
            // The answer is returned once, and Close sets result back to -1.
            if (result != -1) { int out0 = result; Close(); return out0; }
            if (!window.activeSelf)
            {
                // Moving to the last sibling draws the window above the rest of the canvas.
                window.transform.SetAsLastSibling();
                window.SetActive(true);
                Refresh();
            }
            else if (changed) Refresh();
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                // The first Escape collapses the list. The next one closes the window and returns
                // -2.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    if (Expanded) { Expanded = false; Refresh(); }
                    else { Close(); return -2; }
                }
                if (Expanded)
                {
                    float wheel = Input.mouseScrollDelta.y;
                    if (Mathf.Abs(wheel) > 0.01F)
                    {
                        // Wheel up moves the rows one name toward the top and wheel down one name
                        // further, within the clamp range.
                        start = Mathf.Clamp(start + (wheel > 0 ? -1 : 1), 0, Mathf.Max(0, names.Count - 5));
                        Refresh();
                    }
                }
            }
            return -1;
        }
    }

    /// <summary>
    /// Type 0 goes through Ring.Show, and other types draw the outline of a SelectionShape.
    /// </summary>
    internal sealed class ShapeSelection
    {
        const string Data = "architect_pedido_forma";
        internal int Type;
        internal float Depth = 3f;
        internal float Angle;
        /// <summary>
        /// slack is added to both the size and the depth.
        /// </summary>
        internal SelectionShape Shape(Vector3 center, float size, float slack = 0f)
        {
            return SelectionShape.NewItem(Type, center.x, center.z, size + slack, Depth + slack, Angle);
        }
        internal void Show(Vector3 center, float size, bool dismantleJob = false)
        {
            if (Type == 0) { Ring.Show(center, size, dismantleJob); return; }
            Ring.Outline(Shape(center, size).Outline(1.2f), center.y, dismantleJob);
        }
        /// <summary>
        /// Rotation keys step by 22.5 degrees, or by 90 with Shift, wrapped into [0, 360), so 0 -
        /// 22.5 gives 337.5. With Control held, step changes Depth (minimum 1) and 0 is returned,
        /// so the caller's own size change is absorbed. Otherwise step comes back unchanged.
        /// </summary>
        internal float Keys(float step)
        {
            if (UnityEngine.Input.GetKeyDown(Plugin.TeclaForma.Value))
            {
                Type = SelectionShape.Following(Type);
                Ring.Hide();
            }
            bool fine = UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);
            if (UnityEngine.Input.GetKeyDown(Plugin.TeclaGirarEsq.Value)) Angle = Mathf.Repeat(Angle - (fine ? 90 : 22.5F), 360);
            if (UnityEngine.Input.GetKeyDown(Plugin.TeclaGirarDir.Value)) Angle = Mathf.Repeat(Angle + (fine ? 90 : 22.5F), 360);
            if (UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl))
            {
                Depth = Mathf.Max(1, Depth + step);
                return 0;
            }
            return step;
        }
        internal void Save(ZDO z)
        {
            // Type and depth share one Vector3 in x and y, and the angle goes under a separate
            // key.
            z.Set(Data, new Vector3(Type, Depth, 0));
            z.Set(Data + "_giro", Angle);
        }
        internal void Read(ZDO z)
        {
            // When nothing is stored, type is 0 and depth 3. Type is rounded, and 3 or more falls
            // back to 0.
            Vector3 vec = z.GetVec3(Data, new Vector3(0, 3, 0));
            Type = Mathf.RoundToInt(vec.x);
            if (Type >= 3) Type = 0;
            Depth = vec.y;
            Angle = z.GetFloat(Data + "_giro");
            // Hiding the ring makes the next Show draw the loaded shape.
            Ring.Hide();
        }
    }

    internal static class Selector
    {
        internal static bool IsOpen;
        static List<string> list = new List<string>();
        static Action<int> chosen;
        internal static bool NamesOnly;
        /// <summary>
        /// Entries are file paths, which OnGUI shows without folder or extension.
        /// </summary>
        internal static void Open(List<string> files, Action<int> onChoose)
        {
            list = files; chosen = onChoose; NamesOnly = false;
            BuildingSelectionUI.Restart(); IsOpen = true;
        }

        internal static void OpenNames(List<string> names, string title, string button, Action<int> onChoose)
        {
            list = names; chosen = onChoose;
            BuildingSelectionUI.Restart();
            BuildingSelectionUI.Labels(title, button);
            NamesOnly = true; IsOpen = true;
        }
        /// <summary>
        /// The cursor is hidden only if a selector was open and a local player exists.
        /// </summary>
        internal static void Close()
        {
            bool wasOpen = IsOpen;
            IsOpen = false; NamesOnly = false; BuildingSelectionUI.Close();
            chosen = null;
            if (wasOpen && Player.m_localPlayer != null) ZCursor.Hide();
        }
        internal static void OnGUI()
        {
            if (!IsOpen) return;
            List<string> options = new List<string>();
            foreach (string item in list) options.Add(NamesOnly ? item : Path.GetFileNameWithoutExtension(item));
            int index = BuildingSelectionUI.Draw(options);
            if (index == -2) { Close(); return; }
            if (index >= 0 && index < list.Count)
            {
                // The callback is taken and Close runs before it is called. That way a callback
                // that opens another selector does not have its new callback cleared.
                Action<int> done = chosen; Close();
                if (done != null) done(index);
            }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class MouseReleased
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool GetCursorInfo(ref CursorInfo info);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int ShowCursor(bool show);

        struct CursorInfo
        {
            public int size;
            public int flags;
            public IntPtr cursor;
            public int x;
            public int y;
        }

        static int nativeHides;

        /// <summary>
        /// Returning true lets UpdateMouseCapture run. Returning false skips it and leaves the
        /// cursor unlocked and visible.
        /// </summary>
        static bool Prefix()
        {
            if (!Selector.IsOpen && !CopyBlueprint.Naming && !Dismantle.Confirming && !BuildBench.OpenMenu && !VanillaConfirmation.Modal && !VistaCima.Aberto && !AgendaLista.Aberta) return true;
            // A file selector closes itself once Tools.AssembleInHand and PlanUpgrade.Listing are
            // both false. If no other modal flag remains, the game's method then runs.
            if (Selector.IsOpen && !Selector.NamesOnly && !Tools.AssembleInHand() && !PlanUpgrade.Listing)
            {
                Selector.Close();
                if (!CopyBlueprint.Naming && !Dismantle.Confirming && !BuildBench.OpenMenu && !VanillaConfirmation.Modal) return true;
            }
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }

        /// <summary>
        /// Harmony runs postfixes even when Prefix skips the original, so counted native hides are
        /// undone after every call.
        /// </summary>
        static void Postfix()
        {
            RestoreNative();
        }

        /// <summary>
        /// Windows keeps a display count for the cursor, so each counted hide is matched with one
        /// ShowCursor(true).
        /// </summary>
        internal static void RestoreNative()
        {
            while (nativeHides > 0)
            {
                ShowCursor(true);
                nativeHides--;
            }
        }

        /// <summary>
        /// While the game holds the cursor locked and hidden, the native cursor is hidden too; each
        /// hide is counted for RestoreNative, at most 16 per call.
        /// </summary>
        internal static void SyncNative()
        {
            if (!Application.isFocused || ZCursor.IsVisible || Cursor.lockState != CursorLockMode.Locked)
            {
                RestoreNative();
                return;
            }
            // GetCursorInfo needs size set to the struct's byte size first.
            CursorInfo info = new CursorInfo { size = System.Runtime.InteropServices.Marshal.SizeOf<CursorInfo>() };
            // Flag 1 is CURSOR_SHOWING; an already hidden cursor is left alone.
            if (!GetCursorInfo(ref info) || (info.flags & 0x00000001) == 0) return;
            for (int i = 0; i < 16; i++)
            {
                // ShowCursor returns the new display count, and the cursor is hidden once it drops
                // below zero, which ends the loop.
                int shown = ShowCursor(false);
                nativeHides++;
                if (shown < 0) return;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class NoControl
    {
        static void Postfix(ref bool __result)
        {
            // While any listed flag is set, TakeInput reports false, so the player does not
            // respond to input behind these windows.
            if (Selector.IsOpen || CopyBlueprint.Naming || Dismantle.Confirming || BuildBench.OpenMenu || VanillaConfirmation.Modal || VistaCima.Bloqueando || AgendaLista.Aberta) __result = false;
        }
    }
}
