using System;

namespace Ixtera.Sim
{
    /// <summary>
    /// Packages priced in Adcoins, and skins sold one by one.
    /// </summary>
    public static class Shop
    {
        /// <summary>The buyable store.</summary>
        public sealed class Package
        {
            public string Id;
            public string Name;
            public int Adcoins, Tallies, Coins;
            public int Ingots;            // smithing stones
            public string Item;           // skins
        }

        public static readonly Package[] Packages =
        {
            new Package { Id = "pouch", Name = "Recruit's Pouch", Adcoins = 69, Tallies = 10, Coins = 500, Ingots = 60 },
            new Package { Id = "chest", Name = "Captain's Chest", Adcoins = 349, Tallies = 60, Coins = 3000, Ingots = 330 },
            new Package { Id = "hoard", Name = "General's Hoard", Adcoins = 699, Tallies = 130, Coins = 7000, Ingots = 700 },
        };

        /// <summary>A package by id; "part:Style/Piece" and "weapon:Style/Piece" are priced skins; else null.</summary>
        public static Package Get(string id)
        {
            // Fixed packages win over the skin prefixes. A null id never matches any fixed Id and
            // returns null.
            var fixedPack = Array.Find(Packages, x => x.Id == id);
            if (fixedPack != null || id == null) return fixedPack;
            // The skin must be neither free nor priced zero, and the id must be shorter than 120
            // characters. A new Package is built on every call.
            if ((id.StartsWith("part:") || id.StartsWith("weapon:")) && !Skins.Free(id) && Skins.Price(id) > 0
                && id.Length < 120)
                return new Package { Id = id, Name = Skins.ItemName(id), Adcoins = Skins.Price(id), Item = id };
            return null;
        }
    }
}
