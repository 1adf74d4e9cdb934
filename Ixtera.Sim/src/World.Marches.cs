using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixtera.Sim
{
    public sealed partial class World
    {
        private void BotThink(WorldPlayer p)
        {
            // Re-judge every moment or two.
            p.NextThinkMs = TimeMs + 1500 + Rand(1500);
            // A lord whose capital is gone has nothing to plan from.
            if (p.Capital < 0) return;

            BotBuild(p);

            foreach (WorldArmy a in Armies)
            {
                if (a.Owner != p.Id || a.Marching || a.BattleId != 0) continue;

                if (a.Posted) continue;                   // on a wall, taking what comes to it
                // Forces below 8 go home to be rebuilt rather than fight.
                if (a.Size < 8 && a.Cell != p.Capital) { Send(a, p.Capital); continue; }

                int best = -1, bestScore = int.MaxValue;
                Map.Around(a.Cell, 4, around);
                long power = a.Power;

                foreach (int c in around)
                {
                    // A non-null answer from CanAttack is a reason not to attack; cells another
                    // army already targets are left to that army.
                    if (CanAttack(p.Id, c) != null || Targeted(c)) continue;
                    if (CampAt(c) != null) continue;

                    // Nearer the home capital scores lower and so is preferred; the Rand(3) term
                    // breaks ties so armies don't all go for the same cell.
                    int score = Map.Distance(c, p.Capital) * 10 + Map.Level[c] * 3 + Rand(3);
                    int enemy = CapitalOwner(c);
                    if (enemy >= 0)
                    {
                        long s = CapitalStrength(enemy);
                        // Skips a capital whose strength is more than two thirds of this force's
                        // power, e.g. power 90 attacks strength 60 but not 61.
                        if (s * 3 > power * 2) continue;
                        score -= 30;
                    }
                    else if (Owner[c] >= 0)
                    {
                        score += 40;
                    }
                    else
                    {
                        // Unclaimed ground is only worth it where its garrison is clearly weaker.
                        if (Garrisons.GarrisonPower(GarrisonOf(c)) * 2L > power) continue;
                    }
                    if (score < bestScore) { bestScore = score; best = c; }
                }

                // With nothing worth taking, the force falls back to the capital, unless it
                // already stands there.
                if (best < 0) { if (a.Cell != p.Capital) Send(a, p.Capital); }
                else Send(a, best);
            }
        }

        // What a lord builds: the hall first, then what the middle stage wants, then the usual list,
        // then upgrades.
        private void BotBuild(WorldPlayer p)
        {
            Realm r = RealmOf(p.Id);
            if (r == null) return;

            string up = CanUpgrade(p.Id, p.Capital);
            // A null answer means the hall can be upgraded, and that comes before anything else
            // this turn.
            if (up == null) { Upgrade(p.Id, p.Capital); return; }
            // Busy builders can take nothing new this turn, so the other checks are skipped.
            if (up.Contains("builders are busy")) return;

            // Where trade is allowed, the middle stage wants a market.
            if (StageOf(r.HallLevel) >= 2 && CountOf(p.Id, Market) == 0
                && MatchModes.AllowsTrade(Mode))
            {
                    // Only one building is ordered per think; each successful Build returns at
                    // once.
                    foreach (int c in OwnedCells(p.Id))
                        if (c != p.Capital && CanBuild(p.Id, c, Market) == null)
                        { Build(p.Id, c, Market); return; }

                    // Or room has to be made for it: a house beyond what the people need, or a third
                    // building of a kind that is already plentiful.
                    int weak = -1;
                    foreach (int c in OwnedCells(p.Id))
                    {
                        int t = Buildings[c].Type;
                        if (c == p.Capital || !Ready(c)) continue;
                        // The && binds tighter than ||: a house that is 10 or more above the
                        // population, or a third-or-more lumber camp or quarry.
                        if (t == House && r.Housing - r.Population >= 10 ||
                            (t == LumberCamp || t == Quarry) && CountOf(p.Id, t) > 2) weak = c;
                        if (weak >= 0) break;
                    }
                    // The market goes up only if the demolition succeeds and the freed cell will
                    // then take it.
                    if (weak >= 0 && Demolish(p.Id, weak) == null && CanBuild(p.Id, weak, Market) == null)
                    { Build(p.Id, weak, Market); return; }
                }

            if (StageOf(r.HallLevel) >= 2 && CountOf(p.Id, DrillGround) == 0)
                foreach (int c in OwnedCells(p.Id))
                    if (c != p.Capital && CanBuild(p.Id, c, DrillGround) == null)
                    { Build(p.Id, c, DrillGround); return; }

            if (StageOf(r.HallLevel) >= 2 && CountOf(p.Id, Clinic) == 0)
                foreach (int c in OwnedCells(p.Id))
                    if (c != p.Capital && CanBuild(p.Id, c, Clinic) == null)
                    { Build(p.Id, c, Clinic); return; }

            var wanted = new List<int>();
            // Houses go to the front of the list when population is within 2 of the housing.
            if (r.Population + 2 >= r.Housing) wanted.Add(House);
            if (r.Income[Res.Food] < r.Upkeep[Res.Food] + 10) wanted.Add(Farm);   // income before spending
            // The usual order; House and Farm may show up twice, and the repeat is harmless because the
            // first one that can be built wins.
            wanted.AddRange(new[] { LumberCamp, Farm, Quarry, House, Market, Shrine });
            foreach (int b in wanted)
                foreach (int c in OwnedCells(p.Id))
                    if (c != p.Capital && CanBuild(p.Id, c, b) == null) { Build(p.Id, c, b); return; }

            // and then improve whatever is ours.
            foreach (int c in OwnedCells(p.Id))
                if (c != p.Capital && Buildings[c].Type != 0 && CanUpgrade(p.Id, c) == null)
                { Upgrade(p.Id, c); return; }
        }

        private bool Targeted(int cell)
        {
            foreach (WorldArmy o in Armies) if (o.Target == cell) return true;
            return false;
        }

        // ----- path finding ----------------------------------------------------------------------------
        // A* over the land graph. With a mover given, walls cost extra to cross or block the way.
        public List<int> FindPath(int from, int to, int budget = 200000, int mover = -1)
        {
            // The scratch arrays are sized once from Map.Count and reused by every search that
            // follows.
            if (gScore == null) { gScore = new int[Map.Count]; cameFrom = new int[Map.Count]; stampOf = new int[Map.Count]; }
            stamp++;

            var open = new MinHeap();
            gScore[from] = 0;
            cameFrom[from] = -1;
            stampOf[from] = stamp;
            open.Push(from, Map.Distance(from, to));
            int work = 0;        // the search is bounded by the budget

            // Each pop counts as work; when the budget runs out with the goal unreached the search
            // gives up and returns null, the same as when no route exists.
            while (open.Count > 0 && work++ < budget)
            {
                int cur = open.Pop();
                if (cur == to)
                {
                    var route = new List<int>();
                    // Walks the parent links back from the goal, so the route holds the goal but
                    // not the start; when from equals to it comes back empty.
                    for (int c = to; c != from; c = cameFrom[c]) route.Add(c);
                    route.Reverse();
                    return route;
                }
                for (int d = 0; d < 6; d++)
                {
                    int next = Map.Neighbor(cur, d);
                    if (next < 0 || !Map.Passable(next)) continue;
                    int cross = mover < 0 ? 0 : WallCross(cur, next, mover);
                    // A negative crossing cost means the wall blocks this mover completely.
                    if (cross < 0) continue;
                    // Heavy ground costs half again as much as open ground.
                    int step = (Map.Type[next] == Land.Beach || Map.Type[next] == Land.Pass ? 3 : 2) + cross;
                    int g = gScore[cur] + step;
                    // A cell is reopened whenever a cheaper cost reaches it; the older heap entry
                    // stays behind, and popping it again only repeats the work.
                    if (stampOf[next] != stamp || g < gScore[next])
                    {
                        // The stamp marks which entries belong to this search, so the arrays are
                        // never cleared between calls; an entry from an older stamp counts as
                        // unvisited.
                        stampOf[next] = stamp;
                        gScore[next] = g;
                        cameFrom[next] = cur;
                        // The distance is weighted by 2, the cost of one open step, so the
                        // estimate never exceeds the true cost: a goal 5 away is guessed at 10
                        // even when heavy ground costs 3 a step.
                        open.Push(next, g + Map.Distance(next, to) * 2);
                    }
                }
            }
            return null;
        }

        /// <summary>Sets an army marching to a cell along the best way there: null when it goes,
        /// else why it can't.</summary>
        public string Send(WorldArmy a, int cell)
        {
            if (a.BattleId != 0) return "it is fighting";
            if (cell == a.Cell) return "it is already there";
            if (!OnMap(cell) || !Map.Passable(cell)) return "that land cannot be crossed";
            List<int> path = FindPath(a.Cell, cell, 200000, a.Owner);
            if (path == null) return "there is no way there";
            a.Path.Clear();
            a.Path.AddRange(path);
            a.Target = cell;
            a.MarchFrom = a.Cell;
            a.MarchStartMs = TimeMs;
            a.StepStartMs = TimeMs;
            a.StepMs = StepCost(path[0], a);
            return null;
        }

        /// <summary>An army's step on open ground: its own fixed pace if it has one; with every unit
        /// on a horse, its slowest rider's pace; else the world's walk.</summary>
        public int MarchMsPerTile(WorldArmy a)
        {
            if (a.FixedStepMs > 0) return a.FixedStepMs;
            int slowest = a.Troops.Count > 0 ? int.MaxValue : 1000;
            // A rider's pace is its speed on the horse against its own speed on foot, per mille.
            foreach (PawnDef u in a.Troops)
                slowest = Math.Min(slowest, u.Mounted ? u.Velocity * 1000 / Math.Max(1, SoldierLines.OnFoot(u).Velocity) : 1000);
            return StepMs * 1000 / Math.Max(1, slowest);
        }

        /// <summary>How long an army takes to step onto a cell: its own fixed pace if it has one,
        /// else its march pace, half again on heavy ground (as FindPath weighs it), less what its
        /// owner's marching policies take off.</summary>
        public int StepCost(int cell, WorldArmy a)
        {
            if (a.FixedStepMs > 0) return a.FixedStepMs;
            int ms = MarchMsPerTile(a) * (Map.Type[cell] == Land.Beach || Map.Type[cell] == Land.Pass ? 3 : 2) / 2;
            // "x% faster": the pace is divided by 100 + x.
            int faster = PolicyValue(a.Owner, Policies.RapidMarch)
                + (Owner[cell] == a.Owner ? PolicyValue(a.Owner, Policies.EmergencyRelief) : 0);
            return Math.Max(1, ms * 100 / (100 + faster));
        }

        /// <summary>A player sends one of their troops to a cell.</summary>
        public string March(int player, int armyId, int cell)
        {
            WorldArmy a = ArmyOf(player, armyId);
            if (a == null) return "not your troop";
            if (InDrill(player, armyId)) return "it is training at the Drill Ground: it stays until the training ends or is called off";
            string why = Send(a, cell);
            if (why == null) { a.Returning = false; a.Goal = -1; }
            return why;
        }

        /// <summary>Turns a troop on its way back to the cell it set out from; one still on its
        /// first step simply stops.</summary>
        public string CancelMarch(int player, int armyId)
        {
            WorldArmy a = ArmyOf(player, armyId);
            if (a == null) return "not your troop";
            if (a.BattleId != 0) return "it is fighting";
            if (!a.Marching || a.Returning) return "it isn't marching out";
            if (a.MarchFrom < 0 || a.MarchFrom == a.Cell)
            {
                a.Path.Clear(); a.MarchFrom = -1; a.Target = -1; a.Goal = -1;
                return null;
            }
            string why = Send(a, a.MarchFrom);
            if (why == null) { a.Returning = true; a.Goal = -1; }
            return why;
        }

        /// <summary>
        /// Every marching army whose step is done moves onto the next cell of its way, its sight
        /// going with it. Crossing a foreign wall halts it there for the wall's battle, its goal
        /// kept for when it breaks through; at the end of the way it arrives.
        /// </summary>
        private void MarchArmies()
        {
            // A copy: arrivals open battles, and raids go home into their camps.
            foreach (WorldArmy a in new List<WorldArmy>(Armies))
            {
                if (!a.Marching || a.BattleId != 0 || !Armies.Contains(a) || TimeMs < a.StepStartMs + a.StepMs) continue;
                int from = a.Cell;
                a.Cell = a.Path[0];
                a.Path.RemoveAt(0);
                AddVision(Players[a.Owner], from, VisionArmy, -1);
                AddVision(Players[a.Owner], a.Cell, VisionArmy, 1);
                bool wall = a.Path.Count > 0 && WallCross(from, a.Cell, a.Owner) > 0;
                if (a.Path.Count > 0 && !wall)
                {
                    a.StepStartMs = TimeMs;
                    a.StepMs = StepCost(a.Path[0], a);
                    continue;
                }
                if (wall) { a.Goal = a.Target; a.Path.Clear(); }
                a.MarchFrom = -1;
                a.Returning = false;
                a.Target = -1;
                if (a.Goal == a.Cell) a.Goal = -1;
                if (wall) WallFight(a, from);
                else ArriveAt(a, from);
            }
        }

        // What each unit in a force stands at: out of 1000. A force with no list is whole.
        public static int HealthOf(WorldArmy a, int unit)
        {
            // Missing list or an index outside it reads as full health, 1000.
            if (a.Health == null || unit < 0 || unit >= a.Health.Count) return FullHealth;
            return a.Health[unit];
        }
        // Whether any unit in the force is below full health.
        public static bool Hurt(WorldArmy a)
        {
            if (a.Health != null) foreach (short h in a.Health) if (h < FullHealth) return true;
            return false;
        }

        // The list keeps in step with the muster as it grows and shrinks; where nothing is hurt it is no
        // list at all.
        private static void FitHealth(WorldArmy a)
        {
            // A force with no list is whole, so there is nothing to fit.
            if (a.Health == null) return;
            while (a.Health.Count < a.Troops.Count) a.Health.Add(FullHealth);
            if (a.Health.Count > a.Troops.Count) a.Health.RemoveRange(a.Troops.Count, a.Health.Count - a.Troops.Count);
            // Dropping the list once every unit is whole keeps "no list" meaning "unhurt"
            // everywhere.
            if (!Hurt(a)) a.Health = null;
        }

        // Which buildings heal at full rate.
        public static bool HealingSite(int type) =>
            type == Hall || type == Barracks || type == DrillGround || type == Clinic
            || type == CastleWall || type == CastleGate;

        // How fast a cell heals the force standing on it. Zero on land that is not its own side's, where a
        // battle is going on, or where nothing stands.
        public int HealRate(int player, int cell)
        {
            if (cell < 0 || Buildings == null) return 0;
            int control = Owner[cell];
            if (control < 0 || (control != player && !Allies(control, player))) return 0;
            if (BattleAt(cell) != null) return 0;           // you cannot have the surgeon in the fight

            int siteType = Buildings[cell].Type, siteLevel = Math.Max(1, Buildings[cell].Level);
            // The capital heals like a type-1 site whose level is its hall stage.
            if (IsCapital(cell)) { siteType = Hall; siteLevel = Math.Max(1, HallStageOf(control)); }
            else if (siteType != 0 && !Ready(cell)) siteType = 0;

            // A cell with no healing building of its own still heals at wall rate when it lies on
            // the side's own or an ally's wall ring.
            if (siteType == 0 || !HealingSite(siteType))
                if (OnWall(cell, out WallRing ring) && (ring.Owner == player || Allies(ring.Owner, player)))
                { siteType = CastleWall; siteLevel = ring.Level; }
            if (siteType == 0) return 0;

            // The level is capped at 4: level 1 gives 60 and level 4 or above gives 150; a site
            // that is not a healing site heals at half, e.g. 75.
            int rate = 30 + 30 * Math.Min(4, siteLevel);
            if (!HealingSite(siteType)) rate /= 2;
            int surgeonsBonus = PolicyValue(player, Policies.FieldSurgeons);
            // A policy value of 20 raises 150 to 180.
            return rate * (100 + surgeonsBonus) / 100;
        }
        private void TickHealing()
        {
            if (TimeMs < nextHealMs) return;
            // Healing runs every six seconds whatever happens in between; missed intervals are not
            // made up.
            nextHealMs = TimeMs + 6000;
            foreach (WorldArmy a in Armies)
            {
                if (a.Health == null || a.Marching || a.BattleId != 0) continue;
                // A tenth of the rate: 150 becomes 15 points out of 1000 per tick, so a unit at
                // 100 is whole after 60 ticks.
                int rate = HealRate(a.Owner, a.Cell) / 10;       // per six seconds, a tenth of the rate
                if (rate <= 0) continue;
                // The list is fitted before healing so it holds one entry per troop.
                FitHealth(a);
                if (a.Health == null) continue;
                for (int i = 0; i < a.Health.Count; i++) a.Health[i] = (short)Math.Min(FullHealth, a.Health[i] + rate);
                if (!Hurt(a)) a.Health = null;
            }
        }

        // Hands a force's wounded into the battle army, unit by unit.
        private static void CarryWounds(Army army, WorldArmy a)
        {
            if (a.Health == null) return;
            for (int i = 0; i < a.Troops.Count && i < a.Health.Count; i++)
                if (a.Health[i] < FullHealth)
                    (army.Wounded ?? (army.Wounded = new List<(PawnDef, int)>())).Add((a.Troops[i], a.Health[i]));
        }

        // A fighter's health after a battle, out of 1000; a survivor keeps at least 1.
        private static short HealthAfter(Fighter f) =>
            (short)Math.Max(1, Math.Min(1000, f.MaxHp > 0 ? (int)(f.Hp * 1000L / f.MaxHp) : 1000));

        // ----- the Armoury: blueprints, mending, and what is lost in battle -----------------------------
        public bool HasBlueprint(int player, int kind) =>
            FreeWeapon(kind) || (RealmOf(player)?.Blueprints.Contains(kind) ?? false) || TechWeapon(player, kind);

        // A weapon a known tech brings with it.
        private bool TechWeapon(int player, int kind)
        {
            foreach (TechDef t in TechDefs)
            {
                if (!HasTech(player, t.Id)) continue;
                // Troops is read from index 1 in steps of 2, so only the odd entries are taken as
                // weapon kinds.
                for (int i = 1; i < t.Troops.Length; i += 2)
                    if (t.Troops[i] == kind && PawnTable.Get(kind, 1)?.Type != PawnType.Machine) return true;
            }
            return false;
        }

        public static int[] BlueprintCost(int kind)
        {
            int[] cost = ForgeCost(kind);
            // A blueprint costs four times the forge cost.
            for (int i = 0; i < cost.Length; i++) cost[i] *= 4;
            return cost;
        }

        public int BlueprintSeconds(int player, int kind) =>
            ForgeSeconds(kind) * 20 * (100 - PolicyValue(player, Policies.QuickStudy)) / 100;

        public string StudyBlueprint(int player, int kind) =>
            "blueprints come from the Blacksmith's slots now: pick one of the three dealt";

        private void TickStudy(Realm r)
        {
            if (r.StudyKind == 0 || TimeMs < r.StudyReadyMs) return;
            r.Blueprints.Add(r.StudyKind);
            r.StudyKind = 0;
        }

        public static int[] RepairCost(int kind)
        {
            int[] cost = ForgeCost(kind);
            // Integer division floors the result: a forge cost of 12 mends for 4.
            for (int i = 0; i < cost.Length; i++) cost[i] = cost[i] * 2 / 5;
            return cost;
        }

        public static int RepairSeconds(int kind) => Math.Max(1, ForgeSeconds(kind) * 2 / 5);

        // How many weapons of a kind are waiting to be mended.
        public int ToRepair(int player, int kind)
        {
            Realm r = RealmOf(player);
            if (r == null || !r.Damaged.TryGetValue(kind, out int n)) return 0;
            return n;
        }

        // Puts damaged weapons of a kind into the smith's queue; a negative count means all of them.
        public string Repair(int player, int kind, int count)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            if (CountOf(player, Blacksmith) == 0) return "build a Blacksmith first";
            int owed = ToRepair(player, kind);
            if (owed <= 0) return "nothing of that kind to repair";
            // Any positive request is clipped to what is owed, and 0 is raised to 1.
            count = count < 0 ? owed : Math.Min(owed, Math.Max(1, count));
            int[] cost = RepairCost(kind);
            for (int i = 0; i < cost.Length; i++) cost[i] *= count;
            string err = Afford(r, cost);
            if (err != null) return err;
            Pay(r, cost);
            // The entry is removed when it reaches zero, so ToRepair keeps reading 0 for every
            // kind with nothing owed.
            r.Damaged[kind] = owed - count;
            if (r.Damaged[kind] == 0) r.Damaged.Remove(kind);
            // The timer starts only when the queue is empty; otherwise it is already running for
            // the head of the queue.
            if (r.Repairing.Count == 0) r.RepairReadyMs = TimeMs + RepairSeconds(kind) * 1000;
            for (int i = 0; i < count; i++) r.Repairing.Enqueue(kind);
            return null;
        }

        private void TickRepairs(Realm r)
        {
            while (r.Repairing.Count > 0 && TimeMs >= r.RepairReadyMs)
            {
                int kind = r.Repairing.Dequeue();
                r.Armoury.TryGetValue(kind, out int n);
                r.Armoury[kind] = n + 1;
                // Each mend is timed from when the last one finished, and the while loop can
                // finish several in one tick if time has jumped.
                if (r.Repairing.Count > 0) r.RepairReadyMs = TimeMs + RepairSeconds(r.Repairing.Peek()) * 1000;
            }
        }

        // After a battle, each fallen fighter's arms are dropped on the field for the winner, broken, or
        // sent home to be mended; his horse may find its way back to the stable.
        internal void ArmsAfterBattle(WorldBattle wb, int winner)
        {
            var dropped = new List<int>();
            foreach (KeyValuePair<Army, WorldArmy> side in wb.Sides)
            {
                WorldArmy a = side.Value;
                Realm r = RealmOf(a.Owner);
                if (r == null) continue;
                int smiths = PolicyValue(a.Owner, Policies.MasterSmiths);
                int horsemen = PolicyValue(a.Owner, Policies.SteadfastSteeds);

                void Scatter(int kind)
                {
                    int roll = Rand(100);
                    // 30 in 100 are dropped for the winner; a roll of at least 30 + max(0, 20 -
                    // smiths) goes home to be mended, e.g. 50 with no smiths, and the gap between
                    // is broken.
                    if (roll < WeaponDropPct) dropped.Add(kind);
                    else if (roll >= WeaponDropPct + Math.Max(0, WeaponBreakPct - smiths))
                    {
                        r.Damaged.TryGetValue(kind, out int n);
                        r.Damaged[kind] = n + 1;
                        wb.SentHome++;
                    }
                    else wb.Broken++;
                }
                void Lose(int kind)
                {
                    if (kind == 0 || FreeWeapon(kind)) return;
                    Scatter(kind);
                }

                bool kept = false, fell = false;
                foreach (Fighter f in wb.Battle.Fighters)
                {
                    // Heroes and the other side's fighters are left out.
                    if (f.Army != side.Key || f.Hero != null) continue;
                    PawnDef def = f.Unit ?? f.Def;
                    bool carrier = a.Exclusive != null && f.Carries;
                    // One living carrier is enough to keep the exclusive weapon safe.
                    if (!f.Dead) { if (carrier) kept = true; continue; }
                    if (carrier) fell = true;
                    // The main weapon of type-5 units or of units that Jobs.InLines reports is
                    // never scattered.
                    if (!FreeWeapon(def.Id) && def.Type != PawnType.Machine && !Jobs.InLines(def.Id)) Scatter(def.Id);
                    Lose(f.SecondKind);
                    Lose(f.ThirdKind);
                    if (f.Gear != null) foreach (int g in f.Gear) Lose(g);
                    if (def.Mounted)
                    {
                        if (Rand(100) < Math.Min(100, HorseEscapePct + horsemen))
                        {
                            Stable(r, HorseQ(f.Gear));
                            wb.HorsesHome++;
                        }
                        else wb.HorsesDied++;
                    }
                }

                // The exclusive weapon is at risk only when every one who carried it fell.
                if (a.Exclusive != null && fell && !kept)
                {
                    int chance = Rand(100);
                    int id = a.Exclusive.Id;
                    // Breaks with chance 10 + max(0, 20 - smiths) percent, e.g. 30 % with no
                    // smiths.
                    bool broken = chance < 10 + Math.Max(0, 20 - smiths);
                    // A forged exclusive that survives goes back to the store, and nothing is
                    // recorded when it breaks.
                    if (a.ExclusiveForged) { if (!broken) r.ExclusiveStore.Add(a.Exclusive); }
                    else if (broken) r.ExclusivesLost.Add(id);
                    else
                    {
                        // Any older mend entry for the same weapon is replaced, so there is one
                        // per weapon, due in ten minutes.
                        r.ExclusiveMend.RemoveAll(m => m.Item1 == id);
                        r.ExclusiveMend.Add((id, TimeMs + ExclusiveMendSeconds * 1000));
                    }
                    a.Exclusive = null;
                    a.ExclusiveForged = false;
                }
            }

            // Nothing is handed to a wild winner or when there is no winner; those arms are
            // counted but go to no one.
            Realm victor = winner >= 0 && !IsWild(winner) ? RealmOf(winner) : null;
            if (victor != null)
                foreach (int kind in dropped)
                {
                    victor.Armoury.TryGetValue(kind, out int n);
                    victor.Armoury[kind] = n + 1;
                }
            wb.Dropped = dropped.Count;
            wb.HorsesDied += wb.Battle.HorsesLost;
        }

        // Why a realm cannot field an exclusive weapon right now, or null if it can.
        public string ExclusiveBlocked(int player, int weapon)
        {
            Realm r = RealmOf(player);
            if (r == null) return null;
            if (r.ExclusivesLost.Contains(weapon)) return "that weapon was lost in battle in this world";
            foreach (var (id, until) in r.ExclusiveMend)
                if (id == weapon && TimeMs < until)
                    return string.Format("that weapon is being mended ({0} s)", (until - TimeMs + 999) / 1000);
            return null;
        }

        private bool OnOwnLand(WorldArmy a) =>
            !a.Marching && a.BattleId == 0 && a.Cell >= 0 && Owner[a.Cell] == a.Owner && BattleAt(a.Cell) == null;

        // ----- scouts -----------------------------------------------------------------------------------
        public static int ScoutGold(int steps) => 20 + 2 * steps;

        // How far a cell is from the nearest land the player holds; -1 if he holds none.
        public int ScoutSteps(int player, int cell)
        {
            int best = int.MaxValue;
            for (int c = 0; c < Map.Count; c++)
                if (Owner[c] == player) best = Math.Min(best, Map.Distance(c, cell));
            return best != int.MaxValue ? best : -1;
        }

        public string CanScout(int player, int cell)
        {
            if (cell < 0 || cell >= Map.Count || !Map.Holdable(cell)) return "nothing to scout there";
            if (Owner[cell] >= 0)
            {
                if (Owner[cell] != player && !Allies(Owner[cell], player)) return "a scout can't get into another lord's land";
                return "it is your side's land: look at it yourself";
            }
            WorldPlayer p = Players[player];
            if (p.Capital < 0) return "you have no land to send a scout from";
            if (p.Scouts.Count >= MaxScouts) return string.Format("{0} scouts are out already", MaxScouts);
            if (p.Scouts.Exists(s => s.Item1 == cell)) return "a scout is on its way there";
            return null;
        }

        public string SendScout(int player, int cell)
        {
            string err = CanScout(player, cell);
            if (err != null) return err;
            Realm r = RealmOf(player);
            // At least one step, so the smallest price is 22 gold and the shortest trip 15 s.
            int steps = Math.Max(1, ScoutSteps(player, cell));
            int[] cost = Res.Of(new[] { 0, 0, 0, ScoutGold(steps) });
            // A player with no realm sends the scout free.
            if (r != null)
            {
                err = Afford(r, cost);
                if (err != null) return err;
                Pay(r, cost);
            }
            Players[player].Scouts.Add((cell, TimeMs + steps * ScoutSecondsPerStep * 1000));
            return null;
        }

        private void TickScouts()
        {
            foreach (WorldPlayer p in Players)
                for (int i = p.Scouts.Count - 1; i >= 0; i--)
                {
                    var (cell, landsAt) = p.Scouts[i];
                    if (TimeMs < landsAt) continue;
                    p.Scouts.RemoveAt(i);
                    p.Scouted[cell] = Look(cell);
                }
        }

        // What a scout sees at a cell right now.
        public ScoutReport Look(int cell)
        {
            var s = new ScoutReport
            { Cell = cell, AtMs = TimeMs, Owner = Owner[cell], Land = Map.Type[cell], Level = Map.Level[cell] };
            if (Buildings != null)
            {
                s.Building = Buildings[cell].Type;
                s.BuildingLevel = Buildings[cell].Level;
            }
            s.Garrison.AddRange(GarrisonOf(cell));
            foreach (WorldArmy a in Armies)
                if (a.Cell == cell && !a.Marching) s.Armies.Add((a.Owner, a.Size));
            return s;
        }

        public bool CanLookInside(int player, int cell) =>
            cell >= 0 && Owner[cell] >= 0 && (Owner[cell] == player || Allies(Owner[cell], player));

        // The defence of a cell as the viewer knows it: his own side's land as it stands, unclaimed land as
        // the last scout saw it.
        public WorldBattle Preview(int viewer, int cell)
        {
            // Unclaimed land is shown as the last scout saw it, and any land the viewer may look
            // inside is shown live.
            ScoutReport seen = Owner[cell] < 0 ? ScoutedAt(viewer, cell) : null;
            if (!CanLookInside(viewer, cell) && seen == null) return null;
            var defenders = new List<WorldArmy>();
            if (seen == null)
                foreach (WorldArmy a in Armies)
                    if (a.Cell == cell && !a.Marching && a.BattleId == 0
                        && (a.Owner == Owner[cell] || Allies(a.Owner, Owner[cell])))
                        defenders.Add(a);
            bool capital = seen == null && IsCapital(cell);
            List<PawnDef> garrison = seen != null ? new List<PawnDef>(seen.Garrison) : capital ? null : new List<PawnDef>();
            // The cell + 1 seed gives the same preview each time for a given cell.
            return Compose(cell, null, -1, defenders, garrison, capital, (uint)(cell + 1), false, 1);
        }

        public ScoutReport ScoutedAt(int player, int cell)
        {
            if (player < 0 || player >= Players.Count || !Players[player].Scouted.TryGetValue(cell, out ScoutReport s))
                return null;
            return s;
        }

        // ----- saving ----------------------------------------------------------------------------------
        // Scouts and their reports, each realm's armoury state, and every army's per-unit health and posts.
        private void WriteArms(BinaryWriter w)
        {
            w.Write(nextHealMs);
            foreach (WorldPlayer p in Players)
            {
                w.Write(p.Scouts.Count);
                foreach (var (cell, landsAt) in p.Scouts) { w.Write(cell); w.Write(landsAt); }
                // Keys are sorted so the same state always writes the same bytes; ReadArms must
                // read fields in exactly this order.
                var cells = new List<int>(p.Scouted.Keys); cells.Sort();
                w.Write(cells.Count);
                foreach (int c in cells)
                {
                    ScoutReport s = p.Scouted[c];
                    w.Write(s.Cell); w.Write(s.AtMs);
                    w.Write(s.Owner); w.Write(s.Land); w.Write(s.Level);
                    w.Write(s.Building); w.Write(s.BuildingLevel);
                    Defs(w, s.Garrison);
                    w.Write(s.Armies.Count);
                    foreach (var (owner, size) in s.Armies) { w.Write(owner); w.Write(size); }
                }
            }
            foreach (Realm r in Realms)            // blueprints, study, mending and lost exclusives
            {
                // A flag for every realm slot keeps the reader's index in step with empty slots.
                w.Write(r != null);
                if (r == null) continue;
                var k = new List<int>(r.Blueprints); k.Sort();
                w.Write(k.Count); foreach (int x in k) w.Write(x);
                w.Write(r.StudyKind); w.Write(r.StudyReadyMs);
                var kind = new List<int>(r.Damaged.Keys); kind.Sort();
                w.Write(kind.Count);
                foreach (int x in kind) { w.Write(x); w.Write(r.Damaged[x]); }
                w.Write(r.Repairing.Count);
                foreach (int x in r.Repairing) w.Write(x);
                w.Write(r.RepairReadyMs);
                var lost = new List<int>(r.ExclusivesLost); lost.Sort();
                w.Write(lost.Count); foreach (int x in lost) w.Write(x);
                w.Write(r.ExclusiveMend.Count);
                foreach (var (id, at) in r.ExclusiveMend) { w.Write(id); w.Write(at); }
            }
            foreach (WorldArmy a in Armies)
            {
                // -1 writes "no list", which is different from an empty list.
                w.Write(a.Health != null ? a.Health.Count : -1);
                if (a.Health != null) foreach (short h in a.Health) w.Write(h);
                w.Write(a.DefendPlaces != null ? a.DefendPlaces.Length : -1);
                if (a.DefendPlaces != null) foreach (short h in a.DefendPlaces) w.Write(h);
            }
        }
        private void ReadArms(BinaryReader r)
        {
            nextHealMs = ReadTime(r);
            foreach (WorldPlayer p in Players)
            {
                int ns = r.ReadInt32();
                for (int i = 0; i < ns; i++) p.Scouts.Add((r.ReadInt32(), ReadTime(r)));
                int nr = r.ReadInt32();
                for (int i = 0; i < nr; i++)
                {
                    var s = new ScoutReport
                    { Cell = r.ReadInt32(), AtMs = ReadTime(r), Owner = r.ReadInt32(), Land = r.ReadInt32(),
                      Level = r.ReadInt32(), Building = r.ReadInt32(), BuildingLevel = r.ReadInt32() };
                    s.Garrison.AddRange(ReadDefs(r));
                    int nm = r.ReadInt32();
                    for (int m = 0; m < nm; m++) s.Armies.Add((r.ReadInt32(), r.ReadInt32()));
                    p.Scouted[s.Cell] = s;
                }
            }
            for (int i = 0; i < Realms.Count; i++)
            {
                // The realm slots are read by index, so Realms must already line up with the
                // written ones.
                if (!r.ReadBoolean()) continue;
                Realm rl = Realms[i];
                int n = r.ReadInt32();
                for (int j = 0; j < n; j++) rl.Blueprints.Add(r.ReadInt32());
                rl.StudyKind = r.ReadInt32();
                rl.StudyReadyMs = ReadTime(r);
                n = r.ReadInt32();
                for (int j = 0; j < n; j++) { int k = r.ReadInt32(); rl.Damaged[k] = r.ReadInt32(); }
                n = r.ReadInt32();
                for (int j = 0; j < n; j++) rl.Repairing.Enqueue(r.ReadInt32());
                rl.RepairReadyMs = ReadTime(r);
                n = r.ReadInt32();
                for (int j = 0; j < n; j++) rl.ExclusivesLost.Add(r.ReadInt32());
                n = r.ReadInt32();
                for (int j = 0; j < n; j++) rl.ExclusiveMend.Add((r.ReadInt32(), ReadTime(r)));
            }
            foreach (WorldArmy a in Armies)
            {
                int n = r.ReadInt32();
                if (n >= 0)
                {
                    a.Health = new List<short>(n);
                    for (int i = 0; i < n; i++) a.Health.Add(r.ReadInt16());
                }
                int dp = r.ReadInt32();
                if (dp >= 0)
                {
                    a.DefendPlaces = new short[dp];
                    for (int i = 0; i < dp; i++) a.DefendPlaces[i] = r.ReadInt16();
                }
            }
        }

        // Every weapon a realm already stocks, forges or fields counts as a known blueprint.
        private void GrantKnownBlueprints()
        {
            for (int i = 0; i < Realms.Count; i++)
            {
                Realm r = Realms[i];
                if (r == null) continue;
                // Blueprints is only ever added to, so granting twice is harmless if it is a set.
                foreach (int kind in r.Armoury.Keys) if (!FreeWeapon(kind)) r.Blueprints.Add(kind);
                foreach (int kind in r.Forging) if (!FreeWeapon(kind)) r.Blueprints.Add(kind);
            }
            foreach (WorldArmy a in Armies)
            {
                Realm r = RealmOf(a.Owner);
                if (r == null) continue;
                foreach (PawnDef d in a.Troops)
                    if (!FreeWeapon(d.Id) && d.Type != PawnType.Machine) r.Blueprints.Add(d.Id);
            }
        }

        public static int CampOf(int player) => player + 1;

        /// <summary>
        /// Camp 100 and anything at or below 0 belong to no player; otherwise this undoes CampOf.
        /// </summary>
        public static int PlayerOf(int camp) => camp != GarrisonCamp && camp > 0 ? camp - 1 : -1;

        public ulong Hash()
        {
            // FNV-1a over 32-bit values: each is XORed in and then multiplied by the 64-bit FNV
            // prime.
            ulong h = 1469598103934665603UL;
            void Mix(int v) { unchecked { h = (h ^ (uint)v) * 1099511628211UL; } }
            // A long goes in as its low 32 bits and then its high 32 bits.
            void MixL(long v) { Mix((int)v); Mix((int)(v >> 32)); }
            MixL(TimeMs); Mix((int)rng);
            // The order in which things are mixed changes the result, so every peer must hold its
            // collections in the same order.
            foreach (int o in Owner) Mix(o);
            foreach (WorldArmy a in Armies)
            {
                Mix(a.Id); Mix(a.Cell); Mix(a.Size); Mix(a.BattleId); Mix(a.Path.Count);
            }
            foreach (WorldBattle wb in Battles) Mix((int)wb.Battle.Hash());
            foreach (Realm r in Realms)
                if (r != null) { foreach (long q in r.Stock) Mix((int)q); Mix(r.Population); Mix(r.Happiness);
                                 Mix(r.Training.Count); Mix(r.Era); Mix((int)r.Techs); Mix(r.Researching);
                                 Mix(r.Launched ? 1 : 0); Mix(r.Horses); }
            if (Buildings != null) foreach (int c in buildingCells)
            { Mix(c); Mix(Buildings[c].Type); Mix(Buildings[c].Level); }
            foreach (ThreatCamp k in Camps) { Mix(k.Cell); Mix(k.Band.Count); Mix(k.Captives); MixL(k.NextRaidMs); }
            foreach (WeatherFront w in Fronts) { Mix(w.X); Mix(w.Y); Mix((byte)w.Level); Mix(w.Rising ? 1 : 0); }
            Mix(WindDir); Mix(WindSpeed); Mix(PolicyHash()); Mix(TradeHash()); Mix(JobsHash());
            return h;
        }

        public WorldBattle BattleAt(int cell)
        {
            foreach (WorldBattle wb in Battles) if (wb.Cell == cell) return wb;
            return null;
        }

        // Whether the wild's hold on a cell has been put down for good.
        public bool Cleared(int cell) => cleared != null && cleared[cell] != 0;
    }
}
