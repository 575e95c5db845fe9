// Stand-in for the Valheim game (assembly_valheim): HUD, messages, minimap pins, chat, console, the pause
// menu (with its logout dialog, which the mod clones), the text input dialog, popups and localization.
// Each keeps real state the host can read and drive. Written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_statusEffectListRoot;
    public GameObject m_pieceSelectionWindow;
    public bool m_userHidden;

    void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot");
        m_rootObject.transform.SetParent(transform, false);
        m_statusEffectListRoot = new GameObject("StatusEffects", typeof(RectTransform)).GetComponent<RectTransform>();
        m_statusEffectListRoot.SetParent(m_rootObject.transform, false);
        m_pieceSelectionWindow = new GameObject("PieceSelection");
        m_pieceSelectionWindow.transform.SetParent(m_rootObject.transform, false);
        m_pieceSelectionWindow.SetActive(false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsUserHidden() { return instance != null && instance.m_userHidden; }

    public static bool IsPieceSelectionVisible() { return instance != null && instance.m_pieceSelectionWindow.activeInHierarchy; }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public static Action<string> HostShown;     // host: called with every message shown
    public string m_lastCenter;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        if (type == MessageType.Center) m_lastCenter = text;
        HostShown?.Invoke(text);
    }
}

public partial class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, None }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
        public long m_ownerID;
    }

    public static Minimap instance;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public List<PinData> m_pins = new List<PinData>();

    void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small");
        m_smallRoot.transform.SetParent(transform, false);
        m_largeRoot = new GameObject("large");
        m_largeRoot.transform.SetParent(transform, false);
        m_largeRoot.SetActive(false);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() { return instance != null && instance.m_largeRoot.activeSelf; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_name = name, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_inputFocused;     // host: the chat input field has focus

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() { return m_inputFocused; }
}

// Note: global `Console` hides System.Console in code that only has `using System;`.
public partial class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;          // host: the console window is open

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

// The pause menu: Escape toggles it. Builds the logout dialog (canvas > dialog > text, Button_yes,
// Button_no) that the mod copies for its own confirmations.
public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    Transform m_logoutDialog;

    void Awake()
    {
        instance = this;
        if (GetComponentInParent<Canvas>() == null) gameObject.AddComponent<Canvas>();
        m_root = Node(transform, "MenuRoot");
        m_root.SetActive(false);
        GameObject logout = Node(transform, "LogoutDialog");
        logout.SetActive(false);
        m_logoutDialog = logout.transform;
        GameObject dialog = Node(m_logoutDialog, "dialog");
        Node(dialog.transform, "Text").AddComponent<TMP_Text>().text = "$menu_logoutquestion";
        foreach (var name in new[] { "Button_yes", "Button_no" })
        {
            GameObject b = Node(dialog.transform, name);
            b.AddComponent<Button>();
            Node(b.transform, "Text").AddComponent<TMP_Text>().text = name == "Button_yes" ? "$menu_yes" : "$menu_no";
        }
    }

    static GameObject Node(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible()
    {
        return instance != null && (instance.m_root.activeSelf || instance.m_logoutDialog.gameObject.activeSelf);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        bool open = IsVisible();
        m_root.SetActive(!open);
        if (open) m_logoutDialog.gameObject.SetActive(false);
    }
}

public partial interface TextReceiver
{
    void SetText(string text);
}

// The text dialog: RequestText opens it for a receiver; the host types with HostSubmit.
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic;
    public int m_charLimit;
    bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
    }

    // Host: submits the typed text (cut to the limit) to the waiting receiver and closes.
    public void HostSubmit(string text)
    {
        TextReceiver receiver = m_queuedSign;
        Hide();
        if (receiver == null) return;
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        receiver.SetText(text);
    }
}

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public string m_header;
    public string m_text;
    public readonly List<KeyValuePair<string, PopupButtonCallback>> m_buttons = new List<KeyValuePair<string, PopupButtonCallback>>();
}

// A stack of open popups; the top one is shown. The host reads it and presses its buttons.
public partial class UnifiedPopup : MonoBehaviour
{
    static readonly List<PopupBase> s_stack = new List<PopupBase>();

    public static bool IsVisible() { return s_stack.Count > 0; }

    public static PopupBase HostCurrent { get { return s_stack.Count > 0 ? s_stack[s_stack.Count - 1] : null; } }

    // Host: presses the button with that (raw or localized) label; callbacks normally Pop.
    public static bool HostPress(string buttonText)
    {
        PopupBase top = HostCurrent;
        if (top == null) return false;
        foreach (var b in top.m_buttons)
            if (b.Key == buttonText || Localization.instance.Localize(b.Key) == buttonText)
            {
                b.Value?.Invoke();
                return true;
            }
        return false;
    }
}

// Replaces $tokens from a per-language table the host fills; unknown tokens stay as they are.
public partial class Localization
{
    static Localization s_instance;
    static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    readonly Dictionary<string, Dictionary<string, string>> m_tables = new Dictionary<string, Dictionary<string, string>>();
    string m_language = "English";

    public static Localization instance { get { return s_instance ?? (s_instance = new Localization()); } }

    public static void HostSetLanguage(string language) { instance.SetLanguage(language); }

    // Host: adds a word ("$key" or "key") to the current language.
    public static void HostAddWord(string key, string value) { instance.Table()[key.TrimStart('$')] = value; }

    public void SetLanguage(string language) { m_language = language; }

    public string GetSelectedLanguage() { return m_language; }

    Dictionary<string, string> Table()
    {
        if (!m_tables.TryGetValue(m_language, out var t)) m_tables[m_language] = t = new Dictionary<string, string>();
        return t;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var table = Table();
        return s_token.Replace(text, m => table.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
    }
}
