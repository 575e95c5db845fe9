using System;
using UnityEngine;
namespace Architect
{
    // Constrói a skin Unity (IMGUI) usada pelas janelas do Arquiteto. As texturas de fundo
    // são geradas em código, sem depender de arquivos externos.
    internal static class TemaObra
    {
        private static GUISkin skin;
        // Textura sólida com borda — serve de fundo de todos os estados (normal/hover/active) dos controles.
        private static Texture2D Textura(Color meio, Color borda)
        {
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // The frame is 2 pixels wide on every side of the 16x16 texture, leaving a
                    // 12x12 fill in the middle.
                    bool naBorda = x < 2 || y < 2 || x >= 14 || y >= 14;
                    tex.SetPixel(x, y, naBorda ? borda : meio);
                }
            }
            // SetPixel changes only reach the GPU after Apply, so without it the controls would
            // draw the texture's initial contents.
            tex.Apply();
            // HideAndDontSave keeps the texture alive across scene loads and asset unloading, so
            // the cached skin never points at destroyed textures.
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        internal static GUISkin Obter()
        {
            // The skin and its textures are built only on the first call, and every later call
            // returns the same instance.
            if (skin != null)
            {
                return skin;
            }

            // Parte da skin padrão atual e sobrescreve o que aparece nas nossas janelas.
            skin = UnityEngine.Object.Instantiate(GUI.skin);
            skin.hideFlags = HideFlags.HideAndDontSave;

            // Paleta: tons de madeira escura, texto creme e acentos em ouro.
            var ouro = new Color(1f, 0.82f, 0.48f, 1f);
            var creme = new Color(0.96f, 0.9f, 0.77f, 1f);
            var fundo = Textura(new Color(0.12f, 0.075f, 0.035f, 0.96f), new Color(0.48f, 0.31f, 0.14f, 1f));
            var fundoBtn = Textura(new Color(0.23f, 0.14f, 0.065f, 1f), new Color(0.58f, 0.39f, 0.17f, 1f));
            var fundoBtnHover = Textura(new Color(0.34f, 0.23f, 0.1f, 1f), ouro);

            // Caixas, janelas, botões e campos de texto compartilham a mesma arte.
            foreach (var estilo in new[] { skin.box, skin.window, skin.button, skin.textField, skin.textArea })
            {
                // A 3-pixel slice fully contains the 2-pixel frame, so stretching scales only the
                // fill and never the border.
                estilo.border = new RectOffset(3, 3, 3, 3);
                estilo.normal.background = fundo;
                estilo.normal.textColor = creme;
                estilo.hover.background = fundoBtnHover;
                estilo.hover.textColor = ouro;
                estilo.active.background = fundoBtn;
                estilo.active.textColor = ouro;
                estilo.focused.background = fundoBtn;
                estilo.focused.textColor = creme;
                estilo.fontSize = 14;
            }

            skin.box.padding = new RectOffset(12, 12, 9, 9);
            skin.box.alignment = TextAnchor.MiddleCenter;
            // This must come after the loop, which gives buttons the panel background.
            skin.button.normal.background = fundoBtn;
            skin.button.fontStyle = FontStyle.Bold;
            skin.label.normal.textColor = creme;
            skin.label.fontSize = 14;
            skin.textField.padding = new RectOffset(10, 10, 6, 6);
            return skin;
        }
    }
}
