/*
 * Rage costs and gains, the crowd-control checks, the skill helpers (dash, pull, shells, target
 * picking, heals) and binary save and load for a battle all sit on shared battle state: the
 * Fighters list, the occupant grid, the Projectiles queue and the clock TimeMs. Most percentages
 * and multipliers are per-mille, so 1000 means full value or no change. Skill hits go through
 * SkillHit, which also feeds the victim's rage through HitRage, and GainRage caps rage at what
 * RageNeeded reports. WriteTo and ReadFrom must keep the same field order. ReadFrom rebuilds
 * armies first because fighters and arrivals point at them by list index, then resolves door and
 * heroes by fighter id.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim;

public sealed partial class Battle
{
    // Rage cost after buff, named and expertise cuts: at most 70% off, rounded up, never below 1.
    private int RageAfterCuts(Fighter f, int need)
    {
        // A zero or negative cost passes through untouched, so "no skill" stays 0 instead of being
        // lifted to the minimum of 1.
        if (need <= 0) return need;
        // Cuts from buffs, named bonuses and expertise are per-mille and simply added together.
        int x = (f.Buffs is null ? 0 : Sum(f, BuffKind.RageCut))
            + NamedRageCut(f) + ExpertiseRageCut(f);
        if (x <= 0) return need;
        // The combined cut is capped at 700 per-mille; for example, cuts adding up to 900 still
        // leave 30% of the cost.
        x = Math.Min(700, x);
        // This is a ceiling division: need 10 with a cut of 300 gives (7000 + 999) / 1000 = 7, and
        // need 10 with the capped cut of 700 gives (3000 + 999) / 1000 = 3.
        return Math.Max(1, (need * (1000 - x) + 999) / 1000);
    }

    internal void DrainRage(Fighter f, int n)
    {
        if (f is null || f.Dead || n <= 0) return;
        // Rage is clamped at zero, so draining more than the fighter holds just empties it.
        f.Rage = Math.Max(0, f.Rage - n);
    }

    // Stun-immune fighters shrug stuns off; heroes, wall guards and knights can't be charmed.
    private bool Refuses(Fighter f, BuffKind kind)
        => kind == BuffKind.Stun ? f.Buffs is not null && HasBuff(f, BuffKind.StunImmune)
         : kind == BuffKind.Charm && (f.Hero is not null || f.OnWall || f.Def.Type == PawnType.Peltast);

    public bool Charmed(Fighter f) => f.Buffs is not null && HasBuff(f, BuffKind.Charm);

    private bool MissMore(Fighter f)
    {
        // The MissMore values of all such buffs are summed, and the roll is skipped when the sum
        // is zero.
        int k = f.Buffs is null ? 0 : Sum(f, BuffKind.MissMore);
        return k > 0 && Chance(k);
    }

    // A lethal blow leaves 1 HP instead, once: the buff is used up and turns into regen.
    private bool CheatDeath(Fighter f, int damage)
    {
        // The buff is only spent when this hit would bring HP to zero or below, so hits the
        // fighter survives leave it in place.
        if (f.Buffs is null || f.Hp - damage > 0) return false;
        for (int k = 0; k < f.Buffs.Count; k++)
        {
            var b = f.Buffs[k];
            // Expired CheatDeath entries are skipped but not removed, and only the first live one
            // is used.
            if (b.Kind == BuffKind.CheatDeath && TimeMs < b.UntilMs)
            {
                // The buff is taken out before AddBuff runs, so the new regen buff cannot change
                // the index being read.
                f.Buffs.RemoveAt(k);
                f.Hp = 1;
                // The regen strength is the spent buff's Value, and the fighter is recorded as its
                // own source.
                AddBuff(f, BuffKind.Regen, b.Value, CheatDeathRegenMs, f);
                return true;
            }
        }
        return false;
    }

    // Strips stun, charm, miss and any slowing or weakening debuffs.
    internal void Cleanse(Fighter f)
    {
        if (f?.Buffs is null) return;
        // Velocity, AttackTime and Attack buffs are multipliers around 1000, so only the harmful
        // side goes: slows below 1000, longer attack times above 1000, weaker attacks below 1000.
        // Boosts of the same kinds are kept, and so is StunImmune.
        f.Buffs.RemoveAll(static b => b.Kind == BuffKind.Stun || b.Kind == BuffKind.Charm || b.Kind == BuffKind.MissMore
            || (b.Kind == BuffKind.Velocity && b.Value < 1000) || (b.Kind == BuffKind.AttackTime && b.Value > 1000) || (b.Kind == BuffKind.Attack && b.Value < 1000));
    }

    // Dash along a line up to a wall: every enemy passed takes a skill hit, then the
    // dasher moves to the last free cell.
    internal List<Fighter> DashThrough(Fighter f, int throughCell, int length, int pct)
    {
        var struck = new List<Fighter>();
        // Stays -1 if no free cell comes before the wall or the end of the line, and then the
        // dasher does not move.
        int landing = -1;
        foreach (int cell in LineFrom(f.Cell, throughCell, length))
        {
            // A blocked cell ends the scan, so nothing behind a wall is hit.
            if (TerrainOf(cell) == Blocked) break;
            int o = occupant[cell];
            // -1 marks an empty cell, and every empty cell passed becomes the new landing spot,
            // even when occupied cells lie beyond it.
            if (o == -1) { landing = cell; continue; }
            // Other negative occupant values have no fighter behind them, so they are passed
            // without a hit. Allies, gates and towers are passed as well.
            var who = o >= 0 ? Get(o) : null;
            if (who is not null && !who.Dead && who.Camp != f.Camp && !who.IsDoor && !who.IsTower) struck.Add(who);
        }
        // Hits are dealt only after the whole scan, so deaths or moves caused by them cannot
        // change which cells were walked.
        foreach (var v in struck) SkillHit(f, v, AttackerDamage(f, v, pct), false);
        // The landing cell is checked again because the hits between the scan and the move may
        // have changed the grid.
        if (landing >= 0 && occupant[landing] == -1) MoveTo(f, landing);
        return struck;
    }

    // Pulls enemies around `centre` one cell inward, nearest first, skipping those on the
    // move or on a wall. Returns who moved.
    internal List<Fighter> Pull(int centre, int radius, int camp)
    {
        var list = EnemiesWithin(centre, radius, camp);
        // Ordering by distance and then by Id keeps the pull deterministic. Moving inner fighters
        // first also frees their cells for those further out.
        list.Sort((a, b) =>
        {
            int c = Grid.Distance(a.Cell, centre).CompareTo(Grid.Distance(b.Cell, centre));
            return c == 0 ? a.Id.CompareTo(b.Id) : c;
        });
        var moved = new List<Fighter>();
        foreach (var v in list)
        {
            int here = Grid.Distance(v.Cell, centre);
            // A fighter already on the centre has nowhere closer to go.
            if (here == 0 || v.Act == Act.Moving || v.OnWall) continue;
            int into = -1;
            for (int k = 0; k < 6; k++)
            {
                // Neighbors holds six entries per cell, and -1 marks a side that leaves the grid.
                int n = Grid.Neighbors[v.Cell * 6 + k];
                // The first free neighbour that is strictly closer to the centre wins, so a
                // fighter moves at most one cell and never sideways.
                if (n >= 0 && occupant[n] == -1 && Grid.Distance(n, centre) < here) { into = n; break; }
            }
            if (into >= 0) { MoveTo(v, into); moved.Add(v); }
        }
        return moved;
    }

    // One shell per target, launches spread evenly over `spanMs`, with optional splash and burn.
    internal void Shells(Fighter f, IList<Fighter> targets, int spanMs, int pct, int splashPct = 0, int burnPct = 0)
    {
        // n counts null and dead entries too, so the spacing of the other launches stays the same
        // when some targets are gone.
        int n = targets.Count;
        for (int k = 0; k < n; k++)
        {
            var v = targets[k];
            if (v is null || v.Dead) continue;
            // Launch k of n lands at an even share of the span: with 3 targets and spanMs 1000 the
            // launches are at +0, +500 and +1000 ms, and a single target launches now.
            int at = TimeMs + (n > 1 ? spanMs * k / (n - 1) : 0);
            int travel = Reach(f.Cell, v);
            // A BulletSpeed of zero or less falls back to 500 px per second.
            int speed = f.Def.BulletSpeed > 0 ? f.Def.BulletSpeed : 500;
            // Damage is assigned before Crit in this initializer, so Crit reads lastCrit after
            // this target's AttackerDamage call. The damage is fixed now, not when the delayed
            // shell launches. LandMs is at least one tick after launch, and the burn is burnPct
            // per-mille of base attack, never below 1.
            Projectiles.Add(new Projectile
            {
                AttackerId = f.Id, AttackerCamp = f.Camp, TargetId = v.Id, FromCell = f.Cell,
                Damage = AttackerDamage(f, v, pct), Crit = lastCrit,
                LaunchMs = at, LandMs = at + Math.Max(TickMs, travel * CellPx * 1000 / speed),
                BulletId = f.Def.BulletId, Skill = Shell,
                Splash = splashPct, Burn = burnPct > 0 ? Math.Max(1, f.Def.Attack * burnPct / 1000) : 0,
            });
        }
    }

    // `count` random picks, repeats allowed, among the enemies around `centre` that are not on a wall.
    internal List<Fighter> RandomEnemiesWithin(int centre, int radius, int camp, int count)
    {
        // Both the wall filter and the draws happen here, so the same fighter can appear several
        // times in the result.
        var pool = EnemiesWithin(centre, radius, camp);
        pool.RemoveAll(e => e.OnWall);
        var picked = new List<Fighter>();
        // An empty pool returns an empty list whatever count was asked for.
        if (pool.Count == 0) return picked;
        for (int k = 0; k < count; k++)
            picked.Add(pool[Roll(pool.Count)]);
        return picked;
    }

    /// <summary>
    /// Applies a landed shell's extras: splash to the target's neighbours and burn to everyone it
    /// reached.
    /// </summary>
    private void ShellAfter(Projectile p, Fighter shooter, Fighter target)
    {
        // The splash radius is one cell around the target, using the camp stored on the
        // projectile, so it still works after the shooter is gone.
        if (p.Splash > 0)
            foreach (var e in EnemiesWithin(target.Cell, 1, p.AttackerCamp))
                if (!ReferenceEquals(e, target))
                {
                    // Splash is Splash per-mille of the shell's damage, at least 1: a 400-damage
                    // shell with Splash 250 deals 100 to each neighbour.
                    int d = Math.Max(1, p.Damage * p.Splash / 1000);
                    // When the shooter no longer exists, the hit goes through ApplyHit with the
                    // ids stored on the projectile, and HitRage is called directly to match what
                    // SkillHit would do.
                    if (shooter is not null) SkillHit(shooter, e, d, true); else { ApplyHit(null, p.AttackerId, p.AttackerCamp, e, d, true, true, false); HitRage(e); }
                    // Only splashed enemies that are still alive get the burn, and the source may
                    // be null.
                    if (p.Burn > 0 && !e.Dead) AddBuff(e, BuffKind.Burn, p.Burn, ShellBurnMs, shooter);
                }
        if (p.Burn > 0 && !target.Dead) AddBuff(target, BuffKind.Burn, p.Burn, ShellBurnMs, shooter);
    }

    // The enemy in range (not on a wall) with the most enemies next to it; nearer wins ties.
    internal Fighter MostCrowded(Fighter f, int range)
    {
        Fighter best = null;
        int bestCount = -1;
        int bestDist = int.MaxValue;
        foreach (var e in EnemiesWithin(f.Cell, range, f.Camp))
        {
            if (e.OnWall) continue;
            // EnemiesWithin around e includes e itself, so one is subtracted to count only its
            // neighbours.
            int count = EnemiesWithin(e.Cell, 1, f.Camp).Count - 1;
            int d = Grid.Distance(f.Cell, e.Cell);
            // If both the count and the distance are equal, the enemy found first is kept.
            if (count > bestCount || (count == bestCount && d < bestDist))
            { best = e; bestCount = count; bestDist = d; }
        }
        return best;
    }

    // The nearest enemy hero in range, else the enemy with the most HP; wall guards are skipped.
    internal Fighter HeroOrStrongest(Fighter f, int range)
    {
        Fighter hero = null, strongest = null;
        int heroDist = int.MaxValue;
        foreach (var e in EnemiesWithin(f.Cell, range, f.Camp))
        {
            if (e.OnWall) continue;
            int d = Grid.Distance(f.Cell, e.Cell);
            // The nearest hero is tracked separately, and any hero found beats the strongest
            // fighter.
            if (e.Hero is not null && d < heroDist) { hero = e; heroDist = d; }
            // Equal HP keeps the first fighter found.
            if (strongest is null || e.Hp > strongest.Hp) strongest = e;
        }
        return hero ?? strongest;
    }

    // Heals the ally within reach with the lowest share of max HP by `amount`, if anyone is hurt.
    internal Fighter HealMostHurt(Fighter f, int radius, int amount)
    {
        Fighter best = null;
        // Starting at 1000 means a fighter at full health is never chosen, so nobody is healed
        // when all are unhurt.
        long bestPct = 1000;
        foreach (var o in AlliesWithin(f.Cell, radius, f.Camp))
        {
            // HP share in per-mille: 300 of 1200 gives 250. MaxHp is floored at 1 to avoid a
            // division by zero.
            long pct = o.Hp * 1000L / Math.Max(1, o.MaxHp);
            if (pct < bestPct) { best = o; bestPct = pct; }
        }
        if (best is not null && amount > 0) Heal(best, amount);
        return best;
    }

    public bool Hindered(Fighter f)
        => f.Buffs is not null && (Stunned(f) || Mult(f, BuffKind.Velocity) < 1000);

    // Whether a burn is running on the fighter.
    public bool Afflicted(Fighter f) => f.Buffs is not null && HasBuff(f, BuffKind.Burn);

    public static bool Moving(Fighter f) => f.Act == Act.Moving;

    // Allies within `radius`, not counting the fighter itself.
    internal int AlliesNear(Fighter f, int radius)
        => AlliesWithin(f.Cell, radius, f.Camp).Count - 1;

    // Enemies within one cell of the fighter.
    internal int EnemiesBeside(Fighter f)
        => EnemiesWithin(f.Cell, 1, f.Camp).Count;

    // Whether a wall cell is next to the fighter; false on maps without terrain.
    internal bool ByCover(Fighter f)
    {
        if (terrain is null) return false;
        for (int k = 0; k < 6; k++)
        {
            int n = Grid.Neighbors[f.Cell * 6 + k];
            // Off-grid neighbours (-1) do not count as cover; only a blocked cell does.
            if (n >= 0 && TerrainOf(n) == Blocked) return true;
        }
        return false;
    }

    // Kills made by all fighters of this army, dead ones included.
    internal int TroopKills(Army army)
    {
        if (army is null) return 0;
        int total = 0;
        // Fighters is scanned rather than the army itself, and dead fighters are kept in that
        // list, so their kills still count.
        foreach (var f in Fighters)
            if (ReferenceEquals(f.Army, army)) total += f.Kills;
        return total;
    }

    internal void Give(Fighter f, BuffKind kind, int value, int durationMs, Fighter source = null)
        => AddBuff(f, kind, value, durationMs, source);

    // ---------------- identity: serialization ----------------

    private static void WriteHold(BinaryWriter w, FormationHold h)
    {
        // A presence flag comes first, so null round-trips as null.
        w.Write(h != null);
        if (h == null) return;
        w.Write(h.Mode);
        w.Write(h.Ms);
        w.Write(h.MinUnits);
        w.Write(h.Advance);
        w.Write(h.Anchor.Q); w.Write(h.Anchor.R);
        w.Write(h.Broken);
        w.Write(h.MovedMs);
        w.Write(h.NextMoveMs);
        // Keys are sorted before writing, so the same hold always gives the same bytes whatever
        // the dictionary order.
        var keys = new List<int>(h.Offsets.Keys);
        keys.Sort();
        w.Write(keys.Count);
        foreach (var k in keys) { w.Write(k); w.Write(h.Offsets[k].Q); w.Write(h.Offsets[k].R); }
    }

    private static FormationHold ReadHold(BinaryReader r)
    {
        // The fields are read back in exactly the order WriteHold wrote them.
        if (!r.ReadBoolean()) return null;
        var h = new FormationHold { Mode = r.ReadInt32(), Ms = r.ReadInt32(), MinUnits = r.ReadInt32(), Advance = r.ReadBoolean() };
        h.Anchor = new Hex(r.ReadInt32(), r.ReadInt32());
        h.Broken = r.ReadBoolean();
        h.MovedMs = r.ReadInt32();
        h.NextMoveMs = r.ReadInt32();
        int offs = r.ReadInt32();
        for (int k = 0; k < offs; k++) { int id = r.ReadInt32(); h.Offsets[id] = new Hex(r.ReadInt32(), r.ReadInt32()); }
        return h;
    }

    internal void WriteTo(BinaryWriter w)
    {
        // This always writes the newest layout; every field that ReadFrom gates on a version
        // appears here unconditionally.
        w.Write(Grid.Radius);
        w.Write((int)Kind);
        w.Write(HolderCamp);
        // The random state is saved so a loaded battle continues with the same rolls.
        w.Write(rng);
        w.Write(TimeMs);
        w.Write(Winner);
        w.Write(nextId);
        w.Write(nextEnter);
        w.Write((byte)Weather);
        w.Write(Armies.Count);
        foreach (var a in Armies)
        {
            w.Write(a.Id);
            w.Write(a.Camp);
            World.IntArray(w, a.Priority);
            World.WriteLoadout(w, a.Hero);
            w.Write(a.HpPct);
            Ixtera.Sim.ExclusiveGear.Write(w, a.Exclusive);
            PolicyMods.Write(w, a.Policy);
            w.Write(a.Wild);
            // Every optional list writes -1 for null, which keeps null apart from an empty list on
            // reload.
            w.Write(a.Wounded is not null ? a.Wounded.Count : -1);
            if (a.Wounded is not null) foreach (var (def, hp) in a.Wounded) { World.WriteDef(w, def); w.Write(hp); }
            w.Write(a.Seconds is not null ? a.Seconds.Count : -1);
            if (a.Seconds is not null) foreach (var (def, kind) in a.Seconds) { World.WriteDef(w, def); w.Write(kind); }
            w.Write(a.CarrierDef is not null);
            if (a.CarrierDef is not null) World.WriteDef(w, a.CarrierDef);
            w.Write(a.CarrierGiven);
            w.Write(a.Xps is not null ? a.Xps.Count : -1);
            if (a.Xps is not null) foreach (var (def, xp) in a.Xps) { World.WriteDef(w, def); w.Write(xp); }
            WriteHold(w, a.Hold);
        }
        PolicyMods.Write(w, HolderPolicy);
        w.Write(Fighters.Count);
        foreach (var f in Fighters)
        {
            w.Write(f.Id);
            w.Write(f.Camp);
            // The army is stored as its index in Armies; -1 means none.
            w.Write(f.Army != null ? Armies.IndexOf(f.Army) : -1);
            World.WriteDef(w, f.Def);
            w.Write(f.Hp);
            w.Write(f.MaxHp);
            w.Write(f.Cell);
            w.Write(f.FromCell);
            w.Write((int)f.Act);
            w.Write(f.ActStartMs);
            w.Write(f.ActEndMs);
            w.Write(f.HitAtMs);
            w.Write(f.HitDone);
            w.Write(f.TargetId);
            w.Write(f.TargetCell);
            w.Write(f.EnterIndex);
            w.Write(f.NextThinkMs);
            w.Write(f.Dead);
            w.Write(f.DiedAtMs);
            w.Write(f.IsDoor);
            w.Write(f.IsTower);
            w.Write(f.EnterMs);
            w.Write(f.UnreachableId);
            w.Write(f.UnreachableUntilMs);
            w.Write(f.OnWall);
            w.Write(f.Respawns);
            // Optional definitions are written behind a bool flag; ReadFrom reads them only when
            // it is true.
            w.Write(f.Unit != null);
            if (f.Unit != null) World.WriteDef(w, f.Unit);
            w.Write(f.ChainTarget);
            w.Write(f.ChainStacks);
            w.Write(f.HorseRolled);
            w.Write(f.Carries);
            w.Write(f.SecondKind);
            w.Write(f.Alt != null);
            if (f.Alt != null) World.WriteDef(w, f.Alt);
            w.Write(f.Xp);
            w.Write(f.Kills);
            w.Write(f.Rage);
            w.Write(f.SkillSwing);
            w.Write(f.HitRageAtMs);
            w.Write(f.ThirdKind);
            w.Write(f.GearGuard);
            w.Write(f.GearDodge);
            World.IntArray(w, f.Gear);
            w.Write(f.Hero != null);
            if (f.Hero != null)
            {
                var s = f.Hero;
                World.WriteLoadout(w, s.Loadout);
                World.WriteDef(w, s.BaseDef);
                w.Write(s.Level);
                w.Write(s.Xp);
                // Exactly three ranks are stored.
                w.Write(s.Rank[0]);
                w.Write(s.Rank[1]);
                w.Write(s.Rank[2]);
                w.Write(s.ReadyAtMs);
            }
            // Buffs also use the -1 sentinel, because a null list and an empty one are both valid.
            w.Write(f.Buffs != null ? f.Buffs.Count : -1);
            if (f.Buffs != null)
                foreach (var b in f.Buffs)
                {
                    w.Write((int)b.Kind);
                    w.Write(b.Value);
                    w.Write(b.UntilMs);
                    w.Write(b.NextMs);
                    w.Write(b.SourceId);
                    w.Write(b.SourceCamp);
                }
        }
        // 0 stands for no door, so a door fighter with id 0 could not round-trip.
        w.Write(Door != null ? Door.Id : 0);
        w.Write(heroes.Count);
        foreach (var h in heroes) w.Write(h.Id);
        w.Write(Projectiles.Count);
        foreach (var p in Projectiles)
        {
            w.Write(p.AttackerId);
            w.Write(p.AttackerCamp);
            w.Write(p.TargetId);
            w.Write(p.FromCell);
            w.Write(p.Damage);
            w.Write(p.LaunchMs);
            w.Write(p.LandMs);
            w.Write(p.BulletId);
            w.Write(p.Miss);
            w.Write(p.Crit);
            w.Write(p.Skill);
            w.Write(p.Jolt);
            w.Write(p.Splash);
            w.Write(p.Burn);
        }
        // Occupancy is dumped cell by cell in grid order.
        w.Write(occupant.Length);
        foreach (int o in occupant) w.Write(o);
        w.Write(terrain != null);
        // BinaryWriter writes a byte array without a length, so ReadFrom reads the terrain using
        // the occupant count and needs both arrays to be the same length.
        if (terrain != null) w.Write(terrain);
        w.Write(arrivals.Count);
        foreach (var e in arrivals)
        {
            w.Write(Armies.IndexOf(e.Army));
            w.Write(e.Edge);
            w.Write(e.AtMs);
            w.Write(e.Left.Count);
            foreach (var def in e.Left) World.WriteDef(w, def);
            // The cell list goes through IntArray and may be null.
            World.IntArray(w, e.Cells?.ToArray());
        }
    }

    /// <summary>
    /// version must match the data's layout. Fields newer than it are not read and keep their
    /// defaults, which is how older saves still load.
    /// </summary>
    internal static Battle ReadFrom(BinaryReader r, int version = 2)
    {
        int radius = r.ReadInt32();
        var kind = (PlotKind)r.ReadInt32();
        int holder = r.ReadInt32();
        uint rng = r.ReadUInt32();
        // Radius, kind, holder and rng are read first because the constructor needs them. The grid
        // size from the radius is what occupant is filled into further down.
        var w = new Battle(radius, kind, holder, rng);
        w.rng = rng;
        w.TimeMs = r.ReadInt32();
        w.Winner = r.ReadInt32();
        w.nextId = r.ReadInt32();
        w.nextEnter = r.ReadInt32();
        // Version 3 and later store the weather level directly. Before version 2 no byte is read
        // and the constructor's weather stays.
        if (version >= 3) w.Weather = (WeatherLevel)r.ReadByte();
        else if (version >= 2)
        {
            // Older saves stored a sky; map it onto the weather level.
            var legacy = (Sky)r.ReadByte();
            // Any sky value other than storm, rain or clear maps to cloudy.
            w.Weather = legacy == Sky.Storm ? WeatherLevel.Storm : legacy == Sky.Rain ? WeatherLevel.Raining
                  : legacy == Sky.Clear ? WeatherLevel.None : WeatherLevel.Cloudy;
        }

        int na = r.ReadInt32();
        for (int k = 0; k < na; k++)
        {
            int aid = r.ReadInt32();
            int acamp = r.ReadInt32();
            var pri = World.ReadIntArray(r);
            var loadout = World.ReadLoadout(r);
            // HpPct is read in every version, before the gated fields.
            var a = new Army(aid, acamp, pri, loadout) { HpPct = r.ReadInt32() };
            if (version >= 9) a.Exclusive = ExclusiveGear.Read(r);
            if (version >= 10) { a.Policy = PolicyMods.Read(r); a.Wild = r.ReadBoolean(); }
            if (version >= 13)
            {
                int wl = r.ReadInt32();
                if (wl >= 0)
                {
                    a.Wounded = new List<(PawnDef, int)>();
                    // Tuple elements are evaluated left to right, so the definition is read before
                    // its HP, matching the write order.
                    for (int j = 0; j < wl; j++) a.Wounded.Add((World.ReadDef(r), r.ReadInt32()));
                }
            }
            if (version >= 15)
            {
                int sk = r.ReadInt32();
                if (sk >= 0)
                {
                    a.Seconds = new List<(PawnDef, int)>();
                    for (int j = 0; j < sk; j++) a.Seconds.Add((World.ReadDef(r), r.ReadInt32()));
                }
                if (r.ReadBoolean()) a.CarrierDef = World.ReadDef(r);
                a.CarrierGiven = r.ReadBoolean();
            }
            if (version >= 18)
            {
                int xl = r.ReadInt32();
                if (xl >= 0)
                {
                    a.Xps = new List<(PawnDef, int)>();
                    for (int j = 0; j < xl; j++) a.Xps.Add((World.ReadDef(r), r.ReadInt32()));
                }
            }
            if (version >= 20)
            {
                a.Hold = ReadHold(r);
                // Loaded holds are also registered in the battle's holds list, at most once.
                if (a.Hold != null && !w.holds.Contains(a.Hold)) w.holds.Add(a.Hold);
            }
            w.Armies.Add(a);
        }
        if (version >= 10) w.HolderPolicy = PolicyMods.Read(r);

        int n = r.ReadInt32();
        for (int k = 0; k < n; k++)
        {
            // Armies are already built at this point, so the index read next can be resolved
            // directly.
            var f = new Fighter { Id = r.ReadInt32(), Camp = r.ReadInt32() };
            int ai = r.ReadInt32();
            f.Army = ai >= 0 ? w.Armies[ai] : null;
            f.Def = World.ReadDef(r);
            f.Hp = r.ReadInt32();
            f.MaxHp = r.ReadInt32();
            f.Cell = r.ReadInt32();
            f.FromCell = r.ReadInt32();
            f.Act = (Act)r.ReadInt32();
            f.ActStartMs = r.ReadInt32();
            f.ActEndMs = r.ReadInt32();
            f.HitAtMs = r.ReadInt32();
            f.HitDone = r.ReadBoolean();
            f.TargetId = r.ReadInt32();
            f.TargetCell = r.ReadInt32();
            f.EnterIndex = r.ReadInt32();
            f.NextThinkMs = r.ReadInt32();
            f.Dead = r.ReadBoolean();
            f.DiedAtMs = r.ReadInt32();
            f.IsDoor = r.ReadBoolean();
            f.IsTower = r.ReadBoolean();
            f.EnterMs = r.ReadInt32();
            f.UnreachableId = r.ReadInt32();
            f.UnreachableUntilMs = r.ReadInt32();
            if (version >= 6) { f.OnWall = r.ReadBoolean(); f.Respawns = r.ReadBoolean(); }
            if (version >= 9 && r.ReadBoolean()) f.Unit = World.ReadDef(r);
            if (version >= 10) { f.ChainTarget = r.ReadInt32(); f.ChainStacks = r.ReadInt32(); }
            if (version >= 13) f.HorseRolled = r.ReadBoolean();
            if (version >= 15)
            {
                f.Carries = r.ReadBoolean();
                f.SecondKind = r.ReadInt32();
                if (r.ReadBoolean()) f.Alt = World.ReadDef(r);
            }
            else
            {
                // Older saves: a fighter carries when it has a unit.
                f.Carries = f.Unit is not null;
            }
            if (version >= 18) { f.Xp = r.ReadInt32(); f.Kills = r.ReadInt32(); }
            if (version >= 19) { f.Rage = r.ReadInt32(); f.SkillSwing = r.ReadBoolean(); f.HitRageAtMs = r.ReadInt32(); }
            if (version >= 27) { f.ThirdKind = r.ReadInt32(); f.GearGuard = r.ReadInt32(); f.GearDodge = r.ReadInt32(); f.Gear = World.ReadIntArray(r); }
            // A hero block is read in every version, behind its presence flag.
            if (r.ReadBoolean())
            {
                var loadout = World.ReadLoadout(r);
                var baseDef = World.ReadDef(r);
                var s = new HeroState(loadout, baseDef);
                s.Level = r.ReadInt32();
                s.Xp = r.ReadInt32();
                s.Rank[0] = r.ReadInt32();
                s.Rank[1] = r.ReadInt32();
                s.Rank[2] = r.ReadInt32();
                s.ReadyAtMs = r.ReadInt32();
                f.Hero = s;
            }
            // Any negative count leaves Buffs null.
            int bc = r.ReadInt32();
            if (bc >= 0)
            {
                f.Buffs = new List<Buff>(bc);
                for (int l = 0; l < bc; l++)
                {
                    f.Buffs.Add(new Buff
                    {
                        Kind = (BuffKind)r.ReadInt32(),
                        Value = r.ReadInt32(),
                        UntilMs = r.ReadInt32(),
                        NextMs = r.ReadInt32(),
                        SourceId = r.ReadInt32(),
                        SourceCamp = r.ReadInt32(),
                    });
                }
            }
            w.Fighters.Add(f);
            // byId is filled here, so the Get calls that follow can resolve ids.
            w.byId[f.Id] = f;
        }
        int doorId = r.ReadInt32();
        // The door and heroes are looked up by id, which only works after all fighters are loaded.
        if (doorId != 0) w.Door = w.Get(doorId);
        int hc = r.ReadInt32();
        for (int k = 0; k < hc; k++) w.heroes.Add(w.Get(r.ReadInt32()));

        int pc = r.ReadInt32();
        for (int k = 0; k < pc; k++)
        {
            var p = new Projectile
            {
                AttackerId = r.ReadInt32(),
                AttackerCamp = r.ReadInt32(),
                TargetId = r.ReadInt32(),
                FromCell = r.ReadInt32(),
                Damage = r.ReadInt32(),
                LaunchMs = r.ReadInt32(),
                LandMs = r.ReadInt32(),
                BulletId = r.ReadInt32(),
            };
            // Miss exists from version 3; the crit, skill, jolt, splash and burn fields only from
            // version 19.
            if (version >= 3) p.Miss = r.ReadBoolean();
            if (version >= 19) { p.Crit = r.ReadBoolean(); p.Skill = r.ReadInt32(); p.Jolt = r.ReadBoolean(); p.Splash = r.ReadInt32(); p.Burn = r.ReadInt32(); }
            w.Projectiles.Add(p);
        }

        int oc = r.ReadInt32();
        // The stored count is trusted as the length for both occupant and terrain.
        for (int k = 0; k < oc; k++) w.occupant[k] = r.ReadInt32();
        if (r.ReadBoolean()) w.terrain = r.ReadBytes(oc);

        int ac = r.ReadInt32();
        for (int k = 0; k < ac; k++)
        {
            // Arrivals point back at armies by index, like fighters do.
            var army = w.Armies[r.ReadInt32()];
            int edge = r.ReadInt32();
            int at = r.ReadInt32();
            var left = new Queue<PawnDef>();
            int lc = r.ReadInt32();
            for (int l = 0; l < lc; l++) left.Enqueue(World.ReadDef(r));
            var cells = World.ReadIntArray(r);
            // A null cell array stays null instead of becoming an empty list.
            w.arrivals.Add(new Arrival { Army = army, Edge = edge, AtMs = at, Left = left, Cells = cells != null ? new List<int>(cells) : null });
        }
        return w;
    }

    // Rage a fighter needs for its skill; gates and towers have none.
    public int RageNeeded(Fighter f)
    {
        // A null fighter also reports 0, which GainRage and HitRage treat as "no rage bar".
        if (f is null || f.IsDoor || f.IsTower) return 0;
        // Non-heroes pay their job's base cost after cuts; heroes use HeroRage.
        return f.Hero is null ? RageAfterCuts(f, JobSkills.Rage(f.Def.Id)) : HeroRage(f);
    }

    private void GainRage(Fighter f, int n = 1)
    {
        if (f is null || f.Dead) return;
        int need = RageNeeded(f);
        // Heroes get no bonus. For others, a successful bonus roll adds one extra point to this
        // gain.
        int bonus = f.Hero is not null ? 0 : f.Mods?.RageGain ?? 0;
        if (bonus > 0 && Chance(bonus)) n++;
        // Rage is capped at the need: need 5, rage 4 and n 2 give 5, and a full bar does not grow.
        if (need > 0 && f.Rage < need) f.Rage = Math.Min(need, f.Rage + n);
    }

    // Being hit builds rage, at most once per HitRageMs.
    private void HitRage(Fighter f)
    {
        // Fighters without a rage bar are skipped, and a hit less than HitRageMs after the last
        // one that gave rage is ignored.
        if (f is null || f.Dead || TimeMs - f.HitRageAtMs < HitRageMs || RageNeeded(f) <= 0) return;
        // The timestamp is updated before gaining, so only hits spaced at least HitRageMs apart
        // add rage.
        f.HitRageAtMs = TimeMs;
        GainRage(f, RageOnHit(f));
    }

    private void SkillHit(Fighter f, Fighter e, int damage, bool ranged)
    {
        if (e is null || e.Dead) return;
        // Skill damage goes to ApplyHit as a skill hit, with the caster's own id and camp.
        ApplyHit(f, f.Id, f.Camp, e, damage, ranged, true, false);
        HitRage(e);
    }

    private bool SkillReady(Fighter f, ref Fighter target)
    {
        // Heroes never pass this check, whatever their rage.
        if (f.Hero is not null) return false;
        int need = RageNeeded(f);
        if (need <= 0 || f.Rage < need || Charmed(f)) return false;
        // Jobs of the 33xx and 34xx lines cast only as ranged units, all others only in melee.
        bool rangedJob = f.Def.Id / 100 == 33 || f.Def.Id / 100 == 34;
        // A unit whose ranged flag does not match its job line never casts, even with full rage.
        if (rangedJob != f.Def.IsRanged) return false;
        switch (f.Def.Id)
        {
            case 3205:
                // This heal skill waits until some ally is hurt enough.
                return MostHurt(f) is not null;
            case 3304:
                // The target is switched to the first living enemy hero in range, in the order of
                // the heroes list.
                foreach (var h in heroes)
                    if (!h.Dead && h.Camp != f.Camp && Reach(f.Cell, h) <= f.Def.Range)
                    {
                        target = h;
                        f.TargetId = h.Id;
                        break;
                    }
                // It still returns true with no hero in range, keeping the current target.
                return true;
            default:
                return true;
        }
    }

    // The ally within 3 cells with the lowest share of max HP, below 80%.
    private Fighter MostHurt(Fighter f)
    {
        Fighter best = null;
        // The start value is the limit, so only allies strictly below it are picked. Shares are
        // per-mille, as in HealMostHurt.
        long bestPct = JobSkills.LayOnHandsBelow;
        foreach (var o in AlliesWithin(f.Cell, JobSkills.LayOnHandsReach, f.Camp))
        {
            long pct = o.Hp * 1000L / Math.Max(1, o.MaxHp);
            if (pct < bestPct) { best = o; bestPct = pct; }
        }
        return best;
    }

    private static int ShotPct(int kind)
    {
        switch (kind)
        {
            case 3302: return JobSkills.PiercingBolt;
            case 3306: return JobSkills.FireRain;
            case 3404: return JobSkills.MeteorMain;
            case 3406: return JobSkills.InfernoMain;
            // Jobs not listed deal their normal damage (1000 per-mille).
            default: return 1000;
        }
    }

    private void ReleaseSkillShot(Fighter f, Fighter target)
    {
        // The whole bar is spent before the shots are built.
        f.Rage = 0;
        int skill = f.Def.Id;
        var targets = new List<Fighter> { target };
        if (skill == 3402)
        {
            // One extra missile is added when the expertise check comes out above zero.
            int shots = JobSkills.Missiles + (JobEx(f, HeroKit.FourthMissile, 1000) > 0 ? 1 : 0);
            var others = new List<Fighter>();
            // Extra targets are searched within twice the range around the main target but must
            // also be in reach of the caster. Wall guards and the main target are excluded.
            foreach (var e in EnemiesWithin(target.Cell, f.Def.Range * 2, f.Camp))
                if (!ReferenceEquals(e, target) && !e.OnWall && Reach(f.Cell, e) <= f.Def.Range) others.Add(e);
            // Nearest to the main target first, ties broken by entry order, so the result does not
            // depend on list order.
            others.Sort((a, b) =>
            {
                int c = Grid.Distance(a.Cell, target.Cell).CompareTo(Grid.Distance(b.Cell, target.Cell));
                return c == 0 ? a.EnterIndex.CompareTo(b.EnterIndex) : c;
            });
            // When there are fewer other enemies than extra missiles, the rest go to the main
            // target again. For example, 4 shots and one other enemy give main, other, main, main.
            for (int k = 1; k < shots; k++)
                targets.Add(k - 1 < others.Count ? others[k - 1] : target);
        }
        foreach (var v in targets)
        {
            int travel = Reach(f.Cell, v);
            // Each factor is per-mille and truncates at each step: ShotPct 1500 with SkillPower
            // 1200 gives 1800. Job 3302 also scales by (1000 + HeavyDraw) / 1000.
            int pct = ShotPct(skill) * SkillPower(f) / 1000 * (skill == 3302 ? 1000 + JobEx(f, HeroKit.HeavyDraw, 300) : 1000) / 1000;
            // Unlike Shells, every shot launches now and there is no fallback speed or minimum
            // flight time.
            Projectiles.Add(new Projectile
            {
                AttackerId = f.Id, AttackerCamp = f.Camp, TargetId = v.Id, FromCell = f.Cell,
                Damage = AttackerDamage(f, v, pct), Crit = lastCrit, Jolt = lastJolt,
                LaunchMs = TimeMs, LandMs = TimeMs + travel * CellPx * 1000 / f.Def.BulletSpeed,
                BulletId = f.Def.BulletId, Skill = skill,
            });
        }
        // Only the multi-missile skill reports a cast event, centred on the main target with
        // radius 1.
        if (skill == 3402)
            Casts.Add(new SkillEvent { CasterId = f.Id, SkillId = skill, Cell = target.Cell, TargetId = target.Id, Radius = 1 });
    }
}
