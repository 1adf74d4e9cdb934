/*
 * Holds the per-tick rules of a battle: breadth-first pathing over free hex cells, the
 * end-of-battle check, a state hash, hero expertise scaling, formation holds that march together,
 * a shared pseudo-random generator, buffs and healing, spawn bonuses, policy modifiers and
 * movement and swing pacing. Most values are permille factors whose full scale is HitRageMs,
 * combined by repeated multiply-then-divide. The occupant array, the bfs arrays with their stamp
 * counter, and rng are shared state. Every random draw advances the one rng state, so outcomes
 * depend on the exact order of calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtera.Sim;

/// <summary>One autonomous battle. Everything time-based is in milliseconds.</summary>
public sealed partial class Battle
{
    /// <summary>First cell of the shortest free path to a cell within range of the target,
    /// or -1 if none is reachable. Passes only free cells.</summary>
    private int FirstStepTowards(Fighter f, Fighter target)
    {
        // Each search bumps stamp, so a cell counts as visited only when bfsStamp equals the
        // current stamp and the arrays never need clearing.
        Searches++;
        stamp++;
        int range = f.Def.Range;
        int head = 0, tail = 0;
        bfsStamp[f.Cell] = stamp;
        // -1 marks the start cell, so its direct neighbours become their own first step and deeper
        // cells inherit that first step.
        bfsFirst[f.Cell] = -1;
        bfsQueue[tail++] = f.Cell;
        var nb = Grid.Neighbors;
        while (head < tail)
        {
            int c = bfsQueue[head++];
            SearchCells++;
            for (int d = 0; d < 6; d++)
            {
                int n = nb[c * 6 + d];
                // Occupied cells, including the target's own cell, are impassable; a cell is
                // marked before it is queued, so it enters the queue at most once per search.
                if (n < 0 || bfsStamp[n] == stamp || occupant[n] != -1) continue;
                bfsStamp[n] = stamp;
                int first = bfsFirst[c] == -1 ? n : bfsFirst[c];
                bfsFirst[n] = first;
                // The range test runs when a cell is discovered, so only cells at least one step
                // away are tested and the first hit is a shortest path.
                if (Reach(n, target) <= range) return first;
                bfsQueue[tail++] = n;
            }
        }
        return -1;
    }

    private void CheckOver()
    {
        // Once a winner is set, later calls change nothing.
        if (Over) return;
        if (TimeMs >= MaxTimeMs)
        {
            // Out of time: the Door's holder keeps it, anything else is a draw.
            Winner = Kind == PlotKind.Door ? HolderCamp : NoWinner;
            return;
        }
        // only holds the first camp seen, with int.MinValue meaning none yet; several turns true
        // as soon as a second camp appears.
        int only = int.MinValue; bool several = false;
        void Count(int camp) { if (only == int.MinValue) only = camp; else if (only != camp) several = true; }
        foreach (var f in Fighters)
            if (!f.Dead && !f.IsTower && !f.OnWall && (!f.IsDoor || Kind == PlotKind.Door))
                Count(f.Camp);
        // Arrivals whose time has come and that still have units left count for their army's camp.
        foreach (var a in arrivals)
            if (TimeMs >= a.AtMs && a.Left.Count > 0) Count(a.Army.Camp);
        // With two or more camps present the battle goes on; with none left Winner becomes
        // NoWinner.
        if (several) return;
        Winner = only == int.MinValue ? NoWinner : only;
    }

    /// <summary>FNV-1a over the per-tick state.</summary>
    public ulong Hash()
    {
        // These are the standard 64-bit FNV offset basis and prime; each int is folded in as one
        // 32-bit unit, so a negative value mixes as its two's-complement bits.
        ulong h = 1469598103934665603UL;
        void Mix(int v) { h = (h ^ (uint)v) * 1099511628211UL; }
        Mix(TimeMs); Mix(Winner); Mix((byte)Weather);
        // A missing policy mixes as 0.
        Mix(HolderPolicy?.Hash() ?? 0);
        foreach (var a in Armies)
        {
            Mix(a.Policy?.Hash() ?? 0); Mix(a.Wild ? 1 : 0);
            // Only armies that have a hold add its anchor and broken flag, so the number of values
            // mixed varies with the state.
            if (a.Hold != null) { Mix(a.Hold.Anchor.Q); Mix(a.Hold.Anchor.R); Mix(a.Hold.Broken ? 1 : 0); }
        }
        foreach (var f in Fighters)
        {
            Mix(f.Id); Mix(f.Hp); Mix(f.Rage); Mix(f.Cell); Mix(f.FromCell); Mix((int)f.Act);
            Mix(f.TargetId); Mix(f.Dead ? 1 : 0);
            if (f.Hero != null) { Mix(f.Hero.Xp); Mix(f.Hero.ReadyAtMs); }
            // Only the buff count is mixed, not the buffs' kinds or timers.
            if (f.Buffs != null) Mix(f.Buffs.Count);
            if (f.ChainTarget >= 0) { Mix(f.ChainTarget); Mix(f.ChainStacks); }
        }
        foreach (var p in Projectiles) { Mix(p.TargetId); Mix(p.LandMs); }
        return h;
    }

    /// <summary>Permille of an expertise: full when the fighter's own hero has it, or when
    /// it is field-wide and any same-camp hero has it; 400 when a same-camp hero holds its
    /// fallback id (id + 10000).</summary>
    private int Ex(Fighter f, int id)
    {
        // Doors, towers and null get no expertise.
        if (f == null || f.IsDoor || f.IsTower) return 0;
        var own = f.Army?.Hero;
        // The fighter's own army hero counts at full strength whether or not the expertise is
        // field-wide.
        if (own != null && own.Has(id)) return HitRageMs;
        bool fieldWide = HeroKit.FieldWide(id);
        int fallback = 0;
        foreach (var a in Armies)
            if (a.Camp == f.Camp && a.Hero != null)
            {
                // A field-wide expertise on any hero of the same camp also gives full strength and
                // ends the scan at once.
                if (fieldWide && a.Hero.Has(id)) return HitRageMs;
                // The fallback share is taken from the first same-camp hero that holds id plus
                // FieldSig; a later full match still overrides it.
                if (fallback == 0 && a.Hero.Has(id + HeroKit.FieldSig)) fallback = HeroKit.FieldShare;
            }
        return fallback;
    }

    /// <summary>Same, scaled onto a value.</summary>
    private int ExV(Fighter f, int id, int value)
    {
        int p = Ex(f, id);
        // Scales value by the permille from Ex: full strength returns value unchanged and no
        // expertise returns 0.
        return p == 0 ? 0 : value * p / HitRageMs;
    }

    /// <summary>Same, only for the job the expertise belongs to.</summary>
    private int JobEx(Fighter f, int id, int value)
        => JobOf(f) != HeroKit.JobOfExpertise(id) ? 0 : ExV(f, id, value);

    private int SkillPower(Fighter f)
    {
        if (f == null) return HitRageMs;
        // The job number divided by 100 picks the group; only groups 33 and 32 get a bonus, so
        // every other fighter returns plain HitRageMs.
        int bonus = (JobOf(f) / 100) switch
        {
            33 => ExV(f, HeroKit.EagleEyes, 200),
            32 => ExV(f, HeroKit.Oathbound, 200),
            _ => 0,
        };
        return HitRageMs + bonus;
    }

    /// <summary>
    /// With power equal to HitRageMs this returns taken; with power 0 it returns HitRageMs; taken
    /// equal to HitRageMs gives HitRageMs for any power.
    /// </summary>
    private static int Shield(int taken, int power)
        => HitRageMs - (HitRageMs - taken) * power / HitRageMs;

    private int ExpertiseRageCut(Fighter f)
    {
        // Only non-hero fighters whose def id is a job get a rage cut.
        if (f.Hero != null || !Jobs.IsJob(f.Def.Id)) return 0;
        switch (f.Def.Id / 100)
        {
            case 34: return ExV(f, HeroKit.ManaWells, 150);
            case 31: return ExV(f, HeroKit.Bloodrage, 150);
            default: return 0;
        }
    }

    private int PaladinHeal(Fighter p)
    {
        // Starts from HitRageMs and adds the HealingHands job bonus, plus MaidOfOrleans for job
        // 3205 only.
        int heal = HitRageMs + JobEx(p, HeroKit.HealingHands, 200) + (JobOf(p) == 3205 ? ExV(p, HeroKit.MaidOfOrleans, 150) : 0);
        // Mods.HealMore applies to non-hero fighters only.
        int more = p.Hero == null ? p.Mods?.HealMore ?? 0 : 0;
        return heal + more;
    }

    private void ExpertiseSpawn(Fighter f)
    {
        int p = Ex(f, HeroKit.BattleFervour);
        // BattleFervour sets, not adds, the starting rage: RageNeeded scaled by RageFloor and then
        // by the expertise permille.
        if (p > 0) f.Rage = RageNeeded(f) * RageFloor / HitRageMs * p / HitRageMs;
        // Only a non-hero of def id 3305 with OldGeneralsBow at full strength gets this; the
        // fallback share does not qualify.
        if (f.Hero == null && f.Def.Id == 3305 && Ex(f, HeroKit.OldGeneralsBow) >= HitRageMs)
        {
            var d = f.Def;
            // A new PawnDef with Range plus one is assigned to this fighter's Def field; every
            // other field is copied from the old def.
            f.Def = new PawnDef(d.Id, d.Level, d.Name, d.Type, d.Velocity, d.AttackSpeed, d.Hp, d.Attack, d.Range + 1,
                d.SwingMs, d.HitMs, d.BulletSpeed, d.BulletId, d.AttackRestrain, d.DefenseRestrain, d.Mounted);
        }
    }

    private void ExpertiseFallen(Fighter fallen)
    {
        var army = fallen.Army;
        // Only the fallen fighter's own army hero having Vengeance triggers this.
        if (army?.Hero == null || !army.Hero.Has(HeroKit.Vengeance)) return;
        foreach (var f in Fighters)
            if (!f.Dead && ReferenceEquals(f.Army, army) && !ReferenceEquals(f, fallen))
                GainRage(f, 2);
    }

    public Fighter PlaceInHold(Army army, PawnDef def, Hex offset)
    {
        var hold = army.Hold;
        // The slot is anchor plus offset; when it is taken or blocked the nearest free cell is
        // used instead.
        int cell = NearestFree(hold.Anchor + offset);
        // With no free cell nothing is placed and null is returned, so the caller must check.
        if (cell < 0) return null;
        var f = Place(army, def, cell);
        f.EnterMs = TimeMs;
        // Offsets are keyed by fighter Id; the hold is added to holds only once, so TickHolds
        // visits it once per tick.
        hold.Offsets[f.Id] = offset;
        if (!holds.Contains(hold)) holds.Add(hold);
        return f;
    }

    public void JoinHold(Fighter f, Hex offset)
    {
        var hold = f.Army.Hold;
        // Unlike PlaceInHold, this does not move the fighter; HoldThink later walks it to its
        // slot.
        hold.Offsets[f.Id] = offset;
        if (!holds.Contains(hold)) holds.Add(hold);
    }

    /// <summary>The free, passable cell closest to a hex; -1 if there is none.</summary>
    private int NearestFree(Hex at)
    {
        // Rings grow from 0 to twice the radius; each ring scans every cell, so ties within a ring
        // go to the lowest cell index.
        for (int ring = 0; ring <= Grid.Radius * 2; ring++)
            for (int c = 0; c < Grid.Count; c++)
                if (Hex.Distance(Grid.Cells[c], at) == ring && occupant[c] == -1 && TerrainOf(c) != Blocked)
                    return c;
        return -1;
    }

    private void TickHolds()
    {
        // A broken hold stays in holds but is skipped from then on.
        foreach (var hold in holds)
        {
            if (hold.Broken) continue;
            int members = 0, soldiers = 0, slowest = int.MaxValue, lagging = 0;
            bool fighting = false;
            foreach (var f in Fighters)
            {
                // Members are the living fighters whose army's hold is this one.
                if (f.Dead || !ReferenceEquals(f.Army?.Hold, hold)) continue;
                members++;
                if (f.Act == Act.Swinging || f.Act == Act.Casting) fighting = true;
                if (f.Hero == null) soldiers++;
                // slowest is the lowest current VelocityOf among mobile members, so buffs and
                // slows set the hold's pace.
                if (f.Def.Velocity > 0) slowest = Math.Min(slowest, VelocityOf(f));
                if (Lagging(f, hold)) lagging++;
            }
            // Mode 1 breaks when its time runs out, mode 3 when too few non-hero members remain,
            // mode 4 as soon as any member swings or casts; an empty hold always breaks.
            if (members == 0 || (hold.Mode == 1 && TimeMs >= hold.Ms)
                || (hold.Mode == 3 && soldiers < hold.MinUnits) || (hold.Mode == 4 && fighting))
            {
                hold.Broken = true;
                continue;
            }
            if (!hold.Advance || TimeMs < hold.NextMoveMs) continue;
            // Wait for stragglers, but never longer than four seconds.
            if (lagging * 4 > members && TimeMs - hold.MovedMs < HoldWaitMs) continue;
            var middle = EnemyMiddle(hold);
            if (middle == null) continue;
            int best = Hex.Distance(hold.Anchor, middle.Value);
            if (best == 0) continue;
            var step = hold.Anchor;
            // Greedy step: of the six neighbours on the grid, the one strictly closest to the
            // enemy middle wins, earlier directions winning ties.
            for (int d = 0; d < 6; d++)
            {
                var n = hold.Anchor + Hex.Directions[d];
                if (Grid.IndexOf(n) < 0) continue;
                int dist = Hex.Distance(n, middle.Value);
                if (dist < best) { best = dist; step = n; }
            }
            // If no neighbour is closer the anchor stays put and the timers are not reset.
            if (step.Equals(hold.Anchor)) continue;
            hold.Anchor = step;
            hold.MovedMs = TimeMs;
            // The next move waits 80000 / slowest ms, e.g. slowest 40 gives 2000 ms; with no
            // mobile member HitRageMs is used.
            hold.NextMoveMs = TimeMs + (slowest == int.MaxValue ? HitRageMs : 80000 / Math.Max(1, slowest));
        }
    }

    private bool Lagging(Fighter f, FormationHold h)
    {
        // Fighting and immobile fighters never count as lagging, so they cannot stall the hold.
        if (f.Act == Act.Swinging || f.Act == Act.Casting || f.Def.Velocity <= 0) return false;
        int place = Grid.IndexOf(h.PlaceOf(f.Id));
        // A slot off the grid or on blocked terrain cannot be reached, so it does not count
        // either.
        if (place < 0 || TerrainOf(place) == Blocked) return false;
        return Grid.Distance(f.Cell, place) > 1;
    }

    /// <summary>Average position of the living enemies of a hold's camp, or null if none.</summary>
    private Hex? EnemyMiddle(FormationHold h)
    {
        int camp = -1;
        foreach (var f in Fighters)
            if (ReferenceEquals(f.Army?.Hold, h)) { camp = f.Camp; break; }
        long q = 0, r = 0;
        int count = 0;
        foreach (var g in Fighters)
        {
            if (g.Dead || g.Camp == camp || g.IsTower) continue;
            var at = Grid.Cells[g.Cell];
            q += at.Q; r += at.R; count++;
        }
        if (count == 0) return null;
        // Division truncates toward zero: enemies at q 3 and q -4 sum to -1, and -1 / 2 gives 0.
        return new Hex((int)(q / count), (int)(r / count));
    }

    private bool HoldThink(Fighter f)
    {
        var hold = f.Army.Hold;
        // Returning false hands the fighter back to the caller's normal logic; a broken hold or a
        // wall post ends hold behaviour.
        if (hold.Broken || f.OnWall) return false;
        // A target within reach always comes first; moving to the slot happens only when nothing
        // can be attacked.
        var target = PickTarget(f, true);
        if (target != null)
        {
            f.TargetId = target.Id;
            StartSwing(f, target, Reach(f.Cell, target));
            return true;
        }
        f.TargetId = -1;
        int place = Grid.IndexOf(hold.PlaceOf(f.Id));
        // An unusable slot or an immobile fighter just waits RethinkMs and tries again.
        if (place < 0 || TerrainOf(place) == Blocked || f.Def.Velocity <= 0)
        {
            f.NextThinkMs = TimeMs + RethinkMs;
            return true;
        }
        // When another fighter stands on the slot, being adjacent is enough, since that cell can
        // never be entered.
        int within = occupant[place] == -1 || occupant[place] == f.Id ? 0 : 1;
        if (Grid.Distance(f.Cell, place) <= within)
        {
            f.NextThinkMs = TimeMs + RethinkMs;
            return true;
        }
        int step = FirstStepToCell(f.Cell, place, within);
        if (step < 0)
        {
            f.NextThinkMs = TimeMs + RethinkMs;
            return true;
        }
        f.FromCell = f.Cell;
        // The fighter moves to step and claims it in occupant at once, so searches by other
        // fighters treat it as taken for the rest of this tick.
        f.Cell = step;
        occupant[step] = f.Id;
        f.Act = Act.Moving;
        f.ActStartMs = TimeMs;
        // The move takes 80000 / velocity ms, doubled on Slow terrain: velocity 40 gives 2000 ms,
        // or 4000 ms on slow ground; VelocityOf never goes below 10.
        f.ActEndMs = TimeMs + 80000 / VelocityOf(f) * (TerrainOf(step) == Slow ? 2 : 1);
        return true;
    }

    /// <summary>First cell of the shortest free path to within a distance of a cell, or -1.</summary>
    private int FirstStepToCell(int from, int to, int within)
    {
        Searches++;
        stamp++;
        int head = 0, tail = 0;
        bfsStamp[from] = stamp;
        bfsFirst[from] = -1;
        bfsQueue[tail++] = from;
        var nb = Grid.Neighbors;
        while (head < tail)
        {
            int c = bfsQueue[head++];
            SearchCells++;
            for (int d = 0; d < 6; d++)
            {
                int n = nb[c * 6 + d];
                // As in FirstStepTowards, occupied cells are never entered, so an occupied
                // destination is only reached when within is at least 1.
                if (n < 0 || bfsStamp[n] == stamp || occupant[n] != -1) continue;
                bfsStamp[n] = stamp;
                int first = bfsFirst[c] == -1 ? n : bfsFirst[c];
                bfsFirst[n] = first;
                // Distance is tested on discovery, so the start cell itself never counts as close
                // enough.
                if (Grid.Distance(n, to) <= within) return first;
                bfsQueue[tail++] = n;
            }
        }
        return -1;
    }

    private int Roll(int n)
    {
        // A xorshift step with shifts 13, 17 and 5; the same state feeds Chance, so any extra draw
        // shifts every later result.
        rng ^= rng << 13;
        rng ^= rng >> 17;
        rng ^= rng << 5;
        // n of zero or below is treated as 1, which always returns 0 but still advances the
        // generator.
        return (int)(rng % (uint)Math.Max(1, n));
    }

    private bool Chance(int per1000)
    {
        // A zero or negative chance returns early without advancing rng, so it leaves later draws
        // unchanged.
        if (per1000 <= 0) return false;
        rng ^= rng << 13;
        rng ^= rng >> 17;
        rng ^= rng << 5;
        // True for per1000 of the 1000 possible residues: 250 gives about one in four.
        return rng % 1000u < (uint)per1000;
    }

    /// <summary>A negative duration never runs out.</summary>
    private void AddBuff(Fighter f, BuffKind kind, int value, int durationMs, Fighter source = null)
    {
        // Dead fighters, doors, towers and fighters that refuse this kind get nothing.
        if (f.Dead || f.IsDoor || f.IsTower || Refuses(f, kind)) return;
        // A burn is scaled by the type counter between its source and the target.
        if (kind == BuffKind.Burn && source != null && !ReferenceEquals(source, f))
            value = Math.Max(1, value * CounterFactor(source, f) / HitRageMs);
        (f.Buffs ??= new List<Buff>(4)).Add(new Buff
        {
            Kind = kind, Value = value,
            UntilMs = durationMs < 0 ? int.MaxValue : TimeMs + durationMs,
            NextMs = TimeMs + TickMs * 20,
            SourceId = source?.Id ?? 0, SourceCamp = source?.Camp ?? f.Camp,
        });
    }

    private static int CounterFactor(Fighter a, Fighter t)
    {
        int r = HitRageMs;
        var ar = a.Def.AttackRestrain;
        // Restrain arrays are flat pairs of type and permille; only the first matching pair
        // counts, and an unpaired last element is ignored.
        for (int i = 0; i + 1 < ar.Length; i += 2)
            if (ar[i] == t.Def.Type) { r = r * ar[i + 1] / HitRageMs; break; }
        var dr = t.Def.DefenseRestrain;
        for (int i = 0; i + 1 < dr.Length; i += 2)
            if (dr[i] == a.Def.Type) { r = r * dr[i + 1] / HitRageMs; break; }
        // The attack factor, defence factor and hero counter multiply together.
        return r * HeroCounterOf(a, t) / HitRageMs;
    }

    private int Mult(Fighter f, BuffKind kind)
    {
        int m = HitRageMs;
        if (f.Buffs == null) return m;
        foreach (var b in f.Buffs)
            if (b.Kind == kind && TimeMs < b.UntilMs) m = m * b.Value / HitRageMs;
        return m;
    }
    public bool Stunned(Fighter f)
    {
        if (f.Buffs == null) return false;
        foreach (var b in f.Buffs)
            if (b.Kind == BuffKind.Stun && TimeMs < b.UntilMs) return true;
        return false;
    }
    public bool HasBuff(Fighter f, BuffKind kind)
    {
        if (f.Buffs == null) return false;
        foreach (var b in f.Buffs)
            if (b.Kind == kind && TimeMs < b.UntilMs) return true;
        return false;
    }
    private void TickBuffs()
    {
        for (int i = 0; i < Fighters.Count; i++)
        {
            var f = Fighters[i];
            if (f.Buffs == null || f.Dead) continue;
            // Walking backwards lets RemoveAt drop expired buffs without skipping any; the loop
            // stops if a burn kills the fighter.
            for (int k = f.Buffs.Count - 1; k >= 0 && !f.Dead; k--)
            {
                var b = f.Buffs[k];
                if (TimeMs >= b.UntilMs) { f.Buffs.RemoveAt(k); continue; }
                if (b.Kind != BuffKind.Burn && b.Kind != BuffKind.Regen) continue;
                if (TimeMs < b.NextMs) continue;
                // Periodic buffs then fire once per HitRageMs period; writing b back stores the
                // advanced NextMs in the list entry.
                b.NextMs += HitRageMs; f.Buffs[k] = b;
                // Regen heals its value as permille of max HP, at least 1 point.
                if (b.Kind == BuffKind.Regen) Heal(f, Math.Max(1, f.MaxHp * b.Value / HitRageMs));
                else Strike(b.SourceId, b.SourceCamp, f, b.Value, false, true);
            }
        }
        // Perpetual cycle heals every two seconds.
        if (TimeMs % 2000 < TickMs)
            for (int i = 0; i < Fighters.Count; i++)
            {
                var x = Fighters[i];
                if (x.Dead || x.Hero != null || x.IsTower || x.IsDoor || x.Hp >= x.MaxHp) continue;
                int pc = PolicyOf(x)?.PerpetualCycle ?? 0;
                // The heal is the policy's PerpetualCycle times the soldier's tier; heroes,
                // towers, doors and full-HP fighters are skipped.
                if (pc > 0) Heal(x, pc * Jobs.Tier(x.Def));
            }
        // All later work runs only on the first tick of each HitRageMs period.
        if (TimeMs % HitRageMs >= TickMs) return;
        NamedTick();
        // Once a second, the pulse heal into allies within two cells.
        for (int i = 0; i < Fighters.Count; i++)
        {
            var p = Fighters[i];
            if (p.Dead || p.IsDoor || p.IsTower || Sp(p) != SoldierLines.HealAura) continue;
            int heal = PaladinHeal(p);
            foreach (var ally in AlliesWithin(p.Cell, 2, p.Camp))
                if (ally.Hp < ally.MaxHp)
                    Heal(ally, Math.Max(1, ally.MaxHp * 5 / HitRageMs * heal / HitRageMs));
        }
    }
    private void Heal(Fighter f, int amount)
    {
        if (f.Dead || amount <= 0) return;
        // HealCut scales the heal by 500/HitRageMs, at least 1 point, before any bonus.
        if (f.Buffs != null && HasBuff(f, BuffKind.HealCut)) amount = Math.Max(1, amount * 500 / HitRageMs);
        var wm = f.Hero == null ? f.Mods : null;
        int more = wm?.HealingReceived ?? 0;
        // HealingReceived applies to non-heroes only, after HealCut.
        if (more > 0) amount = amount * (HitRageMs + more) / HitRageMs;
        // HP never rises above MaxHp.
        f.Hp = Math.Min(f.MaxHp, f.Hp + amount);
    }

    /// <summary>Hero kit, expertise and policy bonuses applied once at spawn.</summary>
    private void OnSpawn(Fighter f)
    {
        f.EnterMs = TimeMs;
        var hero = f.Army?.Hero;
        if (f.Def.Type == PawnType.Hero)
        {
            // The army's loadout is used only if it belongs to this hero; otherwise a default
            // loadout for the def id is built.
            if (hero == null || hero.HeroId != f.Def.Id)
            {
                hero = HeroLoadout.Default(f.Def.Id);
            }
            f.Hero = new HeroState(hero, f.Def);
            // The hero's def is rebuilt from its state, and HP is set to full.
            f.Def = f.Hero.BuildDef();
            f.Hp = f.MaxHp = HeroMaxHp(f);
            if (hero.Trinket == HeroKit.HealingCharm) AddBuff(f, BuffKind.Regen, 10, -1);
            heroes.Add(f);
            NamedSpawn(f);
        }
        else if (!f.IsDoor && !f.IsTower && f.Def.Type != PawnType.Build && f.Def.Type != PawnType.Tower)
        {
            int hp = SoldierMaxHp(f);
            if (hp != f.MaxHp)
            {
                // Current HP keeps its share of the new max, computed in long: 50 of 100 with a
                // new max of 150 becomes 75.
                f.Hp = Math.Max(1, (int)((long)f.Hp * hp / Math.Max(1, f.MaxHp)));
                f.MaxHp = hp;
            }
            int r6 = ExV(f, HeroKit.FieldMedicine, 5);
            int r3 = ExV(f, HeroKit.Overlord, 3);
            if (r6 > 0) AddBuff(f, BuffKind.Regen, r6, -1);
            if (r3 > 0) AddBuff(f, BuffKind.Regen, r3, -1);
            int sigReg = SigSum(f, HeroSkills.SigWhat.Regen);
            if (sigReg > 0) AddBuff(f, BuffKind.Regen, sigReg, -1);
        }
        // Doors and towers are excluded from all three steps below; builds still go through them.
        if (!f.IsDoor && !f.IsTower) ExpertiseSpawn(f);
        if (!f.IsDoor && !f.IsTower)
            foreach (var a in Armies)
                if (a.Camp != f.Camp && a.Hero != null && a.Hero.Has(HeroKit.EightTrigrams))
                { AddBuff(f, BuffKind.Velocity, 800, 6000); break; }
        if (!f.IsDoor && !f.IsTower)
            foreach (var a in Armies)
                if (a.Camp != f.Camp && a.Hero != null && a.Hero.Has(HeroKit.Gravity))
                { AddBuff(f, BuffKind.Velocity, 850, 8000); break; }
    }

    private int SoldierMaxHp(Fighter f)
    {
        var hero = f.Army?.Hero;
        var pm = PolicyOf(f);
        // Bonuses add up in permille before one multiply; the ArmorMastery flat amount comes after
        // scaling.
        int percent = HitRageMs;
        int flat = 0;
        if (JobOf(f) == 3204) percent += ExV(f, HeroKit.GreenDragon, 100);
        percent += NewHp(f);
        if (f.Def.Type == PawnType.Pikeman)
            percent += ExV(f, HeroKit.SouthernHorde, 100) + ExV(f, HeroKit.ThickHides, 120);
        percent += ExV(f, HeroKit.Overlord, 60);
        if (pm != null)
        {
            percent += pm.HomeHp * 10;
            if (Jobs.Fresh(f.Def)) percent += pm.PrimordialStrength * 10;
            if (f.Def.Mounted) percent += pm.RiderMastery * 10;
            flat = pm.ArmorMastery * Jobs.Tier(f.Def);
        }
        // The army's HpPct only applies when the army has no hero: Def.Hp 200 with HpPct 50 gives
        // a base of 100.
        int baseHp = hero != null ? f.Def.Hp : f.Def.Hp * (f.Army?.HpPct ?? 100) / 100;
        return Math.Max(1, baseHp * percent / HitRageMs + flat);
    }

    private int HeroMaxHp(Fighter f)
    {
        var pm = PolicyOf(f);
        // Each HomeHp point adds 10 permille to the hero's base HP.
        return f.Def.Hp * (HitRageMs + (pm?.HomeHp ?? 0) * 10) / HitRageMs;
    }

    /// <summary>A fighter's own army policy; failing that, the holder's policy for the
    /// holder's fighters that came without a marching army.</summary>
    private PolicyMods PolicyOf(Fighter f)
    {
        // Doors and builds never have a policy.
        if (f.IsDoor || f.Def.Type == PawnType.Build) return null;
        var own = f.Army?.Policy;
        if (own != null) return own;
        // Only holder-camp fighters with no army or an army Id below zero fall back to the
        // holder's policy.
        return HolderPolicy != null && HolderCamp >= 0 && f.Camp == HolderCamp
            && (f.Army == null || f.Army.Id < 0) ? HolderPolicy : null;
    }

    /// <summary>Replace the holder's policy in a running battle; affected soldiers keep
    /// the HP they had lost.</summary>
    public void GiveHolderPolicy(PolicyMods pm)
    {
        HolderPolicy = pm;
        foreach (var f in Fighters)
        {
            // This filter picks the non-hero fighters that PolicyOf routes to the holder policy,
            // leaving heroes and armies with their own Id out.
            if (f.Dead || f.IsDoor || f.IsTower || f.Hero != null
                || f.Camp != HolderCamp || (f.Army != null && f.Army.Id >= 0)) continue;
            int lost = f.MaxHp - f.Hp;
            f.MaxHp = SoldierMaxHp(f);
            // Lost HP is kept: MaxHp 100 at 70 HP, with a new max of 120, gives 90 HP, at least 1.
            f.Hp = Math.Max(1, f.MaxHp - lost);
        }
    }

    private static bool WildFoe(Fighter g) =>
        g != null && (g.Camp == World.GarrisonCamp || g.Army?.Wild == true || g.Def.Type == PawnType.Beast || g.Def.Type == PawnType.Monster);

    private int PolicyBonus(Fighter f, Fighter target, PolicyMods pm)
    {
        int bonus = 0;
        // FortressChain stacks grow by one per repeated hit on the same target up to 10; switching
        // targets resets them to 0, so the first hit on a new target gets no chain bonus. This
        // mutates fighter state that Hash reads.
        if (pm.FortressChain > 0 && (f.IsTower || (f.OnWall && f.Respawns)))
        { if (f.ChainTarget == target.Id) f.ChainStacks = Math.Min(10, f.ChainStacks + 1); else (f.ChainTarget, f.ChainStacks) = (target.Id, 0);
            bonus += pm.FortressChain * 10 * f.ChainStacks; }
        // Towers get only the chain bonus; heroes also get AwayAttack and Beastbane but nothing
        // after.
        if (f.IsTower) return bonus;
        bonus += pm.AwayAttack * 10;
        if (WildFoe(target)) bonus += pm.Beastbane * 10;
        if (f.Hero != null) return bonus;
        int g = f.Def.Level;
        if (Jobs.Fresh(f.Def)) bonus += pm.PrimordialStrength * 10;
        if (f.Def.Mounted) bonus += pm.RiderMastery * 10;
        if (f.Def.Type == PawnType.Archer) bonus += pm.RangerMastery * 10;
        if (pm.MightyPower > 0 && g >= pm.TopLevel) bonus += pm.MightyPower * 10;
        // DevastatingMove scales with the tier gap: tier 3 against tier 1 gives twice the
        // per-point bonus.
        if (pm.DevastatingMove > 0 && target.Hero == null && Jobs.Tier(target.Def) < Jobs.Tier(f.Def))
            bonus += pm.DevastatingMove * 10 * (Jobs.Tier(f.Def) - Jobs.Tier(target.Def));
        return bonus;
    }

    /// <summary>Defensive policy cut in permille against an attacker.</summary>
    private int PolicyCut(Fighter target, int attackerId, PolicyMods pm)
    {
        int cut = 0;
        // The wild-foe check uses the attacker looked up by Id and applies to heroes too.
        if (pm.WardensOfTheWild > 0 && WildFoe(Get(attackerId))) cut += pm.WardensOfTheWild * 10;
        if (target.Hero != null) return cut;
        if (target.Def.Type == PawnType.Peltast) cut += pm.KnightMastery * 10;
        if (target.Def.Type == PawnType.Sowar) cut += pm.ArcaneWards * 10;
        if (pm.MightyPower > 0 && target.Def.Level >= pm.TopLevel) cut += pm.MightyPower * 10;
        return cut;
    }

    private Fighter HeroOf(Army army)
    {
        if (army == null) return null;
        // Returns the first living hero fighter of that army object, or null.
        foreach (var h in heroes) if (ReferenceEquals(h.Army, army) && !h.Dead) return h;
        return null;
    }

    private int VelocityOf(Fighter f)
    {
        // Buffs and the sky factor multiply the base velocity before any expertise.
        int v = f.Def.Velocity * Mult(f, BuffKind.Velocity) / HitRageMs
                               * SkyVelocity(f) / HitRageMs;
        var hero = f.Army?.Hero;
        var pm = PolicyOf(f);
        if (f.Hero == null)
        {
            int mul = HitRageMs;
            bool ranged = f.Def.Type == PawnType.Archer;
            // For non-heroes the expertise, WarHorn and SwiftFeet bonuses add up into one
            // multiplier.
            mul += ExV(f, HeroKit.ForcedMarch, 100) + ExV(f, HeroKit.GrandeArmee, 150) + ExV(f, HeroKit.Relativity, 100)
                 + ExV(f, HeroKit.VeniVidiVici, 80) + ExV(f, HeroKit.ThirdArmy, 120);
            if (ranged) mul += ExV(f, HeroKit.MerryMen, 100) + ExV(f, HeroKit.Bagration, 80);
            if (hero != null && hero.Trinket == HeroKit.WarHorn) mul += 80;
            if (pm != null) mul += pm.SwiftFeet * 10;
            v = v * mul / HitRageMs;
        }
        else if (pm != null && pm.SwiftFeet > 0)
            v = v * (HitRageMs + pm.SwiftFeet * 10) / HitRageMs;
        // HefeiRaid boosts anyone during the first 12 seconds after entering, Blitzkrieg mounted
        // non-heroes during the first 10.
        if (TimeMs - f.EnterMs < 12000)
            v = v * (HitRageMs + ExV(f, HeroKit.HefeiRaid, 200)) / HitRageMs;
        if (f.Hero == null && f.Def.Mounted && TimeMs - f.EnterMs < 10000)
            v = v * (HitRageMs + ExV(f, HeroKit.Blitzkrieg, 200)) / HitRageMs;
        if (heroes.Count > 0) v = v * NamedVelocity(f) / HitRageMs;
        // PacePct is a percentage; the floor of 10 keeps the 80000 / velocity move times finite.
        return Math.Max(10, v * PacePct / 100);
    }

    private int SwingTimeOf(Fighter f)
    {
        // The result is a permille factor on swing time, starting from AttackTime buffs; lower
        // means faster swings.
        int t = Mult(f, BuffKind.AttackTime);
        if (f.Hero == null && f.Def.Type == PawnType.Archer)
        {
            if (f.Def.Id == 3302)
                t = t * (HitRageMs - ExV(f, HeroKit.BowPrincess, 120)) / HitRageMs;
            // Bagration and QuickQuivers each shorten archer swings by their permille, applied one
            // after the other.
            t = t * (HitRageMs - ExV(f, HeroKit.Bagration, 80)) / HitRageMs * (HitRageMs - ExV(f, HeroKit.QuickQuivers, 100)) / HitRageMs;
        }
        if (f.Hp * 2 < f.MaxHp && Sp(f) == SoldierLines.Fury)
            t = t * 770 / HitRageMs;   // Below half HP, with no ramp.
        if (heroes.Count > 0) t = t * NamedSwing(f) / HitRageMs;
        // Dividing by PacePct makes a higher pace shorten swings, the opposite of how it scales
        // velocity.
        return t * 100 / PacePct * SkySwing(f) / HitRageMs;   // 0.7 global_speed_multiplier
    }
}
