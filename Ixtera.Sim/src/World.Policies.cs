using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim
{
    public sealed partial class World
    {
#if OLD_TABLES // older copy: World.NestedTypes.cs holds the built one
        /// <summary>What a plot makes and burns an hour, and the figures behind it.</summary>
        public sealed class PlotOutput
        {
            public int CoinPerHour, GrainPerHour, Need, Staff, Share, LandPct, ZonePct, EraPct, RainPct, SeasonPct, ShrineLevel, ShrinePct;
            public bool Idle, Healthy;
            public readonly List<(int res, int perHour)> Makes = new List<(int, int)>();
            public readonly List<(int res, int perHour)> Burns = new List<(int, int)>();
        }
#endif

        public PlotOutput OutputOf(int cell)
        {
            if (cell < 0 || cell >= Map.Count || Buildings == null) return null;
            Building b = Buildings[cell];
            int pid = Owner[cell];
            Realm r = pid >= 0 ? RealmOf(pid) : null;
            // Types 0 and 1 and unfinished plots make no output, and neither does an ownerless
            // plot; callers get null for these.
            if (r == null || b.Type == 0 || b.Type == Hall || !Ready(cell)) return null;
            BuildingDef d = DefOf(b.Type);
            int li = b.Level - 1;
            var o = new PlotOutput();

            int zone = Zoned(cell) ? 110 : 100;                // a zoned plot pays 10% MORE
            o.ZonePct = zone - 100;
            // The owner's ready shrines raise the plot's work; a shrine raises no work of its own.
            var shrines = new List<int>();
            // This scans every building on each call, so the cost grows with the number of
            // buildings.
            foreach (int n in buildingCells)
                if (Owner[n] == pid && Buildings[n].Type == Shrine && Ready(n)) shrines.Add(n);
            int sn = shrines.Count > 0 ? ShrineAt(shrines, cell) : 0;
            if (sn > 0 && b.Type != House && b.Type != Shrine)
            { o.ShrineLevel = sn; o.ShrinePct = ShrineWork(sn); zone = zone * (100 + ShrineWork(sn)) / 100; }
            int eraPct = EraOutput[r.Era];
            o.EraPct = eraPct;
            // Land above level 1 adds 15% a level, so level 3 gives 130 and level 0 or 1 gives
            // 100.
            int land = 100 + 15 * Math.Max(0, Map.Level[cell] - 1);
            o.LandPct = land - 100;

            o.Need = d.Workers[li];
            o.Staff = b.Staff;
            // Staffing share in thousandths, so a plot with no worker need counts as fully
            // staffed. Example: 3 staff against a need of 4 gives 750.
            int share = o.Need == 0 ? 1000 : b.Staff * 1000 / o.Need;
            // A building stops when the realm is out of what it uses.
            bool outOfInput = d.Uses >= 0 && r.Stock[d.Uses] <= 0;
            if (outOfInput) share = 0;
            o.Idle = outOfInput;
            // Any exhausted secondary input stops the whole plot, not just that input's share.
            foreach (var (res, _) in d.AlsoUses) if (r.Stock[res] <= 0) { share = 0; o.Idle = true; }
            o.Share = share;

            // Upkeep scales with staffing share only; land, zone, shrine and era leave it
            // unchanged.
            if (d.Uses >= 0) o.Burns.Add((d.Uses, d.UseRate[li] * share / 1000));
            foreach (var (res, rates) in d.AlsoUses) o.Burns.Add((res, rates[li] * share / 1000));

            if (d.Makes >= 0)
            {
                // Each factor is divided out in turn, so every step truncates. Example: rate 200,
                // land 115, zone 110, era 120 gives 230, then 253, then 303.
                int made = d.Rate[li] * land / 100 * zone / 100 * eraPct / 100;   // the era lifts product, never upkeep
                // This policy works Farms only, on land of level 2 and up.
                int rain = PolicyValue(pid, Policies.RainHarvest);
                if (rain > 0 && b.Type == Farm && (int)LevelAt(cell) >= 2) { made = made * (100 + rain) / 100; o.RainPct = rain; }
                // A Farm's grain follows the season.
                if (d.Makes == Res.Food && PathBase(b.Type) == Farm) { o.SeasonPct = SeasonFood[Season]; made = made * o.SeasonPct / 100; }
                o.Makes.Add((d.Makes, made * share / 1000));
            }
            foreach (var (res, rates) in d.AlsoMakes)
                o.Makes.Add((res, rates[li] * land / 100 * zone / 100 * eraPct / 100 * share / 1000));

            return o;
        }

        // The economy steps once a second; Income and Upkeep are a minute's, in whole units.
        public const int EconomyMs = 1000;

        /// <summary>
        /// One second of a realm's economy. Its housing (the Capital's by level and era, and every
        /// ready building's); its villagers staffing the ready buildings, oldest first, as many as
        /// each needs while any are free (recruits in training work nowhere); a minute's income
        /// (what the buildings make, taxes, policies) and upkeep (what they burn, the food of
        /// villagers and soldiers, soldiers' pay, wool worn), of which this second's sixtieth
        /// goes into the stores, capped by storage; starving once the food is gone and more is
        /// eaten than made; happiness a point nearer its target; and with no food, happiness
        /// under 30 or more people than room, a villager leaving each minute.
        /// </summary>
        private void TickEconomy(int pi, Realm r)
        {
            var made = new long[Res.Count];
            var used = new long[Res.Count];
            var happy = new Dictionary<string, int>();
            var houses = new List<int>();
            var shrines = new List<int>();
            int free = Math.Max(0, r.Population - r.Training.Count);
            r.Housing = HallHousing[r.HallLevel] + EraHallHousing[r.Era];
            r.Jobs = r.Workers = 0;
            foreach (int c in buildingCells)
            {
                if (Owner[c] != pi) continue;
                Building b = Buildings[c];
                BuildingDef d = DefOf(b.Type);
                int staff = 0;
                if (Ready(c) && d != null)
                {
                    int li = b.Level - 1;
                    r.Housing += d.Housing[li];
                    r.Jobs += d.Workers[li];
                    staff = Math.Min(d.Workers[li], free);
                    free -= staff;
                    r.Workers += staff;
                    if (b.Type == House) houses.Add(c);
                    else if (b.Type == Shrine) shrines.Add(c);
                    else if (d.Happiness[li] > 0) { happy.TryGetValue(d.Name, out int h); happy[d.Name] = h + d.Happiness[li]; }
                }
                if (b.Staff != staff) { b.Staff = staff; Buildings[c] = b; }
            }
            foreach (int c in buildingCells)
            {
                PlotOutput o = Owner[c] == pi ? OutputOf(c) : null;
                if (o == null) continue;
                foreach (var (res, n) in o.Makes) made[res] += n * 1000L;
                foreach (var (res, n) in o.Burns) used[res] += n * 1000L;
            }
            // Villagers pay the tax rate in gold a minute, half as much again at most from the
            // happy: one percent more for each point above 50 (where families move in).
            int commoners = Math.Max(0, r.Population - Royals(r.HallLevel));
            made[Res.Gold] += commoners * r.TaxRate * 10L * (100 + Math.Max(0, r.Happiness - 50)) / 100
                * (100 + PolicyValue(pi, Policies.TaxCollectors)) / 100;
            int harvest = PolicyValue(pi, Policies.BountifulHarvest) * EraOutput[r.Era] / 100;
            for (int res = Res.Food; res <= Res.Stone; res++) made[res] += harvest * 1000L;
            int soldiers = 0;
            foreach (WorldArmy a in Armies) if (a.Owner == pi) soldiers += a.Troops.Count;
            used[Res.Food] += (long)r.Population * VillagerFood + (long)soldiers * SoldierFood;
            used[Res.Gold] += (long)soldiers * SoldierGold;
            Array.Clear(r.Upkeep);
            int wool = WoolWorn(r);
            used[Res.Wool] += r.Upkeep[Res.Wool] * 1000L;
            // This second's part of a minute's flow: the sixty parts of a minute add up to it.
            long second = TimeMs / EconomyMs % 60;
            for (int res = 0; res < Res.Count; res++)
            {
                r.Income[res] = (int)(made[res] / 1000);
                r.Upkeep[res] = (int)(used[res] / 1000);
                long net = made[res] * (second + 1) / 60 - made[res] * second / 60 - (used[res] * (second + 1) / 60 - used[res] * second / 60);
                if (net > 0) Gain(r, res, net);
                else r.Stock[res] = Math.Max(0, r.Stock[res] + net);
            }
            r.Starving = r.Stock[Res.Food] <= 0 && used[Res.Food] > made[Res.Food];

            // Happiness: 50 is content; fed and safe (no raid in RaidMemoryMs) a realm at the
            // usual 10% tax stands at the 60 it starts at, so each counts as wool does (5).
            r.HappinessWhy.Clear();
            r.HappinessWhy.Add(r.Starving ? ("Hungry", -WoolHappiness) : ("Fed", WoolHappiness));
            if (RaidedAgoMs(pi) >= RaidMemoryMs) r.HappinessWhy.Add(("Safe", WoolHappiness));
            if (r.TaxRate != 10) r.HappinessWhy.Add(("Taxes", (10 - r.TaxRate) * 2));
            if (wool > 0) r.HappinessWhy.Add(("Wool", wool));
            // A house is as happy as the best shrine reaching it; the realm as its houses on average.
            int blessed = 0;
            if (shrines.Count > 0) foreach (int h in houses) { int sn = ShrineAt(shrines, h); if (sn > 0) blessed += ShrineHappiness(sn); }
            if (blessed > 0) r.HappinessWhy.Add(("Shrines", blessed / houses.Count));
            foreach (var kv in happy) r.HappinessWhy.Add((kv.Key, kv.Value));
            int festivals = PolicyValue(pi, Policies.Festivals);
            if (festivals > 0) r.HappinessWhy.Add(("Festivals", festivals));
            int target = 50;
            foreach (var (_, n) in r.HappinessWhy) target += n;
            r.HappinessTarget = Math.Max(0, Math.Min(100, target));
            r.Happiness += Math.Sign(r.HappinessTarget - r.Happiness);

            // People leave one a minute, as Migrate moves them; the last one stays.
            bool leaving = r.Starving || r.Happiness < 30 || r.Population > r.Housing;
            if (!leaving || r.Population <= 1) r.LeaveMs = 0;
            else if (r.LeaveMs == 0) r.LeaveMs = 60000;
            else if ((r.LeaveMs -= EconomyMs) <= 0) { r.Population--; r.LeaveMs = 60000; }
        }

        /// <summary>The season, 0 to 3: each takes a quarter of the cycle.</summary>
        public int Season => (int)((TimeMs / SeasonMs) % 4);
        /// <summary>
        /// Always between 1 and SeasonMs: exactly at a season boundary the full period remains.
        /// </summary>
        public long SeasonLeftMs => SeasonMs - TimeMs % SeasonMs;

        // ------------------------------ conquest --------------------------------

        private void TakeTown(int victim, int conqueror)
        {
            Realm winner = RealmOf(conqueror);
            Realm loser = RealmOf(victim);
            if (Buildings == null) return;
            // The loop runs over a copy, so changes made to buildingCells while clearing plots do
            // not disturb it.
            foreach (int cell in new List<int>(buildingCells))
            {
                if (Owner[cell] != victim) continue;
                Building b = Buildings[cell];
                // Types 1 and 9 and wall pieces stay as they are and keep their owner's state.
                if (b.Type == Hall || IsWallPiece(b.Type) || b.Type == Walls) continue;
                // Buildings in a limit group survive and are marked conquered; all others are
                // cleared.
                if (LimitGroup(b.Type) != 0)
                {
                    b.Conquered = true;
                    Buildings[cell] = b;
                    BuildingChanges.Add(cell);
                }
                else SetBuilding(cell, default(Building));
            }
            if (winner != null && loser != null)
            {
                // A negative population is passed on as zero, and the loser always ends at zero.
                winner.Population += Math.Max(0, loser.Population);
                loser.Population = 0;
            }
        }

        private void WriteLand(BinaryWriter w)
        {
            var conquered = new List<int>();
            // Only the conquered flag is saved here. The reader sets it but never clears it, so it
            // must run on freshly loaded buildings.
            foreach (int c in buildingCells) if (Buildings[c].Conquered) conquered.Add(c);
            w.Write(conquered.Count);
            foreach (int c in conquered) w.Write(c);
        }
        private void ReadLand(BinaryReader r)
        {
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int cell = r.ReadInt32();
                // Out-of-map cells in the data are skipped.
                if (Buildings != null && OnMap(cell))
                {
                    Building b = Buildings[cell];
                    b.Conquered = true;
                    Buildings[cell] = b;
                }
            }
        }

        private void ConvertTo30()
        {
            if (Buildings == null) return;
            foreach (int cell in buildingCells)
            {
                Building b = Buildings[cell];
                if (b.Type == House)
                {
                    // Type 2 levels are remapped 1 to 3, 2 to 6, and anything higher to 10; level
                    // 0 also becomes 3.
                    b.Level = b.Level <= 1 ? 3 : b.Level == 2 ? 6 : 10;
                    Buildings[cell] = b;
                }
            }
        }

        // --------------------------------- xp -----------------------------------

        private void GiveXp(int player, int amount, string why)
        {
            // XP is kept only for human, non-wild players, and only for positive amounts.
            if (!RecordXp || amount <= 0 || !Human(player) || IsWild(player)) return;
            XpGains.Add(new XpGain { Player = player, Amount = amount, Why = why });
        }

        public int LevelOf(int player)
        {
            if (player < 0 || player >= Players.Count) return 1;
            return Math.Max(1, Players[player].Level);
        }

        public string LevelGapWhy(int player, int other)
        {
            if (!Human(player) || !Human(other) || player == other) return null;
            int mine = LevelOf(player);
            int theirs = LevelOf(other);
            // A gap of exactly 5 levels is still allowed.
            if (Math.Abs(mine - theirs) <= PlayerLevels.LevelGap) return null;
            return string.Format("{0} is level {1} and you are level {2}: players trade and raid together only within {3} levels",
                Players[other].Name, theirs, mine, PlayerLevels.LevelGap);
        }

        private string RaidGapWhy(int player, int target)
        {
            if (target < 0 || target >= Map.Count) return null;
            WorldBattle battle = BattleAt(target);
            if (battle == null)
            {
                int centre = BigCentre(target);
                if (centre >= 0) battle = BattleAt(centre);
            }
            // The defender is never limited by level gaps, and allies of the player are skipped
            // below.
            if (battle == null || battle.Defender == player) return null;
            foreach (int other in battle.Players)
            {
                if (other != player && other != battle.Defender && !Allies(other, player))
                {
                    string why = LevelGapWhy(player, other);
                    if (why != null) return why;
                }
            }
            return null;
        }

        private string SetLevel(int player, int level)
        {
            if (player < 0 || player >= Players.Count) return "no such player";
            // Levels are clamped to 1 through 50.
            Players[player].Level = Math.Max(1, Math.Min(PlayerLevels.Max, level));
            return null;
        }

        private void BattleXp(WorldBattle wb, int winner, bool taken, bool capital)
        {
            if (!RecordXp) return;
            int level = Map.Level[wb.Cell];
            var players = new List<int>(wb.Players);
            // Sorting fixes the order of the XP entries, so it does not depend on the battle's
            // player order.
            players.Sort();
            foreach (int p in players)
            {
                // Allies of the winner count as winners. With no winner (negative), everyone gets
                // the loser's 5.
                if (winner >= 0 && (p == winner || Allies(p, winner))) GiveXp(p, PlayerLevels.BattleWon + PlayerLevels.BattleWonPerLevel * level, "a battle won");
                else GiveXp(p, PlayerLevels.BattleLost, "a battle lost");
            }
            // Capitals give no conquest XP. The level is floored at 1, so level 0 land still gives
            // 10.
            if (taken && !capital && winner >= 0) GiveXp(winner, PlayerLevels.PlotPerLevel * Math.Max(1, level), "a plot conquered");
        }

        // ------------------------------ policies --------------------------------

        public RealmPolicies PoliciesOf(int player)
        {
            if (player < 0 || player >= Realms.Count || Realms[player] == null) return null;
            Realm r = Realms[player];
            // Policies are created on first access, so a realm always has a policy set after this
            // call.
            return r.Policies ?? (r.Policies = new RealmPolicies());
        }

        public int PolicyRank(int player, int id)
        {
            RealmPolicies pol = PoliciesOf(player);
            // Holding the policy gives rank 1 and each matching decree adds one, capped at 3.
            int rank = pol == null || !pol.Holds(id) ? 0 : 1;
            foreach (int d in Decrees) if (d == id) rank++;
            return Math.Min(Policies.MaxRank, rank);
        }

        public bool SeesWeather(int player)
        {
            if (player < 0 || player >= Players.Count) return false;
            RealmPolicies pol = RealmOf(player) != null ? PoliciesOf(player) : null;
            if (pol != null && (pol.Holds(Policies.RainDrill) || pol.Holds(Policies.MudRiders) || pol.Holds(Policies.RainHarvest))) return true;
            foreach (WorldArmy a in Armies)
                if (a.Owner == player && a.Hero != null && a.Hero.PortraitId == WeatherReader) return true;
            return false;
        }

        public int PolicyValue(int player, int id)
        {
            if (player < 0 || player >= Players.Count) return 0;
            PolicyDef def = Policies.Get(id);
            if (def == null) return 0;
            int rank = PolicyRank(player, id);
            // A policy whose building or age need is unmet is worth 0 even when held.
            if (rank == 0 || !NeedMet(player, def.Need)) return 0;
            return def.Value(rank);
        }

        public int FreeLeft(int player, int id)
        {
            RealmPolicies pol = PoliciesOf(player);
            if (pol == null) return 0;
            pol.FreeUsed.TryGetValue(id, out int used);
            // Uses beyond the current value, for example after the value drops, floor at 0 rather
            // than going negative.
            return Math.Max(0, PolicyValue(player, id) - used);
        }

        public bool UseFree(int player, int id)
        {
            if (FreeLeft(player, id) <= 0) return false;
            RealmPolicies pol = PoliciesOf(player);
            pol.FreeUsed.TryGetValue(id, out int used);
            pol.FreeUsed[id] = used + 1;
            return true;
        }

        public bool NeedMet(int player, PolicyNeed need)
        {
            switch (need)
            {
                case PolicyNeed.DrillGround: return CountOf(player, DrillGround) > 0;
                case PolicyNeed.Clinic: return CountOf(player, Clinic) > 0;
                case PolicyNeed.Blacksmith: return CountOf(player, Blacksmith) > 0;
                case PolicyNeed.Barn: return CountOf(player, Barn) > 0;
                case PolicyNeed.Ring: return Players[player].Capital >= 0 && InsideRingOf(Players[player].Capital, player);
                case PolicyNeed.KingdomAge: return Realms[player] != null && Realms[player].Era >= 2;
                case PolicyNeed.Siegecraft: return HasTech(player, Tech.Siegecraft);
                default: return true;
            }
        }

        public bool SlotOpen(int player, int slot)
        {
            Realm r = player >= 0 && player < Realms.Count ? Realms[player] : null;
            if (r == null || slot < 0 || slot >= Policies.Slots) return false;
            // Outside mode 0, slots open by the realm's peak plot count, which never falls when
            // land is lost.
            if (Mode != 0) return PoliciesOf(player).PeakTiles >= Policies.PlotsToOpen(Mode)[slot];
            switch (slot)
            {
                case 0: return StageOf(r.HallLevel) >= 2;
                case 1: return StageOf(r.HallLevel) >= 3;
                case 2: return StageOf(r.HallLevel) >= 4;
                case 3: return r.Era >= 2;
                default: return r.Era >= 3;
            }
        }

        public string SlotOpensAt(int slot)
        {
            if (Mode != 0) return string.Format("Opens at {0} plots", Policies.PlotsToOpen(Mode)[slot]);
            string when;
            switch (slot)
            {
                case 0: when = "Town"; break;
                case 1: when = "City"; break;
                case 2: when = "Capital"; break;
                case 3: when = "the Kingdom Age"; break;
                default: when = "the Empire Age"; break;
            }
            return "Opens at " + when;
        }

        public int NextSlot(int player)
        {
            RealmPolicies pol = PoliciesOf(player);
            if (pol == null) return -1;
            for (int s = 0; s < Policies.Slots; s++)
                if (pol.Slots[s].Id == 0) return SlotOpen(player, s) ? s : -1;
            return -1;
        }

        private int WeightOf(PolicyDef d)
        {
            // NormalWeight applies only in mode 0, and only when it is not negative.
            if (Mode != 0 || d.NormalWeight < 0) return d.Weight;
            return d.NormalWeight;
        }

        private int[] Deal(int player)
        {
            RealmPolicies pol = PoliciesOf(player);
            var pool = new List<PolicyDef>();
            foreach (PolicyDef d in Policies.All)
                if (WeightOf(d) > 0 && !pol.Holds(d.Id)) pool.Add(d);
            var picks = new List<int>();
            // Up to 3 distinct picks, drawn without replacement by weight; fewer come back if the
            // pool is small.
            while (picks.Count < Policies.Candidates && pool.Count > 0)
            {
                int total = 0;
                foreach (PolicyDef d in pool) total += WeightOf(d);
                int roll = Rand(total);
                int i = 0;
                // The loop stops before the last item, so the last one takes any leftover roll and
                // i always stays in range. Example: weights 5, 3, 2 with roll 6 give 1, then -2,
                // so index 1 is picked.
                for (; i < pool.Count - 1; i++)
                {
                    roll -= WeightOf(pool[i]);
                    if (roll < 0) break;
                }
                picks.Add(pool[i].Id);
                pool.RemoveAt(i);
            }
            return picks.ToArray();
        }

        private void TickPolicies(int pi, Realm r)
        {
            RealmPolicies pol = PoliciesOf(pi);
            pol.PeakTiles = Math.Max(pol.PeakTiles, Players[pi].Tiles);
            int slot = NextSlot(pi);
            if (slot < 0) return;
            PolicySlot s = pol.Slots[slot];
            // Candidates are dealt once and kept until they are enacted or reset.
            if (s.Picks.Length == 0) s.Picks = Deal(pi);
            // Bots always enact their first candidate.
            if (Players[pi].Bot && s.Picks.Length != 0) Enact(pi, slot, s.Picks[0]);
        }

        private void TickDecrees()
        {
            // In a timed match the due count rises from 1 to 4 over four quarters of the match;
            // for example, halfway gives 1 + 2 = 3. Otherwise one decree is due per 86400000 ms
            // day.
            int due = (int)(Mode != 0 && MatchLengthMs > 0
                ? Math.Min(4L, 1L + (TimeMs - MatchStartMs) * 4L / MatchLengthMs)
                : TimeMs / DecreeEveryMs);
            // At most one decree is drawn per tick, even if several are due.
            if (decreesDrawn >= due) return;
            decreesDrawn++;
            var pool = new List<PolicyDef>();
            foreach (PolicyDef d in Policies.All)
                if (WeightOf(d) > 0 && !Decrees.Contains(d.Id) && !OneOff(d.Id)) pool.Add(d);
            if (pool.Count == 0) return;
            int total = 0;
            foreach (PolicyDef d in pool) total += WeightOf(d);
            int roll = Rand(total);
            int i = 0;
            for (; i < pool.Count - 1; i++)
            {
                roll -= WeightOf(pool[i]);
                if (roll < 0) break;
            }
            Decrees.Add(pool[i].Id);
            // Only the 4 newest decrees are kept, and the oldest is dropped.
            if (Decrees.Count > MaxDecrees) Decrees.RemoveAt(0);
        }

        private static bool OneOff(int id) => id == Policies.GoldenOpportunity || id == Policies.BedrockFoundation || id == Policies.MercenaryLord || id == Policies.CouncilOfSages || id == Policies.ThoroughlyTempered;

        private string PolicyCommand(int player, int slot, int policy, int paid)
        {
            RealmPolicies pol = PoliciesOf(player);
            if (pol == null || Players[player].Capital < 0) return "no realm";
            if (slot < 0 || slot >= Policies.Slots) return "no such slot";
            if (pol.Slots[slot].Id != 0) return "that slot has its policy";
            if (!SlotOpen(player, slot)) return SlotOpensAt(slot);
            if (NextSlot(player) != slot) return "enact the previous policy first";
            PolicySlot s = pol.Slots[slot];
            if (policy == 0)
            {
                // The first reset of a slot is free. Later resets need paid set to 1.
                if (s.Resets > 0 && paid != 1) return string.Format("a reset costs {0} Coins", Policies.ResetCoins);
                s.Resets++;
                s.Picks = Deal(player);
                return null;
            }
            return Enact(player, slot, policy);
        }

        public bool ResetIsPaid(int player, int slot)
        {
            RealmPolicies pol = PoliciesOf(player);
            return pol != null && slot >= 0 && slot < Policies.Slots && pol.Slots[slot].Resets > 0;
        }

        private string Enact(int player, int slot, int policy)
        {
            PolicySlot s = PoliciesOf(player).Slots[slot];
            // Only a dealt candidate can be enacted. Enacting clears the picks, so the slot is not
            // dealt again.
            if (Array.IndexOf(s.Picks, policy) < 0) return "not one of the candidates";
            s.Id = policy;
            s.Picks = new int[0];
            OnEnact(player, policy);
            return null;
        }

        private void OnEnact(int player, int policy)
        {
            Realm r = Realms[player];
            switch (policy)
            {
                case Policies.GoldenOpportunity:
                    // Stock is kept in thousandths, so this adds 3 units.
                    if (r != null) r.Stock[Res.Scrolls] += 3000L;
                    break;
                case Policies.BedrockFoundation:
                    GiveWeapons(player, 3);
                    break;
            }
        }

        internal void GiveWeapons(int player, int count)
        {
            Realm r = Realms[player];
            if (r == null || count <= 0) return;
            var pool = new List<int>(Forgeable(player));
            // These four weapons are used when the realm can forge none.
            if (pool.Count == 0) pool.AddRange(new[] { 3101, 3201, 3301, 3401 });
            for (int i = 0; i < count; i++)
            {
                int weapon = pool[Rand(pool.Count)];
                r.Armoury.TryGetValue(weapon, out int held);
                r.Armoury[weapon] = held + 1;
            }
        }

        internal void PoliciesOnNewEra(int player)
        {
            int bonus = PolicyValue(player, Policies.GoldenOpportunity);
            // The value counts whole units, so it is multiplied by 1000 into stock units.
            if (bonus > 0 && Realms[player] != null) Realms[player].Stock[Res.Scrolls] += bonus * 1000L;
            GiveWeapons(player, PolicyValue(player, Policies.BedrockFoundation));
        }

        private void ClearPolicies(int player)
        {
            if (player >= 0 && player < Realms.Count && Realms[player] != null) Realms[player].Policies = new RealmPolicies();
        }

        private void WritePolicies(BinaryWriter w)
        {
            // The write order must match ReadPolicies field for field, or every later field is
            // misread.
            w.Write(Mode);
            w.Write(MatchStartMs);
            w.Write(MatchLengthMs);
            w.Write(decreesDrawn);
            w.Write(Decrees.Count);
            foreach (int d in Decrees) w.Write(d);
            w.Write(Realms.Count);
            for (int i = 0; i < Realms.Count; i++)
            {
                RealmPolicies p = Realms[i]?.Policies;
                // A flag marks each realm with no policies, so realm indexes stay aligned on
                // reading.
                w.Write(p != null);
                if (p == null) continue;
                foreach (PolicySlot s in p.Slots)
                {
                    w.Write(s.Id);
                    w.Write(s.Resets);
                    w.Write(s.Picks.Length);
                    foreach (int pick in s.Picks) w.Write(pick);
                }
                w.Write(p.PeakTiles);
                w.Write(p.FreeLevels);
                var ks = new List<int>(p.FreeUsed.Keys);
                // Keys are sorted so that equal states write the same bytes.
                ks.Sort();
                w.Write(ks.Count);
                foreach (int k in ks) { w.Write(k); w.Write(p.FreeUsed[k]); }
            }
            w.Write(policyClockMs);
            w.Write(Masons.Count);
            foreach (var (pl, cell, s) in Masons) { w.Write(pl); w.Write(cell); w.Write(s); }
            w.Write(Realms.Count);
            foreach (Realm r in Realms) { w.Write(r != null ? r.DoorLevel : 1); w.Write(r != null ? r.DoorReadyMs : 0L); }
        }
        private void ReadPolicies(BinaryReader r)
        {
            Mode = r.ReadByte();
            MatchStartMs = r.ReadInt32();
            MatchLengthMs = r.ReadInt32();
            decreesDrawn = r.ReadInt32();
            {
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++) Decrees.Add(r.ReadInt32());
            }
            {
                int rn = r.ReadInt32();
                for (int i = 0; i < rn; i++)
                {
                    if (!r.ReadBoolean()) continue;
                    var p = new RealmPolicies();
                    foreach (PolicySlot s in p.Slots)
                    {
                        s.Id = r.ReadInt32();
                        s.Resets = r.ReadInt32();
                        s.Picks = new int[r.ReadInt32()];
                        for (int j = 0; j < s.Picks.Length; j++) s.Picks[j] = r.ReadInt32();
                    }
                    p.PeakTiles = r.ReadInt32();
                    p.FreeLevels = r.ReadInt32();
                    int fn = r.ReadInt32();
                    for (int j = 0; j < fn; j++) { int k = r.ReadInt32(); p.FreeUsed[k] = r.ReadInt32(); }
                    // Policies for realms missing on load are still read, to keep the stream in
                    // step, and then dropped.
                    if (i < Realms.Count && Realms[i] != null) Realms[i].Policies = p;
                }
            }
            policyClockMs = ReadTime(r);
            {
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++) Masons.Add((r.ReadInt32(), r.ReadInt32(), ReadTime(r)));
            }
            {
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    int level = r.ReadInt32(); long since = ReadTime(r);
                    if (i < Realms.Count && Realms[i] != null) { Realms[i].DoorLevel = level; Realms[i].DoorReadyMs = since; }
                }
            }
        }

        internal int PolicyHash()
        {
            // The hash depends on order, and it wraps on overflow under C#'s default unchecked
            // arithmetic.
            int h = 17;
            foreach (int d in Decrees) h = h * 31 + d;
            foreach (Realm r in Realms)
                if (r?.Policies != null)
                {
                    foreach (PolicySlot s in r.Policies.Slots) { h = h * 31 + s.Id; h = h * 31 + s.Picks.Length; }
                    h = h * 31 + r.Policies.FreeLevels;
                }
            h = h * 31 + (int)policyClockMs;
            foreach (Realm r in Realms) { if (r != null) { h = h * 31 + r.DoorLevel; h = h * 31 + (int)r.DoorReadyMs; } }
            foreach (var (pl, cell, s) in Masons) { h = h * 31 + pl; h = h * 31 + (int)s; }
            return h;
        }

        private void PolicyClock(int pi, Realm r)
        {
            int era = Math.Max(1, r.Era);
            long cap = StorageOf(r) * 1000L;
            int interest = PolicyValue(pi, Policies.IdleProfits);
            // Interest is capped at 50 units per point of interest per era. Example: 5% at era 2
            // caps at 500 units.
            if (interest > 0) r.Stock[Res.Gold] += Math.Min(r.Stock[Res.Gold] * interest / 100L, 50L * interest * era * 1000L);
            int growth = PolicyValue(pi, Policies.AbundantResources);
            if (growth > 0)
            {
                // Growth of resource 4 is capped by storage, but stock already above the cap is
                // never reduced.
                if (r.Amount(Res.Iron) >= 100) r.Stock[Res.Iron] = Math.Max(r.Stock[Res.Iron], Math.Min(cap, r.Stock[Res.Iron] * (100 + growth) / 100L));
                if (r.Amount(Res.Knowledge) >= 100) r.Stock[Res.Knowledge] = r.Stock[Res.Knowledge] * (100 + growth) / 100L;
            }
            int foal = PolicyValue(pi, Policies.FarmMogul);
            int find = PolicyValue(pi, Policies.QuarryMogul);
            int forge = PolicyValue(pi, Policies.SawmillMogul);
            if (foal + find + forge == 0) return;
            var cells = new List<int>();
            foreach (int c in buildingCells) if (Owner[c] == pi && Ready(c)) cells.Add(c);
            // Cells are sorted so that random draws happen in a fixed order.
            cells.Sort();
            List<int> forgeable = forge > 0 ? Forgeable(pi) : null;
            foreach (int c in cells)
            {
                int type = Buildings[c].Type;
                // The else-if chain gives each plot at most one roll per tick.
                if (type == Farm && foal > 0 && Rand(100) < foal && r.Horses < StableRoom(pi))
                    r.Horses++;
                else if (type == Quarry && find > 0 && Rand(100) < find)
                    r.Stock[Res.Iron] = Math.Max(r.Stock[Res.Iron], Math.Min(cap, r.Stock[Res.Iron] + 5000L * era));
                else if (type == LumberCamp && forge > 0 && forgeable.Count > 0 && Rand(100) < forge)
                {
                    int weapon = forgeable[Rand(forgeable.Count)];
                    r.Armoury.TryGetValue(weapon, out int held);
                    r.Armoury[weapon] = held + 1;
                }
            }
        }

        // ----------------------------- prediction --------------------------------

        public Prediction Predict(WorldArmy a, int cell)
        {
            var p = new Prediction { Size = a.Size };
            if (a.BattleId != 0) { p.Refused = "it is fighting"; return p; }
            if (cell == a.Cell) { p.Refused = "it is already there"; return p; }
            if (!Map.Passable(cell)) { p.Refused = Land.Name(Map.Type[cell]) + " cannot be crossed"; return p; }
            List<int> path = FindPath(a.Cell, cell, 200000, -1);
            if (path == null) { p.Refused = "there is no way there"; return p; }
            p.Steps = path.Count;
            foreach (int c in path) p.MarchMs += StepCost(c, a);
            // The plot it attacks from: the last step before the target.
            int from = path.Count >= 2 ? path[path.Count - 2] : a.Cell;
            var foes = Hostile(a, cell);
            // Enemy capitals are defended, and an attack refused by the rules cannot be predicted.
            bool defending = IsCapital(cell) && Owner[cell] != a.Owner;
            string blocked = Owner[cell] == a.Owner ? null : CanAttack(a.Owner, cell);
            if (defending && blocked != null) { p.Refused = blocked; return p; }
            var garrison = blocked == null && !defending ? GarrisonOf(cell) : new List<PawnDef>();
            if (!defending && foes.Count == 0 && garrison.Count == 0)
            {
                p.NoFight = true;
                if (blocked != null && Owner[cell] != a.Owner && Map.Holdable(cell)) p.Refused = blocked;
                return p;
            }
            var joiningBattle = BattleAt(cell);
            if (joiningBattle != null)
            {
                p.Refused = null;
                // -1 tells callers the army joins the battle already there rather than starting
                // one.
                p.Enemies = -1;                            // it joins THAT battle
                return p;
            }
            var foe = new List<PawnDef>(garrison);
            if (defending)
                foe.AddRange(Scenarios.Troops(GuardOf(CapitalOwner(cell)), 1, 5, 0));
            foreach (WorldArmy f in foes) foe.AddRange(f.Muster());
            p.Enemies = foe.Count + (defending ? 1 : 0);
            // The garrison's own power rating replaces its plain unit power in the total.
            p.EnemyPower = Garrisons.GarrisonPower(garrison) + Garrisons.Power(foe) - Garrisons.Power(garrison);
            // THREE runs, different seeds; the survivors are averaged over the wins.
            for (int r = 0; r < PredictionRuns; r++)
            {
                // Fixed seeds built from the run index and cell make predictions repeatable for
                // the same plot.
                Battle b = Compose(cell, a, from, foes, garrison, defending, (uint)(7919 * (r + 1) + cell), false, -1).Battle;
                for (int s = 0; s < PredictionMaxTicks && !b.Over; s++) b.Tick();
                p.Runs++;
                if (b.Winner == CampOf(a.Owner))
                {
                    p.Wins++;
                    foreach (Fighter f in b.Fighters)
                        if (!f.Dead && f.Camp == CampOf(a.Owner)) p.Survivors++;
                }
            }
            // Survivors are an integer average over won runs only.
            if (p.Wins > 0) p.Survivors /= p.Wins;
            return p;
        }

        // ---------------------------- breeding ---------------------------------

        /// <summary>Queue horses at the Barn, up to 10 at a time, paid up front.</summary>
        public string Breed(int player, int count)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            if (BarnLevel(player) == 0) return "build a Barn first (a Farm at level 3 can become one)";
            int cap = 10 - r.BreedOrders;
            if (cap <= 0) return string.Format("the Barn's queue is full ({0})", 10);
            int free = StableRoom(player) - r.Horses - r.BreedOrders;
            if (free <= 0) return "the stables are full: saddle some units or raise the Barn";
            int turn = HorseLimit(player) - HorsesHeld(player);
            if (turn <= 0) return $"your realm keeps {HorseLimit(player)} horses (its troops x 6): a higher Capital keeps more";
            free = Math.Min(free, turn);
            // The count is clamped to the queue room, stable room and horse limit, but is never
            // below 1, so a count of 0 queues one.
            count = Math.Max(1, Math.Min(count, Math.Min(cap, free)));
            var need = new int[Res.Count];
            need[Res.Food] = HorseFood * count;
            string err = Afford(r, need);
            if (err != null) return err;
            Pay(r, need);
            // The timer starts only on an empty queue, so later orders do not delay the horse in
            // progress.
            if (r.BreedOrders == 0) r.BreedReadyMs = TimeMs + BreedMs(player);   // a fresh first one takes a full period
            r.BreedOrders += count;
            return null;
        }

        /// <summary>Drop one queued horse and refund its price.</summary>
        public string CancelBreed(int player)
        {
            Realm r = RealmOf(player);
            if (r == null || r.BreedOrders == 0) return "no horse is being bred";
            r.BreedOrders--;
            // This refunds the 20 food paid in Breed, in the same thousandths.
            r.Stock[Res.Food] += HorseFood * 1000L;   // 20 a horse, in milli-units
            if (r.BreedOrders == 0) r.BreedReadyMs = 0L;
            return null;
        }

        private int BreedMs(int player) => BreedSecondsAt(BarnLevel(player)) * 1000;

        private void TickBreed(int player, Realm r)
        {
            if (r.BreedOrders <= 0) { r.BreedReadyMs = 0L; return; }
            if (BarnLevel(player) == 0) return;
            if (r.BreedReadyMs == 0L) r.BreedReadyMs = TimeMs + BreedMs(player);
            // With full stables the finished horse waits, and the timer is not restarted.
            if (TimeMs < r.BreedReadyMs || r.Horses >= StableRoom(player)) return;
            Stable(r, RollHorse(player));
            r.BreedOrders--;
            // Each following horse takes a full period from the moment the last one was stabled.
            r.BreedReadyMs = r.BreedOrders > 0 ? TimeMs + BreedMs(player) : 0L;
        }

        // -------------------------- the Altar's hires ---------------------------

        public int HiresOf(int player) => RealmOf(player)?.HireQueue.Count ?? 0;

        /// <summary>
        /// The drill discount never brings a job below 1 second.
        /// </summary>
        public int AltarSeconds(int player, int seconds) =>
            Math.Max(1, seconds * (100 - DrillDiscount(AltarLevel(player))) / 100);

        public int AltarJobSeconds(int player, int index)
        {
            Realm r = RealmOf(player);
            bool revive = r != null && index < r.HireWhat.Count && r.HireWhat[index] == 2
                && index < r.HireRevived.Count && r.HireRevived[index] != null;
            return AltarSeconds(player, revive ? ReviveSeconds(r.HireRevived[index]) : HireSeconds);
        }

        public int AltarQueued(int player) => RealmOf(player)?.HireQueue.Count ?? 0;

        private void AltarAdd(int player, Realm r, int heroId, HeroLoadout back, int what)
        {
            while (r.HireRevived.Count < r.HireQueue.Count) r.HireRevived.Add(null);
            while (r.HireWhat.Count < r.HireQueue.Count) r.HireWhat.Add(0);
            r.HireQueue.Add(heroId);
            r.HireRevived.Add(back);
            r.HireWhat.Add(what);
            // Only the first job starts the clock; later jobs are timed when they reach the front.
            if (r.HireQueue.Count == 1) r.HireReadyMs = TimeMs + AltarJobSeconds(player, 0) * 1000;
        }

        private string QueueHire(int player, int heroId, HeroLoadout named = null, int what = 0)
        {
            Realm r = RealmOf(player);
            // The queue holds at most 3 hires.
            if (r.HireQueue.Count >= HireQueueMax) return string.Format("the Altar's queue is full ({0})", HireQueueMax);
            Pay(r, new[] { HeroFood, 0, 0, HeroGold });
            AltarAdd(player, r, heroId, named, what);
            return null;
        }
    }
}
