using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    /// <summary>
    /// The wild's garrisons on plots nobody holds, and the power of a band: what the bots
    /// and the plot cards weigh a march by.
    /// </summary>
    public static class Garrisons
    {
        /// <summary>
        /// Beasts hold farmland and forest, bandits the quarries; the weaker kinds come first.
        /// </summary>
        static readonly int[] Beasts = { 4101, 4102, 4103, 4105, 4107, 4110, 4112, 4119 };
        static readonly int[] Bandits = { 4201, 4202, 4203, 4204, 4205, 4201, 4202, 4204 };

        /// <summary>
        /// A plot's garrison by its land, its level and how far the nearest capital is: one more
        /// for each level, up to a plot's full troop, and a level stronger for every ten steps
        /// from the capitals. Ground of level 0 has none.
        /// </summary>
        public static List<PawnDef> For(int land, int level, int distance)
        {
            var list = new List<PawnDef>();
            if (level <= 0) return list;
            int[] kinds = land == Land.Stone ? Bandits : Beasts;
            int count = Math.Min(World.PlotTroops, 1 + level);
            int far = distance == int.MaxValue ? 0 : distance / 10;
            int at = Math.Max(1, Math.Min(Jobs.MaxLevel, level + far));
            for (int i = 0; i < count; i++) list.Add(PawnTable.Old(kinds[i % kinds.Length], at));
            return list;
        }

        /// <summary>What a band carries into a fight: how long each stands times how hard it hits.</summary>
        public static long Power(List<PawnDef> band)
        {
            long sum = 0;
            foreach (PawnDef d in band) if (d != null) sum += (long)d.Hp * d.Attack;
            return sum;
        }

        /// <summary>A garrison fights at double health, so its power is twice its band's.</summary>
        public static long GarrisonPower(List<PawnDef> band)
        {
            return 2 * Power(band);
        }
    }
}
