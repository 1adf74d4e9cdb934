/*
 * Holds every outfit group as one saved asset: each group has an id, a slot, a price or free flag,
 * and its worn parts. `Get` looks groups up by id through a dictionary built on its first call.
 * `InSlot` filters the groups by slot. The static helpers sort a part into a slot by its name,
 * give a slot's price and say which slots a hero must fill.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ixtera.View
{
    /// <summary>
    /// Every outfit group: its meshes and rigs, and every part that can be worn,
    /// grouped by kind. Saved as an asset.
    /// </summary>
    public sealed class OutfitLibrary : ScriptableObject
    {
        [Serializable]
        public sealed class Part
        {
            public Mesh mesh;
            public Material[] materials;
            public string[] bones;
            public string rootBone;
            public bool rigid;
            public string bone;
            public Matrix4x4 local;
        }

        [Serializable]
        public sealed class Group
        {
            public string id;
            public string pack;
            public string character;
            public OutfitSlot slot;
            public bool free;
            public int price;
            public List<Part> parts = new List<Part>();
            /// <summary>
            /// Shows the character name with underscores as spaces, for example "Old_Guard" becomes
            /// "Old Guard".
            /// </summary>
            public string Label => character.Replace('_', ' ');
        }

        public List<Group> groups = new List<Group>();

        Dictionary<string, Group> byId;
        public Group Get(string id)
        {
            // Built once, on the first call, so groups added afterwards are not found. If two
            // groups share an id, the later one wins. A null id returns null.
            if (byId == null) { byId = new Dictionary<string, Group>(); foreach (var group in groups) byId[group.id] = group; }
            return id != null && byId.TryGetValue(id, out var g) ? g : null;
        }
        /// <summary>
        /// Returns a new list on each call, in asset order.
        /// </summary>
        public List<Group> InSlot(OutfitSlot slot) => groups.FindAll(g => g.slot == slot);

        // What a part's name says it is.
        public static OutfitSlot SlotOf(string part)
        {
            // The checks run in order and the first match wins. For example, "Knight_Helmet_Mask"
            // lowercases to a name containing "helmet", so it becomes Headwear, not Face. A name
            // ending in "_head" is Head before any Headwear test. A name matching nothing is
            // Extra.
            string p = part.ToLowerInvariant();
            if (p.EndsWith("_armleft") || p.EndsWith("_armright")) return OutfitSlot.Arms;
            if (p.EndsWith("_legleft") || p.EndsWith("_legright")) return OutfitSlot.Legs;
            if (p.EndsWith("_body") || p.EndsWith("_chest")) return OutfitSlot.Body;
            if (p.EndsWith("_head") || p.EndsWith("_skull") || p.EndsWith("_eyes") || p.EndsWith("_jaw")) return OutfitSlot.Head;
            if (p.Contains("helmet") || p.EndsWith("hat") || p.EndsWith("_hood") || p.EndsWith("_crown") || p.EndsWith("_headband") || p.Contains("head_ghillie")) return OutfitSlot.Headwear;
            if (p.EndsWith("mask") || p.EndsWith("glasses") || p.EndsWith("goggles") || p.EndsWith("_facenet") || p.EndsWith("_cigar")) return OutfitSlot.Face;
            if (p.EndsWith("_cape") || p.EndsWith("_cloak")) return OutfitSlot.Cape;
            if (p.Contains("backpack") || p.EndsWith("_quiver") || p.EndsWith("_warpack") || p.Contains("jetpack") || p.Contains("wing") || p.EndsWith("_tail") || p.EndsWith("_windupkey") || p.EndsWith("_targetonhisback")) return OutfitSlot.Back;
            return OutfitSlot.Extra;
        }

        // What an outfit group costs, by its slot.
        public static int Price(OutfitSlot slot)
        {
            // Body costs 50, Head 40, Headwear, Arms, Legs and Cape 30 each, and every other slot
            // 20.
            switch (slot)
            {
                case OutfitSlot.Body: return 50;
                case OutfitSlot.Head: return 40;
                case OutfitSlot.Headwear:
                case OutfitSlot.Arms:
                case OutfitSlot.Legs:
                case OutfitSlot.Cape: return 30;
                default: return 20;
            }
        }

        // A hero always has a body, a head, and clothes on its arms and legs; the rest
        // are choices.
        public static bool Required(OutfitSlot slot) =>
            slot == OutfitSlot.Head || slot == OutfitSlot.Body || slot == OutfitSlot.Arms || slot == OutfitSlot.Legs;
    }
}
