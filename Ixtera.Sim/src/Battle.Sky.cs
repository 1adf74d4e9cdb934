/*
 * Resolves projectile and melee skills, scales troops by the current weather, holds the terrain
 * layer, and applies per-rank hero passives through the Named methods. Many values are per-mille:
 * 1000 means unchanged, 800 is a 20% cut, and a rank g scales an effect by g/1000. Skill handlers
 * deal damage through SkillHit or ApplyHit, add buffs, and then append a SkillEvent to Casts,
 * though some branches return before that append. Weather helpers index fixed bands by Stage, and
 * terrain writes keep the occupant grid in step. Most Named hooks also call a matching New method.
 */
using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    /// <summary>
    /// A battle between two armies on a shared hex grid. All time is in
    /// milliseconds.
    /// </summary>
    public sealed partial class Battle
    {
        /// <summary>
        /// These are the weather groups a fighter can fall into; KindOf maps a PawnDef to one, and
        /// each Sky method picks its band by that group.
        /// </summary>
        private enum WeatherKind { Ranged, Horse, Foot, Wild, Shield, Other }

        /// <summary>
        /// Sky is looked up from Weather on every read, so it follows weather changes.
        /// </summary>
        public Sky Sky { get { return World.SkyOf(Weather); } }

        /// <summary>
        /// shooter may be null, and then the projectile's own Damage, attacker id and camp stand in
        /// for the shooter's stats, and several branches drop their splash. In every branch the
        /// main target takes p.Damage.
        /// </summary>
        private void LandSkillShot(Projectile p, Fighter shooter, Fighter target)
        {
            int power = SkillPower(shooter);
            // The Shell skill hands its follow-up to ShellAfter and returns before radius and the
            // cast event are recorded.
            if (p.Skill == Shell)
            {
                Hit(target, p.Damage);
                ShellAfter(p, shooter, target);
                return;
            }
            // radius only feeds the SkillEvent; area branches set it to 1.
            int radius = 0;
            switch (p.Skill)
            {
                // 3302 walks the line from the shot's origin cell through the target, out to the
                // shooter's range. Each living enemy on it other than the target and doors takes a
                // PiercingBolt blow. Without a shooter, only the target is hit.
                case 3302:
                    Hit(target, p.Damage);
                    if (shooter != null)
                        foreach (var c in LineFrom(p.FromCell, target.Cell, shooter.Def.Range))
                        {
                            // Only non-negative occupant values are fighter ids; any other value
                            // is skipped.
                            int id = occupant[c];
                            var behind = id >= 0 ? Get(id) : null;
                            if (behind != null && behind != target && !behind.Dead && behind.Camp != p.AttackerCamp && !behind.IsDoor)
                                Hit(behind, Blow(behind, JobSkills.PiercingBolt));
                        }
                    break;
                case 3303:
                    {
                        radius = 1;
                        Hit(target, p.Damage);
                        // Burn is the shooter's Attack times CloudPoison per mille, with a minimum
                        // of 1. For example, Attack 120 with CloudPoison 250 gives 30. With no
                        // shooter, the next line replaces this with the same share of the
                        // projectile's damage.
                        int burn = Math.Max(1, (shooter ?? target).Def.Attack * JobSkills.CloudPoison / 1000);
                        if (shooter == null) burn = Math.Max(1, p.Damage * JobSkills.CloudPoison / 1000);
                        foreach (var e in EnemiesWithin(target.Cell, 1, p.AttackerCamp))
                        {
                            // The duration depends only on the shooter, so every enemy in the
                            // cloud gets the same Burn and HealCut length.
                            int ms = JobSkills.CloudMs + (shooter != null ? JobEx(shooter, HeroKit.Virulence, 2000) : 0);
                            AddBuff(e, BuffKind.Burn, burn, ms, shooter);
                            AddBuff(e, BuffKind.HealCut, JobSkills.HealCut, ms, shooter);
                        }
                        break;
                    }
                case 3304:
                    Hit(target, p.Damage);
                    if (!target.Dead && shooter != null)
                    {
                        // extra is 200 plus the ThePrey and Duel values, scaled by power. With
                        // power 1000 and no ranks, extra is 200 and the mark value is 1200.
                        // Without a shooter, the fixed MarkTaken and MarkMs are used instead, and
                        // a dead target gets no mark.
                        int extra = (200 + JobEx(shooter, HeroKit.ThePrey, 50) + ExV(shooter, HeroKit.Duel, 100)) * power / 1000;
                        AddBuff(target, BuffKind.DamageTaken, 1000 + extra, JobSkills.MarkMs + JobEx(shooter, HeroKit.ThePrey, 2000), shooter);
                    }
                    else if (!target.Dead)
                        AddBuff(target, BuffKind.DamageTaken, JobSkills.MarkTaken, JobSkills.MarkMs, shooter);
                    break;
                case 3306:
                    {
                        radius = 1;
                        // Burn is Attack times FireRainBurn per mille, then raised by PitchArrows
                        // per mille. For example, Attack 100, FireRainBurn 300 and a PitchArrows
                        // value of 500 give 30, then 45.
                        int burn = Math.Max(1, (shooter != null ? shooter.Def.Attack : p.Damage) * JobSkills.FireRainBurn / 1000
                            * (1000 + (shooter != null ? JobEx(shooter, HeroKit.PitchArrows, 500) : 0)) / 1000);
                        foreach (var e in EnemiesWithin(target.Cell, 1, p.AttackerCamp))
                            if (e == target || shooter != null)
                            {
                                Hit(e, e == target ? p.Damage : Blow(e, JobSkills.FireRain));
                                if (!e.Dead) AddBuff(e, BuffKind.Burn, burn, JobSkills.FireRainMs, shooter);
                            }
                        break;
                    }
                // 3402 returns before the cast event, so it adds no SkillEvent to Casts.
                case 3402:
                    Hit(target, p.Damage);
                    return;
                case 3404:
                    radius = 1;
                    Hit(target, p.Damage);
                    // The target's stun lasts MeteorStunMs plus TwinStars. Neighbours are splashed
                    // only when a shooter exists, with MeteorSplash raised by TwinStars per mille.
                    if (!target.Dead)
                        AddBuff(target, BuffKind.Stun, 0, JobSkills.MeteorStunMs + (shooter != null ? JobEx(shooter, HeroKit.TwinStars, 500) : 0), shooter);
                    if (shooter != null)
                        foreach (var e in EnemiesWithin(target.Cell, 1, p.AttackerCamp))
                            if (e != target) Hit(e, Blow(e, JobSkills.MeteorSplash * (1000 + JobEx(shooter, HeroKit.TwinStars, 200)) / 1000));
                    break;
                case 3405:
                    radius = 1;
                    Hit(target, p.Damage);
                    if (!target.Dead)
                        AddBuff(target, BuffKind.Stun, 0, JobSkills.IceStunMs + (shooter != null ? JobEx(shooter, HeroKit.DeepFreeze, 500) : 0), shooter);
                    // The other enemies in the radius are slowed in both Velocity and AttackTime
                    // for IceMs. This runs even without a shooter, and the stunned target is
                    // excluded.
                    foreach (var e in EnemiesWithin(target.Cell, 1, p.AttackerCamp))
                        if (e != target)
                        {
                            AddBuff(e, BuffKind.Velocity, JobSkills.IceSlow, JobSkills.IceMs, shooter);
                            AddBuff(e, BuffKind.AttackTime, JobSkills.IceSwing, JobSkills.IceMs, shooter);
                        }
                    break;
                case 3406:
                    {
                        radius = 1;
                        Hit(target, p.Damage);
                        // Burn is Attack (or the projectile's damage) times InfernoBurn per mille,
                        // with a minimum of 1. Each enemy returned around the target burns for
                        // InfernoMs plus Wildfire.
                        int burn = Math.Max(1, (shooter != null ? shooter.Def.Attack : p.Damage) * JobSkills.InfernoBurn / 1000);
                        int ms = JobSkills.InfernoMs + (shooter != null ? JobEx(shooter, HeroKit.Wildfire, 1000) : 0);
                        foreach (var e in EnemiesWithin(target.Cell, 1, p.AttackerCamp))
                            AddBuff(e, BuffKind.Burn, burn, ms, shooter);
                        break;
                    }
                default:
                    Hit(target, p.Damage);
                    break;
            }
            // One event is recorded per resolved shot, carrying the radius set by the branch.
            Casts.Add(new SkillEvent { CasterId = p.AttackerId, SkillId = p.Skill, Cell = target.Cell, TargetId = target.Id, Radius = radius });

            // Blow sizes the damage for a secondary victim. With a shooter, it recomputes attacker
            // damage at pct scaled by power. Without one, it rescales the stored damage against
            // the skill's ShotPct: Damage 400, pct 500 and ShotPct 1000 give 200. The Math.Max on
            // the divisor guards a zero ShotPct.
            int Blow(Fighter victim, int pct)
            {
                if (shooter == null) return Math.Max(1, p.Damage * pct / Math.Max(1, ShotPct(p.Skill)));
                return AttackerDamage(shooter, victim, pct * power / 1000);
            }
            // With a shooter, damage goes through SkillHit. Otherwise ApplyHit runs with no
            // attacker fighter, using the projectile's id and camp, and HitRage is applied to the
            // victim directly.
            void Hit(Fighter victim, int damage)
            {
                if (shooter != null)
                {
                    SkillHit(shooter, victim, damage, true);
                    return;
                }
                ApplyHit(null, p.AttackerId, p.AttackerCamp, victim, damage, true, true, false);
                HitRage(victim);
            }
        }

        /// <summary>
        /// The skill is chosen by f.Def.Id. Rage is cleared first, and only the 3205 branch refills
        /// it. cell and radius default to the target's cell and 0 for the closing SkillEvent;
        /// self-centred skills move cell to f.Cell.
        /// </summary>
        private void MeleeSkill(Fighter f, Fighter target)
        {
            f.Rage = 0;
            int radius = 0;
            int cell = target.Cell;
            int power = SkillPower(f);
            switch (f.Def.Id)
            {
                case 3102:
                    {
                        SkillHit(f, target, AttackerDamage(f, target, 1000), false);
                        // The duration adds BloodFrenzy and, for non-heroes only, Mods.SkillMs (0
                        // when Mods is null). The same ms is used for both self buffs.
                        int ms = JobSkills.FrenzyMs + JobEx(f, HeroKit.BloodFrenzy, 2000) + (f.Hero != null ? 0 : f.Mods?.SkillMs ?? 0);
                        AddBuff(f, BuffKind.AttackTime, JobSkills.FrenzySwing, ms, f);
                        AddBuff(f, BuffKind.Lifesteal, JobSkills.FrenzyLifesteal, ms, f);
                        cell = f.Cell;
                        break;
                    }
                case 3103:
                    {
                        // LineFrom is asked for d+1 cells, and the entry at index d is checked for
                        // a second enemy, skipping doors and towers. That enemy takes ImpaleBehind
                        // plus LongSpears. The Count check covers a line that comes back short.
                        int d = Grid.Distance(f.Cell, target.Cell);
                        SkillHit(f, target, AttackerDamage(f, target, JobSkills.ImpaleMain), false);
                        var line = LineFrom(f.Cell, target.Cell, d + 1);
                        if (line.Count > d)
                        {
                            int id = occupant[line[d]];
                            var behind = id >= 0 ? Get(id) : null;
                            if (behind != null && behind != target && !behind.Dead && behind.Camp != f.Camp && !behind.IsDoor && !behind.IsTower)
                                SkillHit(f, behind, AttackerDamage(f, behind, JobSkills.ImpaleBehind + JobEx(f, HeroKit.LongSpears, 300)), false);
                        }
                        break;
                    }
                case 3104:
                    SkillHit(f, target, AttackerDamage(f, target, JobSkills.SmashBlow), false);
                    if (!target.Dead) AddBuff(target, BuffKind.Stun, 0, JobSkills.SmashStunMs, f);
                    break;
                case 3105:
                    SkillHit(f, target, AttackerDamage(f, target, 1000), false);
                    // The radius is 2, widened to 3 when EchoingHorn yields any positive value.
                    // Every ally inside gets WarhornAttack plus SouthernHorde.
                    radius = 2 + (JobEx(f, HeroKit.EchoingHorn, 1000) > 0 ? 1 : 0);
                    cell = f.Cell;
                    foreach (var a in AlliesWithin(f.Cell, radius, f.Camp))
                        AddBuff(a, BuffKind.Attack, JobSkills.WarhornAttack + ExV(f, HeroKit.SouthernHorde, 100), JobSkills.WarhornMs, f);
                    break;
                case 3203:
                    SkillHit(f, target, AttackerDamage(f, target, 1000), false);
                    radius = 1;
                    cell = f.Cell;
                    foreach (var a in AlliesWithin(f.Cell, 1, f.Camp))
                        AddBuff(a, BuffKind.DamageTaken, Shield(JobSkills.BraceTaken - JobEx(f, HeroKit.BracedSpears, 100), power), JobSkills.BraceMs, f);
                    break;
                case 3204:
                    radius = 1;
                    cell = f.Cell;
                    // Every enemy within 1 of f takes a SlamBlow scaled by power and, if still
                    // alive, a slow. The target is hit separately only when it is farther than 1,
                    // so an adjacent target is not hit twice.
                    foreach (var e in EnemiesWithin(f.Cell, 1, f.Camp))
                    {
                        SkillHit(f, e, AttackerDamage(f, e, P(JobSkills.SlamBlow)), false);
                        if (!e.Dead) AddBuff(e, BuffKind.Velocity, JobSkills.SlamSlow, JobSkills.SlamMs + JobEx(f, HeroKit.HallowedHammers, 1000), f);
                    }
                    if (Grid.Distance(f.Cell, target.Cell) > 1)
                        SkillHit(f, target, AttackerDamage(f, target, P(JobSkills.SlamBlow)), false);
                    break;
                case 3205:
                    {
                        var hurt = MostHurt(f);
                        // With no one to heal, rage is set to RageNeeded and f makes a plain
                        // ApplyHit attack. The early return means no cast event is recorded.
                        if (hurt == null)
                        {
                            f.Rage = RageNeeded(f);
                            ApplyHit(f, f.Id, f.Camp, target, AttackerDamage(f, target, 1000), false, false, false);
                            return;
                        }
                        // The heal is MaxHp times the powered LayOnHands, then times PaladinHeal,
                        // with a minimum of 1. For example, MaxHp 2000, a powered value of 200 and
                        // PaladinHeal 1000 give 400.
                        Heal(hurt, Math.Max(1, hurt.MaxHp * P(JobSkills.LayOnHands) / 1000 * PaladinHeal(f) / 1000));
                        cell = hurt.Cell;
                        // This branch records its own event, centred on the healed fighter with no
                        // radius, and returns, so the closing event is not added.
                        Casts.Add(new SkillEvent { CasterId = f.Id, SkillId = f.Def.Id, Cell = cell, TargetId = hurt.Id });
                        return;
                    }
                case 3206:
                    SkillHit(f, target, AttackerDamage(f, target, P(JobSkills.BashBlow)), false);
                    if (!target.Dead) AddBuff(target, BuffKind.Stun, 0, JobSkills.BashStunMs, f);
                    // Besides stunning the target, f itself takes Shield(BashTaken, power) as
                    // DamageTaken for BashMs.
                    AddBuff(f, BuffKind.DamageTaken, Shield(JobSkills.BashTaken, power), JobSkills.BashMs, f);
                    break;
                default:
                    SkillHit(f, target, AttackerDamage(f, target, 1000), false);
                    break;
            }
            Casts.Add(new SkillEvent { CasterId = f.Id, SkillId = f.Def.Id, Cell = cell, TargetId = target.Id, Radius = radius });

            // P scales a per-mille value by power: pct 600 with power 1200 gives 720.
            int P(int pct) { return pct * power / 1000; }
        }

        /// <summary>
        /// Mounted is tested first, so a mounted archer counts as Horse, not Ranged. Unlisted types
        /// become Other, which no Sky method changes.
        /// </summary>
        private static WeatherKind KindOf(PawnDef d)
        {
            if (d.Mounted) return WeatherKind.Horse;
            switch (d.Type)
            {
                case PawnType.Archer:
                case PawnType.Sowar:
                case PawnType.Machine: return WeatherKind.Ranged;
                case PawnType.Peltast: return WeatherKind.Shield;
                case PawnType.Pikeman:
                case PawnType.Cateran: return WeatherKind.Foot;
                case PawnType.Beast:
                case PawnType.Monster:
                    return d.IsRanged ? WeatherKind.Ranged : WeatherKind.Wild;
                case PawnType.Hero:
                    return d.IsRanged ? WeatherKind.Ranged : WeatherKind.Foot;
                default: return WeatherKind.Other;
            }
        }

        /// <summary>
        /// The weather is read as a byte and used as the index into every band array.
        /// </summary>
        private int Stage { get { return (byte)Weather; } }

        /// Your captain's rain drill, and how the ground fights a rider — both
        /// give the storm back part of what it takes.
        private int RainShare(Fighter f)
        {
            // Heroes, towers, and troops whose army has no policy take the full weather effect.
            if (f.Hero != null || f.IsTower) return 0;
            var p = PolicyOf(f);
            if (p == null) return 0;
            int share = 0;
            // Ranged types get RainDrill, and mounted fighters take the larger of that and
            // MudRiders. The result is capped at 100 because Shed, SkySwing and SkyMiss treat it
            // as a percent.
            if (f.Def.Type == PawnType.Archer || f.Def.Type == PawnType.Sowar || f.Def.Type == PawnType.Machine)
                share = p.RainDrill;
            if (f.Def.Mounted)
                share = Math.Max(share, p.MudRiders);
            return Math.Min(100, share);
        }
        private static int Shed(int v, int share)
        {
            if (v >= 1000 || share <= 0) return v; // only the harm is shared
            // This moves a harmful multiplier share percent of the way back to 1000. For example,
            // 800 with share 50 gives 800 + 200*50/100 = 900, and share 100 gives 1000.
            return v + (1000 - v) * share / 100;
        }
        private int SkyAttack(Fighter f)
        {
            switch (KindOf(f.Def))
            {
                case WeatherKind.Ranged: return Shed(RangedDamage[Stage], RainShare(f));
                case WeatherKind.Horse: return Shed(HorseDamage[Stage], RainShare(f));
                // Foot and Wild damage are not softened by RainShare; Shield and Other stay at
                // 1000.
                case WeatherKind.Foot: return FootDamage[Stage];
                case WeatherKind.Wild: return WildDamage[Stage];
                default: return 1000;
            }
        }
        private int SkyVelocity(Fighter f)
        {
            switch (KindOf(f.Def))
            {
                case WeatherKind.Horse: return Shed(HorseSpeed[Stage], RainShare(f));
                case WeatherKind.Foot:
                // Foot and Wild share the FootSpeed band; ranged and shield troops keep their
                // speed.
                case WeatherKind.Wild: return FootSpeed[Stage];
                default: return 1000;
            }
        }
        private int SkyTaken(Fighter f)
        {
            switch (KindOf(f.Def))
            {
                // Only the Foot and Shield groups have their damage taken changed by the weather.
                case WeatherKind.Foot: return FootTaken[Stage];
                case WeatherKind.Shield: return ShieldTaken[Stage];
                default: return 1000;
            }
        }
        private int SkySwing(Fighter f)
        {
            if (KindOf(f.Def) != WeatherKind.Ranged) return 1000;
            int t = RangedTime[Stage];
            int share = t > 1000 ? RainShare(f) : 0; // holds the bow in the wet
            // Only a lengthened swing is softened: t 1300 with share 40 gives 1300 - 300*40/100 =
            // 1180. When t is 1000 or below, share is 0 and t is returned unchanged.
            return t - (t - 1000) * share / 100;
        }
        private bool SkyMiss(Fighter f)
        {
            if (KindOf(f.Def) != WeatherKind.Ranged) return false;
            int miss = RangedMiss[Stage];
            // The miss value is cut by RainShare percent, so 200 with share 25 becomes 150.
            // Non-ranged fighters never miss from weather.
            if (miss > 0) miss = miss * (100 - RainShare(f)) / 100;
            return Chance(miss);
        }

        /// <summary>All the storm's effects on troops at this level.</summary>
        public static string Effects(WeatherLevel l)
        {
            // Du lists a band only when it differs from the level below, so level 0 reports
            // nothing changes.
            byte s = (byte)l;
            var parts = new List<string>();
            Du("rangers and mages", RangedDamage, "damage");
            // RangedMiss is per mille and shown as a percent. It is listed whenever it is
            // non-zero, not only when it changes.
            if (RangedMiss[s] > 0) parts.Add(string.Format("{0}% of shots miss", RangedMiss[s] / 10));
            Du("shooters", RangedTime, "attack time");
            Du("riders", HorseDamage, "damage");
            Du("riders", HorseSpeed, "speed");
            Du("barbarians", FootDamage, "damage");
            Du("foot", FootSpeed, "speed");
            Du("barbarians", FootTaken, "damage taken");
            Du("knights", ShieldTaken, "damage taken");
            Du("beasts", WildDamage, "damage");
            return World.LevelName(l) + ": " + (parts.Count == 0 ? "nothing changes" : string.Join(", ", parts));
            void Du(string who, int[] band, string what)
            {
                // With HorseSpeed at 900 on the previous level and 800 now, this gives "riders
                // down to 80% speed"; a rise to 1100 would read "riders 110% speed". The s == 0
                // test keeps the index in range.
                int before = band[s == 0 ? 0 : s - 1], now = band[s];
                if (s == 0 || before == now) return;
                parts.Add(now > before ? who + " " + now / 10 + "% " + what : who + " down to " + now / 10 + "% " + what);
            }
        }

        /// <summary>
        /// Until SetTerrain is first called, terrain is null and every cell reads as Open.
        /// </summary>
        public byte TerrainOf(int cell) { return terrain == null ? Open : terrain[cell]; }

        public void SetTerrain(int cell, byte t)
        {
            // Cells holding a fighter id are left unchanged. The terrain array is allocated on
            // first use, at grid size.
            if (occupant[cell] >= 0) return; // no ground under a body
            if (terrain == null) terrain = new byte[Grid.Count];
            terrain[cell] = t;
            // Blocked terrain marks the cell BlockedCell in occupant, and any other terrain sets
            // it to -1, which also reopens a previously blocked cell.
            occupant[cell] = t == Blocked ? BlockedCell : -1;
        }

        /// The class a fighter fights as — a hero's job, a soldier's line.
        private static int JobOf(Fighter f) { return f.Hero != null ? f.Hero.Loadout.Job : f.Def.Id; }
        private static int Sp(Fighter f) { return SoldierLines.SpecialOf(JobOf(f)); }
        /// <summary>
        /// Heroes use their class's type and troops their def type; HeroCounterOf compares these.
        /// </summary>
        private static int LineType(Fighter f) { return f.Hero != null ? HeroSkills.TypeOf(f.Hero.Class) : f.Def.Type; }
        private static int HeroCounterOf(Fighter f, Fighter target)
        {
            // The counter applies only when at least one side is a hero.
            if (f.Hero == null && target.Hero == null) return 1000;
            int m = LineType(f), v = LineType(target);
            // The result is 1250 when the attacker's line beats the victim's, 750 for the reverse,
            // and otherwise 1000. If each line beats the other, the first check wins.
            if (SoldierLines.BeatsType(m) == v) return 1250;
            if (SoldierLines.BeatsType(v) == m) return 750;
            return 1000;
        }
        private int HeroRage(Fighter f)
        {
            // The base cost c comes from the active skill. Passives, CaptainsOath (times 10), the
            // Hourglass trinket, kit items and NewRageCut add per-mille cuts. A cost of 0 or less
            // returns 0.
            var hs = f.Hero;
            int c = HeroSkills.RageOf(hs.Loadout.Active);
            if (c <= 0) return 0;
            int cut = hs.PassiveValue(HeroKit.SwiftMind) + (PolicyOf(f)?.CaptainsOath ?? 0) * 10;
            if (hs.Loadout.Trinket == HeroKit.Hourglass) cut += 200;
            if (hs.Loadout.Has(HeroKit.Patience))
                cut += 250;
            if (hs.Loadout.Has(HeroKit.Relativity))
                cut += 150;
            if (hs.Loadout.Has(HeroKit.GeneralStaff))
                cut += 200;
            cut += NewRageCut(f);
            // The cut is capped at 700, so at least 30% of c remains.
            cut = Math.Min(700, cut);
            // The result rounds up and is at least 1 before RageAfterCuts: c 10 with cut 300 gives
            // (7000+999)/1000 = 7.
            return RageAfterCuts(f, Math.Max(1, (c * (1000 - cut) + 999) / 1000));
        }

        // ---- the named abilities -------------------------------------------

        private static int Own(Fighter f, int portrait)
        {
            // This gives the rank of the passive tied to a portrait for heroes; troops and null
            // give 0.
            return f?.Hero != null ? f.Hero.PassiveValue(HeroSkills.PassiveOf(portrait)) : 0;
        }

        /// The strongest rank of a portrait among the living heroes of a camp
        /// (or of the other camps) within reach of a cell.
        private int Aura(int cell, int camp, bool sameCamp, int portrait, int radius)
        {
            // With sameCamp true, heroes of camp count; with false, heroes of other camps count.
            // Dead heroes are skipped, and the highest rank wins.
            int best = 0;
            foreach (var h in heroes)
                if (!h.Dead && (h.Camp == camp) == sameCamp && Own(h, portrait) > best
                    && Grid.Distance(h.Cell, cell) <= radius)
                    best = Own(h, portrait);
            return best;
        }

        /// A troop's share of its army's hero's rank.
        private int TroopHero(Fighter f, int portrait)
        {
            // Heroes get 0 here, and a troop reads its army hero's rank; Own returns 0 for a null
            // fighter.
            return f.Hero == null ? Own(HeroOf(f.Army), portrait) : 0;
        }

        private int NamedBonus(Fighter f, Fighter target)
        {
            // Each term is a per-mille bonus scaled by rank. Heroes use their own ranks, while
            // troops get the allied 1108 aura and their army hero's 1210. Everyone loses from an
            // enemy 1102 aura within 2. The two crit rolls set lastCrit and add a flat 1000 or
            // 750.
            int b = 0;
            int g;
            if (f.Hero != null)
            {
                if ((g = Own(f, 1101)) > 0 && Chance(150 * g / 1000)) { b += 1000; lastCrit = true; }
                if ((g = Own(f, 1107)) > 0)
                    b += Math.Min(200, 20 * TroopKills(f.Army)) * g / 1000;
                if ((g = Own(f, 1201)) > 0) b += 200 * g / 1000;
                if ((g = Own(f, 1206)) > 0 && target.Hero != null)
                    b += 200 * g / 1000;
                if ((g = Own(f, 1207)) > 0)
                    b += Math.Min(180, 20 * (int)((f.MaxHp - f.Hp) * 10L / Math.Max(1, f.MaxHp))) * g / 1000;
                if ((g = Own(f, 1208)) > 0 && Hindered(target))
                    b += 150 * g / 1000;
                if ((g = Own(f, 1209)) > 0 && EnemiesBeside(f) >= 2)
                    b += 150 * g / 1000;
                if ((g = Own(f, 1303)) > 0 && target.Hero != null)
                    b += 250 * g / 1000;
                if ((g = Own(f, 1305)) > 0 && ByCover(f))
                    b += 150 * g / 1000;
                if ((g = Own(f, 1306)) > 0 && Chance(200 * g / 1000)) { b += 750; lastCrit = true; }
                if ((g = Own(f, 1307)) > 0)
                    if (Hindered(target) || Afflicted(target)) b += 150 * g / 1000;
                if ((g = Own(f, 1309)) > 0 && Moving(target)) b += 100 * g / 1000;
            }
            else
            {
                if ((g = Aura(f.Cell, f.Camp, true, 1108, 2)) > 0) b += 60 * g / 1000;
                if ((g = TroopHero(f, 1210)) > 0)
                    b += (TimeMs - f.EnterMs < TickMs * 300 ? 100 : -50) * g / 1000;
            }
            if ((g = Aura(f.Cell, f.Camp, false, 1102, 2)) > 0) b -= 100 * g / 1000;
            return b + NewBonus(f, target);
        }

        private int NamedCut(Fighter target, bool ranged, Fighter attacker = null)
        {
            // Starting from NewCut, hero passives add reductions at hp thresholds: 1104 above
            // half, 1110 below 30%, and 1202 below half. Peltast troops near an allied 1106 hero
            // within 2 gain 80 per rank.
            int c = NewCut(target, attacker, ranged);
            int g;
            if (target.Hero != null)
            {
                if ((g = Own(target, 1104)) > 0 && target.Hp * 2 > target.MaxHp) c += 150 * g / 1000;
                if ((g = Own(target, 1110)) > 0 && target.Hp * 10 < target.MaxHp * 3) c += 300 * g / 1000;
                if ((g = Own(target, 1201)) > 0) c -= 100;
                if ((g = Own(target, 1202)) > 0 && target.Hp * 2 < target.MaxHp) c += 200 * g / 1000;
                // The bonus is 30 per ally within 2, capped at 150, so 6 allies reach the cap.
                if ((g = Own(target, 1204)) > 0) c += Math.Min(150, 30 * AlliesNear(target, 2)) * g / 1000;
                if ((g = Own(target, 1205)) > 0) c += ranged ? -250 : 250 * g / 1000;
            }
            else if (target.Def.Type == PawnType.Peltast)
            {
                if ((g = Aura(target.Cell, target.Camp, true, 1106, 2)) > 0) c += 80 * g / 1000;
            }
            return c;
        }

        private int NamedDodge(Fighter target, Fighter attacker)
        {
            // Troops get no dodge here, and an attacker owning 1304 cancels a hero's whole dodge,
            // NewDodge's share included.
            if (target.Hero == null || (attacker != null && Own(attacker, 1304) > 0)) return 0;
            int d;
            int r = NewDodge(target, attacker);
            if ((d = Own(target, 1103)) > 0) r += 150 * d / 1000;
            if ((d = Own(target, 1302)) > 0) r += 100 * d / 1000;
            if ((d = Own(target, 1305)) > 0 && ByCover(target)) r += 100 * d / 1000;
            if ((d = Own(target, 1403)) > 0) r += 150 * d / 1000;
            return r;
        }

        private int NamedSwing(Fighter f)
        {
            // Factors multiply in order from 1000. 1202 below half hp at rank 1000 gives 800. A
            // Peltast troop within 3 of its army's 1109 hero swings faster, an enemy 1404 aura
            // within 2 lengthens the swing by 150 per rank, and NewSwing is applied last.
            int swing = 1000;
            int g;
            if ((g = Own(f, 1202)) > 0 && f.Hp * 2 < f.MaxHp) swing = swing * (1000 - 200 * g / 1000) / 1000;
            if (f.Hero == null && f.Def.Type == PawnType.Peltast &&
                (g = TroopHero(f, 1109)) > 0 &&
                Grid.Distance(HeroOf(f.Army).Cell, f.Cell) <= 3) swing = swing * (1000 - 80 * g / 1000) / 1000;
            if ((g = Aura(f.Cell, f.Camp, false, 1404, 2)) > 0) swing = swing * (1000 + 150 * g / 1000) / 1000;
            return swing * NewSwing(f) / 1000;
        }

        private int NamedVelocity(Fighter f)
        {
            int rank = Aura(f.Cell, f.Camp, false, 1401, 3);
            // An enemy 1401 aura within 3 slows by 150 per rank, so rank 1000 gives 850, which is
            // then multiplied by NewVelocity.
            return (rank > 0 ? 1000 - 150 * rank / 1000 : 1000) * NewVelocity(f) / 1000;
        }

        /// <summary>Per 1000 off a troop's rage, from its army's hero.</summary>
        private int NamedRageCut(Fighter f)
        {
            int g = TroopHero(f, 1408);
            // An army hero's rank of 1000 takes 100 off.
            return g > 0 ? 100 * g / 1000 : 0;
        }

        /// <summary>The charge returned for a hit (normally 1).</summary>
        private int RageOnHit(Fighter target)
        {
            // A hit on a fighter owning 1402 returns a charge of 2.
            return Own(target, 1402) > 0 ? 2 : 1;
        }

        private void NamedSpawn(Fighter f)
        {
            // Both spawn buffs are given a duration of -1, with the fighter as its own source;
            // NewSpawn follows.
            if (Own(f, 1105) > 0) AddBuff(f, BuffKind.StunImmune, 0, -1, f);
            int g = Own(f, 1203);
            if (g > 0) AddBuff(f, BuffKind.CheatDeath, 50 * g / 1000, -1, f);
            NewSpawn(f);
        }

        private void NamedAfterHit(Fighter attacker, Fighter target, int dealt, bool ranged)
        {
            int g;
            // A melee hit on a hero with 1407 strikes back at a living attacker for 20% of dealt
            // times rank: dealt 500 at rank 1000 returns 100, with a minimum of 1.
            if (target.Hero != null && !ranged && attacker != null && !attacker.Dead && !target.Dead
                && (g = Own(target, 1407)) > 0)
                Strike(target.Id, target.Camp, attacker, Math.Max(1, dealt * 200 / 1000 * g / 1000), false, false);
            // The rest, including NewAfterHit, runs only for hero attackers against surviving
            // targets. 1405 drains 1 rage and 1403 slows for TickMs*40, both only on ranged hits.
            if (attacker?.Hero != null && !target.Dead)
            {
                if (ranged && Own(attacker, 1405) > 0) DrainRage(target, 1);
                if (ranged && (g = Own(attacker, 1403)) > 0)
                    AddBuff(target, BuffKind.Velocity, 1000 - 150 * g / 1000, TickMs * 40, attacker);
                NewAfterHit(attacker, target, dealt, ranged);
            }
        }

        private void NamedTick()
        {
            // NewTick runs first. Then each living 1308 hero heals hurt troops of its own army
            // within 3 by 5 per mille of MaxHp, scaled by rank and at least 1. For example, MaxHp
            // 600 at rank 1000 heals 3.
            NewTick();
            foreach (var h in heroes)
                if (!h.Dead)
                {
                    int g;
                    if ((g = Own(h, 1308)) > 0)
                        foreach (var f in AlliesWithin(h.Cell, 3, h.Camp))
                            if (f.Army == h.Army && f.Hero == null && f.Hp < f.MaxHp)
                                Heal(f, Math.Max(1, f.MaxHp * 5 / 1000 * g / 1000));
                }
        }

        /// <summary>Picks a named skill's target for him. False = nothing within
        /// reach of him, and he waits another tick.</summary>
        private bool TryNamed(Fighter f, int skill, ref int targetId, ref int cell)
        {
            // The portrait is skill / 10 by integer division, so 11013 gives 1101. Every false
            // return in this method happens before targetId and cell are written, so they keep the
            // values passed in.
            int portrait = skill / 10;
            if (HeroSkills.IsNew(portrait)) return TryNew(f, portrait, ref targetId, ref cell);
            Fighter target = null;
            int reach = f.Def.Range;
            switch (portrait)
            {
                case 1101: case 1201:
                case 1206: case 1208:
                    target = PickTarget(f, true);
                    if (target != null && target.IsDoor) target = null;
                    break;
                case 1102: case 1107:
                case 1205: case 1207:
                    // The search radius is 4 for 1207 and 5 otherwise. A target that is not
                    // adjacent yields a free cell beside it from FreeBeside, and a negative result
                    // means no move. An adjacent target keeps cell at f.Cell.
                    int cr = portrait == 1207 ? 4 : 5;
                    target = portrait == 1205 ? HeroOrStrongest(f, cr)
                           : portrait == 1107 ? MostCrowded(f, cr)
                           : portrait == 1102 ? HeroOrCrowded(f, cr) : NearestEnemy(f, cr);
                    if (target == null) return false;
                    if (Grid.Distance(f.Cell, target.Cell) > 1)
                    {
                        int st = FreeBeside(target.Cell, f.Cell);
                        if (st < 0) return false; // walled in
                        targetId = target.Id;
                        cell = st;
                        return true;
                    }
                    targetId = target.Id; cell = f.Cell;
                    return true;
                case 1103:
                    target = MostCrowded(f, 4); break;
                case 1104: case 1109: case 1210:
                    // These self-centred skills need at least one enemy within 4, and their cell
                    // is f's own.
                    if (EnemiesWithin(f.Cell, 4, f.Camp).Count == 0) return false;
                    cell = f.Cell; return true;
                case 1105: case 1110:
                    // These fire only when f is below half hp or some ally within 3 is below 80%.
                    bool low = f.Hp * 2 < f.MaxHp;
                    foreach (var a in AlliesWithin(f.Cell, 3, f.Camp))
                        if (a.Hp * 10 < a.MaxHp * 8) low = true;
                    if (!low) return false;
                    cell = f.Cell; return true;
                case 1106:
                    target = MostCrowded(f, 6); break;
                case 1108: case 1203:
                case 1204: case 1209:
                    // The enemy check uses radius 2 for 1204 and 3 for the others.
                    if (EnemiesWithin(f.Cell, portrait == 1204 ? 2 : 3, f.Camp).Count == 0) return false;
                    cell = f.Cell; return true;
                case 1202:
                    if (EnemiesBeside(f) == 0) return false;
                    cell = f.Cell; return true;
                case 1301:
                    target = HeroOrStrongest(f, reach + 2); break;
                case 1303:
                    target = HeroOrStrongest(f, reach);
                    break;
                case 1307: case 1309: case 1401: case 1402: case 1404:
                case 1405: case 1406: case 1407: case 1408:
                    target = MostCrowded(f, reach); break;
                case 1308:
                    // 1308 checks for enemies two cells past f's range.
                    if (EnemiesWithin(f.Cell, reach + 2, f.Camp).Count == 0) return false;
                    cell = f.Cell; return true;
                case 1403:
                    target = StrongestSoldier(f, reach);
                    break;
                default:
                    target = PickTarget(f, true);
                    if (target != null && target.IsDoor) target = null;
                    break;
            }
            // Only the targeted branches reach this point; the cell becomes the target's cell.
            if (target == null || target.Dead) return false;
            targetId = target.Id;
            cell = target.Cell;
            return true;
        }

        private Fighter HeroOrCrowded(Fighter f, int range)
        {
            // Any enemy hero in range that is not on a wall switches the pick to HeroOrStrongest;
            // otherwise MostCrowded decides.
            foreach (var e in EnemiesWithin(f.Cell, range, f.Camp))
                if (e.Hero != null && !e.OnWall) return HeroOrStrongest(f, range);
            return MostCrowded(f, range);
        }

        private Fighter NearestEnemy(Fighter f, int range)
        {
            Fighter best = null;
            int d0 = int.MaxValue;
            foreach (var e in EnemiesWithin(f.Cell, range, f.Camp))
            {
                int d = Grid.Distance(f.Cell, e.Cell);
                // Enemies on walls are skipped, and the strict < keeps the first one found on
                // ties.
                if (!e.OnWall && d < d0) { best = e; d0 = d; }
            }
            return best;
        }

        private Fighter StrongestSoldier(Fighter f, int range)
        {
            Fighter best = null;
            // Only soldiers count: no heroes, wall fighters or machines. The highest Def.Attack
            // wins, and ties keep the first found.
            foreach (var e in EnemiesWithin(f.Cell, range, f.Camp))
                if (e.Hero == null && !e.OnWall && e.Def.Type != PawnType.Machine &&
                    (best == null || e.Def.Attack > best.Def.Attack)) best = e;
            return best;
        }
    }
}
