// Stand-in for UnityEngine (runtime services): Input, KeyCode, Screen, Cursor, Time and Debug.
// The host drives Input through the stand-in-only setters below and advances Time with Engine.Step.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();
        // Axes that are per-frame deltas: they read 0 again after the frame.
        static readonly string[] s_deltaAxes = { "Mouse ScrollWheel", "Mouse X", "Mouse Y" };

        public static Vector3 mousePosition { get; private set; }
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(Mouse(button));
        public static bool GetMouseButtonDown(int button) => GetKeyDown(Mouse(button));
        public static bool GetMouseButtonUp(int button) => GetKeyUp(Mouse(button));
        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out float v) ? v : 0f;

        static KeyCode Mouse(int button) =>
            button >= 0 && button <= 2 ? KeyCode.Mouse0 + button : throw new ArgumentException("Invalid mouse button index.");

        // --- Stand-in only (not Unity API): the host presses keys and moves the mouse between frames.
        // A press or release is seen by GetKeyDown/GetKeyUp (GetMouseButtonDown/Up) during the next Engine.Step only.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down) { if (s_held.Add(key)) s_down.Add(key); }
            else if (s_held.Remove(key)) s_up.Add(key);
        }
        public static void SetMouseButton(int button, bool down) => SetKey(Mouse(button), down);
        // Also adds the move to "Mouse X"/"Mouse Y" (pixels x 0.1, Unity's default sensitivity) for the next frame.
        public static void SetMousePosition(Vector3 p)
        {
            s_axes["Mouse X"] = GetAxis("Mouse X") + (p.x - mousePosition.x) * 0.1f;
            s_axes["Mouse Y"] = GetAxis("Mouse Y") + (p.y - mousePosition.y) * 0.1f;
            mousePosition = Cursor.lockState == CursorLockMode.Locked ? Centre : p;
        }
        static Vector3 Centre => new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        // A locked cursor sits in the screen centre; moving the mouse then only turns "Mouse X"/"Mouse Y".
        internal static void Lock() => mousePosition = Centre;
        // "Mouse ScrollWheel", "Mouse X" and "Mouse Y" last one frame; other axes keep their value.
        public static void SetAxis(string axis, float value) => s_axes[axis] = value;

        internal static void EndFrame()
        {
            s_down.Clear(); s_up.Clear();
            foreach (string a in s_deltaAxes) s_axes.Remove(a);
        }
        internal static void Reset()
        {
            s_held.Clear(); s_down.Clear(); s_up.Clear(); s_axes.Clear();
            mousePosition = Vector3.zero;
        }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        static CursorLockMode s_lockState;
        public static CursorLockMode lockState
        {
            get => s_lockState;
            set { s_lockState = value; if (value == CursorLockMode.Locked) Input.Lock(); }
        }
        public static bool visible { get; set; } = true;
    }

    public static class Time
    {
        internal static double s_time;
        public static float time => (float)s_time;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            s_time += dt;
            deltaTime = unscaledDeltaTime = dt;
            frameCount++;
        }
        internal static void Reset() { s_time = 0; deltaTime = unscaledDeltaTime = 0f; frameCount = 0; }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Out.WriteLine("Error: " + message);
    }
}
