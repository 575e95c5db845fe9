/*
 * Builds a modal prompt once by cloning the native menu's logout dialog, then reuses it on every
 * Open. Prepare turns the dialog's yes button into a template for three action buttons and hides
 * that template. Each action button calls Choose with its index into actions and names, and the no
 * button becomes cancel. Open sets the captions and enables buttons from BuildActionsRule, and
 * keeps the caller's callback in onChoose until a choice or Close clears it. Update must run every
 * frame for Escape, Tab or a lost player to close the prompt.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Architect
{
    /// <summary>
    /// Prompt with the actions on a build, cloned from the menu's logout
    /// dialog so it keeps the native layout, lettering and buttons: copy,
    /// update and dismantle, each with its icon, plus a cancel button.
    /// </summary>
    static class BuildActionsPanel
    {
        /// <summary>
        /// Filled by Prepare; index i matches actions[i] and names[i], so the three arrays must
        /// stay in the same order.
        /// </summary>
        static readonly Button[] buttons = new Button[3];
        static readonly BuildAction[] actions =
        { BuildAction.Copy, BuildAction.Refresh, BuildAction.Dismantle };
        static readonly string[] names =
        { "Copy blueprint", "Update build", "Dismantle" };
        static GameObject window;
        static Button cancel;
        static TMP_Text title;
        static TMP_Text state;
        static Action<BuildAction> onChoose;
        static ActionsCountdown countdown;

        /// <summary>
        /// Uses activeInHierarchy, so the prompt counts as closed when the window is inactive,
        /// unbuilt or destroyed.
        /// </summary>
        internal static bool IsOpen => window != null && window.activeInHierarchy;

        /// <summary>
        /// Centres anchors and pivot on the parent, so x and y are offsets from the parent's centre
        /// and w, h are the size; buttons at x = -200, 0 and 200 sit side by side.
        /// </summary>
        static void Pos(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
        }

        static void Prepare()
        {
            // The window is built once and reused; Open clears it after a failure so the next call
            // builds it again.
            if (window != null) return;

            Menu menu = UnityEngine.Object.FindFirstObjectByType<Menu>();
            if (menu == null) throw new InvalidOperationException("Native menu unavailable.");
            // The logout dialog is read through reflection from the private m_logoutDialog field
            // of the menu.
            Transform logout = (Transform)HarmonyLib.AccessTools.Field(typeof(Menu), "m_logoutDialog")
                .GetValue(menu);
            // Passing true finds the canvas even while the logout dialog is inactive.
            Canvas canvas = logout.GetComponentInParent<Canvas>(true);

            window = UnityEngine.Object.Instantiate(logout.Find("dialog").gameObject,
                canvas.transform, false);
            window.transform.localScale = Vector3.one * 0.75f;
            window.name = "Architect_AcoesObra";
            window.SetActive(false);

            Pos(window.GetComponent<RectTransform>(), 0f, 0f, 720f, 310f);

            Button yes = window.transform.Find("Button_yes").GetComponent<Button>();
            cancel = window.transform.Find("Button_no").GetComponent<Button>();
            // Replacing the click events drops the listeners cloned with the dialog, so the
            // buttons do only what is added here.
            yes.onClick = new Button.ButtonClickedEvent();
            cancel.onClick = new Button.ButtonClickedEvent();
            cancel.onClick.AddListener(Close);
            Pos((RectTransform)cancel.transform, 0f, -124f, 132f, 32f);
            cancel.GetComponentInChildren<TMP_Text>(true).text = Text.T("Cancel");

            // the first text outside the buttons is the title
            foreach (TMP_Text t in window.GetComponentsInChildren<TMP_Text>(true))
            {
                // Texts inside either button are captions; if every text sat inside them, title
                // stays null and the next line throws, which Open catches.
                if (t.transform.IsChildOf(yes.transform)
                    || t.transform.IsChildOf(cancel.transform)) continue;
                title = t;
                break;
            }
            Pos(title.rectTransform, 0f, 123f, 660f, 38f);
            title.fontSize = 26f;
            title.enableAutoSizing = false;

            // The status line is a copy of the title, so it keeps its font and style, then gets
            // smaller auto-sized text.
            state = UnityEngine.Object.Instantiate(title, window.transform, false);
            Pos(state.rectTransform, 0f, 88f, 660f, 30f);
            state.fontSize = 15f;
            state.enableAutoSizing = true;
            state.fontSizeMin = 12f;
            state.fontSizeMax = 16f;

            Sprite[] icons = { ToolIcons.Copy(), ToolIcons.Plan(), ToolIcons.Dismantle() };
            for (int i = 0; i < 3; i++)
            {
                // A copy of i is captured, so each listener keeps its own index instead of the
                // loop's final value of 3.
                int index = i;
                // Each action button is cloned from the yes button, which is hidden after the loop
                // once it has served as template.
                Button b = UnityEngine.Object.Instantiate(yes, window.transform, false);
                buttons[i] = b;
                b.name = "Acao_" + i;
                b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener(() => Choose(index));
                Pos((RectTransform)b.transform, -200 + i * 200, -5f, 186f, 140f);

                // icon above the caption
                GameObject fill = new GameObject("Icone", typeof(RectTransform),
                    typeof(CanvasRenderer), typeof(Image));
                fill.transform.SetParent(b.transform, false);
                Image img = fill.GetComponent<Image>();
                img.sprite = icons[i];
                img.preserveAspect = true;
                img.raycastTarget = false;
                Pos(fill.GetComponent<RectTransform>(), 0f, 32f, 58f, 58f);

                TMP_Text caption = b.GetComponentInChildren<TMP_Text>(true);
                caption.enableAutoSizing = true;
                caption.fontSizeMin = 13f;
                caption.fontSizeMax = 22f;
                caption.richText = false;
                Pos(caption.rectTransform, 0f, -25f, 166f, 64f);
            }

            yes.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the prompt with the piece count of each action; an action
        /// that cannot be done is disabled.
        /// </summary>
        internal static void Open(string titleText, ActionsCountdown c,
            Action<BuildAction> choose)
        {
            // A failure while building logs the error and destroys any half-built window, leaving
            // the prompt closed without calling the callback.
            try { Prepare(); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Actions panel: " + e);
                if (window != null) UnityEngine.Object.Destroy(window);
                window = null;
                return;
            }

            onChoose = choose;
            countdown = c;
            title.text = titleText;

            string first = null;
            for (int i = 0; i < 3; i++)
            {
                Button b = buttons[i];
                // A button is enabled only when Reason returns null; its caption shows the action
                // name with the HowMany count on a second line.
                int n = BuildActionsRule.HowMany(actions[i], c);
                string reason = BuildActionsRule.Reason(actions[i], c);
                b.interactable = reason == null;
                if (reason != null && first == null) first = reason;
                b.GetComponentInChildren<TMP_Text>(true).text =
                    Text.T(names[i]) + "\n" + string.Format(Text.T("{0} pieces"),
                        n);
            }

            // The reason shows only when all three counts are zero: counts 0, 0, 0 with a Copy
            // reason show that reason, while a Refresh count of 3 gives the generic prompt even if
            // other buttons are disabled.
            state.text = Text.T(first != null
                    && c.Copy + c.Refresh + c.Dismantle == 0
                ? first : "Choose what to do.");

            // Moving to the last sibling draws the prompt over the rest of the canvas.
            window.transform.SetAsLastSibling();
            window.SetActive(true);
        }

        static void Choose(int i)
        {
            // The callback is taken before Close, because Close clears onChoose; it then runs
            // after the prompt is hidden.
            Action<BuildAction> chosen = onChoose;
            Close();
            if (chosen != null) chosen(actions[i]);
        }

        internal static void Close()
        {
            // The open state is read before hiding, so the frame stamp and cursor hiding happen
            // only when the prompt was really open.
            bool wasOpen = IsOpen;
            if (window != null) window.SetActive(false);
            onChoose = null;
            if (wasOpen)
            {
                BuildBenchMenu.ClosedInFrame = Time.frameCount;
                if (Player.m_localPlayer != null) ZCursor.Hide();
            }
        }

        internal static void Update()
        {
            if (!IsOpen) return;
            // Escape or Tab closes the prompt
            if (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape)
                || Input.GetKeyDown(KeyCode.Tab)) Close();
        }

        internal static void Destroy()
        {
            // Close runs first so an open prompt still stamps the frame and hides the cursor; the
            // next Open builds the window again.
            Close();
            if (window != null) UnityEngine.Object.Destroy(window);
            window = null;
        }
    }
}
