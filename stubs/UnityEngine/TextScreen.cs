// Stand-in for the Unity engine (not Unity's code), written from the project's calls:
// there is no window, so the screen and the pointer are text. Commands come a line at a time
// (standard input or the calls below): screen, click TEXT, tap X Y, type TEXT, key NAME,
// wait SECONDS, quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class Engine
    {
        static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        static Thread reader;

        /// <summary>Starts the thread that reads commands from standard input, a line each.</summary>
        public static void ReadStandardInput()
        {
            if (reader != null) return;
            reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line);
            }) { IsBackground = true, Name = "Commands" };
            reader.Start();
        }

        /// <summary>Queues a command for Run, as if it had been typed.</summary>
        public static void Feed(string line) => commands.Enqueue(line);

        // A command waits while a press or key from the last one is still under way.
        static bool TakeCommand(out string line)
        {
            line = null;
            return !Input.Busy && commands.TryDequeue(out line);
        }

        /// <summary>Carries out one command now and returns what it prints.</summary>
        public static string Execute(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#")) return "";
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "screen": return ScreenText();
                case "click": return Click(rest) ? "" : "click: nothing on screen shows \"" + rest + "\"";
                case "tap":
                    var xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) { Tap(x, y); return ""; }
                    return "tap: give X Y in screen pixels (0 0 is the bottom left of 1920x1080)";
                case "type": return Type(rest) ? "" : "type: no input field was clicked";
                case "key": return Key(rest) ? "" : "key: no key named \"" + rest + "\"";
                case "wait":
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) { Wait(s); return ""; }
                    return "wait: give SECONDS";
                case "quit": Application.Quit(); return "";
                default: return "commands: screen, click TEXT, tap X Y, type TEXT, key NAME, wait SECONDS, quit";
            }
        }

        /// <summary>The visible UI as text: active canvases in sort order, then the OnGUI pass.</summary>
        public static string ScreenText() => TextScreen.Text();

        /// <summary>Clicks the topmost raycast target whose text or name contains the words
        /// (or an OnGUI control with them, on its next pass).</summary>
        public static bool Click(string text) => Pointer.Click(text);

        /// <summary>Presses the pointer at a screen point for a frame and releases it the next.</summary>
        public static void Tap(float x, float y) => Pointer.Tap(new Vector2(x, y));

        /// <summary>Fills the last clicked input field and ends its edit.</summary>
        public static bool Type(string text)
        {
            if (Pointer.Focused == null || Pointer.Focused.destroyed) return false;
            Pointer.Focused.Type(text);
            return true;
        }

        // Keys joined by '+' (LeftControl+S) are held together, as a chord.
        public static bool Key(string name)
        {
            var keys = new List<KeyCode>();
            foreach (var part in name.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key) || key == KeyCode.None) return false;
                keys.Add(key);
            }
            foreach (var key in keys) Input.PressKey(key);
            return true;
        }

        public static void Wait(float seconds) => RunFrames(Mathf.RoundToInt(seconds / FrameTime));
    }

    public static class ScreenCapture
    {
        // What would be a picture is the screen's text, beside the name asked for.
        public static void CaptureScreenshot(string filename) => File.WriteAllText(filename + ".txt", TextScreen.Text());
    }

    // The pointer: raycasts on the screen canvases and the events a press sends.
    internal static class Pointer
    {
        internal static InputField Focused;

        // Root canvases on the screen, topmost first.
        internal static List<Canvas> Canvases(bool topmostFirst)
        {
            var list = new List<Canvas>();
            foreach (var c in Engine.Live<Canvas>()) if (c.enabled && c.isRootCanvas) list.Add(c);
            var order = new List<Canvas>(list);
            list.Sort((a, b) => a.sortingOrder != b.sortingOrder ? a.sortingOrder.CompareTo(b.sortingOrder) : order.IndexOf(a).CompareTo(order.IndexOf(b)));
            if (topmostFirst) list.Reverse();
            return list;
        }

        // Raycast targets, topmost first.
        static List<Graphic> Targets()
        {
            var list = new List<Graphic>();
            foreach (var canvas in Canvases(true))
            {
                var caster = canvas.GetComponent<GraphicRaycaster>();
                if (caster == null || !caster.enabled) continue;
                var graphics = canvas.GetComponentsInChildren<Graphic>();
                for (int i = graphics.Length - 1; i >= 0; i--)
                    if (graphics[i].enabled && graphics[i].raycastTarget) list.Add(graphics[i]);
            }
            return list;
        }

        // The rect a RectTransform covers on the screen.
        internal static Rect ScreenRect(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Vector2 lo = new Vector2(float.MaxValue, float.MaxValue), hi = new Vector2(float.MinValue, float.MinValue);
            foreach (var c in corners) { lo = Vector2.Min(lo, c); hi = Vector2.Max(hi, c); }
            return new Rect(lo, hi - lo);
        }

        static bool Hit(Graphic g, Vector2 at)
        {
            if (!ScreenRect(g.rectTransform).Contains(at)) return false;
            for (var t = g.transform.parent; t != null; t = t.parent)
            {
                var mask = t.GetComponent<RectMask2D>();
                if (mask != null && mask.enabled && !ScreenRect((RectTransform)t).Contains(at)) return false;
            }
            return true;
        }

        // The object an event of this kind reaches: the first on the way up that handles it.
        static GameObject Handler<T>(GameObject from) where T : IEventSystemHandler
        {
            for (var t = from != null ? from.transform : null; t != null; t = t.parent)
                foreach (var c in t.gameObject.GetComponents<T>())
                    if (c is Behaviour b && b.isActiveAndEnabled) return t.gameObject;
            return null;
        }

        static void Send<T>(GameObject target, PointerEventData data, Action<T, PointerEventData> call) where T : IEventSystemHandler
        {
            if (target == null) return;
            foreach (var c in target.GetComponents<T>())
                if (c is Behaviour b && b.isActiveAndEnabled)
                    try { call(c, data); } catch (Exception e) { Debug.LogException(e); }
        }

        static PointerEventData Data(Vector2 at) => new PointerEventData(EventSystem.current) { position = at };

        // A press on a hit object; what was pressed, for the release.
        static GameObject Press(GameObject hit, PointerEventData data)
        {
            Send<IPointerEnterHandler>(Handler<IPointerEnterHandler>(hit), data, (h, d) => h.OnPointerEnter(d));
            var pressed = Handler<IPointerDownHandler>(hit);
            Send<IPointerDownHandler>(pressed, data, (h, d) => h.OnPointerDown(d));
            return pressed ?? Handler<IPointerClickHandler>(hit);
        }

        static void Release(GameObject hit, GameObject pressed, PointerEventData data)
        {
            Send<IPointerUpHandler>(pressed, data, (h, d) => h.OnPointerUp(d));
            var clicked = Handler<IPointerClickHandler>(hit);
            if (clicked != null && clicked == pressed) Send<IPointerClickHandler>(clicked, data, (h, d) => h.OnPointerClick(d));
            Send<IPointerExitHandler>(Handler<IPointerExitHandler>(hit), data, (h, d) => h.OnPointerExit(d));
            if (clicked == null || clicked.GetComponent<InputField>() == null) EventSystem.current?.SetSelectedGameObject(clicked);
        }

        internal static void Tap(Vector2 at)
        {
            GameObject hit = null, pressed = null;
            PointerEventData data = null;
            Input.PressMouse(at,
                () =>
                {
                    Layout.RebuildAll();
                    foreach (var g in Targets()) if (Hit(g, at)) { hit = g.gameObject; break; }
                    if (hit == null) return;
                    data = Data(at);
                    pressed = Press(hit, data);
                },
                () => { if (hit != null && hit) Release(hit, pressed, data); });
        }

        internal static bool Click(string words)
        {
            if (string.IsNullOrWhiteSpace(words)) return false;
            Layout.RebuildAll();
            Graphic found = null;
            foreach (var g in Targets())
            {
                if (!Names(g.gameObject, words)) continue;
                if (Handler<IPointerClickHandler>(g.gameObject) != null || Handler<IPointerDownHandler>(g.gameObject) != null) { found = g; break; }
                found ??= g;
            }
            if (found == null)
            {
                foreach (var shown in ImGui.Shown)
                    if (shown.kind != ImGui.Kind.Label && shown.enabled && shown.text.IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ImGui.PendingClick = words;
                        return true;
                    }
                return false;
            }
            // The pointer goes to the target's middle and presses whatever lies on top there, as
            // a real one would: a panel over the target takes the click.
            var at = ScreenRect(found.rectTransform).center;
            var hit = found.gameObject;
            foreach (var g in Targets()) if (Hit(g, at)) { hit = g.gameObject; break; }
            var data = Data(at);
            Release(hit, Press(hit, data), data);
            return true;
        }

        // Whether an object's own text, a text below it, or its name holds the words.
        static bool Names(GameObject go, string words)
        {
            if (go.name.IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var field = go.GetComponentInParent<InputField>();
            if (field != null && field.placeholder is Text hint && hint.text.IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            foreach (var g in go.GetComponentsInChildren<Graphic>())
                if (g.enabled && TextScreen.TextOf(g) is string s && s.IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }

    // What `screen` prints.
    internal static class TextScreen
    {
        internal static string TextOf(Graphic g) =>
            g is TMP_Text tmp ? TextMetrics.Plain(tmp.text, tmp.richText) : g is Text t ? TextMetrics.Plain(t.text, t.supportRichText) : null;

        static bool Clickable(GameObject go)
        {
            foreach (var c in go.GetComponents<IPointerClickHandler>()) if (c is Behaviour b && b.enabled && !(c is InputField)) return true;
            return false;
        }

        internal static string Text()
        {
            Layout.RebuildAll();
            var sb = new StringBuilder();
            foreach (var canvas in Pointer.Canvases(false))
            {
                sb.Append("== ").Append(canvas.name).Append(" (order ").Append(canvas.sortingOrder).Append(")\n");
                foreach (Transform child in canvas.transform) Walk(child.gameObject, 1, sb);
            }
            if (ImGui.Shown.Count > 0)
            {
                sb.Append("== OnGUI\n");
                foreach (var c in ImGui.Shown)
                    sb.Append(' ', 2 + c.depth * 2).Append(c.kind == ImGui.Kind.Button ? "[" + c.text + "]" : c.text).Append(c.enabled ? "" : " (disabled)").Append('\n');
            }
            return sb.ToString();
        }

        static void Walk(GameObject go, int depth, StringBuilder sb)
        {
            if (!go.activeInHierarchy) return;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && group.alpha <= 0f) return;
            string indent = new string(' ', depth * 2);
            var field = go.GetComponent<InputField>();
            if (field != null)
            {
                string hint = field.placeholder is Text h ? h.text : "";
                sb.Append(indent).Append("[input: ").Append(field.text.Length > 0 ? field.textComponent != null ? field.textComponent.text : field.text : "(" + hint + ")").Append("]\n");
                return;
            }
            if (Clickable(go))
            {
                var words = new List<string>();
                Words(go, words, true);
                var sel = go.GetComponent<Selectable>();
                sb.Append(indent).Append('[').Append(words.Count > 0 ? string.Join(" | ", words) : go.name).Append(']')
                  .Append(sel != null && !sel.interactable ? " (disabled)" : "").Append('\n');
                foreach (Transform child in go.transform) Nested(child.gameObject, depth + 1, sb);
                return;
            }
            foreach (var g in go.GetComponents<Graphic>())
                if (g.enabled && TextOf(g) is string s && s.Trim().Length > 0) sb.Append(indent).Append(s.Trim().Replace("\n", " / ")).Append('\n');
            foreach (Transform child in go.transform) Walk(child.gameObject, depth + 1, sb);
        }

        // Below a button, only the buttons and fields within it stand on their own lines.
        static void Nested(GameObject go, int depth, StringBuilder sb)
        {
            if (!go.activeInHierarchy) return;
            if (Clickable(go) || go.GetComponent<InputField>() != null) { Walk(go, depth, sb); return; }
            foreach (Transform child in go.transform) Nested(child.gameObject, depth + 1, sb);
        }

        static void Words(GameObject go, List<string> words, bool top)
        {
            if (!go.activeInHierarchy) return;
            if (!top && (Clickable(go) || go.GetComponent<InputField>() != null)) return;
            foreach (var g in go.GetComponents<Graphic>())
                if (g.enabled && TextOf(g) is string s && s.Trim().Length > 0) words.Add(s.Trim().Replace("\n", " / "));
            foreach (Transform child in go.transform) Words(child.gameObject, words, false);
        }
    }
}
