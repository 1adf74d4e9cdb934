/*
 * Builds a full-screen picker of four soldier classes on a canvas of its own, opened for the first
 * troop by Show or for a Story Mode restart by ShowRestart. Both go through Build, which closes
 * any picker already open, starts the selection on the profile's commander hero and creates the
 * canvas. Build then calls Draw, which wipes and repaints every child. A card press stores the
 * pick in static state and calls Draw again with the same arguments, so the page is rebuilt whole.
 * Confirming closes the canvas and hands the picked id, plus the typed password on a restart, to
 * the caller's callback.
 */
using System;
using Ixtera.Sim;
using TMPro;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Ixtera.View
{
    /// <summary>The soldier choice: on the very first launch, and when beginning Story Mode again.</summary>
    public static class HeroChoice
    {
        /// <summary>
        /// Each entry pairs a class id, which is passed to World.StartKind and Heroes.Get, with its
        /// card blurb; array order is the left-to-right order of the cards.
        /// </summary>
        static readonly (int, string)[] Classes =
        {
            (9001, "6 Knights: shields and spears, they hold the line."),
            (9002, "6 Barbarians: axes, they hit hardest up close."),
            (9003, "6 Rangers and 2 Barbarians or 2 Knights to guard them."),
            (9004, "6 Mages and 2 Barbarians or 2 Knights to guard them."),
        };

        static Canvas canvas;
        /// <summary>
        /// The current selection: Build seeds it from the profile, and each card press rewrites it
        /// before the redraw.
        /// </summary>
        static int picked = 9001;

        /// <summary>
        /// True from Build until Close, including while a scene change is under way.
        /// </summary>
        public static bool IsOpen => canvas != null;

        /// <summary>
        /// The callback gets only the class id; the password slot is dropped here, and it would be
        /// null anyway because no field is drawn when restart is false.
        /// </summary>
        public static void Show(Action<int> done)
        {
            Build("CHOOSE YOUR SOLDIERS", "Your first troop: pick its soldiers. Heroes come later, recruited at the Altar of Heroes.", false,
                (h, _) => done(h));
            // Asked for as a room is entered, while the lobby gives way to the world scene.
            UnityEngine.Object.DontDestroyOnLoad(canvas.gameObject);
        }

        /// <summary>
        /// Set only by a restart draw and cleared by Close, so outside a restart the confirm button
        /// passes null as the password.
        /// </summary>
        static InputField password;

        /// <summary>Begin again in Story Mode: pick the soldiers anew and confirm with the password.</summary>
        public static void ShowRestart(Action<int, string> done)
        {
            // Passing true makes the box taller and adds the password row and the Cancel button.
            Build("BEGIN AGAIN", "Your realm in Story Mode is wiped: land, buildings, troops, heroes and stores. Your account (coins, portraits, skins) stays. Choose the soldiers to begin with, and type your password to be sure it is you.", true, done);
        }

        static void Build(string title, string text, bool restart, Action<int, string> done)
        {
            // Close comes first so a second call replaces the picker instead of stacking another,
            // and so a stale password field's text is not carried into the new page.
            Close();
            picked = Profile.Current.commanderHero; // the picker opens on who they already are
            canvas = Ui.Canvas("Hero choice", 62);
            Draw(title, text, restart, done);
        }

        static void Draw(string title, string text, bool restart, Action<int, string> done)
        {
            // Repainted in place on a pick: typed text survives the redraw by hand.
            string typed = password != null ? password.text : "";
            var root = (RectTransform)canvas.transform;
            // Every child goes, the old password field among them, whose text was read just above.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(root.GetChild(i).gameObject);
            }
            var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.7f), "Dim");
            var dimRect = dim.rectTransform;
            Ui.Fill(dimRect);
            // The dim layer takes pointer raycasts, so taps outside the box do not reach the
            // interface underneath.
            dimRect.GetComponent<Image>().raycastTarget = true;
            // The restart page needs 140 more units of height for the password row.
            float h = restart ? 900f : 760f;
            var box = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1500f, h));
            // Shrinks only, never enlarges: with a canvas 1232 wide, (1232 - 32) / 1500 = 0.8,
            // while 1048 / 900 is above 1, so the box draws at 0.8.
            float scale = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / 1500f, 1048f / h);
            box.localScale = new Vector3(scale, scale, 1f);
            var frame = Gui.Spawn("Popup_Box_02_DecoLine_Basic", box);
            Ui.Fill(frame);
            var ribbon = Gui.Spawn("Label_Tapered_01_Yellow", frame);
            Gui.SetText(Gui.TopLeft(ribbon, 470f, 26f, 560f, 62f), title);
            var bodyT = Gui.Text(frame, text, 26f, GuiPro.Ink, TextAlignmentOptions.Center, false, false);
            bodyT.textWrappingMode = TextWrappingModes.Normal;
            // Under the title band: two lines on a restart, one otherwise.
            Gui.TopLeft(bodyT.rectTransform, 70f, 104f, 1360f, restart ? 120 : 60);
            float y = restart ? 240 : 180;
            float w = 328f;
            for (int i = 0; i < Classes.Length; i++)
            {
                var (kind, blurb) = Classes[i];
                // Cards sit 344 apart from x = 70 (70, 414, 758, 1102); the last ends at 1430,
                // leaving the same 70 margin inside the 1500-wide box. The picked card gets the
                // yellow frame.
                var card = Gui.TopLeft(Gui.Spawn(picked == kind ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Blue", frame), 70f + i * (w + 16f), y, w, 380f);
                // The class's starting soldier, pictured.
                var face = UnitShot.Of(Ixtera.Sim.PawnTable.Get(Ixtera.Sim.World.StartKind(kind), 1));
                // With no picture, the card shows only its name and blurb.
                if (face != null)
                {
                    var u = Ui.Rect(card, "Unit").gameObject.AddComponent<Image>();
                    u.sprite = face;
                    u.preserveAspect = true;
                    u.raycastTarget = false;
                    Ui.At(u.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -42f), new Vector2(172f, 172f));
                }
                // The class's hero name with "s" added, or "Soldiers" when the table has no entry.
                Ui.At(Gui.Text(card, (Ixtera.Sim.Heroes.Get(kind)?.Name ?? "Soldier") + "s", 34f, Color.white, TextAlignmentOptions.Center, false, true).rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -222f), new Vector2(w - 20f, 44f));
                var body = Gui.Text(card, blurb, 20f, Color.white, TextAlignmentOptions.Top, false, true);
                body.textWrappingMode = TextWrappingModes.Normal;
                Ui.At(body.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -272f), new Vector2(w - 30f, 100f));
                int hero = kind;
                // A press re-runs Draw with the same arguments, which builds fresh cards, and this
                // handler with them, around the new pick.
                Gui.Pressable(card, () => { picked = hero; Draw(title, text, restart, done); });
            }
            y += 400f; // the field's own row
            if (restart)
            {
                // The field starts with the text carried over from before the redraw.
                password = Gui.Field(frame, "Your password", typed, 200, true);
                Gui.TopLeft((RectTransform)password.transform, 70f, y, 940f, 80f);
            }

            // On a restart the button shares the password row (y = 640); otherwise it sits near
            // the bottom at h - 140 = 620.
            Gui.TopLeft((RectTransform)Gui.Button(frame, restart ? "Begin again" : "Start", restart ? ButtonStyle.Mint : ButtonStyle.Yellow, () =>
            {
                string typedT = password != null ? password.text : null;
                if (restart && string.IsNullOrEmpty(typedT))
                {
                    return; // a password must be typed first
                }
                // The picker is gone before the callback runs, so the callback can open another
                // picker or load a scene.
                Close();
                done(picked, typedT);
            }, 90f, 400f).transform, 1030f, restart ? y : h - 140f, 400f, 90f);
            // Restarting has a way out.
            if (restart)
            {
                // Cancel only closes the picker; the callback is never called.
                Gui.TopLeft((RectTransform)Gui.Button(frame, "Cancel", ButtonStyle.Secondary, Close, 80f, 300f).transform, 70f, h - 120f, 300f, 80f);
            }
        }

        /// <summary>
        /// Safe to call when nothing is open; it also clears the password field so later pages
        /// start empty.
        /// </summary>
        public static void Close()
        {
            if (canvas != null)
            {
                UnityEngine.Object.Destroy(canvas.gameObject);
            }
            canvas = null;
            password = null;
        }
    }
}
