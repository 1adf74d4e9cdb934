using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    // The plain kit every screen is laid out with: rects, stacks, panels and
    // labels in the theme's own colours. The GUI Pro pieces (Gui, Pk) are built
    // on these.
    public static class Ui
    {
        public static UiTheme Theme;

        // A bare rect under a parent (none: a root of its own).
        public static RectTransform Rect(Transform parent, string name)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            if (parent != null) rt.SetParent(parent, false);
            return rt;
        }

        // A screen canvas drawn over those of a lower order: 1920x1080 units
        // scaled to the screen (see ScreenFit), taking presses through its raycaster.
        public static Canvas Canvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.sortingOrder = order;
            canvas.scaleFactor = ScreenFit.Scale;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        // The size a stack gives an element; none (or -1) leaves that part as it is.
        // flex (flexH, flexible) lets it take the row's spare width.
        public static void Size(Component c, float? w = null, float? h = null, float? flex = null, float? flexH = null,
            float? width = null, float? height = null, float? flexible = null)
        {
            float x = width ?? w ?? -1f, y = height ?? h ?? -1f, spare = flexible ?? flexH ?? flex ?? -1f;
            var e = c.GetComponent<LayoutElement>();
            if (e == null) e = c.gameObject.AddComponent<LayoutElement>();
            var rt = (RectTransform)c.transform;
            var size = rt.sizeDelta;
            if (x >= 0f) { e.preferredWidth = x; size.x = x; }
            if (y >= 0f) { e.preferredHeight = y; size.y = y; }
            if (spare >= 0f) e.flexibleWidth = spare;
            rt.sizeDelta = size;
        }

        // Pinned to one point of the parent, turning about its own pivot.
        public static RectTransform At(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        // Stretched over the whole parent, inset on every side.
        public static RectTransform Fill(RectTransform rt, float inset = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            return rt;
        }

        // Children side by side. The alignment goes by whichever name the caller gives it.
        public static HorizontalLayoutGroup HStack(Transform rt, float spacing = 0f, int padding = 0,
            TextAnchor align = TextAnchor.MiddleLeft, TextAnchor? anchor = null, TextAnchor? alignment = null,
            TextAnchor? childAlignment = null, float gap = -1f)
        {
            var g = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            Stack(g, gap >= 0f ? gap : spacing, padding, anchor ?? alignment ?? childAlignment ?? align);
            return g;
        }

        // Children one under another, from the top.
        public static VerticalLayoutGroup VStack(Transform rt, float spacing = 0f, int padding = 0,
            TextAnchor align = TextAnchor.UpperLeft)
        {
            var g = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            Stack(g, spacing, padding, align);
            return g;
        }

        // Stacks size their children; each keeps its own height in a row and
        // rows keep theirs down a column.
        static void Stack(HorizontalOrVerticalLayoutGroup g, float spacing, int padding, TextAnchor align)
        {
            g.spacing = spacing;
            g.padding = new RectOffset(padding, padding, padding, padding);
            g.childAlignment = align;
            g.childControlWidth = true;
            g.childControlHeight = true;
            g.childForceExpandHeight = false;
        }

        // The rect grows to what its children want, on the axes asked.
        public static void FitContent(Transform rt, bool width = true, bool height = true)
        {
            var fit = rt.GetComponent<ContentSizeFitter>();
            if (fit == null) fit = rt.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = width ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = height ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.Unconstrained;
        }

        // A rounded panel in one colour; radius is its corners' in canvas units.
        public static Image Panel(Transform parent, Color colour, float radius, string name = "Panel")
        {
            var img = Rect(parent, name).gameObject.AddComponent<Image>();
            img.sprite = Rounded;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = Corner / Mathf.Max(1f, radius);
            img.color = colour;
            return img;
        }

        // A theme icon at a square size; hidden when the theme has none of that name.
        public static Image Icon(Transform parent, string name, float size)
        {
            var img = Rect(parent, "Icon " + name).gameObject.AddComponent<Image>();
            img.sprite = Theme != null ? Theme.Icon(name) : null;
            img.preserveAspect = true;
            img.raycastTarget = false;
            img.enabled = img.sprite != null;
            Size(img, size, size);
            return img;
        }

        // A label in the theme's body face; oneLine keeps it from wrapping.
        public static Text Label(Transform parent, string text, float size, Color colour,
            TextAnchor align = TextAnchor.MiddleLeft, bool bold = false, bool oneLine = false)
        {
            var t = Rect(parent, "Label").gameObject.AddComponent<Text>();
            if (Theme != null) t.font = bold && Theme.bodyBold != null ? Theme.bodyBold : Theme.body;
            t.fontSize = Mathf.RoundToInt(size);
            t.color = colour;
            t.alignment = align;
            t.horizontalOverflow = oneLine ? HorizontalWrapMode.Overflow : HorizontalWrapMode.Wrap;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        // A plain button: the style's colour on a rounded plate, an icon if
        // given, then the label, as wide as they need.
        public static UiButton Button(Transform parent, string label, string icon, ButtonStyle style, Action onClick, float height)
        {
            var plate = Panel(parent, Face(style), height * 0.3f, label);
            var row = HStack(plate.transform, height * 0.12f, 0, TextAnchor.MiddleCenter);
            row.childForceExpandWidth = false;
            float width = height * 0.6f;
            if (icon != null)
            {
                Icon(plate.transform, icon, height * 0.5f);
                width += height * 0.5f + row.spacing;
            }
            bool dark = style == ButtonStyle.Primary || style == ButtonStyle.Go || style == ButtonStyle.Danger;
            var t = Gui.Text(plate.transform, label, height * 0.4f, dark ? UiTheme.White : UiTheme.Ink, TextAlignmentOptions.Center);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            Size(t, t.preferredWidth, height);
            Size(plate, width + t.preferredWidth, height);
            return Gui.Pressable(plate.rectTransform, onClick);
        }

        static Color Face(ButtonStyle style) =>
            style == ButtonStyle.Primary ? UiTheme.You
            : style == ButtonStyle.Go ? UiTheme.Good
            : style == ButtonStyle.Danger ? UiTheme.Bad
            : style == ButtonStyle.Gold ? UiTheme.Gold
            : style == ButtonStyle.Ghost ? new Color(1f, 1f, 1f, 0f)
            : UiTheme.PaperDark;

        public static string Rich(string text, Color colour) => "<color=" + UiTheme.Html(colour) + ">" + text + "</color>";

        // Whether a point on the screen is over something on a canvas that takes presses.
        public static bool OverUi(Vector2 screen)
        {
            foreach (var caster in UnityEngine.Object.FindObjectsByType<GraphicRaycaster>(FindObjectsSortMode.None))
            {
                if (!caster.isActiveAndEnabled) continue;
                foreach (var g in caster.GetComponentsInChildren<Graphic>())
                    if (g.isActiveAndEnabled && g.raycastTarget
                        && RectTransformUtility.ScreenPointToLocalPointInRectangle(g.rectTransform, screen, null, out var local)
                        && g.rectTransform.rect.Contains(local)) return true;
            }
            return false;
        }

        // The corner, in texture pixels, of the rounded sprite; a panel scales it to its radius.
        const int Corner = 32;
        static Sprite rounded, circle;

        public static Sprite Rounded => rounded != null ? rounded : rounded = Shape(Corner * 2 + 2, Corner, true);
        public static Sprite Circle => circle != null ? circle : circle = Shape(64, 32, false);

        // White, with round corners of radius r and a soft edge; sliced keeps the
        // corners whole however it is stretched.
        static Sprite Shape(int n, float r, bool sliced)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                float px = x + 0.5f, py = y + 0.5f;
                float d = new Vector2(px - Mathf.Clamp(px, r, n - r), py - Mathf.Clamp(py, r, n - r)).magnitude;
                pixels[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(r - d + 0.5f) * 255));
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            var rect = new UnityEngine.Rect(0, 0, n, n);
            return sliced
                ? Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(r, r, r, r))
                : Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f));
        }
    }
}
