/*
 * Draws the copy panel with IMGUI: an aiming view showing the piece count, the radius and key
 * hints, and a naming view with a text field and two buttons. Styles and a tinting pixel are built
 * once, on the first draw. Everything is laid out in a space scaled by screen height, and the
 * previous matrix is always restored.
 */
using UnityEngine;

namespace Architect
{
    internal static class CopiarConstrucaoUI
    {
        /// <summary>
        /// Built on the first draw, not at type load, because they copy GUI.skin.label.
        /// </summary>
        private static GUIStyle titulo, texto, entrada, acao, erroStyle, hud, hudSombra, vazio;
        private static readonly Color Tinta = new Color(0.34f, 0.31f, 0.25f);
        private static readonly Color Azul = new Color(0.24f, 0.34f, 0.37f);
        private static Texture2D pixel;
        /// <summary>
        /// Searches every loaded font by name on each call and falls back to the skin font.
        /// </summary>
        private static Font Fonte(string n)
        {
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != null && f.name == n) return f;
            return GUI.skin.font;
        }
        private static GUIStyle Estilo(int size, Color c)
        {
            return new GUIStyle(GUI.skin.label)
            {
                font = Fonte("Norsebold"), fontSize = size,
                alignment = TextAnchor.MiddleCenter, normal = { textColor = c }, richText = false
            };
        }
        private static void Preparar()
        {
            // A non-null titulo means everything is already built.
            if (titulo != null) return;
            titulo = Estilo(34, Tinta);
            texto = Estilo(23, Tinta);
            acao = Estilo(26, Azul);
            erroStyle = Estilo(19, new Color(0.56f, 0.22f, 0.12f));
            entrada = Estilo(27, Azul);
            entrada.font = Fonte("AveriaSerifLibre-Regular");
            entrada.wordWrap = false;
            entrada.padding = new RectOffset(8, 8, 3, 3);
            entrada.normal.background = null;
            entrada.focused.background = null;
            hud = Estilo(23, new Color(1f, 0.87f, 0.61f));
            hudSombra = new GUIStyle(hud);
            hudSombra.normal.textColor = new Color(0f, 0f, 0f, 0.95f);
            vazio = new GUIStyle();
            // A 1×1 white texture, tinted through GUI.color by Linha.
            pixel = new Texture2D(1, 1);
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply();
        }
        private static void Linha(Rect r)
        {
            // GUI.color is restored so later drawing is not tinted.
            Color cor = GUI.color;
            GUI.color = new Color(Tinta.r, Tinta.g, Tinta.b, 0.45f);
            GUI.DrawTexture(r, pixel);
            GUI.color = cor;
        }
        /// <summary>
        /// The label draws the text and an invisible button with an empty style catches the click.
        /// On hover, an underline is drawn inset 16 px on each side.
        /// </summary>
        private static bool Botao(Rect r, string t)
        {
            GUI.Label(r, t, acao);
            if (r.Contains(Event.current.mousePosition)) Linha(new Rect(r.x + 16f, r.yMax - 3f, r.width - 32f, 1f));
            return GUI.Button(r, GUIContent.none, vazio);
        }
        // 1 = salvar, -1 = cancelar
        internal static int Desenhar(bool nomeando, int pecas, float raio, ref string nome, string erro, string cancelar)
        {
            Preparar();
            Matrix4x4 antes = GUI.matrix;
            // 800 px of height is one unit: at 1600 the scale is 2, and below 800 it stays 1, so
            // the panel never shrinks.
            float escala = Mathf.Max(1f, Screen.height / 800f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(escala, escala, 1f));
            // finally restores the matrix even on the early returns.
            try
            {
                float largura = Screen.width / escala, altura = Screen.height / escala;
                if (!nomeando)
                {
                    // The panel is at most 700 wide and fits the screen with a 3:2 aspect. At
                    // 1920×1080 the scale is 1.35, giving 1422×800 and a 700×466.7 panel.
                    float tamanho = Mathf.Min(700f, largura - 32f, (altura - 32f) * 1.5f);
                    float largura2 = tamanho / 1.5f;
                    Rect pergaminho = new Rect((largura - tamanho) / 2f, (altura - largura2) / 2f, tamanho, largura2);
                    MesaArquiteturaUI.DesenharMesa(pergaminho);
                    // medida scales offsets designed for a 700-wide panel.
                    float medida = tamanho / 700f;
                    float cx = pergaminho.center.x, topo = pergaminho.y + 82f * medida;
                    float largura3 = 370f * medida;
                    // Per-frame copies, so changing them does not alter the shared styles.
                    GUIStyle textoMedida = new GUIStyle(texto);
                    textoMedida.font = Fonte("AveriaSerifLibre-Regular");
                    textoMedida.fontSize = 18;
                    textoMedida.normal.textColor = Tinta;
                    GUIStyle numero = new GUIStyle(textoMedida);
                    numero.fontSize = 29;
                    numero.normal.textColor = Azul;
                    GUIStyle nomeMedida = new GUIStyle(textoMedida);
                    nomeMedida.fontSize = 16;
                    GUIStyle tecla = new GUIStyle(textoMedida);
                    tecla.fontSize = 12;
                    tecla.normal.textColor = Azul;
                    GUI.Label(new Rect(cx - largura3 / 2f, topo, largura3, 42f * medida), "Copiar construção", titulo);
                    GUI.Label(new Rect(cx - largura3 / 2f, topo + 58f * medida, largura3 / 2f, 36f * medida), pecas.ToString(), numero);
                    GUI.Label(new Rect(cx, topo + 58f * medida, largura3 / 2f, 36f * medida), raio.ToString("0.0") + " m", numero);
                    GUI.Label(new Rect(cx - largura3 / 2f, topo + 94f * medida, largura3 / 2f, 24f * medida), "peças selecionadas", nomeMedida);
                    GUI.Label(new Rect(cx, topo + 94f * medida, largura3 / 2f, 24f * medida), "raio da seleção", nomeMedida);
                    Linha(new Rect(cx - largura3 / 2f, topo + 132f * medida, largura3, 1f));
                    // Changed after the labels above it; only the labels below use size 13.
                    textoMedida.fontSize = 13;
                    textoMedida.alignment = TextAnchor.MiddleCenter;
                    tecla.alignment = TextAnchor.MiddleCenter;
                    Linha(new Rect(cx, topo + 151f * medida, 1f, 66f * medida));
                    GUI.Label(new Rect(cx - largura3 / 2f, topo + 149f * medida, largura3 / 2f, 23f * medida), "Roda", tecla);
                    GUI.Label(new Rect(cx - largura3 / 2f, topo + 177f * medida, largura3 / 2f, 30f * medida), "Ajustar o raio", textoMedida);
                    GUI.Label(new Rect(cx, topo + 149f * medida, largura3 / 2f, 23f * medida), "Clique", tecla);
                    GUI.Label(new Rect(cx, topo + 177f * medida, largura3 / 2f, 30f * medida), "Conferir seleção", textoMedida);
                    Linha(new Rect(cx - largura3 / 2f, topo + 224f * medida, largura3, 1f));
                    nomeMedida.fontSize = 12;
                    nomeMedida.normal.textColor = new Color(Tinta.r, Tinta.g, Tinta.b, 0.8f);
                    GUI.Label(new Rect(cx - largura3 / 2f, topo + 242f * medida, largura3, 28f * medida), cancelar + "  |  Cancelar", nomeMedida);
                    // The aiming view has no buttons, so it always reports 0.
                    return 0;
                }
                float larguraGuia = Mathf.Min(700f, largura - 32f, (altura - 32f) * 1.5f);
                Rect tabua = new Rect((largura - larguraGuia) / 2f, (altura - larguraGuia / 1.5f) / 2f, larguraGuia, larguraGuia / 1.5f);
                MesaArquiteturaUI.DesenharMesa(tabua);
                // The naming layout uses fixed offsets from the panel centre, not medida.
                float ancoraNome = larguraGuia * 0.55f, cnome = tabua.center.x, ynome = tabua.center.y - 40f;
                GUI.Label(new Rect(cnome - ancoraNome / 2f, ynome - 104f, ancoraNome, 44f), "Guardar construção", titulo);
                GUI.Label(new Rect(cnome - ancoraNome / 2f, ynome - 57f, ancoraNome, 32f), pecas + " peças selecionadas", texto);
                GUI.Label(new Rect(cnome - ancoraNome / 2f, ynome - 15f, ancoraNome, 30f), "Nome da construção", texto);
                // The ref string is updated in place, with at most 90 characters.
                nome = GUI.TextField(new Rect(cnome - ancoraNome / 2f, ynome + 18f, ancoraNome, 40f), nome, 90, entrada);
                Linha(new Rect(cnome - ancoraNome / 2f, ynome + 58f, ancoraNome, 1f));
                if (!string.IsNullOrEmpty(erro))
                    GUI.Label(new Rect(cnome - ancoraNome / 2f, ynome + 63f, ancoraNome, 48f), erro, erroStyle);
                // Salvar is checked first, so at most one result is returned per frame.
                if (Botao(new Rect(cnome - ancoraNome / 2f, ynome + 118f, ancoraNome * 0.46f, 38f), "Salvar")) return 1;
                if (Botao(new Rect(cnome + ancoraNome * 0.04f, ynome + 118f, ancoraNome * 0.46f, 38f), "Voltar")) return -1;
                return 0;
            }
            finally { GUI.matrix = antes; }
        }
    }
}
