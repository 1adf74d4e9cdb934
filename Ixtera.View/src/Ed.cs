using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixtera.View
{
    // Building blocks the flows are written in. Everything is laid out as rects
    // anchored to the top-left; vertical stacks build downward so rows simply
    // follow the previous one without any bookkeeping.
    public static class Ed
    {
        /// <summary>
        /// Standard row and button height shared by rows, steppers and scroll speed.
        /// </summary>
        public const float H = 60f;

        // One set of surfaces for the whole game, drawn from the GUI Pro kit: a
        // cream card with ink type in the game's own display face.
        public static readonly Color Paper = GuiPro.Cream;
        public static readonly Color PaperDeep = GuiPro.Sand;
        public static readonly Color Line = GuiPro.SandDark;
        public static readonly Color Ink = GuiPro.Ink;
        public static readonly Color Soft = GuiPro.InkSoft;
        public static readonly Color Warm = GuiPro.InkWarm;

        // Colours for meaning in text - someone's gone, a station newly raised,
        // a lifespan running out. Shared so colour always means the same thing.
        public static readonly Color Good = UiTheme.Hex("2E9E52");
        public static readonly Color Bad = UiTheme.Hex("C0392B");
        public static readonly Color Accent = UiTheme.Hex("3C8DD8");

        // A panel on the kit's frame background, with the kit's border drawn
        // over it when asked for.
        public static UnityEngine.UI.Image Panel(Transform parent, Color? colour = null, string name = "Panel", bool border = true)
        {
            var rt = Ui.Rect(parent, name);
            var img = rt.gameObject.AddComponent<Image>();
            var face = Gui.Pro != null ? Gui.Pro.Sprite("BasicFrame_Rectangle_01~04_White_Bg") : null;
            // Falls back to the rounded sprite when the kit or its frame sprite is absent.
            img.sprite = face != null ? face : Ui.Rounded;
            img.type = Image.Type.Sliced;
            img.color = colour ?? Paper;
            if (border && Gui.Pro != null)
            {
                var ring = Gui.Pro.Sprite("BasicFrame_Rectangle_01~04_White_Border1");
                if (ring != null)
                {
                    var outline = Ui.Rect(rt, "Border");
                    // Kept out of any layout group on the panel, so the border overlays the panel
                    // instead of taking a slot in its stack.
                    outline.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                    Ui.Fill(outline, 0f);
                    var frame = outline.gameObject.AddComponent<Image>();
                    frame.sprite = ring;
                    frame.type = Image.Type.Sliced;
                    frame.color = Line;
                    // The border never takes a raycast, so presses fall through to the panel and
                    // its contents.
                    frame.raycastTarget = false;
                }
            }
            return img;
        }

        public static TextMeshProUGUI Label(Transform parent, string text, float size = 26f, Color? colour = null, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft, bool bold = false)
        {
            var t = Gui.Text(parent, text, size, colour ?? Ink, align);
            // Bold labels keep the font Gui.Text chose; only regular weight is switched to the
            // kit's word font.
            if (!bold && Gui.Pro != null && Gui.Pro.words != null) t.font = Gui.Pro.words;
            t.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.raycastTarget = false;
            return t;
        }

        public static TextMeshProUGUI Heading(Transform parent, string text, float size = 32f)
        {
            return Label(parent, text, size, Warm, TextAlignmentOptions.MidlineLeft, true);
        }

        // A framed button from the GUI Pro kit. The plate lets the label swell
        // so it always fits no matter the language; a caller's width only
        // stretches the button out, it never squashes the text.
        public static UiButton Button(Transform parent, string label, ButtonStyle style, System.Action onClick, float height = H, float width = -1f)
        {
            // The kit button is always built text-fitted (width -1) so its own auto-sizing is
            // undone below; the width wanted here is applied afterwards.
            var button = Gui.Button(parent, label, style, onClick, height, -1f);
            var size = height * 0.4f;
            TMP_Text t = button.TmpText != null ? button.TmpText : button.GetComponentInChildren<TMP_Text>();
            // Width guessed from character count when none is given: a 6-letter label at height 60
            // gives size 24, so 6 × 24 × 0.56 + 30 ≈ 110.6; never below 52.
            var w = width > 0f ? width : Mathf.Max(52f, (label ?? "").Length * size * 0.56f + 30f);
            if (t != null)
            {
                // Auto-sizing off and overflow allowed, so the label keeps 40% of the height and
                // may run past the plate rather than shrink.
                t.enableAutoSizing = false;
                t.fontSize = size;
                t.overflowMode = TextOverflowModes.Overflow;
                t.alignment = TextAlignmentOptions.Center;
                var tr = t.rectTransform;
                tr.anchorMin = Vector2.zero;
                tr.anchorMax = Vector2.one;
                tr.offsetMin = new Vector2(4f, 2f);
                tr.offsetMax = new Vector2(-4f, -2f);
            }
            Ui.Size(button, w, height);
            ((RectTransform)button.transform).sizeDelta = new Vector2(w, height);
            return button;
        }

        // A segmented tab: the selected one wears the game's blue plate and the
        // rest sit back as grey ones.
        public static UiButton Tab(Transform parent, string label, bool on, System.Action onClick, float height = H, float width = -1f)
        {
            return Button(parent, label, on ? ButtonStyle.Primary : ButtonStyle.Secondary, onClick, height, width);
        }

        // A horizontal strip, for a heading over its row of buttons or a value
        // that steps left and right.
        public static RectTransform Row(Transform parent, string label, float height = H, float labelWidth = 120f)
        {
            var strip = Ui.Rect(parent, label ?? "Row");
            Ui.HStack(strip, 6f, 0, TextAnchor.MiddleLeft);
            Ui.Size(strip, -1f, height);
            // A null label gives a bare strip with no caption, named "Row".
            if (label != null) Ui.Size(Label(strip, label, 22f, Soft), labelWidth, height);
            return strip;
        }

        // A value between two arrows, with a far step before and after it when
        // one is given.
        public static TextMeshProUGUI Stepper(RectTransform row, string value, System.Action prev, System.Action next, float width = 220f, System.Action farPrev = null, System.Action farNext = null)
        {
            if (farPrev != null) Button(row, "<<", ButtonStyle.Secondary, farPrev, H, 62f);
            Button(row, "<", ButtonStyle.Secondary, prev, H, 56f);
            var shown = Label(row, value, 22f, Ink, TextAlignmentOptions.Center, true);
            // The value shrinks between 22 and 15 to stay inside its fixed width.
            shown.enableAutoSizing = true;
            shown.fontSizeMin = 15;
            shown.fontSizeMax = 22f;
            Ui.Size(shown, width, H);
            Button(row, ">", ButtonStyle.Secondary, next, H, 56f);
            if (farNext != null) Button(row, ">>", ButtonStyle.Secondary, farNext, H, 62f);
            return shown;
        }

        // A scrolling region. Returns the content rect, already laid out as a
        // vertical stack; children are added to it top to bottom.
        public static RectTransform Scroll(RectTransform area, float spacing = 4f)
        {
            var view = Ui.Rect(area, "View");
            Ui.Fill(view, 0f);
            view.gameObject.AddComponent<RectMask2D>();
            // A fully clear image so the viewport catches drags and wheel events for the
            // ScrollRect.
            view.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);

            var content = Ui.Rect(view, "Content");
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            Ui.VStack(content, spacing, 0, TextAnchor.UpperLeft);
            // Content grows with its children vertically; with the top pivot it extends downward
            // from the viewport's top.
            Ui.FitContent(content, false, true);

            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // One wheel notch scrolls about one standard row height.
            scroll.scrollSensitivity = H;
            return content;
        }

        // A small coloured circle, for stat rows and legends.
        public static Image Dot(Transform parent, Color colour, float size = 18f)
        {
            var rt = Ui.Rect(parent, "Dot");
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = Ui.Circle;
            img.color = colour;
            img.raycastTarget = false;
            Ui.Size(img, size, size);
            return img;
        }
    }
}
