/*
 * Covers four areas of the world simulation: horses, unit experience and levels, the persistence
 * of job and drill state, and the rules for ten-level buildings and shrines. Horses are counted
 * per realm in a total plus quality-1 and quality-2 buckets, and a troop's horse quality sits in
 * slot 2 of its three gear ints. Experience is kept per troop in a list that runs parallel to
 * Troops. GainXp stores the new value and then calls Settle, which promotes the unit under the
 * Drill Ground cap; Normalize first maps old unit definitions onto the current basic and job
 * lines. WriteJobs and ReadJobs must walk realms and armies in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim
{
  public sealed partial class World
  {
    public static (int, int, int) HorseOdds(int level)
    {
      // Level is clamped to 1..10. The plain and quality-2 chances are rounded, and mid takes the
      // rest so the three always sum to 100. Level 1 gives (95, 5, 0); level 10 gives 95-909/18=45
      // plain, 369/18=20 high, and 35 mid.
      int step = Math.Max(1, Math.Min(10, level)) - 1;
      int low = 95 - (step * 50 * 2 + 9) / 18;
      int high = (step * 20 * 2 + 9) / 18;
      return (low, 100 - low - high, high);
    }

    public int HorseLimit(int player)
    {
      Realm? realm = RealmOf(player);
      if (realm == null) return 0;
      // The cap is the troop allowance at the clamped Capital level, times six; it is 0 when the
      // player has no realm.
      return TroopsByHall[Math.Max(1, Math.Min(HallTop, realm.HallLevel))] * 6;
    }

    public int HorsesHeld(int player)
    {
      Realm? realm = RealmOf(player);
      if (realm == null) return 0;
      // Counts stabled horses, horses still on breed order and every mounted troop in the player's
      // armies.
      int held = realm.Horses + realm.BreedOrders;
      foreach (WorldArmy army in Armies)
      {
        if (army.Owner != player) continue;
        foreach (PawnDef troop in army.Troops)
          if (troop.Mounted) held++;
      }
      return held;
    }

    public static int HorseQ(int[] gear)
    {
      // Slot 2 of a unit's gear holds HorseMark plus the quality, so only HorseMark+1 and
      // HorseMark+2 count; short, missing or out-of-range gear reads as quality 0.
      if (gear == null || gear.Length <= 2 || gear[2] <= HorseMark || gear[2] > HorseMark + 2) return 0;
      return gear[2] - HorseMark;
    }

    public static int HorseQOf(WorldArmy army, int unit)
    {
      return HorseQ(GearsOf(army, unit));
    }

    public int StabledOf(Realm r, int q)
    {
      // Horses is the total, and the mid and high buckets are subsets of it, so plain horses are
      // whatever is left, floored at 0.
      if (q == 2) return r.HorsesHigh;
      if (q == 1) return r.HorsesMid;
      return Math.Max(0, r.Horses - r.HorsesMid - r.HorsesHigh);
    }

    private static void Stable(Realm r, int q)
    {
      // The total always rises together with the matching bucket, which keeps the mid and high
      // buckets inside the total.
      r.Horses++;
      if (q == 1) r.HorsesMid++;
      if (q == 2) r.HorsesHigh++;
    }

    private bool Unstable(Realm r, int q)
    {
      // Fails without a change when no horse of that quality is stabled, so callers can check the
      // return value before mounting a unit.
      if (StabledOf(r, q) <= 0) return false;
      r.Horses--;
      if (q == 1) r.HorsesMid--;
      if (q == 2) r.HorsesHigh--;
      return true;
    }

    private static void TakeHorses(Realm r, int n)
    {
      // Plain horses go first in effect: after the total drops, any part of the buckets above it
      // is trimmed, mid before high. With 5 horses (2 mid, 2 high), taking 3 leaves 2 horses, 0
      // mid and 2 high.
      r.Horses = Math.Max(0, r.Horses - n);
      int surplus = r.HorsesMid + r.HorsesHigh - r.Horses;
      if (surplus > 0)
      {
        int fromMid = Math.Min(surplus, r.HorsesMid);
        r.HorsesMid -= fromMid;
        r.HorsesHigh = Math.Max(0, r.HorsesHigh - (surplus - fromMid));
      }
    }

    private int RollHorse(int player)
    {
      // The roll is compared with the cumulative bounds low and low+mid. At Barn level 1 the
      // bounds are 95 and 100, so quality 2 cannot come up.
      var (low, mid, _) = HorseOdds(BarnLevel(player));
      int roll = Rand(100);
      if (roll < low) return 0;
      return roll < low + mid ? 1 : 2;
    }

    private static void MarkHorse(WorldArmy army, int unit, int q)
    {
      // Clearing a horse from an army with no gear list has nothing to clear, so no list is made
      // for it.
      if (q == 0 && army.Gear == null) return;
      if (army.Gear == null) army.Gear = new List<int>();
      while (army.Gear.Count < army.Troops.Count * 3) army.Gear.Add(0);
      // The gear list is first padded to three ints per troop so the unit's slot exists; then
      // quality 0 writes 0 and other qualities write HorseMark plus the quality.
      army.Gear[unit * 3 + 2] = q == 0 ? 0 : HorseMark + q;
      FitGear(army);
    }

    public static PawnDef WithHorse(PawnDef d, int q)
    {
      // Stats are rebuilt from the on-foot definition, so the horse bonuses do not stack on an
      // already mounted definition.
      if (d == null || !d.Mounted || q == 0) return d;
      PawnDef foot = SoldierLines.OnFoot(d);
      // The speed bonus is per mille: quality 1 gives 1.25 times the type's horse speed and
      // quality 2 gives 1.5 times. A horse speed of 200 at quality 1 gives 250, so the velocity
      // becomes foot velocity times 1250/1000.
      int speed = SoldierLines.HorseSpeed(d.Type) * (q == 1 ? 1250 : 1500) / 1000;
      int cut = q == 1 ? SoldierLines.HorseAttackCut(d.Type) / 2 : 0;
      // Quality 1 loses half the type's attack cut; quality 2 loses none and gains 5% attack.
      // Health rises 5% at quality 1 and 10% at quality 2, and attack never drops below 1.
      int attack = foot.Attack * (1000 - cut) / 1000 * (q == 2 ? 1050 : 1000) / 1000;
      int hp = foot.Hp * (q == 1 ? 1050 : 1100) / 1000;
      return new PawnDef(d.Id, d.Level, d.Name, d.Type, foot.Velocity * (1000 + speed) / 1000, d.AttackSpeed, hp,
        Math.Max(1, attack), d.Range, d.SwingMs, d.HitMs, d.BulletSpeed, d.BulletId, d.AttackRestrain, d.DefenseRestrain, true);
    }

    public static int SaddleMissOf(int q)
    {
      // The miss value falls as saddle quality rises: 150 without a horse, 75 at quality 1 and 0
      // at quality 2.
      if (q == 2) return 0;
      if (q == 1) return 75;
      return 150;
    }

    public int MaxUnitLevel(int player)
    {
      // Bots are capped by their era; human players, and player numbers out of range, are capped
      // by half the level of their best ready Drill Ground.
      if (player < 0 || player >= Players.Count || !Players[player].Bot) return TrainCap(DrillLevel(player));
      return Jobs.EraCap(EraOf(player));
    }

    public static int XpOf(WorldArmy army, int unit)
    {
      if (unit < 0 || unit >= army.Troops.Count) return 0;
      // A unit never reads below the XP floor of its current level, so a troop with no stored
      // entry, or a stale one, still shows the XP its level implies.
      int floor = Jobs.XpTo[Math.Max(0, Math.Min(Jobs.MaxLevel, army.Troops[unit].Level))];
      if (army.Xp == null || unit >= army.Xp.Count) return floor;
      return Math.Max(floor, army.Xp[unit]);
    }

    private static void SetXp(WorldArmy army, int unit, int xp)
    {
      if (army.Xp == null) army.Xp = new List<int>();
      // Padding before the write keeps the list index aligned with Troops; unit must be below
      // Troops.Count.
      FitXpTo(army);
      army.Xp[unit] = xp;
    }

    private static void FitXpTo(WorldArmy army)
    {
      // Each entry that is added takes the floor of the troop at the same index, so the padding
      // never lowers a unit's XP.
      while (army.Xp.Count < army.Troops.Count)
        army.Xp.Add(Jobs.XpTo[Math.Max(0, Math.Min(Jobs.MaxLevel, army.Troops[army.Xp.Count].Level))]);
    }

    internal static void FitXp(WorldArmy army)
    {
      // A null list stays null, because XpOf already reads floors for it; the trim below drops
      // entries left behind by removed troops.
      if (army.Xp == null) return;
      FitXpTo(army);
      if (army.Xp.Count > army.Troops.Count)
        army.Xp.RemoveRange(army.Troops.Count, army.Xp.Count - army.Troops.Count);
    }

    private void CarryXp(Army army, WorldArmy from)
    {
      // The battle army gets (definition, XP) pairs only when the world army tracks XP at all.
      if (from.Xp == null) return;
      army.Xps = new List<(PawnDef, int)>(from.Troops.Count);
      for (int i = 0; i < from.Troops.Count; i++)
        army.Xps.Add((from.Troops[i], XpOf(from, i)));
    }

    private static PawnDef AtLevel(PawnDef u, int kind, int level)
    {
      // Falls back to the kind's top definition when the exact level is missing, and keeps a
      // mounted unit mounted when the new definition can ride.
      PawnDef def = PawnTable.Get(kind, level) ?? PawnTable.Top(kind, level);
      if (!u.Mounted || !SoldierLines.CanRide(def)) return def;
      return SoldierLines.Mounted(def);
    }

    public static PawnDef FreshUnit(int kind)
    {
      return Jobs.IsJob(kind) ? PawnTable.Get(kind, 1) : PawnTable.Old(kind, 1);
    }

    private static bool TakesJob(PawnDef u, int job)
    {
      // Only a level-0 basic unit takes a job, and only a job whose basic is that exact unit id;
      // job 0 means no job was chosen.
      return job != 0 && u.Level == 0 && Jobs.IsBasic(u.Id) && Jobs.BasicOf(job) == u.Id;
    }

    private void Settle(WorldArmy army, int unit, int job = 0)
    {
      PawnDef u = army.Troops[unit];
      int xp = XpOf(army, unit);
      int cap = MaxUnitLevel(army.Owner);
      // Heroes and definitions outside the new scale are never promoted.
      if (!Jobs.NewScale(u.Id) || u.Type == PawnType.Hero) return;
      if (u.Level == 0 && Jobs.IsBasic(u.Id))
      {
        if (!TakesJob(u, job) || xp < Jobs.XpTo[1]) return;
        // A level-0 basic unit becomes its job at the level its XP reaches, kept within 1..cap. It
        // reaches at least level 1 even when the cap is 0 without a Drill Ground.
        army.Troops[unit] = AtLevel(u, job, Math.Max(1, Math.Min(cap, Jobs.LevelFor(xp))));
        // A new definition may no longer fit the army's exclusive item, so the exclusive unit is
        // cleared rather than left on a unit that can't hold it.
        if (army.ExclusiveUnit == unit && army.Exclusive != null && !Exclusives.Fits(army.Exclusive, army.Troops[unit]))
          army.ExclusiveUnit = -1;
        return;
      }
      if (Jobs.IsBasic(u.Id)) return;
      // Levels only rise here: XP above the cap is kept but does not promote, and a lower computed
      // level leaves the unit as it is.
      int level = Math.Min(cap, Jobs.LevelFor(xp));
      if (level > u.Level) army.Troops[unit] = AtLevel(u, u.Id, level);
    }

    private int DrillLimit(WorldArmy army, int unit, int job)
    {
      PawnDef u = army.Troops[unit];
      // A basic unit without a matching job stops at the level-1 floor, because it has to pick a
      // job before it can rise.
      if (u.Level == 0 && Jobs.IsBasic(u.Id) && !TakesJob(u, job)) return Jobs.XpTo[1];
      return Jobs.XpTo[Math.Min(Jobs.MaxLevel, MaxUnitLevel(army.Owner))];
    }

    private int BattleLimit(WorldArmy army, int unit)
    {
      PawnDef u = army.Troops[unit];
      if (u.Level == 0 && Jobs.IsBasic(u.Id)) return Jobs.XpTo[1];
      // Battle XP may run one level beyond the drill cap, clamped to the top level, so fighting
      // banks XP ahead of the next Drill Ground upgrade.
      return Jobs.XpTo[Math.Min(Jobs.MaxLevel, MaxUnitLevel(army.Owner) + 1)];
    }

    private int GainXp(WorldArmy army, int unit, int amount, int limit, int job = 0)
    {
      int before = XpOf(army, unit);
      // XP never falls: with 120 stored, a limit of 100 and 10 gained, min(100, 130)=100 loses to
      // max, the value stays 120 and the gain is 0.
      int after = Math.Max(before, Math.Min(limit, before + amount));
      if (after != before) SetXp(army, unit, after);
      // Settle runs even when nothing was gained, so a raised cap or a newly given job still
      // promotes the unit.
      Settle(army, unit, job);
      return after - before;
    }

    private void SettleAll(int player)
    {
      foreach (WorldArmy army in Armies)
      {
        if (army.Owner != player) continue;
        // Job 0 lets existing jobs advance to the current cap but never gives a basic unit a job.
        for (int i = 0; i < army.Troops.Count; i++) Settle(army, i, 0);
      }
    }

    private void Normalize(WorldArmy army, int unit)
    {
      PawnDef u = army.Troops[unit];
      // Heroes, old-scale definitions and machines keep their definitions unchanged.
      if (!Jobs.NewScale(u.Id) || u.Type == PawnType.Hero) return;
      int xp = XpOf(army, unit);
      if (u.Type == PawnType.Machine) return;
      if (!Jobs.InLines(u.Id))
      {
        // A unit outside the job lines turns into the basic of its type at level 0 and keeps its
        // XP; a type with no basic is left alone.
        int basic = BasicOfType(u.Type);
        if (basic == 0) return;
        army.Troops[unit] = AtLevel(u, basic, 0);
        SetXp(army, unit, xp);
        return;
      }
      if (Jobs.IsBasic(u.Id) && u.Level > 0)
      {
        // Basic units live only at level 0, so a leveled basic drops back and keeps its XP for the
        // next promotion.
        army.Troops[unit] = AtLevel(u, u.Id, 0);
        SetXp(army, unit, xp);
        return;
      }
      if (Jobs.IsJob(u.Id) && u.Level == 0)
      {
        army.Troops[unit] = AtLevel(u, u.Id, 1);
        // A job unit at level 0 goes up to level 1, and its XP is raised to that level's floor.
        SetXp(army, unit, Math.Max(xp, Jobs.XpTo[1]));
        return;
      }
      PawnDef current = AtLevel(u, u.Id, u.Level);
      // The definition is only swapped when the lookup gives a different instance, which refreshes
      // stale stats at the same level.
      if (current != null && !ReferenceEquals(current, u)) army.Troops[unit] = current;
    }

    /// <summary>
    /// Maps the four soldier types to their basic unit id; 0 means the type has no basic, and
    /// Normalize and the queue conversion treat it that way.
    /// </summary>
    public static int BasicOfType(int type) =>
      type switch
      {
        PawnType.Sowar => 3401,
        PawnType.Archer => 3301,
        PawnType.Peltast => 3201,
        PawnType.Pikeman => 3101,
        _ => 0,
      };

    private void BattleXpFor(WorldArmy army, List<int> gains)
    {
      // Bot armies get no XP. Gains are matched to troops by index, and extra entries are ignored.
      if (army.Owner < 0 || army.Owner >= Players.Count || Players[army.Owner].Bot) return;
      for (int i = 0; i < army.Troops.Count; i++)
      {
        Normalize(army, i);
        if (i < gains.Count && gains[i] > 0 && army.Troops[i].Type != PawnType.Hero)
          GainXp(army, i, gains[i], BattleLimit(army, i), 0);
      }
      FitXp(army);
    }

    private void WaitedXp(WorldArmy army)
    {
      if (army.Owner < 0 || army.Owner >= Players.Count || Players[army.Owner].Bot) return;
      // Every unit of a human player's army gains the fixed waiting XP under the battle limit.
      for (int i = 0; i < army.Troops.Count; i++)
        GainXp(army, i, Jobs.WaitedXp, BattleLimit(army, i), 0);
    }

    public int DrillLevel(int player)
    {
      int level = 0;
      foreach (int cell in buildingCells)
        if (Owner[cell] == player && Buildings[cell].Type == DrillGround && Ready(cell))
          level = Math.Max(level, Buildings[cell].Level);
      return level;
    }

    /// <summary>The top level units train to at a Drill Ground level: half of it, at least 1
    /// (level 1 up to Drill Ground 3, level 10 at 20); none without a Drill Ground.</summary>
    public static int TrainCap(int level)
    {
      return level <= 0 ? 0 : Math.Max(1, Math.Min(DrillTop, level) / 2);
    }

    /// <summary>The time a Drill Ground, Altar, Clinic or Blacksmith takes off its jobs, in
    /// percent: none at level 1, rising evenly to 40 at level 20.</summary>
    public static int DrillDiscount(int level)
    {
      // Level 10 gives (9*40+9)/19 = 19 percent.
      return level <= 1 ? 0 : ((Math.Min(DrillTop, level) - 1) * 40 + 9) / 19;
    }

    /// <summary>A unit moved to another troop: its drill orders go with it, and those of the
    /// units behind it in the old troop move up one.</summary>
    private void DrillMoved(int player, int fromArmy, int unit, int toArmy, int toUnit)
    {
      Realm r = RealmOf(player);
      if (r == null) return;
      foreach (DrillOrder o in r.DrillQueue)
      {
        // A hero's order (unit -1) stays with its troop.
        if (o.Army != fromArmy || o.Unit < 0) continue;
        if (o.Unit == unit) { o.Army = toArmy; o.Unit = toUnit; }
        else if (o.Unit > unit) o.Unit--;
      }
    }

    public int JobSlots(int player)
    {
      // The slot count follows the Barracks level, not the Drill Ground.
      return JobSlotsOpenAt(BarracksLevel(player));
    }

    private int DrillSum(int player, int[] byLevel)
    {
      // Reads the table at the best Drill Ground special level, clamped to its last entry, and
      // gives 0 without one.
      int level = BestSpecial(player, DrillGround);
      if (level == 0) return 0;
      return byLevel[Math.Min(byLevel.Length - 1, level)];
    }

    public bool JobUnlocked(int player, int job)
    {
      // A player without a realm has nothing unlocked.
      return RealmOf(player)?.Unlocked.Contains(job) ?? false;
    }

    public int Holding(int player, int job)
    {
      int count = 0;
      foreach (WorldArmy army in Armies)
      {
        if (army.Owner != player) continue;
        foreach (PawnDef troop in army.Troops)
          if (troop.Id == job) count++;
      }
      return count;
    }

    public string? CanUnlockJob(int player, int job)
    {
      // Gives the same message for every player and job.
      return "jobs come from the Drill Ground's job slots: pick one of the three dealt";
    }

    public string? UnlockJob(int player, int job)
    {
      return CanUnlockJob(player, job);
    }

    public string? CanForgetJob(int player, int job)
    {
      return "a job picked in a slot is kept for good";
    }

    public string? ForgetJob(int player, int job)
    {
      return CanForgetJob(player, job);
    }

    private void TickUnlock(Realm r)
    {
      // Finishes an unlock once its ready time has passed; the Contains check keeps a job from
      // being listed twice.
      if (r.Unlocking == 0 || TimeMs < r.UnlockReadyMs) return;
      if (!r.Unlocked.Contains(r.Unlocking)) r.Unlocked.Add(r.Unlocking);
      r.Unlocking = 0;
    }

    private string? DrillFull(WorldArmy army, int unit, int job)
    {
      PawnDef u = army.Troops[unit];
      if (!Jobs.NewScale(u.Id)) return "it can't drill";
      // A null result means the unit still has room to drill; otherwise the message says which
      // limit stops it.
      if (XpOf(army, unit) < DrillLimit(army, unit, job)) return null;
      if (u.Level == 0 && Jobs.IsBasic(u.Id) && !TakesJob(u, job)) return "it has 30 XP: choose its job";
      return string.Format("level {0} is the most: raise the Drill Ground", MaxUnitLevel(army.Owner));
    }

    public string? ReadBooksTo(int player, int armyId, int unit, int count)
    {
      WorldArmy? army = ArmyOf(player, armyId);
      Realm? realm = RealmOf(player);
      if (army == null || realm == null) return "not your troop";
      if (!AtHome(army)) return "units read at home";
      if (unit >= army.Troops.Count) return "no such unit";
      // Count is a per-unit maximum, at least 1; any negative unit reads the whole army, and an
      // empty army falls through to "no such unit".
      count = Math.Max(1, count);
      // -1 reads the whole army at once
      int from = unit < 0 ? 0 : unit, to = unit < 0 ? army.Troops.Count - 1 : unit;
      int read = 0;
      string? why = null;
      for (int i = from; i <= to; i++)
      {
        if (army.Troops[i].Type == PawnType.Machine)
        {
          why = "machines don't read";
          continue;
        }
        int job = 0;
        // Job 0 is passed, so reading never gives a job: a basic unit at level 0 stops at the
        // level-1 floor.
        int missing = DrillLimit(army, i, job) - XpOf(army, i);
        if (missing <= 0 || !Jobs.NewScale(army.Troops[i].Id))
        {
          why = DrillFull(army, i, job);
          continue;
        }
        // Books are rounded up to cover the missing XP and capped by count: with BookXp 10 and 25
        // missing, 3 books are read.
        int books = Math.Min(count, (missing + Jobs.BookXp - 1) / Jobs.BookXp);
        if (realm.Amount(Res.Books) < books)
        {
          why = books == 1 ? "needs a Book (made at a School)" : string.Format("needs {0} Books", books);
          // A shortfall stops the loop, but units earlier in it keep the books they read, and the
          // call counts as a success.
          break;
        }
        // Stock is kept scaled by 1000, so each book removes 1000.
        realm.Stock[Res.Books] -= books * 1000L;
        GainXp(army, i, books * Jobs.BookXp, DrillLimit(army, i, job), job);
        read += books;
      }
      if (read > 0) return null;
      return why ?? "no such unit";
    }

    public string? UseScroll(int player, int armyId, int unit, int job = 0)
    {
      return RaiseLevel(player, armyId, unit, job, false);
    }

    public string? FreeLevelUp(int player, int armyId, int unit, int job = 0)
    {
      return RaiseLevel(player, armyId, unit, job, true);
    }

    private string? RaiseLevel(int player, int armyId, int unit, int job, bool free)
    {
      WorldArmy? army = ArmyOf(player, armyId);
      Realm? realm = RealmOf(player);
      if (army == null || realm == null) return "not your troop";
      RealmPolicies? policies = free ? PoliciesOf(player) : null;
      // A free level-up needs a policy with free levels left, and this is checked before anything
      // else about the unit.
      if (free && (policies == null || policies.FreeLevels <= 0)) return "no free level-ups left";
      if (!AtHome(army)) return free ? "units are raised at home" : "units read their scrolls at home";
      if (unit < 0 || unit >= army.Troops.Count) return "no such unit";
      PawnDef u = army.Troops[unit];
      if (u.Type == PawnType.Machine) return "machines don't read";
      if (!Jobs.NewScale(u.Id)) return "it can't be raised";
      int cap = MaxUnitLevel(player);
      bool basic = u.Level == 0 && Jobs.IsBasic(u.Id);
      // A basic unit takes its job instead of a level, so it skips the cap check but needs an
      // unlocked job whose basic is this unit.
      if (basic)
      {
        if (job == 0) return "choose its job";
        if (!realm.Unlocked.Contains(job)) return "unlock that job at the Drill Ground first";
        if (!TakesJob(u, job))
          return "only a " + PawnTable.Get(Jobs.BasicOf(job), 1)?.Name + " can become a " + PawnTable.Get(job, 1)?.Name;
      }
      else if (u.Level >= cap)
      {
        return string.Format("level {0} is the most: raise the Drill Ground", cap);
      }
      // Payment is taken only after every check has passed, so a refused raise costs nothing.
      if (!free && realm.Amount(Res.Scrolls) < 1) return "needs an EXP Scroll (made at a War Academy)";
      if (free) policies!.FreeLevels--;
      else realm.Stock[Res.Scrolls] -= 1000L;
      int level = basic ? 1 : u.Level + 1;
      // XP is raised to at least the new level's floor, and any XP above it is kept.
      int xp = Math.Max(XpOf(army, unit), Jobs.XpTo[level]);
      army.Troops[unit] = AtLevel(u, basic ? job : u.Id, level);
      SetXp(army, unit, xp);
      // When the kept XP already covers more levels, Settle promotes further, up to the cap.
      Settle(army, unit, 0);
      return null;
    }

    private void WriteJobs(BinaryWriter w)
    {
      foreach (Realm realm in Realms)
      {
        if (realm == null) continue;
        // Null realms are skipped, so the reader must see the same realms as null in the same
        // positions for the stream to line up.
        w.Write(realm.Unlocked.Count);
        foreach (int job in realm.Unlocked) w.Write(job);
        w.Write(realm.Unlocking);
        w.Write(realm.UnlockReadyMs);
        w.Write(realm.Drilling.Count);
        foreach (DrillPlace place in realm.Drilling)
        {
          w.Write(place.Army);
          w.Write(place.Unit);
          w.Write(place.Job);
          w.Write(place.NextMs);
          w.Write(place.On);
        }
      }
      foreach (WorldArmy army in Armies)
      {
        // -1 stands for an army with no XP list, which is different from an empty list.
        w.Write(army.Xp != null ? army.Xp.Count : -1);
        if (army.Xp != null)
          foreach (int xp in army.Xp) w.Write(xp);
      }
    }

    private void ReadJobs(BinaryReader r)
    {
      foreach (Realm realm in Realms)
      {
        if (realm == null) continue;
        int unlocked = r.ReadInt32();
        // Entries are added to the existing lists, so Unlocked and Drilling must be empty before
        // loading.
        for (int i = 0; i < unlocked; i++) realm.Unlocked.Add(r.ReadInt32());
        realm.Unlocking = r.ReadInt32();
        realm.UnlockReadyMs = ReadTime(r);
        int drilling = r.ReadInt32();
        for (int i = 0; i < drilling; i++)
        {
          realm.Drilling.Add(new DrillPlace
          {
            Army = r.ReadInt32(),
            Unit = r.ReadInt32(),
            Job = r.ReadInt32(),
            NextMs = r.ReadInt32(),
            On = r.ReadBoolean(),
          });
        }
      }
      foreach (WorldArmy army in Armies)
      {
        int count = r.ReadInt32();
        if (count < 0) continue;
        army.Xp = new List<int>(count);
        for (int i = 0; i < count; i++) army.Xp.Add(r.ReadInt32());
      }
    }

    private void ConvertTo18(List<(int, int, int)> drilling, Dictionary<WorldArmy, int> marks)
    {
      foreach (var (player, army, unit) in drilling)
      {
        Realm? realm = player >= 0 && player < Realms.Count ? Realms[player] : null;
        WorldArmy? found = Armies.Find(x => x.Id == army);
        if (realm != null && found != null && unit >= 0 && unit < found.Troops.Count)
        {
          // Each drilling entry of (player, army id, unit) refunds food and gold by unit level:
          // level 4 gives refund 3, so 40 food and 20 gold, each scaled by 1000.
          int refund = found.Troops[unit].Level / 2 + 1;
          realm.Stock[Res.Food] += (10 + 10 * refund) * 1000L;
          realm.Stock[Res.Gold] += (5 + 5 * refund) * 1000L;
        }
      }
      foreach (WorldArmy army in Armies)
      {
        if (army.Owner < 0 || army.Owner >= Players.Count || Players[army.Owner].Bot) continue;
        for (int i = 0; i < army.Troops.Count; i++) Normalize(army, i);
        // Each mark grants 5 XP, under the battle limit, to the lowest-level troop, the first one
        // on ties.
        if (marks.TryGetValue(army, out int markCount) && markCount > 0 && army.Troops.Count > 0)
        {
          int lowest = 0;
          for (int i = 1; i < army.Troops.Count; i++)
            if (army.Troops[i].Level < army.Troops[lowest].Level) lowest = i;
          GainXp(army, lowest, 5 * markCount, BattleLimit(army, lowest), 0);
        }
        FitXp(army);
        Realm? realm = RealmOf(army.Owner);
        if (realm != null)
        {
          // Any job a player already fields is unlocked for them, so their units stay usable.
          foreach (PawnDef troop in army.Troops)
            if (Jobs.IsJob(troop.Id) && !realm.Unlocked.Contains(troop.Id)) realm.Unlocked.Add(troop.Id);
        }
      }
      foreach (Realm realm in Realms)
      {
        if (realm == null || realm.Training.Count == 0) continue;
        List<int> queued = new List<int>(realm.Training);
        realm.Training.Clear();
        foreach (int kind in queued)
        {
          PawnDef? def = PawnTable.Get(kind, 0);
          // Queued non-machine kinds that are not basic are replaced by the basic of their type
          // when one exists; the queue order is kept.
          realm.Training.Enqueue(def != null && def.Type != PawnType.Machine && !Jobs.IsBasic(kind) && BasicOfType(def.Type) != 0
            ? BasicOfType(def.Type)
            : kind);
        }
      }
    }

    private int JobsHash()
    {
      // Values are folded in with a factor of 31 in a fixed order, so reordered data gives a
      // different hash; job slot offers add only their length.
      int hash = 17;
      foreach (Realm realm in Realms)
      {
        if (realm == null) continue;
        foreach (int job in realm.Unlocked) hash = hash * 31 + job;
        hash = hash * 31 + realm.Unlocking;
        foreach (DrillPlace place in realm.Drilling)
          hash = hash * 31 + place.Army * 7 + place.Unit + (place.On ? 1 : 0) + place.NextMs;
        foreach (DrillOrder order in realm.DrillQueue)
          hash = hash * 31 + order.Army * 7 + order.Unit * 3 + order.Level + order.Job;
        hash = hash * 31 + (int)realm.DrillReadyMs;
        foreach (SmithSlot slot in realm.JobSlots)
          hash = hash * 31 + slot.Picked + slot.Resets + slot.Offer.Length;
      }
      foreach (WorldArmy army in Armies)
        for (int i = 0; i < army.Troops.Count; i++)
          hash = hash * 31 + XpOf(army, i);
      return hash;
    }

    public static bool TenLevels(int type)
    {
      // Houses, shrines and every building on a farm, lumber or quarry path run to ten levels.
      if (type == House || type == Shrine) return true;
      return PathBase(type) != 0;
    }

    public static int PathBase(int type)
    {
      switch (type)
      {
        // Each path building maps to its base building; other types map to 0, meaning no path.
        case Farm: case Barn: case LivestockFarm: return Farm;
        case LumberCamp: case SawMill: return LumberCamp;
        case Quarry: case IronQuarry: case SteelWorks: return Quarry;
        default: return 0;
      }
    }

    public static int[] PathsOf(int baseType)
    {
      switch (baseType)
      {
        // The base building comes first in each list; any type that is not a base gives an empty
        // array.
        case Quarry: return new[] { Quarry, IronQuarry, SteelWorks };
        case LumberCamp: return new[] { LumberCamp, SawMill };
        case Farm: return new[] { Farm, LivestockFarm, Barn };
        default: return new int[0];
      }
    }

    public static int PlotRate(int level)
    {
      // Level 1 gives 20; level 10 gives 200*145/100 = 290, because each level above 1 adds 5% on
      // top of the linear rise.
      return 20 * level * (100 + 5 * (level - 1)) / 100;
    }

    private static int[] Ten(Func<int, int> f)
    {
      int[] values = new int[10];
      // Index i holds the value for level i+1.
      for (int i = 0; i < 10; i++) values[i] = f(i + 1);
      return values;
    }

    private static int[] PlotShare(int perMille)
    {
      // Takes a per-mille share of each level's plot rate: with 500, level 1 gives 10.
      return Ten(l => PlotRate(l) * perMille / 1000);
    }

    private static int[] TenCost(BuildingDef d, int level)
    {
      // Level 1 and any type not listed below use the building's base cost; the listed types grow
      // linearly with the level.
      if (level <= 1) return Res.Of(d.Cost);
      int l = level;
      switch (d.Id)
      {
        case House: return Res.Of(new[] { 0, 40 * l, 20 * l });
        // The farm's third cost entry is 0 at level 2 and starts to grow only after that.
        case Farm: return Res.Of(new[] { 0, 30 * l, 10 * Math.Max(0, l - 2) });
        case Barn: case LivestockFarm: return Res.Of(new[] { 20 * l, 30 * l });
        case LumberCamp: case SawMill: return Res.Of(new[] { 0, 20 * l, 10 * l });
        case Quarry: case IronQuarry: case SteelWorks: return Res.Of(new[] { 0, 30 * l, 10 * l });
        case Shrine: return Res.Of(new[] { 0, 40 * l, 80 * l, 20 * l });
        default: return Res.Of(d.Cost);
      }
    }

    private static int TenSeconds(int type, int level)
    {
      // Shrines take 40 seconds per level and the other ten-level buildings take 15.
      return (type == Shrine ? 40 : 15) * level;
    }

    private static string? TenCapWhy(Realm r, Building b)
    {
      // A building may rise only while it is below the Capital level: a level-3 building under a
      // level-3 Capital asks for Capital 4.
      if (b.Level < r.HallLevel) return null;
      return string.Format("upgrade the Capital to level {0} first", b.Level + 1);
    }

    public string? CanChooseFarm(int player, int cell, int type)
    {
      Realm? realm = RealmOf(player);
      if (realm == null || !OnMap(cell) || Owner[cell] != player) return "not your plot";
      Building b = Buildings[cell];
      BuildingDef? def = DefOf(type);
      // The chosen type must grow from the building that stands on the plot.
      if (def == null || def.From == 0 || def.From != b.Type)
        return "a " + (DefOf(b.Type)?.Name ?? "plot") + " can't become that";
      if (!Ready(cell)) return "it is still being built";
      if (b.Level != 1) return "its path was chosen already: only demolishing it starts again";
      if (BattleAt(cell) != null) return "there is a battle here";
      if (QueuedAt(player, cell) != null) return "its upgrade waits for a builder already";
      int max = MaxCountOf(player, def);
      if (CountOf(player, type) >= max)
        return max == 1 ? "you have a " + def.Name + " already" : string.Format("at most {0}", max);
      string? why = TenCapWhy(realm, b);
      if (why != null) return why;
      if (!BuildersFree(player)) return "your builders are busy: wait, or a higher Capital has more";
      // The check costs the new type at level 2, the same figure ChooseFarm pays.
      return Afford(realm, CostFor(player, type, 2));
    }

    public string? ChooseFarm(int player, int cell, int type)
    {
      string? why = CanChooseFarm(player, cell, type);
      if (why != null) return why;
      // The upgrade is paid first; then the plot takes the new type at level 2 with a build timer,
      // and the result is written back through SetBuilding.
      Pay(RealmOf(player), CostFor(player, type, 2));
      Building b = Buildings[cell];
      b.Type = type;
      b.Level = 2;
      b.ReadyMs = TimeMs + BuildMs(player, type, UpgradeSeconds(type, 2) * 1000, true);
      SetBuilding(cell, b);
      return null;
    }

    private static int Round(int num, int den)
    {
      // Rounds to the nearest integer, halves up, for non-negative inputs: Round(45, 19) = 109/38
      // = 2.
      return (2 * num + den) / (2 * den);
    }

    public static int HouseCap(int hall)
    {
      // Houses start at 5 at Capital level 1 and rise by about 45/19 per level: Capital 2 allows
      // 7.
      return 5 + Round((Math.Max(1, Math.Min(HallTop, hall)) - 1) * 45, 19);
    }

    public static int FieldCap(int hall)
    {
      // Path buildings start at 3: Capital 2 allows 3+Round(12,19) = 4.
      return 3 + Round((Math.Max(1, Math.Min(HallTop, hall)) - 1) * 12, 19);
    }

    public static int Royals(int hall)
    {
      // Starts at 4: Capital 2 gives 4+Round(16,19) = 5.
      return 4 + Round((Math.Max(1, Math.Min(HallTop, hall)) - 1) * 16, 19);
    }

    public static int LimitGroup(int type)
    {
      // Houses form their own group, each path counts as one group under its base, and other types
      // fall in group 0.
      return type == House ? House : PathBase(type);
    }

    public static int LimitOf(int group, int hall)
    {
      if (group == House) return HouseCap(hall);
      // Group 0 has no limit.
      if (group == 0) return int.MaxValue;
      return FieldCap(hall);
    }

    public int GroupCount(int player, int group)
    {
      int count = 0;
      foreach (int cell in buildingCells)
        if (Owner[cell] == player && LimitGroup(Buildings[cell].Type) == group && !Buildings[cell].Conquered)
          count++;
      Realm? realm = RealmOf(player);
      if (realm != null)
      {
        foreach (BuildJob job in realm.BuildQueue)
          if (job.Level == 1 && LimitGroup(job.Type) == group) count++;
      }
      return count;
    }

    private string? GroupWhy(int player, int type)
    {
      int group = LimitGroup(type);
      // Types outside every group are never limited.
      if (group == 0) return null;
      int hall = RealmOf(player)?.HallLevel ?? 1;
      int limit = LimitOf(group, hall);
      if (GroupCount(player, group) < limit) return null;
      string what = group switch
      {
        LumberCamp => "lumber camps (Saw Mills too)",
        Farm => "farms (Livestock Farms and Barns too)",
        House => "houses",
        _ => "quarries (Iron Quarries and Steel Works too)",
      };
      return string.Format("your Capital allows {0} {1}: a higher Capital allows more", limit, what);
    }

    public static int ShrineReachAt(int level)
    {
      // The level is clamped to 1..10, and reach grows by one every two levels: 2 at levels 1-2,
      // up to 6 at levels 9-10.
      return 2 + (Math.Max(1, Math.Min(level, 10)) - 1) / 2;
    }

    public static int ShrineHappiness(int level)
    {
      // Rises from 3 at level 1 to 3+Round(108, 9) = 15 at level 10.
      return 3 + Round((Math.Max(1, level) - 1) * 12, 9);
    }

    public static int ShrineWork(int level)
    {
      // Rises from 5 at level 1 to 15 at level 10.
      return 5 + Round((Math.Max(1, level) - 1) * 10, 9);
    }

    private int ShrineAt(List<int> shrines, int cell)
    {
      int best = 0;
      // Only shrines whose reach covers the cell count, and the highest of their levels wins; with
      // none, the result is 0.
      foreach (int shrine in shrines)
        if (Map.Distance(shrine, cell) <= ShrineReachAt(Buildings[shrine].Level) && Buildings[shrine].Level > best)
          best = Buildings[shrine].Level;
      return best;
    }
  }
}
