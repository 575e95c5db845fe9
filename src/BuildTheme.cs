/*
 * Builds a cached GUI skin for Unity's immediate-mode GUI by copying the current GUI.skin and
 * restyling it with generated bordered textures and warm colors. Get creates it on the first call
 * and returns the same instance on later calls.
 */
using UnityEngine;

namespace Architect
{
    internal static class BuildTheme
    {
        /// <summary>
        /// Null until the first Get call, then reused by every later call.
        /// </summary>
        private static GUISkin skin;

        private static Texture2D Texture(Color middle, Color border)
        {
            Texture2D texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            for (int y = 0; y < 16; ++y)
            {
                for (int x = 0; x < 16; ++x)
                {
                    // Pixels with x or y in 0–1 or 14–15 form a 2-pixel frame, and the inner 12x12
                    // block gets the middle color. For example, (1,8) is border and (2,8) is
                    // middle.
                    bool isBorder = x < 2 || y < 2 || x >= 14 || y >= 14;
                    texture.SetPixel(x, y, isBorder ? border : middle);
                }
            }

            // Without Apply, the SetPixel changes are never uploaded and the texture draws stale
            // contents.
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        internal static GUISkin Get()
        {
            if (skin != null) return skin;

            // Working on a copy leaves the shared default skin untouched.
            skin = UnityEngine.Object.Instantiate(GUI.skin);
            skin.hideFlags = HideFlags.HideAndDontSave;

            Color accent = new Color(1f, 0.82f, 0.48f, 1f);
            Color parchment = new Color(0.96f, 0.9f, 0.77f, 1f);
            Texture2D normal = Texture(new Color(0.12f, 0.075f, 0.035f, 0.96f), new Color(0.48f, 0.31f, 0.14f, 1f));
            Texture2D button = Texture(new Color(0.23f, 0.14f, 0.065f, 1f), new Color(0.58f, 0.39f, 0.17f, 1f));
            Texture2D highlight = Texture(new Color(0.34f, 0.23f, 0.1f, 1f), accent);

            GUIStyle[] styles = { skin.box, skin.window, skin.button, skin.textField, skin.textArea };
            foreach (GUIStyle style in styles)
            {
                // A 3-pixel border keeps the 2-pixel frame from stretching when the 16x16 texture
                // is scaled.
                style.border = new RectOffset(3, 3, 3, 3);
                style.normal.background = normal;
                style.normal.textColor = parchment;
                style.hover.background = highlight;
                style.hover.textColor = accent;
                style.active.background = button;
                style.active.textColor = accent;
                style.focused.background = button;
                style.focused.textColor = parchment;
                style.fontSize = 14;
            }

            skin.box.padding = new RectOffset(12, 12, 9, 9);
            skin.box.alignment = TextAnchor.MiddleCenter;
            // Set after the loop, so resting buttons use the button texture instead of the normal
            // one.
            skin.button.normal.background = button;
            skin.button.fontStyle = FontStyle.Bold;
            skin.label.normal.textColor = parchment;
            skin.label.fontSize = 14;
            skin.textField.padding = new RectOffset(10, 10, 6, 6);
            return skin;
        }
    }
}
