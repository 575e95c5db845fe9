// Stand-in for the Valheim game (assembly_valheim): the game camera, the player's input gate, the circle
// projector (ring of segment objects), and the ZCursor/ZInput wrappers over Unity's Cursor/Input.
// Written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 1f;
    public float m_height = 1.6f;   // eye height above the player's position
    float m_currentDistance = 4f;

    void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        if (m_camera == null) m_camera = gameObject.AddComponent<Camera>();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera(Time.unscaledDeltaTime);
    }

    // Frees the cursor while a window wants it, locks it otherwise.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        if (PlayerController.UiHasFocus())
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        else
        {
            ZCursor.LockState = CursorLockMode.Locked;
            ZCursor.Hide();
        }
    }

    // The wheel zooms; the camera sits behind the local player's eye along its own forward.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt)
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        m_currentDistance = Mathf.Lerp(m_currentDistance, m_distance, Mathf.Clamp01(dt * 10f));
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 eye = player.transform.position + Vector3.up * m_height;
        transform.position = eye - transform.forward * m_currentDistance;
    }
}

public partial class PlayerController : MonoBehaviour
{
    public bool m_inputAllowed;     // last answer of TakeInput, read each frame

    void Update() { m_inputAllowed = TakeInput(); }

    // The game's FixedUpdate: the character's controls from the keys (W A S D walk, Shift runs) and the mouse
    // buttons, plus an attack the host makes for the player (`place`); none of them while TakeInput refuses.
    public void HostControls(bool attack)
    {
        Player p = GetComponent<Player>();
        if (p == null) return;
        m_inputAllowed = TakeInput();
        if (!m_inputAllowed) { p.SetControls(Vector3.zero, false, false, false, false, false); return; }
        Vector3 move = p.transform.forward * ((Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f))
            + p.transform.right * ((Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f));
        attack |= Input.GetMouseButtonDown(0);
        bool secondary = Input.GetMouseButtonDown(1);
        p.SetControls(move.normalized, attack, attack, secondary, secondary, Input.GetKey(KeyCode.LeftShift));
    }

    // The player takes keys and mouse only while no window has focus.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    bool TakeInput() { return !UiHasFocus(); }

    internal static bool UiHasFocus()
    {
        return Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible() || Minimap.IsOpen()
            || UnifiedPopup.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
    }
}

// A ring of m_nrOfSegments copies of m_prefab at m_radius, dropped onto what m_mask hits and turning
// slowly at m_speed.
public partial class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public int m_mask;              // layer mask
    public float m_speed = 0.1f;
    readonly List<GameObject> m_segments = new List<GameObject>();

    void Start() { CreateSegments(); }

    void Update()
    {
        if (m_segments.Count != m_nrOfSegments) CreateSegments();
        int n = m_segments.Count;
        for (int i = 0; i < n; i++)
        {
            float a = (float)i / n * Mathf.PI * 2f + Time.time * m_speed;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            Vector3 p = transform.position + dir * m_radius;
            if (Physics.Raycast(p + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, m_mask)) p.y = hit.point.y;
            m_segments[i].transform.position = p;
            m_segments[i].transform.rotation = Quaternion.LookRotation(new Vector3(-dir.z, 0f, dir.x));
        }
    }

    void CreateSegments()
    {
        foreach (var s in m_segments) if (s != null) Destroy(s);
        m_segments.Clear();
        if (m_prefab == null) return;
        for (int i = 0; i < m_nrOfSegments; i++) m_segments.Add(Instantiate(m_prefab, transform));
    }
}

// Game cursor: visibility is its own flag, the lock goes to Unity's Cursor.
public static partial class ZCursor
{
    static bool s_visible = true;

    public static bool IsVisible { get { return s_visible; } }

    public static CursorLockMode LockState
    {
        get { return Cursor.lockState; }
        set { Cursor.lockState = value; }
    }

    public static void Show() { s_visible = true; }

    public static void Hide() { s_visible = false; }
}

public static partial class ZInput
{
    public static float GetMouseScrollWheel() { return Input.mouseScrollDelta.y; }
}
