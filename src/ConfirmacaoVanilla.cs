/*
 * Builds one confirmation dialog by cloning the native Menu's logout dialog into the same canvas
 * on first use, then reuses it in two modes: a yes/no question (Abrir) and a countdown without
 * buttons (MostrarContagem). A button click or Escape/Tab goes through Encerrar, which closes the
 * dialog and then runs the stored callback. A Harmony prefix on Menu.Update skips the menu while
 * the question is modal, and also on the frame the dialog closed, so that key press does not reach
 * the menu twice. Contador.OnGUI polls Obra first and then Desmontar for a countdown value, and
 * shows or closes the countdown view.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Architect
{
    /// <summary>
    /// Parte sempre do diálogo nativo: preserva todas as coordenadas,
    /// materiais e fontes do logout do Valheim. Apenas o seu texto e
    /// as ações são alterados.
    /// </summary>
    internal static class ConfirmacaoVanilla
    {
        /// <summary>
        /// True while in countdown mode. Modal is then false, so the menu is not blocked and
        /// Escape/Tab are not handled here.
        /// </summary>
        static bool contando;
        /// <summary>
        /// The text layout is captured once from the clone. MostrarContagem overwrites it with a
        /// centred 300x110 box, and Abrir puts it back.
        /// </summary>
        static Vector2 textoPos, textoSize, textoMin, textoMax;

        /// <summary>
        /// Valor do quadro em que o usuário escolheu Voltar/Escape. Como o
        /// menu processa esse comando em seu próprio Update, um evento
        /// consumido nesta janela não deve chegar também ao menu.
        /// </summary>
        internal static int FechouNoQuadro = -1;
        static GameObject janela;
        static TMP_Text pergunta;
        static Button sim, nao;
        static Action confirmar, cancelar;

        internal static bool Aberta =>
            janela != null && janela.activeSelf;

        internal static bool Modal => Aberta && !contando;
        internal static bool Contando => contando;

        static UnityEngine.Events.UnityAction bs, bt;

        static void Preparar()
        {
            // The clone is built only once. A destroyed clone compares equal to null under Unity's
            // overloaded operator, so it is rebuilt in that case.
            if (janela != null) return;

            // Throws when no Menu exists in the scene. Abrir and MostrarContagem let the exception
            // reach their caller.
            var menu = UnityEngine.Object.FindFirstObjectByType<Menu>();
            if (menu == null)
                throw new InvalidOperationException("Menu nativo indisponível.");

            var original = (Transform)AccessTools.Field(
                typeof(Menu), "m_logoutDialog").GetValue(menu);
            var canvas = original.GetComponentInParent<Canvas>(true);

            var dialogo = original.Find("dialog");
            // The clone is parented to the canvas, not to the logout dialog, so its visibility
            // does not depend on that dialog being active.
            janela = UnityEngine.Object.Instantiate(dialogo.gameObject,
                canvas.transform, false);
            janela.name = "Architect_ConfirmacaoMadeira";
            janela.SetActive(false);

            var janelaRect = janela.GetComponent<RectTransform>();
            janelaRect.anchorMin = janelaRect.anchorMax = janelaRect.pivot =
                new Vector2(0.5f, 0.5f);
            janelaRect.anchoredPosition = Vector2.zero;
            janelaRect.sizeDelta = new Vector2(348f, 200f);

            sim = janela.transform.Find("Button_yes").GetComponent<Button>();
            nao = janela.transform.Find("Button_no").GetComponent<Button>();

            // Assigning new event objects drops every listener copied from the logout buttons. A
            // click then runs only Encerrar.
            sim.onClick = new Button.ButtonClickedEvent();
            nao.onClick = new Button.ButtonClickedEvent();

            sim.onClick.AddListener(delegate { Encerrar(true); });
            nao.onClick.AddListener(delegate { Encerrar(false); });

            // Identifica o TMP de texto sem alterar suas configurações
            // originais de alinhamento, fonte, cor ou autoresize.
            foreach (var tmp in janela.GetComponentsInChildren<TMP_Text>(true))
            {
                // The question is the first TMP_Text, in hierarchy order, that is not inside
                // either button. If there is none, pergunta stays null and the line after the loop
                // throws.
                if (tmp.transform.IsChildOf(sim.transform) ||
                    tmp.transform.IsChildOf(nao.transform)) continue;
                pergunta = tmp;
                break;
            }

            // Guarda o layout original do texto para restaurá-lo ao abrir.
            var rt = pergunta.rectTransform;
            textoPos = rt.anchoredPosition;
            textoSize = rt.sizeDelta;
            textoMin = rt.anchorMin;
            textoMax = rt.anchorMax;
        }

        internal static void Abrir(string texto, Action aoSim, Action aoNao)
        {
            Preparar();
            // Leaving countdown mode: the buttons are shown again and the text layout is restored.
            contando = false;
            sim.gameObject.SetActive(true);
            nao.gameObject.SetActive(true);

            var rt = pergunta.rectTransform;
            rt.anchorMin = textoMin;
            rt.anchorMax = textoMax;
            rt.anchoredPosition = textoPos;
            rt.sizeDelta = textoSize;

            confirmar = aoSim;
            cancelar = aoNao;

            // Moving the clone to the last sibling draws it above the other children of the
            // canvas.
            janela.transform.SetAsLastSibling();
            janela.SetActive(true);
            pergunta.text = texto;
            // Auto-sizing is turned back on here because MostrarContagem turns it off and sets a
            // fixed size.
            pergunta.enableAutoSizing = true;
            pergunta.fontSizeMin = 16f;
            pergunta.fontSizeMax = 24f;
            sim.GetComponentInChildren<TMP_Text>().text = "Sim";
            nao.GetComponentInChildren<TMP_Text>().text = "Não";
        }

        static void Encerrar(bool aceito)
        {
            // The callback is read before Fechar clears it. Because it runs after the dialog is
            // hidden, it can call Abrir again without its new callbacks being wiped.
            var acao = aceito ? confirmar : cancelar;
            Fechar();
            acao?.Invoke();
        }

        internal static void Fechar()
        {
            // The frame is recorded only if the dialog was visible. The Menu.Update prefix then
            // skips that frame.
            if (Aberta) FechouNoQuadro = Time.frameCount;

            if (janela != null)
                janela.SetActive(false);
            cancelar = null;
            confirmar = null;
            contando = false;
            ZCursor.Hide();
        }

        internal static void MostrarContagem(int n)
        {
            Preparar();
            // Setup happens only on entering countdown mode; later calls only change the text. Any
            // pending question is dropped without running cancelar.
            if (!contando)
            {
                cancelar = null;
                confirmar = null;
                contando = true;
                sim.gameObject.SetActive(false);
                nao.gameObject.SetActive(false);
                janela.transform.SetAsLastSibling();
                janela.SetActive(true);

                var rt = pergunta.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(300f, 110f);
                ZCursor.Hide();
            }
            // For example, n = 3 shows "3" at size 56, and n = 0 shows the leave-area message at
            // size 24.
            pergunta.text = n > 0 ? n.ToString() : "Saia da área";
            pergunta.enableAutoSizing = false;
            pergunta.fontSize = n > 0 ? 56f : 24f;
        }

        internal static void Atualizar()
        {
            // Keys are handled only in question mode.
            if (!Modal) return;
            // With no local player, the dialog closes through Fechar, so neither callback runs.
            if (Player.m_localPlayer == null)
            {
                Fechar();
                return;
            }

            // Escape and Tab both count as the "Não" answer.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))
                Encerrar(false);
        }
    }

    /// <summary>
    /// Bloqueia o menu logo no início do seu Update, antes dele
    /// processar Escape, clique e troca de foco com o controle.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    static class EntradaConfirmacaoMadeira
    {
        /// <summary>
        /// Returning false skips the original Menu.Update for this frame. Keys are therefore read
        /// only while Menu.Update is being called.
        /// </summary>
        static bool Prefix()
        {
            // Este evento pertence ao comando que fechou a janela.
            if (ConfirmacaoVanilla.FechouNoQuadro == Time.frameCount)
                return false;
            if (!ConfirmacaoVanilla.Modal) return true;
            ConfirmacaoVanilla.Atualizar();
            return false;
        }
    }

    internal static class Contador
    {
        internal static void OnGUI()
        {
            // A negative value means there is no countdown. Obra is checked first and Desmontar
            // only if Obra has none. A negative result closes the window only in countdown mode,
            // so an open question stays open.
            int s = Obra.Contagem_();
            if (s < 0) s = Desmontar.Contagem_();
            if (s >= 0) ConfirmacaoVanilla.MostrarContagem(s);
            else if (ConfirmacaoVanilla.Contando) ConfirmacaoVanilla.Fechar();
        }
    }
}
