using System;

namespace Ixtera.Sim;

/// <summary>
/// Smith-forged exclusive gear, stored as effect pairs: the smith's
/// study, an optional extra stat and merged pieces.
/// </summary>
public static class SmithExclusives
{
    /// <summary>
    /// Effect kind codes; effects are stored as flat (kind, value) pairs, so these share the
    /// numbering space with any other effect kinds on the gear.
    /// </summary>
    public const int FxSmith = 20;
    public const int FxExtra = 21;
    public const int FxPiece = 22;

    /// <summary>The highest study.</summary>
    public const int MaxStudy = 8;

    /// <summary>
    /// Fixed-point scale: Tenths works in tenths, so a value t shows as t / 10 with t % 10 as one
    /// decimal.
    /// </summary>
    public const int TenthsScale = 10;

    /// <summary>
    /// Each line's named art: its words with a {0} for the number,
    /// and the number's range from study 0 to the highest study.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<int,
        (string Text, int Min, int Max)> Fixed = new()
    {
        [3101] = ("Cleave: each hit also strikes beside the target for {0}%", 20, 40),
        [3102] = ("Fury lasts {0} s longer", 1, 3),
        [3103] = ("Thrusts pierce: +{0}% damage to the enemies beside the target", 10, 20),
        [3104] = ("Stun chance +{0}%", 5, 12),
        [3105] = ("War Cry gives allies +{0}% attack", 5, 12),
        [3106] = ("Lifesteal +{0}%", 4, 10),
        [3201] = ("Shield blocks {0}% of damage", 5, 12),
        [3202] = ("Guarding, takes {0}% less damage", 10, 25),
        [3203] = ("+{0}% HP", 8, 18),
        [3204] = ("Splash damage +{0}%", 10, 25),
        [3205] = ("Healing +{0}%", 15, 30),
        [3206] = ("Riposte chance +{0}%", 5, 12),
        [3301] = ("+{0}% damage at long range", 8, 18),
        [3302] = ("Heavy bolts pierce {0}% armour", 8, 18),
        [3303] = ("Poison lasts {0} s longer", 1, 3),
        [3304] = ("+{0}% damage against beasts", 15, 30),
        [3305] = ("Crits deal +{0}% damage", 15, 35),
        [3306] = ("Burn damage +{0}%", 15, 30),
        [3401] = ("Bolts deal +{0}% damage", 5, 12),
        [3402] = ("Spells cast {0}% faster", 5, 12),
        [3403] = ("+{0}% chance of a double blow", 8, 18),
        [3404] = ("Splash +{0}%", 10, 25),
        [3405] = ("Frost slows {0}% more", 8, 18),
        [3406] = ("Firestorm damage +{0}%", 10, 25),
    };

    /// <summary>The extra stats a smith can add, with their amounts.</summary>
    public static readonly (Items.Stat Stat, int Amount)[] Extras =
    {
        (Items.Stat.Attack, 80),
        (Items.Stat.HpPct, 100),
        (Items.Stat.AttackSpeed, 60),
        (Items.Stat.CritChance, 50),
        (Items.Stat.CritDamage, 150),
        (Items.Stat.Lifesteal, 40),
        (Items.Stat.Dodge, 40),
        (Items.Stat.DamageTaken, 60),
        (Items.Stat.RageGain, 100),
        (Items.Stat.Speed, 50),
        (Items.Stat.SkillDamage, 100),
        (Items.Stat.StunChance, 30),
    };

    /// <summary>The line's own stat art, and the whole range it spans at study.</summary>
    public static (Items.Stat Stat, int Min, int At8) Basic(int job) =>
        Jobs.BasicOf(job) switch
        {
            3201 => (Items.Stat.Def, 8, 20),
            3101 => (Items.Stat.Atk, 15, 40),
            _    => (Items.Stat.Atk, 12, 32),
        };

    /// <summary>Tenths between low and high for a study of 0..8.</summary>
    public static int Tenths(int min, int max, int study) =>
        min * TenthsScale + (max - min) * TenthsScale * Math.Max(0, Math.Min(MaxStudy, study)) / MaxStudy;

    /// <summary>The line's basic stat at this study, rounded.</summary>
    public static int BasicAt(int job, int study)
    {
        // Rounds to nearest: with min 15, max 40 and study 3, (120 + 75 + 4) / 8 = 24.
        var (_, min, max) = Basic(job);
        return (min * MaxStudy + (max - min) * study + MaxStudy / 2) / MaxStudy;
    }

    /// <summary>The named art's words, filled in at this study.</summary>
    public static string FixedText(int job, int study)
    {
        // Lines without a named art give an empty string rather than failing.
        if (!Fixed.TryGetValue(job, out var a)) return "";
        // Example: Min 5, Max 12, study 4 gives 50 + 70 * 4 / 8 = 85, written "8.5".
        var t = Tenths(a.Min, a.Max, study);
        return a.Text.Replace("{0}", $"{t / TenthsScale}{(t % TenthsScale != 0 ? "." + t % TenthsScale : "")}");
    }

    /// <summary>What the tool shows before the line is chosen, every number written out.</summary>
    public static string FixedRange(int job) =>
        Fixed.TryGetValue(job, out var a) ? a.Text.Replace("{0}",
            $"({a.Min}-{a.Max})") : "";

    /// <summary>Study, the line's own art filled in, the add-on, and each stored piece.</summary>
    public static string Words(ExclusiveGear g)
    {
        // Study 0 is shown both for a stored smith value of 1 and for gear with no smith pair.
        var study = StudyOf(g);
        var basic = Basic(g.Id);
        var words = new System.Collections.Generic.List<string>
        {
            $"Study {study}/{MaxStudy}",
            Items.StatText(basic.Stat, BasicAt(g.Id, study)),
            FixedText(g.Id, study),
        };
        // Only the first extra pair is shown, matching ExtraOf.
        if (ExtraOf(g) is { } e)
            words.Add("extra: " + Items.StatText(e.Stat, e.Amount));
        if (Pieces(g) is { } pieces)
            foreach (var p in pieces) words.Add("merged: " + Items.Name(p));
        return string.Join("  ·  ", words);
    }

    /// <summary>
    /// The smith pair stores study + 1, so even study 0 stores 1 and still counts as smith gear.
    /// </summary>
    public static bool IsSmith(ExclusiveGear g) => g is not null && Effect(g, FxSmith) > 0;
    /// <summary>
    /// Clamped at 0 so gear with no smith pair reads as study 0, not -1.
    /// </summary>
    public static int StudyOf(ExclusiveGear g) => Math.Max(0, Effect(g, FxSmith) - 1);

    // The value of the first effect pair of this kind, 0 when there is none.
    private static int Effect(ExclusiveGear g, int kind)
    {
        // The loop stops before a trailing unpaired value, so an odd-length array never reads past
        // the end.
        for (var i = 0; i + 1 < g.Effects.Length; i += 2)
            if (g.Effects[i] == kind) return g.Effects[i + 1];
        return 0;
    }

    /// <summary>Stored piece ids in order, null when the weapon stands alone.</summary>
    public static int[] Pieces(ExclusiveGear g)
    {
        // Pairs that do not pass Items.IsPiece are dropped, so a stale id never reaches the
        // caller.
        var a = new System.Collections.Generic.List<int>();
        for (var i = 0; i + 1 < g.Effects.Length; i += 2)
            if (g.Effects[i] == FxPiece && Items.IsPiece(g.Effects[i + 1]))
                a.Add(g.Effects[i + 1]);
        // Null rather than an empty array; callers test for null.
        return a.Count > 0 ? a.ToArray() : null;
    }

    /// <summary>
    /// The extra is packed as stat * 10000 + amount, so amounts must stay below 10000 to decode.
    /// </summary>
    public static (Items.Stat Stat, int Amount)? ExtraOf(ExclusiveGear g)
    {
        // Only the first extra pair counts; any later one is ignored.
        for (var i = 0; i + 1 < g.Effects.Length; i += 2)
            if (g.Effects[i] == FxExtra)
                return ((Items.Stat)(g.Effects[i + 1] / 10000), g.Effects[i + 1] % 10000);
        return null;
    }

    /// <summary>
    /// Study is stored plus one so that study 0 still marks the gear as smith-made. An out-of-range
    /// extra index means no extra, and a merge of 0 means no piece.
    /// </summary>
    public static ExclusiveGear Make(int job, int study, int extra, int merge1, int merge2)
    {
        // The smith pair comes first, and Effect returns the first match.
        var effects = new System.Collections.Generic.List<int> { FxSmith, study + 1 };
        if (extra >= 0 && extra < Extras.Length)
        {
            effects.Add(FxExtra);
            effects.Add((int)Extras[extra].Stat * 10000 + Extras[extra].Amount);
        }
        // Merge ids are stored as given; Pieces later filters them through Items.IsPiece.
        if (merge1 != 0) { effects.Add(FxPiece); effects.Add(merge1); }
        if (merge2 != 0) { effects.Add(FxPiece); effects.Add(merge2); }
        return new ExclusiveGear { Id = job, Tier = 1, Effects = effects.ToArray() };
    }

    /// <summary>The smith's link with its line: stored pieces joined to the held unit's gear, and the basic and chosen stat add to it.</summary>
    public static PawnDef Boost(PawnDef d, ExclusiveGear g)
    {
        var study = StudyOf(g);
        var basic = Basic(g.Id);
        var held = new System.Collections.Generic.List<int>();
        var pieces = Pieces(g);
        if (pieces is not null) held.AddRange(pieces);
        // Pieces are joined before the stats are scaled, so the scaling applies to the geared row.
        d = World.WithGear(d, held.ToArray());

        // All three are per mille multipliers that start at 1000 (no change).
        var hp = 1000; var atkSpeed = 1000;
        var atk = basic.Stat == Items.Stat.Atk ? BasicAt(g.Id, study) : 0;
        var speed = 1000;
        // Hoplite's art adds HP in tenths of a percent: 80 at study 0, up to 180 at study 8.
        if (g.Id == 3203) hp += Tenths(8, 18, study);
        // Less time per swing means faster attacks; Tenths(5, 12, 8) = 120 cuts swing and hit time
        // by 12%.
        if (g.Id == 3402) atkSpeed -= Tenths(5, 12, study);
        if (ExtraOf(g) is { } e)
        {
            if (e.Stat == Items.Stat.HpPct) hp += e.Amount;
            // Divides rather than subtracts, so 60 gives 1000 * 1000 / 1060 = 943, about 5.7%
            // shorter.
            if (e.Stat == Items.Stat.AttackSpeed) atkSpeed = atkSpeed * 1000 / (1000 + e.Amount);
            if (e.Stat == Items.Stat.Speed) speed += e.Amount;
        }
        // Swing and hit times are clamped to at least 1 ms so a large speed bonus never yields
        // zero.
        return new PawnDef(d.Id, d.Level, d.Name, d.Type, d.Velocity * speed / 1000,
            d.AttackSpeed, d.Hp * hp / 1000, d.Attack + atk, d.Range,
            Math.Max(1, d.SwingMs * atkSpeed / 1000),
            Math.Max(1, d.HitMs * atkSpeed / 1000),
            d.BulletSpeed, d.BulletId, d.AttackRestrain, d.DefenseRestrain, d.Mounted);
    }

    /// <summary>The battle modifiers the gear gives: merged pieces, basic defence, the extra stat and the named art.</summary>
    public static WeaponMods Mods(ExclusiveGear g)
    {
        // Pieces come first as the base, and the later steps add on top of it.
        var held = Pieces(g);
        var m = (held is not null ? World.PieceMods(held, true) : null)
                ?? new WeaponMods();
        var study = StudyOf(g);
        // Only defence lines add their basic stat here; attack lines add it in Boost instead.
        if (Basic(g.Id).Stat == Items.Stat.Def)
            m.DefFlat += BasicAt(g.Id, study);
        if (ExtraOf(g) is { } e)
            World.AddPieceStat(m, e.Stat, e.Amount, true);
        // Without a named art, the effects gathered so far are returned as they are.
        if (!Fixed.TryGetValue(g.Id, out var art)) return m;
        var t = Tenths(art.Min, art.Max, study);
        switch (g.Id)
        {
            case 3101: m.Splash += t; break;
            // t is in tenths of a second, so multiplying by 100 gives ms: 3.0 s is t = 30, which
            // gives 3000.
            case 3102: m.SkillMs += t * 100; break;
            case 3103: m.Splash += t; break;
            // The stun lasts at least 1 s, and never shortens a longer stun set by a piece.
            case 3104: m.StunChance += t; m.StunMs = Math.Max(m.StunMs, 1000); break;
            case 3105: m.Aura += t; break;
            case 3106: m.Lifesteal += t; break;
            case 3201: m.Guard += t; break;
            case 3202: m.Guard += t; break;
            case 3204: m.Splash += t; break;
            case 3205: m.HealMore += t; break;
            case 3206: m.Riposte += t; break;
            case 3301: m.LongRange += t; break;
            case 3302: m.ArmourPierce += t; break;
            case 3303: m.BurnMs += t * 100; break;
            case 3304: m.Beast += t; break;
            case 3305: m.CritMul += t; break;
            case 3306: m.BurnMore += t; break;
            case 3401: m.Bonus += t; break;
            // The art raises the crit multiplier to at least 2000, so the added chance has an
            // effect.
            case 3403: m.Crit += t; m.CritMul = Math.Max(m.CritMul, 2000); break;
            case 3404: m.Splash += t; break;
            // SlowPct takes whole percents, so the tenth is dropped: t = 125 gives 12.
            case 3405: m.SlowPct += t / TenthsScale; m.SlowMs = Math.Max(m.SlowMs, 2000); break;
            case 3406: m.SkillDamage += t; break;
        }
        return m;
    }
}
