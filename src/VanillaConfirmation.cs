/*
 * Clones the native logout dialog once into a reusable popup with two modes. The question mode
 * shows Yes/No or custom labels, and its buttons close the popup before running the stored
 * callback. The countdown mode hides the buttons and shows a number or a leave prompt. Both modes
 * share the static fields, and Close clears every callback and the counting flag. The Menu.Update
 * prefix blocks the native menu while a question is modal and calls Refresh, so ESC or TAB cancels
 * through onExit.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// The prefab comes from the native main menu.

namespace Architect;

internal static class VanillaConfirmation
{
  /// <summary>
  /// Set only by ShowCountdown. While it is set, Modal is false, so Menu.Update still runs.
  /// </summary>
  private static bool counting;
  /// <summary>
  /// The original text and button layout is captured in Prepare, so Open and Layout can restore it
  /// after a long-text layout or a countdown has moved things.
  /// </summary>
  private static Vector2 textPos, textSize, textMin, textMax, simPos, notPos;
  private static GameObject? window;
  private static TMP_Text? question;
  private static Button? yes, no;
  private static Action? confirm, cancel, onExit;
  private static UnityEngine.Events.UnityAction? ym, yn;

  internal static bool IsOpenNow => window != null && window.activeSelf;

  // A countdown is shown but is not modal.
  internal static bool Modal => IsOpenNow && !counting;

  internal static bool Counting => counting;

  // Clones the dialog of the vanilla logout popup once.
  private static void Prepare()
  {
    if (window != null)
    {
      return;
    }

    Menu? vanilla = UnityEngine.Object.FindFirstObjectByType<Menu>();

    if (vanilla == null)
    {
      // Callers need a scene that contains the native Menu. Otherwise the first use throws.
      throw new InvalidOperationException("Native menu unavailable.");
    }

    Transform native = (Transform)AccessTools.Field(typeof(Menu), "m_logoutDialog").GetValue(vanilla);
    Canvas canvas = native.GetComponentInParent<Canvas>(true);
    Transform dialog = native.Find("dialog");
    window = UnityEngine.Object.Instantiate(dialog.gameObject, canvas.transform, false);

    Transform t = window.transform;
    t.localScale = Vector3.one * 0.75f;
    window.name = "Architect_ConfirmacaoMadeira";
    window.SetActive(false);
    RectTransform? mainRt = window.GetComponent<RectTransform>();
    mainRt.anchorMin = mainRt.anchorMax = mainRt.pivot = new Vector2(0.5f, 0.5f);
    mainRt.anchoredPosition = Vector2.zero;
    mainRt.sizeDelta = new Vector2(348f, 200f);

    yes = t.Find("Button_yes").GetComponent<Button>();
    no = t.Find("Button_no").GetComponent<Button>();
    // Replacing the events drops the listeners copied from the native dialog, so the buttons only
    // call End.
    yes.onClick = new Button.ButtonClickedEvent();
    no.onClick = new Button.ButtonClickedEvent();
    yes.onClick.AddListener(() => { End(true); });
    no.onClick.AddListener(() => { End(false); });

    // The question text is the first TMP_Text that is not inside either button.
    foreach (TMP_Text c in window.GetComponentsInChildren<TMP_Text>(true))
    {
      if (c.transform.IsChildOf(yes!.transform) || c.transform.IsChildOf(no!.transform))
      {
        continue;
      }

      question = c;
      break;
    }

    RectTransform r = question!.rectTransform;
    textPos = r.anchoredPosition;
    textSize = r.sizeDelta;
    textMin = r.anchorMin;
    textMax = r.anchorMax;
    simPos = ((RectTransform)yes.transform).anchoredPosition;
    notPos = ((RectTransform)no.transform).anchoredPosition;
  }

  // Same dialog with custom button labels; ESC/TAB does not trigger a choice.
  internal static void Choose(string text, string labelA, Action toA, string labelB, Action toB)
  {
    Open(text, toA, toB);
    // Clearing onExit after Open means ESC or TAB only closes the dialog and runs neither action.
    onExit = null;
    Label(yes!, Text.T(labelA));
    Label(no!, Text.T(labelB));
  }

  // Autofit keeps longer labels inside the native button.
  private static float buttonFont = -1f;

  private static void Label(Button b, string t)
  {
    TMP_Text c = b.GetComponentInChildren<TMP_Text>();

    // The first label's font size is kept once and becomes the autosize maximum for every later
    // label.
    if (buttonFont < 0f)
    {
      buttonFont = c.fontSize;
    }

    c.text = t;
    c.enableWordWrapping = false;
    c.overflowMode = TextOverflowModes.Overflow;
    c.enableAutoSizing = true;
    c.fontSizeMax = buttonFont;
    c.fontSizeMin = 10f;
  }

  internal static void Open(string text, Action onYes, Action onNo)
  {
    Prepare();
    onExit = onNo;
    counting = false;
    yes!.gameObject.SetActive(true);
    no!.gameObject.SetActive(true);
    var r = question!.rectTransform;
    r.anchorMin = textMin;
    r.anchorMax = textMax;
    r.anchoredPosition = textPos;
    r.sizeDelta = textSize;
    confirm = onYes;
    cancel = onNo;
    window!.transform.SetAsLastSibling();
    window.SetActive(true);
    question.text = Text.T(text);
    // The length is measured after Text.T. For example, 120 characters switches to a 470x300
    // window with the buttons lowered by 62.
    Layout(question.text.Length > 110);

    question.enableAutoSizing = true;
    question.fontSizeMin = 16f;
    question.fontSizeMax = 24f;
    yes.GetComponentInChildren<TMP_Text>().text = Text.T("Yes");
    no.GetComponentInChildren<TMP_Text>().text = Text.T("No");
  }

  private static void Layout(bool longOne)
  {
    RectTransform? win = window!.GetComponent<RectTransform>();
    RectTransform q = question!.rectTransform;
    RectTransform yesRt = (RectTransform)yes!.transform;
    RectTransform noRt = (RectTransform)no!.transform;

    if (!longOne)
    {
      win.sizeDelta = new Vector2(348f, 200f);
      q.anchorMin = textMin;
      q.anchorMax = textMax;
      q.anchoredPosition = textPos;
      q.sizeDelta = textSize;

      yesRt.anchoredPosition = simPos;
      noRt.anchoredPosition = notPos;
      return;
    }

    win.sizeDelta = new Vector2(470f, 300f);

    // The text area is enlarged first; then the native buttons are lowered together.
    q.anchorMin = q.anchorMax = new Vector2(0.5f, 0.5f);
    q.anchoredPosition = new Vector2(0f, 38f);
    q.sizeDelta = new Vector2(420f, 170f);

    yesRt.anchoredPosition = simPos + new Vector2(0f, -62f);
    noRt.anchoredPosition = notPos + new Vector2(0f, -62f);
  }

  // Only closes the dialog, then runs the chosen action.
  private static void End(bool accepted)
  {
    // The callback is read before Close, because Close nulls confirm and cancel.
    Action? a = accepted ? confirm : cancel;
    Close();

    if (a != null)
    {
      a();
    }
  }

  /// <summary>
  /// Frame of the last close that happened while the popup was open. It stays -1 until then.
  /// </summary>
  internal static int ClosedInFrame = -1;

  internal static void Close()
  {
    // Captured before deactivation, because IsOpenNow reads activeSelf.
    bool wasOpen = IsOpenNow;

    if (wasOpen)
    {
      ClosedInFrame = Time.frameCount;
    }

    if (window != null)
    {
      window.SetActive(false);
    }

    onExit = null;
    cancel = null;
    confirm = null;
    counting = false;

    if (wasOpen && Player.m_localPlayer != null)
    {
      ZCursor.Hide();
    }
  }

  // Numbers only replace the text inside the dialog.
  internal static void ShowCountdown(int n)
  {
    Prepare();

    // The setup runs only on the first countdown call. Later numbers just resize the boxes and
    // replace the text.
    if (!counting)
    {
      Layout(false);
      // Clears any earlier question's actions, so no button or key can fire them during the
      // countdown.
      cancel = null;
      confirm = null;
      counting = true;
      yes!.gameObject.SetActive(false);
      no!.gameObject.SetActive(false);
      window!.transform.SetAsLastSibling();
      window.SetActive(true);

      var r = question!.rectTransform;
      r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
      r.anchoredPosition = Vector2.zero;

      ZCursor.Hide();
    }

    var win = window!.GetComponent<RectTransform>();
    var rt = question!.rectTransform;

    // For n = 3, "3" is shown at 30pt in a 76x68 window. Zero or below shows the translated leave
    // prompt at 18pt in a wider window.
    if (n > 0)
    {
      win.sizeDelta = new Vector2(76f, 68f);
      rt.sizeDelta = new Vector2(62f, 54f);
    }
    else
    {
      win.sizeDelta = new Vector2(170f, 62f);
      rt.sizeDelta = new Vector2(150f, 46f);
    }

    question.text = n > 0 ? n.ToString() : Text.T("Leave the area");
    question.enableAutoSizing = false;
    question.fontSize = n > 0 ? 30f : 18f;
  }

  internal static void Refresh()
  {
    if (!Modal) return;

    // Without a local player, the popup closes without running any callback.
    if (Player.m_localPlayer == null)
    {
      Close();
      return;
    }

    if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))
    {
      // onExit is read before Close, which nulls it.
      var a = onExit;
      Close();

      if (a != null)
      {
        a();
      }
    }
  }
}

// Skips Menu::Update while the Architect popup is modal, and in the frame it closed, so the same ESC/TAB
// does not reach the native menu.

[HarmonyPatch(typeof(Menu), "Update")]
internal static class EntryConfirmationWood
{
  private static bool Prefix()
  {
    // Checked first because Modal is already false after a close. Returning false skips
    // Menu.Update, so the ESC or TAB that closed the popup is swallowed in the same frame.
    if (VanillaConfirmation.ClosedInFrame == Time.frameCount)
    {
      return false;
    }

    if (!VanillaConfirmation.Modal)
    {
      return true;
    }

    VanillaConfirmation.Refresh();
    return false;
  }
}
