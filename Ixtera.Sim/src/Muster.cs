using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    /// <summary>
    /// The two draws (heroes and weapons) and the re-roll of a portrait's expertise.
    /// </summary>
    public static class Muster
    {
        /// <summary>Pile sizes per banner, smallest first.</summary>
        public static readonly int[][] Piles = new[]
        {
            new[] { 1, 3, 9, 27, 81 },    // bronze
            new[] { 1, 2, 4, 8, 16 },     // iron
        };

        /// <summary>Permille odds of each pile size.</summary>
        public static readonly int[] PileOdds = { 850, 110, 33, 6, 1 };
        /// <summary>
        /// Percent odds across the three largest piles (p[2], p[3], p[4]). They sum to 100 to match
        /// random(100).
        /// </summary>
        public static readonly int[] BigOdds = { 80, 17, 3 };
        public const byte HeroBanner = 0, WeaponBanner = 1;
        /// <summary>
        /// BigPityAt 50 means at most 49 draws in a row without a big pile; the 50th is forced big.
        /// </summary>
        public const int DrawCost = 1, BigPityAt = 50, RerollCoins = 100, LockIngots = 5;
        public const int IngotsPerTally = 10;

        /// <summary>The banner's currency, singular.</summary>
        public static string CurrencyName(byte banner) => banner == WeaponBanner ? "Smithing Stone" : "Bronze Tally";

        public static string CurrencyNames(byte banner) => banner == WeaponBanner ? "Smithing Stones" : "Bronze Tallies";

        /// <summary>
        /// A big pile is anything from the third size up: 9 or more on bronze, 4 or more on iron.
        /// </summary>
        public static bool Big(byte banner, int count) => count >= Piles[banner == WeaponBanner ? 1 : 0][2];

        /// <summary>One draw: a pile by PileOdds, or (big) one of the three largest piles by BigOdds.</summary>
        public static (byte Banner, int Id, int Count) Draw(byte banner, Func<int, int> random, bool big = false)
        {
            // Any banner other than WeaponBanner uses the bronze sizes.
            var p = Piles[banner == WeaponBanner ? 1 : 0];
            int count;
            if (big)
            {
                // random(n) must return 0 to n-1. Cumulative pick: low 0 to 79 gives k 0, 80 to 96
                // gives k 1, 97 to 99 gives k 2.
                int low = random(100), k = 0;
                for (; k < BigOdds.Length - 1 && low >= BigOdds[k]; k++) low -= BigOdds[k];
                count = p[2 + k];
            }
            else
            {
                // PileOdds sums to 1000. Example: x of 955 passes 850 and 110 and lands on i 2,
                // pile size 9 on bronze.
                int x = random(1000), i = 0;
                for (; i < PileOdds.Length - 1 && x >= PileOdds[i]; i++) x -= PileOdds[i];
                count = p[i];
            }
            // Both the pile size and the item come from the same random source, so replaying a
            // seeded source replays the whole draw.
            return banner == HeroBanner
                ? (HeroBanner, HeroKit.Portraits[random(HeroKit.Portraits.Length)].Id, count)
                : (WeaponBanner, Rewards.Weapons[random(Rewards.Weapons.Length)], count);
        }

        /// <summary>
        /// Several draws; after BigPityAt - 1 draws without a big pile the next one is big,
        /// and a run of ten or more with no pile above one ends on a small pile.
        /// </summary>
        public static List<(byte Banner, int Id, int Count)> Draws(byte banner, int times,
            Func<int, int> random, ref int sinceBig)
        {
            var results = new List<(byte Banner, int Id, int Count)>();
            for (int t = 0; t < times; t++)
            {
                // The pity check happens before the draw. With sinceBig at 49, this draw is forced
                // big.
                var r = Draw(banner, random, sinceBig + 1 >= BigPityAt);
                sinceBig = Big(banner, r.Count) ? 0 : sinceBig + 1;
                results.Add(r);
            }
            // p[1] is the second pile size, 3 on bronze and 2 on iron.
            int small = Piles[banner == WeaponBanner ? 1 : 0][1];
            // This applies only when ten or more draws all came up size 1. The last result is
            // swapped to the small size after the pity count was updated, so sinceBig does not see
            // the change.
            if (times >= 10 && !results.Exists(r => r.Count > 1))
                { var d = results[results.Count - 1]; results[results.Count - 1] = (d.Banner, d.Id, small); }
            return results;
        }

        /// <summary>No pity chain (single pulls, and callers that track the chain themselves).</summary>
        public static List<(byte Banner, int Id, int Count)> Draws(byte banner, int times, Func<int, int> random)
        { int none = 0; return Draws(banner, times, random, ref none); }

        /// <summary>The signature leads, then the kept skills, then random common ones up to the tier's slots.</summary>
        public static void RollExpertise(PortraitRecord rec, System.Collections.Generic.ICollection<int> keep, Func<int, int> random)
        {
            var hero = HeroKit.GetPortrait(rec.Id);
            // The signature can take a slot even when slots is zero, because it is added before
            // any slot check.
            int slots = Portraits.ExpertiseSlots(rec.Tier);
            var rolled = new List<int>();
            if (hero != null) rolled.Add(hero.Signature);
            foreach (int e in rec.Expertise ?? new int[0])
                if (keep != null && keep.Contains(e) && !rolled.Contains(e) && rolled.Count < slots) rolled.Add(e);
            var pool = new List<int>();
            foreach (var e in HeroKit.CommonExpertise) if (!rolled.Contains(e.Id)) pool.Add(e.Id);
            // Pool entries are removed as they are drawn, so no common skill repeats. When the
            // pool runs out, the result has fewer entries than slots.
            while (rolled.Count < slots && pool.Count > 0) { int i = random(pool.Count); rolled.Add(pool[i]); pool.RemoveAt(i); }
            rec.Expertise = rolled.ToArray();
        }

        /// <summary>What a re-roll keeps of a portrait's skills: the wanted ones it carries, signature aside.</summary>
        public static List<int> Keepable(PortraitRecord rec, IEnumerable<int> asked)
        {
            var hero = HeroKit.GetPortrait(rec.Id);
            var keep = new List<int>();
            foreach (int e in asked)
                if (Array.IndexOf(rec.Expertise ?? new int[0], e) >= 0 && !(hero != null && e == hero.Signature) && !keep.Contains(e)) keep.Add(e);
            return keep;
        }
    }
}
