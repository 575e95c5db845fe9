/*
 * Draws a modal materials window for a build. A background board is centred and scaled on screen;
 * inside it sit the required stations in a grid marked ready or absent, a scrollable six-column
 * grid of item cells coloured by whether held counts meet the requirement, a status line, and the
 * Construir and Fechar buttons. Desenhar is called once per OnGUI pass and returns 1 when
 * Construir is clicked, -2 for Fechar and 0 otherwise. Construir reacts only when the caller
 * passes pronto and GUI was enabled on entry. Preparar builds the styles, a white pixel and the
 * embedded background once for every call to share. The scroll offset is static, so it persists
 * across frames and across different builds.
 */
namespace Architect;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.IO;
using UnityEngine;

internal static class MateriaisObraUI
{

    /// <summary>
    /// fundo stays null when the embedded image is missing or fails to decode, and Desenhar then
    /// paints a flat brown rectangle instead.
    /// </summary>
    static Texture2D fundo, pixel;
    static Font fonte, numeros;
    static GUIStyle titulo, subtitulo, texto, numero, numeroFalta,
        cabecalho, botao, nota, neutro;
    /// <summary>
    /// Static, so it carries the scroll offset from one frame to the next for every build shown.
    /// </summary>
    static Vector2 scroll;
    static readonly Color Tinta = new Color(0.34f, 0.31f, 0.25f);
    static readonly Color Azul = new Color(0.24f, 0.34f, 0.37f);
    static readonly Color Verde = new Color(0.30f, 0.40f, 0.27f);
    static readonly Color Vermelho = new Color(0.58f, 0.28f, 0.17f);

    static Font Fonte(string nome)
    {
        foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
            if (f != null && f.name == nome) return f;
        return GUI.skin.font;
    }

    /// <summary>
    /// Clipping keeps text that is too large from spilling out of its cell.
    /// </summary>
    static GUIStyle Estilo(Font f, int size, TextAnchor align, Color c)
    {
        return new GUIStyle(GUI.skin.label) {
            font = f, fontStyle = FontStyle.Normal, fontSize = size,
            alignment = align, normal = { textColor = c }, richText = false,
            clipping = TextClipping.Clip
        };
    }

    static void Preparar()
    {
        // titulo is set before the image is read, so a missing or undecodable resource is not
        // retried on later calls.
        if (titulo != null) return;
        fonte = Fonte("Norsebold");
        numeros = Fonte("AveriaSerifLibre-Regular");
        titulo = Estilo(fonte, 34, TextAnchor.MiddleCenter, Tinta);
        subtitulo = Estilo(fonte, 25, TextAnchor.MiddleCenter, Azul);
        texto = Estilo(fonte, 23, TextAnchor.MiddleLeft, Tinta);
        numero = Estilo(numeros, 20, TextAnchor.MiddleRight, Tinta);
        numeroFalta = new GUIStyle(numero);
        cabecalho = Estilo(fonte, 21, TextAnchor.MiddleRight, Tinta);
        botao = Estilo(fonte, 27, TextAnchor.MiddleCenter, Azul);
        nota = Estilo(fonte, 22, TextAnchor.MiddleCenter, Tinta);
        // An empty style gives Botao an invisible hit area over the label it has already drawn.
        neutro = new GUIStyle();
        // A white pixel tinted through GUI.color lets Cor fill any rectangle with any colour.
        pixel = new Texture2D(1, 1);
        pixel.SetPixel(0, 0, Color.white);
        pixel.Apply();

        using (Stream s = typeof(MateriaisObraUI).Assembly
            .GetManifestResourceStream("Architect.UI.mesa-obra.png"))
        {
            if (s == null) return;
            // Reads in a loop because Stream.Read may return fewer bytes than requested. A zero
            // return ends the loop early and leaves the remaining bytes zeroed.
            var bytes = new byte[s.Length]; int offset = 0;
            while (offset < bytes.Length)
            {
                int read = s.Read(bytes, offset, bytes.Length - offset);
                if (read == 0) break;
                offset += read;
            }
            // LoadImage replaces the initial 2x2 size with the decoded image's dimensions; on
            // failure the texture is destroyed and the flat fallback is used.
            fundo = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(fundo, bytes))
            {
                UnityEngine.Object.Destroy(fundo); fundo = null;
            }
        }
    }

    /// <summary>
    /// Tints the shared pixel, stretches it over r, and restores the previous tint.
    /// </summary>
    static void Cor(Rect r, Color c)
    {
        var antes = GUI.color; GUI.color = c;
        GUI.DrawTexture(r, pixel); GUI.color = antes;
    }

    static void Linha(float x, float y, float w, float alpha)
    {
        Cor(new Rect(x, y, w, 1f), new Color(Tinta.r, Tinta.g, Tinta.b, alpha));
    }

    static void Icone(Rect r, Sprite s)
    {
        if (s == null || s.texture == null) return;
        var tr = s.textureRect;
        GUI.DrawTextureWithTexCoords(r, s.texture, new Rect(
            tr.x / s.texture.width, tr.y / s.texture.height,
            tr.width / s.texture.width, tr.height / s.texture.height));
    }

    // Controles imediatos, em que o hover pertence ao item pintado na passada.
    static bool Botao(Rect r, string label, bool principal)
    {
        // The hover test uses the mouse position in the current matrix space, and the shading only
        // appears while the GUI is enabled.
        if (r.Contains(Event.current.mousePosition) && GUI.enabled)
            Cor(r, new Color(0.25f, 0.25f, 0.18f, 0.06f));

        bool antes = GUI.enabled;
        var cor = GUI.color;
        // The label is drawn with GUI enabled so Unity's own disabled dimming does not apply.
        // Instead, a disabled button's label gets 48% of the current alpha.
        GUI.enabled = true;
        if (!antes) GUI.color = new Color(cor.r, cor.g, cor.b, cor.a * .48f);
        GUI.Label(r, label, botao);
        // The main button gets an underline 20 units in from each side, at half strength when
        // disabled.
        if (principal)
            Linha(r.x + 20f, r.yMax - 3f, r.width - 40f, antes ? .4f : .2f);
        GUI.color = cor;
        GUI.enabled = antes;

        // The invisible button is drawn last, after enabled is restored, so it takes the click and
        // returns false while the GUI is disabled.
        return GUI.Button(r, GUIContent.none, neutro);
    }

    static string N(int n)
    {
        // Formats with pt-BR thousands grouping, so 1500 becomes "1.500".
        return n.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));
    }

    // 1=construir · -2=fechar.
    internal static int Desenhar(string planta,
        List<KeyValuePair<string, int>> pedidos, Dictionary<string, int> tem,
        Dictionary<string, bool> estacoes, bool pronto,
        Func<string, Sprite> itemIcone, Func<string, Sprite> estacaoIcone,
        Func<string, string> nome, string bloqueio = null)
    {
        Preparar();
        bool antes = GUI.enabled;
        var matriz = GUI.matrix;
        // The matrix only scales up: screens taller than 800 grow proportionally, while shorter
        // ones stay at 1 and the board shrinks through jogoEscala instead.
        float proporcao = Mathf.Max(1f, Screen.height / 800f);
        GUI.matrix = Matrix4x4.Scale(new Vector3(proporcao, proporcao, 1f));
        // The finally block restores both the matrix and GUI.enabled, including on the early
        // returns from the buttons.
        try
        {
            float telaLargura = Screen.width / proporcao;
            float telaAltura = Screen.height / proporcao;
            const float desenhoLargura = 840f;
            const float desenhoAltura = 560f;
            const float conteudoLargura = 510f;
            // Width is the smallest of 840, screen width minus 32, and the 1.5-ratio width that
            // fits the height minus 32. On an 800x500 screen that is min(840, 768, 702) = 702,
            // giving height 468 and jogoEscala about 0.836.
            float jogoLargura = Mathf.Min(desenhoLargura, telaLargura - 32f,
                (telaAltura - 32f) * 1.5f);

            // Mantém a razão 840:560 do quadro.
            float jogoAltura = jogoLargura / 1.5f;
            // Every offset below is written in 840x560 board units and multiplied by jogoEscala.
            float jogoEscala = jogoLargura / desenhoLargura;
            Rect conteudo = new Rect(
                (telaLargura - jogoLargura) / 2f,
                (telaAltura - jogoAltura) / 2f,
                jogoLargura, jogoAltura);

            // ScaleToFit keeps the image's aspect ratio inside the board rect, with alpha
            // blending.
            if (fundo) GUI.DrawTexture(conteudo, fundo, ScaleMode.ScaleToFit, true);
            else Cor(conteudo, new Color(0.75f, 0.62f, 0.41f, 0.98f));

            // The content column is 510 board units wide and centred on the board.
            float conteudoEscala = conteudoLargura * jogoEscala;
            float conteudoX = conteudo.center.x - conteudoEscala / 2f;
            GUI.Label(new Rect(conteudoX,
                    conteudo.y + 75f * jogoEscala, conteudoEscala, 40f),
                "Materiais necessários", titulo);
            GUI.Label(new Rect(conteudoX,
                    conteudo.y + 116f * jogoEscala, conteudoEscala, 30f),
                "Bancadas necessárias", subtitulo);

            float estacaoY = conteudo.y + 155f * jogoEscala;
            // Stations use up to three columns, fewer when there are fewer stations. Max(1) keeps
            // the modulo and division valid when there are none.
            int estacoesPorLinha = Mathf.Max(1, Mathf.Min(3, estacoes.Count));
            int estacaoIndice = 0;
            var estiloEstacao = new GUIStyle(texto);
            estiloEstacao.wordWrap = false;
            estiloEstacao.padding = new RectOffset(0, 0, 0, 0);
            var estiloEstacaoEstado = new GUIStyle(estiloEstacao);
            estiloEstacaoEstado.fontSize = 14;
            foreach (var estacao in estacoes)
            {
                int coluna = estacaoIndice % estacoesPorLinha;
                int linha = estacaoIndice / estacoesPorLinha;
                float celulaLargura = conteudoEscala / estacoesPorLinha;
                Rect celulaEstacao = new Rect(
                    conteudoX + coluna * celulaLargura,
                    estacaoY + linha * 40 * jogoEscala,
                    celulaLargura - 8f * jogoEscala, 40f * jogoEscala);
                Icone(new Rect(celulaEstacao.x, celulaEstacao.y + 7f * jogoEscala,
                        20f * jogoEscala, 20f * jogoEscala),
                    estacaoIcone(estacao.Key));

                // Line breaks are flattened so the single-line shrink loop measures a single line.
                string nomeEstacao = nome(estacao.Key).Replace("\n", " ");
                float textoX = celulaEstacao.x + 26f * jogoEscala;
                float textoLargura = celulaEstacao.width - 27f * jogoEscala;

                // The style is reused for each station, so its size is reset to 18 before
                // shrinking toward 10.
                estiloEstacao.fontSize = 18;
                while (estiloEstacao.fontSize > 10 && estiloEstacao.CalcSize(
                        new GUIContent(nomeEstacao)).x > textoLargura)
                    estiloEstacao.fontSize -= 1;
                estiloEstacao.normal.textColor = Tinta;
                GUI.Label(new Rect(textoX, celulaEstacao.y,
                        textoLargura, 23f * jogoEscala),
                    nomeEstacao, estiloEstacao);

                estiloEstacaoEstado.normal.textColor =
                    estacao.Value ? Verde : Vermelho;
                GUI.Label(new Rect(textoX, celulaEstacao.y + 22f * jogoEscala,
                        textoLargura, 18f * jogoEscala),
                    estacao.Value ? "Pronta" : "Ausente",
                    estiloEstacaoEstado);
                estacaoIndice++;
            }

            float areaMaterialX = conteudoX;
            // Materials start below the station rows: the count divided by stations per row,
            // rounded up, gives the rows, with at least one even when there are no stations. Each
            // row is 40 units, plus a 10-unit gap. For example, 4 stations in 3 columns take 2
            // rows, so 90 units.
            float areaMaterialY = estacaoY
                + Mathf.Max(1, (estacaoIndice + estacoesPorLinha - 1)
                    / estacoesPorLinha) * 40 * jogoEscala + 10f * jogoEscala;
            float rodapeY = conteudo.y + 416f * jogoEscala;

            // Cells are 64 units wide. Columns step 82 units horizontally (cell plus gap), while
            // rows step 72 units vertically.
            int colunas = 6;
            float celula = 64f * jogoEscala;
            float separacao = 18f * jogoEscala;
            float passo = 72f * jogoEscala;
            // Rows are the item count divided by six, rounded up. Visible height is the whole
            // number of rows that fit above the footer's 38-unit message band, with at least one.
            int linhas = (pedidos.Count + colunas - 1) / colunas;
            float visivelAltura = Mathf.Max(1f, Mathf.Floor(
                (rodapeY - 38f * jogoEscala - areaMaterialY) / passo));
            Rect visivel = new Rect(areaMaterialX, areaMaterialY,
                conteudoLargura * jogoEscala,
                visivelAltura * passo);
            // The content width leaves 18 units for the vertical scrollbar, which appears once the
            // rows exceed the visible ones.
            Rect total = new Rect(0f, 0f,
                conteudoLargura * jogoEscala - 18f, linhas * passo);
            scroll = GUI.BeginScrollView(visivel, scroll, total);

            bool algoFalta = false;
            string maisNaCelula = null;
            var quantidade = new GUIStyle(numero);
            quantidade.alignment = TextAnchor.MiddleCenter;
            quantidade.fontSize = 16;
            quantidade.wordWrap = false;
            quantidade.normal.textColor = new Color(0.96f, 0.93f, 0.83f);
            var estiloBancada = new GUIStyle(nota);
            estiloBancada.fontSize = 20;
            // Cell positions are relative to the scroll view's content origin, not the screen.
            for (int i = 0; i < pedidos.Count; i++)
            {
                var item = pedidos[i];
                // A missing key reads as zero and negative values clamp to zero, so a zero
                // requirement is always met.
                tem.TryGetValue(item.Key, out int qtd);
                qtd = Mathf.Max(0, qtd);
                int precisa = Mathf.Max(0, item.Value);
                bool ok = qtd >= precisa;
                if (!ok) algoFalta = true;

                Rect celulaItem = new Rect(
                    (i % colunas) * (celula + separacao),
                    (i / colunas) * passo, celula, celula);
                Cor(celulaItem, ok ? new Color(.20f, .40f, .17f, .95f)
                    : new Color(.16f, .12f, .08f, .94f));

                Icone(new Rect(celulaItem.x + 10f * jogoEscala,
                        celulaItem.y + 3f * jogoEscala,
                        celula - 20f * jogoEscala,
                        celula - 24f * jogoEscala),
                    itemIcone(item.Key));
                string contagem = qtd + "/" + precisa;
                quantidade.fontSize = 16;
                float contagemX = quantidade.CalcSize(
                    new GUIContent(contagem)).x;
                // The count's font shrinks in proportion to fit the cell width minus 4 units,
                // floored and clamped to 9..16. For example, text 80 wide at size 16 in a 64-unit
                // cell gives 16 × 60 / 80 = 12.
                quantidade.fontSize = Mathf.Clamp(Mathf.FloorToInt(16f *
                    Mathf.Min(1f, (celula - 4f * jogoEscala) /
                        Mathf.Max(1f, contagemX))), 9, 16);
                GUI.Label(new Rect(celulaItem.x,
                        celulaItem.yMax - 24f * jogoEscala,
                        celula, 24f * jogoEscala),
                    contagem, quantidade);

                // Inside the scroll view the mouse position is in content coordinates, so it
                // matches the cell rects. The name of the last hovered item replaces the status
                // text.
                if (celulaItem.Contains(Event.current.mousePosition))
                {
                    maisNaCelula = nome(item.Key);
                    Cor(new Rect(celulaItem.x, celulaItem.y,
                        celula, 2f * jogoEscala),
                        new Color(.90f, .75f, .43f));
                }
            }
            GUI.EndScrollView();

            var estado = new GUIStyle(nota);
            estado.fontSize = 18;
            estado.wordWrap = false;
            string mensagem;
            // Status priority: hovered item name, then missing materials, then ready, then the
            // caller's note or a reminder about the stations.
            if (maisNaCelula != null)
                mensagem = maisNaCelula;
            else if (algoFalta)
                mensagem = "Ainda faltam materiais";
            else if (pronto)
                mensagem = "Pronto para construir";
            else
                mensagem = bloqueio ?? "Confira as bancadas necessárias";
            // Shrinks the status text one point at a time, down to 10, until it fits the content
            // width.
            while (estado.fontSize > 10 &&
                estado.CalcSize(new GUIContent(mensagem)).x >
                    conteudoLargura * jogoEscala)
                estado.fontSize -= 1;
            GUI.Label(new Rect(conteudoX,
                    rodapeY - 29f * jogoEscala,
                    conteudoLargura * jogoEscala, 26f * jogoEscala),
                mensagem, estado);

            // When Construir is disabled, Botao dims its label and returns false.
            GUI.enabled = antes && pronto;

            if (Botao(new Rect(conteudoX + 35f * jogoEscala,
                    rodapeY, 205f * jogoEscala, 38f * jogoEscala),
                "Construir", true))
                return 1;

            // Enabled is restored before Fechar so that button works whenever the GUI was enabled
            // on entry.
            GUI.enabled = antes;

            if (Botao(new Rect(conteudoX + 275f * jogoEscala,
                    rodapeY, 200f * jogoEscala, 38f * jogoEscala),
                "Fechar", false))
                return -2;

            return 0;

        }
        finally { GUI.matrix = matriz; GUI.enabled = antes; }
    }
}
