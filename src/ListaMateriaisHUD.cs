/*
 * Draws a compact list along the right edge of the screen showing what a named build still lacks.
 * Item shortfalls come first, with icons and counts, then missing stations; when nothing is
 * missing it shows a completion line and an optional note. Desenhar computes each shortfall from
 * the requested and held counts and lays the rows out in a space scaled against a 1080-unit screen
 * height. It restores the caller's GUI matrix afterwards. Styles are built lazily by Preparar on
 * the first draw and shared by every later call; they copy GUI.skin, which Unity provides inside
 * OnGUI.
 */
namespace Architect;

using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;
using GUIStyle = UnityEngine.GUIStyle;
using GUI = UnityEngine.GUI;
using Color = UnityEngine.Color;

internal static class ListaMateriaisHUD
{
    /// <summary>
    /// Shared styles stay null until Preparar runs, and titulo doubles as the flag that preparation
    /// is done.
    /// </summary>
    static GUIStyle titulo, texto, numero, nota;
    static Texture2D sombra;

    /// <summary>
    /// Scans every loaded Font for an exact name match and falls back to the current skin's font.
    /// The scan runs once per style, so only during the first preparation.
    /// </summary>
    static Font Fonte()
    {
        foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
            if (f != null && f.name == "AveriaSerifLibre-Regular") return f;
        return GUI.skin.font;
    }

    /// <summary>
    /// Copies the skin's label style so its other settings carry over. Rich text is off so names
    /// are drawn literally, and padding is removed so measured widths match the rectangles they are
    /// placed in.
    /// </summary>
    static GUIStyle Estilo(int size, Color cor, TextAnchor align)
    {
        return new GUIStyle(GUI.skin.label) {
            font = Fonte(), fontSize = size, fontStyle = FontStyle.Normal,
            alignment = align, normal = { textColor = cor }, richText = false,
            padding = new RectOffset()
        };
    }

    // Texto com contorno escuro para ler sobre qualquer cenário.
    static void Rotulo(Rect r, string t, GUIStyle s)
    {
        // Saves the tint so the outline can inherit its alpha and the caller's colour is back in
        // place for the final pass.
        var antes = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.96f * antes.a);
        // Eight passes offset by 1.25 units in every direction but the centre form the outline;
        // the label itself is drawn last, on top.
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
                if (dx != 0 || dy != 0)
                    GUI.Label(new Rect(r.x + dx * 1.25f, r.y + dy * 1.25f,
                        r.width, r.height), t, s);
        GUI.color = antes;
        GUI.Label(r, t, s);
    }

    /// <summary>
    /// Converts the sprite's pixel rect on its atlas into normalized UVs. For example, a 32x32
    /// sprite at (64,0) on a 256x256 atlas gives (0.25, 0, 0.125, 0.125). A null sprite or texture
    /// draws nothing.
    /// </summary>
    static void Icone(Rect r, Sprite s)
    {
        if (s == null || s.texture == null) return;
        var tr = s.textureRect;
        GUI.DrawTextureWithTexCoords(r, s.texture, new Rect(
            tr.x / s.texture.width, tr.y / s.texture.height,
            tr.width / s.texture.width, tr.height / s.texture.height));
    }

    internal static void Desenhar(string planta,
        List<KeyValuePair<string, int>> pedidos, Dictionary<string, int> tem,
        Dictionary<string, bool> estacoes,
        Func<string, Sprite> itemIcone, Func<string, Sprite> estacaoIcone,
        Func<string, string> nome, string bloqueio)
    {
        Preparar();

        var matrizAnterior = GUI.matrix;
        // Scale follows screen height over 1080 but never drops below 0.65. A 720-pixel screen
        // uses 0.667, while a 600-pixel screen stays at 0.65.
        float escala = Mathf.Max(0.65f, Screen.height / 1080f);
        GUI.matrix = Matrix4x4.Scale(new Vector3(escala, escala, 1f));
        // The finally block puts the caller's matrix back even if a name or icon callback throws.
        try
        {
            // Dividing by the scale gives the screen size in scaled units, so every position below
            // is in that space.
            float telaLargura = Screen.width / escala;
            float telaAltura = Screen.height / escala;
            float y = telaAltura * 0.30f;
            const float largura = 292f;
            float x = telaLargura - largura - 12f;

            var pedidosAinda = new List<KeyValuePair<string, int>>();
            foreach (var p in pedidos)
            {
                // TryGetValue leaves zero for an item not held, so the whole request counts as
                // missing; a surplus clamps to zero and the item is left out.
                tem.TryGetValue(p.Key, out int disponiveis);
                int falta = Math.Max(0, p.Value - disponiveis);
                if (falta > 0) pedidosAinda.Add(
                    new KeyValuePair<string, int>(p.Key, falta));
            }

            var estacoesFalta = new List<string>();
            foreach (var e in estacoes)
                if (!e.Value) estacoesFalta.Add(e.Key);

            // Row height divides the space below the start, minus 112 units, among all rows and is
            // clamped to 18..27. Mathf.Max avoids dividing by zero when nothing is missing. For
            // example, height 756 with y 226.8 and 4 rows gives about 104, clamped to 27.
            int linhas = pedidosAinda.Count + estacoesFalta.Count;
            float linha = Mathf.Clamp(
                (telaAltura - y - 112f) / Mathf.Max(1, linhas), 18f, 27f);

            // Copies the shared style so the alignment change does not leak into later calls.
            var estiloTitulo = new GUIStyle(titulo);
            estiloTitulo.alignment = TextAnchor.MiddleRight;
            Rotulo(new Rect(x, y, largura, 28f), "Obra: " + planta, estiloTitulo);
            y += 34f;

            if (linhas == 0)
            {
                var completo = new GUIStyle(texto);
                completo.alignment = TextAnchor.MiddleRight;
                Rotulo(new Rect(x, y, largura, 25f),
                    "Materiais completos", completo);
            }

            foreach (var kv in pedidosAinda)
            {
                string nomeItem = nome(kv.Key);
                // The pt-BR culture groups thousands with a dot, so 1500 becomes "× 1.500".
                string quantidade = "× " + kv.Value.ToString("N0",
                    CultureInfo.GetCultureInfo("pt-BR"));
                var estiloTamanho = new GUIStyle(texto);
                // The name's font shrinks one point at a time, down to 11, until it fits beside
                // the count, the 32-unit icon slot and a 10-unit gap. A name still too wide is
                // capped to maxNome.
                float larguraQtd = numero.CalcSize(new GUIContent(quantidade)).x;
                float maxNome = largura - 32f - larguraQtd - 10f;
                while (estiloTamanho.fontSize > 11 &&
                    estiloTamanho.CalcSize(
                        new GUIContent(nomeItem)).x > maxNome)
                    estiloTamanho.fontSize -= 1;
                float largNome = Mathf.Min(maxNome,
                    estiloTamanho.CalcSize(new GUIContent(nomeItem)).x);
                // Rows build leftwards from a 12-unit right margin: the count flush right, an
                // 8-unit gap, the name, then the 24-unit icon placed 32 units left of the name.
                float direita = telaLargura - 12f;
                float qtdX = direita - larguraQtd;
                float nomeX = qtdX - 8f - largNome;

                Icone(new Rect(nomeX - 32f, y, 24f, 24f),
                    itemIcone(kv.Key));
                // The extra 2 to 3 units of width keep the outline's offset passes from clipping
                // the last glyph.
                Rotulo(new Rect(nomeX, y, largNome + 2f, linha),
                    nomeItem, estiloTamanho);
                Rotulo(new Rect(qtdX, y, larguraQtd + 3f, linha),
                    quantidade, numero);
                y += linha;
            }

            foreach (string estacao in estacoesFalta)
            {
                string nomeEstacao = nome(estacao);
                // Station names keep the base font size and are only capped to the column width
                // minus the icon slot.
                float largEstacao = Mathf.Min(largura - 32f,
                    texto.CalcSize(new GUIContent(nomeEstacao)).x);
                float nomeX = telaLargura - 12f - largEstacao;
                Icone(new Rect(nomeX - 32f, y, 24f, 24f),
                    estacaoIcone(estacao));
                Rotulo(new Rect(nomeX, y, largEstacao + 2f, linha),
                    nomeEstacao, texto);
                y += linha;
            }

            // The note is drawn only when both lists are empty, in a word-wrapped style.
            if (!string.IsNullOrEmpty(bloqueio) &&
                pedidosAinda.Count == 0 && estacoesFalta.Count == 0)
            {
                var estiloNota = new GUIStyle(nota);
                estiloNota.alignment = TextAnchor.UpperRight;
                Rotulo(new Rect(x, y + 8f, largura, 48f), bloqueio, estiloNota);
            }
        }
        finally { GUI.matrix = matrizAnterior; }
    }

    private static void Preparar()
    {
        // Later calls return here at once because titulo stays non-null.
        if (titulo != null) return;
        titulo = Estilo(18, new Color(1f, 0.91f, 0.66f), TextAnchor.MiddleLeft);
        texto = Estilo(16, new Color(1f, 0.99f, 0.95f),
            TextAnchor.MiddleLeft);
        numero = Estilo(16, new Color(1f, 0.98f, 0.89f),
            TextAnchor.MiddleLeft);
        nota = Estilo(14, new Color(1f, 0.94f, 0.77f),
            TextAnchor.UpperLeft);
        nota.wordWrap = true;
        // Builds a 64x1 gradient whose alpha rises smoothly from 0 to 0.38 over the first 18
        // pixels and holds there.
        sombra = new Texture2D(64, 1, TextureFormat.RGBA32, false);
        for (int px = 0; px < 64; px++)
            sombra.SetPixel(px, 0, new Color(0.04f, 0.035f, 0.025f,
                0.38f * Mathf.SmoothStep(0f, 1f, px / 18f)));
        sombra.Apply();
    }
}
