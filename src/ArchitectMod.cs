/*
 * Draws an on-screen list of the materials and crafting stations a blueprint still needs, saves
 * and loads where a blueprint is fixed in a world, and maps item data to prefab names. The list
 * can be hidden with Ctrl+I, and that choice is kept across sessions by whether a marker file
 * exists. Draw builds its styles once, scales the GUI to a 1080-pixel reference height, and works
 * out what is missing. It then counts the rows and stacks the header, groups and lines with
 * closures that share one vertical cursor. Blueprint locations are stored as one pipe-separated
 * line in a file beside each blueprint and only count in the world whose seed matches.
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
using UnityEngine.UI;

namespace Architect
{
#pragma warning disable IDE0060, IDE0090, IDE1006
    // ---- Informações de materiais -----------------------------------------
    internal static class MaterialListHUD
    {
        /// <summary>
        /// All of these are built together by Prepare, and title being non-null marks that the work
        /// is done.
        /// </summary>
        static GUIStyle title, text, number, note, header, groupTitle, noticeText;
        static Texture2D marker, shadow;
        static readonly Dictionary<int, GUIStyle> lineStyles = new Dictionary<int, GUIStyle>();
        /// <summary>
        /// Starting far in the past lets the very first Source call search for the font without
        /// waiting.
        /// </summary>
        static float sourceAt = -100f;
        /// <summary>
        /// read records that the marker file was checked once; from then on isHidden alone holds
        /// the state.
        /// </summary>
        static bool read, isHidden;
        static UnityEngine.Font source;
        /// <summary>
        /// Per-frame cache for BelowStatus: frame is the frame number the cached baseStatus and
        /// leftStatus belong to.
        /// </summary>
        static int frame = -1;
        static float baseStatus, leftStatus;

        /// <summary>
        /// Only the file's existence matters: if it is present the list is hidden, and its content
        /// is ignored.
        /// </summary>
        static string File => Path.Combine(BlueprintData.StateFolder, "lista-oculta.txt");
        static bool Hidden
        {
            get
            {
                // The file system is touched only on first access, and Toggle keeps the cached
                // value in step afterwards.
                if (!read)
                {
                    read = true;
                    isHidden = System.IO.File.Exists(File);
                }
                return isHidden;
            }
        }

        internal static void Update()
        {
            if (!Input.GetKeyDown(KeyCode.I) ||
                (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) ||
                Player.m_localPlayer == null || !Plugin.UiLivre())
                return;
            Toggle();
        }

        internal static void Toggle()
        {
            // Reading Hidden before flipping forces the one-time file check, so the first toggle
            // inverts the saved state and not the default false.
            isHidden = !Hidden;
            try
            {
                // The folder is created first so the write cannot fail on first use. On any IO
                // error only a warning is logged, so the in-memory state still flips for this
                // session.
                Directory.CreateDirectory(BlueprintData.StateFolder);
                if (isHidden) System.IO.File.WriteAllText(File, "");
                else System.IO.File.Delete(File);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Material list: " + e.Message);
            }
        }

        static UnityEngine.Font Source()
        {
            if (source != null) return source;
            // While the font is not loaded, the search runs at most every 5 seconds of unscaled
            // time and the skin font is used meanwhile. Once found, the font is cached for good.
            if (Time.unscaledTime - sourceAt < 5f) return GUI.skin.font;
            sourceAt = Time.unscaledTime;
            foreach (UnityEngine.Font f in Resources.FindObjectsOfTypeAll<UnityEngine.Font>())
                if (f != null && f.name == "AveriaSerifLibre-Regular") return source = f;
            return GUI.skin.font;
        }

        internal static GUIStyle Style(int size, Color cor, TextAnchor align)
        {
            // Each call returns a fresh copy of the skin label with rich text off, so item names
            // render literally.
            return new GUIStyle(GUI.skin.label)
            {
                font = Source(),
                fontSize = size,
                fontStyle = FontStyle.Normal,
                alignment = align,
                normal = { textColor = cor },
                richText = false,
                padding = new RectOffset()
            };
        }

        static void Prepare()
        {
            if (title != null) return;
            title = Style(18, new Color(1.000f, 0.910f, 0.660f), TextAnchor.MiddleLeft);
            text = Style(16, new Color(1.000f, 0.990f, 0.950f), TextAnchor.MiddleLeft);
            number = Style(16, new Color(1.000f, 0.980f, 0.890f), TextAnchor.MiddleLeft);
            note = Style(14, new Color(1.000f, 0.940f, 0.770f), TextAnchor.UpperLeft);
            note.wordWrap = true;
            // A 64x1 gradient whose alpha rises by smoothstep from 0 at x=0 to 0.38 from x=18 on.
            // For example, x=9 gives t=0.5, so alpha is 0.19.
            shadow = new Texture2D(64, 1, TextureFormat.RGBA32, false);
            for (int x = 0; x < 64; x++)
                shadow.SetPixel(x, 0, new Color(0.040f, 0.035f, 0.025f,
                    0.38f * Mathf.SmoothStep(0f, 1f, x / 18f)));
            shadow.Apply();
            // The headline is right-aligned with no wrapping and overflow clipping, so a long
            // blueprint name extends past its rect and is not cut.
            header = new GUIStyle(title);
            header.alignment = TextAnchor.MiddleRight;
            header.wordWrap = false;
            header.clipping = TextClipping.Overflow;
            groupTitle = new GUIStyle(title);
            groupTitle.fontSize = 15;
            groupTitle.alignment = TextAnchor.MiddleRight;
            noticeText = new GUIStyle(note);
            noticeText.alignment = TextAnchor.LowerRight;
        }

        static GUIStyle LineStyle(int size)
        {
            GUIStyle style;
            // Styles are cached by font size so the shrink loops in Draw don't allocate a new
            // style every frame.
            if (!lineStyles.TryGetValue(size, out style))
            {
                style = new GUIStyle(text);
                style.fontSize = size;
                lineStyles[size] = style;
            }
            return style;
        }

        internal static void Label(Rect r, string t, GUIStyle s)
        {
            Color old = GUI.color;
            // Draws a dark outline by drawing the text at the eight offsets of 1.25 units around
            // it, with alpha scaled by the current GUI alpha. The text is then drawn on top in the
            // original color.
            GUI.color = new Color(0f, 0f, 0f, 0.96f * old.a);
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (dx != 0 || dy != 0)
                        GUI.Label(new Rect(r.x + dx * 1.25f, r.y + dy * 1.25f, r.width, r.height), t, s);
            GUI.color = old;
            GUI.Label(r, t, s);
        }

        static void Icon(Rect r, Sprite s)
        {
            if (s == null || s.texture == null) return;
            // textureRect is in pixels, so dividing by the texture size turns it into UV
            // coordinates and an atlas sprite draws only its own region.
            Rect src = s.textureRect;
            GUI.DrawTextureWithTexCoords(r, s.texture,
                new Rect(src.x / s.texture.width, src.y / s.texture.height,
                         src.width / s.texture.width, src.height / s.texture.height));
        }

        static float Distance(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            // Distance from point p to segment a–b: p is projected onto the line and the parameter
            // k is clamped to 0..1 so the nearest point stays on the segment. For example,
            // p=(1,1), a=(0,0), b=(2,0) gives k=0.5, nearest point (1,0) and distance 1.
            float k = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
            dx = ax + k * dx - px;
            dy = ay + k * dy - py;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        internal static Texture2D Marker()
        {
            if (marker != null) return marker;
            // Símbolo único: um V verde com contorno preto.
            marker = new Texture2D(44, 44, TextureFormat.RGBA32, false);
            marker.filterMode = FilterMode.Bilinear;
            var green = new Color(0.330f, 0.950f, 0.330f, 1f);
            var halo = new Color(0f, 0f, 0f, 0.96f);
            // Each pixel takes its distance to the nearer of two strokes, (7,21)–(18,10) and
            // (18,10)–(37,34). It is fully green within 3.5 units and blends to black up to 4.5,
            // where alpha is 1. Beyond that a black outline fades out between 6 and 7 units, so
            // for example d=5 gives black at alpha 0.96.
            for (int y = 0; y < 44; y++)
                for (int x = 0; x < 44; x++)
                {
                    float d = Mathf.Min(
                        Distance(x + 0.5f, y + 0.5f, 7f, 21f, 18f, 10f),
                        Distance(x + 0.5f, y + 0.5f, 18f, 10f, 37f, 34f));
                    float fill = Mathf.Clamp01(4.5f - d);
                    float ring = Mathf.Clamp01(7f - d);
                    Color c = Color.Lerp(halo, green, fill);
                    c.a = fill > 0f ? 1f : ring * halo.a;
                    marker.SetPixel(x, y, c);
                }
            marker.Apply();
            return marker;
        }

        internal static float BelowStatus(float scale)
        {
            // Several callers in one frame reuse the first result; leftStatus is reset along with
            // it.
            if (Time.frameCount == frame) return baseStatus;
            frame = Time.frameCount;
            baseStatus = 0f;
            leftStatus = Screen.width / scale;
            RectTransform root = Hud.instance != null ? Hud.instance.m_statusEffectListRoot : null;
            // With no HUD or an inactive status list the panel has nothing to avoid, and 0 is
            // returned.
            if (root == null || !root.gameObject.activeInHierarchy) return 0f;
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform row in root.GetComponentsInChildren<RectTransform>(false))
            {
                if (row == root) continue;
                row.GetWorldCorners(corners);
                // World corners are treated as screen pixels. corners[0] is bottom-left, so
                // Screen.height minus its y gives the distance from the top, and dividing by scale
                // converts it to the scaled GUI space.
                baseStatus = Mathf.Max(baseStatus, (Screen.height - corners[0].y) / scale);
                leftStatus = Mathf.Min(leftStatus, corners[0].x / scale);
            }
            return baseStatus;
        }

        internal static void Draw(string blueprintData, List<KeyValuePair<string, int>> requests,
            Dictionary<string, int> tem, Dictionary<string, bool> stations,
            Func<string, Sprite> itemIcon, Func<string, Sprite> stationIcon, Func<string, string> name, string blocking,
            List<KeyValuePair<string, int>> furniture = null,
            List<KeyValuePair<string, List<KeyValuePair<string, int>>>> byStation = null,
            List<BuildStations.Requirement> structureStations = null,
            List<BuildStations.Requirement> furnitureStations = null)
        {
            if (Hidden) return;
            Prepare();
            Matrix4x4 oldMatrix = GUI.matrix;
            // Layout uses units of a 1080-pixel-high screen with a floor of 0.65. For example,
            // 720p gives 0.667, while 540p would give 0.5 and is raised to 0.65. The previous
            // matrix is restored in finally.
            float scale = Mathf.Max(0.65f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                float screenW = Screen.width / scale;
                float screenH = Screen.height / scale;
                // The panel starts at 30% of the height, or 6 units below the lowest status-effect
                // row if that is lower.
                float y = Mathf.Max(screenH * 0.30f, BelowStatus(scale) + 6f);
                float w = 292f;
                float right = screenW - 12f;

                var missing = new List<KeyValuePair<string, int>>();
                // An item absent from tem counts as 0 held. For example, requesting 20 with 7 held
                // lists 13, while 25 held drops the item from the list.
                foreach (KeyValuePair<string, int> p in requests)
                {
                    int have;
                    tem.TryGetValue(p.Key, out have);
                    int leftover = Math.Max(0, p.Value - have);
                    if (leftover > 0)
                        missing.Add(new KeyValuePair<string, int>(p.Key, leftover));
                }

                var visibleByStation = new List<KeyValuePair<string, List<KeyValuePair<string, int>>>>();
                if (byStation != null)
                    foreach (KeyValuePair<string, List<KeyValuePair<string, int>>> g in byStation)
                        if (g.Value.Count > 0) visibleByStation.Add(g);
                var noMatch = new List<string>();
                // Unready stations get their own lines only when no per-section station lists are
                // given and they don't already head a group in byStation.
                if (structureStations == null && furnitureStations == null)
                    foreach (KeyValuePair<string, bool> st in stations)
                        if (!st.Value && !visibleByStation.Exists(g => g.Key == st.Key))
                            noMatch.Add(st.Key);

                var visibleFurniture = new List<KeyValuePair<string, int>>();
                if (furniture != null)
                    foreach (KeyValuePair<string, int> p in furniture)
                        if (p.Value > 0) visibleFurniture.Add(p);
                // Passing a furniture list turns on the section headers for the ground or
                // structure part and the furniture part.
                bool metodo = furniture != null;
                var groundLines = BuildStations.Lines(missing, structureStations);
                var furnitureLines = BuildStations.Lines(visibleFurniture, furnitureStations);
                // rows counts every line under the headline, headers included. It sets the row
                // height and shows whether anything is still outstanding.
                int rows = groundLines.Count + noMatch.Count + furnitureLines.Count +
                    (metodo && groundLines.Count > 0 ? 1 : 0) +
                    (metodo && furnitureLines.Count > 0 ? 1 : 0);
                foreach (KeyValuePair<string, List<KeyValuePair<string, int>>> g in visibleByStation)
                    rows += 1 + g.Value.Count;
                float x = right - w;
                // The space below y, less a 112-unit reserve, is shared among the rows and clamped
                // to 18..27. For example, screenH 1080, y 324 and 20 rows give 32.2, which becomes
                // 27. Max(1, rows) keeps a zero count from dividing by zero.
                float row = Mathf.Clamp((screenH - y - 112f) / Mathf.Max(1, rows),
                                        18f, 27f);

                GUIStyle headline = header;
                // When there were requests but nothing is outstanding, the headline is narrowed by
                // 26 units to leave room for the check marker at its right.
                int overlap = rows == 0 && (requests.Count > 0 || (furniture != null && furniture.Count > 0)) ? 26 : 0;
                Label(new Rect(x, y, w - overlap, 28f), Text.T("Build: ") + blueprintData, headline);
                if (overlap > 0)
                    GUI.DrawTexture(new Rect(right - 22f, y + 3f, 22f, 22f), Marker());
                // 34 is the 28-unit headline plus a 6-unit gap.
                y += 34f;

                GUIStyle groupHeader = groupTitle;
                // The closures capture y, so each one advances the shared cursor and the call
                // order sets the vertical order on screen.
                Action<string> group = t =>
                {
                    Label(new Rect(x, y, w, row), t, groupHeader);
                    y += row;
                };
                Action<KeyValuePair<string, int>> line = p =>
                {
                    string n = name(p.Key);
                    string quantity = "× " + p.Value.ToString("N0", Text.Numbers);
                    int current = text.fontSize;
                    GUIStyle tStyle = LineStyle(current);
                    float qw = number.CalcSize(new GUIContent(quantity)).x;
                    float space = w - 32f - qw - 10f;
                    // The name shrinks one point at a time, down to 11, until it fits the width
                    // left after the icon (32), the quantity and a 10-unit gap. Beyond that its
                    // rect is capped at that width. The quantity sits flush right, the name 8
                    // units left of it and the icon 32 units further left.
                    while (current > 11 && tStyle.CalcSize(new GUIContent(n)).x > space)
                        tStyle = LineStyle(--current);
                    float tw = Mathf.Min(space, tStyle.CalcSize(new GUIContent(n)).x);
                    float qx = right - qw;
                    float tx = qx - 8f - tw;
                    Icon(new Rect(tx - 32f, y, 24f, 24f), itemIcon(p.Key));
                    Label(new Rect(tx, y, tw + 2f, row), n, tStyle);
                    Label(new Rect(qx, y, qw + 3f, row), quantity, number);
                    y += row;
                };
                Action<BuildStations.Line> station = p =>
                {
                    if (p.Station)
                    {
                        // For a station, Quantity is shown as a level, and only when above 1.
                        // Other entries are drawn as ordinary item lines.
                        string stationName = name(p.Name) +
                            (p.Quantity > 1 ? string.Format(Text.T(" (level {0})"), p.Quantity) : "");
                        int current = text.fontSize;
                        GUIStyle tStyle = LineStyle(current);
                        while (current > 11 && tStyle.CalcSize(new GUIContent(stationName)).x > w - 32f)
                            tStyle = LineStyle(--current);
                        float tw = Mathf.Min(w - 32f, tStyle.CalcSize(new GUIContent(stationName)).x);
                        float tx = right - tw;
                        Icon(new Rect(tx - 32f, y, 24f, 24f), stationIcon(p.Name));
                        Label(new Rect(tx, y, tw + 2f, row), stationName, tStyle);
                        y += row;
                    }
                    else line(new KeyValuePair<string, int>(p.Name, p.Quantity));
                };
                if (metodo && groundLines.Count > 0) group(Text.T(Build.TerrainList ? "Ground" : "Structure"));
                foreach (BuildStations.Line p in groundLines) station(p);
                if (metodo && furnitureLines.Count > 0) group(Text.T("Furniture"));
                foreach (BuildStations.Line p in furnitureLines) station(p);
                foreach (KeyValuePair<string, List<KeyValuePair<string, int>>> g in visibleByStation)
                {
                    // Group keys are localized when a Localization instance exists; otherwise the
                    // raw key is shown.
                    group(Localization.instance != null
                        ? Localization.instance.Localize(g.Key) : g.Key);
                    foreach (KeyValuePair<string, int> p in g.Value) line(p);
                }
                foreach (string p in noMatch)
                {
                    string n = name(p);
                    // These lines use the base text style with no shrinking, only a width cap.
                    float tw = Mathf.Min(w - 32f, text.CalcSize(new GUIContent(n)).x);
                    float tx = right - tw;
                    Icon(new Rect(tx - 32f, y, 24f, 24f), stationIcon(p));
                    Label(new Rect(tx, y, tw + 2f, row), n, text);
                    y += row;
                }
                // The blocking notice appears only when no row was listed.
                if (!string.IsNullOrEmpty(blocking) && rows == 0)
                {
                    Label(new Rect(x, y + 8f, w, 48f), Text.T(blocking), noticeText);
                }
            }
            finally { GUI.matrix = oldMatrix; }
        }
    }

    // ---- Blueprints fixos no mundo ----------------------------------------
    internal static class FixedLocation
    {
        static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// The location sidecar sits beside the blueprint with the extension swapped to .lugar.
        /// </summary>
        static string File(string blueprint) { return Path.ChangeExtension(blueprint, ".lugar"); }
        /// <summary>
        /// With no world loaded the seed is empty.
        /// </summary>
        static string Seed() { return ZNet.World == null ? "" : ZNet.World.m_seedName; }

        internal static void Save(string blueprint, Vector3 origin, float rotation)
        {
            try
            {
                // Writes v1|seed|x|y|z|rotation. The "R" format with the invariant culture lets
                // float.Parse restore the same values under any locale. A write failure is only
                // logged.
                System.IO.File.WriteAllText(File(blueprint),
                    String.Join("|", new[] { "v1", Seed(),
                        origin.x.ToString("R", C), origin.y.ToString("R", C), origin.z.ToString("R", C),
                        rotation.ToString("R", C) }));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blueprint location: " + e.Message); }
        }

        sealed class Spot
        {
            internal string Blueprint;
            internal Vector3 Point;
            internal float Rotation;
        }

        static Spot Read(string fileRef)
        {
            try
            {
                string[] p = System.IO.File.ReadAllText(fileRef).Trim().Split('|');
                // A wrong version tag, too few fields or a different world seed yields null, so a
                // location only applies in the world it was saved in. A matching .blueprint file
                // must also exist. Parse errors are caught, logged and turned into null.
                if (p.Length < 6 || p[0] != "v1" || p[1] != Seed()) return null;
                string b = Path.ChangeExtension(fileRef, ".blueprint");
                if (!System.IO.File.Exists(b)) return null;
                return new Spot
                {
                    Blueprint = b,
                    Point = new Vector3(float.Parse(p[2], C), float.Parse(p[3], C), float.Parse(p[4], C)),
                    Rotation = float.Parse(p[5], C)
                };
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blueprint location: " + fileRef + ": " + e.Message); return null; }
        }

        internal static bool PlaceOf(string blueprint, out Vector3 point, out float rotation)
        {
            // The outputs are zeroed first so callers get defined values when false is returned.
            point = Vector3.zero; rotation = 0f;
            string r = File(blueprint);
            if (!System.IO.File.Exists(r)) return false;
            Spot s = Read(r);
            if (s == null) return false;
            point = s.Point; rotation = s.Rotation;
            return true;
        }
    }

    // ---- Material de melhoria ---------------------------------------------
    internal static class UpgradeMaterial
    {
        /// <summary>
        /// bank records which ObjectDB the names map was built from, and a new instance triggers a
        /// rebuild.
        /// </summary>
        static ObjectDB bank;
        static Dictionary<string, string> names;

        /// <summary>
        /// The drop prefab name is used when present. Otherwise the shared display name is looked
        /// up in a map from display name to prefab name, and null is returned when it is not found.
        /// </summary>
        internal static string Token(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (item.m_dropPrefab != null) return Utils.GetPrefabName(item.m_dropPrefab);
            if (item.m_shared == null || ObjectDB.instance == null) return null;
            if (bank != ObjectDB.instance || names == null)
            {
                bank = ObjectDB.instance;
                names = new Dictionary<string, string>();
                foreach (GameObject prefab in bank.m_items)
                {
                    if (prefab == null) continue;
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null ||
                        drop.m_itemData.m_shared == null) continue;
                    string title = drop.m_itemData.m_shared.m_name;
                    string refab = Utils.GetPrefabName(prefab), known;
                    // A display name shared by two different prefabs maps to null, and it stays
                    // null because null never equals a later prefab name. The same prefab listed
                    // twice keeps its entry.
                    if (!names.TryGetValue(title, out known)) names[title] = refab;
                    else if (known != refab) names[title] = null;
                }
            }
            string found;
            return names.TryGetValue(item.m_shared.m_name, out found) ? found : null;
        }
    }
}
