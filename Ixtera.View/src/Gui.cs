using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixtera.View
{
    // The GUI Pro kit, worn by the game. Its prefabs stand in for the panels,
    // plates and frames, while every layout and flow above them is left as it is.
    public static class Gui
    {
        // The name a card's frame is given, so it can be found again.
        public const string CardFrame = "Pack frame";

        public static GuiPro Pro { get { return Ui.Theme != null ? Ui.Theme.gui : null; } }

        // A prefab from the kit, as a rect someone can parent and fill.
        public static RectTransform Spawn(string prefab, Transform parent)
        {
            var source = Pro != null ? Pro.Prefab(prefab) : null;
            // A missing kit or prefab still yields an empty rect, named with "(missing)", so
            // callers can lay out and parent into it.
            if (source == null) return Ui.Rect(parent, prefab + " (missing)");
            var obj = UnityEngine.Object.Instantiate(source, parent, false);
            obj.name = prefab;
            return (RectTransform)obj.transform;
        }

        // Anchored to the top-left corner, so the rect's size and its position
        // are two separate numbers and both of them can be trusted.
        public static RectTransform TopLeft(this RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Pivot is centred, so the position is offset by half the size: x=10, y=20, w=100,
            // h=40 puts the centre at (60, -40).
            rt.anchoredPosition = new Vector2(x + w / 2, -(y + h / 2));
            rt.sizeDelta = new Vector2(w, h);
            rt.localScale = Vector3.one;
            return rt;
        }

        public static RectTransform TopLeft(Transform t, float x, float y, float w, float h) => TopLeft((RectTransform)t, x, y, w, h);

        // A label in the kit's own type.
        public static TextMeshProUGUI Text(Transform parent, string text, float size, Color colour, TextAlignmentOptions align = TextAlignmentOptions.Left, bool numbers = false, bool outline = false, bool bold = false)
        {
            var t = Ui.Rect(parent, "Text").gameObject.AddComponent<TextMeshProUGUI>();
            var pro = Pro;
            if (pro != null) t.font = numbers ? (outline ? pro.numbersOutline : pro.numbers) : (outline ? pro.wordsOutline : pro.words);
            t.fontSize = size;
            t.color = colour;
            t.alignment = align;
            if (bold) t.fontStyle = FontStyles.Bold;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = true;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        // The text is the TMP child of whatever Button() put in front of you.
        public static TextMeshProUGUI SetText(RectTransform root, string text)
        {
            var t = root.GetComponentInChildren<TextMeshProUGUI>(true);
            if (t != null) t.text = text;
            return t;
        }

        // Direct child by name, for the parts a prefab is made of.
        public static RectTransform Child(RectTransform root, string path)
        {
            return root.Find(path) as RectTransform;
        }

        // Every child whose name is not in keep, hidden; the rest shown.
        public static void OnlyStates(RectTransform root, params string[] keep)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                // Matching is by exact name; children not listed are deactivated, including ones
                // already hidden.
                child.gameObject.SetActive(Array.IndexOf(keep, child.name) >= 0);
            }
        }

        // An icon from the kit at a square size, hidden when the kit has no
        // such sprite.
        public static Image Picture(Transform parent, string sprite, float size)
        {
            var rt = Ui.Rect(parent, "Icon " + sprite);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = Pro != null ? Pro.Sprite(sprite) : null;
            img.preserveAspect = true;
            img.raycastTarget = false;
            // Disabled, not blanked, so an absent sprite draws nothing instead of a white square.
            img.enabled = img.sprite != null;
            rt.sizeDelta = new Vector2(size, size);
            return img;
        }

        // A flat fill the shape of a rect.
        public static Image Block(Transform parent, Color colour, string name = "Block")
        {
            var img = Ui.Rect(parent, name).gameObject.AddComponent<Image>();
            img.color = colour;
            img.raycastTarget = false;
            return img;
        }

        private static Sprite upArrow;

        // GUI Pro has no arrow pointing up, so one is drawn once, with a dark
        // rim around it, and kept.
        public static Sprite UpArrow
        {
            get
            {
                if (upArrow != null) return upArrow;
                const int n = 64;
                var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color32[n * n];
                for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    // Sample at pixel centres so the shape is symmetric about the middle column.
                    float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                    // A head from 0.45 to 0.95 tall, and a shaft below it.
                    bool In(float px, float py, float grow)
                    {
                        // The head narrows linearly, 0.375 half-width at its base to zero at 0.95.
                        if (py >= 0.45f - grow && py <= 0.95f + grow) return Mathf.Abs(px - 0.5f) <= (0.95f - py) * 0.75f + grow;
                        return py >= 0.06f - grow && py < 0.45f + grow && Mathf.Abs(px - 0.5f) <= 0.11f + grow;
                    }
                    pixels[y * n + x] = In(u, v, 0f) ? new Color32(255, 255, 255, 255)
                        : In(u, v, 0.06f) ? new Color32(30, 30, 31, 255) : new Color32(0, 0, 0, 0);
                }
                tex.SetPixels32(pixels);
                tex.Apply();
                // Cached in a static so the texture is built only once per run.
                upArrow = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
                return upArrow;
            }
        }

        // The game's button, from the kit, with the label laid inside the plate
        // at a size that fits. Width <= 0 fits the text.
        public static UiButton Button(Transform parent, string label, ButtonStyle style, Action onClick, float height = 96f, float width = -1f)
        {
            var plate = style == ButtonStyle.Go ? "Button_02_Green"
                : style == ButtonStyle.Danger ? "Button_02_Red"
                : style == ButtonStyle.Gold ? "Button_02_Yellow"
                : style == ButtonStyle.Round ? "Button_02_Gray"
                : style == ButtonStyle.Secondary || style == ButtonStyle.Ghost ? "Button_02_OffWhite"
                : "Button_02_Blue";
            var root = Spawn(plate, parent);
            // Height is capped at 96, the kit plate's full size.
            var h = Mathf.Min(96f, height);
            var t = SetText(root, label);
            var w = width > 0f ? width : 180f;
            if (t != null)
            {
                t.fontSize = h * 0.4f;
                t.textWrappingMode = TextWrappingModes.NoWrap;
                // Fitted width is the measured label plus 64 of margin, never under 140 for short
                // buttons or 180 for tall ones.
                if (width <= 0f) w = Mathf.Max(h < 80 ? 140f : 180f, t.GetPreferredValues(label).x + 64f);
                else
                {
                    t.enableAutoSizing = true;
                    // A floor so a label on a narrow button shrinks only so far.
                    t.fontSizeMin = h * 0.24f;
                    t.fontSizeMax = h * 0.4f;
                    // Below height 70 the label is stretched over the plate with small insets and
                    // centred so it stays inside.
                    if (h < 70) { var tr = t.rectTransform; tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.offsetMin = new Vector2(8, 2); tr.offsetMax = new Vector2(-8, -2); t.alignment = TextAlignmentOptions.Center; }
                }
                // The quiet plates take the cards' own dark ink.
                if (style == ButtonStyle.Secondary || style == ButtonStyle.Ghost)
                {
                    if (Pro != null && Pro.words != null) t.font = Pro.words;
                    t.color = GuiPro.InkWarm;
                }
            }
            Ui.Size(root, w, h);
            return Pressable(root, onClick);
        }

        // One of a row of choices: the chosen one wears the blue plate.
        public static UiButton Option(Transform parent, string label, bool on, Action onClick)
        {
            return Button(parent, label, on ? ButtonStyle.Primary : ButtonStyle.Secondary, onClick, 80f);
        }

        // A bordered card: blocks stack from the top at the given width and
        // height adapts, with the kit's frame stretched behind them. frame is a
        // prefab in the kit.
        public static RectTransform Card(Transform parent, float width, string frame = "Popup_Box_02_DecoLine_Basic", int padX = 44, int padY = 36, float spacing = 16f)
        {
            var root = Ui.Rect(parent, "Card");
            root.sizeDelta = new Vector2(width, 0f);
            Ui.VStack(root, spacing, 0, TextAnchor.UpperLeft).padding = new RectOffset(padX, padX, padY, padY);
            Ui.FitContent(root, false, true);
            // A clear image on the root, so the whole card takes a press.
            root.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            var plate = Spawn(frame, root);
            plate.name = CardFrame;
            // The frame stretches behind the blocks instead of becoming the first stacked child.
            plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Ui.Fill(plate, 0f);
            return root;
        }

        // A text box on the kit's bordered plate, with a placeholder in faint
        // ink. Returns the InputField.
        public static InputField Field(Transform parent, string hint, string text = "", int limit = 0, bool secret = false)
        {
            var root = Spawn("BasicFrame_Rectangle_04_Border_Ivory", parent);
            Ui.Size(root, -1f, 78f);
            var img = root.gameObject.AddComponent<Image>();
            img.color = new Color(1, 1, 1, 0); // clear, for the field to target
            var input = root.gameObject.AddComponent<InputField>();
            // The text sits 16 inside the plate's edges.
            var pad = Ui.Rect(root, "Text area");
            Ui.Fill(pad, 16f);
            var input_text = Ui.Label(pad, "", 32, GuiPro.Ink, TextAnchor.MiddleLeft, false, false);
            Ui.Fill(input_text.rectTransform, 0f);
            input_text.supportRichText = false;
            var placeholder = Ui.Label(pad, hint, 32, GuiPro.InkFaint, TextAnchor.MiddleLeft, false, false);
            Ui.Fill(placeholder.rectTransform, 0f);
            input.textComponent = input_text;
            input.placeholder = placeholder;
            input.characterLimit = limit;
            input.targetGraphic = img;
            if (secret) input.contentType = InputField.ContentType.Password;
            input.customCaretColor = true;
            input.caretColor = GuiPro.Ink;
            input.caretWidth = 3;
            input.caretBlinkRate = 0.9f;
            input.selectionColor = new Color(0.98f, 0.79f, 0.2f, 0.45f);
            // Keeps the platform's own input box hidden on mobile.
            input.shouldHideMobileInput = true;
            root.gameObject.AddComponent<TextPointer>();
            // Set last so the text and placeholder components are wired before content is
            // assigned; null becomes empty.
            input.text = text ?? "";
            return input;
        }

        // Makes any panel or plate root clickable: a clear image to catch the
        // press where it has none, a UiButton, and a CanvasGroup for the whole.
        public static UiButton Pressable(RectTransform root, Action onClick)
        {
            // The first image anywhere below, including inactive ones, is treated as the
            // background.
            var bg = root.GetComponentInChildren<Image>(true);
            if (root.GetComponent<Image>() == null)
            {
                var cover = root.gameObject.AddComponent<Image>();
                cover.color = new Color(1, 1, 1, 0);
                // Only when nothing below had an image does the clear cover become the background.
                bg = bg != null ? bg : cover;
            }
            var ub = root.gameObject.AddComponent<UiButton>();
            ub.Background = bg;
            ub.OnClick = onClick;
            ub.TmpText = root.GetComponentInChildren<TextMeshProUGUI>(true);
            ub.Whole = root.GetComponent<CanvasGroup>();
            // A CanvasGroup is reused if present, so calling this twice on one root does not add a
            // second.
            if (ub.Whole == null) ub.Whole = root.gameObject.AddComponent<CanvasGroup>();
            return ub;
        }
    }
    // Over a text box the pointer turns into the text cursor, and back when it
    // leaves or the box goes.
    public sealed class TextPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private static Texture2D beam;
        private bool over;

        public void OnPointerEnter(PointerEventData e)
        {
            over = true;
            Cursor.SetCursor(Beam, new Vector2(8, 16), CursorMode.Auto);
        }

        public void OnPointerExit(PointerEventData e) { Leave(); }

        private void OnDisable() { Leave(); }

        private void Leave()
        {
            if (!over) return;
            over = false;
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        // An I-beam in the kit's ink with a light rim, so it shows on any plate;
        // drawn once and kept.
        private static Texture2D Beam
        {
            get
            {
                if (beam != null) return beam;
                const int w = 16, h = 32;
                beam = new Texture2D(w, h, TextureFormat.RGBA32, false);
                var pixels = new Color32[w * h];
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    // The stem runs down the middle, with a bar across its top and foot.
                    bool In(int grow) => Mathf.Abs(x - 7.5f) <= 1 + grow && y >= 3 - grow && y <= h - 4 + grow
                        || Mathf.Abs(x - 7.5f) <= 5 + grow && (Mathf.Abs(y - 3) <= grow || Mathf.Abs(y - (h - 4)) <= grow);
                    pixels[y * w + x] = In(0) ? (Color32)GuiPro.Ink : In(1) ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
                }
                beam.SetPixels32(pixels);
                beam.Apply();
                return beam;
            }
        }
    }
}
