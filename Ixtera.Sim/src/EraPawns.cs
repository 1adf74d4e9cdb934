using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>The era of arms that are gunpowder and later.  Their numbers belong beside the
/// era, because an era is what we are adding; the eras already in the table are its
/// history.  Each kind is written once at its base numbers and grown to every level.</summary>
public static class EraPawns
{
    /// <summary>The bullets the guns and the lasers fire, each in its own class.</summary>
    public const int Ball = 5111, Laser = 5112;


    /// <summary>
    /// Null until first read; Rows builds the list once and keeps it.
    /// </summary>
    static List<PawnDef>? rows;

    /// <summary>Every kind of the era at every level from its entry level on, built on first use.</summary>
    public static IReadOnlyList<PawnDef> Rows => rows ??= Built();

    /// <summary>
    /// rows is assigned before any Kind call because Kind appends straight into it; the same list
    /// is then returned to Rows.
    /// </summary>
    static List<PawnDef> Built()
    {
        rows = new();
        // The arguments are id, name, type, velocity, attack speed, base HP, base attack, range,
        // swing ms, hit ms, bullet speed, bullet id, then the attack and defence restrain pairs.
        // The restrain arrays are shared by reference across all levels of a kind.
        Kind(3501, "Catapult",     5,  60, 4,  50,  15,   5,   0,  300,  500, 5003, new[] {100, 3000}, new int[0]);
        Kind(5301, "Musketeer",    3, 100, 5, 120,  13,   4,   0,  300,  900, Ball, new[] {1, 1500}, new[] {1, 550});
        Kind(5201, "Royal Guard",  2,  80, 8, 380,   9,   2, 840,  560,    0,    0, new[] {3, 1500}, new[] {3, 550});
        Kind(5401, "Grenadier",    4,  95, 6, 260,  15,   3,   0,  400,  450, 5003, new[] {2, 1500}, new[] {2, 550});
        Kind(5501, "Cannon",       5,  55, 4,  90,  26,   6,   0,  400,  700, 5003, new[] {100, 3000}, new int[0]);
        Kind(6101, "Trench Raider", 1,  95, 6, 200,  16,   1, 840,  560,    0,    0, new[] {4, 1500}, new[] {4, 550});
        Kind(6301, "Rifleman",     3, 105, 5, 140,  18,   5,   0,  250, 1100, Ball, new[] {1, 1500}, new[] {1, 550});
        Kind(6401, "Flamethrower", 4,  95, 6, 340,  17,   2,   0,  300,  900, 5019, new[] {2, 1500}, new[] {2, 550});
        Kind(6501, "Field Gun",    5,  70, 4, 150,  40,   7,   0,  400,  900, 5003, new[] {100, 3000}, new int[0]);
        Kind(8101, "Exo-trooper",  1, 100, 6, 320,  24,   1, 840,  560,    0,    0, new[] {4, 1500}, new[] {4, 550});
        Kind(8201, "Mech",         2,  80, 9, 900,  22,   1, 900,  500,    0,    0, new[] {3, 1500}, new[] {3, 550});
        Kind(8301, "Space Ranger", 3, 110, 5, 200,  26,   5,   0,  200, 1500, Laser,new[] {1, 1500}, new[] {1, 550});
        Kind(8401, "Drone",        4, 190, 6, 220,  18,   4,   0,  250, 1400, Laser,new[] {2, 1500}, new[] {2, 550});
        return rows;
    }

    /// <summary>
    /// Adds one row per level, levels 0 to 10, so Jobs.Growth needs at least 11 entries. From 1
    /// keeps all eleven levels; from 3 starts at level 4.
    /// </summary>
    static void Kind(int id, string name, int type, int velocity, int attackSpeed,
        int hp, int attack, int range, int swing, int hit, int bulletSpeed, int bullet,
        int[] attackRestrain, int[] defenseRestrain, int from = 1)
    {
        // Every level's numbers go in the table, so the level a soldier took changes what
        // one does — the rule that a higher level is a better soldier.
        for (int level = 0; level <= 10; level++)
        {
            int growth = Jobs.Growth[level];

            // growth is already in thousandths
            if (level < 2 * from - 2) continue;
            // Only HP and attack grow with level, truncated by integer division. With HP 120 and
            // growth 1250, the row gets 120 * 1250 / 1000 = 150.
            rows!.Add(new(id, level, name, type, velocity, attackSpeed,
                hp * growth / 1000, attack * growth / 1000, range, swing, hit,
                bulletSpeed, bullet, attackRestrain, defenseRestrain, false));
        }
    }
}
