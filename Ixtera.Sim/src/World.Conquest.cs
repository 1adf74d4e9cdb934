using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixtera.Sim
{
    public sealed partial class World
    {
        public System.Collections.Generic.List<PawnDef> GarrisonOf(int cell)
        {
            var bandit = CampAt(cell);
            if (bandit != null) return new System.Collections.Generic.List<PawnDef>(bandit.Band);
            // A plot that is held, already cleared, or cannot be held has no garrison to meet.
            if (Owner[cell] >= 0 || Cleared(cell) || !Map.Holdable(cell))
                return new System.Collections.Generic.List<PawnDef>();
            // a garrison kept from the story stands in its stored strength
            System.Collections.Generic.List<PawnDef> kept;
            if (StoryGarrisons.TryGetValue(cell, out kept))
                return new System.Collections.Generic.List<PawnDef>(kept);
            var field = FieldFor?.Invoke(cell)?.Garrison();
            if (field != null) return field;               // a scenario's own camp
            // otherwise by land, level and how far the nearest capital is
            int dist = int.MaxValue;
            // With no capital anywhere, dist stays int.MaxValue and is passed on as such.
            foreach (var p in Players)
                if (p.Capital >= 0) dist = Math.Min(dist, Map.Distance(p.Capital, cell));
            return Garrisons.For(Map.Type[cell], Map.Level[cell], dist);
        }

        /// <summary>Whether a plot lies in the ring right around its owner's capital.</summary>
        public bool Protected(int cell)
        {
            int o = Owner[cell];
            if (o < 0 || Players[o].Capital < 0) return false;
            // Only distance exactly one counts: the capital plot itself (distance 0) and anything
            // two or more away are not protected.
            int dist = Map.Distance(Players[o].Capital, cell);
            return dist >= 1 && dist <= 1;
        }

        private void ArriveAt(WorldArmy a, int from)
        {
            int cell = a.Cell;
            // the wild's armies have their own arrival
            if (IsWild(a.Owner)) { RaiderArrives(a, from); return; }

            var here = BattleAt(cell);
            if (here != null) { Join(here, a, from); return; }

            // A wall fight, once begun, takes over the whole arrival.
            if (WallFight(a, from)) return;

            var defenders = Hostile(a, cell);
            // CanAttack returns null when the attack is allowed; any other value is a reason it is
            // not.
            bool attackPlot = CanAttack(a.Owner, cell) == null;
            if (attackPlot && IsCapital(cell)) { OpenSiege(cell, a, from, defenders); return; }

            var camp = IsWild(a.Owner) ? null : CampAt(cell);
            // a camp is fought when the plot may be attacked or is the army's own
            bool takeFight = camp != null && (attackPlot || Owner[cell] == a.Owner);
            // The garrison is only gathered when something is to be fought here; otherwise an
            // empty list keeps the counts below at zero.
            var garrison = attackPlot || takeFight ? GarrisonOf(cell) : new System.Collections.Generic.List<PawnDef>();
            if (defenders.Count > 0 || garrison.Count > 0) Open(cell, a, from, defenders, garrison);
            else if (takeFight) BreakEmptyCamp(a, camp, attackPlot);
            else if (attackPlot) Take(Players[a.Owner], cell);
        }

        /// <summary>
        /// A camp met with nobody to defend it: the plot is taken where it may be held,
        /// and the camp is freed either way.
        /// </summary>
        private void BreakEmptyCamp(WorldArmy a, ThreatCamp camp, bool attackPlot)
        {
            int cell = a.Cell;
            bool taken = false;
            // The plot is only taken if it borders the army owner's ground, or the owner holds no
            // plots yet, so a first plot can be taken anywhere.
            if (attackPlot && Owner[cell] != a.Owner && Map.Holdable(cell) && !Protected(cell)
                && (BordersFriendly(a.Owner, cell) || Players[a.Owner].Tiles == 0))
            {
                Take(Players[a.Owner], cell); taken = true;
                if (camp.Kind == ThreatCamp.Lair) TakeBigTile(Players[a.Owner], cell);
            }
            string text = Free(camp, a.Owner);
            Reports.Add(new BattleReport
            {
                Cell = cell, WinnerPlayer = a.Owner, Garrison = true, Taken = taken,
                Players = new[] { a.Owner }, Text = text,
            });
        }

        private void Take(WorldPlayer p, int cell)
        {
            // The cleared flags are made on first use, one byte per map cell.
            if (cleared == null) cleared = new byte[Map.Count];
            cleared[cell] = 1;

            // Read before Claim changes the owner, or it would always be false.
            bool taken = Owner[cell] >= 0 && Owner[cell] != p.Id;   // ground won off an owner, not taken over empty

            Claim(p, cell);
            if (taken && Map.Holdable(cell))
                MigrantsFrom(p.Id, cell);
        }

        /// <summary>A garrison beaten on its own ground leaves its treasure to the winner: gold by
        /// the plot's level, as a camp's, raised by the winner's bounty policy.</summary>
        private void Plunder(int winner, int cell)
        {
            Realm r = RealmOf(winner);
            if (r == null) return;
            int gold = 20 * Math.Max(1, (int)Map.Level[cell]) * (100 + PolicyValue(winner, Policies.SuperBounty)) / 100;
            r.Stock[Res.Gold] += gold * 1000L;
        }

        /// <summary>The formation zone a fight on a cell is laid out by: a capital's, a wall's, the
        /// design standing on the cell, or else its land's (farmland, forest, quarry, open).</summary>
        public string ZoneFieldOf(int cell, bool siege, bool wall)
        {
            if (siege) return ZoneTable.Capital;
            if (wall) return ZoneTable.Wall;
            var design = designs?.EntryFor(cell, Map.Type[cell], Map.Level[cell]);
            if (design != null) return ZoneTable.Design(design.Id);
            switch (Map.Type[cell])
            {
                case Land.Crop: return ZoneTable.Farm;
                case Land.Wood: return ZoneTable.Forest;
                case Land.Stone: return ZoneTable.Quarry;
                default: return ZoneTable.Open;
            }
        }

        private void Open(int cell, WorldArmy attacker, int from, List<WorldArmy> defenders, List<PawnDef> garrison)
        {
            // Rand(int.MaxValue) + 1 keeps the seed from ever being 0.
            var b = Compose(cell, attacker, from, defenders, garrison, siege: false, seed: (uint)(Rand(int.MaxValue) + 1), commit: true);
            Battles.Add(b);
        }

        /// <summary>Opens the battle for a capital: its door, its buildings and its guard against the attacker.</summary>
        private void OpenSiege(int cell, WorldArmy attacker, int from, List<WorldArmy> defenders)
        {
            var b = Compose(cell, attacker, from, defenders, null, siege: true, seed: (uint)(Rand(int.MaxValue) + 1), commit: true);
            Battles.Add(b);
        }

        /// <summary>
        /// Lays a disputed tile out and opens the battle for it: the defenders, a garrison
        /// or a capital's guard, and the arriving attacker.
        ///
        /// commit is true for a real battle: it takes a battle id and the armies that fight
        /// are marked as in it. A battle laid out only to be looked at passes false.
        /// </summary>
        internal WorldBattle Compose(int cell, WorldArmy attacker, int from, List<WorldArmy> defenders,
            List<PawnDef> garrison, bool siege, uint seed, bool commit, int edgeIs = -1)
        {
            // The capital's owner is only looked up for a siege; otherwise it stays -1.
            int defOwner = siege ? CapitalOwner(cell) : -1;
            // Counts everyone expected on the field; the field size below grows with it. For 100
            // troops: 4 + 10 + 2 = 16, then limited to 21 and at least 6.
            int arriving = (attacker?.Size ?? 0) + (siege ? GuardOf(defOwner) : garrison.Count);
            foreach (var d in defenders) arriving += d.Size;
            // the tile sets the ground, but a growing fight needs the squares a bigger one offers
            int radius = siege ? SiegeRadius
                : Math.Max(6, Math.Min(21, 4 + (int)Math.Sqrt(arriving) + arriving / 40));
            var field = FieldFor?.Invoke(cell);            // a scenario decides the ground
            if (field != null) radius = Math.Max(radius, field.Radius);  // and the squares to stand on
            var wb = new WorldBattle
            {
                Id = commit ? nextBattleId++ : 0,
                Cell = cell, StartMs = TimeMs,
                Siege = siege, Garrison = !siege && garrison.Count > 0,
                Battle = siege ? new Battle(radius, PlotKind.Door, CampOf(defOwner), seed)
                    : new Battle(radius, PlotKind.Den, -1, seed),
            };
            field?.ApplyTo(wb.Battle);
            if (!siege)     // the land's own obstacles, seeded by the plot
            {
                // a scenario that sets the ground down decides it
                if (field == null || !field.HasBlocked)
                    wb.Battle.Obstacles(Map.Type[cell], (uint)(cell + 1));
            }
            // a building standing on a held plot goes in the centre
            if (!siege && Buildings != null && Owner[cell] >= 0
                && Buildings[cell].Type != 0)
                wb.Battle.PlaceCentreBuilding();
            wb.Battle.Weather = BattleWeatherAt(cell);
            // Defender is the siege's capital owner, else the plot's owner, else the first army
            // already standing there, else -1 for nobody.
            wb.Defender = siege ? defOwner
                : Owner[cell] >= 0 ? Owner[cell]
                : defenders.Count > 0 ? defenders[0].Owner : -1;

            // the edge the attacker comes in on
            int attackedFrom = edgeIs >= 0 ? edgeIs : EdgeFacing(cell, from, commit);

            int perSide = TroopsPerSide(cell);
            var zone = ZoneFieldOf(cell, siege, false);
            // the defending troops, placed together in one round
            var blocks = new List<(Army army, PawnDef def)>();
            if (siege)
            {
                var walled = PolicyModsFor(defOwner, cell);    // a law over walled ground reaches the walls too
                if (walled != null) wb.Battle.GiveHolderPolicy(walled);
                // the door: the tower's pawn, raised by the defence policy as far as such a pawn exists
                var towerPawn = PawnTable.Get(TowerId, TowerLevel) ?? PawnTable.Get(TowerId, 1);
                int doorLevel = TowerLevel + PolicyValue(defOwner, Policies.HeartOfProtection);
                var towerDoor = PawnTable.Get(TowerId, doorLevel);
                // Steps the door's level back one at a time until a pawn exists, but never below
                // TowerLevel; failing that it falls back to the tower pawn.
                while (towerDoor == null && doorLevel > TowerLevel)
                    towerDoor = PawnTable.Get(TowerId, --doorLevel);
                // Door health is worked out from the tower pawn's health, even when a stronger
                // door pawn was found.
                wb.Battle.SetupDoor(towerDoor ?? towerPawn, DoorHp(defOwner, towerPawn.Hp));
                // the town's buildings around it
                foreach (var (hex, _, _) in TownLayout(cell))
                    wb.Battle.PlaceBuilding(hex);
                wb.Players.Add(defOwner);
                var guard = new Army(-2, CampOf(defOwner), null, null);
                foreach (var d in Scenarios.Troops(GuardOf(defOwner), 1, 5, 0))
                    blocks.Add((guard, d));
            }
            else if (garrison.Count > 0)
            {
                // a garrison fights as its own camp, at double health
                var defn = new Army(-1, GarrisonCamp, null, null) { HpPct = 200 };
                foreach (var d in garrison) blocks.Add((defn, d));
            }

            // defenders already on the tile, up to the cap per side
            int enlisted = 0;
            foreach (var d in defenders)
            {
                // Defenders beyond the per-side cap are left off the field entirely, not queued.
                if (enlisted++ >= perSide) break;
                var army = Enlist(wb, d, commit);
                // An army that stood in formation has already been placed, so its troops are not
                // added to the shared round.
                if (StandFormed(wb.Battle, army, d, attackedFrom, blocks, zone)) continue;
                foreach (var p in d.Muster())
                    blocks.Add((army, p));
            }
            // All defenders, guard and garrison are placed together before the attacker, so the
            // attacker's placement sees them.
            PlaceRound(wb.Battle, blocks, siege ? 1 : 0);

            // And the one that came in to it, from the edge it came in on.
            if (attacker != null)
            {
                var army = Enlist(wb, attacker, commit);
                ArriveArmy(wb.Battle, army, attacker, attackedFrom, 0, zone);
            }
            return wb;
        }

        /// <summary>
        /// Enters an army in a battle, carrying its wounds, arms, gear and experience in
        /// and putting its owner on the battle's roll. commit is false when laying out a
        /// fight only to be looked at; such a fight does not mark the army as in it.
        /// </summary>
        private Army Enlist(WorldBattle wb, WorldArmy a, bool commit = true)
        {
            var army = new Army(a.Id, CampOf(a.Owner), a.Priority, a.Hero)
            {
                Exclusive = a.Exclusive, Policy = PolicyModsFor(a.Owner, wb.Cell), Wild = IsWild(a.Owner),
            };
            wb.Sides[army] = a;
            CarryWounds(army, a);
            CarryArms(army, a);
            CarryGear(army, a);
            CarryXp(army, a);
            wb.Players.Add(a.Owner);
            // Only a real battle ties the army to the battle id; a look-only layout leaves the
            // army free.
            if (commit) a.BattleId = wb.Id;
            // the tile's law is its holder's law
            var b = wb.Battle;
            // The holder's policy is given once, before the battle has run, and only when the
            // holder camp maps to a player.
            if (b.HolderPolicy == null && b.TimeMs == 0 && PlayerOf(b.HolderCamp) >= 0)
            {
                var holder = PolicyModsFor(PlayerOf(b.HolderCamp), wb.Cell);
                if (holder != null) b.GiveHolderPolicy(holder);
            }
            return army;
        }

        /// <summary>
        /// The policies a player's soldiers fight by on a cell. Null for the wild and for
        /// players out of range. The cell decides whether the ground is free, the player's
        /// own or an ally's, or a foe's.
        /// </summary>
        public PolicyMods PolicyModsFor(int player, int cell)
        {
            if (player < 0 || player >= Players.Count || IsWild(player)) return null;
            int held = cell >= 0 && cell < Owner.Length ? Owner[cell] : -1;
            // 0 is free or wild ground, 1 the player's own or an ally's, 2 a foe's.
            byte whose = (byte)(held < 0 || IsWild(held) ? 0
                : held == player || Allies(held, player) ? 1 : 2);
            return PolicyMods.For(this, player, whose);
        }

        /// <summary>Whether this side of a battle holds its ground (the defenders do).</summary>
        private bool Defends(WorldBattle wb, int player)
        {
            return wb.Defender >= 0 && (player == wb.Defender || Allies(player, wb.Defender));
        }

        /// <summary>
        /// An arrival to a battle that is already fighting: on the fight if its side has
        /// room, otherwise in line behind it.
        /// </summary>
        private void Join(WorldBattle wb, WorldArmy a, int from)
        {
            // When the side is full the army is only marked with the battle id and queued; it is
            // not enlisted and brings nothing in until LetIn finds room.
            if (SideTroops(wb, Defends(wb, a.Owner)) >= TroopsPerSide(wb.Cell))
            {
                a.BattleId = wb.Id;
                wb.Queue.Add((a, from));
                return;
            }
            var army = Enlist(wb, a);
            ArriveArmy(wb.Battle, army, a, EdgeFacing(a.Cell, from, commit: true), wb.Battle.TimeMs,
                Defends(wb, a.Owner) ? null : ZoneFieldOf(wb.Cell, wb.Siege, wb.Wall));
        }

        private int SideTroops(WorldBattle wb, bool defending)
        {
            int n = 0;
            foreach (var kv in wb.Sides)
            {
                // Allies of the defender count on the defending side; everyone else counts as
                // attacking.
                if (Defends(wb, kv.Value.Owner) != defending) continue;
                // an army counts while it has troops waiting or still alive on the field
                bool able = wb.Battle.Waiting(kv.Key).Count > 0;
                if (!able)
                    foreach (var f in wb.Battle.Fighters)
                        if (ReferenceEquals(f.Army, kv.Key) && !f.Dead) { able = true; break; }
                if (able) n++;
            }
            return n;
        }

        /// <summary>
        /// Lets armies in line behind a battle onto it, in order, as their side has room.
        /// Armies that no longer exist leave the line.
        /// </summary>
        private void LetIn(WorldBattle wb)
        {
            // The index steps back after each removal so the next queued army is not skipped;
            // armies still without room keep their place in line.
            for (int i = 0; i < wb.Queue.Count; i++)
            {
                var (a, from) = wb.Queue[i];
                // An army gone from the world's table is dropped from the line without being
                // enlisted.
                if (!Armies.Contains(a)) { wb.Queue.RemoveAt(i--); continue; }  // told to Stop
                if (SideTroops(wb, Defends(wb, a.Owner)) >= TroopsPerSide(wb.Cell)) continue;  // still no room
                wb.Queue.RemoveAt(i--);
                var army = Enlist(wb, a);
                ArriveArmy(wb.Battle, army, a, EdgeFacing(a.Cell, from, commit: true), wb.Battle.TimeMs,
                    Defends(wb, a.Owner) ? null : ZoneFieldOf(wb.Cell, wb.Siege, wb.Wall));
            }
        }

        /// <summary>Which side of a tile an arrival comes in on: the side facing the tile it came from, otherwise a random one.</summary>
        private int EdgeFacing(int cell, int from, bool commit)
        {
            // An arrival from its own tile, or with no origin, gets no facing edge and falls
            // through to the random one.
            if (from >= 0 && from != cell)
            {
                // The difference is turned into the step convention Hex.Directions uses before
                // matching; a non-neighbour origin matches no direction and also falls through.
                var d = Map.HexOf(from) - Map.HexOf(cell);
                var step = new Hex(d.Q + d.R, -d.R);
                for (int i = 0; i < 6; i++)
                    if (Hex.Directions[i].Equals(step)) return i;
            }
            // a battle laid out only to be looked at draws nothing from the world's random
            return commit ? Rand(6) : 0;
        }

        /// <summary>
        /// Battles are walked from the end so that a finished one can be removed without skipping
        /// the next.
        /// </summary>
        private void TickBattles()
        {
            for (int i = Battles.Count - 1; i >= 0; i--)
            {
                var wb = Battles[i];
                // armies waiting at a standing battle are let in while there is room
                if (wb.Queue.Count > 0) LetIn(wb);
                wb.Battle.Weather = BattleWeatherAt(wb.Cell);
                // Each world tick advances every battle by at most two of its own ticks, stopping
                // early once it is over.
                for (int round = 0; round < BattleTicksPerWorldTick && !wb.Battle.Over; round++)
                {
                    wb.Battle.Tick();
                    AfterBattleTick?.Invoke(wb);
                }
                if (wb.Battle.Over)
                {
                    // The battle leaves the list before End runs, so End sees it no longer
                    // standing on its tile.
                    Battles.RemoveAt(i);
                    End(wb);
                }
            }
        }

        private void End(WorldBattle wb)
        {
            int winner = PlayerOf(wb.Battle.Winner);
            // Queued armies were marked with the battle's id while waiting; clearing it here lets
            // them move again.
            foreach (var (queued, _) in wb.Queue) { queued.BattleId = 0; WaitedXp(queued); }   // never made it onto the field
            wb.Queue.Clear();
            ArmsAfterBattle(wb, winner);
            // physicians before the dead are counted
            var cure = ClinicAfterBattle(wb);
            foreach (var kv in wb.Sides)
            {
                var a = kv.Value;
                a.BattleId = 0;
                // what entered the battle, slot for slot
                var was = new List<PawnDef>(a.Troops);
                // The captain is taken from the old list before it is cleared; an army with a hero
                // keeps no captain.
                var capOld = a.Hero == null && CaptainOf(a) >= 0 ? a.Troops[CaptainOf(a)] : null;
                var slots = a.Slots; var places = a.Places;
                a.Troops.Clear();
                var health = new List<short>();
                var seconds = new List<int>();
                var thirds = new List<int>();
                var gear = new List<int>();
                var xp = new List<int>(); var leads = new List<int>();
                bool victor = winner == a.Owner;
                int taken = -1;
                bool hero = false;
                foreach (var f in wb.Battle.Fighters)
                {
                    // Only this army's living fighters come back; each gives one entry to every
                    // parallel list.
                    if (!ReferenceEquals(f.Army, kv.Key) || f.Dead) continue;
                    // A surviving hero only carries its experience back and is not added as a
                    // troop.
                    if (f.Hero != null) { hero = true; a.Hero.Xp = f.Hero.Xp; continue; }
                    if (f.Carries) taken = a.Troops.Count;
                    a.Troops.Add(f.Unit ?? f.Def);
                    health.Add(HealthAfter(f));
                    seconds.Add(f.SecondKind);
                    thirds.Add(f.ThirdKind);
                    // Every troop always gives three gear values, zeros when it had none, so the
                    // gear list stays three to a troop.
                    gear.AddRange(f.Gear ?? new int[3]);
                    // Earned experience is 3, plus 3 for the winner, plus 2 a kill, up to 20; a
                    // winner with 4 kills gets 3 + 3 + 8 = 14.
                    int earned = Math.Min(Jobs.MaxBattleXp, Jobs.BattleXp + (victor ? Jobs.WinXp : 0) + Jobs.KillXp * f.Kills);
                    if (a.Hero != null && a.Hero.Has(HeroKit.KnowThyself)) earned = earned * 13 / 10;
                    xp.Add(f.Xp); leads.Add(earned);
                }
                // troops that never got onto the field come back as they went in
                foreach (var d in wb.Battle.Waiting(kv.Key))
                {
                    // A waiting pawn of type 8 stands for the hero; the hero is kept only if the
                    // army still has one.
                    if (d.Type == PawnType.Hero) hero = a.Hero != null;
                    else
                    {
                        // The carried unit marks only the first matching troop, and only once.
                        if (ReferenceEquals(kv.Key.CarrierDef, d) && !kv.Key.CarrierGiven)
                        { taken = a.Troops.Count; kv.Key.CarrierGiven = true; }
                        // Each stored value is taken at most once by reference and then removed,
                        // so two waiting troops never share one.
                        int sec = 0;
                        if (kv.Key.Seconds != null)
                            for (int i = 0; i < kv.Key.Seconds.Count; i++)
                                if (ReferenceEquals(kv.Key.Seconds[i].Item1, d))
                                { sec = kv.Key.Seconds[i].Item2; kv.Key.Seconds.RemoveAt(i); break; }
                        seconds.Add(sec);
                        int thr = 0;
                        if (kv.Key.Thirds != null)
                            for (int i = 0; i < kv.Key.Thirds.Count; i++)
                                if (ReferenceEquals(kv.Key.Thirds[i].Item1, d))
                                { thr = kv.Key.Thirds[i].Item2; kv.Key.Thirds.RemoveAt(i); break; }
                        thirds.Add(thr);
                        int[] got = null;
                        if (kv.Key.Gears != null)
                            for (int i = 0; i < kv.Key.Gears.Count; i++)
                                if (ReferenceEquals(kv.Key.Gears[i].Item1, d))
                                { got = kv.Key.Gears[i].Item2; kv.Key.Gears.RemoveAt(i); break; }
                        gear.AddRange(got ?? new int[3]);
                        int unitXp = 0;
                        if (kv.Key.Xps != null)
                            for (int i = 0; i < kv.Key.Xps.Count; i++)
                                if (ReferenceEquals(kv.Key.Xps[i].Item1, d))
                                { unitXp = kv.Key.Xps[i].Item2; kv.Key.Xps.RemoveAt(i); break; }
                        xp.Add(unitXp); leads.Add(1);
                        // Troops that never fought come back at full health (1000) unless they
                        // entered wounded.
                        a.Troops.Add(d); int well = FullHealth;
                        if (kv.Key.Wounded != null)
                            for (int i = 0; i < kv.Key.Wounded.Count; i++)
                                if (ReferenceEquals(kv.Key.Wounded[i].Item1, d))
                                { well = kv.Key.Wounded[i].Item2; kv.Key.Wounded.RemoveAt(i); break; }
                        health.Add((short)well);
                    }
                }
                a.Health = health;
                FitHealth(a);
                a.Second = seconds; FitSecond(a);
                a.Third = thirds; FitThird(a);
                a.Gear = gear; FitGear(a);
                a.ExclusiveUnit = taken;
                // Only real players keep experience; the wild and out-of-range owners get none.
                a.Xp = a.Owner >= 0 && a.Owner < Players.Count && !IsWild(a.Owner) ? xp : null;
                // No living or waiting hero was found, so the hero fell with the battle.
                if (!hero)      // died with the hero
                {
                    HeroFell(a);
                    a.Hero = null;
                }
                KeepSlots(a, was, slots, places);
                if (a.Hero == null) KeepCaptain(a, capOld);
                if (a.Size > 0) BattleXpFor(a, leads);
            }
            // armies with nobody left are gone, and their sight with them
            for (int i = Armies.Count - 1; i >= 0; i--)
            {
                var a = Armies[i];
                if (a.Size <= 0)
                {
                    // Armies left empty lose their sight before they leave the table.
                    AddVision(Players[a.Owner], a.Cell, VisionArmy, -1);
                    Armies.RemoveAt(i);
                }
            }
            bool take = false;
            int owner = CapitalOwner(wb.Cell);
            string siegeEnd = null;
            // A wall battle settles its own ending and may set the report text.
            if (wb.Wall) WallBattleEnd(wb, winner, ref siegeEnd);
            else if (winner >= 0 && owner >= 0 && owner != winner && !IsWild(winner))
            {
                FallCapital(owner, winner);
                take = true;
            }
            // a winner that is not the wild takes the plot where it may hold it
            else if (winner >= 0 && !IsWild(winner) && owner < 0 && Map.Holdable(wb.Cell) && Owner[wb.Cell] != winner && !Protected(wb.Cell)
                && (BordersFriendly(winner, wb.Cell) || Owner[wb.Cell] >= 0 || Players[winner].Tiles == 0))
            {
                Take(Players[winner], wb.Cell); take = true;
                if (wb.Garrison) Plunder(winner, wb.Cell);
                if (IsSpecial(wb.Cell) || CampAt(wb.Cell)?.Kind == ThreatCamp.Lair) TakeBigTile(Players[winner], wb.Cell);
            }

            BattlesFought++;
            // Winner 100 is the garrison's camp, the same camp a garrison army is given.
            if (wb.Battle.Winner == GarrisonCamp) GarrisonsHeld++;
            if (take) PlotsTakenInBattle++;
            BattleXp(wb, winner, take, owner >= 0 && !wb.Wall);
            string where = Land.Name(Map.Type[wb.Cell]) + " Lv." + Map.Level[wb.Cell] + " (" + Map.Col(wb.Cell) + ", " + Map.Row(wb.Cell) + ")";
            if (wb.Siege) where = "the capital at " + where;
            // The wall's ending text wins over every other; winner -1 means the garrison held or
            // nobody won.
            string text = siegeEnd ?? (winner < 0
                ? (wb.Battle.Winner == GarrisonCamp ? (CampAt(wb.Cell) != null ? "The " + CampAt(wb.Cell).Place + " at " : "The garrison of ") + where + " held"
                    : "Nobody won at " + where)
                : Players[winner].Name + " won the battle at " + where + (take ? " and took it" : ""));
            ThreatsAfterBattle(wb, winner, ref text);
            if (wb.Dropped + wb.Broken + wb.SentHome > 0)
                text += ". The fallen's weapons: " + wb.Dropped + " left on the field" + (wb.Dropped > 0 && winner >= 0 && !IsWild(winner) ? " for the winner" : "") +
                    ", " + wb.Broken + " broken, " + wb.SentHome + " sent home to be repaired";
            if (wb.HorsesHome + wb.HorsesDied > 0)
                text += ". Horses: " + wb.HorsesHome + " ran home, " + wb.HorsesDied + " died";
            if (cure != null) text += ". " + cure;
            Reports.Add(new BattleReport
            {
                Cell = wb.Cell, WinnerPlayer = winner, Garrison = wb.Garrison, Taken = take,
                Capital = wb.Siege,
                Players = new System.Collections.Generic.List<int>(wb.Players).ToArray(),
                Text = text,
            });
        }

        /// <summary>Enemy armies standing on a tile, to be met by an arriving army.</summary>
        public System.Collections.Generic.List<WorldArmy> Hostile(WorldArmy a, int cell)
        {
            var result = new System.Collections.Generic.List<WorldArmy>();
            foreach (var o in Armies)
            {
                // Armies on the march or already in a battle are never met on arrival.
                if (o.Owner == a.Owner || o.Cell != cell || o.Marching || o.BattleId != 0) continue;
                if (PvE && Human(o.Owner) && !IsWild(a.Owner)) continue;   // in PvE only the wild meets a human's army
                if (Allies(o.Owner, a.Owner)) continue;
                result.Add(o);
            }
            return result;
        }

        /// <summary>
        /// Raises a bot's forces at its capital now and then, while it has fewer than three
        /// armies out.
        /// </summary>
        private void Muster(WorldPlayer p)
        {
            if (TimeMs < p.NextMusterMs || p.Capital < 0 || !p.Bot) return;
            // The next muster is set before the count, so a bot with its three armies out still
            // waits the full 45 seconds.
            p.NextMusterMs = TimeMs + MusterEveryMs;

            int posted = 0;
            foreach (var a in Armies) if (a.Owner == p.Id && !a.Posted) posted++;
            // Only armies not posted count toward the limit of three.
            if (posted >= MaxArmies) return;  // already out there

            NewArmy(p, FreshArmySize, null);   // a bot's conjured retinue
        }

        /// <summary>Raises a new army at the player's capital and puts it in the game's table.</summary>
        private WorldArmy NewArmy(WorldPlayer p, int soldiers, HeroLoadout hero)
        {
            var a = new WorldArmy { Id = nextArmyId++, Owner = p.Id, Cell = p.Capital, Hero = hero };
            // Bots raise their own mixed troops; everyone else, and a bot asking for none, get
            // scenario troops.
            a.Troops.AddRange(p.Bot && soldiers > 0 ? BotTroops(p.Id, soldiers) : Scenarios.Troops(soldiers, 1, a.Id, 0));
            Armies.Add(a);
            AddVision(p, a.Cell, VisionArmy, +1);
            return a;
        }

        /// <summary>
        /// The extra jobs a bot trains into, picked from its id: three from one basic field
        /// and one from each of the others.
        /// </summary>
        public static int[] BotJobs(int player)
        {
            // The multiplier is computed unchecked, and the uint cast keeps the bits, so negative
            // products still spread well.
            uint h = (uint)(player * unchecked(-1640531535) - 1640531527);   // Knuth's multiplier
            h ^= h >> 15;
            int basic = (int)(h % 4);
            var picked = new List<int>(8);
            for (int g = 0; g < 4; g++)
            {
                var extras = Jobs.JobsOf(Jobs.Basics[g]);
                int n = g == basic ? 3 : 1;
                // Each of the four fields takes its start from its own three bits of the hash,
                // from bit 8 up.
                int pos = (int)((h >> (8 + g * 3)) % (uint)extras.Length);
                for (int k = 0; k < n; k++)
                    picked.Add(extras[(pos + k * 2) % extras.Length]);
            }
            return picked.ToArray();
        }

        private static int BotJobFor(int player, int basic)
        {
            foreach (int job in BotJobs(player))
                if (Jobs.BasicOf(job) == basic) return job;
            // 0 means this bot has no extra job from that field.
            return 0;
        }

        /// <summary>A bot's conjured retinue: basic troops and its extra jobs in turn.</summary>
        private List<PawnDef> BotTroops(int player, int count)
        {
            int[] extras = BotJobs(player);
            var list = new List<PawnDef>(count);
            for (int i = 0; i < count; i++)
                list.Add(i % 2 == 0
                    ? PawnTable.Get(Jobs.Basics[i / 2 % 4], 0)
                    : PawnTable.Get(extras[i / 2 % extras.Length], 1));
            return list;
        }

        /// <summary>Opens a bot's own jobs in its realm.</summary>
        private void BotUnlock(int player)
        {
            var r = RealmOf(player);
            if (r == null) return;
            foreach (int job in BotJobs(player))
                if (!r.Unlocked.Contains(job)) r.Unlocked.Add(job);
        }

        /// <summary>
        /// Every half minute: each bot with a drill ground trains the troops standing at its
        /// capital, a little at a time, up to the drill ground's limit.
        /// </summary>
        private void TickBotDrill()
        {
            if (TimeMs < nextBotDrillMs) return;
            nextBotDrillMs = TimeMs + 30000;
            foreach (var w in Players)
            {
                if (!w.Bot || w.Capital < 0 || IsWild(w.Id) || CountOf(w.Id, DrillGround) == 0)
                    continue;
                BotUnlock(w.Id);
                foreach (var a in Armies)
                {
                    // Only idle armies standing at the capital are drilled.
                    if (a.Owner != w.Id || a.Marching || a.BattleId != 0 || a.Cell != w.Capital) continue;
                    a.Xp ??= new List<int>();
                    for (int i = 0; i < a.Troops.Count; i++)
                    {
                        var d = a.Troops[i];
                        if (!Jobs.InLines(d.Id)) continue;
                        int job = Jobs.IsBasic(d.Id) ? BotJobFor(w.Id, d.Id) : 0;
                        int to = DrillLimit(a, i, job);
                        int xp = XpOf(a, i);
                        if (xp >= to) continue;   // at the drill ground's limit
                        // Each drill adds at most 5 experience and never passes the drill ground's
                        // limit.
                        SetXp(a, i, Math.Min(to, xp + 5));
                        Settle(a, i, job);
                    }
                }
            }
        }

        /// <summary>
        /// Seconds for the raising of a building to the given level: the Village Hall has
        /// its own curve, some buildings their own, everything else follows its def's time.
        /// </summary>
        public static int UpgradeSeconds(int type, int level)
        {
            // The hall's table is read at level 20 at most.
            if (type == Hall) return HallBuildS[Math.Min(level, HallTop)];
            if (TenLevels(type)) return TenSeconds(type, level);
            var d = DefOf(type);
            // Twenty-level buildings scale linearly with level; the rest use LevelTime, capped at
            // its last entry.
            return d.BuildS * (TwentyLevels(d.Id) ? level : LevelTime[Math.Min(level, LevelTime.Length - 1)]);
        }

        /// <summary>Whether the player can work on something else right now.</summary>
        private bool BuildersFree(int player)
        {
            return BuildersBusy(player) < Builders(player);
        }

        /// <summary>Whether the realm has reached how many of a building it may have, counting those waiting in line.</summary>
        public bool AtTheMost(int player, int type)
        {
            var def = DefOf(type);
            if (def == null || IsWallPiece(type)) return false;   // walls are many stretches
            // Queued new buildings count too, so the cap cannot be passed by queuing.
            return CountOf(player, type) + QueuedCount(player, type) >= MaxCountOf(player, def);
        }

        /// <summary>What the builders are on right now.</summary>
        public int BuildersAtWork(int player)
        {
            return BuildersBusy(player);
        }

        /// <summary>Whether a build would queue rather than start: walls and the hall never wait, anything else waits while the builders are busy.</summary>
        public bool WouldWait(int player, int type)
        {
            if (IsWallPiece(type) || type == Hall) return false;
            return !BuildersFree(player);
        }

        /// <summary>The queued job for a plot, if there is one.</summary>
        public BuildJob QueuedAt(int player, int cell)
        {
            var r = RealmOf(player);
            return r?.BuildQueue.Find(j => j.Cell == cell);
        }

        private int QueuedCount(int player, int type)
        {
            var r = RealmOf(player);
            int n = 0;
            if (r != null)
                foreach (var j in r.BuildQueue)
                    if (j.Type == type && j.Level == 1) n++;
            return n;
        }

        private string QueueRoom(int player)
        {
            var r = RealmOf(player);
            if (r == null) return "no realm";
            if (r.BuildQueue.Count >= 5)
                return "your builders are busy and " + 5 + " jobs already wait: wait for one, or upgrade the Village Hall for more builders";
            return null;
        }

        /// <summary>
        /// Starts queued jobs in order while builders are free. A job whose plot is no
        /// longer the realm's, is under battle, or no longer holds what the job was for is
        /// refunded instead.
        /// </summary>
        private void TickBuildQueue(int player, Realm r)
        {
            // Jobs are taken strictly from the front; a refunded job frees no builder, so the next
            // is tried at once.
            while (r.BuildQueue.Count > 0 && BuildersFree(player))
            {
                var j = r.BuildQueue[0];
                r.BuildQueue.RemoveAt(0);
                var b = Buildings[j.Cell];
                bool ours = Owner[j.Cell] == player && BattleAt(j.Cell) == null;
                // A new building needs the plot still the realm's, out of battle and empty.
                if (j.Level == 1 && ours && b.Type == 0)
                    SetBuilding(j.Cell, new Building
                    {
                        Type = j.Type, Level = 1,
                        ReadyMs = TimeMs + BuildMs(player, j.Type, DefOf(j.Type).BuildS * 1000, upgrade: false),
                    });
                else if (j.Level > 1 && ours && b.Type == j.Type && b.Level == j.Level - 1 && Ready(j.Cell))
                {
                    b.Level = j.Level;
                    b.ReadyMs = TimeMs + BuildMs(player, b.Type, UpgradeSeconds(b.Type, j.Level) * 1000, upgrade: true);
                    SetBuilding(j.Cell, b);
                }
                else
                    Refund(r, j.Paid);   // the plot changed while the job waited
            }
        }

        private static void Refund(Realm r, int[] paid)
        {
            if (paid == null) return;
            // Paid amounts are kept in whole units and stock in thousandths; only the first 16
            // resources are refunded.
            for (int i = 0; i < Res.Count && i < paid.Length; i++) r.Stock[i] += paid[i] * 1000L;
        }

        /// <summary>Cancels a queued job and refunds what was paid for it.</summary>
        public string CancelBuild(int player, int index)
        {
            var r = RealmOf(player);
            if (r == null || index < 0 || index >= r.BuildQueue.Count) return "no such job waiting";
            Refund(r, r.BuildQueue[index].Paid);
            r.BuildQueue.RemoveAt(index);
            return null;
        }

        private void Enqueue(int player, int cell, int type, int level, int[] cost)
        {
            var r = RealmOf(player);
            Pay(r, cost);
            // A copy of the cost is kept, so later changes to the caller's array do not change the
            // refund.
            r.BuildQueue.Add(new BuildJob { Cell = cell, Type = type, Level = level, Paid = (int[])cost.Clone() });
        }

        private void WriteBuildQueue(BinaryWriter w)
        {
            // The write and the read walk Realms in the same order and both skip null realms; the
            // saved data only reads back with the same realms set.
            foreach (var r in Realms)
            {
                if (r == null) continue;
                w.Write(r.BuildQueue.Count);
                foreach (var j in r.BuildQueue) { w.Write(j.Cell); w.Write(j.Type); w.Write(j.Level); IntArray(w, j.Paid); }
            }
        }

        private void ReadBuildQueue(BinaryReader rd)
        {
            foreach (var r in Realms)
            {
                if (r == null) continue;
                int n = rd.ReadInt32();
                for (int i = 0; i < n; i++)
                    r.BuildQueue.Add(new BuildJob
                    {
                        Cell = rd.ReadInt32(), Type = rd.ReadInt32(), Level = rd.ReadInt32(), Paid = ReadIntArray(rd),
                    });
            }
        }

        /// <summary>How many armies a player may field: three for a bot, the troop cap otherwise.</summary>
        public int MaxArmiesOf(int player)
        {
            return Players[player].Bot ? MaxArmies : TroopCap(player);
        }

        public string CanHire(int player)
        {
            var r = RealmOf(player);
            if (r == null) return "no realm";
            if (!Players[player].Bot && AltarLevel(player) == 0)
                return "heroes are recruited at the Altar of Heroes: build one first";
            if (HeroesOf(player) >= MaxHeroes(player))
                return "you keep " + MaxHeroes(player) + " hero" + (MaxHeroes(player) == 1 ? "" : "es") + ": raise the Altar for more (2 at level 8, 3 at 14, 4 at 20)";
            // Every hire costs 50 of the first resource and 150 of the fourth.
            return Afford(r, new[] { HeroFood, 0, 0, HeroGold });
        }
    }
}
