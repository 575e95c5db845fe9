/*
 * Draws a bottom-centred progress panel with Unity's immediate-mode GUI: a table background, a
 * title, a whole-number percentage, a bar and a "placed / total pieces" counter. Desenhar must run
 * inside a GUI pass, because it builds its styles from GUI.skin on first use and replaces
 * GUI.matrix. It scales everything by screen height and lays out in units of a 540-wide reference
 * panel. The GUI matrix is restored afterwards.
 */
using UnityEngine;
using System.Linq;
using System.Globalization;
using UnityEngine.UI;
using HarmonyLib;

namespace Architect {
  internal static class ProgressoObraUI {
    static GUIStyle titulo, contador, porcentagem;
    static Texture2D pixel;

    /// <summary>
    /// Searches every loaded Font asset for an exact name match and falls back to the skin font.
    /// This runs only while the styles are being built.
    /// </summary>
    static Font Fonte(string n) { foreach (var f in Resources.FindObjectsOfTypeAll<Font>()) if (f != null && f.name == n) return f; return GUI.skin.font; }
    static GUIStyle E(string fonte, int size, Color c) => new GUIStyle(GUI.skin.label) {
      font = Fonte(fonte), fontSize = size, alignment = TextAnchor.MiddleCenter,
      normal = { textColor = c }, richText = false
    };

    static void Cor(Rect r, Color c) {
      Color a = GUI.color; GUI.color = c; GUI.DrawTexture(r, pixel); GUI.color = a;
    }

    internal static void Desenhar(int colocadas, int total, string acao = "Construindo") {
      // The null check looks only at titulo, so all three styles and the 1x1 white texture are
      // built together once and then reused. Cor tints that texture to fill rectangles.
      if (titulo == null) {
        titulo = E("Norsebold", 20, new Color(0.34f, 0.31f, 0.25f));
        contador = E("AveriaSerifLibre-Regular", 12, new Color(0.24f, 0.34f, 0.37f));
        porcentagem = E("AveriaSerifLibre-Regular", 16, new Color(0.24f, 0.34f, 0.37f));
        pixel = new Texture2D(1, 1);
        pixel.SetPixel(0, 0, Color.white); pixel.Apply();
      }
      // A negative total becomes 0 and colocadas is held to [0, total], so a zero total shows 0%
      // and an empty bar instead of dividing by zero.
      total = Mathf.Max(0, total); colocadas = Mathf.Clamp(colocadas, 0, total);
      float pct = total > 0 ? (float)colocadas / total : 0f;
      Matrix4x4 antes = GUI.matrix;
      // Scaling never shrinks below 1. At 1920x1080, escala is 1.35, so the logical canvas is
      // about 1422x800.
      float escala = Mathf.Max(1f, Screen.height / 800f);
      GUI.matrix = Matrix4x4.Scale(new Vector3(escala, escala, 1f));
      try {
        float w = Screen.width / escala, h = Screen.height / escala;
        // Panel width is at most 320 and also fits both margins. The height is width/1.5. With the
        // 1422x800 canvas, tam is 320 and k is about 0.593.
        float tam = Mathf.Min(320f, w - 32f, (h - 32f) * 1.5f);
        float k = tam / 540f;
        Rect mesa = new Rect((w - tam) / 2f, h - tam / 1.5f - 12f, tam, tam / 1.5f);
        MesaArquiteturaUI.DesenharMesa(mesa);
        float x = mesa.center.x - 147f * k, y = mesa.y + 78f * k, wm = 294f * k;
        GUI.Label(new Rect(x, y, wm, 42f * k), Text.T(acao), titulo);
        // Flooring means 39 of 40 pieces shows 97%, and 100% appears only when the work is
        // complete.
        GUI.Label(new Rect(x, y + 51f * k, wm, 42f * k), Mathf.FloorToInt(pct * 100f) + "%", porcentagem);
        Rect barra = new Rect(x, y + 111f * k, wm, 19f * k);
        Cor(barra, new Color(0.30f, 0.24f, 0.16f, .80f));
        // The inner track and the fill are inset 2 units on each side. The fill width is the inset
        // width times pct.
        Cor(new Rect(barra.x + 2, barra.y + 2, barra.width - 4, barra.height - 4), new Color(0.55f, 0.45f, 0.29f, .50f));
        if (pct > 0) Cor(new Rect(barra.x + 2, barra.y + 2, (barra.width - 4) * pct, barra.height - 4), new Color(0.34f, 0.44f, 0.25f));
        GUI.Label(new Rect(x - 12f * k, y + 147f * k, wm + 24f * k, 35f * k), Text.T(colocadas.ToString("N0", Text.Numbers) + " / " + total.ToString("N0", Text.Numbers) + " pieces"), contador);
      } finally { GUI.matrix = antes; }
    }
  }
}
