/*
 * Holds the palette as static colours parsed once from hex text, the fonts and interface kit set
 * on the asset, and a name-to-sprite lookup over its icon list. Hex and Html convert between hex
 * text and Unity colours.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Ixtera.View
{
    // The art all goes one way: light, low‑contrast, navy line, framed panels,
    // soft shadows, big clean type. Colours and fonts are here so a single panel
    // can't wander off the style.
    [CreateAssetMenu(menuName = "Ixtera/UI Theme")]
    public sealed class UiTheme : ScriptableObject
    {
        public static readonly Color Ink = Hex("23263A");
        public static readonly Color InkSoft = Hex("5B6078");
        public static readonly Color InkFaint = Hex("9AA0AE");
        public static readonly Color Paper = Hex("FFF7E8");
        public static readonly Color PaperDark = Hex("F1E5CD");
        public static readonly Color PaperLine = Hex("E2D2B2");
        public static readonly Color Night = new Color(0.08f, 0.09f, 0.14f, 0.82f);
        public static readonly Color You = Hex("3D7BFF");
        public static readonly Color Enemy = Hex("E9524A");
        public static readonly Color Neutral = Hex("9AA0AE");
        public static readonly Color Ally = Hex("3DBE6A");
        public static readonly Color Gold = Hex("F5B829");
        public static readonly Color Good = Hex("3DBE6A");
        public static readonly Color Warn = Hex("F5A524");
        public static readonly Color Bad = Hex("E9524A");
        public static readonly Color White = Color.white;

        public Font heading;
        public Font body;
        public Font bodyBold;
        public GuiPro gui;

        [System.Serializable]
        public sealed class NamedSprite { public string name; public Sprite sprite; }
        public List<NamedSprite> icons = new List<NamedSprite>();

        private Dictionary<string, Sprite> byName;

        /// <summary>
        /// Builds the name map on the first call and reuses it, so icons added to the list
        /// afterwards are not found. Entries with no sprite are skipped, a repeated name keeps its
        /// later entry, and a null or unknown name gives null.
        /// </summary>
        public Sprite Icon(string name)
        {
            if (byName == null)
            {
                byName = new Dictionary<string, Sprite>();
                foreach (var n in icons) if (n.sprite != null) byName[n.name] = n.sprite;
            }
            return name != null && byName.TryGetValue(name, out var s) ? s : null;
        }

        public static Color Hex(string hex)
        {
            // The parse result is ignored, so text that fails to parse returns whatever the out
            // value was set to.
            ColorUtility.TryParseHtmlString("#" + hex, out var c);
            return c;
        }

        /// <summary>
        /// Only RGB is written, so alpha is lost: Night comes back opaque in rich text.
        /// </summary>
        public static string Html(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
    }
}
