/*
 * Keeps, for each job kind, its rage cost and the name and text of its active and passive skill,
 * plus the tuning numbers those skills use. All five lookups read one table keyed by kind, and an
 * unknown kind gives 0 rage and null strings. Only Rage heeds Off, so setting it zeroes every cost
 * while names and texts still show. Where a text gives a percentage, its constant is in
 * thousandths: Impale's 180% is 1800.
 */
using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>
/// The job skills at the data level - rage cost, the show strings, and the one multiplier the sim
/// applies for each. A job with no cost and no active skill has only its passive.
/// </summary>
public static class JobSkills
{
    /// <summary>
    /// Active and ActiveText are null for a passive-only job, whose Rage is 0.
    /// </summary>
    private struct Row
    {
        public int Rage;
        public string Active;
        public string ActiveText;
        public string Passive;
        public string PassiveText;
    }
    /// <summary>
    /// Keys come in four groups of five, 3102-3106, 3202-3206, 3302-3306 and 3402-3406; four kinds
    /// (3106, 3202, 3305, 3403) have no active skill.
    /// </summary>
    private static readonly Dictionary<int, Row> rows = new()
    {
        [3102] = R(15,
            "Frenzy", "its blow, then it swings 50% faster for 5 s and heals 10% of the damage it deals",
            "Fury", "swings 30% faster below half health"),
        [3103] = R(10,
            "Impale", "a thrust: 180% to the target and 120% to the enemy behind it",
            "Long Reach", "strikes from the second rank (reach 2)"),
        [3104] = R(12,
            "Skull Smash", "200% and stuns the target for 1.5 s",
            "Crusher", "a 15% chance to stun the target for 1 s"),
        [3105] = R(18,
            "Warhorn", "its blow, then allies within 2 deal +20% for 6 s",
            "War Cry", "Barbarians within 2 deal +10% damage"),
        [3106] = R(0, null, null,
            "Blood Price", "heals 25% of the damage it deals; +20% damage below half health"),
        [3202] = R(0, null, null,
            "Bulwark", "takes 20% less damage; allies beside it take 10% less from arrows and bolts"),
        [3203] = R(18,
            "Brace", "its blow, then it and the allies beside it take 25% less damage for 4 s",
            "Long Reach", "strikes from the second rank (reach 2)"),
        [3204] = R(20,
            "Hammer Slam", "150% to every enemy beside it, slowed 30% for 3 s",
            "Crush", "blows splash 30% onto the target's neighbours"),
        [3205] = R(22,
            "Lay on Hands", "heals the most hurt ally within 3 by 15% of its health (waits for one below 80%)",
            "Aura of Mending", "allies within 2 heal 0.5% of their health a second"),
        [3206] = R(20,
            "Shield Bash", "200% and stuns the target for 1.5 s; then it takes 30% less for 3 s",
            "Riposte", "a 20% chance to strike back at a melee attacker"),
        [3302] = R(9,
            "Piercing Bolt", "a bolt through every enemy in line to full reach, 150% each",
            "Heavy Bolts", "+20% damage to heroes and machines"),
        [3303] = R(10,
            "Poison Cloud", "the target and the enemies beside it are poisoned for 20% of its attack a second for 5 s and heal 50% less",
            "Poison", "poison: 10% of its attack a second for 4 s"),
        [3304] = R(12,
            "Hunter's Mark", "its arrow, then the target takes 20% more from everyone for 5 s (heroes first)",
            "Beastbane", "+30% damage to beasts and monsters; quick on its feet"),
        [3305] = R(0, null, null,
            "Deadeye", "+7% damage for each cell beyond 2 to its target (+28% at reach 6); reach 6, slow reload"),
        [3306] = R(12,
            "Fire Rain", "arrows on the target and every enemy beside it: 80% each, burning 20% a second for 3 s",
            "Fire Arrows", "fire arrows burn: 10% of its attack a second for 3 s"),
        [3402] = R(10,
            "Arcane Missiles", "3 bolts: the target and the 2 enemies nearest it within reach, 100% each",
            "Far Sight", "reach 4"),
        [3403] = R(0, null, null,
            "Wild Magic", "casts fast; each bolt does 70-150%, and one above 140% stuns for 0.5 s"),
        [3404] = R(11,
            "Meteor", "200% to the target and 100% to the enemies beside it; the target is stunned 1 s",
            "Great Bolts", "bolts splash 25% onto the target's neighbours"),
        [3405] = R(11,
            "Ice Prison", "the target freezes for 2 s; the enemies beside it move 40% and swing 30% slower for 3 s",
            "Frost", "frost slows the target by 30% for 2 s"),
        [3406] = R(11,
            "Inferno", "150% to the target; it and every enemy beside it burn for 25% of its attack a second for 4 s",
            "Firestorm", "fireballs burn the target and splash 30% onto its neighbours"),
    };
    private static Row R(int rage, string active, string activeText, string passive, string passiveText) =>
        new() { Rage = rage, Active = active, ActiveText = activeText, Passive = passive, PassiveText = passiveText };
    /// <summary>
    /// Off is checked first, so with Off set every kind, known or not, costs 0.
    /// </summary>
    public static int Rage(int kind) => !Off && rows.TryGetValue(kind, out var row) ? row.Rage : 0;
    /// <summary>
    /// Gives null both for an unknown kind and for a known passive-only kind, so null alone does
    /// not tell them apart.
    /// </summary>
    public static string? Active(int kind) => rows.TryGetValue(kind, out var row) ? row.Active : null;
    public static string? ActiveText(int kind) => rows.TryGetValue(kind, out var row) ? row.ActiveText : null;
    /// <summary>
    /// Every row has a passive, so null here means the kind is not in the table.
    /// </summary>
    public static string? Passive(int kind) => rows.TryGetValue(kind, out var row) ? row.Passive : null;
    public static string? PassiveText(int kind) => rows.TryGetValue(kind, out var row) ? row.PassiveText : null;
    /// <summary>When set, Rage reports 0 for every job.</summary>
    public static bool Off;

    // the ramps
    public const int FrenzySwing = 667, FrenzyMs = 5000, FrenzyLifesteal = 100;
    public const int ImpaleMain = 1800, ImpaleBehind = 1200;
    public const int SmashBlow = 2000, SmashStunMs = 1500;
    public const int WarhornAttack = 1200, WarhornMs = 6000;
    /// <summary>
    /// Damage-taken factors keep a share of the damage: Brace's 25% less is 750, and Shield Bash's
    /// 30% less is BashTaken 700.
    /// </summary>
    public const int BraceTaken = 750, BraceMs = 4000;
    /// <summary>
    /// SlamSlow 700 keeps 70% of speed, the 30% slow of the Hammer Slam text; values ending in Ms
    /// are milliseconds, 3000 being its 3 s.
    /// </summary>
    public const int SlamBlow = 1500, SlamSlow = 700, SlamMs = 3000;
    /// <summary>
    /// 150 is the 15% of health healed, LayOnHandsBelow 800 is the 80% health an ally must fall
    /// below, and the reach is 3 cells.
    /// </summary>
    public const int LayOnHands = 150, LayOnHandsBelow = 800, LayOnHandsReach = 3;
    public const int BashBlow = 2000, BashStunMs = 1500, BashTaken = 700, BashMs = 3000;
    public const int PiercingBolt = 1500;
    /// <summary>
    /// HealCut 500 is the 50% less healing a poisoned target gets.
    /// </summary>
    public const int CloudPoison = 200, CloudMs = 5000, HealCut = 500;
    public const int MarkTaken = 1200, MarkMs = 5000;
    public const int FireRain = 800, FireRainBurn = 200, FireRainMs = 3000;
    public const int Missiles = 3;
    public const int MeteorMain = 2000, MeteorSplash = 1000, MeteorStunMs = 1000;
    /// <summary>
    /// IceSlow 600 leaves 60% of move speed, the text's 40% slower; IceSwing 1300 stands for the
    /// 30% slower swing.
    /// </summary>
    public const int IceStunMs = 2000, IceSlow = 600, IceSwing = 1300, IceMs = 3000;
    public const int InfernoMain = 1500, InfernoBurn = 250, InfernoMs = 4000;
    /// <summary>
    /// Deadeye 70 is 7% per cell beyond 2, so at reach 6 the four extra cells give 280, the +28% of
    /// its text; Crush 300 is the 30% splash.
    /// </summary>
    public const int Crush = 300, GreatBolts = 250, BloodPrice = 250, BloodPriceWounded = 200, Bulwark = 200, BulwarkCover = 100, HeavyBolts = 200, Deadeye = 70;
    /// <summary>
    /// WildLow 700 is the 70% floor of a Wild Magic bolt; a bolt above WildJolt 1400 (140%) stuns
    /// for WildJoltMs 500, half a second.
    /// </summary>
    public const int WildLow = 700, WildSpread = 801, WildJolt = 1400, WildJoltMs = 500;
}
