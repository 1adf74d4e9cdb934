/*
 * Holds the kit's colour constants, its four font assets, and serialized lists that pair names
 * with prefabs and with sprites. Prefab and Sprite each build a dictionary from their list on the
 * first call and reuse it after that, so changes to the lists made after a lookup are not picked
 * up. An unknown or null name returns null.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Ixtera.View
{
    // The GUI Pro kit as the game uses it: its fonts, and its prefabs and
    // sprites looked up by name.
    public sealed class GuiPro : ScriptableObject
    {
        // Colours for anything that tints a mark, a figure or a surface.
        public static readonly Color Ink = UiTheme.Hex("341B19");
        public static readonly Color InkWarm = UiTheme.Hex("633B37");
        public static readonly Color InkSoft = UiTheme.Hex("8B5C45");
        public static readonly Color InkFaint = UiTheme.Hex("908575");
        public static readonly Color Orange = UiTheme.Hex("E47A35");
        public static readonly Color Sand = UiTheme.Hex("EBDEC0");
        public static readonly Color SandDark = UiTheme.Hex("E3CDAA");
        public static readonly Color Cream = UiTheme.Hex("F6E9C9");

        public TMP_FontAsset words;
        public TMP_FontAsset wordsOutline;
        public TMP_FontAsset numbers;
        public TMP_FontAsset numbersOutline;

        [System.Serializable]
        public sealed class NamedPrefab
        {
            public string name;
            public GameObject prefab;
        }

        public List<NamedPrefab> prefabs = new List<NamedPrefab>();
        public List<UiTheme.NamedSprite> sprites = new List<UiTheme.NamedSprite>();

        /// <summary>
        /// Both stay null until the first Prefab or Sprite call fills them.
        /// </summary>
        private Dictionary<string, GameObject> prefabByName;
        private Dictionary<string, Sprite> spriteByName;

        public GameObject Prefab(string name)
        {
            if (prefabByName == null)
            {
                prefabByName = new Dictionary<string, GameObject>();
                // Entries without a prefab are skipped, and when two entries share a name the
                // later one wins because the indexer overwrites.
                foreach (var item in prefabs) if (item.prefab != null) prefabByName[item.name] = item.prefab;
            }
            GameObject found;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return name != null && prefabByName.TryGetValue(name, out found) ? found : null;
        }

        public Sprite Sprite(string name)
        {
            if (spriteByName == null)
            {
                spriteByName = new Dictionary<string, Sprite>();
                // Same rule as prefabs: empty sprites are skipped and the last duplicate name
                // wins.
                foreach (var item in sprites) if (item.sprite != null) spriteByName[item.name] = item.sprite;
            }
            Sprite found;
            return name != null && spriteByName.TryGetValue(name, out found) ? found : null;
        }
    }
}
