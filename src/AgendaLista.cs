/*
 * Shows a scrollable task dialog built once by cloning the native Menu's logout dialog. Its yes
 * and no buttons become execute and close, and eight copies of the yes button serve as list rows.
 * Abrir stores the items, callback, label and bench, then Atualizar lays out the rows from the
 * scroll offset. A row is either a checkbox toggled in place or an action that closes the dialog
 * before running. A Harmony prefix on Menu.Update sends each frame's input to AgendaLista.Update
 * while the dialog is open, and skips Menu.Update on the frame the dialog closed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace Architect
{
    internal static class AgendaLista
    {
        /// <summary>
        /// Number of row buttons created; longer lists scroll through this fixed window.
        /// </summary>
        private const int Visiveis = 8;
        private static GameObject janela;
        private static RectTransform painel;
        private static TMP_Text titulo;
        private static Button executar, fechar;
        private static readonly List<Button> linhas = new List<Button>();
        private static List<Item> itens = new List<Item>();
        /// <summary>
        /// Index of the item shown in the top row; scrolling keeps it within 0 to itens.Count -
        /// Visiveis.
        /// </summary>
        private static int inicio;
        private static Action<List<Item>> aoExecutar;
        private static string rotulo;
        /// <summary>
        /// Bench the dialog was opened for; when null, Update skips the bench and distance checks.
        /// </summary>
        private static Piece mesa;
        internal static bool Aberta => janela != null && janela.activeSelf;

        private static void Pos(RectTransform r, float x, float y, float w, float h)
        {
            // Centered anchors and pivot make anchoredPosition an offset from the parent's center.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
        }

        private static TMP_Text Rot(Button b) => b.GetComponentInChildren<TMP_Text>(true);

        private static void Texto(TMP_Text t, string s, bool esquerda = false)
        {
            t.text = s; t.enableAutoSizing = true; t.fontSizeMin = 13; t.fontSizeMax = 20;
            t.richText = false; t.alignment = esquerda ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Center;
        }

        private static void Preparar()
        {
            // The dialog is built only once; later calls reuse it.
            if (janela != null) return;
            var menu = UnityEngine.Object.FindFirstObjectByType<Menu>();
            if (menu == null) throw new InvalidOperationException("Menu nativo indisponível.");
            // Reads the private m_logoutDialog field by reflection.
            var nativo = (Transform)AccessTools.Field(typeof(Menu), "m_logoutDialog").GetValue(menu);
            var canvas = nativo.GetComponentInParent<Canvas>(true);
            janela = UnityEngine.Object.Instantiate(nativo.Find("dialog").gameObject, canvas.transform, false);
            janela.name = "Architect_AgendaDeObra"; janela.SetActive(false);
            painel = janela.GetComponent<RectTransform>();
            executar = janela.transform.Find("Button_yes").GetComponent<Button>();
            fechar = janela.transform.Find("Button_no").GetComponent<Button>();
            // Fresh click events drop the listeners cloned from the native dialog.
            executar.onClick = new Button.ButtonClickedEvent(); fechar.onClick = new Button.ButtonClickedEvent();
            // Copies the callback and list before Fechar, because Fechar resets both.
            executar.onClick.AddListener(() => { var f = aoExecutar; var selecao = itens; Fechar(); f?.Invoke(selecao); });
            fechar.onClick.AddListener(Fechar);
            // The title is the first text that is not inside either button.
            foreach (var t in janela.GetComponentsInChildren<TMP_Text>(true))
                if (!t.transform.IsChildOf(executar.transform) && !t.transform.IsChildOf(fechar.transform)) { titulo = t; break; }
            linhas.Clear();
            for (int i = 0; i < Visiveis; i++)
            {
                // Each lambda gets its own slot copy and adds inicio at click time, so a click
                // maps to the scrolled item.
                int slot = i;
                var b = UnityEngine.Object.Instantiate(executar, janela.transform, false);
                b.name = "Tarefa_" + i; b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener(() => Clicou(inicio + slot));
                linhas.Add(b);
            }
        }

        private static void Clicou(int i)
        {
            // Ignores indexes outside the current list.
            if (itens == null || i < 0 || i >= itens.Count) return;
            var item = itens[i]; if (!item.Ativo) return;
            // Toggling a checkbox redraws the rows and leaves the dialog open.
            if (item.Caixa) { item.Marcado = !item.Marcado; Atualizar(); return; }
            // Reads the action before Fechar clears the items.
            var acao = item.Acao; Fechar(); acao?.Invoke();
        }

        internal static void Abrir(Piece bancada, List<Item> l, string botao, Action<List<Item>> exec)
        {
            // If setup fails, logs a warning and returns without opening.
            try { Preparar(); } catch (Exception e) { Plugin.Log.LogWarning("Agenda de obra: " + e.Message); return; }
            // A null list becomes an empty one, and scrolling restarts at the top.
            mesa = bancada; itens = l ?? new List<Item>(); rotulo = botao; aoExecutar = exec; inicio = 0;
            // Moving it to last sibling draws it above its siblings on the canvas.
            janela.transform.SetAsLastSibling(); janela.SetActive(true); Atualizar();
        }

        /// <summary>
        /// Frame in which an open dialog was last closed; -1 until the first close.
        /// </summary>
        internal static int FechouNoQuadro = -1;

        internal static void Fechar()
        {
            bool estavaAberta = Aberta;
            if (janela != null) janela.SetActive(false);
            itens = new List<Item>(); aoExecutar = null; mesa = null;
            // Records the frame and hides the cursor only when the dialog was actually open.
            if (estavaAberta) { FechouNoQuadro = Time.frameCount; if (Player.m_localPlayer != null) ZCursor.Hide(); }
        }

        private static void Atualizar()
        {
            if (janela == null) return;
            // Height grows 36 per visible row: 3 items give 150 + 108 = 258, and an empty list
            // still sizes as one row, 186.
            int n = Mathf.Min(Visiveis, itens.Count); float h = 150 + Mathf.Max(1, n) * 36;
            Pos(painel, 0, 0, 560, h);
            Pos(titulo.rectTransform, 0, h / 2 - 34, 500, 36);
            titulo.text = Architect.Texto.T("Agenda de obra"); titulo.enableAutoSizing = false; titulo.fontSize = 24;
            for (int i = 0; i < Visiveis; i++)
            {
                bool em = i < n;
                linhas[i].gameObject.SetActive(em);
                if (!em) continue;
                var item = itens[inicio + i];
                // Rows step down 36 from the top: with h = 258, row 0 sits at y 49 and row 1 at y
                // 13.
                Pos(linhas[i].GetComponent<RectTransform>(), 0, h / 2 - 80 - i * 36, 500, 32);
                Texto(Rot(linhas[i]), (item.Caixa ? (item.Marcado ? "[x]  " : "[  ]  ") : "") + item.Texto, item.Caixa);
                linhas[i].interactable = item.Ativo;
            }
            // Counts marked checkboxes across all items, not just the visible rows.
            int marcadas = itens.FindAll(x => x.Caixa && x.Marcado).Count;
            bool vazia = !itens.Exists(x => x.Caixa);
            Pos(executar.GetComponent<RectTransform>(), -100, -h / 2 + 40, 180, 40);
            Pos(fechar.GetComponent<RectTransform>(), 100, -h / 2 + 40, 180, 40);
            Texto(Rot(executar), Architect.Texto.T(rotulo) + (vazia || aoExecutar == null ? "" : " (" + marcadas + ")"));
            // With no checkbox items, execute needs only a callback; otherwise it also needs at
            // least one marked box.
            executar.interactable = aoExecutar != null && (vazia || marcadas > 0);
            Texto(Rot(fechar), Architect.Texto.T("Fechar"));
        }

        internal static void Update()
        {
            if (!Aberta) return;
            // Closes when there is no local player, or when the bench is unusable or more than 5
            // units away.
            if (Player.m_localPlayer == null || (mesa != null && (!BuildBench.CanUse(mesa) || Vector3.Distance(Player.m_localPlayer.transform.position, mesa.transform.position) > 5f)))
            { Fechar(); return; }
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab)) { Fechar(); return; }
            float roda = Input.mouseScrollDelta.y;
            // Moves one row per frame of wheel movement, up toward the start; with 10 items,
            // inicio stays between 0 and 2.
            if (Mathf.Abs(roda) > 0.01f && itens.Count > Visiveis)
            { inicio = Mathf.Clamp(inicio + (roda > 0 ? -1 : 1), 0, itens.Count - Visiveis); Atualizar(); }
        }

        internal sealed class Item
        {
            /// <summary>
            /// Ativo defaults to true; inactive rows are not interactable and ignore clicks.
            /// </summary>
            internal string Texto; internal bool Caixa; internal bool Marcado; internal bool Ativo = true;
            internal System.Action Acao;
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class EntradaAgendaLista
    {
        private static bool Prefix()
        {
            // Skips Menu.Update on the frame the list closed, so that frame's input reaches only
            // the list.
            if (AgendaLista.FechouNoQuadro == Time.frameCount) return false;
            if (!AgendaLista.Aberta) return true;
            // While open, the list takes the input and Menu.Update is skipped.
            AgendaLista.Update();
            return false;
        }
    }
}
