// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIContent, GUIUtility, Event):
// nothing is rendered; each OnGUI pass is recorded (GUIRecorder) so a host can read what was drawn and press buttons.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleToFit = 2 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, ScrollWheel = 6, Repaint = 7, Used = 12 }

    [Serializable]
    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    [Serializable]
    public partial class GUIStyleState
    {
        public Color textColor = new Color(0f, 0f, 0f, 1f);
        public Texture2D background;
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public partial class GUIContent
    {
        public string text = "";
        public static GUIContent none => new GUIContent();
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    // Serializable so that Object.Instantiate(GUI.skin) copies the styles, as Unity does.
    [Serializable]
    public partial class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(),
            active = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), border = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public TextClipping clipping;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = other.padding.Copy(); border = other.border.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }

        // Simple metric: a glyph is 0.55 (bold 0.6) of the font size wide, a line 1.3 of it high; size 0 means 13.
        float Size => fontSize > 0 ? fontSize : 13f;
        /// <summary>
        /// The style's font is ignored, and every character counts the same width. Unity measures
        /// the actual glyphs of the font, so sizes and heights here will not match Unity's.
        /// </summary>
        float CharWidth => Size * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f);
        float LineHeight => Size * 1.3f;
        internal string Plain(string s) => richText ? GUI.StripTags(s ?? "") : (s ?? "");

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Plain(content.text).Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * CharWidth + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int count = 0;
            foreach (var paragraph in Plain(content.text).Split('\n'))
            {
                // Greedy word wrap; a word longer than a line is broken across lines.
                int used = 0;
                count++;
                foreach (var word in paragraph.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= perLine) { used = need; continue; }
                    if (used > 0) count++;
                    used = word.Length;
                    while (used > perLine) { count++; used -= perLine; }
                }
            }
            return count * LineHeight + padding.vertical;
        }
    }

    public partial class GUISkin : Object
    {
        public Font font;
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) },
            button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) },
            label = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2) },
            textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) },
            textArea = new GUIStyle { wordWrap = true, padding = new RectOffset(3, 3, 3, 3) },
            window = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(8, 8, 18, 8) };
    }

    public partial class Event
    {
        static Event current_ = new Event();
        static bool hostSet;
        static Vector2 lastMouse;
        // Set by the host before a frame, it is the event of the next OnGUI pass; otherwise the pass's event comes from Input.
        public static Event current { get => current_; set { current_ = value ?? new Event(); hostSet = true; } }

        /// <summary>
        /// Builds at most one event per frame, and never a keyboard or Layout event. Unity delivers
        /// a separate event for each input change, and its key events carry keyCode and character.
        /// </summary>
        internal static void BeginPass()
        {
            if (hostSet) return;
            var e = new Event { screenMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y),
                shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) };
            for (int b = 2; b >= 0; b--) if (Input.GetMouseButtonDown(b)) { e.type = EventType.MouseDown; e.button = b; }
            // A button released this frame is a MouseUp; moving with a button held, a MouseDrag.
            for (int b = 2; b >= 0; b--)
                if (e.type == EventType.Repaint && Input.MouseUp(b)) { e.type = EventType.MouseUp; e.button = b; }
                else if (e.type == EventType.Repaint && Input.MouseHeld(b) && e.screenMouse != lastMouse) { e.type = EventType.MouseDrag; e.button = b; e.delta = e.screenMouse - lastMouse; }
            lastMouse = e.screenMouse;
            // Wheel up is a negative delta in GUI space.
            if (e.type == EventType.Repaint && Input.mouseScrollDelta.y != 0) { e.type = EventType.ScrollWheel; e.delta = new Vector2(0f, -Input.mouseScrollDelta.y); }
            current_ = e;
        }

        internal static void EndPass() { current_ = new Event(); hostSet = false; }

        public EventType type = EventType.Repaint;
        public int button;
        public Vector2 delta;
        public bool shift, control;
        // Screen position (top-left origin); reads return it in the current GUI space (matrix and scroll views undone).
        Vector2 screenMouse;
        public Vector2 mousePosition { get => GUI.ToLocal(screenMouse); set => screenMouse = GUI.ToScreen(value); }
        public void Use() { type = EventType.Used; }
    }

    public static partial class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) => GUI.Rotate(angle, pivotPoint);
    }

    public partial class GUI
    {
        static GUISkin skin_;
        public static GUISkin skin { get => skin_ ??= new GUISkin(); set => skin_ = value; }
        public static Color color = new Color(1f, 1f, 1f, 1f);
        public static bool enabled = true;

        // GUI.matrix is kept as a 2D affine map: screen = (a*x + b*y + tx, c*x + d*y + ty).
        static float ma = 1, mb, mc, md = 1, mtx, mty;
        public static Matrix4x4 matrix
        {
            get => ToMatrix(ma, mb, mc, md, mtx, mty);
            // Only the 2D affine part is kept, so z terms and projection entries of an assigned
            // matrix read back as identity. Unity keeps the whole 4x4 matrix.
            set { ma = value.m00; mb = value.m01; mc = value.m10; md = value.m11; mtx = value.m03; mty = value.m13; }
        }

        static Matrix4x4 ToMatrix(float a, float b, float c, float d, float tx, float ty)
        {
            Matrix4x4 m = Matrix4x4.Scale(new Vector3(1f, 1f, 1f));
            m.m00 = a; m.m01 = b; m.m10 = c; m.m11 = d; m.m03 = tx; m.m13 = ty;
            return m;
        }

        internal static void Rotate(float angle, Vector2 p)
        {
            // matrix = T(p) * R(angle) * T(-p) * matrix
            double r = angle * Math.PI / 180.0;
            float cos = (float)Math.Cos(r), sin = (float)Math.Sin(r);
            float ra = cos, rb = -sin, rc = sin, rd = cos;
            float rtx = p.x - (cos * p.x - sin * p.y), rty = p.y - (sin * p.x + cos * p.y);
            float na = ra * ma + rb * mc, nb = ra * mb + rb * md, nc = rc * ma + rd * mc, nd = rc * mb + rd * md;
            float ntx = ra * mtx + rb * mty + rtx, nty = rc * mtx + rd * mty + rty;
            ma = na; mb = nb; mc = nc; md = nd; mtx = ntx; mty = nty;
        }

        // Offsets of the open scroll views, in GUI space.
        static readonly Stack<Vector2> clips = new Stack<Vector2>();
        static Vector2 Offset { get { float x = 0, y = 0; foreach (var o in clips) { x += o.x; y += o.y; } return new Vector2(x, y); } }

        internal static Vector2 ToScreen(Vector2 local)
        {
            Vector2 o = Offset; float x = local.x + o.x, y = local.y + o.y;
            return new Vector2(ma * x + mb * y + mtx, mc * x + md * y + mty);
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            float det = ma * md - mb * mc;
            if (det == 0) return screen;
            float sx = screen.x - mtx, sy = screen.y - mty;
            Vector2 o = Offset;
            return new Vector2((md * sx - mb * sy) / det - o.x, (ma * sy - mc * sx) / det - o.y);
        }

        static Rect ScreenRect(Rect r)
        {
            Vector2 a = ToScreen(new Vector2(r.x, r.y)), b = ToScreen(new Vector2(r.x + r.width, r.y + r.height));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }

        /// <summary>
        /// Removes anything between angle brackets, whatever the tag. Unity's rich text only
        /// consumes the tags it supports and shows other bracketed text literally.
        /// </summary>
        internal static string StripTags(string s) => Regex.Replace(s, "<[^<>]*>", "");

        // --- record of the current pass ---
        internal sealed class Item { public string kind, text; public Rect rect; public bool disabled; }
        internal static readonly List<Item> items = new List<Item>();

        static Item Record(string kind, string text, Rect r)
        {
            var it = new Item { kind = kind, text = text ?? "", rect = ScreenRect(r), disabled = !enabled };
            items.Add(it);
            return it;
        }

        static void Reset()
        {
            clips.Clear();
            ma = md = 1; mb = mc = mtx = mty = 0;
            color = new Color(1f, 1f, 1f, 1f);
            enabled = true;
        }

        public static void HostBeginFrame()
        {
            items.Clear();
            Reset();
            Event.BeginPass();
        }

        public static void HostEndFrame()
        {
            var lines = new List<string>();
            foreach (var it in items) lines.Add(it.kind + (it.disabled ? " (disabled)" : "") + ": " + it.text);
            GUIRecorder.Lines = lines;
            Reset();
            Event.EndPass();
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            string t = style.Plain(text);
            if (t.Length > 0) Record("label", t, position);
        }

        public static void Box(Rect position, GUIContent content)
        {
            if (!string.IsNullOrEmpty(content.text)) Record("box", content.text, position);
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            string t = style.Plain(content.text);
            Rect sr = ScreenRect(position);
            if (t.Length == 0)
            {
                // An invisible button over a label takes the label's text (src draws captions that way).
                for (int i = items.Count - 1; i >= 0; i--)
                    if (items[i].kind == "label" && items[i].rect.Contains(sr.center)) { t = items[i].text; break; }
            }
            Record("button", t, position);
            if (!enabled) return false;
            if (GUIRecorder.pressed != null && (GUIRecorder.pressed == t || GUIRecorder.pressed == content.text))
            {
                GUIRecorder.pressed = null;
                return true;
            }
            var e = Event.current;
            // One pass per frame here, so a left press inside the button is its click.
            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition)) { e.Use(); return true; }
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            // There is no keyboard focus or editing here; the text changes only through
            // GUIRecorder.Type. In Unity, the field edits the string from key events while it has
            // focus.
            if (enabled && GUIRecorder.typed != null)
            {
                text = GUIRecorder.typed.Length > maxLength ? GUIRecorder.typed.Substring(0, maxLength) : GUIRecorder.typed;
                GUIRecorder.typed = null;
            }
            Record("textfield", text, position);
            return text;
        }

        /// <summary>
        /// These calls draw nothing and add no entry to the record, so textures never show up in
        /// GUIRecorder.Lines. Unity draws the image.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // The wheel over the view scrolls it (20 px per notch), within the content's extent.
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                float maxY = Math.Max(0f, viewRect.height - position.height), maxX = Math.Max(0f, viewRect.width - position.width);
                scrollPosition = new Vector2(Math.Clamp(scrollPosition.x + e.delta.x * 20f, 0f, maxX),
                    Math.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, maxY));
                e.Use();
            }
            // Only the content offset is applied. Nothing is clipped and no scrollbars are drawn,
            // so items outside the view are still recorded. Unity clips the content to the view
            // and draws its scrollbars.
            clips.Push(new Vector2(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y));
            return scrollPosition;
        }

        public static void EndScrollView() { if (clips.Count > 0) clips.Pop(); }
    }

    // Host-facing: what the last OnGUI pass drew, and input for the next one.
    public static class GUIRecorder
    {
        public static List<string> Lines = new List<string>();
        internal static string pressed, typed;
        // The next enabled GUI.Button whose text equals `text` returns true (once).
        public static void Press(string text) { pressed = text; }
        // The next GUI.TextField returns `text` (once).
        public static void Type(string text) { typed = text; }
    }
}
