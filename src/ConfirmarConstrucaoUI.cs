/*
 * Draws the IMGUI panel that confirms a construction on a MesaArquiteturaUI table, and is meant to
 * be called on every GUI pass. It returns 1 for build, -1 for back, 0 for still open. Styles and a
 * translucent one-pixel divider texture are created on the first call. The layout is written for a
 * 700-unit-wide design and scaled to fit the screen.
 */
using UnityEngine;

namespace Architect
{
    internal static class ConfirmarConstrucaoUI
    {
        static GUIStyle titulo, nome, numero, corpo, nota, acao, vazio;
        static Texture2D pixel;

        /// <summary>
        /// Scans every loaded Font asset for an exact name match. If none matches, the current
        /// skin's font is used.
        /// </summary>
        static Font Fonte(string n)
        {
            foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != null && f.name == n) return f;
            return GUI.skin.font;
        }

        /// <summary>
        /// Each style copies the skin label, centres the text and wraps it. Rich text is off, so a
        /// plan name containing angle brackets is shown literally.
        /// </summary>
        static GUIStyle E(string f, int size, Color c) => new GUIStyle(GUI.skin.label) {
            font = Fonte(f), fontSize = size, alignment = TextAnchor.MiddleCenter,
            normal = { textColor = c }, richText = false, wordWrap = true };

        static void Preparar()
        {
            // Runs from Desenhar during the GUI pass, where GUI.skin can be read. The styles are
            // built once and then reused.
            if (titulo != null) return;
            var ink = new Color(0.34f, 0.31f, 0.25f);
            var accent = new Color(0.24f, 0.34f, 0.37f);
            titulo = E("Norsebold", 32, ink);
            nome = E("AveriaSerifLibre-Regular", 25, accent);
            numero = E("AveriaSerifLibre-Regular", 29, accent);
            corpo = E("AveriaSerifLibre-Regular", 16, ink);
            nota = E("AveriaSerifLibre-Regular", 13, ink);
            acao = E("Norsebold", 26, accent);
            vazio = new GUIStyle();
            pixel = new Texture2D(1, 1);
            pixel.SetPixel(0, 0, new Color(ink.r, ink.g, ink.b, .35f));
            pixel.Apply();
        }

        /// <summary>
        /// The label draws the caption. An invisible button with an empty style over the same rect
        /// catches the click.
        /// </summary>
        static bool Botao(Rect r, string t)
        {
            GUI.Label(r, t, acao);
            return GUI.Button(r, GUIContent.none, vazio);
        }

        /// <summary>Retorno: 1 constrói; -1 volta; 0 continua aberto.</summary>
        internal static int Desenhar(string planta, int pecas, int demolir)
        {
            Preparar();
            var old = GUI.matrix;
            // The GUI is enlarged only on tall screens: a height of 1600 gives a scale of 2, and
            // 800 or less stays at 1.
            float gui = Mathf.Max(1f, Screen.height / 800f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(gui, gui, 1f));
            try {
                float w0 = Screen.width / gui, h0 = Screen.height / gui;
                // The table is as wide as 700, the screen width minus 32, and 1.5 times the free
                // height allow, since its height is width/1.5. At 1280x720: min(700, 1248, 1032) =
                // 700, so s = 1 and the table is 700x466.7.
                float f = Mathf.Min(700f, w0 - 32f, (h0 - 32f) * 1.5f);
                float s = f / 700f;
                var mesa = new Rect((w0 - f) / 2f, (h0 - f / 1.5f) / 2f,
                    f, f / 1.5f);
                MesaArquiteturaUI.DesenharMesa(mesa);
                float x = mesa.center.x - 185f * s, y = mesa.y + 82f * s, w = 370f * s;
                GUI.Label(new Rect(x, y, w, 42f * s), "Confirmar construção", titulo);
                GUI.Label(new Rect(x, y + 48f * s, w, 35f * s), planta, nome);
                GUI.Label(new Rect(x, y + 89f * s, w, 38f * s), pecas.ToString("N0"), numero);
                GUI.Label(new Rect(x, y + 127f * s, w, 22f * s), "peças", nota);
                // The divider stays one unit tall and is not scaled by s.
                GUI.DrawTexture(new Rect(x, y + 163f * s, w, 1f), pixel);
                GUI.Label(new Rect(x + 8f * s, y + 167f * s, w - 16f * s, 48f * s),
                    "Os materiais serão retirados dos baús e pilhas próximos à bancada de construção.",
                    corpo);
                GUI.Label(new Rect(x + 8f * s, y + 220f * s, w - 16f * s, 40f * s),
                    demolir > 0 ? $"{demolir} peças existentes serão desmontadas antes." :
                    "Após confirmar, você terá 5 segundos para sair da área.", nota);
                // The first button clicked decides the result. Without a click the panel reports 0
                // and stays open.
                if (Botao(new Rect(x, y + 257f * s, w * .47f, 38f * s), "Construir")) return 1;
                if (Botao(new Rect(x + w * .53f, y + 257f * s, w * .47f, 38f * s), "Voltar")) return -1;
                return 0;
            } finally { GUI.matrix = old; }
        }
    }
}
