/*
 * Builds a full-screen battle result overlay entirely from code at runtime. Show makes a root
 * under the given parent, attaches this component and calls Build. Build lays out a dimmed
 * backdrop, a scaled 1920x1080 frame, art and a ribbon for the outcome, the log and place lines, a
 * centred row of reward cards and two buttons, each with its own delayed tween. A static counter
 * of enabled instances backs IsOpen. A victory also attaches the nested Confetti component, which
 * spawns paper pieces and moves them itself each frame using unscaled time.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    // The battle screen: a ribbon dropping in, a sunburst turning, counts running up,
    // then two buttons. Nothing here is waiting on the player.
    public sealed class BattleResult : MonoBehaviour
    {
        /// <summary>
        /// Victory and Defeat each get art and a ribbon; Over, the fallback branch in Build, gets
        /// only a light-brown ribbon.
        /// </summary>
        public enum Outcome { Victory, Defeat, Over }

        /// <summary>
        /// A card holds either Text, shown as-is, or Value, counted up from "0" only when Text is
        /// null.
        /// </summary>
        public struct Tile
        {
            public string Icon;
            public string Caption;
            public string Text;     // shown as-is when set
            public int Value;       // otherwise counted up from zero

            public Tile(string icon, string caption, int value, string text = null)
            {
                Icon = icon;
                Caption = caption;
                Value = value;
                Text = text;
            }
        }

        /// <summary>
        /// Static, so it is shared by every result screen: OnEnable adds one and OnDisable removes
        /// one, and IsOpen stays true while any instance is enabled.
        /// </summary>
        static int open;
        public static bool IsOpen => open > 0;

        /// <summary>
        /// Set only for a victory whose sunburst sprite exists; otherwise it stays null and Update
        /// does nothing.
        /// </summary>
        RectTransform rays;
        /// <summary>
        /// The caller's callback for the Stay choice, run by Close.
        /// </summary>
        Action stay;

        void OnEnable() { open++; }
        void OnDisable() { open--; }

        /// <summary>
        /// stay is stored before Build, so the Stay button can reach it through Close; toMap goes
        /// straight to the green button.
        /// </summary>
        public static BattleResult Show(Transform parent, Outcome outcome, string place,
            string line, IList<Tile> tiles, Action toMap, Action stay)
        {
            var root = Ui.Rect(parent, "Battle result");
            Ui.Fill(root, 0);
            var self = root.gameObject.AddComponent<BattleResult>();
            self.stay = stay;
            self.Build(outcome, place, line, tiles, toMap);
            return self;
        }

        void Build(Outcome outcome, string place, string line, IList<Tile> tiles, Action toMap)
        {
            var whole = (RectTransform)transform;

            var dim = Gui.Block(whole, new Color(0.07f, 0.075f, 0.1f, 0.78f), "Dimmed").rectTransform;
            Ui.Fill(dim, 0);
            // As a raycast target, the dim layer catches clicks so they never reach what lies
            // behind the overlay.
            dim.GetComponent<Image>().raycastTarget = true;
            Tween.Fade(dim, 1, 0.35f);

            // Everything sits on a 1920x1080 canvas that is scaled to fit the screen.
            var frame = Ui.At(Ui.Rect(whole, "Frame"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(1920f, 1080));
            // The frame shrinks until 1400 units, the width of the text rows, fit inside the
            // canvas with 32 to spare. A canvas width of 1000 gives 968/1400, about 0.69; any
            // width of 1432 or more gives 1.
            float fit = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / 1400f);
            frame.localScale = new Vector3(fit, fit, 1f);

            if (outcome == Outcome.Victory)
            {
                // Both a missing Gui.Pro and a missing sprite skip the sunburst.
                if (Gui.Pro?.Sprite("Effect_Light_01_512") != null)
                {
                    var sun = Gui.Picture(frame, "Effect_Light_01_512", 760f);
                    sun.color = new Color(1f, 1f, 0.37f, 0.28f);
                    rays = Gui.TopLeft(sun.rectTransform, 580f, -50f, 760f, 760f);
                    Tween.Fade(sun, 1f, 0.6f, 0.15f);
                }
                var art = Gui.Picture(frame, "Illust_Victory", 670f);
                var artRt = Gui.TopLeft(art.rectTransform, 625f, 150f, 670f, 271f);
                // LerpUnclamped lets the OutBack overshoot carry the scale past 1 before it
                // settles.
                Tween.To(artRt, 0.55f, k => artRt.localScale = Vector3.one * Mathf.LerpUnclamped(0.3f, 1f, k),
                    Ease.OutBack, 0.1f);
                Ribbon(frame, "Title_01_NoDeco_Tangerine", "VICTORY", 360f);
                gameObject.AddComponent<Confetti>();
            }
            else if (outcome == Outcome.Defeat)
            {
                var dust = Gui.Picture(frame, "Illust_Lose", 406f);
                var dustRt = Gui.TopLeft(dust.rectTransform, 757f, 140f, 406f, 236f);
                // Captured after placement, so both tweens offset from the resting spot and end
                // there.
                Vector2 home = dustRt.anchoredPosition;
                // Drops in from above, then shakes side to side, dying away.
                Tween.To(dustRt, 0.45f, k => dustRt.anchoredPosition = home + new Vector2(0, 260f * (1 - k)),
                    Ease.InCubic, 0.1f, () =>
                    {
                        // Runs once the drop has finished: 14*sin(6πk)*(1-k) gives three full
                        // swings that shrink to zero at k=1. At k=1/12 the offset is about 12.8.
                        Tween.To(dustRt, 0.4f, k =>
                            dustRt.anchoredPosition = home + new Vector2(14f * Mathf.Sin(k * Mathf.PI * 6f) * (1 - k), 0f),
                            Ease.Linear);
                    });
                Tween.Fade(dust, 1f, 0.25f, 0.1f);
                Ribbon(frame, "Title_01_NoDeco_Navy", "DEFEAT", 380f);
            }
            else
            {
                Ribbon(frame, "Title_01_NoDeco_LightBrown", "BATTLE OVER", 330f);
            }

            // The log, place and "Results" rule fade in at 0.45, 0.5 and 0.5 seconds, after the
            // ribbon starts at 0.3.
            var log = Gui.Text(frame, line, 34f, Color.white, TextAlignmentOptions.Center, false, true);
            Gui.TopLeft(log.rectTransform, 260f, 480f, 1400f, 50f);
            Tween.Fade(log, 1f, 0.35f, 0.45f);

            var where = Gui.Text(frame, place, 28f, new Color(1, 1, 1, 0.75f), TextAlignmentOptions.Center);
            Gui.TopLeft(where.rectTransform, 260f, 530f, 1400f, 38f);
            Tween.Fade(where, 1f, 0.35f, 0.5f);

            var ruleRt = Gui.TopLeft(Gui.Spawn("Title_LineDeco_01_s", frame), 736f, 572f, 448f, 102f);
            Gui.SetText(ruleRt, "Results");
            Tween.Fade(ruleRt, 1f, 0.3f, 0.5f);

            // The cards, in a row centred on the frame.
            float start = 960f - (tiles.Count * 170f + (tiles.Count - 1) * 28f) / 2f;
            // Cards are 170 wide with 28 between them, a stride of 198, and start centres the row
            // on x=960. With three tiles the row is 566 wide, so cards sit at 677, 875 and 1073.
            // An empty list draws no cards.
            for (int i = 0; i < tiles.Count; i++)
            {
                Tile tile = tiles[i];
                float x = start + i * 198f;
                var card = Gui.TopLeft(Gui.Spawn("GetItem_Reward", frame), x, 686f, 170f, 170f);
                var iconRt = Gui.Child(card, "Icon");
                // The Icon child is optional; the image is hidden when Gui.Pro or the sprite is
                // missing.
                if (iconRt != null)
                {
                    var image = iconRt.GetComponent<Image>();
                    image.sprite = Gui.Pro?.Sprite(tile.Icon);
                    image.enabled = image.sprite != null;
                    image.preserveAspect = true;
                    iconRt.anchoredPosition = new Vector2(0, 10);
                    iconRt.sizeDelta = new Vector2(112, 112);
                }
                // The count-up shares its 0.75+0.1i delay with the caption fade, so each card's
                // number and word appear together.
                var amount = Gui.SetText(card, tile.Text ?? "0");
                if (amount != null && tile.Text == null)
                {
                    Tween.CountUp(amount, tile.Value, v => v.ToString("N0"), 0.8f, 0.75f + i * 0.1f);
                }
                Tween.Bounce(card, 0.45f, 0.6f + i * 0.1f);

                var word = Gui.Text(frame, tile.Caption, 28f, new Color(1, 1, 1, 0.85f),
                    TextAlignmentOptions.Center);
                // Starts 20 further left and is 40 wider than the card, so the caption stays
                // centred under it.
                Gui.TopLeft(word.rectTransform, x - 20f, 862f, 210f, 36f);
                Tween.Fade(word, 1f, 0.3f, 0.75f + i * 0.1f);
            }

            // Two ways out, side by side. Nothing times out and nothing is forced.
            var back = Gui.TopLeft(Gui.Spawn("Button_02_Green", frame), 590f, 926f, 360f, 120f);
            // Both labels go through FitLabel so longer words shrink to fit instead of wrapping.
            FitLabel(Gui.SetText(back, "To the map"));
            Gui.Pressable(back, toMap);
            var wait = Gui.TopLeft(Gui.Spawn("Button_02_Blue", frame), 970f, 926f, 360f, 120f);
            FitLabel(Gui.SetText(wait, "Stay"));
            // Stay closes the overlay, and Close also runs the stay callback.
            Gui.Pressable(wait, Close);
            // The second button follows 0.08 seconds later; only the map button keeps pulsing.
            Tween.SlideIn(back, new Vector2(0, -60f), 0.4f, 1f);
            Tween.SlideIn(wait, new Vector2(0, -60f), 0.4f, 1.08f);
            Tween.Pulse(back, 0.035f, 1.6f);
        }

        /// <summary>
        /// Auto-sizing runs between 28 and the label's current size, with no wrapping.
        /// </summary>
        static void FitLabel(TMP_Text t)
        {
            if (t == null) return;
            t.enableAutoSizing = true;
            t.fontSizeMin = 28f;
            t.fontSizeMax = t.fontSize;
            t.textWrappingMode = TextWrappingModes.NoWrap;
        }

        // One ribbon per outcome, with its word written straight on it, stretched in.
        static void Ribbon(RectTransform frame, string prefab, string word, float y)
        {
            // At x 632 with width 656 the ribbon centres on 960, like the art, sunburst and text
            // rows.
            var ribbon = Gui.TopLeft(Gui.Spawn(prefab, frame), 632f, y, 656f, 115f);
            var text = Gui.SetText(ribbon, word);
            // The outline font, when there is one, for the big word.
            if (text != null)
            {
                var wordsPro = Gui.Pro;
                if (wordsPro != null && wordsPro.wordsOutline != null)
                {
                    text.font = wordsPro.wordsOutline;
                }
                text.color = Color.white;
                text.fontSize = 64f;
            }
            // Width grows from 0.1 over the whole tween, while height goes from 0.6 and reaches 1
            // at k=2/3. At k=0.5 the scale is 0.55 by 0.9.
            Tween.To(ribbon, 0.45f, k => ribbon.localScale = new Vector3(
                Mathf.LerpUnclamped(0.1f, 1f, k), Mathf.LerpUnclamped(0.6f, 1f, Mathf.Min(1f, k * 1.5f)), 1f),
                Ease.OutBack, 0.3f);
        }

        public void Close()
        {
            // The pop-out's callback destroys the object, while stay is called right away without
            // waiting for it.
            Tween.PopOut((RectTransform)transform, () => Destroy(gameObject), 0.2f);
            stay?.Invoke();
        }

        /// <summary>
        /// Driven by unscaled time, so it keeps turning when timeScale is 0: 14 degrees a second
        /// clockwise, about 25.7 seconds per turn.
        /// </summary>
        void Update()
        {
            // The sunburst turns slowly so it reads as light, not as a chore.
            if (rays != null) rays.localRotation = Quaternion.Euler(0f, 0f, -Time.unscaledTime * 14f);
        }

        // ----------------------------------------------------------------
        // A burst of little pieces of paper, a few colours, falling and drifting.
        sealed class Confetti : MonoBehaviour
        {
            static readonly Color[] Colours =
            {
                UiTheme.Hex("FFD84A"), UiTheme.Hex("8A7CF7"), UiTheme.Hex("F48BC6"),
                UiTheme.Hex("72E08A"), UiTheme.Hex("5EC8F2"), UiTheme.Hex("FF8A4C"),
            };

            sealed class Piece
            {
                public RectTransform Rt;
                public Vector2 Velocity;
                public float Spin, Sway, Phase, Flip;
            }

            readonly List<Piece> pieces = new List<Piece>();
            /// <summary>
            /// A fixed seed repeats the same sizes, colours and paths for the same order of calls.
            /// </summary>
            System.Random random = new System.Random(7);
            RectTransform layer;
            /// <summary>
            /// nextAt starts at zero, so the first Update already adds a trickle piece.
            /// </summary>
            float started, nextAt;

            void Start()
            {
                layer = Ui.Rect(transform, "Confetti");
                Ui.Fill(layer, 0);
                started = Time.unscaledTime;
                // Start fires the 70-piece burst; Update adds the trickle later.
                for (int i = 0; i < 70; i++) Add(true);
            }

            float R(float a, float b) => a + (float)random.NextDouble() * (b - a);

            /// <summary>
            /// Pieces are anchored to the top-left, so y is negative downward. Burst pieces start
            /// within 120 of the centre, 30% down, and fly up and out fast. Trickle pieces start
            /// anywhere across the width, 40 above the top, and drift slowly down.
            /// </summary>
            void Add(bool burst)
            {
                var paper = Gui.Block(layer, Colours[random.Next(Colours.Length)], "Piece").rectTransform;
                Vector2 size = layer.rect.size;
                paper.anchorMin = paper.anchorMax = new Vector2(0, 1);
                paper.sizeDelta = new Vector2(R(14f, 22f), R(22f, 34f));
                paper.anchoredPosition = burst
                    ? new Vector2(size.x * 0.5f + R(-120f, 120f), -size.y * 0.3f)
                    : new Vector2(R(0f, size.x), 40f);
                pieces.Add(new Piece
                {
                    Rt = paper,
                    Velocity = burst ? new Vector2(R(-900f, 900f), R(300f, 1100f)) : new Vector2(R(-40f, 40f), R(-60f, -20f)),
                    Spin = R(-360f, 360f),
                    Sway = R(30f, 90f),
                    Phase = R(0f, 6.28f),
                    Flip = R(2f, 6f),
                });
            }

            void Update()
            {
                // Clamping dt to 0.05 keeps a long frame from throwing pieces far in one step.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                float now = Time.unscaledTime;
                // A few more every so often, for the first six seconds.
                if (now - started < 6f && now >= nextAt) { nextAt = now + 0.08f; Add(false); }

                // Pieces 60 below the bottom edge are destroyed; walking backwards keeps RemoveAt
                // from skipping the next piece.
                float floor = -layer.rect.height - 60f;
                for (int i = pieces.Count - 1; i >= 0; i--)
                {
                    Piece piece = pieces[i];
                    // Gravity is 900 per second squared, and drag multiplies velocity by 1-2.2dt
                    // (0.89 at dt 0.05). The fall is capped at 260 a second.
                    piece.Velocity.y -= 900f * dt;
                    piece.Velocity *= 1f - 2.2f * dt;
                    piece.Velocity.y = Mathf.Max(piece.Velocity.y, -260f);
                    // Sway moves the position only and never enters the stored velocity, so it
                    // cannot build up.
                    float sway = Mathf.Sin(now * 2.5f + piece.Phase) * piece.Sway;
                    piece.Rt.anchoredPosition += new Vector2(piece.Velocity.x + sway, piece.Velocity.y) * dt;
                    piece.Rt.localRotation = Quaternion.Euler(0, 0, piece.Rt.localEulerAngles.z + piece.Spin * dt);
                    // Scaling the width by |cos| makes each piece look as if it flips over while
                    // it falls.
                    piece.Rt.localScale = new Vector3(Mathf.Abs(Mathf.Cos(now * piece.Flip + piece.Phase)), 1f, 1f);
                    if (piece.Rt.anchoredPosition.y < floor)
                    {
                        Destroy(piece.Rt.gameObject);
                        pieces.RemoveAt(i);
                    }
                }
            }
        }
    }
}
