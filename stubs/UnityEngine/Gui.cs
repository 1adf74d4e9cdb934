// Stand-in for the Unity engine's immediate-mode GUI (not Unity's code), written from the
// project's calls. Each OnGUI pass lists its labels and buttons for the text screen, and a
// `click` on one of them is answered by the control that has its text on the next pass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUIStyleState { public Texture2D background { get; set; } }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }

    public sealed class GUILayoutOption
    {
        internal readonly float width;
        internal GUILayoutOption(float width) { this.width = width; }
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void Label(Rect position, string text) => ImGui.Add(ImGui.Kind.Label, text);
        public static void Label(Rect position, string text, GUIStyle style) => ImGui.Add(ImGui.Kind.Label, text);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);
        public static void Label(string text, params GUILayoutOption[] options) => ImGui.Add(ImGui.Kind.Label, text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => ImGui.Add(ImGui.Kind.Label, text);
        public static bool Button(string text, params GUILayoutOption[] options) => ImGui.Add(ImGui.Kind.Button, text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.button, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
            ImGui.Add(ImGui.Kind.Toggle, (value ? "[x] " : "[ ] ") + text, text) ? !value : value;
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => SelectionGrid(selected, texts, texts.Length, options);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            int chosen = selected;
            for (int i = 0; i < texts.Length; i++)
                if (ImGui.Add(ImGui.Kind.Button, (i == selected ? "*" : "") + texts[i], texts[i])) chosen = i;
            return chosen;
        }
        // There is no drag on the text screen: a slider keeps its value.
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            ImGui.Add(ImGui.Kind.Label, "slider " + value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            return Mathf.Clamp(value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
        }
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => ImGui.Depth(1);
        public static void EndHorizontal() => ImGui.Depth(-1);
        public static void BeginArea(Rect screenRect) => ImGui.Depth(1);
        public static void BeginArea(Rect screenRect, GUIStyle style) => ImGui.Depth(1);
        public static void EndArea() => ImGui.Depth(-1);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { ImGui.Depth(1); return scrollPosition; }
        public static void EndScrollView() => ImGui.Depth(-1);
    }

    public static class GUIUtility
    {
        // The clipboard of this process.
        public static string systemCopyBuffer { get; set; } = "";
    }

    // What the last OnGUI pass showed, and the click waiting for the next one.
    internal static class ImGui
    {
        internal enum Kind { Label, Button, Toggle }
        internal static List<(Kind kind, string text, bool enabled, int depth)> Shown = new List<(Kind, string, bool, int)>();
        static List<(Kind, string, bool, int)> building = new List<(Kind, string, bool, int)>();
        static int depth;
        static bool armed;
        internal static string PendingClick;

        // Before the frame's OnGUI calls: a click waits one pass for its control, then lapses.
        internal static void Begin()
        {
            building = new List<(Kind, string, bool, int)>();
            depth = 0;
            if (armed) PendingClick = null;
            armed = PendingClick != null;
        }

        internal static void End() => Shown = building;

        internal static void Depth(int d) => depth = Math.Max(0, depth + d);

        // Lists a control; a button or toggle whose text the pending click names reports the click.
        internal static bool Add(Kind kind, string shown, string label = null)
        {
            building.Add((kind, shown, GUI.enabled, depth));
            if (kind == Kind.Label || PendingClick == null || !GUI.enabled) return false;
            if ((label ?? shown).IndexOf(PendingClick, StringComparison.OrdinalIgnoreCase) < 0) return false;
            PendingClick = null;
            return true;
        }
    }
}
