// Stand-in for Unity's Time, Input, KeyCode, Screen, Cursor, Application and Debug. Time advances only through
// HostLoop.Frame (a deterministic clock); the host feeds Input through the Host* setters.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Comma = 44, Period = 46,
        LeftBracket = 91, RightBracket = 93, A = 97, D = 100, I = 105, K = 107, N = 110, Q = 113, S = 115, W = 119,
        Home = 278, PageUp = 280, PageDown = 281,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void HostAdvance(float dt)
        {
            // With no timeScale, scaled and unscaled values always move together.
            // realtimeSinceStartup grows by the frame delta the host passes in, not by wall-clock
            // time as in Unity.
            deltaTime = dt;
            unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_releaseNext = new HashSet<KeyCode>();
        static readonly bool[] s_mouseHeld = new bool[3], s_mouseDown = new bool[3], s_mouseReleaseNext = new bool[3], s_mouseUp = new bool[3];

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && s_mouseDown[button];
        public static Vector2 mouseScrollDelta { get; private set; }
        public static Vector3 mousePosition => HostMousePosition;
        // For the IMGUI events (MouseUp, MouseDrag): released this frame, held.
        internal static bool MouseUp(int button) => s_mouseUp[button];
        internal static bool MouseHeld(int button) => s_mouseHeld[button];

        // ---- host side ----
        public static Vector3 HostMousePosition { get; set; }
        public static void HostSetKey(KeyCode key, bool held)
        {
            if (held) { if (s_held.Add(key)) s_down.Add(key); }
            else s_held.Remove(key);
        }
        // Down this frame, released at the end of it.
        public static void HostPressKey(KeyCode key) { HostSetKey(key, true); s_releaseNext.Add(key); }
        public static void HostSetMouseButton(int button, bool held)
        {
            if (held && !s_mouseHeld[button]) s_mouseDown[button] = true;
            if (!held && s_mouseHeld[button]) s_mouseUp[button] = true;
            s_mouseHeld[button] = held;
        }
        public static void HostClick(int button) { HostSetMouseButton(button, true); s_mouseReleaseNext[button] = true; }
        public static void HostScroll(float delta) => mouseScrollDelta += new Vector2(0f, delta);

        internal static void HostEndFrame()
        {
            s_down.Clear();
            foreach (var k in s_releaseNext) s_held.Remove(k);
            s_releaseNext.Clear();
            for (int i = 0; i < 3; i++)
            {
                s_mouseDown[i] = false;
                s_mouseUp[i] = s_mouseReleaseNext[i];
                if (s_mouseReleaseNext[i]) { s_mouseHeld[i] = false; s_mouseReleaseNext[i] = false; }
            }
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static partial class Screen
    {
        // Settable by the host.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static partial class Application
    {
        // Settable by the host.
        public static bool isFocused { get; set; } = true;
    }

    public static partial class Debug
    {
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception e) => System.Console.Error.WriteLine("Exception: " + e);
    }
}
