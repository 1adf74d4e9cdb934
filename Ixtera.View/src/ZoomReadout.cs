/*
 * Shows one or two lines of zoom text on plates in the bottom-left corner of a canvas created on
 * first use. Also formats a camera distance as a zoom percentage between 50 and 150.
 */
using System.Collections.Generic;
using Ixtera.View;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed class ZoomReadout : MonoBehaviour
    {
        public const bool Tuning = true;
        private static ZoomReadout instance;
        public static bool Suppressed;

        private readonly Dictionary<int, (TMP_Text text, string last, RectTransform box)> lines
            = new Dictionary<int, (TMP_Text, string, RectTransform)>();

        private RectTransform root;

        /// <summary>
        /// Maps real linearly from lo..hi onto 50..150, clamping values outside that range; if hi
        /// is not above lo, it shows 100.
        /// </summary>
        public static int Shown(float real, float lo, float hi) =>
            Mathf.RoundToInt(50f + (hi > lo ? Mathf.Clamp01((real - lo) / (hi - lo)) : 0.5f) * 100f);

        /// <summary>
        /// Zoom is start over distance as a percentage, so the far limit reads 50 and the near
        /// limit 150. Start 10, distance 10 and limits 5 and 20 put 100 in the range 50..200, which
        /// is shown as 83.
        /// </summary>
        public static string Line(float start, float distance, float minDist, float maxDist) =>
            "Zoom " + Shown(start / distance * 100f, start / maxDist * 100f,
                start / minDist * 100f) + "%  ·  limits 50% - 150%";

        public static void Hide()
        {
            if (instance != null) instance.root.gameObject.SetActive(false);
        }

        // One readout per slot, stacked up from the bottom left, so two lines can show.
        public static void Show(string line, int slot = 0)
        {
            // While suppressed or behind the lobby or online gate, the canvas is hidden but its
            // lines are still updated, so they are current when it returns.
            bool away = Suppressed || Lobby.IsOpen || OnlineGate.IsOpen;
            if (instance == null)
            {
                var canvas = Ui.Canvas("Zoom readout", 60);
                instance = canvas.gameObject.AddComponent<ZoomReadout>();
                instance.root = (RectTransform)canvas.transform;
            }
            instance.root.gameObject.SetActive(!away);
            if (!instance.lines.TryGetValue(slot, out var entry))
            {
                // A null line for a slot never built creates nothing; for a built slot, it hides
                // that plate.
                if (line == null) return;
                entry = instance.Build(slot);
            }
            entry.box.gameObject.SetActive(line != null);
            if (line != null && line != entry.last)
            {
                entry.text.text = line;
                entry.last = line;
            }
            // The entry is a value tuple, so the changed last text must be written back to the
            // map.
            instance.lines[slot] = entry;
        }

        // On the metal plate the rest of the interface uses, anchored bottom left.
        private (TMP_Text, string, RectTransform) Build(int slot)
        {
            // Each slot sits 72 above the one before on a 64-high plate, leaving a gap of 8: slot
            // 0 is at 150 and slot 1 at 222.
            var box = Ui.At(Ui.Rect(root, "Readout " + slot), new Vector2(0, 0), new Vector2(0, 0),
                new Vector2(20, 150 + slot * 72), new Vector2(0, 64));
            var plate = box.gameObject.AddComponent<Image>();
            plate.sprite = Gui.Pro != null ? Gui.Pro.Sprite("ResourceBar_Bg") : null;
            if (plate.sprite == null) plate.sprite = Ixtera.View.Ui.Rounded;
            plate.type = Image.Type.Sliced;
            plate.color = new Color(0.118f, 0.118f, 0.122f, 0.85f);
            plate.raycastTarget = false;
            Ui.HStack(box, 8f, 0, TextAnchor.MiddleCenter).padding =
                new RectOffset(10, 22, 4, 4);
            Ui.FitContent(box, true, false);
            Ui.Size(Gui.Picture(box, slot == 0 ? "UI_Common_Search_Gold" : "Misc_Snowflake_01", 48f),
                48f, 48f);
            var text = Gui.Text(box, "", 28f, Color.white, TextAlignmentOptions.Left);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            lines[slot] = (text, null, box);
            return (text, null, box);
        }
    }
}
