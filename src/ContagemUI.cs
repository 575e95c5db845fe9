/*
 * Draws a small countdown panel at the bottom centre of the screen. A negative value draws
 * nothing; a positive value shows the seconds under a build or dismantle title; zero shows a
 * waiting message. Its styles are created on the first visible call.
 */
using UnityEngine;

namespace Architect
{
    internal static class ContagemUI
    {
        static GUIStyle titulo, numero, nota;

        static Font Fonte(string n)
        {
            foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != null && f.name == n) return f;
            return GUI.skin.font;
        }

        static GUIStyle Estilo(string f, int size, Color c) =>
            new GUIStyle(GUI.skin.label) { font = Fonte(f), fontSize = size,
                alignment = TextAnchor.MiddleCenter, normal = { textColor = c },
                richText = false };

        internal static void Desenhar(int segundos, bool construir)
        {
            // A negative count means there is no countdown, so nothing is drawn and no styles are
            // created.
            if (segundos < 0) return;
            if (titulo == null)
            {
                titulo = Estilo("Norsebold", 15, new Color(.34f, .31f, .25f));
                numero = Estilo("AveriaSerifLibre-Regular", 36, new Color(.24f, .34f, .37f));
                nota = Estilo("AveriaSerifLibre-Regular", 10, new Color(.40f, .30f, .22f));
            }
            var old = GUI.matrix;
            // The panel scales up only on screens taller than 1080.
            float gui = Mathf.Max(1f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(gui, gui, 1f));
            try {
                float w0 = Screen.width / gui, h0 = Screen.height / gui;
                // The content is laid out in a 540-unit design and shrunk to the table width. With
                // f = 280, s ≈ 0.519, so the 300-unit column becomes about 156 wide.
                float f = Mathf.Min(280f, w0 - 24f), s = f / 540f;
                // The table sits 16 units above the bottom edge.
                var mesa = new Rect((w0 - f) / 2f, h0 - f / 1.5f - 16f,
                    f, f / 1.5f);
                MesaArquiteturaUI.DesenharMesa(mesa);
                float x = mesa.center.x - 150f * s;
                float y = mesa.y + 76f * s, w = 300f * s;
                GUI.Label(new Rect(x, y, w, 40f * s),
                    segundos > 0 ? (construir ? "Construção em" : "Desmonte em") : "Aguardando",
                    titulo);
                if (segundos > 0) {
                    GUI.Label(new Rect(x, y + 43f * s, w, 90f * s), segundos.ToString(), numero);
                    GUI.Label(new Rect(x, y + 141f * s, w, 30f * s),
                        "Afaste-se da área marcada", nota);
                } else {
                    GUI.Label(new Rect(x, y + 62f * s, w, 50f * s), "Saia da área marcada", nota);
                    // This rect is 330*s wide and shifted 15*s to the left, so the longer sentence
                    // fits.
                    GUI.Label(new Rect(x - 15f * s, y + 127f * s, 330f * s, 40f * s),
                        "A operação começa quando você sair", nota);
                }
            } finally { GUI.matrix = old; }
        }
    }
}
