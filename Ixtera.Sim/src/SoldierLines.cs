/*
 * Builds, on the first read of Rows, a table of unit rows. Each of the 24 listed kinds gets eleven
 * rows, eras 0 to 10, with health and attack scaled by Jobs.Growth. Each kind also gets counter
 * bonuses against the one type its own type beats. Each kind's special ability is recorded while
 * those rows are built, so SpecialOf and SpecialText depend on that build. Mounted derives and
 * caches a faster, sometimes weaker, riding copy of a row, and OnFoot looks up the walking row
 * again.
 */
using System;
using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>
/// The soldier lines: six kinds for each of the four unit types,
/// each grown across the eras and countering one type.
/// </summary>
public static class SoldierLines
{
    /// <summary>Per mille both ways against the named foe: 1.5 dealt, 0.55 taken.</summary>
    public const int CounterDealt = 1500, CounterTaken = 550;

    /// <summary>The special abilities a kind can have.</summary>
    public const int None = 0, Fury = 1, Stun = 2, Lifesteal = 3, WarCry = 4,
        Guard = 5, Splash = 6, HealAura = 7, Riposte = 8, Poison = 9, Burn = 10,
        BeastBane = 11, Wild = 12, Frost = 13, Firestorm = 14, BigSplash = 15,
        HeavyBolts = 16, Deadeye = 17;

    /// <summary>
    /// Bullet ids for the ranged kinds. Melee kinds pass 0 for bullet and bullet speed and a
    /// nonzero swing time, while ranged kinds pass a swing of 0.
    /// </summary>
    const int Bolt = 5101, Arrow = 5001,
              FireArrow = 5019;

    /// <summary>
    /// Null until Rows is first read; after that it holds every row in the order Kind adds them.
    /// </summary>
    static List<PawnDef> rows;

    public const int PikemanHorseSpeed = 150;

    /// <summary>Every kind at every era, built on first use.</summary>
    public static IReadOnlyList<PawnDef> Rows
    {
        get
        {
            // Later reads return the same list without rebuilding it.
            if (rows is not null) return rows;
            // The list must exist before the Kind calls, since each call appends its rows to it.
            rows = [];
            // Arguments in order: id, name, type, velocity, attack speed, health, attack, range,
            // swing, hit, bullet speed, bullet id and special.
            Kind(3101, "Barbarian", 1, 90, 6, 150, 12, 1, 900, 560, 0, 0, None);
            Kind(3102, "Berserker", 1, 95, 6, 120, 10, 1, 660, 330, 0, 0, Fury);
            Kind(3103, "Reaver", 1, 90, 6, 130, 10, 2, 840, 560, 0, 0, None);
            Kind(3104, "Skullcrusher", 1, 85, 6, 150, 12, 1, 1100, 700, 0, 0, Stun);
            Kind(3105, "Warlord", 1, 85, 7, 150, 12, 1, 1000, 650, 0, 0, WarCry);
            Kind(3106, "Bloodreaver", 1, 90, 6, 130, 11, 1, 840, 560, 0, 0, Lifesteal);
            Kind(3201, "Knight", 2, 80, 8, 265, 6, 1, 720, 480, 0, 0, None);
            Kind(3202, "Guardian", 2, 72, 9, 320, 5, 1, 800, 450, 0, 0, Guard);
            Kind(3203, "Hoplite", 2, 80, 8, 250, 6, 2, 840, 560, 0, 0, None);
            Kind(3204, "Crusader", 2, 78, 8, 265, 6, 1, 980, 560, 0, 0, Splash);
            Kind(3205, "Paladin", 2, 80, 7, 210, 5, 1, 840, 560, 0, 0, HealAura);
            Kind(3206, "Sentinel", 2, 80, 7, 255, 6, 1, 840, 560, 0, 0, Riposte);
            Kind(3301, "Ranger", 3, 110, 5, 85, 8, 4, 0, 420, 500, Arrow, None);
            Kind(3302, "Crossbow Ranger", 3, 105, 5, 115, 9, 3, 0, 700, 600, Arrow, HeavyBolts);
            Kind(3303, "Toxic Ranger", 3, 110, 5, 85, 7, 4, 0, 420, 500, Arrow, Poison);
            Kind(3304, "Hunter", 3, 120, 5, 100, 8, 4, 0, 420, 500, Arrow, BeastBane);
            Kind(3305, "Sniper", 3, 95, 5, 60, 15, 6, 0, 1200, 800, Arrow, Deadeye);
            Kind(3306, "Fire Ranger", 3, 110, 5, 95, 8, 4, 0, 560, 500, FireArrow, Burn);
            Kind(3401, "Mage", 4, 95, 6, 110, 10, 3, 0, 500, 450, Bolt,
                 None);
            Kind(3402, "Wizard", 4, 95, 6, 105, 8, 4, 0, 520, 450, Bolt,
                 None);
            Kind(3403, "Sorcerer", 4, 100, 6, 90, 9, 3, 0, 340, 500, Bolt,
                 Wild);
            Kind(3404, "Archmage", 4, 90, 7, 100, 9, 3, 0, 650, 450, Bolt,
                 BigSplash);
            Kind(3405, "Cryomancer", 4, 95, 6, 110, 9, 3, 0, 500, 450, Bolt,
                 Frost);
            Kind(3406, "Pyromancer", 4, 95, 6, 85, 8, 3, 0, 560, 450, FireArrow,
                 Firestorm);
            return rows;
        }
    }

    /// <summary>The unit type each type counters.</summary>
    public static int BeatsType(int type) => Beats(type);

    static int Beats(int type) => type switch
    {
        PawnType.Archer => PawnType.Pikeman,
        PawnType.Sowar => PawnType.Peltast,
        PawnType.Pikeman => PawnType.Sowar,
        _ => PawnType.Archer,
    };

    static void Kind(int id, string name, int type, int velocity, int attackSpeed,
                     int hp, int attack, int range, int swing, int hit,
                     int bulletSpeed, int bullet, int sp)
    {
        special[id] = sp;
        var foe = Beats(type);
        // One counter pair by default; a beast-bane adds two more.
        var attackRestrain = sp == BeastBane ? new[] { foe, CounterDealt, PawnType.Beast, 1300, PawnType.Monster, 1300 } : new[] { foe, CounterDealt };
        var defenseRestrain = new[] { foe, CounterTaken };
        // Eleven rows, era 0 through 10. Only health and attack grow, by Jobs.Growth[era] per
        // mille with truncation, so a growth of 1500 turns health 150 into 225 and attack 12 into
        // 18. All eleven rows share the same two restrain arrays.
        for (var era = 0; era <= 10; era++)
        {
            var g = Jobs.Growth[era];
            rows.Add(new PawnDef(id, era, name, type,
                velocity, attackSpeed, hp * g / 1000, attack * g / 1000, range,
                swing, hit, bulletSpeed, bullet,
                attackRestrain, defenseRestrain, false));
        }
    }

    /// <summary>
    /// Kind id to special constant, filled by Kind while Rows is built.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<int, int> special = [];

    /// <summary>One of the kind constants above, or None, for any kind.</summary>
    public static int SpecialOf(int id)
    {
        // Reading Rows once fills special; without it, a call before the first build would answer
        // None for every kind.
        if (rows is null) _ = Rows;
        return special.TryGetValue(id, out var s) ? s : None;
    }

    /// <summary>What the unit's own extra does, for the tools to say.</summary>
    public static string SpecialText(int id) => SpecialOf(id) switch
    {
        Fury => "swings 30% faster below half health",
        Stun => "a 15% chance to stun the target for 1 s",
        Lifesteal => "heals 25% of the damage it deals; +20% damage below half health",
        WarCry => "Barbarians within 2 deal +10% damage",
        Guard => "takes 20% less damage; allies beside it take 10% less from arrows and bolts",
        Splash => "blows splash 30% onto the target's neighbours",
        HealAura => "allies within 2 heal 0.5% of their health a second",
        Riposte => "a 20% chance to strike back at a melee attacker",
        Poison => "poison: 10% of its attack a second for 4 s",
        Burn => "fire arrows burn: 10% of its attack a second for 3 s",
        BeastBane => "+30% damage to beasts and monsters",
        Wild => "wild magic: each bolt does 70-150%, and one above 140% stuns for 0.5 s",
        HeavyBolts => "+20% damage to heroes and machines",
        Deadeye => "+7% damage for each cell beyond 2 to its target",
        Frost => "frost slows the target by 30% for 2 s",
        Firestorm => "fireballs burn the target and splash 30% onto its neighbours",
        BigSplash => "great bolts splash 25% onto the target's neighbours",
        _ => null,
    };

    /// <summary>
    /// The pace a mount adds, per mille, by unit type; 0 for a type
    /// that cannot ride.
    /// </summary>
    public static int HorseSpeed(int type) => type switch
    {
        PawnType.Archer or PawnType.Sowar => 400, PawnType.Peltast => 500,
        _ => type is PawnType.Pikeman ? PikemanHorseSpeed : 0,
    };

    /// <summary>How much attack a mounted unit of this type loses, per mille.</summary>
    public static int HorseAttackCut(int type) => type switch
    {
        PawnType.Pikeman or PawnType.Sowar => 200,
        _ => 0,
    };

    /// <summary>
    /// Needs a type with a nonzero horse pace and World.KindEra of the id at most 3.
    /// </summary>
    public static bool CanRide(PawnDef d) =>
        d is not null && HorseSpeed(d.Type) > 0 &&
        World.KindEra(d.Id) <= 3;

    /// <summary>Mounted rows, by kind and level.</summary>
    static readonly System.Collections.Generic.Dictionary<long, PawnDef> mounted = [];

    public static PawnDef Mounted(PawnDef d)
    {
        // A null row, an already mounted row or one that cannot ride comes back unchanged, so
        // mounting twice adds no second speed boost.
        if (d is null || d.Mounted || !CanRide(d)) return d;
        // One key per kind and level; keys stay distinct while levels are below 1000.
        var k = d.Id * 1000L + d.Level;
        if (mounted.TryGetValue(k, out var m)) return m;
        // Velocity grows by the horse pace and attack shrinks by the cut, both per mille and
        // truncated. Velocity 90 with pace 400 gives 126, and attack 12 with cut 200 gives 9. Max
        // keeps attack at least 1. Health, timings, bullets and counters carry over as they are.
        m = new PawnDef(d.Id, d.Level, d.Name, d.Type,
            d.Velocity * (1000 + HorseSpeed(d.Type)) / 1000, d.AttackSpeed,
            d.Hp, Math.Max(1, d.Attack * (1000 - HorseAttackCut(d.Type)) / 1000),
            d.Range, d.SwingMs, d.HitMs, d.BulletSpeed, d.BulletId,
            d.AttackRestrain, d.DefenseRestrain,
            mounted: true);
        // Cached, so later calls for the same kind and level return this same instance.
        return mounted[k] = m;
    }

    /// <summary>The walking row again, for the tools to show in full.</summary>
    public static PawnDef OnFoot(PawnDef d) =>
        d is null || !d.Mounted ? d
            : PawnTable.Get(d.Id, d.Level) ?? d;
}
