using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    /// <summary>
    /// Monsters, generated rather than data-filed: three poses (Big, Blob, Flying)
    /// over their species lists, ids counted up from FirstId in that order.
    /// Big poses are slow and hit hard, Blob poses are light, Flying poses come
    /// fast and fragile.
    /// </summary>
    public static class Monsters
    {
        /// <summary>
        /// Ids are positional: Big first, then Blob, then Flying. Adding or reordering a species
        /// shifts every later id, so append only to the end of Flying.
        /// </summary>
        public const int FirstId = 7101;

        public static readonly string[] Big =
        {
            "Alien", "Birb", "BlueDemon", "Bunny", "Cactoro", "Demon", "Dino", "Fish",
            "Frog", "Monkroose", "MushroomKing", "Ninja", "Orc", "Orc_Skull",
            "Tribal", "Yeti",
        };

        public static readonly string[] Blob =
        {
            "Alien", "Birb", "Cactoro", "Cat", "Chicken", "Dog", "Fish", "GreenBlob",
            "GreenSpikyBlob", "Mushnub", "Mushnub_Evolved", "Ninja", "Orc", "Pigeon",
            "PinkBlob", "Wizard", "Yeti",
        };

        public static readonly string[] Flying =
        {
            "Alpaking", "Alpaking_Evolved", "Armabee", "Armabee_Evolved", "Demon",
            "Dragon", "Dragon_Evolved", "Ghost", "Ghost_Skull", "Glub", "Glub_Evolved",
            "Goleling", "Goleling_Evolved", "Hywirl", "Pigeon", "Squidle", "Tribal",
        };

        /// <summary>
        /// Keys are the full "Pose Species" names built in All, so a species that appears in
        /// several poses is a boss only in the pose listed here.
        /// </summary>
        static readonly HashSet<string> Bosses = new HashSet<string>
        {
            "Big MushroomKing", "Big Demon", "Big Yeti", "Big Orc_Skull",
            "Blob Mushnub_Evolved", "Blob GreenSpikyBlob",
            "Flying Dragon_Evolved", "Flying Goleling_Evolved", "Flying Ghost_Skull",
            "Flying Armabee_Evolved", "Flying Alpaking_Evolved", "Flying Glub_Evolved",
        };

        static readonly int[] None = new int[0];

        static List<PawnDef> rows;
        static Dictionary<string, int> idOf;

        /// <summary>Every monster, in id order.</summary>
        public static IReadOnlyList<PawnDef> All
        {
            // Built lazily on first read. The build is unguarded, so two threads reaching it at
            // once can each start their own list.
            get
            {
                if (rows != null) return rows;
                rows = new List<PawnDef>();
                idOf = new Dictionary<string, int>();
                int id = FirstId;
                foreach (string n in Big)
                    Add(id++, "Big " + n, 75, 600, 25, 1, 1100, 650, 0, 0);
                foreach (string n in Blob)
                {
                    // The Wizard is the only ranged monster. Its nonzero bullet speed makes
                    // IsRanged true, and its range is 3 where every other monster has 1.
                    if (n == "Wizard")
                        Add(id++, "Blob " + n, 100, 80, 9, 3, 0, 500, 400, 5101); // mage
                    else
                        Add(id++, "Blob " + n, 100, 90, 8, 1, 800, 500, 0, 0);
                }
                foreach (string n in Flying)
                    Add(id++, "Flying " + n, 130, 220, 14, 1, 900, 520, 0, 0);
                return rows;
            }
        }

        /// <summary>Adds one monster; bosses get half again as much hp and attack.</summary>
        static void Add(int id, string name, int velocity, int hp, int attack, int range,
            int swingMs, int hitMs, int bulletSpeed, int bulletId)
        {
            // Integer math rounds down, so 25 attack becomes 37 and 9 becomes 13. Hp 600 becomes
            // 900.
            if (Bosses.Contains(name)) { hp = hp * 3 / 2; attack = attack * 3 / 2; }
            rows.Add(new PawnDef(id, 1, name, PawnType.Monster, velocity, 6, hp, attack,
                range, swingMs, hitMs, bulletSpeed, bulletId, None, None));
            // The same name in two poses gets different keys ("Big Orc" and "Blob Orc"), so idOf
            // never collides.
            idOf[name] = id;
        }

        /// <summary>
        /// This touches All, so the first call builds the roster.
        /// </summary>
        public static bool IsMonster(int id)
        { return id >= FirstId && id < FirstId + All.Count; }

        /// <summary>
        /// A monster at a level from 1 to 10; null when the id is not a monster.
        /// </summary>
        public static PawnDef Get(int id, int level = 1)
        {
            if (!IsMonster(id)) return null;
            PawnDef basic = All[id - FirstId];
            // Levels outside 1 to 10 are clamped rather than rejected.
            level = Math.Max(1, Math.Min(10, level));
            // Level 1 returns the shared cached row, so callers must not treat it as a private
            // copy.
            if (level == 1) return basic;
            // Each level above the first adds 40% to hp and attack.
            int f = 100 + 40 * (level - 1);
            // Level 10 gives f = 460. A boss Big hp of 900 becomes 4140, and attack 37 becomes
            // 170.
            return new PawnDef(basic.Id, level, basic.Name, basic.Type, basic.Velocity,
                basic.AttackSpeed, basic.Hp * f / 100, basic.Attack * f / 100, basic.Range,
                basic.SwingMs, basic.HitMs, basic.BulletSpeed, basic.BulletId, None, None);
        }

        /// <summary>The monster id for a species or boss name; zero when unknown.</summary>
        public static int IdOf(string name)
        { if (rows == null) { var ignore = All; } return name != null && idOf.TryGetValue(name, out int id) ? id : 0; }
    }
}
