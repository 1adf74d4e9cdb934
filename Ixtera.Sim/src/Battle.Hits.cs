/*
 * Works out attack damage and resolves each landed blow, and decides when hero skills are cast and
 * how they land. AttackerDamage builds an outgoing number: base damage, then multipliers, then one
 * summed per-thousand "pressure" bonus. ApplyHit rolls dodges and shrinks that number by a summed
 * "cut". It deals the result through Strike, then runs the aftermath: XP, heals, UnitSpecial's job
 * and weapon effects, splash and ripostes. TryCast picks a target and landing cell and stores them
 * on the fighter, and Land later reads them back. All scaling is integer fixed point with
 * HitRageMs as the unit, and lastCrit and lastJolt report the rolls of the latest AttackerDamage
 * call.
 */
using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    public sealed partial class Battle
    {
        /// <summary>
        /// Returns what one strike from f would deal to target before the target's own defences.
        /// skillX1000 scales the base for skills. Its default of HitRageMs marks a plain attack,
        /// and the weapon SkillDamage check further down relies on that to tell skill calls apart.
        /// </summary>
        int AttackerDamage(Fighter f, Fighter target, int skillX1000 = HitRageMs)
        {
            // Reset first so a caller reading lastCrit after this call sees only this call's
            // crits.
            lastCrit = false;

            // A gate has nobody in it: no job bonus, no defence, no luck.
            if (target.Def.Type == PawnType.Build)
            {
                // Gates take a small fixed count instead of the damage formula. Worked example: a
                // policy machine with SiegeAndConquer 2 whose SiegeExpert roll succeeds gets
                // (3+2)*2 = 10. Own(f, 1406) doubles that to 20, and a SiegeCraft value of at
                // least HitRageMs doubles it again to 40.
                int gate = f.Def.Type == PawnType.Machine ? 3 : 1;
                var pol = f.Hero == null && !f.IsTower ? PolicyOf(f) : null;
                if (pol != null)
                {
                    if (f.Def.Type == PawnType.Machine) gate += pol.SiegeAndConquer;
                    if (pol.SiegeExpert > 0 && Chance(pol.SiegeExpert * 10)) gate *= 2;
                }
                if (Own(f, 1406) > 0) gate *= 2;
                return Ex(f, HeroKit.SiegeCraft) < HitRageMs ? gate : gate * 2;
            }

            // Policy weapon mastery, scaled by job tier, and KnowThyEnemy*10 feed Damage only for
            // plain troops. PolicyBonus further down is still added whenever any policy exists.
            var pol2 = PolicyOf(f);
            bool policyApplies = pol2 != null && f.Hero == null && !f.IsTower;
            // Each factor is divided back by the unit straight away, which keeps the int small but
            // truncates. With a unit of 1000, Damage 50, skill 1500 and counter 1200 give
            // 50*1500/1000 = 75, then 75*1200/1000 = 90.
            int raw = (Damage(f.Def, target.Def,
                              policyApplies ? pol2.WeaponMastery * Jobs.Tier(f.Def) : 0,
                              policyApplies ? pol2.KnowThyEnemy * 10 : 0)
                          * skillX1000 / HitRageMs)
                        * HeroCounterOf(f, target) / HitRageMs;
            int mult = Mult(f, BuffKind.Attack);

            // Pressure collects per-thousand bonuses that are added together and applied once as
            // (unit + pressure) / unit. Two +20% sources therefore give +40%, not +44%.
            int pressure = 0;
            var hr = f.Hero;
            if (hr != null)
            {
                // Hp*2 < MaxHp tests "below half health" without division; the same test recurs
                // throughout.
                if (f.Hp * 2 < f.MaxHp) pressure += hr.PassiveValue(HeroKit.WoundedFury);
                if (target.Def.Type == PawnType.Hero || target.Def.Mounted)
                    pressure += hr.PassiveValue(HeroKit.Headhunter);
                if (target.Def.Type == PawnType.Hero && hr.Loadout.Has(HeroKit.Duel)) pressure += 250;
                // AppleShot adds a whole unit of pressure and also counts as a crit for lastCrit.
                if (hr.Loadout.Has(HeroKit.AppleShot) && Chance(150)) { pressure += 1000; lastCrit = true; }
            }
            else
            {
                int af = f.Def.Type;
                // "fresh" means the fighter entered less than 10000 ms ago; only the mounted
                // charge bonuses use it.
                bool fresh = TimeMs - f.EnterMs < 10000;
                if (af == PawnType.Pikeman) pressure += ExV(f, HeroKit.SpearWall, 100) + ExV(f, HeroKit.DeepBattle, 80)
                    + ExV(f, HeroKit.TheHorde, 40);
                if (af == PawnType.Archer) pressure += ExV(f, HeroKit.SteadyAim, 100) + ExV(f, HeroKit.MerryMen, 80)
                    + ExV(f, HeroKit.Cannae, 60) + ExV(f, HeroKit.ArcheryCorps, 40);
                if (af == PawnType.Peltast) pressure += ExV(f, HeroKit.Lionheart, 120) + ExV(f, HeroKit.IronDiscipline, 80);
                if (af == PawnType.Sowar) pressure += ExV(f, HeroKit.ArcaneFocus, 100) + ExV(f, HeroKit.CircleOfMages, 40);
                if (af == PawnType.Machine) pressure += ExV(f, HeroKit.Engineer, 250);
                if (f.Def.Mounted) pressure += ExV(f, HeroKit.Companions, 120) + (fresh ? ExV(f, HeroKit.CavalryCharge, 150) + ExV(f, HeroKit.Blitzkrieg, 120) : 0);
                if (f.Hp * 2 < f.MaxHp) pressure += ExV(f, HeroKit.Uprising, 200);
                pressure += ExV(f, HeroKit.VeniVidiVici, 60) + ExV(f, HeroKit.ThirdArmy, 50);
            }
            // These entry-time windows apply to heroes and troops alike. An archer entering within
            // 8 s can collect Cannae both here and in its archer line above.
            int live = TimeMs - f.EnterMs;
            if (live < 8000) pressure += ExV(f, HeroKit.Ambush, 150) + ExV(f, HeroKit.Cannae, 100);
            if (live < 12000) pressure += ExV(f, HeroKit.HefeiRaid, 100);
            if (live < 6000) pressure += ExV(f, HeroKit.Delaware, 200);
            if (hr == null)
            {
                // Aura and exclusive counter bonuses are for troops only; heroes get their own
                // passives above.
                pressure += AuraBonus(f) + Exclusives.CounterBonus(f.Army?.Exclusive, f.Def, target.Def);
            }
            pressure += JobBonus(f, target);
            // Named bonuses are skipped entirely when the battle has no heroes.
            if (heroes.Count > 0) pressure += NamedBonus(f, target);
            if (pol2 != null) pressure += PolicyBonus(f, target, pol2);
            // Weapon mods apply only to non-hero fighters.
            var weapon = hr == null ? f.Mods : null;
            if (weapon != null)
            {
                int tp = target.Def.Type;
                bool beast = tp == PawnType.Beast || tp == PawnType.Monster;
                // VsType is indexed by target type, and types outside the table add nothing.
                pressure += weapon.Bonus + (tp >= 0 && tp < weapon.VsType.Length ? weapon.VsType[tp] : 0);
                if (beast) pressure += weapon.Beast;
                // Execute fires below 30% health: Hp*10 < MaxHp*3.
                if (target.Hp * 10 < target.MaxHp * 3) pressure += weapon.Execute;
                if (weapon.LongRange > 0 && Grid.Distance(f.Cell, target.Cell) >= 3) pressure += weapon.LongRange;
            }
            // Applies the buff multiplier, then the pressure, then the sky factor, truncating
            // after each. With a unit of 1000, raw 90, mult 1100, pressure 250 and sky 1000:
            // 90*1100/1000 = 99, 99*1250/1000 = 123, and 123 stays 123.
            raw = raw * mult / HitRageMs * (HitRageMs + pressure) / HitRageMs * SkyAttack(f) / HitRageMs;
            if (weapon != null)
            {
                // A skillX1000 different from the unit means a skill called, so SkillDamage boosts
                // skills only.
                if (weapon.SkillDamage > 0 && skillX1000 != HitRageMs)
                    raw = raw * (HitRageMs + weapon.SkillDamage) / HitRageMs;
                // Opening is a full multiplier, not an addition. It only applies during the first
                // 3000 ms after entry.
                if (weapon.Opening > 0 && TimeMs - f.EnterMs < 3000)
                    raw = raw * weapon.Opening / HitRageMs;
                if (weapon.Crit > 0 && Chance(weapon.Crit)) { raw = raw * weapon.CritMul / HitRageMs; lastCrit = true; }
            }
            lastJolt = false;
            if (Sp(f) == SoldierLines.Wild)
            {
                // Wild fighters take a random per-thousand factor, WildLow plus any WildFloor plus
                // Roll(WildSpread). lastJolt is set only when that factor exceeds WildJolt.
                int jolt = JobSkills.WildLow + (f.Mods?.WildFloor ?? 0) + Roll(JobSkills.WildSpread);
                raw = raw * jolt / HitRageMs;
                lastJolt = jolt > JobSkills.WildJolt;
            }
            // This crit multiplies by 1500 per thousand. It comes after the jolt and
            // weapon crits, so it stacks on top of them.
            if (hr != null && hr.Loadout.Weapon == HeroKit.Keen && Chance(200)) { raw = raw * 1500 / HitRageMs; lastCrit = true; }
            // Every non-gate attack deals at least 1, however much truncation or a small jolt
            // shrank it.
            return Math.Max(1, raw);
        }

        /// How much a job's own idea is worth against this specific foe, added as pressure.
        int JobBonus(Fighter f, Fighter target)
        {
            // Returns extra pressure for the attacker's job line against this particular target,
            // or 0 when its condition fails.
            switch (Sp(f))
            {
                case SoldierLines.BeastBane:
                    if (f.Hero == null || !(target.Def.Type == PawnType.Beast || target.Def.Type == PawnType.Monster))
                        return 0;
                    return 300;
                case SoldierLines.Lifesteal:
                    // The wounded Lifesteal bonus applies only below half health.
                    if (f.Hp * 2 >= f.MaxHp) return 0;
                    return JobSkills.BloodPriceWounded;
                case SoldierLines.HeavyBolts:
                    // HeavyBolts pays only against heroes and machines.
                    if (target.Def.Type != PawnType.Hero && target.Def.Type != PawnType.Machine) return 0;
                    return JobSkills.HeavyBolts;
                case SoldierLines.Deadeye:
                    // Scales with reach beyond two cells, and Max keeps it at 0 when reach is 2 or
                    // less. At reach 5 the factor is 3, giving 3*(Deadeye + JobEx bonus).
                    return (JobSkills.Deadeye + JobEx(f, HeroKit.DeadeyeEx, 20)) * Math.Max(0, Reach(f.Cell, target) - 2);
                default:
                    return 0;
            }
        }

        /// What nearby friends add while this unit fights.
        int AuraBonus(Fighter f)
        {
            // Sums support from allies. Every living same-camp hero counts separately, so several
            // commanders stack.
            int bonus = 0;
            foreach (var c in heroes)
            {
                if (c.Dead || c.Camp != f.Camp) continue;
                int dist = Grid.Distance(c.Cell, f.Cell);
                // Commander reaches two cells; Inspire reaches three but helps archers only.
                if (dist <= 2) bonus += c.Hero.PassiveValue(HeroKit.Commander);
                if (dist <= 3 && f.Def.Type == PawnType.Archer)
                    bonus += c.Hero.PassiveValue(HeroKit.Inspire);
            }
            if (f.Def.Type == PawnType.Pikeman)
            {
                // Pikemen take only the first living WarCry ally within two cells, because of the
                // break. Several war criers therefore do not stack, and c == f stops a pikeman
                // from boosting itself.
                foreach (var c in Fighters)
                {
                    if (c.Dead || c.Camp != f.Camp || c == f) continue;
                    if (Sp(c) != SoldierLines.WarCry || Grid.Distance(c.Cell, f.Cell) > 2) continue;
                    bonus += 100 + (c.Mods?.Aura ?? 0);
                    break;
                }
            }
            return bonus;
        }

        /// <summary>
        /// Resolves one landed blow in this order: dead check, door shortcut, dodge, rage, taken
        /// multipliers, cut, Strike, then the aftermath. attacker may be null, so its id and camp
        /// are passed separately. Splash and cleave call back in with fromSkill true, which blocks
        /// further cleave, splash, riposte and rage.
        /// </summary>
        void ApplyHit(Fighter attacker, int attackerId, int attackerCamp, Fighter target,
                      int damage, bool ranged, bool fromSkill, bool crit = false)
        {
            // A target already killed earlier in a splash or cleave pass is ignored.
            if (target.Dead) return;

            // Doors take the number unchanged: no dodge, no cut and no on-hit effects.
            if (target.IsDoor)
            {
                Strike(attackerId, attackerCamp, target, damage, crit);
                return;
            }

            var targetHero = target.Hero;
            // The hero himself may slip the blow.
            if (targetHero != null && Chance(targetHero.PassiveValue(HeroKit.Evasion) + NamedDodge(target, attacker)))
            {
                // A dodge is recorded in Misses and ends the hit before any rage or effects.
                Misses.Add(target.Id);
                return;
            }

            // Troops dodge using gear dodge plus mod dodge, less the attacker's HitChance, and
            // roll only when their own dodge is positive. GearDodge 100, Dodge 50 and HitChance 80
            // give Chance(70).
            if (targetHero == null && target.GearDodge + (target.Mods?.Dodge ?? 0) > 0 && Chance(target.GearDodge + (target.Mods?.Dodge ?? 0) - (attacker?.Mods?.HitChance ?? 0)))
            { Misses.Add(target.Id); return; }

            // Only direct blows build the target's rage; skill and splash hits do not.
            if (!fromSkill) HitRage(target);
            int taken = Mult(target, BuffKind.DamageTaken);
            // Ranged hits multiply in the RangedTaken buffs on top of the general DamageTaken
            // multiplier.
            if (ranged && target.Buffs != null) taken = taken * Mult(target, BuffKind.RangedTaken) / HitRageMs;
            // Cut is a per-thousand reduction summed from every source. Positive values shrink
            // damage, and negative ones such as Wrath or armour pierce raise it.
            int cut = heroes.Count > 0 ? NamedCut(target, ranged, attacker) : 0;
            // A guard always gets Bulwark for itself. Any other fighter checks its six neighbours
            // for a living same-camp guard only against ranged hits, and the first guard found
            // gives cover.
            if (Sp(target) == SoldierLines.Guard) cut += JobSkills.Bulwark;
            else if (ranged)
            {
                // A guard beside the mark covers it against missiles.
                for (int j = 0; j < 6; j++)
                {
                    // Neighbors holds six entries per cell, with negatives for off-grid sides, and
                    // occupant holds -1 for an empty cell.
                    int c = Grid.Neighbors[target.Cell * 6 + j];
                    int oc = c >= 0 ? occupant[c] : -1;
                    var guard = oc >= 0 ? Get(oc) : null;
                    if (guard != null && !guard.Dead && guard.Camp == target.Camp && Sp(guard) == SoldierLines.Guard)
                    { cut += JobSkills.BulwarkCover + JobEx(guard, HeroKit.TowerShields, 80); break; }
                }
            }
            if (targetHero != null)
            {
                // Hero defences come from passives and loadout, and Wrath lowers the total cut.
                cut += targetHero.PassiveValue(HeroKit.PlateDiscipline);
                if (target.Hp * 2 < target.MaxHp && targetHero.Loadout.Has(HeroKit.TigerGuard)) cut += 250;
                if (ranged) cut += targetHero.PassiveValue(HeroKit.ManaShield);
                if (ranged && targetHero.Loadout.Armour == HeroKit.WardedRobe) cut += 250;
                if (targetHero.Loadout.Has(HeroKit.Wrath)) cut -= 100;
            }
            else
            {
                // The equipment's own defensive idea, applied to whoever wields it.
                int tp = target.Def.Type;
                cut += ExV(target, HeroKit.MaidOfOrleans, 50);
                if (tp == PawnType.Peltast) cut += ExV(target, HeroKit.ShieldLine, 100) + ExV(target, HeroKit.ObliqueOrder, 120) + ExV(target, HeroKit.Phalanx, 40);
                if (tp == PawnType.Pikeman) cut += ExV(target, HeroKit.HoldThePass, 120);
                if (ranged) cut += ExV(target, HeroKit.HugTheEnemy, 150) + (tp == PawnType.Sowar ? ExV(target, HeroKit.Wards, 150) : 0);
                cut += target.Mods?.Guard ?? 0;
                cut += target.GearGuard;
                // Only the first adjacent Bodyguard hero counts, for a flat 120.
                foreach (var eh in heroes)
                    if (!eh.Dead && eh.Camp == target.Camp
                        && eh.Hero.Loadout.Has(HeroKit.Bodyguard) && Grid.Distance(eh.Cell, target.Cell) == 1)
                    { cut += 120; break; }
            }
            // Towers skip policy cuts.
            var pol = target.IsTower ? null : PolicyOf(target);
            if (pol != null) cut += PolicyCut(target, attackerId, pol);
            cut -= attacker?.Mods?.ArmourPierce ?? 0;
            // The cut factor (unit - cut) is clamped to [100, 1900], so damage cannot drop below a
            // tenth or grow past 1.9 times when the unit is 1000. Example: 123 with taken 1000 and
            // cut 300 gives 123*700/1000 = 86. A cut of 950 clamps to 100 and gives 12.
            int after = Math.Max(1, damage * taken / HitRageMs * Math.Max(100, Math.Min(1900, HitRageMs - cut)) / HitRageMs * SkyTaken(target) / HitRageMs);
            // Flat defence for troops comes off after all the scaling and still leaves at least 1.
            if (targetHero == null && (target.Mods?.DefFlat ?? 0) > 0) after = Math.Max(1, after - target.Mods.DefFlat);
            bool wasAlive = !target.Dead;
            Strike(attackerId, attackerCamp, target, after, crit);

            // kill is true only if this Strike turned the target dead.
            bool kill = wasAlive && target.Dead;
            if (attacker != null && attacker.Hero != null)
            {
                var attackerHero = attacker.Hero;
                // Hero XP is the damage dealt plus XpPerKill on a kill.
                AddXp(attacker, after + (kill ? HeroKit.XpPerKill : 0));
                // Changban heals 50 per thousand of the hero's max health on a kill.
                if (kill && attackerHero.Loadout.Has(HeroKit.Changban)) Heal(attacker, attacker.MaxHp * 50 / HitRageMs);
                Heal(attacker, after * attackerHero.PassiveValue(HeroKit.Bloodlust) / HitRageMs);
                // Cleave triggers only on direct melee blows. Each other enemy beside the target
                // takes damage*splash/unit, using the attacker's damage before defences.
                if (!fromSkill && !ranged)
                {
                    int splash = attackerHero.PassiveValue(HeroKit.Cleave);
                    if (splash > 0)
                        foreach (var b in EnemiesWithin(target.Cell, 1, attacker.Camp))
                            if (b != target)
                                ApplyHit(attacker, attacker.Id, attacker.Camp, b, Math.Max(1, damage * splash / HitRageMs), false, true);
                }
                if (ranged && !target.Dead)
                {
                    int b = attackerHero.PassiveValue(HeroKit.BurningBolts);
                    // The burn per tick comes from the attacker's base Attack, not the damage
                    // dealt.
                    if (b > 0) AddBuff(target, BuffKind.Burn, Math.Max(1, attacker.Def.Attack * b / HitRageMs), ShellBurnMs, attacker);
                }
                if (!target.Dead && attackerHero.Loadout.Has(HeroKit.Beguile) && Chance(150))
                    AddBuff(target, BuffKind.Stun, 0, HitRageMs, attacker);
                UnitSpecial(attacker, target, damage, after, ranged, fromSkill);
                // Only the first active Lifesteal buff heals, because of the break.
                if (attacker.Buffs != null && !attacker.Dead)
                    foreach (var bf in attacker.Buffs)
                        if (bf.Kind == BuffKind.Lifesteal && TimeMs < bf.UntilMs)
                        { Heal(attacker, Math.Max(1, after * bf.Value / HitRageMs)); break; }
            }
            else if (attacker != null)
            {
                var h = HeroOf(attacker.Army);
                // A troop's hit gives its army's hero 100 per HitRageMs of the damage dealt as XP.
                if (h != null) AddXp(h, after * 100 / HitRageMs);
                // Read before UnitSpecial, so a burn applied by this same strike does not trigger
                // BurnHeal.
                bool burning = target.Buffs != null && target.Buffs.Exists(b => b.Kind == BuffKind.Burn);
                UnitSpecial(attacker, target, damage, after, ranged, fromSkill);
                if (attacker.Buffs != null && !attacker.Dead)
                    foreach (var bf in attacker.Buffs)
                        if (bf.Kind == BuffKind.Lifesteal && TimeMs < bf.UntilMs)
                        { Heal(attacker, Math.Max(1, after * bf.Value / HitRageMs)); break; }
                // Weapon traits on the strike itself: a kill heals, and so does hitting a burning mark.
                var gm = attacker.Mods;
                if (gm != null && !attacker.Dead)
                {
                    if (gm.KillHeal > 0 && kill) Heal(attacker, Math.Max(1, attacker.MaxHp * gm.KillHeal / HitRageMs));
                    if (gm.BurnHeal > 0 && burning) Heal(attacker, Math.Max(1, after * gm.BurnHeal / HitRageMs));
                }
            }

            // Named after-hit effects run for every attacker kind, and only when heroes exist.
            if (heroes.Count > 0) NamedAfterHit(attacker, target, after, ranged);

            // The riposte chance adds the Riposte job line value (200 plus SpikedShields and, for
            // job 3206, a Changban bonus) to a troop's mod riposte. A hero target can still
            // riposte through the job line.
            int riposte = (Sp(target) == SoldierLines.Riposte
                    ? 200 + JobEx(target, HeroKit.SpikedShields, 100) + (JobOf(target) == 3206 ? ExV(target, HeroKit.Changban, 100) : 0)
                    : 0)
                + (targetHero != null ? 0 : (target.Mods?.Riposte ?? 0));
            // The counter goes straight through Strike, so it cannot be dodged, cut or countered
            // in turn. It deals half of base Attack, raised by RiposteMore.
            if (riposte > 0 && !target.Dead && !ranged && attacker != null && !attacker.Dead && !fromSkill && Chance(riposte))
                Strike(target.Id, target.Camp, attacker, Math.Max(1, target.Def.Attack / 2 * (HitRageMs + (target.Mods?.RiposteMore ?? 0)) / HitRageMs));
            // The hero's own answers to a melee blow: a counter passive and a reflecting armour.
            if (targetHero != null && !target.Dead && !ranged && attacker != null && !attacker.Dead && !fromSkill)
            {
                // A hero may both counter and reflect on the same blow. Spiked mail returns 200
                // per thousand of the damage taken.
                if (Chance(targetHero.PassiveValue(HeroKit.Riposte))) Strike(target.Id, target.Camp, attacker, Math.Max(1, target.Def.Attack / 2));
                if (targetHero.Loadout.Armour == HeroKit.SpikedMail && !attacker.Dead) Strike(target.Id, target.Camp, attacker, Math.Max(1, after * 200 / HitRageMs));
            }
        }

        /// The job's and the weapon's own effects on a landed strike.
        void UnitSpecial(Fighter attacker, Fighter target, int damage, int dealt, bool ranged, bool fromSkill)
        {
            // Applies the attacker's job-line and weapon on-hit effects. damage is the attacker's
            // output before defences and feeds splash; dealt is what landed and feeds heals.
            int sp = Sp(attacker);
            var wm = attacker.Mods;
            var ph = PolicyOf(attacker);
            // The policy heal for pikemen runs before the early return below, so it works without
            // a job line or mods. The Lifesteal line skips it here because its own heal adds
            // steel.
            int steel = ph != null && attacker.Def.Type == PawnType.Pikeman ? ph.BarbarianMastery * 10 : 0;
            if (steel > 0 && sp != SoldierLines.Lifesteal && !attacker.Dead)
                Heal(attacker, Math.Max(1, dealt * steel / HitRageMs));
            if (sp == SoldierLines.None && wm == null) return;
            int craft = ph != null ? ph.MastersOfTheCraft : 0;
            int craftStun = (ph?.CraftStun ?? 0) * 10, craftSlow = ph?.CraftSlow ?? 0;
            int craftSplash = (ph?.CraftSplash ?? 0) * 10;
            // Example with a unit of 1000: Attack 60, BurnPer 50 and craft 20 give 60*150/1000 =
            // 9, then 9*120/100 = 10.
            int burnPer = Math.Max(1, attacker.Def.Attack * (100 + (wm != null ? wm.BurnPer : 0)) / HitRageMs * (100 + craft) / 100);
            int burnMs = wm != null ? wm.BurnMs : 0;
            if (sp == SoldierLines.Burn) burnPer = burnPer * (HitRageMs + JobEx(attacker, HeroKit.PitchArrows, 500)) / HitRageMs;
            if ((wm != null ? wm.BurnMore : 0) > 0) burnPer = burnPer * (HitRageMs + wm.BurnMore) / HitRageMs;
            if (sp == SoldierLines.Poison) burnMs += JobEx(attacker, HeroKit.Virulence, 2000);
            // stunPct already includes the weapon's StunChance, which is why the weapon stun below
            // skips the Stun line.
            int stunPct = 150 + (wm != null ? wm.StunChance : 0) + craftStun;
            int stunMs = HitRageMs + (wm != null ? wm.StunMs : 0);
            if (sp == SoldierLines.Stun) { stunPct += JobEx(attacker, HeroKit.HeavyHeads, 70) + (JobOf(attacker) == 3104 ? ExV(attacker, HeroKit.DeepBattle, 50) : 0); }
            // Slow is a velocity value per thousand. 700 means 70 percent speed, and each point of
            // SlowPct removes a further 10. The result never goes below 200.
            int slowPct = Math.Max(200, 700 - ((wm != null ? wm.SlowPct : 0) + craftSlow) * 10);
            int slowMs = 2000 + (wm != null ? wm.SlowMs : 0);
            // Lines that already apply a burn. The weapon's BurnPer is folded into their burnPer,
            // and the separate weapon burn below is skipped for them.
            bool wildfire = sp == SoldierLines.Poison || sp == SoldierLines.Burn || sp == SoldierLines.Firestorm;
            // the job's own effect
            switch (sp)
            {
                case SoldierLines.Lifesteal:
                    if (!attacker.Dead) Heal(attacker, Math.Max(1, dealt * (JobSkills.BloodPrice + JobEx(attacker, HeroKit.Feast, 80) + (wm != null ? wm.Lifesteal : 0) + steel) / HitRageMs));
                    break;
                case SoldierLines.Stun:
                    // Job stuns never come from skill or splash hits.
                    if (!fromSkill && !target.Dead && Chance(stunPct))
                        AddBuff(target, BuffKind.Stun, 0, stunMs, attacker);
                    break;
                case SoldierLines.Poison:
                    // Poison lasts 4000 ms plus the weapon's BurnMs and the Virulence extension.
                    if (!target.Dead) AddBuff(target, BuffKind.Burn, burnPer, 4000 + burnMs, attacker);
                    break;
                case SoldierLines.Burn:
                    if (!target.Dead) AddBuff(target, BuffKind.Burn, burnPer, ShellBurnMs + burnMs, attacker);
                    break;
                case SoldierLines.Frost:
                    if (!target.Dead) AddBuff(target, BuffKind.Velocity, slowPct, slowMs, attacker);
                    break;
                case SoldierLines.Firestorm:
                    if (!target.Dead) AddBuff(target, BuffKind.Burn, burnPer, ShellBurnMs + burnMs, attacker);
                    break;
            }

            // equipment: the same effects, paying extra on top of whatever the job does
            if (wm != null)
            {
                // Each weapon effect runs only when the job line does not already include it.
                if (wm.Lifesteal > 0 && sp != SoldierLines.Lifesteal && !attacker.Dead)
                    Heal(attacker, Math.Max(1, dealt * wm.Lifesteal / HitRageMs));
                if (wm.StunChance > 0 && sp != SoldierLines.Stun && !fromSkill && !target.Dead && Chance(wm.StunChance + craftStun))
                    AddBuff(target, BuffKind.Stun, 0, stunMs, attacker);
                if (wm.SlowPct > 0 && sp != SoldierLines.Frost && !target.Dead)
                    AddBuff(target, BuffKind.Velocity, Math.Max(200, HitRageMs - (wm.SlowPct + craftSlow) * 10), wm.SlowMs, attacker);
                if (wm.BurnPer > 0 && !wildfire && !target.Dead)
                    AddBuff(target, BuffKind.Burn, Math.Max(1, attacker.Def.Attack * wm.BurnPer / HitRageMs * (100 + craft) / 100), ShellBurnMs + burnMs, attacker);
            }
            // the machines' own scatter
            int splash = (sp == SoldierLines.BigSplash ? JobSkills.GreatBolts : (sp == SoldierLines.Splash || sp == SoldierLines.Firestorm ? JobSkills.Crush : 0))
                       + (wm != null ? wm.Splash : 0);
            if (sp == SoldierLines.Splash) splash += JobEx(attacker, HeroKit.HallowedHammers, 100)
                      + (JobOf(attacker) == 3204 ? ExV(attacker, HeroKit.GreenDragon, 100) : 0);
            if (splash > 0) splash += craftSplash;
            // Splash hits go through ApplyHit with fromSkill true, so they never splash again.
            // They keep the ranged flag, so ranged-only cuts and guard cover apply to them.
            if (splash > 0 && !fromSkill)
                foreach (var b in EnemiesWithin(target.Cell, 1, attacker.Camp))
                    if (b != target)
                        ApplyHit(attacker, attacker.Id, attacker.Camp, b, Math.Max(1, damage * splash / HitRageMs), ranged, true);
        }

        void OnHeroDeath(Fighter h)
        {
            // NewHeroDeath always runs; the trinket check only gates the ally buff after it.
            NewHeroDeath(h);
            // Nearby friends fight harder for eight seconds.
            if (h.Hero.Loadout.Trinket != 25) return;
            // Gives an Attack buff of 1250 for 8000 ms to every living fighter of the camp within
            // three cells.
            foreach (var f in Fighters)
                if (!f.Dead && f.Camp == h.Camp && Grid.Distance(f.Cell, h.Cell) <= 3)
                    AddBuff(f, BuffKind.Attack, 1250, 8000, h);
        }

        void AddXp(Fighter hero, int amount)
        {
            // Zero or negative amounts and dead heroes gain nothing.
            if (amount <= 0 || hero.Dead) return;
            var kit = hero.Hero;
            // The multipliers chain in order. With a unit of 1000, 100 XP with LuckyCoin and
            // KnowThyself becomes 130, then 169, before NewXp and the policy percent.
            if (kit.Loadout.Trinket == HeroKit.LuckyCoin) amount = amount * 1300 / HitRageMs;
            if (kit.Loadout.Has(HeroKit.KnowThyself)) amount = amount * 1300 / HitRageMs;
            if (kit.Loadout.Has(HeroKit.GeneralStaff)) amount = amount * 1150 / HitRageMs;
            amount = amount * NewXp(hero) / HitRageMs;
            var ph = PolicyOf(hero);
            int leg = ph?.LegendsInTheMaking ?? 0;
            if (leg > 0) amount = amount * (100 + leg) / 100;
            kit.Xp += amount;
            // SetLevel takes the final level directly, so one large gain can skip several levels.
            int level = HeroKit.LevelFor(kit.Xp);
            if (level <= kit.Level) return;
            int oldMax = hero.MaxHp;
            kit.SetLevel(level);
            hero.Def = kit.BuildDef();
            hero.MaxHp = HeroMaxHp(hero);
            // Current health rises by the gain in max health, capped at the new max. Example: old
            // max 500, new max 560 and health 300 give 360.
            hero.Hp = Math.Min(hero.MaxHp, hero.Hp + hero.MaxHp - oldMax);
            // A cast event with SkillId -1 on the hero itself reports the level-up.
            Casts.Add(new SkillEvent { CasterId = hero.Id, SkillId = -1, Cell = hero.Cell, TargetId = hero.Id });
        }

        // ---- Skills ----

        List<Fighter> EnemiesWithin(int cell, int radius, int camp)
        {
            // Skips dead fighters, towers and doors. The list is new on each call, and ApplyHit
            // rechecks Dead, so hits made while looping over it stay consistent.
            var r = new List<Fighter>();
            foreach (var f in Fighters)
                if (!f.Dead && f.Camp != camp && !f.IsTower && !f.IsDoor && Grid.Distance(f.Cell, cell) <= radius)
                    r.Add(f);
            return r;
        }

        List<Fighter> AlliesWithin(int cell, int radius, int camp)
        {
            // The caster itself is included when it matches the camp, so Rally and MendingLight
            // can pick the hero.
            var r = new List<Fighter>();
            foreach (var f in Fighters)
                if (!f.Dead && f.Camp == camp && !f.IsTower && !f.IsDoor && Grid.Distance(f.Cell, cell) <= radius)
                    r.Add(f);
            return r;
        }

        int FreeBeside(int cell, int from)
        {
            // Returns the empty neighbour of cell nearest to from, or -1 when all six are taken or
            // off-grid. Ties keep the earlier neighbour.
            int best = -1, bestD = int.MaxValue;
            for (int j = 0; j < 6; j++)
            {
                int n = Grid.Neighbors[cell * 6 + j];
                if (n >= 0 && occupant[n] == -1)
                {
                    int d = Grid.Distance(n, from);
                    if (d < bestD) { bestD = d; best = n; }
                }
            }
            return best;
        }

        bool TryCast(Fighter f)
        {
            var h = f.Hero;
            // A cast needs a hero with positive required rage, enough rage and no stun. Each case
            // below sets landCell only when its condition holds.
            if (h == null || f.Rage < RageNeeded(f) || RageNeeded(f) <= 0 || Stunned(f)) return false;
            int skill = h.Loadout.Active;
            int targetId = -1, landCell = -1;
            switch (skill)
            {
                case HeroKit.ShieldWall: // a shield for friends: only with a foe close
                    if (EnemiesWithin(f.Cell, 2, f.Camp).Count > 0) landCell = f.Cell;
                    break;
                case HeroKit.Rally: // a mass heal: three hurt friends, or himself badly hurt
                    int hurt = 0;
                    // "Hurt" means below 70% health, and the caster counts too.
                    foreach (var l in AlliesWithin(f.Cell, 3, f.Camp)) if (l.Hp * 10 < l.MaxHp * 7) hurt++;
                    if (hurt >= 3 || f.Hp * 2 < f.MaxHp) landCell = f.Cell;
                    break;
                case HeroKit.Whirlwind: // bull-rush: only with two to hit
                    if (EnemiesWithin(f.Cell, 1, f.Camp).Count >= 2) landCell = f.Cell;
                    break;
                case HeroKit.Berserk: // a self buff, so an enemy in reach first
                    if (EnemiesWithin(f.Cell, 1, f.Camp).Count >= 1) landCell = f.Cell;
                    break;
                case HeroKit.FrostNova: // the quench: two or more drawn
                    if (EnemiesWithin(f.Cell, 2, f.Camp).Count >= 2) landCell = f.Cell;
                    break;
                case HeroKit.Charge: // close the gap to the nearest foe with room beside him
                {
                    Fighter best = null;
                    int bestD = int.MaxValue;
                    foreach (var e in EnemiesWithin(f.Cell, 4, f.Camp))
                    {
                        int d = Grid.Distance(e.Cell, f.Cell);
                        // Distance 1 is excluded since the caster is already adjacent. The landing
                        // cell is the free hex beside the foe nearest the caster.
                        if (d >= 2 && d < bestD && FreeBeside(e.Cell, f.Cell) >= 0) { best = e; bestD = d; }
                    }
                    if (best != null) { targetId = best.Id; landCell = FreeBeside(best.Cell, f.Cell); }
                    break;
                }
                case HeroKit.Leap: // burst: the foe standing among the most of his own
                {
                    Fighter best = null;
                    // Starting at 1 means a target needs at least two foes, itself included,
                    // within one cell. Ties keep the earlier candidate.
                    int most = 1;
                    foreach (var e in EnemiesWithin(f.Cell, 4, f.Camp))
                    {
                        int crowd = EnemiesWithin(e.Cell, 1, f.Camp).Count;
                        if (crowd > most && FreeBeside(e.Cell, f.Cell) >= 0) { best = e; most = crowd; }
                    }
                    if (best != null) { targetId = best.Id; landCell = FreeBeside(best.Cell, f.Cell); }
                    break;
                }
                case HeroKit.Volley: case HeroKit.PiercingShot: case HeroKit.HuntersMark: case HeroKit.Fireball: // need a target within the bow
                {
                    Fighter t = null;
                    if (skill == HeroKit.HuntersMark) // prefer an enemy hero in range
                        foreach (var ht in heroes)
                            if (!ht.Dead && ht.Camp != f.Camp && Grid.Distance(ht.Cell, f.Cell) <= f.Def.Range)
                            { t = ht; break; }
                    t = t ?? PickTarget(f, false);
                    // Doors are never skill targets, and range is rechecked after PickTarget.
                    if (t != null && !t.IsDoor && Grid.Distance(t.Cell, f.Cell) <= f.Def.Range)
                    { targetId = t.Id; landCell = t.Cell; }
                    break;
                }
                case HeroKit.MendingLight: // needs an ally hurt enough to be worth mending
                {
                    Fighter friend = null;
                    long lowest = 600; // under six tenths
                    foreach (var ally in AlliesWithin(f.Cell, 4, f.Camp))
                    {
                        // Uses long math and Max(1, MaxHp) to form a per-thousand health ratio.
                        // The lowest ratio under 600 wins.
                        long pct = (long)ally.Hp * HitRageMs / Math.Max(1, ally.MaxHp);
                        if (pct < lowest) { friend = ally; lowest = pct; }
                    }
                    if (friend != null) { targetId = friend.Id; landCell = friend.Cell; }
                    break;
                }
                default:
                    if (!TryNamed(f, skill, ref targetId, ref landCell)) return false;
                    break;
            }
            // Without a landing cell nothing changes and the rage is kept.
            if (landCell < 0) return false;
            f.Act = Act.Casting;
            f.HitDone = false;
            f.ActStartMs = TimeMs;
            f.HitAtMs = TimeMs + HeroKit.CastHitMs;
            f.ActEndMs = TimeMs + HeroKit.CastMs;
            f.TargetId = targetId;
            f.TargetCell = landCell;
            // Rage is spent only on a successful start; the hit time and end time come from the
            // fixed cast durations.
            f.Rage = 0;
            h.ReadyAtMs = TimeMs;
            return true;
        }

        /// <summary>
        /// Applies the active skill using TargetId and TargetCell stored by TryCast. at and at2 are
        /// the skill's values at rank[0], and at2 often serves as a duration. Every early return
        /// below skips the cast event.
        /// </summary>
        void Land(Fighter f)
        {
            var h = f.Hero;
            var kit = h.ActiveSkill;
            int rank = h.Rank[0];
            int at = kit.At(rank), at2 = kit.At2(rank);
            // The mark must be in range when the skill explodes, not when it was named.
            var given = f.TargetId >= 0 ? Get(f.TargetId) : null;
            int landCell = f.TargetCell;
            int radius = 0;

            switch (kit.Id)
            {
                case HeroKit.ShieldWall: // the shield
                    radius = 2;
                    foreach (var l in AlliesWithin(f.Cell, 2, f.Camp))
                        AddBuff(l, BuffKind.DamageTaken, HitRageMs - at, at2, f);
                    break;
                case HeroKit.Rally:
                    radius = 3;
                    foreach (var l in AlliesWithin(f.Cell, 3, f.Camp)) Heal(l, l.MaxHp * at / HitRageMs);
                    break;
                case HeroKit.Charge: case HeroKit.Leap: // into the named foe
                    // Aborts if the mark died or the chosen landing hex filled since TryCast.
                    if (given == null || given.Dead || occupant[f.TargetCell] != -1) return;
                    MoveTo(f, f.TargetCell);
                    // The 102 branch hits and stuns only the named foe; the other branch hits
                    // every enemy beside the new cell.
                    if (kit.Id == 102)
                    { SkillHit(f, given, AttackerDamage(f, given, at), false); AddBuff(given, BuffKind.Stun, 0, at2, f); landCell = given.Cell; }
                    else
                    {
                        radius = 1;
                        foreach (var e in EnemiesWithin(f.Cell, 1, f.Camp)) SkillHit(f, e, AttackerDamage(f, e, at), false);
                        landCell = f.Cell;
                    }
                    break;
                case HeroKit.Whirlwind:
                    radius = 1; landCell = f.Cell;
                    foreach (var e in EnemiesWithin(f.Cell, 1, f.Camp)) SkillHit(f, e, AttackerDamage(f, e, at), false);
                    break;
                case HeroKit.Berserk:
                    // Example with a unit of 1000: at 250 gives 1000000/1250 = 800, so attacks
                    // take 80% of their time.
                    AddBuff(f, BuffKind.AttackTime, 1000000 / (HitRageMs + at), at2, f);
                    break;
                case HeroKit.FrostNova: // the Quench
                    radius = 2; landCell = f.Cell;
                    foreach (var e in EnemiesWithin(f.Cell, 2, f.Camp))
                    { SkillHit(f, e, AttackerDamage(f, e, at), true); AddBuff(e, BuffKind.Velocity, 600, at2, f); AddBuff(e, BuffKind.AttackTime, 1300, at2, f); }
                    break;
                case HeroKit.Volley: // the rake: the named man and any marching with him
                    if (given == null || given.Dead) return;
                    radius = 1; landCell = given.Cell;
                    foreach (var e in EnemiesWithin(given.Cell, 1, f.Camp)) SkillHit(f, e, AttackerDamage(f, e, at), true);
                    break;
                case HeroKit.Fireball: // the named man in full, the ones beside him at half
                    if (given == null || given.Dead) return;
                    radius = 1; landCell = given.Cell;
                    foreach (var e in EnemiesWithin(given.Cell, 1, f.Camp))
                        SkillHit(f, e, AttackerDamage(f, e, e == given ? at : at / 2), true);
                    break;
                case HeroKit.HuntersMark:
                    if (given == null || given.Dead) return;
                    // A raised DamageTaken value makes every later blow on the mark hurt more,
                    // through ApplyHit's multiplier.
                    AddBuff(given, BuffKind.DamageTaken, HitRageMs + at, at2, f); landCell = given.Cell;
                    break;
                case HeroKit.PiercingShot: // every foe on the line towards the mark
                    if (given == null || given.Dead) return;
                    // Hits every enemy standing on the line, whether or not it is the named mark,
                    // and passes through allies.
                    foreach (int mc in LineFrom(f.Cell, given.Cell, f.Def.Range))
                    {
                        int oc = occupant[mc];
                        var e = oc >= 0 ? Get(oc) : null;
                        if (e != null && !e.Dead && e.Camp != f.Camp && !e.IsDoor)
                            SkillHit(f, e, AttackerDamage(f, e, at), true);
                    }
                    landCell = given.Cell;
                    break;
                case 403:
                    if (given == null || given.Dead) return;
                    // Heals the named ally by at per thousand of its max health.
                    Heal(given, given.MaxHp * at / HitRageMs); landCell = given.Cell;
                    break;
                default:
                    if (!LandNamed(f, kit.Id, rank, ref landCell, ref radius)) return;
                    break;
            }
            Casts.Add(new SkillEvent { CasterId = f.Id, SkillId = kit.Id, Cell = landCell, TargetId = f.TargetId, Radius = radius });
        }

        void MoveTo(Fighter f, int cell)
        {
            // Clears only cells that still hold this fighter's id, so another fighter's claim is
            // never erased. Setting FromCell too ends any move in progress.
            if (occupant[f.Cell] == f.Id) occupant[f.Cell] = -1;
            if (occupant[f.FromCell] == f.Id) occupant[f.FromCell] = -1;
            f.Cell = f.FromCell = cell;
            occupant[cell] = f.Id;
        }

        /// The hexes on a straight line from the caster through its mark, up to the given range.
        List<int> LineFrom(int from, int through, int range)
        {
            // Returns an empty list when the mark stands on the caster's cell. Otherwise steps
            // continue past the mark up to range cells, and duplicates and the start cell are
            // dropped.
            var cells = new List<int>();
            var a = Grid.Cells[from];
            var b = Grid.Cells[through];
            int d = Hex.Distance(a, b);
            if (d == 0) return cells;
            long n = d * 1000L;                      // scaled by 1000 to keep halves apart
            for (int k = 1; k <= range; k++)
            {
                // lerp from a to b at k/d, plus a little from either pole so ties round consistently
                long x = ((long)a.Q * d + (long)(b.Q - a.Q) * k) * 1000L + 1;
                long y = ((long)a.R * d + (long)(b.R - a.R) * k) * 1000L + 1;
                long z = -x - y;
                long rx = RoundDiv(x, n), ry = RoundDiv(y, n), rz = RoundDiv(z, n);
                long dx = Math.Abs(rx * n - x), dy = Math.Abs(ry * n - y), dz = Math.Abs(rz * n - z);
                // Re-derives the coordinate with the largest rounding error so the three still sum
                // to zero. Example: from (0,0) to (2,0) with k=1, x=2001, y=1 and z=-2002 round to
                // (1,0,-1).
                if (dx > dy && dx > dz) rx = -ry - rz;
                else if (dy > dz) ry = -rx - rz;
                int c = Grid.IndexOf(new Hex((int)rx, (int)ry));
                if (c < 0) break;                    // off the field - the line ends there
                if (c != from && !cells.Contains(c)) cells.Add(c);
            }
            return cells;
        }

        /// <summary>
        /// Rounds n/d to the nearest integer for positive d, with halves going up: 0.5 becomes 1,
        /// -0.5 becomes 0 and -1.5 becomes -1. The negative branch turns truncation into floor.
        /// </summary>
        static long RoundDiv(long n, long d) => (2 * n + d) < 0 ? -((-(2 * n + d) + 2 * d - 1) / (2 * d)) : (2 * n + d) / (2 * d);

        int Sum(Fighter f, BuffKind kind)
        {
            // Adds the values of unexpired buffs of the kind; no buffs or none active gives 0.
            if (f.Buffs == null) return 0;
            int s = 0;
            foreach (var b in f.Buffs) if (b.Kind == kind && TimeMs < b.UntilMs) s += b.Value;
            return s;
        }
    }
}
