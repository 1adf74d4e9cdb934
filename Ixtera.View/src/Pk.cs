using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Ixtera.Sim;

namespace Ixtera.View
{
    /// <summary>The panel language: every panel is laid out on a 1920x1080 virtual canvas with the GUI Pro Kit
    ///  UI pieces. Coordinates are canvas pixels from the top-left (right/down positive).</summary>
    public static class Pk
    {
        public const string INK = "#341B19", SOFT = "#8B5C45", BLUE = "#2F6FD0", GREEN = "#2E8B2E",
                            RED = "#C83A3A", ORANGE = "#C25A1C";
        public static readonly Color Ink = UiTheme.Hex("341B19"), Soft = UiTheme.Hex("8B5C45"), Blue = UiTheme.Hex("2F6FD0"),
                                     Green = UiTheme.Hex("2E8B2E"), Red = UiTheme.Hex("C83A3A"), Orange = UiTheme.Hex("C25A1C"), White = Color.white;

        public static World W => WorldSession.World;
        public static int Me => WorldSession.Me;

        /// <summary>The graded frame of a milestone line (GUI Pro Kit ItemFrame_01_Normal_*): yellow for 0,
        ///  then red, blue, green and plum for 1 to 4.</summary>
        public static string LineFrame(int type) => type == 4 ? "ItemFrame_01_Normal_Plum" : type == 3 ? "ItemFrame_01_Normal_Green" : type == 2 ? "ItemFrame_01_Normal_Blue" : type == 1 ? "ItemFrame_01_Normal_Red" : "ItemFrame_01_Normal_Yellow";

        /// <summary>A piece spawned and placed with a top-left at (x,y) 1920x1080-canvas pixels.</summary>
        public static RectTransform Piece(Transform parent, string prefab, float x, float y, float w, float h, string text = null, float textSize = 0f)
        {
            var rt = Gui.Spawn(prefab, parent);
            Gui.TopLeft(rt, x, y, w, h);
            if (text != null)
            {
                var t = Gui.SetText(rt, text);
                if (t != null)
                {
                    // Button labels get an inset of 12% of the height, capped at 10 px: a 48 px
                    // button gets 5.76 px, a 100 px one gets 10.
                    if (prefab.StartsWith("Button")) Ui.Fill(t.rectTransform, Mathf.Min(10, h * 0.12f));
                    t.enableAutoSizing = true; t.fontSizeMin = 10;
                    // Without an explicit size, the label tops out at 40% of the piece height: 74
                    // px high gives 30 (rounded from 29.6).
                    t.fontSizeMax = textSize > 0 ? textSize : Mathf.Round(h * 0.4f);
                    t.textWrappingMode = TextWrappingModes.NoWrap;
                    t.overflowMode = TextOverflowModes.Ellipsis;
                }
            }
            else
            {
                // a button piece without a label: blank its text slot
                var t = rt.GetComponentInChildren<TextMeshProUGUI>(true);
                if (t != null && prefab.StartsWith("Button")) t.text = "";
            }
            return rt;
        }

        /// <summary>A progress bar (GUI Pro Kit slider piece): value 0..1, label over it.</summary>
        public static RectTransform Bar(Transform parent, string prefab, float x, float y, float w, float h, float value, string text)
        {
            var rt = Piece(parent, prefab, x, y, w, h);
            var sl = rt.GetComponent<Slider>();
            if (sl != null) { sl.interactable = false; sl.minValue = 0; sl.maxValue = 1; sl.value = Mathf.Clamp01(value); }
            var t = rt.GetComponentInChildren<TextMeshProUGUI>(true);
            if (t != null)
            {
                t.text = text ?? "";
                t.enableAutoSizing = true; t.fontSizeMin = 10; t.fontSizeMax = Mathf.Max(12, h * 0.6f);
            }
            return rt;
        }

        /// <summary>A fitting text block at (x,y) in canvas pixels: rich text, colour, aligned, optionally
        ///  in the numbers face. The size shrinks to fit the box.</summary>
        public static TextMeshProUGUI Text(Transform parent, string rich, float x, float y, float w, float h,
            float size = 28f, Color? colour = null, TextAlignmentOptions align = TextAlignmentOptions.Left,
            bool wrap = false, bool outline = false, bool numbers = false, bool bold = false)
        {
            var t = Gui.Text(parent, rich, size, colour ?? Ink, align, numbers, outline, bold);
            Gui.TopLeft(t.rectTransform, x, y, w, h);
            t.enableAutoSizing = true;
            // The minimum never exceeds the requested size, so small text (under 12) does not get
            // auto-sized up.
            t.fontSizeMin = Mathf.Min(size, 12);
            t.fontSizeMax = size;
            t.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            t.overflowMode = wrap ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
            // an alignment without a vertical part is applied as given; a single line sits on the midline
            if (((int)align & 0xFF00) == 0) t.alignment = align;
            if (!wrap && align == TextAlignmentOptions.Left) t.alignment = TextAlignmentOptions.MidlineLeft;
            else if (!wrap && align == TextAlignmentOptions.Right) t.alignment = TextAlignmentOptions.MidlineRight;
            else if (!wrap && align == TextAlignmentOptions.Center) t.alignment = TextAlignmentOptions.Midline;
            return t;
        }

        /// <summary>A picture at (x,y), w x h canvas pixels; `shadow` tints it dark. A `gen:` prefix is
        ///  dropped; a name the picture set lacks falls back to the theme icon.</summary>
        public static Image Img(Transform parent, string name, float x, float y, float w, float h, bool shadow = false)
        {
            if (name != null && name.StartsWith("gen:")) name = name.Substring(4);
            var img = Gui.Picture(parent, name, Mathf.Max(w, h));
            // A picture the set lacks comes back disabled; then the theme icon is tried, and the
            // picture stays hidden if that also has nothing.
            if (!img.enabled && Ui.Theme != null) { img.sprite = Ui.Theme.Icon(name); img.enabled = img.sprite != null; }
            Gui.TopLeft(img.rectTransform, x, y, w, h);
            if (shadow) img.color = new Color(0.15f, 0.15f, 0.2f, 0.55f);
            return img;
        }

        /// <summary>The portrait of a unit (GUI Pro Kit UnitCamp portrait); without one, the troop icon of its type.
        ///  Nothing found leaves the picture hidden.</summary>
        public static Image Unit(Transform parent, PawnDef d, float x, float y, float w, float h, bool shadow = false)
        {
            var go = Ui.Rect(parent, "Unit");
            var img = go.gameObject.AddComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            img.sprite = d != null ? UnitShot.Of(d) : null;
            // The troop icon is only a fallback when the unit has no portrait and the Pro sprite
            // set is loaded.
            if (img.sprite == null && d != null && Gui.Pro != null) img.sprite = Gui.Pro.Sprite(WorldView.TroopIcon(d.Type));
            img.enabled = img.sprite != null;
            Gui.TopLeft(go, x, y, w, h);
            if (shadow) img.color = new Color(0.15f, 0.15f, 0.2f, 0.55f);
            return img;
        }

        /// <summary>A GUI Pro Kit button with a label, at (x,y) sized w x h.
        ///  Disabled buttons grey out and hold no hits.</summary>
        public static UiButton Button(Transform parent, string prefab, string label, float x, float y, float w, float h,
            Action onClick, bool disabled = false, string why = null, string tip = null, float size = 0f)
        {
            var rt = Piece(parent, prefab, x, y, w, h, label ?? "", size > 0 ? size : Mathf.Round(h * 0.4f));
            var b = Gui.Pressable(rt, onClick);
            if (disabled) Off(b, why);
            if (tip != null) Tip(rt, tip);
            return b;
        }

        /// <summary>A button that is one picture.</summary>
        public static UiButton IconButton(Transform parent, string prefab, string icon, float x, float y, float w, float h,
            Action onClick, string tip = null)
        {
            var b = Button(parent, prefab, "", x, y, w, h, onClick, false, null, tip);
            if (icon != null) Img(b.transform, icon, w * 0.18f, h * 0.18f, w * 0.64f, h * 0.64f).raycastTarget = false;
            return b;
        }

        /// <summary>Greys out a button so it does not look clickable, and holds the taps (`why` is the reason).</summary>
        public static void Off(UiButton b, string why)
        {
            b.Interactable = false;
            b.Why = why;
            var cg = b.GetComponent<CanvasGroup>(); if (cg == null) cg = b.gameObject.AddComponent<CanvasGroup>(); cg.alpha = 0.5f;
        }

        /// <summary>A plain tap target over a rect.</summary>
        public static UiButton Tap(RectTransform rt, Action onClick) => Gui.Pressable(rt, onClick);

        /// <summary>The tooltip shown over a piece on hover.</summary>
        public static void Tip(RectTransform rt, string words)
        {
            var tip = rt.gameObject.GetComponent<PkTip>(); if (tip == null) tip = rt.gameObject.AddComponent<PkTip>();
            tip.Words = words;
        }

        /// <summary>A cost line: resource icons with amounts (red where short), or "free" when empty.</summary>
        public static RectTransform Cost(Transform parent, int[] cost, float x, float y, float h, float size = 26f,
            Realm have = null, long ms = -1)
        {
            var row = Gui.TopLeft(Ui.Rect(parent, "Cost"), x, y, 1400, h);
            Ui.HStack(row, 8, 0, TextAnchor.MiddleLeft);
            row.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
            bool any = false;
            // Only the first 16 cost slots are read, however long the array is; a null array
            // counts as no cost.
            for (int ki = 0; cost != null && ki < Res.Count && ki < cost.Length; ki++)
            {
                // Zero and negative amounts are skipped, so a cost of all zeros shows as "free"
                // (when no time is given).
                if (cost[ki] <= 0) continue;
                any = true;
                Ui.Size(Gui.Picture(row, WorldView.CostIconOf(ki), size + 4), size + 4, size + 4);
                // An amount turns red only when a realm is given and holds less of that resource
                // than the cost.
                var n = Gui.Text(row, cost[ki].ToString("N0"), size, have != null && have.Amount(ki) < cost[ki] ? Red : Ink,
                    TextAlignmentOptions.Left, true);
                n.textWrappingMode = TextWrappingModes.NoWrap;
                Ui.Size(n, n.preferredWidth + 8, h);
            }
            // "free" is shown only when there is no time part, so a zero-cost step with a duration
            // shows just the clock.
            if (!any && ms < 0)
            {
                var f = Gui.Text(row, "free", size, Soft, TextAlignmentOptions.Left, false);
                Ui.Size(f, f.preferredWidth + 8, h);
            }
            if (ms >= 0)
            {
                Ui.Size(Gui.Picture(row, "Item_Clock_01_Gold", size + 4), size + 4, size + 4);
                var tx = Gui.Text(row, Clock(ms), size, Ink, TextAlignmentOptions.Left, true);
                tx.textWrappingMode = TextWrappingModes.NoWrap;
                Ui.Size(tx, tx.preferredWidth + 8, h);
            }
            return row;
        }

        public static string Clock(long ms)
        {
            // Milliseconds round up to whole seconds and negatives clamp to zero, so 1 ms shows
            // "0:01" and 3,661,000 ms shows "1:01:01"; below an hour the minutes are not
            // zero-padded, as in "5:07".
            long s = Math.Max(0, (ms + 999) / 1000);
            long h = s / 3600, m = s % 3600 / 60;
            return (h > 0 ? h + ":" + m.ToString("00") : m.ToString()) + ":" + (s % 60).ToString("00");
        }

        /// <summary>Richtext helpers.</summary>
        public static string C(string hex, string text) => "<color=" + hex + ">" + text + "</color>";
        public static string B(string text) => "<b>" + text + "</b>";

        /// <summary>The demolish button (Button_02_Red, GUI Pro Kit): a tap asks for confirmation first.</summary>
        public static void DemolishButton(Popup p, Transform parent, float x, float y, int cell, string name, int level,
            string loses = null, string keeps = null, float w = 200)
        {
            Button(parent, "Button_02_Red", "Demolish", x, y, w, 48, () =>
            {
                Demolish(p, cell, name, level, loses, keeps);
            }, false, null, "Demolish and rebuild from Lv.1 (asks first: it can't be undone)", 22);
        }

        /// <summary>The demolish confirmation, on the modal: says what is lost and kept, and that it can't be undone.</summary>
        public static void Demolish(Popup p, int cell, string name, int level, string loses = null, string keeps = null)
        {
            p.Modal(940, 470, 300, "Demolish?", box =>
            {
                string t = $"The <b>{name} Lv.{level}</b> is demolished <b><color={RED}>and its levels are lost</color></b>. The plot is left empty: anything can be built there again from Lv.1.";
                if (loses != null) t += "\n" + loses;
                if (keeps != null) t += "\n" + C(GREEN, keeps);
                t += "\n\n<b><color=" + RED + ">This can't be undone.</color></b>";
                Text(box, t, 44, 70, 852, 260, 25, null, TextAlignmentOptions.Left, wrap: true);
                Button(box, "Button_02_Brown", "Cancel", 44, 358, 260, 74, p.CloseModal, false, null, null, 28);
                Button(box, "Button_02_Red", "Demolish", 536, 358, 360, 74, () =>
                {
                    // The modal closes before the command runs, so a refusal toast shows over the
                    // popup, which stays open; only a successful demolish closes the whole popup.
                    p.CloseModal();
                    // Like Popup.Do, this stamps the command with the local player.
                    string err = WorldSession.Do(new Command { Kind = CommandKind.Demolish, A = cell, Player = Me });
                    if (err != null) p.Toast("Can't: " + err, true); else { p.Toast(name + " demolished"); p.Close(); }
                }, false, null, null, 28);
            });
        }
    }

    /// <summary>Hover -> a tooltip box a little above the piece.
    ///  Self-cleaning: the tooltip goes when the cursor leaves or the piece is disabled or destroyed.</summary>
    public sealed class PkTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Words;
        private RectTransform tip;

        public void OnPointerEnter(PointerEventData e)
        {
            // One tooltip per piece: a second enter while one is shown does nothing, and empty
            // words show no tip.
            if (tip != null || string.IsNullOrEmpty(Words)) return;
            var canvas = GetComponentInParent<Canvas>()?.rootCanvas;
            if (canvas == null) return;
            tip = Ui.Rect(canvas.transform, "Tip");
            var corners = new Vector3[4];
            ((RectTransform)transform).GetWorldCorners(corners);
            tip.pivot = new Vector2(0.5f, 0);
            // The tip's bottom-centre pivot sits at the middle of the piece's top edge (corners 1
            // and 2 are top-left and top-right), then lifts 8 px.
            tip.position = (corners[1] + corners[2]) * 0.5f;
            tip.anchoredPosition += new Vector2(0, 8);
            var bg = tip.gameObject.AddComponent<Image>();
            bg.color = new Color(0.12f, 0.09f, 0.08f, 0.92f);
            bg.raycastTarget = false;
            var t = Gui.Text(tip, Words, 22, Color.white, TextAlignmentOptions.Center);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            // The tip grows with the text plus 14 px each side but is capped at 900 px; longer
            // words are cut, as wrapping is off.
            float w = Mathf.Min(900, t.preferredWidth + 28);
            tip.sizeDelta = new Vector2(w, 42);
            Ui.Fill(t.rectTransform, 4);
        }

        public void OnPointerExit(PointerEventData e)
        {
            if (tip != null) Destroy(tip.gameObject);
            tip = null;
        }

        private void OnDisable() { if (tip != null) Destroy(tip.gameObject); tip = null; }
        /// <summary>
        /// On destroy only the tip object goes; the field need not be cleared since the component
        /// is gone.
        /// </summary>
        private void OnDestroy() { if (tip != null) Destroy(tip.gameObject); }
    }

    /// <summary>A GUI Pro Kit popup panel centred over a dim backdrop: a 1920x1080 virtual stage scaled to the
    ///  screen, taps on the backdrop or the X close it, 'draw' lays the content on a fresh box after every
    ///  change (use Get/Set for panel state).</summary>
    public sealed class Popup : MonoBehaviour
    {
        public static Popup Current { get; private set; }
        public static bool IsOpen => Current != null;
        public static event Action Closed;

        public RectTransform Stage, Box;
        public int Cell = -1;
        public float Every = 1;
        public readonly Dictionary<string, int> State = new Dictionary<string, int>();
        private Action<Popup> draw;
        private Action<RectTransform> modalDraw;
        private float redrawAt;
        private RectTransform modalLayer, toastRt;
        private float toastUntil;
        private float boxX, boxY, boxW, boxH;
        private string title;
        private float titleW;
        private Canvas canvas;
        private float mW, mH, mY;
        private string mTitle;

        public int Get(string key, int fallback = 0) => State.TryGetValue(key, out int v) ? v : fallback;
        public void Set(string key, int v) { State[key] = v; Redraw(); }

        /// <summary>Opens the panel: box at (x,y), w x h, with the GUI Pro Kit title bar over it 'titleWidth' wide.</summary>
        public static Popup Open(string title, float x, float y, float w, float h, Action<Popup> draw, int cell = -1, float titleWidth = 620)
        {
            // Only one popup lives at a time: opening another closes the current one first, and
            // that raises Closed before the new panel is set as Current.
            CloseAll();
            var canvas = Ui.Canvas("Popup " + title, 200);
            var p = canvas.gameObject.AddComponent<Popup>();
            p.canvas = canvas;
            p.draw = draw;
            p.title = title;
            p.titleW = titleWidth;
            p.Cell = cell;
            p.boxX = x; p.boxY = y; p.boxW = w; p.boxH = h;
            var root = (RectTransform)canvas.transform;
            var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim");
            Ui.Fill(dim.rectTransform);
            dim.GetComponent<Image>().raycastTarget = true;
            Gui.Pressable(dim.rectTransform, p.Close);
            Tween.Fade(dim.rectTransform, 1, 0.2f);
            p.Stage = Ui.At(Ui.Rect(root, "Stage"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(1920, 1080));
            // The stage only scales down to fit narrower canvases, never up: at a 1280-wide canvas
            // k is 0.667, at 2560 it stays 1.
            float k = Mathf.Min(ScreenFit.CanvasWidth / 1920f, 1);
            p.Stage.localScale = new Vector3(k, k, 1);
            Current = p;
            p.Redraw();
            if (p.Box != null) Tween.PopIn(p.Box);
            return p;
        }

        public static void CloseAll()
        {
            if (Current != null) Current.Close();
        }

        public void Close()
        {
            if (Current == this) Current = null;
            // Destroy is deferred to the end of the frame, so Closed fires while this panel's
            // objects still exist; Current is already null by then, so a handler that checks
            // IsOpen sees no panel.
            if (this != null && gameObject != null) Destroy(gameObject);
            Closed?.Invoke();
        }

        /// <summary>Redraws the content (box + title bar) on a fresh box: call after changing any state.</summary>
        public void Redraw()
        {
            if (Stage == null) return;
            // Each redraw pushes the next periodic refresh a full 'Every' seconds ahead, so a Set
            // or Do also resets the refresh timer. With Every = 1, a Set at 10.4 s moves the next
            // refresh from 11.0 s to 11.4 s.
            redrawAt = Time.unscaledTime + Every;
            // The whole box is rebuilt on every redraw, so any reference the draw callback kept to
            // an old child is stale after it; panel state has to live in State, not in the pieces.
            if (Box != null) Destroy(Box.gameObject);
            Box = Gui.TopLeft(Ui.Rect(Stage, "Box"), boxX, boxY, boxW, boxH);
            // The box goes below the dim's siblings' later additions (modal layer, toast), which
            // are lifted back on top at the end of the redraw.
            Box.SetSiblingIndex(0);
            Pk.Piece(Box, "Popup_Box_02_DecoLine_Basic", 0, 0, boxW, boxH);
            // a clear image over the box's own rect, so taps on the box don't reach the dim
            Box.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            // An exception in the panel's draw is logged and the frame still gets its title bar
            // and close button, so a broken panel can always be closed.
            try { draw?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
            if (title != null)
                Pk.Piece(Box, "Title_01_NoDeco_Tangerine", (boxW - titleW) / 2, -50, titleW, 100, title,
                    title.Length > 18 ? 36 : 46);
            Pk.Button(Box, "Button_Close_Circle_01", "", boxW - 82, -28, 100, 100, Close);
            // The modal is drawn again after the box so its content stays up to date with the
            // panel state and keeps covering the fresh box.
            if (modalLayer != null) { modalLayer.SetAsLastSibling(); if (modalDraw != null) DrawModal(); }
            if (toastRt != null) toastRt.SetAsLastSibling();
        }

        public void SetTitle(string t) { title = t; }

        /// <summary>A second GUI Pro Kit panel stacked over this one (darker dim): 'drawBox' lays the box
        ///  content on a fresh box each redraw. Used for confirm dialogs over a popup.</summary>
        public void Modal(float w, float h, float y, string boxTitle, Action<RectTransform> drawBox)
        {
            CloseModal();
            mW = w; mH = h; mY = y; mTitle = boxTitle;
            modalDraw = drawBox;
            modalLayer = Gui.TopLeft(Ui.Rect(Stage, "Modal"), 0, 0, 1920, 1080);
            DrawModal();
        }

        private void DrawModal()
        {
            // Destroy is deferred, so the old children still count until the end of the frame; the
            // new dim and box are added after them and sit on top.
            for (int i = modalLayer.childCount - 1; i >= 0; i--) Destroy(modalLayer.GetChild(i).gameObject);
            var dim = Gui.Block(modalLayer, new Color(0.08f, 0.05f, 0.04f, 0.72f), "Dim");
            // The modal dim reaches 2000 canvas pixels beyond each edge of the 1920x1080 stage, so
            // it still covers the screen when the stage is scaled below 1 or the screen is wider
            // than 16:9.
            Gui.TopLeft(dim.rectTransform, -2000, -2000, 1920 + 4000, 1080 + 4000);
            dim.GetComponent<Image>().raycastTarget = true;
            // A tap on the modal dim closes only the modal, leaving the popup under it open.
            Gui.Pressable(dim.rectTransform, CloseModal);
            var box = Gui.TopLeft(Ui.Rect(modalLayer, "Box"), (1920 - mW) / 2, mY, mW, mH);
            Pk.Piece(box, "Popup_Box_02_DecoLine_Basic", 0, 0, mW, mH);
            box.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            // modalDraw is not null-checked here; DrawModal is only called from Modal, right after
            // it is set, or from Redraw when it is non-null.
            try { modalDraw(box); } catch (Exception e) { Debug.LogException(e); }
            if (mTitle != null)
                Pk.Piece(box, "Title_01_NoDeco_Tangerine", (mW - 560) / 2, -50, 560, 100, mTitle,
                    mTitle.Length > 16 ? 34 : 40);
        }

        public bool ModalOpen => modalLayer != null;

        public void CloseModal()
        {
            if (modalLayer != null) Destroy(modalLayer.gameObject);
            modalLayer = null;
            modalDraw = null;
        }

        /// <summary>A short notice at the bottom of the stage (red when bad), gone after a few seconds.</summary>
        public void Toast(string words, bool bad = false)
        {
            if (toastRt != null) Destroy(toastRt.gameObject);
            toastRt = Gui.TopLeft(Ui.Rect(Stage, "Toast"), 460, 990, 1000, 56);
            var bg = toastRt.gameObject.AddComponent<Image>();
            bg.color = bad ? new Color(0.62f, 0.16f, 0.14f, 0.95f) : new Color(0.12f, 0.09f, 0.08f, 0.92f);
            bg.raycastTarget = false;
            var t = Gui.Text(toastRt, words, 26, Color.white, TextAlignmentOptions.Center);
            Ui.Fill(t.rectTransform, 6);
            t.enableAutoSizing = true; t.fontSizeMin = 14; t.fontSizeMax = 26;
            toastUntil = Time.unscaledTime + 2.8f;
        }

        /// <summary>A World command by the player's hand; the reason when it is refused (shown as a toast).</summary>
        public string Do(Command c, string done = null)
        {
            // The command is always stamped with the local player, overriding whatever Player the
            // caller set.
            c.Player = Pk.Me;
            string err = WorldSession.Do(c);
            if (err != null) Toast("Can't: " + err, true);
            else if (done != null) Toast(done);
            // The panel redraws whether the command was accepted or refused, so it shows the world
            // after the attempt.
            Redraw();
            return err;
        }

        private void Update()
        {
            if (toastRt != null && Time.unscaledTime > toastUntil) { Destroy(toastRt.gameObject); toastRt = null; }
            // Escape closes the modal first when one is open, and only the popup otherwise; the
            // return skips the refresh on the frame the panel may be going away.
            if (Keys.Down(KeyCode.Escape)) { if (modalLayer != null) CloseModal(); else Close(); return; }
            // A non-positive Every turns the periodic refresh off; the panel then redraws only on
            // Set, Do or an explicit Redraw.
            if (Every > 0 && Time.unscaledTime >= redrawAt) Redraw();
            // The popup closes itself when the world session has ended.
            if (WorldSession.World == null) Close();
        }
    }
}
