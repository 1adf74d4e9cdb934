using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim
{
    /// <summary>one look you put on a hero or a soldier — the parts on it, the weapons in its
    /// hands, and how big each piece is.</summary>
    public sealed class SkinRecord
    {
        public string Target = "";

        /// <summary>the model stored in each <see cref="Skins.SlotNames"/> slot.</summary>
        public string[] Slots = new string[Skins.SlotCount];
        public string Right, Left;
        /// <summary>tint per slot, in the same order as <see cref="Slots"/>;
        /// 0xFFFFFF is the part as drawn.</summary>
        public int[] Tints = Skins.NoTints();

        /// <summary>height, width, head, body, arms, hands, legs, feet, then the
        /// two weapons — percent, 100 standing for the natural size.</summary>
        public int Height = 100, Width = 100,
                   Head = 100, Body = 100, Arms = 100, Hands = 100, Legs = 100, Feet = 100,
                   RightSize = 100, LeftSize = 100;

        /// <summary>the ten sizes in the order they are declared in.</summary>
        public int[] Sizes => new[] { Height, Width, Head, Body, Arms, Hands, Legs, Feet, RightSize, LeftSize };

        public void Write(BinaryWriter w)
        {
            w.Write(Target ?? "");
            for (int i = 0; i < Skins.SlotCount; i++) Skins.WriteItem(w, Slots != null && i < Slots.Length ? Slots[i] : null);
            // Missing tints are written as 0xFFFFFF, the part as drawn, so Read always finds nine
            // of them.
            for (int i = 0; i < Skins.SlotCount; i++) w.Write(Tints != null && i < Tints.Length ? Tints[i] : 0xFFFFFF);
            Skins.WriteItem(w, Right); Skins.WriteItem(w, Left);
            // Sizes are stored as 16-bit values; anything outside the short range is cut down when
            // written.
            foreach (int s in Sizes) w.Write((short)s);
        }

        public static SkinRecord Read(BinaryReader r)
        {
            var s = new SkinRecord { Target = r.ReadString() };
            // Read relies on SlotCount matching the nine-slot arrays a new SkinRecord is built
            // with.
            for (int i = 0; i < Skins.SlotCount; i++) s.Slots[i] = Skins.ReadItem(r);
            for (int i = 0; i < Skins.SlotCount; i++) s.Tints[i] = r.ReadInt32();
            s.Right = Skins.ReadItem(r); s.Left = Skins.ReadItem(r);
            s.Height = r.ReadInt16(); s.Width = r.ReadInt16(); s.Head = r.ReadInt16(); s.Body = r.ReadInt16();
            s.Arms = r.ReadInt16(); s.Hands = r.ReadInt16(); s.Legs = r.ReadInt16(); s.Feet = r.ReadInt16();
            s.RightSize = r.ReadInt16(); s.LeftSize = r.ReadInt16();
            return s;
        }

        /// <summary>a copy with slot and tint arrays of its own.</summary>
        public SkinRecord Copy()
        {
            // MemberwiseClone shares the arrays, so they are cloned again; strings and ints need
            // no copy.
            var c = (SkinRecord)MemberwiseClone();
            c.Slots = (string[])(Slots ?? new string[Skins.SlotCount]).Clone();
            c.Tints = (int[])(Tints ?? Skins.NoTints()).Clone();
            return c;
        }
    }

    /// <summary>the rules a <see cref="SkinRecord"/> has to pass on the way into somebody's
    /// profile.</summary>
    public static class Skins
    {
        public const int SlotCount = 9;

        /// <summary>the sizes, in percent, a skin may have.</summary>
        public const int MinSize = 80, MaxSize = 125;

        public const int MaxSkins = 80;

        /// <summary>every slot as drawn.</summary>
        public static int[] NoTints() { var t = new int[SlotCount]; for (int i = 0; i < SlotCount; i++) t[i] = 0xFFFFFF; return t; }

        public static string HeroTarget(int heroId) => "hero-" + heroId;

        public static string SoldierTarget(string look) => "soldier-" + look;

        public static string PartItem(string groupId) => "part:" + groupId;

        public static string WeaponItem(string model) => "weapon:" + model;

        /// <summary>what everybody has without buying it.</summary>
        public static bool Free(string item)
        {
            // A null item means an empty slot and counts as free, so an empty slot is never a
            // reason to reject a skin.
            return item == null || item.StartsWith("part:Adventurers/") || item.StartsWith("weapon:Adventurer Props/");
        }

        public static readonly string[] SlotNames = { "Headwear", "Face", "Head", "Body", "Arms", "Legs", "Cape", "Back", "Extra" };

        public static int Price(string item)
        {
            if (item == null) return 0;
            if (item.StartsWith("weapon:"))
            {
                string m = item.Substring(7);
                // Substring(7) drops the "weapon:" prefix; only these three model folders cost
                // anything.
                return m.StartsWith("Fantasy Weapons/") || m.StartsWith("Skeleton Props/") || m.StartsWith("Character Weapons/") ? 39 : 0;
            }
            if (!item.StartsWith("part:")) return 0;
            // The price comes from the last path segment, e.g. "part:Group/Set/Body" costs 49.
            string p = item.Substring(item.LastIndexOf('/') + 1);
            switch (p)
            {
                case "Body": return 49;             // a whole new body
                case "Head": return 39;
                case "Headwear": case "Cape":
                case "Arms": case "Legs": return 29;
                case "Face": case "Back":
                case "Extra": return 19;
            }
            return 0;
        }

        /// <summary>what the shop sells as — the item's own name with separators swapped.</summary>
        public static string ItemName(string item)
        {
            if (item == null) return "";
            string[] bits = item.Substring(item.IndexOf(':') + 1).Split('/');
            // Parts with at least three segments are named by the middle two, e.g.
            // "part:A/Knight/Cape_Red" reads "Knight Cape Red".
            return item.StartsWith("part:") && bits.Length >= 3 ? (bits[1] + " " + bits[2]).Replace('_', ' ') : bits[bits.Length - 1].Replace('_', ' ');
        }

        /// <summary>the key a slot's chosen model is stored under, <c>null</c> pointing at
        /// nothing.</summary>
        public static string ItemOfSlot(string choice) => string.IsNullOrEmpty(choice) ? null : PartItem(choice);
        public static string ItemOfWeapon(string model) => string.IsNullOrEmpty(model) ? null : WeaponItem(model);

        /// <summary>why a skin will not be accepted, or <c>null</c> for one that will.</summary>
        public static string Check(SkinRecord s, ICollection<string> owned)
        {
            // Target must be a hero or soldier key no longer than 60 characters.
            if (s == null || string.IsNullOrEmpty(s.Target) || (!s.Target.StartsWith("hero-") && !s.Target.StartsWith("soldier-")) || s.Target.Length > 60)
                return "no such hero or soldier";
            if (s.Slots == null || s.Slots.Length != SlotCount || s.Tints == null || s.Tints.Length != SlotCount) return "a broken skin";
            foreach (string slot in s.Slots)
            {
                string k = ItemOfSlot(slot);
                // A paid item is one with a price; an item with neither a price nor a free prefix
                // is taken to be unknown.
                if (k != null && Price(k) == 0 && !Free(k)) return "no such part";
                if (k != null && !Free(k) && !owned.Contains(k)) return "buy the " + ItemName(k) + " first";
            }
            foreach (string w in new[] { s.Right, s.Left })
            {
                string k = ItemOfWeapon(w);
                if (k != null && Price(k) == 0 && !Free(k)) return "no such weapon";
                if (k != null && !Free(k) && !owned.Contains(k)) return "buy the " + ItemName(k) + " first";
            }
            // Every size, the weapons included, must sit between 80 and 125 percent.
            foreach (int v in s.Sizes)
                if (v < MinSize || v > MaxSize) return string.Format("sizes go from {0}% to {1}%", MinSize, MaxSize);
            return null;
        }

        /// <summary>
        /// A marker byte comes first so a null item reads back as null rather than as an empty
        /// string.
        /// </summary>
        internal static void WriteItem(BinaryWriter w, string s) { w.Write(s == null ? (byte)0 : (byte)1); if (s != null) w.Write(s); }
        internal static string ReadItem(BinaryReader r) => r.ReadByte() == 0 ? null : r.ReadString();

        public static void WriteAll(BinaryWriter w, IList<(int Id, List<SkinRecord> Skins)> all)
        {
            w.Write(all.Count);
            foreach ((int id, List<SkinRecord> skins) in all)
            {
                w.Write(id); w.Write(skins.Count);
                foreach (SkinRecord s in skins) s.Write(w);
            }
        }

        /// <summary>inverse of <see cref="WriteAll"/>.</summary>
        public static Dictionary<int, List<SkinRecord>> ReadAll(BinaryReader r)
        {
            var wardrobe = new Dictionary<int, List<SkinRecord>>();
            int characters = r.ReadInt32();
            for (int i = 0; i < characters; i++)
            {
                int id = r.ReadInt32(); int n = r.ReadInt32();
                var list = new List<SkinRecord>();
                for (int j = 0; j < n; j++) list.Add(SkinRecord.Read(r));
                // A repeated character id keeps only its last list.
                wardrobe[id] = list;
            }
            return wardrobe;
        }
    }
}
