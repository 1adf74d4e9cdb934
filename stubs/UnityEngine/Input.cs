// Stand-in for the Unity engine (not Unity's code), written from the project's calls:
// keys, the mouse and touches, fed by the text commands (`key`, `tap`), and the 1920x1080 screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Minus = 45, Equals = 61,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly bool[] buttonHeld = new bool[3], buttonDown = new bool[3], buttonUp = new bool[3];
        // What each coming frame brings, in order: steps[0] is the next frame.
        static readonly List<List<Action>> steps = new List<List<Action>>();

        public static Vector3 mousePosition { get; private set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        public static Vector2 mouseScrollDelta { get; private set; }
        // The text screen's pointer is a mouse, so no touches are ever down.
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && buttonHeld[button];
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && buttonDown[button];
        public static bool GetMouseButtonUp(int button) => button >= 0 && button < 3 && buttonUp[button];

        // Schedules actions for the coming frames: the first for the next frame, and so on.
        internal static void Schedule(params Action[] frames)
        {
            for (int i = 0; i < frames.Length; i++)
            {
                while (steps.Count <= i) steps.Add(new List<Action>());
                steps[i].Add(frames[i]);
            }
        }

        /// <summary>A key held for one frame, released the next.</summary>
        internal static void PressKey(KeyCode key) => Schedule(() => { held.Add(key); down.Add(key); }, () => { held.Remove(key); up.Add(key); });

        /// <summary>The left button pressed at a screen point for one frame, released the next.</summary>
        internal static void PressMouse(Vector2 at, Action onDown, Action onUp) => Schedule(
            () => { mousePosition = at; buttonHeld[0] = true; buttonDown[0] = true; onDown?.Invoke(); },
            () => { buttonHeld[0] = false; buttonUp[0] = true; onUp?.Invoke(); });

        internal static void BeginFrame()
        {
            down.Clear(); up.Clear();
            Array.Clear(buttonDown, 0, 3); Array.Clear(buttonUp, 0, 3);
            mouseScrollDelta = Vector2.zero;
            if (steps.Count == 0) return;
            var now = steps[0];
            steps.RemoveAt(0);
            foreach (var a in now) a();
        }

        internal static bool Busy => steps.Count > 0;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static Rect safeArea => new Rect(0, 0, width, height);
        // No window to switch: the choice is kept, as a player would report it.
        public static bool fullScreen { get; set; }
    }

    public enum CursorMode { Auto, ForceSoftware }

    // No pointer is drawn: the cursor asked for is kept.
    public static class Cursor
    {
        internal static Texture2D texture;
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => Cursor.texture = texture;
    }
}
