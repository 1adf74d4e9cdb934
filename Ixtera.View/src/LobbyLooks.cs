/*
 * Describes a hero's look as plain serializable data and converts it to the sim's HeroOutfit. Slot
 * and hand strings use a three-state code: null or empty means unset, "-" means deliberately
 * empty, and anything else names a part. The accessors translate these to null, "" and the name.
 * Fix grows slots and tints whenever OutfitSlot has more members than the arrays, so looks saved
 * with fewer slots can still be read for every slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ixtera.View
{
    /// <summary>How a hero looks: outfit slots, tints, sizes and attached parts.</summary>
    [Serializable]
    public sealed class LookDesign
    {
        public string id;
        public int texture = -1;
        public string[] slots = new string[Enum.GetValues(typeof(OutfitSlot)).Length];
        public string right, left;
        public Color[] tints = NewTints(); public float rightSize = 1, leftSize = 1;
        public float height = 1, width = 1, head = 1, body = 1, arms = 1, hands = 1, legs = 1, feet = 1;
        public float headwear = 1;
        public Color skin;
        /// <summary>
        /// A skin colour counts only with nonzero alpha. The default Color is fully transparent, so
        /// an unset skin leaves the hero unskinned.
        /// </summary>
        public bool Skinned => skin.a > 0;
        public List<LookAttachment> attachments = new List<LookAttachment>();

        static Color[] NewTints()
        {
            var t = new Color[Enum.GetValues(typeof(OutfitSlot)).Length];
            for (int i = 0; i < t.Length; i++) t[i] = Color.white;
            return t;
        }

        public string this[OutfitSlot s]
        {
            get => slots == null || (int)s >= slots.Length || string.IsNullOrEmpty(slots[(int)s]) ? null
                : slots[(int)s] == "-" ? "" : slots[(int)s];
            // The setter encodes the reverse: null is stored as "" (unset) and "" is stored as "-"
            // (empty).
            set { Fix(); slots[(int)s] = value == null ? "" : value == "" ? "-" : value; }
        }

        public Color Tint(OutfitSlot s) { Fix(); return tints[(int)s]; }
        public void SetTint(OutfitSlot s, Color c) { Fix(); tints[(int)s] = c; }

        void Fix()
        {
            int n = Enum.GetValues(typeof(OutfitSlot)).Length;
            if (slots == null || slots.Length < n) Array.Resize(ref slots, n);
            // New tint entries start white, like those from NewTints; existing entries are kept.
            if (tints == null || tints.Length < n) { int has = tints?.Length ?? 0; Array.Resize(ref tints, n); for (int i = has; i < n; i++) tints[i] = Color.white; }
        }

        public string Right { get => string.IsNullOrEmpty(right) ? null : right == "-" ? "" : right; set => right = value == null ? "" : value == "" ? "-" : value; }
        public string Left { get => string.IsNullOrEmpty(left) ? null : left == "-" ? "" : left; set => left = value == null ? "" : value == "" ? "-" : value; }

        /// <summary>Whether anything on the body was resized.</summary>
        public bool Sized => height != 1 || width != 1 || head != 1 || body != 1 || arms != 1 || hands != 1
            || legs != 1 || feet != 1 || rightSize != 1 || leftSize != 1 || headwear != 1;

        /// <summary>An independent copy.</summary>
        public LookDesign Copy()
        {
            var c = (LookDesign)MemberwiseClone();
            // MemberwiseClone shares the arrays, so they are cloned. Fix runs first so both arrays
            // are non-null and full length before the clone.
            Fix();
            c.slots = (string[])slots.Clone();
            c.tints = (Color[])tints.Clone();
            c.attachments = attachments != null ? attachments.ConvertAll(a => a.Copy()) : new List<LookAttachment>();
            return c;
        }

        /// <summary>The sim's copy of this look.</summary>
        public HeroOutfit AsOutfit(int heroId)
        {
            // The default texture of -1 is sent to the sim as 0.
            var o = new HeroOutfit { heroId = heroId, look = Math.Max(0, texture), right = Right, left = Left };
            foreach (OutfitSlot s in Enum.GetValues(typeof(OutfitSlot))) o[s] = this[s];
            return o;
        }

        /// <summary>The look target under a hero's class — "class-N".</summary>
        public static string ClassId(int heroId) => "class-" + heroId;
        /// <summary>
        /// Same pattern as ClassId: portrait 4 gives "portrait-4", and soldier look "x" gives
        /// "soldier-x".
        /// </summary>
        public static string PortraitId(int portrait) => "portrait-" + portrait;
        public static string SoldierId(string look) => "soldier-" + look;
    }

    /// <summary>One attached part: a model, the bone it hangs on, and where.</summary>
    [Serializable]
    public sealed class LookAttachment
    {
        public string model;
        public string bone = "head";
        public Vector3 turn;
        public Vector3 shift;
        public float size = 1;
        /// <summary>
        /// A shallow clone is enough, because every field is a string, float or Vector3.
        /// </summary>
        public LookAttachment Copy() => (LookAttachment)MemberwiseClone();
    }
}
