/*
 * Turns a clone of the game's logout dialog into a blueprint picker with a title, a drop-down
 * button with an arrow, five row buttons over a scrolling window of the names, and Visualizar and
 * Cancelar buttons. Desenhar is polled repeatedly by the caller. Button listeners only store a
 * code in resultado, which the next poll returns before closing the window. Preparar builds the
 * widgets once, and Atualizar lays them out from Expandida, Indice and inicio.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Architect;

internal static class SelecaoConstrucoesUI
{
    internal static bool Expandida;
    internal static int Indice;
    static readonly List<Button> linhas = new List<Button>();
    static Image seta;
    static GameObject janela;
    static RectTransform painel;
    static TMP_Text titulo;
    static Button escolher, sim, nao;
    static List<string> nomes = new List<string>();
    /// <summary>
    /// Index of the name in the first row, kept within 0..Count-5.
    /// </summary>
    static int inicio;
    /// <summary>
    /// -1 means no choice yet, -2 means cancel, and any other value is the chosen index.
    /// </summary>
    static int resultado = -1;
    /// <summary>
    /// Frame whose Escape and wheel input has already been handled.
    /// </summary>
    static int quadro = -1;
    static UnityEngine.Events.UnityAction dq, dr, ds;

    internal static void Reiniciar()
    {
        Fechar();
        Expandida = false;
        Indice = inicio = 0;
        resultado = -1;
    }

    internal static string FonteUsada() => titulo != null && titulo.font != null ? titulo.font.name : "Valheim";

    internal static void Fechar()
    {
        if (janela != null) janela.SetActive(false);
        Expandida = false;
        resultado = -1;
    }

    static void Pos(RectTransform r, float x, float y, float w, float h)
    {
        r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f, .5f);
        r.anchoredPosition = new Vector2(x, y);
        r.sizeDelta = new Vector2(w, h);
    }

    static TMP_Text Label(Button b) => b.GetComponentInChildren<TMP_Text>(true);

    /// <summary>
    /// Sizes text automatically between 14 and 22 points; rich text is off so any tags in a name
    /// show literally.
    /// </summary>
    static void Texto(TMP_Text t, string s)
    {
        t.text = s;
        t.enableAutoSizing = true;
        t.fontSizeMin = 14f;
        t.fontSizeMax = 22f;
        t.richText = false;
    }

    static void Preparar()
    {
        if (janela != null) return;
        // Reads the logout dialog by reflection from the first Menu found, so a Menu must exist in
        // the scene.
        Transform dialog = (Transform)AccessTools.Field(typeof(Menu), "m_logoutDialog").GetValue(UnityEngine.Object.FindFirstObjectByType<Menu>());
        Canvas canvas = dialog.GetComponentInParent<Canvas>(true);
        janela = UnityEngine.Object.Instantiate(dialog.Find("dialog").gameObject, canvas.transform, false);
        janela.name = "Architect_SelecionarBlueprint";
        janela.SetActive(false);
        painel = janela.GetComponent<RectTransform>();
        sim = janela.transform.Find("Button_yes").GetComponent<Button>();
        nao = janela.transform.Find("Button_no").GetComponent<Button>();
        // Fresh events so the clones keep no listeners from the logout dialog.
        sim.onClick = new Button.ButtonClickedEvent();
        nao.onClick = new Button.ButtonClickedEvent();
        // Records the current index only when names exist; the next Desenhar call picks it up.
        sim.onClick.AddListener(delegate { if (nomes.Count > 0) resultado = Indice; });
        nao.onClick.AddListener(delegate { resultado = -2; });
        // The title is the first text that is not inside the yes or no button.
        foreach (TMP_Text t in janela.GetComponentsInChildren<TMP_Text>(true))
            if (!t.transform.IsChildOf(sim.transform) && !t.transform.IsChildOf(nao.transform))
            {
                titulo = t;
                break;
            }
        escolher = UnityEngine.Object.Instantiate(sim, janela.transform, false);
        escolher.name = "EscolherBlueprint";
        escolher.onClick = new Button.ButtonClickedEvent();
        escolher.onClick.AddListener(delegate
        {
            if (nomes.Count > 0)
            {
                Expandida = !Expandida;
                // Centres the selection in the five rows. Indice 7 of 10 names gives Clamp(5, 0,
                // 5) = 5, so rows show 5..9; Indice 1 gives 0.
                inicio = Mathf.Clamp(Indice - 2, 0, Mathf.Max(0, nomes.Count - 5));
                Atualizar();
            }
        });
        GameObject sg = new GameObject("Seta", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        sg.transform.SetParent(escolher.transform, false);
        seta = sg.GetComponent<Image>();
        Texture2D tex = new Texture2D(12, 8, TextureFormat.RGBA32, false);
        // A pixel is opaque when |x - 5.5| <= 0.75y, so row 0 is empty and row 7 spans x 1..10, a
        // triangle. Atualizar turns it 180 degrees when the list is expanded.
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 12; x++)
                tex.SetPixel(x, y, Mathf.Abs(x - 5.5f) <= y * .75f ? Color.white : Color.clear);
        tex.Apply();
        seta.sprite = Sprite.Create(tex, new Rect(0, 0, 12, 8), new Vector2(.5f, .5f));
        seta.color = new Color(1f, .82f, .48f);
        seta.raycastTarget = false;
        Pos(sg.GetComponent<RectTransform>(), 150f, 0f, 12f, 8f);
        for (int i = 0; i < 5; i++)
        {
            // Copied per iteration so each delegate keeps its own row; with inicio 5, the third
            // row picks index 7.
            int slot = i;
            Button b = UnityEngine.Object.Instantiate(sim, janela.transform, false);
            b.name = "Blueprint_" + i;
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(delegate { Indice = inicio + slot; Expandida = false; Atualizar(); });
            linhas.Add(b);
        }
    }

    static void Atualizar()
    {
        bool exp = Expandida && nomes.Count > 0;
        int visiveis = exp ? Mathf.Min(5, nomes.Count) : 0;
        // With 3 names expanded, h = 230 + 3*34 = 332; collapsed it stays 220.
        float h = exp ? 230f + visiveis * 34f : 220f;
        Pos(painel, 0, 0, 400f, h);
        Pos(titulo.rectTransform, 0, h / 2f - 38f, 340f, 38f);
        Texto(titulo, "Construções");
        Pos(escolher.GetComponent<RectTransform>(), 0, h / 2f - 94f, 340f, 42f);
        Texto(Label(escolher), nomes.Count > 0 ? nomes[Indice] : "Nenhuma construção");
        escolher.interactable = nomes.Count > 0;
        seta.transform.localRotation = Quaternion.Euler(0, 0, exp ? 180f : 0f);
        for (int i = 0; i < linhas.Count; i++)
        {
            bool vis = i < visiveis;
            linhas[i].gameObject.SetActive(vis);
            if (vis)
            {
                // Rows sit 34 apart below the drop-down; for h 332, row 0 is at y 27 and row 2 at
                // y -41.
                Pos(linhas[i].GetComponent<RectTransform>(), 0, h / 2f - 139f - i * 34f, 330f, 32f);
                Texto(Label(linhas[i]), nomes[inicio + i]);
            }
        }
        // The buttons stay 44 above the bottom edge, which is y -122 for h 332.
        Pos(sim.GetComponent<RectTransform>(), -88, -h / 2f + 44f, 150f, 42f);
        Pos(nao.GetComponent<RectTransform>(), 88, -h / 2f + 44f, 150f, 42f);
        Texto(Label(sim), "Visualizar");
        Texto(Label(nao), "Cancelar");
        sim.interactable = nomes.Count > 0;
    }

    internal static int Desenhar(List<string> lista)
    {
        Preparar();
        lista = lista ?? new List<string>();
        // Compares element by element, so a rebuilt but equal list does not reset the layout.
        bool mudou = nomes.Count != lista.Count;
        for (int i = 0; !mudou && i < lista.Count; i++) mudou = nomes[i] != lista[i];
        if (mudou)
        {
            nomes = new List<string>(lista);
            // Shrinking from 10 names to 3 moves Indice 8 to 2 and inicio 5 to 0.
            Indice = Mathf.Clamp(Indice, 0, Mathf.Max(0, nomes.Count - 1));
            inicio = Mathf.Clamp(inicio, 0, Mathf.Max(0, nomes.Count - 5));
        }
        // A click stored since the last poll is returned once, and the window closes.
        if (resultado != -1)
        {
            int r = resultado;
            Fechar();
            return r;
        }
        if (!janela.activeSelf)
        {
            // Placed last among the canvas children so it draws above the rest of the UI.
            janela.transform.SetAsLastSibling();
            janela.SetActive(true);
            Atualizar();
        }
        else if (mudou) Atualizar();
        // Handles input once per frame even if Desenhar is called several times in the same frame.
        if (quadro != Time.frameCount)
        {
            quadro = Time.frameCount;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape first collapses the list; only a second press cancels.
                if (Expandida)
                {
                    Expandida = false;
                    Atualizar();
                }
                else
                {
                    Fechar();
                    return -2;
                }
            }
            if (Expandida)
            {
                float rodinha = Input.mouseScrollDelta.y;
                if (Mathf.Abs(rodinha) > .01f)
                {
                    // Wheel up moves the window one name back, and wheel down moves it one
                    // forward.
                    inicio = Mathf.Clamp(inicio + (rodinha > 0 ? -1 : 1), 0, Mathf.Max(0, nomes.Count - 5));
                    Atualizar();
                }
            }
        }
        return -1;
    }
}
