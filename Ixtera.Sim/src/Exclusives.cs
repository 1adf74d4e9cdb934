using System;
using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>Repair by repair content.</summary>
public sealed class WeaponMods
{
    public int Bonus, Beast, Execute, Crit, CritMul = 1500, Opening, Guard; // permille
    public int Riposte, RiposteMore, BurnPer, BurnMs, BurnHeal;             // permille; ms
    public int StunChance, StunMs, Lifesteal, SlowPct, SlowMs, Splash, Aura, KillHeal, Reach;
    public int WildFloor;       //: the wild roll's lower edge, permille (Chosen)
    public int SkillDamage, HealingReceived, RageGain;
    public int HitChance, ArmourPierce, DefFlat, SkillMs;
    /// <summary>What the weapon does against a kind, permille on top: built from its own
    /// rolled effects, and applied to an ordinary blow only at Boost time (like the wild
    /// roll and Taunt) — not to a skill's own hit.  Indexed 1-4 by Restraint's
    /// Kind, which is this table.</summary>
    public readonly int[] VsType = new int[16];

    public int HealMore, LongRange, BurnMore, Dodge;
}

/// <summary>Forge — exclusive gear. Pure rules: nothing here knows a person, a queue
/// or an item ledger, so every client reaches the same result from the same seed.
/// The Bible's table is read only to know which weapons exist
/// and that their effect ids are 1-32 (the values are
/// free parameters).</summary>
public static class Exclusives
{
    /// <summary>Tier 5 is not a tier: the same weapon, rolled past its top.</summary>
    public const int MaxTier = 4;

    public static readonly string[] TierName = {
        "Damaged", "Tier 3", "Tier 2", "Tier 1", "Chosen" };
    public static readonly string[] TierColour = {
        "#B6A591", "#75CCDE", "#F1CB5C", "#F66B6B", "#F66B6B" };

    public static readonly int[] Cost = { 5, 5, 8, 12 };            // fragments to attempt 1..4
    public static readonly int[] UpChance = { 30_000, 15_000, 5_000 };
    public static readonly int[] PityAt = { 4, 8, 15 };
    public static readonly int[] StatBonus = { 0, 5, 10, 15, 25 };  // a simple bonus
    static readonly (int Lo, int Hi)[] Range = {
        (0, 0), (40, 80), (40, 80), (30, 60), (30, 60), (30, 60),
        (30, 60), (60, 120), (60, 120), (60, 120), (60, 120) };
    static readonly int[] Scale = { 0, 1000, 1250, 1500, 2000 };

    public const int RecastIron = 60, SmeltIron = 120, SmeltFragments = 3;
    public const int FxAttack = 1, FxHp = 2, FxSpeed = 3, FxSwing = 4, FxCrit = 5, FxGuard = 6;
    public const int FxVsBarbarian = 7, FxVsKnight = 8, FxVsRanger = 9, FxVsMage = 10;

    public const int ChosenCounter = 350;   // permille: a Chosen unit Restraints its counter hard

    /// <summary>The weapon's name: its soldier kind's, or a plain number when the table has
    /// no such kind.</summary>
    public static string Name(int id) => (PawnTable.Get(id, 1)?.Name ?? "Soldier " + id) + "'s weapon";

    /// <summary>One repair attempt. <paramref name="random"/> is
    /// the only way the world gets into a roll.</summary>
    public static string? Repair(ExclusiveRecord e, Func<int, int> random)
    {
        // Every early return leaves the record untouched; fragments are taken only once the
        // attempt goes ahead.
        if (e.Tier >= MaxTier) return "already Chosen";
        int cost = Cost[e.Tier];
        if (e.Fragments < cost) return $"needs {cost} fragments";
        e.Fragments -= cost;
        // The first repair from tier 0 always succeeds and rolls a fresh pair of effects. It does
        // not count as a redraw.
        if (e.Tier == 0)
        {
            e.Tier = 1; e.Pity = 0;
            e.Effects = RollEffects(1, random(int.MaxValue));
            return null;
        }
        e.Redraws++;
        // Chance is out of 100000 and climbs linearly from the base to certainty at PityAt. At
        // tier 1 with pity 2: 30000 + 2 * 70000 / 4 = 65000, so 65%.
        int chance = UpChance[e.Tier - 1] + e.Pity * (100_000 - UpChance[e.Tier - 1]) / PityAt[e.Tier - 1];
        // The pity check makes the attempt that would reach PityAt succeed whatever the roll.
        if (random(100_000) < chance || e.Pity + 1 >= PityAt[e.Tier - 1])
        {
            e.Tier++; e.Pity = 0;
            // Values are scaled up from the old tier to the new one, but the kinds stay the same.
            e.Effects = Rescale(e.Effects, e.Tier - 1, e.Tier);
        }
        else e.Pity++;
        return null;
    }

    /// <summary>
    /// Returns the same chance Repair would use now. Tier 0 and Chosen report 0.
    /// </summary>
    public static int ChanceNow(ExclusiveRecord e) => e.Tier <= 0 || e.Tier >= MaxTier
        ? 0 : UpChance[e.Tier - 1] + e.Pity * (100_000 - UpChance[e.Tier - 1]) / PityAt[e.Tier - 1];

    /// <summary>How many more attempts are guaranteed (pity).</summary>
    public static int GuaranteedIn(ExclusiveRecord e) => e.Tier <= 0 || e.Tier >= MaxTier
        ? 0 : Math.Max(1, PityAt[e.Tier - 1] - e.Pity);

    /// <summary>Deterministic xorshift roller; the seed is the durable part.</summary>
    public static Func<int, int> Seeded(int seed)
    {
        // The seed is mixed so that nearby seeds start apart. A zero state is replaced with 1
        // because xorshift never leaves zero.
        uint s = unchecked((uint)seed * 0x9E3779B1 + 0x9E3779B9);
        if (s == 0) s = 1;
        return n =>
        {
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            // Returns 0 to n - 1; a zero or negative n returns 0 but still advances the state.
            return n <= 0 ? 0 : (int)(s % (uint)n);
        };
    }

    /// <summary>A word for one effect value, the way the chip prints it: a multiplier stat as the
    /// percentage part of it over 1000 (the integer core decides format, clients
    /// don't), guard as the damage taken it costs.  Kind is the Bible's own attribute order.
    /// The one English for a kind, so the menu and the bench both say it.</summary>
    public static string EffectText(int kind, int value)
    {
        // Values are permille, shown as a percentage with one decimal: 75 prints +7.5%.
        string pct = $"+{value / 10f:0.#}%";
        return kind switch
        {
            FxAttack => pct + " attack", FxHp => pct + " HP", FxSpeed => pct + " speed",
            FxSwing => pct + " attack speed", FxCrit => pct + " chance of a 150% blow",
            FxGuard => $"-{value / 10f:0.#}% damage taken",
            FxVsBarbarian => pct + " against Barbarians", FxVsKnight => pct + " against Knights",
            FxVsRanger => pct + " against Rangers", FxVsMage => pct + " against Mages",
            _ => "",
        };
    }

    /// <summary>Two distinct counters, each a kind drawn once and a value rolled from its range.</summary>
    public static int[] RollEffects(int tier, int seed)
    {
        var rnd = Seeded(seed);
        // Draws a value from the kind's range, then scales it by the tier, clamped to 1-4. Kind 1
        // drawing 60 at tier 2 gives 60 * 1250 / 1000 = 75. Range[0] is never used.
        int Val(int k) => (Range[k].Lo + rnd(Range[k].Hi - Range[k].Lo + 1)) * Scale[Math.Max(1, Math.Min(MaxTier, tier))] / 1000;
        // rnd(FxVsMage) gives 0-9, so kinds run 1-10; b is redrawn until it differs from a.
        int a = 1 + rnd(FxVsMage), b;
        do b = 1 + rnd(FxVsMage); while (b == a);
        return new[] { a, Val(a), b, Val(b) };
    }

    /// <summary>n distinct counters: each a kind drawn once and a value rolled from its
    /// range, scaled to the tier.</summary>
    public static int[] RollEffects(int tier, int count, int seed)
    {
        var rnd = Seeded(seed); var kinds = new List<int>();
        // Count is capped at the 10 kinds that exist, since otherwise the loop could never find
        // enough distinct ones. Duplicates are redrawn; a count of 0 or below gives an empty
        // array.
        while (kinds.Count < Math.Min(FxVsMage, count)) { int k = 1 + rnd(FxVsMage); if (!kinds.Contains(k)) kinds.Add(k); }
        var fx = new int[kinds.Count * 2];
        for (int i = 0; i < kinds.Count; i++)
        {
            int k = kinds[i];
            fx[2 * i] = k;
            // Values are drawn in kind order, after all kinds are chosen, so the same seed and
            // count always give the same array.
            fx[2 * i + 1] = (Range[k].Lo + rnd(Range[k].Hi - Range[k].Lo + 1)) * Scale[Math.Max(1, Math.Min(MaxTier, tier))] / 1000;
        }
        return fx;
    }

    static int[] Rescale(int[] fx, int from, int to)
    {
        var r = (int[])(fx ?? Array.Empty<int>()).Clone();
        // Only the odd slots, the values, are rescaled; tier 0 counts as scale 1000. From tier 1
        // to tier 2, 80 becomes 80 * 1250 / 1000 = 100.
        for (int i = 1; i < r.Length; i += 2) r[i] = r[i] * Scale[Math.Max(1, to)] / Scale[Math.Max(1, from)];
        return r;
    }

    /// <summary>Smelting a lower weapon's counter into a higher one:
    /// the donor's effect replaces the same kind if the target has it, rescaled to the target.</summary>
    public static int[] Smelt(int[] target, int targetTier, int[] source, int sourceTier, int from, int slot)
    {
        var r = (int[])target.Clone();
        // Out-of-range donor or slot indices return an unchanged copy.
        if (source == null || from < 0 || 2 * from + 1 >= source.Length) return r;
        if (slot < 0 || 2 * slot + 1 >= r.Length) return r;
        int kind = source[2 * from];
        // If the target already has the donor's kind, that pair is overwritten instead of the
        // chosen slot, so a kind never appears twice. The last match wins.
        for (int i = 0; i < r.Length; i += 2) if (r[i] == kind) slot = i / 2;
        r[2 * slot] = kind;
        // Donor 60 at tier 1 smelted into tier 3 becomes 60 * 1500 / 1000 = 90.
        r[2 * slot + 1] = source[2 * from + 1] * Scale[Math.Max(1, targetTier)]
                        / Scale[Math.Max(1, sourceTier)];
        return r;
    }

    static int Effect(ExclusiveGear g, int kind)
    {
        int s = 0;
        // Sums every pair of the kind; a trailing odd element is ignored.
        for (int i = 0; i + 1 < g.Effects.Length; i += 2) if (g.Effects[i] == kind) s += g.Effects[i + 1];
        return s;
    }

    /// <summary>The gear applied to an ordinary unit.</summary>
    public static PawnDef Boost(PawnDef d, ExclusiveGear g)
    {
        if (SmithExclusives.IsSmith(g)) return SmithExclusives.Boost(d, g);
        // Multipliers are permille over 1000. StatBonus is in percent, so tier 2's 10 adds 100
        // permille: 1100, which is +10%.
        int hp = 1000 + StatBonus[g.Tier] * 10 + Effect(g, FxHp);
        int atk = 1000 + StatBonus[g.Tier] * 10 + Effect(g, FxAttack);
        int spd = 1000 + Effect(g, FxSpeed);
        // Swing reduction is floored at 500, so swing and hit times can at most halve.
        int swing = Math.Max(500, 1000 - Effect(g, FxSwing));
        // Per-weapon tier 3 extras to speed or swing, applied here rather than in Mods.
        if (g.Tier >= 3 && d.Id == 3202) spd += 111;
        if (g.Tier >= 3 && d.Id == 3403) swing = Math.Max(500, swing - 100);
        int reach = Mods(g).Reach;
        return new PawnDef(d.Id, d.Level, d.Name, d.Type, d.Velocity * spd / 1000, d.AttackSpeed,
                           d.Hp * hp / 1000, d.Attack * atk / 1000,
                           d.Range + reach, d.SwingMs * swing / 1000, d.HitMs * swing / 1000,
                           d.BulletSpeed, d.BulletId, d.AttackRestrain, d.DefenseRestrain, d.Mounted);
    }

    /// <summary>How much of a Chosen weapon's counter applies to a particular target:
    /// ChosenCounter permille on top when the weapon belongs to the line of the unit being boosted
    /// (<paramref name="unit"/>) and that line beats the thing it's aimed at (<paramref name="target"/>).
    /// Only for a Chosen weapon: below tier 4 there is nothing more to add.</summary>
    public static int CounterBonus(ExclusiveGear g, PawnDef unit, PawnDef target)
    {
        if (g == null || g.Tier < MaxTier || unit == null || target == null) return 0;
        if (SmithExclusives.IsSmith(g)) return 0;
        // Looks up the level 1 row first and falls back to level 0; an unknown weapon gives no
        // bonus.
        var basic = PawnTable.Get(g.Id, 1) ?? PawnTable.Get(g.Id, 0);
        if (basic == null || basic.Type != unit.Type) return 0;
        return SoldierLines.BeatsType(unit.Type) == target.Type ? ChosenCounter : 0;
    }

    /// <summary>
    /// A tier 0 weapon fits nothing.
    /// </summary>
    public static bool Fits(ExclusiveGear? g, PawnDef? d) => g is { Tier: > 0 } && d is not null && Fits(g.Id, d.Id);

    /// <summary>The rule itself, spelled once: a weapon fits its own kind, and a basic
    /// weapon also fits every kind that names it as its basic.</summary>
    public static bool Fits(int weapon, int kind) => kind == weapon
        || (Jobs.IsBasic(weapon) && Jobs.BasicOf(kind) == weapon);

    /// <summary>Per-weapon special mods per tier: the first special from
    /// tier 2, stronger from tier 3; tier 4 adds the second special.</summary>
    public static WeaponMods Mods(ExclusiveGear? g)
    {
        if (SmithExclusives.IsSmith(g)) return SmithExclusives.Mods(g!);
        var m = new WeaponMods();
        // Null or tier 0 returns default mods, where CritMul is still 1500 and all else is 0.
        if (g == null || g.Tier <= 0) return m;
        m.Crit += Effect(g, FxCrit);           // the Bible's attribute 33 is a blow's chance, and its +9/+15 is permille
        m.Guard += Effect(g, FxGuard);         // takes damage -21/-38
        m.VsType[1] += Effect(g, FxVsBarbarian);
        m.VsType[2] += Effect(g, FxVsKnight);
        m.VsType[3] += Effect(g, FxVsRanger);
        m.VsType[4] += Effect(g, FxVsMage);
        // Tiers 2 and 3 pass level 1 and level 2 to Special; tier 4 keeps level 2 and adds Second.
        if (g.Tier >= 2) Special(m, g.Id, g.Tier >= 3 ? 2 : 1);
        if (g.Tier >= MaxTier) Second(m, g.Id);
        return m;
    }

    // the weapons' own specials
    static void Special(WeaponMods m, int id, int level)
    {
        // Unknown ids fall through with no change in both Special and Second.
        bool big = level >= 2;
        switch (id)
        {
            case 3101: // Claymore
                m.Bonus += big ? 200 : 100;
                break;
            case 3102: // Bastard Sword
                m.Lifesteal += big ? 150 : 100; m.Bonus += big ? 100 : 0; break;
            case 3103: // Chivalric Polearm
                m.Bonus += big ? 250 : 150; if (big) m.Splash += 300;
                break;
            case 3104: // Spiked Flail
                m.StunChance += big ? 100 : 50; if (big) m.StunMs += 500; break;
            case 3105: // Banner of Valor
                m.Aura += big ? 100 : 50;
                if (big) m.Guard += 50; break;
            case 3106: // Sanguine Longbow
                m.Lifesteal += big ? 100 : 50; if (big) m.KillHeal += 50; break;
            case 3201: // Dual Buckler
                m.Guard += big ? 150 : 100; m.Bonus += big ? 100 : 0; break;
            case 3202: // Hammer & Shield
                m.Guard += big ? 100 : 50; if (big) m.Riposte += 100; break;
            case 3203: // Chivalric Lance
                m.Bonus += big ? 250 : 150; m.Guard += big ? 50 : 0; break;
            case 3204: // Iceblade Warhammer
                m.Splash += big ? 200 : 100; if (big) { m.SlowPct += 15; m.SlowMs += 2000; } break;
            case 3205: // Willow Treant Shield
                m.Guard += big ? 150 : 100; m.Lifesteal += big ? 100 : 0; break;
            case 3206: // Dual Hook-Swords
                m.Riposte += big ? 150 : 100; if (big) m.RiposteMore += 500; break;
            case 3301: // Sylvan Glaive
                m.Reach++; if (big) m.Bonus += 150; break;
            case 3302: // Yaksha's Claw
                m.Bonus += big ? 250 : 150; if (big) m.Execute += 200; break;
            case 3303: // Hydra's Fang
                m.BurnPer += big ? 100 : 50; m.BurnMs += 1000;
                if (big) { m.SlowPct += 15; m.SlowMs += 2000; } break;
            case 3304: // Bone-Cutter Axe
                m.Beast += big ? 200 : 100;
                if (big) m.Bonus += 100;
                break;
            case 3305: // Zeal Spear
                m.Reach++; if (big) { m.Crit += 150; m.CritMul = 2000; } break;
            case 3306: // Hydra Harpoon
                m.BurnPer += big ? 200 : 100; if (big) m.BurnHeal += 100; break;
            case 3401: // Spear-Blade
                m.Reach++; if (big) m.Bonus += 150; break;
            case 3402: // Levin Polearm
                m.Bonus += big ? 250 : 150; if (big) { m.SlowPct += 10; m.SlowMs += 2000; } break;
            case 3403: // Rose Bolt-Caster: a wilder roll's lower edge too
                m.Crit += big ? 200 : 100; if (big) m.CritMul = 1800;
                m.WildFloor += big ? 200 : 100; break;
            case 3404: // Yinyang Orb
                m.Splash += big ? 200 : 100; if (big) m.Bonus += 150; break;
            case 3405: // Winter's Locket
                m.SlowPct += big ? 20 : 10; m.SlowMs += 1000; break;
            case 3406: // Mire Leech Whip
                m.BurnPer += big ? 150 : 50; m.Splash += big ? 200 : 100; break;
        }
    }

    // Chosen only, never alone
    static void Second(WeaponMods m, int id)
    {
        switch (id)
        {
            case 3101: m.KillHeal += 80; break;        // Claymore
            case 3102: m.Execute += 300; break;        // Bastard Sword
            case 3103: m.Opening = 2000; break;        // Chivalric Polearm
            case 3104: m.Execute += 200; break;        // Spiked Flail
            case 3105: m.Bonus += 100; break;          // Banner of Valor
            case 3106: m.Guard += 100; break;          // Sanguine Longbow
            case 3201: m.Riposte += 200; break;        // Dual Buckler
            case 3202: m.Riposte += 150; break;        // Hammer & Shield
            case 3203: m.Opening = 2000; break;        // Chivalric Lance
            case 3204: m.StunChance += 100; break;     // Iceblade Warhammer
            case 3205: m.KillHeal += 100; break;       // Willow Treant Shield
            case 3206: m.StunChance += 100; break;     // Dual Hook-Swords
            case 3301: m.Crit += 150; break;           // Sylvan Glaive
            case 3302: m.Opening = 2000; break;        // Yaksha's Claw
            case 3303: m.Execute += 300; break;        // Hydra's Fang
            case 3304: m.KillHeal += 100; break;       // Bone-Cutter Axe
            case 3305: m.Opening = 2000; break;        // Zeal Spear
            case 3406: m.BurnHeal += 100; break;       // Mire Leech Whip
            case 3306: m.Splash += 300; break;         // Hydra Harpoon
            case 3401: m.Crit += 150; break;           // Spear-Blade
            case 3402: m.Guard += 100; break;          // Levin Polearm
            case 3403: m.Execute += 300; break;        // Rose Bolt-Caster
            case 3404: m.StunChance += 100; break;     // Yinyang Orb
            case 3405: m.StunChance += 150; break;     // Winter's Locket
        }
    }

    /// <summary>How a weapon's Forge mods read in a chip's terms — the "its own special"
    /// part of one.  Tier comes with it — a weapon below tier 2 has none —
    /// and tier 4's second special is an "and", not a second thing.</summary>
    public static string? SpecialText(int id, int tier)
    {
        if (tier < 2) return null;
        var tiers = new List<string>();
        var first = new WeaponMods();
        Special(first, id, tier >= 3 ? 2 : 1);
        Describe(first, tiers);
        if (tier >= MaxTier)
        {
            // Only the second special is described here. The first is already in tiers, so the
            // second joins it as a single "and" entry.
            var second = new WeaponMods { CritMul = 1500 };
            Second(second, id);
            var more = new List<string>();
            Describe(second, more);
            tiers.Add("and " + string.Join(", ", more));
        }
        return string.Join(", ", tiers);
    }

    static void Describe(WeaponMods m, List<string> p)
    {
        // Integer division truncates, so 155 shows as 15%.
        if (m.Bonus > 0) p.Add($"+{m.Bonus / 10}% damage");                 // the same permille every other figure here uses
        if (m.Lifesteal > 0) p.Add($"heals {m.Lifesteal / 10}% of the damage dealt");
        if (m.Splash > 0) p.Add($"blows splash {m.Splash / 10}% onto neighbours");
        if (m.StunChance > 0) p.Add($"+{m.StunChance / 10}% chance to stun{(m.StunMs > 0 ? $", {m.StunMs / 1000f:0.#} s longer" : "")}");
        if (m.Aura > 0) p.Add($"war cry +{m.Aura / 10}% more");
        if (m.Guard > 0) p.Add($"{m.Guard / 10}% less damage taken");
        if (m.KillHeal > 0) p.Add($"a kill heals {m.KillHeal / 10}% HP");
        if (m.Riposte > 0) p.Add($"+{m.Riposte / 10}% chance to strike back{(m.RiposteMore > 0 ? $", {m.RiposteMore / 10}% harder" : "")}");
        if (m.SlowPct > 0) p.Add($"slows {m.SlowPct}% for {m.SlowMs / 1000f:0.#} s");
        if (m.Reach > 0) p.Add($"reach +{m.Reach}");
        if (m.Execute > 0) p.Add($"+{m.Execute / 10}% against foes below 30% HP");
        if (m.BurnPer > 0) p.Add($"burns {m.BurnPer / 10}% of attack a second more{(m.BurnMs > 0 ? $", {m.BurnMs / 1000f:0.#} s longer" : "")}");
        if (m.BurnHeal > 0) p.Add($"heals {m.BurnHeal / 10}% of the damage dealt to burning foes");
        if (m.Beast > 0) p.Add($"+{m.Beast / 10}% against beasts and monsters");
        // The lower edge is 700 plus WildFloor and the span is 800. WildFloor 200 prints 90-170%.
        if (m.WildFloor > 0) p.Add($"wild rolls {(700 + m.WildFloor) / 10}-{(700 + m.WildFloor + 801 - 1) / 10}%");
        if (m.Crit > 0) p.Add($"{m.Crit / 10}% chance of a {m.CritMul / 10}% blow");
        if (m.Opening > 0) p.Add("double damage in its first 3 s on the field");
    }
}
