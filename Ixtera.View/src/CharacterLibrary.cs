using System.Collections.Generic;
using UnityEngine;

namespace Ixtera.View
{
    // The catalogue of animated people. A doll is a scene asset, but its
    // clips live in shared files that many of them point at, so storing
    // clips here keeps the books small.
    public sealed class CharacterLibrary : ScriptableObject
    {
        // One rig carries one length of limb, so each skeleton needs its
        // own cut of a clip.
        public enum Rig { Medium, Large }

        /// <summary>
        /// Large rigs take the large cut and every other rig the medium one, so a Medium entry with
        /// only a large cut yields null.
        /// </summary>
        public AnimationClip For(Clip c, Rig rig) =>
            rig == Rig.Large ? c.large : c.medium;

        public List<Character> characters = new List<Character>();
        public List<Clip> clips = new List<Clip>();

        [System.Serializable]
        public sealed class Character
        {
            public string name;
            public string pack;           // "Modular Women", "Modular Men"…
            public Rig rig;
            /// <summary>
            /// Holds null until baking fills it, so readers must allow for a missing doll.
            /// </summary>
            public GameObject prefab;       // null until baked
            // The pack's own helper sticking out in its bind pose, or empty
            // when it has none.
            public string sampleRoot = "";
        }

        [System.Serializable]
        public sealed class Clip
        {
            public string file;             // source fbx, for reimporting
            /// <summary>
            /// Names the clip after the medium cut, falling back to the large one, and empty when
            /// neither is set.
            /// </summary>
            public string Name => medium != null ? medium.name
                : large != null ? large.name : "";
            public AnimationClip medium;
            public AnimationClip large;
        }
    }
}
