/*
 * Draws the IMGUI panel that confirms a dismantle on a MesaArquiteturaUI table. It shows the piece
 * count, the area radius, a scrollable text of what will be recovered, a warning, and two buttons.
 * The result is 1 to confirm, -1 to go back, 0 while open. Styles and the divider texture are
 * built lazily. The layout is a 780-unit design, and the scroll position is kept in a static field
 * across GUI passes.
 */
using System;
using UnityEngine;

namespace Architect
{
    internal static class ConfirmarDesmonteUI
    {
        static GUIStyle titulo, corpo, numero, legenda, acao, alerta, vazio;
        static Texture2D pixel;
        /// <summary>
        /// Nothing here resets this value, so the scroll position carries over from one GUI pass to
        /// the next.
        /// </summary>
        static Vector2 scroll;

        static Font Fonte(string n)
        {
            foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != null && f.name == n) return f;
            return GUI.skin.font;
        }

        static GUIStyle Estilo(string fonte, int size, Color c) =>
            new GUIStyle(GUI.skin.label) {
                font = Fonte(fonte), fontSize = size,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = c }, richText = false };

        static void Preparar()
        {
            if (titulo != null) return;
            var ink = new Color(0.34f, 0.31f, 0.25f);
            var accent = new Color(0.24f, 0.34f, 0.37f);
            titulo  = Estilo("Norsebold", 34, ink);
            corpo   = Estilo("AveriaSerifLibre-Regular", 17, ink);
            numero  = Estilo("AveriaSerifLibre-Regular", 29, accent);
            legenda = Estilo("AveriaSerifLibre-Regular", 14, ink);
            acao    = Estilo("Norsebold", 26, accent);
            alerta  = Estilo("AveriaSerifLibre-Regular", 15, new Color(.53f, .24f, .14f));
            alerta.wordWrap = true;
            vazio = new GUIStyle();
            pixel = new Texture2D(1, 1);
            pixel.SetPixel(0, 0, new Color(ink.r, ink.g, ink.b, .35f));
            pixel.Apply();
        }

        static void Linha(float x, float y, float w) =>
            GUI.DrawTexture(new Rect(x, y, w, 1f), pixel);

        static bool Botao(Rect r, string t)
        {
            GUI.Label(r, t, acao);
            // A linha indica o hover sem mudar a fonte do botão.
            if (r.Contains(Event.current.mousePosition)) {
                Linha(r.x + 15, r.yMax - 3, r.width - 30);
            }
            return GUI.Button(r, GUIContent.none, vazio);
        }

        /// <summary>Retorno: 1 confirma; -1 volta; 0 continua aberto.</summary>
        internal static int Desenhar(int pecas, float raio,
            string recuperado, string destino, string aviso)
        {
            Preparar();
            var old = GUI.matrix;
            // A floor of 0.72 means small screens get a larger virtual space. At 1080 high, gui =
            // max(0.72, 0.771) = 0.771; at 720 it stays at 0.72.
            float gui = Mathf.Max(.72f, Screen.height / 1400f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(gui, gui, 1f));
            try {
                float w0 = Screen.width / gui, h0 = Screen.height / gui;
                // At 1920x1080 the virtual space is about 2489x1400, so f = min(780, 2457, 2052) =
                // 780 and scale = 1.
                float f = Mathf.Min(780f, w0 - 32f, (h0 - 32f) * 1.5f);
                float scale = f / 780f;
                var mesa = new Rect((w0 - f) / 2f, (h0 - f / 1.5f) / 2f, f, f / 1.5f);
                MesaArquiteturaUI.DesenharMesa(mesa);
                float x = mesa.center.x - 215f * scale, y = mesa.y + 95f * scale;
                float w = 430f * scale;
                GUI.Label(new Rect(x, y, w, 43f * scale), "Confirmar desmonte", titulo);
                GUI.Label(new Rect(x, y + 55f * scale, w / 2f, 34f * scale), pecas.ToString(), numero);
                // The radius is shown with one decimal, for example 12.5 m.
                GUI.Label(new Rect(x + w / 2f, y + 55f * scale, w / 2f, 34f * scale), $"{raio:0.0} m", numero);
                GUI.Label(new Rect(x, y + 88f * scale, w / 2f, 24f * scale), "peças selecionadas", legenda);
                GUI.Label(new Rect(x + w / 2f, y + 88f * scale, w / 2f, 24f * scale), "raio da área", legenda);
                Linha(x, y + 122f * scale, w);
                GUI.Label(new Rect(x, y + 135f * scale, w, 27f * scale), "Você vai receber", corpo);
                // Wrapping lets CalcHeight measure the recovered text at the scroll content width.
                // The 20 units less leave room for the vertical scrollbar.
                var recuperadoStyle = new GUIStyle(corpo) { wordWrap = true };
                // The content is at least 52*scale tall. The view is 55*scale tall, so scrolling
                // is only needed when the wrapped text is taller than that.
                float altura = Mathf.Max(52f * scale,
                    recuperadoStyle.CalcHeight(new GUIContent(recuperado), w - 20f));
                var leitura = new Rect(x, y + 167f * scale, w, 55f * scale);
                scroll = GUI.BeginScrollView(leitura, scroll,
                    new Rect(0, 0, w - 20f, altura));
                // Coordinates here are local to the scroll view, so the label starts at (0,0).
                GUI.Label(new Rect(0, 0, w - 20f, altura), recuperado, recuperadoStyle);
                GUI.EndScrollView();
                Linha(x, y + 230f * scale, w);
                // The warning is shown in a reddish wrapping style and may take two lines in its
                // 38-unit box.
                GUI.Label(new Rect(x, y + 273f * scale, w, 38f * scale), aviso, alerta);
                if (Botao(new Rect(x, y + 327f * scale, w * .47f, 38f * scale), "Desmontar")) return 1;
                if (Botao(new Rect(x + w * .53f, y + 327f * scale, w * .47f, 38f * scale), "Voltar")) return -1;
                return 0;
            } finally { GUI.matrix = old; }
        }
    }
}
