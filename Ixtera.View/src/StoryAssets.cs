/*
 * A ScriptableObject holding the story view's prefabs, libraries, theme and skins, read from one
 * Resources asset.
 */
using UnityEngine;

namespace Ixtera.View
{
    /// <summary>The story view's authored assets. They are loaded once from
    /// Resources.</summary>
    public sealed class StoryAssets : ScriptableObject
    {
        public GameObject[] heroPrefabs;
        public CharacterLibrary characters;
        public UiTheme theme;
        public Material[] heroSkins;
        public PropLibrary catalog;
        public OutfitLibrary outfits;

        static StoryAssets loaded;

        public static StoryAssets Load()
        {
            // Later calls reuse the asset. A failed load leaves it null, so the next call tries
            // again.
            if (loaded != null)
                return loaded;
            return loaded = Resources.Load<StoryAssets>("StoryAssets");
        }
    }
}
