using System;
using System.Collections.Generic;

namespace Ixtera.Sim;

public sealed partial class Battle
{
#if OLD_TABLES // older copy: Battle.Sky.cs holds the built one
    /// <summary>Which kind of troop a weather table is for.</summary>
    enum WeatherKind
    {
        /// <summary>
        /// The order matters: the names of the rows follow these values, so a kind added or moved
        /// shifts every table lookup done by index.
        /// </summary>
        Ranged, Horse, Foot, Shield, Wild, Other
    }
#endif

    /// <summary>
    /// Runs the passive skills of every living hero once a tick; the order of heroes decides which
    /// effect lands first when two touch the same man.
    /// </summary>
    void NewTick()
    {
        foreach (Fighter h in heroes)
        {
            if (h.Dead)
                continue;
            int lv;
            // Scout: while a hero is up, his army's stunned and slowed men stand up.
            if ((lv = Own(h, 1111)) > 0)
                foreach (Fighter f in Fighters)
                    if (!f.Dead && f.Army == h.Army && f.Hero == null && Hindered(f))
                        LiftHindrance(f);
            // Explorer: allies near the hero get a share of their health back each tick.
            if ((lv = Own(h, 1117)) > 0)
                foreach (Fighter f in AlliesWithin(h.Cell, 3, h.Camp))
                    if (f.Hp < f.MaxHp)
                        Heal(f, Math.Max(1, f.MaxHp * 10 / HitRageMs * lv / HitRageMs));
            // Hunter: while a hero is up, he and his men shake off being slowed.
            if (Own(h, 1416) > 0)
                foreach (Fighter f in Fighters)
                    if (!f.Dead && ((f == h) || (f.Army == h.Army && f.Hero == null)))
                        f.Buffs?.RemoveAll(b => b.Kind == BuffKind.Velocity && b.Value < HitRageMs);

            // Biologist: in the first second of every 5 s, the first ally near him
            // who is hindered or misses more is cleansed.
            if (Own(h, 1413) > 0 && TimeMs % 5_000 < HitRageMs)
            {
                // Only one ally is cleansed per window, the first one the search finds, so the
                // order AlliesWithin returns decides who it is.
                Fighter pick = null;
                foreach (Fighter f in AlliesWithin(h.Cell, 3, h.Camp))
                    if (Hindered(f) || HasBuff(f, BuffKind.MissMore))
                    {
                        pick = f;
                        break;
                    }
                if (pick != null)
                    Cleanse(pick);
            }
        }
    }

    /// <summary>
    /// Lifts the things that keep a man where he stands - a stun and being
    /// slowed.
    /// </summary>
    void LiftHindrance(Fighter f)
    {
        // A Velocity value under HitRageMs is a slow; values at or above it are haste and are
        // kept.
        f.Buffs?.RemoveAll(b =>
            b.Kind == BuffKind.Stun
            || (b.Kind == BuffKind.Velocity && b.Value < HitRageMs));
    }

    /// <summary>
    /// Commander: when a hero dies, every man of his army fights harder and
    /// takes less for 10 s.
    /// </summary>
    void NewHeroDeath(Fighter h)
    {
        // Runs for every hero death and does nothing unless the dead hero owns skill 1113.
        int lv = Own(h, 1113);
        if (lv <= 0)
            return;
        foreach (Fighter f in Fighters)
            if (!f.Dead && f.Army == h.Army)
            {
                // The attack factor is HitRageMs plus a share that grows with level, so at level 0
                // it would be a plain HitRageMs factor.
                AddBuff(f, BuffKind.Attack, HitRageMs + (200 * lv / HitRageMs), 10_000, h);
                // 900 against the HitRageMs scale means these men take less damage for the 10 s.
                AddBuff(f, BuffKind.DamageTaken, 900, 10_000, h);
            }
    }

    /// <summary>
    /// What heroes who have skills of their own do when anyone near lands one.
    /// </summary>
    void NewSkillLanded(Fighter caster)
    {
        foreach (Fighter h in heroes)
        {
            // The caster never feeds his own rage, and only heroes within 4 cells react.
            if (h.Dead || h == caster || Grid.Distance(h.Cell, caster.Cell) > 4)
                continue;
            // Supporter (1414): a skill landed by an ally near me gives me 5 rage.
            if (h.Camp == caster.Camp && Own(h, 1414) > 0)
                GainRage(h, 5);
            // Revenger (1417): a skill landed by an enemy near me gives me 3 rage.
            if (h.Camp != caster.Camp && Own(h, 1417) > 0)
                GainRage(h, 3);
        }
    }

    /// <summary>
    /// Prototype (1409): how much a fighter who has it cuts from the rage his
    /// skills cost.
    /// </summary>
    int NewRageCut(Fighter f)
    {
        // Gives nothing unless the fighter owns skill 1409.
        int lv = Own(f, 1409);
        if (lv <= 0)
            return 0;
        // Integer division: with 150 at level 1 the cut rounds down, and higher levels raise it in
        // step.
        return 150 * lv / HitRageMs;
    }

    /// <summary>
    /// Scholar (1418): while a living hero of the camp has it, battle rewards
    /// are 1100 out of 1000.
    /// </summary>
    int NewXp(Fighter hero)
    {
        // The first living hero of the same camp with 1418 is enough; owning it more than once
        // gives no more.
        foreach (Fighter h in heroes)
            if (!h.Dead && h.Camp == hero.Camp && Own(h, 1418) > 0)
                return 1100;
        return HitRageMs;
    }

    /// <summary>
    /// The enemy farthest off within <paramref name="range"/>, leaving out
    /// walls, doors and towers; on a tie the one that entered first.
    /// </summary>
    Fighter Farthest(Fighter f, int range, Func<Fighter, bool> ok = null)
    {
        Fighter best = null;
        // Starting at -1 lets an enemy at distance 0 still be taken, and best is always set before
        // it is read on a tie.
        int bestDist = -1;
        foreach (Fighter e in EnemiesWithin(f.Cell, range, f.Camp))
        {
            if (e.OnWall || e.IsDoor || e.IsTower)
                continue;
            if (ok != null && !ok(e))
                continue;
            int d = Grid.Distance(f.Cell, e.Cell);
            // Ties go to the lower EnterIndex, so the choice does not depend on the order
            // EnemiesWithin returns.
            if (d > bestDist || (d == bestDist && e.EnterIndex < best.EnterIndex))
            {
                best = e;
                bestDist = d;
            }
        }
        return best;
    }

    /// <summary>
    /// Picks what a skill is aimed at: the target's id and the cell to act
    /// from. False when there is nobody worth using it on.
    /// </summary>
    bool TryNew(Fighter f, int portrait, ref int targetId, ref int cell)
    {
        // Cases that aim at no one return from inside the switch; the rest set t and fall through
        // to the shared checks at the end.
        Fighter t = null;
        int range = f.Def.Range;
        switch (portrait)
        {
            // These need no one to aim at, only an enemy about.
            case 1111: case 1116: case 1211: case 1217: case 1218:
            case 1316: case 1318: case 1411: case 1412:
                // The search reaches at least 4 cells, even for a fighter whose own range is
                // shorter.
                if (EnemiesWithin(f.Cell, Math.Max(4, range), f.Camp).Count == 0)
                    return false;
                cell = f.Cell;
                return true;

            case 1114: case 1115: case 1212: case 1214:
            case 1215: case 1216: case 1312:
                // 1214 and 1216 act on touching cells only, so they wait for an enemy 1 cell away;
                // the rest look 3 cells out.
                if (EnemiesWithin(f.Cell, portrait == 1214 || portrait == 1216 ? 1 : 3, f.Camp).Count == 0)
                    return false;
                cell = f.Cell;
                return true;

            case 1117:
                // Worth using once there is somebody near to heal.
                bool need = f.Hp * 2 < f.MaxHp;
                // The caster counts himself below half health, an ally in reach below 7 of 10.
                foreach (Fighter a in AlliesWithin(f.Cell, 4, f.Camp))
                    if (a.Hp * 10 < a.MaxHp * 7) { need = true; break; }
                if (!need) return false;
                cell = f.Cell;
                return true;

            // What they are aimed at: a man in the reach, chosen here.
            case 1112:      t = StrongestSoldier(f, 4); break;
            case 1113: case 1213:
                t = portrait == 1113 ? HeroOrStrongest(f, 5)
                    : Farthest(f, 6, e => e.Def.Type == PawnType.Archer || e.Def.Type == PawnType.Sowar);
                if (t == null) return false;
                // Already beside the target: he acts from where he stands and need not move.
                if (Grid.Distance(f.Cell, t.Cell) <= 1) { targetId = t.Id; cell = f.Cell; return true; }
                // Otherwise he needs a free cell next to the target; with none the skill is not
                // used.
                int g = FreeBeside(t.Cell, f.Cell);
                if (g < 0) return false;
                targetId = t.Id; cell = g;
                return true;
            case 1118:       t = MostCrowded(f, 4); break;
            case 1310:   t = Farthest(f, range); break;
            case 1311:     t = Farthest(f, range + 3); break;
            case 1313: case 1315: case 1317:
                // 1317 reaches 99 cells, so in practice it finds a target anywhere on the field.
                t = HeroOrStrongest(f, portrait == 1317 ? 99 : range); break;
            default: t = MostCrowded(f, range); break;
        }
        // A chosen man may be dead already; such a pick is not used.
        if (t == null || t.Dead) return false;
        targetId = t.Id;
        cell = t.Cell;
        return true;
    }

    /// <summary>
    /// Lands what a skill does: its effects and its hits.
    /// False when the skill had nothing to act on or is not one of these.
    /// </summary>
    bool LandNew(Fighter f, int portrait, int sc, ref int centre, ref int radius)
    {
        // A negative TargetId means no target; got also turns false if the target died after being
        // chosen.
        Fighter target = f.TargetId >= 0 ? Get(f.TargetId) : null;
        bool got = target != null && !target.Dead;
        switch (portrait)
        {
            case 1111:
                radius = 3; centre = f.Cell;
                foreach (Fighter a in AlliesWithin(f.Cell, 3, f.Camp))
                {
                    Heal(a, Math.Max(1, a.MaxHp * Scale(100) / HitRageMs));
                    AddBuff(a, BuffKind.Attack, HitRageMs + Scale(150), 6000, f);
                }
                break;

            case 1112:
                if (!got) return false;
                var foes = EnemiesWithin(f.Cell, 4, f.Camp);
                foes.RemoveAll(e => e.Hero != null || e.OnWall || e.IsDoor || e.IsTower || e.Def.Type == PawnType.Machine);
                // Strongest attack first, EnterIndex breaking ties, so the two stunned are the
                // same on every run.
                foes.Sort((a, b) => { int c = b.Def.Attack.CompareTo(a.Def.Attack); return c != 0 ? c : a.EnterIndex.CompareTo(b.EnterIndex); });
                for (int i = 0; i < 2 && i < foes.Count; i++)
                {
                    // The stun has no value of its own; only its length, scaled by sc, matters.
                    AddBuff(foes[i], BuffKind.Stun, 0, Scale(4000), f);
                    foreach (Fighter e in EnemiesWithin(foes[i].Cell, 1, f.Camp))
                        if (e != foes[i]) AddBuff(e, BuffKind.DamageTaken, 1200, 4000, f);
                }
                radius = 1; centre = target.Cell;
                break;

            case 1113:
                if (!got) return false;
                // The step is taken only when the chosen cell is free now, since someone may have
                // taken it since the skill was aimed.
                StepToTarget();
                Strike(target, Scale(2000), false);
                // The stun is added only if the strike did not kill, so no buff lands on the dead.
                if (!target.Dead) AddBuff(target, BuffKind.Stun, 0, HitRageMs, f);
                foreach (Fighter e in Fighters)
                    if (!e.Dead && e.Army == f.Army && e.Def.Mounted)
                        AddBuff(e, BuffKind.Attack, HitRageMs + Scale(150), 5000, f);
                centre = target.Cell;
                break;

            case 1114:
                radius = 2; centre = f.Cell;
                foreach (Fighter a in AlliesWithin(f.Cell, 2, f.Camp))
                {
                    // Ranged damage taken is cut by a scaled share, but never below 100.
                    AddBuff(a, BuffKind.RangedTaken, Math.Max(100, HitRageMs - Scale(600)), 6000, f);
                    AddBuff(a, BuffKind.DamageTaken, 900, 6000, f);
                }
                break;

            case 1115:
                radius = 3; centre = f.Cell;
                foreach (Fighter a in AlliesWithin(f.Cell, 3, f.Camp))
                    AddBuff(a, BuffKind.DamageTaken, HitRageMs - Scale(300), 4000, f);
                foreach (Fighter e in EnemiesWithin(f.Cell, 3, f.Camp))
                    AddBuff(e, BuffKind.Velocity, 700, 6000, f);
                break;

            case 1116:
                radius = 4; centre = f.Cell;
                int lent = 0;
                foreach (Fighter a in AlliesWithin(f.Cell, 4, f.Camp))
                {
                    // At most three men of the caster's own army who are not heroes and are of
                    // type 2 get the buff; the rest are skipped.
                    if (lent >= 3 || a.Army != f.Army || a.Hero != null || a.Def.Type != PawnType.Peltast) continue;
                    AddBuff(a, BuffKind.Attack, HitRageMs + Scale(300), 5000, f);
                    AddBuff(a, BuffKind.Regen, Scale(50), 5000, f);
                    lent++;
                }
                break;

            case 1117:
                radius = 4; centre = f.Cell;
                var hurt = AlliesWithin(f.Cell, 4, f.Camp);
                hurt.RemoveAll(a => a.Hp >= a.MaxHp);
                hurt.Sort((a, b) =>
                {
                    // Health is compared as parts of 1000 in long arithmetic, so large health
                    // values cannot overflow, and Math.Max keeps a zero MaxHp from dividing by
                    // zero.
                    int c = (a.Hp * 1000L / Math.Max(1, a.MaxHp)).CompareTo(b.Hp * 1000L / Math.Max(1, b.MaxHp));
                    return c != 0 ? c : a.EnterIndex.CompareTo(b.EnterIndex);
                });
                for (int i = 0; i < 3 && i < hurt.Count; i++)
                {
                    Heal(hurt[i], Math.Max(1, hurt[i].MaxHp * Scale(300) / HitRageMs));
                    AddBuff(hurt[i], BuffKind.CheatDeath, 0, 3000, f);
                }
                break;

            case 1118:
                if (!got) return false;
                centre = target.Cell;
                DashThrough(f, target.Cell, 4, Scale(1600));
                break;

            case 1211:
                radius = 4; centre = f.Cell;
                foreach (Fighter a in Fighters)
                    if (!a.Dead && a.Army == f.Army) AddBuff(a, BuffKind.Velocity, 1300, 4000, f);
                foreach (Fighter e in EnemiesWithin(f.Cell, 4, f.Camp))
                    AddBuff(e, BuffKind.DamageTaken, HitRageMs + Scale(250), 4000, f);
                break;

            case 1212:
                radius = 3; centre = f.Cell;
                foreach (Fighter e in EnemiesWithin(f.Cell, 3, f.Camp))
                {
                    if (e.Hero != null) continue;
                    AddBuff(e, BuffKind.Attack, HitRageMs - Scale(250), 5000, f);
                    if (e.Hp * 2 < e.MaxHp) AddBuff(e, BuffKind.Stun, 0, 1500, f);
                    HitRage(e);
                }
                break;

            case 1213:
                if (!got) return false;
                StepToTarget();
                Strike(target, Scale(2200), false);
                if (!target.Dead) AddBuff(target, BuffKind.Stun, 0, HitRageMs, f);
                centre = target.Cell;
                break;

            case 1214:
                radius = 2; centre = f.Cell;
                foreach (Fighter e in EnemiesWithin(f.Cell, 1, f.Camp))
                    Strike(e, Scale(1800), false);
                foreach (Fighter e in EnemiesWithin(f.Cell, 2, f.Camp))
                    if (e.Hero != null && !e.Dead) AddBuff(e, BuffKind.Stun, 0, 1500, f);
                break;

            case 1215:
                radius = 3; centre = f.Cell;
                foreach (Fighter e in EnemiesWithin(f.Cell, 3, f.Camp))
                    AddBuff(e, BuffKind.Stun, 0, Scale(1500), f);
                AddBuff(f, BuffKind.DamageTaken, 700, 4000, f);
                break;

            case 1216:
                radius = 1; centre = f.Cell;
                foreach (Fighter e in EnemiesWithin(f.Cell, 1, f.Camp)) Strike(e, Scale(1200), false);
                AddBuff(f, BuffKind.DamageTaken, 600, 6000, f);
                break;

            case 1217:
                radius = 4; centre = f.Cell;
                foreach (Fighter a in Fighters)
                    if (!a.Dead && a.Army == f.Army && a.Hero == null && a.Def.IsRanged)
                        AddBuff(a, BuffKind.AttackTime, 333000 / sc, 2500, f);
                break;

            case 1218:
                radius = 4; centre = f.Cell;
                foreach (Fighter a in Fighters)
                    if (!a.Dead && a.Army == f.Army)
                    {
                        AddBuff(a, BuffKind.Attack, HitRageMs + Scale(300), 6000, f);
                        AddBuff(a, BuffKind.Lifesteal, 200, 6000, f);
                    }
                break;

            case 1310:
                var far = EnemiesWithin(f.Cell, f.Def.Range, f.Camp);
                far.RemoveAll(e => e.OnWall || e.IsDoor || e.IsTower);
                far.Sort((a, b) =>
                {
                    // Farthest first, then EnterIndex, so the three shot are the same on every
                    // run.
                    int c = Grid.Distance(f.Cell, b.Cell).CompareTo(Grid.Distance(f.Cell, a.Cell));
                    return c != 0 ? c : a.EnterIndex.CompareTo(b.EnterIndex);
                });
                var farThree = far.GetRange(0, Math.Min(3, far.Count));
                // Checked after the cut so an empty field gives no shells and no centre.
                if (farThree.Count == 0) return false;
                Shells(f, farThree, 300, Scale(1500), 0, 0);
                centre = farThree[0].Cell;
                break;

            case 1311:
                if (!got) return false;
                Strike(target, Scale(2800), true);
                radius = 3; centre = target.Cell;
                foreach (Fighter a in AlliesWithin(f.Cell, 3, f.Camp))
                    AddBuff(a, BuffKind.Attack, 1100, 5000, f);
                break;

            case 1312:
                radius = 0; centre = f.Cell;
                AddBuff(f, BuffKind.CheatDeath, 0, Scale(6000), f);
                AddBuff(f, BuffKind.AttackTime, 500, Scale(6000), f);
                break;

            case 1313:
                if (!got) return false;
                AddBuff(f, BuffKind.DamageTaken, 100, 2000, f);
                // The same target four times makes four shells at one man.
                Shells(f, new List<Fighter> { target, target, target, target }, 800, Scale(800), 0, 0);
                centre = target.Cell;
                break;

            case 1314:
                if (!got) return false;
                radius = 1; centre = target.Cell;
                foreach (Fighter e in EnemiesWithin(target.Cell, 1, f.Camp))
                {
                    AddBuff(e, BuffKind.Burn, BurnFor(250), 4000, f);
                    AddBuff(e, BuffKind.MissMore, 300, 4000, f);
                    HitRage(e);
                }
                break;

            case 1315:
                if (!got) return false;
                AddBuff(target, BuffKind.Burn, BurnFor(400), 5000, f);
                AddBuff(target, BuffKind.HealCut, 500, 5000, f);
                HitRage(target);
                centre = target.Cell;
                break;

            case 1316:
                radius = 4; centre = f.Cell;
                foreach (Fighter a in Fighters)
                    if (!a.Dead && a.Army == f.Army)
                    {
                        AddBuff(a, BuffKind.Velocity, 1400, 5000, f);
                        AddBuff(a, BuffKind.Attack, HitRageMs + Scale(200), 5000, f);
                    }
                break;

            case 1317:
                if (!got) return false;
                Strike(target, Scale(3000), true);
                // Sets lastCrit after the strike, whatever the strike itself decided.
                lastCrit = true;
                centre = target.Cell;
                break;

            case 1318:
                radius = 4; centre = f.Cell;
                foreach (Fighter a in Fighters)
                    if (!a.Dead && a.Army == f.Army && a.Hero == null)
                    {
                        AddBuff(a, BuffKind.DamageTaken, HitRageMs - Scale(250), 6000, f);
                        AddBuff(a, BuffKind.Attack, 1150, 6000, f);
                    }
                break;

            case 1409:
                if (!got) return false;
                radius = 1; centre = target.Cell;
                foreach (Fighter e in EnemiesWithin(target.Cell, 1, f.Camp))
                {
                    AddBuff(e, BuffKind.Burn, BurnFor(200), 6000, f);
                    AddBuff(e, BuffKind.Attack, 850, 6000, f);
                    HitRage(e);
                }
                break;

            case 1410:
                if (!got) return false;
                radius = 2; centre = target.Cell;
                var near = EnemiesWithin(target.Cell, 2, f.Camp);
                near.Sort((a, b) =>
                {
                    int c = Grid.Distance(target.Cell, a.Cell).CompareTo(Grid.Distance(target.Cell, b.Cell));
                    return c != 0 ? c : a.EnterIndex.CompareTo(b.EnterIndex);
                });
                for (int i = 0; i < 6 && i < near.Count; i++)
                {
                    Strike(near[i], Scale(1100), true);
                    if (!near[i].Dead) AddBuff(near[i], BuffKind.Stun, 0, 500, f);
                }
                break;

            case 1411:
                radius = 4; centre = f.Cell;
                foreach (Fighter a in AlliesWithin(f.Cell, 4, f.Camp))
                {
                    if (a != f) GainRage(a, Scale(10));
                    AddBuff(a, BuffKind.RageCut, 200, 6000, f);
                }
                break;

            case 1412:
                radius = 4; centre = f.Cell;
                foreach (Fighter a in AlliesWithin(f.Cell, 4, f.Camp))
                {
                    AddBuff(a, BuffKind.Attack, HitRageMs + Scale(200), 5000, f);
                    AddBuff(a, BuffKind.AttackTime, 900, 5000, f);
                }
                break;

            case 1413:
                if (!got) return false;
                radius = 2; centre = target.Cell;
                foreach (Fighter a in AlliesWithin(f.Cell, 2, f.Camp))
                    AddBuff(a, BuffKind.DamageTaken, HitRageMs - Scale(300), 8000, f);
                // Three rounds, each looking again for who is beside the target, so men killed in
                // one round are not hit in the next.
                for (int i = 0; i < 3; i++)
                    foreach (Fighter e in EnemiesWithin(target.Cell, 1, f.Camp)) Strike(e, Scale(600), true);
                break;

            case 1414:
                centre = f.Cell;
                AddBuff(f, BuffKind.Lifesteal, 1, Scale(6000), f);
                // The buff lands even with no living target; only the hit needs one.
                if (got) Strike(target, HitRageMs, true);
                break;

            case 1415:
                if (!got) return false;
                radius = 2; centre = target.Cell;
                foreach (Fighter a in AlliesWithin(f.Cell, 2, f.Camp))
                    AddBuff(a, BuffKind.Attack, HitRageMs + Scale(150), 8000, f);
                foreach (Fighter ally in AlliesWithin(target.Cell, 2, f.Camp))
                    if (Grid.Distance(ally.Cell, f.Cell) > 2)
                        AddBuff(ally, BuffKind.Attack, HitRageMs + Scale(150), 8000, f);
                break;

            case 1416:
                if (!got) return false;
                radius = 3; centre = target.Cell;
                foreach (Fighter e in EnemiesWithin(target.Cell, 3, f.Camp))
                {
                    AddBuff(e, BuffKind.Velocity, 500, 6000, f);
                    AddBuff(e, BuffKind.Burn, BurnFor(150), 6000, f);
                    HitRage(e);
                }
                break;

            case 1417:
                if (!got) return false;
                int dist = Grid.Distance(f.Cell, target.Cell);
                var line = LineFrom(f.Cell, target.Cell, dist + 3);
                // Only cells from 3 short of the target to 3 past it along the line are hit.
                for (int i = Math.Max(0, dist - 3); i < line.Count; i++)
                {
                    // A value below zero in occupant means an empty cell.
                    int idx = occupant[line[i]];
                    Fighter e = idx >= 0 ? Get(idx) : null;
                    if (e == null || e.Dead || e.Camp == f.Camp || e.IsDoor || e.IsTower) continue;
                    Strike(e, Scale(1300), true);
                    if (!e.Dead) AddBuff(e, BuffKind.Burn, BurnFor(200), ShellBurnMs, f);
                }
                centre = target.Cell;
                break;

            case 1418:
                if (!got) return false;
                Shells(f, RandomEnemiesWithin(target.Cell, 2, f.Camp, 4), 800, Scale(1400), 500, 0);
                radius = 2; centre = target.Cell;
                break;

            default:
                return false;
        }
        return true;

        // Scales a value by the skill's sc against HitRageMs; with sc equal to HitRageMs the value
        // is kept as it is.
        int Scale(int x) => x * sc / HitRageMs;

        // Burn is a share of the caster's attack, never less than 1 per tick.
        int BurnFor(int pct) => Math.Max(1, f.Def.Attack * Scale(pct) / HitRageMs);

        void StepToTarget()
        {
            if (f.TargetCell != f.Cell && occupant[f.TargetCell] == -1)
                MoveTo(f, f.TargetCell);
        }

        void Strike(Fighter e, int pct, bool ranged)
        {
            // Dead or missing men are skipped, so a list that has men who died earlier in the same
            // skill is safe to walk.
            if (e != null && !e.Dead)
                SkillHit(f, e, AttackerDamage(f, e, pct), ranged);
        }
    }

    /// <summary>
    /// Each weather table has six entries, one per weather step; the index must stay within 0 to 5.
    /// </summary>
    static readonly int[] RangedDamage = { 1100, 1000, 900, 800, 700, 600 };
    static readonly int[] RangedMiss = { 0, 0, 100, 250, 500, 500 };
    static readonly int[] RangedTime = { 1000, 1000, 1000, 1100, 1150, 1200 };
    static readonly int[] HorseDamage = { 1000, 1000, 1000, 900, 850, 800 };
    static readonly int[] HorseSpeed = { 1100, 1000, 900, 800, 750, 700 };
    static readonly int[] FootDamage = { 1000, 1000, 1000, 1100, 1150, 1200 };
    static readonly int[] FootSpeed = { 1000, 1000, 1000, 950, 900, 900 };
    static readonly int[] FootTaken = { 1000, 1000, 1000, 950, 900, 850 };
    static readonly int[] ShieldTaken = { 1000, 1000, 1000, 900, 850, 800 };
    static readonly int[] WildDamage = { 1000, 1000, 1000, 1000, 1050, 1100 };

    /// <summary>A band of men yet to come onto the field, and where and when.</summary>
    sealed class Arrival
    {
        public Army Army;
        public int Edge;
        /// <summary>
        /// AtMs is battle time in ms, on the same clock as TimeMs.
        /// </summary>
        public int AtMs;
        public Queue<PawnDef> Left;
        public List<int> Cells;
    }
}
