/*
 * Draws Architect's IMGUI panels and buttons with sprites taken from the game's inventory window.
 * Prepare looks up Image components by hierarchy path under the current InventoryGui instance and
 * caches them. Panel and Button pass those images to the drawing overload of ImageFor, which
 * redoes Unity UI's sliced or simple sprite rendering through GUI.DrawTextureWithTexCoords. Both
 * must run inside an OnGUI pass because they read and set GUI state and Event.current.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Architect
{
    /// <summary>Reuses Valheim inventory and chrome sprites for Architect's views.</summary>
    internal static class InventoryVisualUI
    {
        private static InventoryGui gui;
        private static Image panel, recess, button, latch;

        /// <summary>
        /// Returns null when the path is missing, so each lookup in Prepare can fail on its own
        /// without stopping the others.
        /// </summary>
        private static Image ImageFor(string path)
        {
            var t = gui.transform.Find(path);
            return t != null ? t.GetComponent<Image>() : null;
        }

        private static bool Prepare()
        {
            // The cache holds only while the same InventoryGui instance is alive and a panel image
            // was found; a new instance forces a fresh lookup.
            if (gui == InventoryGui.instance && panel != null) return true;
            gui = InventoryGui.instance;
            if (gui == null) return false;
            // Falls back to the player panel background when the crafting background is absent.
            panel = ImageFor("root/Crafting/Bkg") ?? ImageFor("root/Player/Bkg");
            recess = ImageFor("root/Player/sunken");
            button = ImageFor("root/Player/Container/TakeAll");
            latch = ImageFor("root/Crafting/BraidLineHorisontalMedium");
            // Only the panel decides success; recess, button and latch may stay null, and the
            // drawing code checks for that.
            return panel != null;
        }

        private static string Name(Image i) => i != null && i.sprite != null
            ? i.sprite.name + " (" + i.type + ")" : "indisponivel";

        /// <summary>
        /// Multiplies the previous GUI color, the image's own color and tint, and restores
        /// GUI.color at the end; centerOpacity scales the alpha of the middle cell of a sliced
        /// sprite only.
        /// </summary>
        private static void ImageFor(Rect r, Image image, Color tint,
            float centerOpacity = 1)
        {
            if (image == null || image.sprite == null) return;
            var s = image.sprite;
            var src = s.textureRect;
            var tex = s.texture;
            var old = GUI.color;
            GUI.color = old * image.color * tint;
            if (image.type == Image.Type.Sliced && s.border.sqrMagnitude > 0)
            {
                // Nine-slice drawing from the sprite's borders; each axis shrinks
                // its borders when the rect is smaller than they are.
                var b = s.border;
                // Converts sprite border pixels to GUI pixels: with pixelsPerUnit 100 and
                // multiplier 1 a 20-pixel border stays 20 wide, and with multiplier 2 it becomes
                // 10.
                var units = 100 / Mathf.Max(1, s.pixelsPerUnit) /
                    Mathf.Max(.01f, image.pixelsPerUnitMultiplier);
                var left = b.x * units;
                var right = b.z * units;
                var bottom = b.w * units;
                var top = b.y * units;
                // Borders shrink together when the rect is too small: borders of 20 and 20 in a
                // rect 30 wide give scale 0.75, so each side is 15 wide and the middle column has
                // zero width.
                var scaleX = Mathf.Min(1, r.width / Mathf.Max(1, left + right));
                var scaleY = Mathf.Min(1, r.height / Mathf.Max(1, bottom + top));
                var x = new[] { r.x, r.x + left * scaleX, r.xMax - right * scaleX, r.xMax };
                var y = new[] { r.y, r.y + bottom * scaleY, r.yMax - top * scaleY, r.yMax };
                var u = new[] { src.x, src.x + b.x, src.xMax - b.z, src.xMax };
                // Texture v grows upward while GUI y grows downward, so the top GUI row, sized by
                // border w, samples the strip of that height just below src.yMax.
                var v = new[] { src.yMax, src.yMax - b.w, src.y + b.y, src.y };
                for (var row = 0; row < 3; row++)
                    for (var col = 0; col < 3; col++)
                    {
                        // With fillCenter off, the middle cell is skipped and only the frame is
                        // drawn.
                        if (!image.fillCenter && col == 1 && row == 1) continue;
                        var part = new Rect(x[col], y[row],
                            Mathf.Max(0, x[col + 1] - x[col]),
                            Mathf.Max(0, y[row + 1] - y[row]));
                        var c = old * image.color * tint;
                        if (col == 1 && row == 1) c.a *= centerOpacity;
                        GUI.color = c;
                        // Cells that collapse to zero width or height are skipped; this happens
                        // when the borders fill the whole rect.
                        if (part.width > 0 && part.height > 0)
                            GUI.DrawTextureWithTexCoords(part, tex, new Rect(
                                u[col] / tex.width, v[row + 1] / tex.height,
                                (u[col + 1] - u[col]) / tex.width,
                                (v[row] - v[row + 1]) / tex.height));
                    }
            }
            else GUI.DrawTextureWithTexCoords(r, tex, new Rect(
                src.x / tex.width, src.y / tex.height,
                src.width / tex.width, src.height / tex.height));
            GUI.color = old;
        }

        internal static bool Panel(Rect r)
        {
            // Returns false, drawing nothing, when no inventory UI or panel sprite could be found.
            if (!Prepare()) return false;
            // A soft shadow beneath the panel.
            ImageFor(new Rect(r.x + 5, r.y + 7, r.width, r.height),
                panel, new Color(0, 0, 0, .50f));
            // Drawn after the half-transparent black copy so the panel covers it, leaving the
            // shadow visible 5 pixels right and 7 pixels down.
            ImageFor(r, panel, Color.white);
            return true;
        }

        internal static bool Button(Rect r, string text, GUIStyle style)
        {
            // Unlike Panel, a failed Prepare still yields a working button, drawn with the
            // unchanged style below.
            Prepare();
            var image = button ?? recess;
            var hover = r.Contains(Event.current.mousePosition);
            if (image != null)
            {
                // Hovering brightens the sprite by 12% and raises the centre opacity from .24 to
                // .38; a disabled button is greyed, made partly transparent and drawn with centre
                // opacity .16.
                ImageFor(r, image, GUI.enabled
                    ? hover ? new Color(1.12f, 1.12f, 1.12f, 1) : Color.white
                    : new Color(.65f, .65f, .65f, .8f),
                    GUI.enabled ? hover ? .38f : .24f : .16f);
                // A copy with all state backgrounds cleared lets only the sprite show behind the
                // text and leaves the caller's style unchanged.
                var s = new GUIStyle(style);
                s.normal.background = s.hover.background =
                    s.active.background = s.focused.background = null;
                return GUI.Button(r, text, s);
            }
            return GUI.Button(r, text, style);
        }
    }
}
