using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    /// <summary>
    /// Pawn levelling: four lines, each a basic kind and five jobs, with XP
    /// thresholds per level and the mapping of old saved levels.
    /// </summary>
    public static class Jobs
    {
        /// <summary>Growth per level, in thousandths.</summary>
        public static readonly int[] Growth = { 1000, 1114, 1240, 1381, 1537, 1713, 1905, 2124, 2362, 2634, 2928 };
        public const int MaxLevel = 10;

        /// <summary>
        /// The era is clamped to 1..5, so the cap runs 2..10.
        /// </summary>
        public static int EraCap(int era) { return Math.Max(1, Math.Min(5, era)) * 2; }

        public const int TickMs = 30000;
        public const int TickXp = 5;
        public const int TickFood = 5;
        public const int WaitedXp = 1;
        public const int MaxJobs = 8;

        public static int LevelFor(int xp)
        {
            int level = 0;
            while (level < MaxLevel && xp >= XpTo[level + 1]) level++;
            return level;
        }

        /// <summary>
        /// Work tier: new-scale kinds gain one every two levels from 1, old
        /// ones work at their level (at least 1).
        /// </summary>
        public static int Tier(PawnDef d) { return d == null ? 1 : NewScale(d.Id) ? 1 + d.Level / 2 : Math.Max(1, d.Level); }

        /// <summary>A pawn still at its scale's starting level.</summary>
        public static bool Fresh(PawnDef d) { return d != null && (NewScale(d.Id) ? d.Level == 0 : d.Level == 1); }

        public static readonly int[] Places = { 0, 5, 10, 15 };
        public static readonly int[] Slots = { 0, 2, 4, 6 };

        public const int UnlockFood = 100;
        public const int UnlockGold = 50;
        public const int UnlockSeconds = 120;
        public const int BattleXp = 3, WinXp = 3, KillXp = 2, MaxBattleXp = 20;
        public const int BookXp = 20, TalentXp = 30;
        public static int[] UnlockCost(int n) { return Res.Of(UnlockFood * n, 0, 0, UnlockGold * n); }

        /// <summary>The line kinds: 31xx..34xx, with xx from 01 (the basic
        /// kind) to 06.</summary>
        public static bool InLines(int kind)
        {
            // The modulo checks shut out in-range kinds such as 3150 or 3200 that are not in a
            // line.
            return kind >= 3101 && kind <= 3406 && kind % 100 >= 1 && kind % 100 <= 6 && kind / 100 >= 31 && kind / 100 <= 34;
        }

        public static bool IsBasic(int kind) { return Array.IndexOf(Basics, kind) >= 0; }
        public static bool IsJob(int kind) { return InLines(kind) && !IsBasic(kind); }

        /// <summary>The basic kind of a line kind's line, or 0.</summary>
        public static int BasicOf(int kind)
        {
            // 3204 maps to 3201.
            return InLines(kind) ? kind / 100 * 100 + 1 : 0;
        }

        public static int[] JobsOf(int basic)
        {
            // Works for any kind in the line, because xx is dropped; the result is xx 02..06.
            int f = basic / 100 * 100;
            return new[] { f + 2, f + 3, f + 4, f + 5, f + 6 };
        }

        /// <summary>The Technology points a job needs.</summary>
        public static int TechFor(int job) { return job == 3105 || job == 3404 ? 2 : job == 3302 || job == 3202 ? 3 : 0; }

        /// <summary>Whether a kind uses the new level scale: a line kind or
        /// an era pawn.</summary>
        public static bool NewScale(int kind)
        {
            if (InLines(kind)) return true;
            // The era-kind set is built on the first call and reused after that.
            if (eraKinds == null)
            {
                var s = new HashSet<int>();
                foreach (var d in EraPawns.Rows) s.Add(d.Id);
                eraKinds = s;
            }
            return eraKinds.Contains(kind);
        }

        static HashSet<int> eraKinds;

        /// <summary>An old save's level on the new scale: 2L-2, capped at
        /// MaxLevel and floored at 1 for jobs, 0 otherwise. Old-scale kinds
        /// keep their level.</summary>
        public static int FromOld(int kind, int oldLevel)
        {
            // Old level 3 becomes 4, and old level 7 becomes 12, which is capped at 10. Old level
            // 1 becomes 0, but jobs are floored at 1.
            return NewScale(kind) ? Math.Max(IsJob(kind) ? 1 : 0, Math.Min(MaxLevel, 2 * oldLevel - 2)) : oldLevel;
        }

        public static readonly int[] XpTo = { 0, 30, 90, 180, 300, 480, 720, 1050, 1470, 2010, 2700 };

        public static readonly int[] Basics = { 3101, 3201, 3301, 3401 };
    }
}
