using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim
{
    public sealed partial class World
    {
        // A shaped army is placed where most of its shape's cells are free green cells; a piece whose
        // cell is taken gets the free green cell nearest it, else it arrives the ordinary way.
        private bool ArriveShaped(Battle b, Army army, WorldArmy a, int edge, string field)
        {
            // Only an army with the custom formation and stored places is placed here. Returning
            // false leaves its arrival to the caller's other paths, and nothing has been placed or
            // changed by then.
            if (a.Formation != FormCustom || a.Places == null) return false;
            // Troop i is given the offset shape[i]. The hero, if there is one, is given the anchor
            // offset that comes back through the out parameter.
            var shape = ShapeOf(a, out Hex anchor);
            int radius = b.Grid.Radius;
            var send = new List<PawnDef>();
            var cells = new List<Hex>();
            // The hero goes in first, so send[k] and cells[k] always describe the same piece.
            // Every later loop depends on that pairing by index.
            if (a.Hero != null) { send.Add(Heroes.Get(a.Hero.HeroId)); cells.Add(anchor); }
            for (int i = 0; i < a.Troops.Count; i++) { send.Add(a.Troops[i]); cells.Add(shape[i]); }
            // The same offsets that place the pieces are used to score the spot, so a spot's score
            // is the number of pieces that will land on their own cell in the first pass.
            Hex spot = ShapeSpot(b, cells, edge, field);
            // The spot is mapped into field coordinates here. Each piece's offset inside the hold
            // is measured against this point.
            Hex landCenter = ZoneTable.ToField(spot, true, edge, radius);
            // The hold is set only when the army is not kept together. When it is not set, the
            // pieces are placed but never joined to a hold.
            if (!a.Together)
                army.Hold = new FormationHold { Mode = FormationHold.Shape, Advance = true, Anchor = landCenter };
            var stranded = new List<PawnDef>();
            // Holds the indices of pieces whose own shape cell was off the grid or not free green
            // in the first pass: the pieces still waiting for a cell.
            var deferred = new List<int>();
            // First pass: every piece on its own shape cell. Second pass: the pieces whose cell was taken.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < send.Count; i++)
                {
                    // The second pass skips every piece that already found its own cell, so no
                    // piece is placed twice.
                    if (pass == 1 && !deferred.Contains(i)) continue;
                    // The offset is added before the mapping, so the pieces keep their layout
                    // relative to the spot on whichever edge they arrive from.
                    Hex probe = ZoneTable.ToField(spot + cells[i], true, edge, radius);
                    int cell = b.Grid.IndexOf(probe);
                    if (pass == 0)
                    {
                        // A negative index means the probe fell off the grid. An off-grid,
                        // occupied, blocked or out-of-zone cell defers the piece, and deferring it
                        // stops it from taking a cell another piece's own shape needs.
                        if (cell < 0 || !GreenFree(b, cell, edge, field)) { deferred.Add(i); continue; }
                    }
                    // In the second pass, the piece searches from the probe it would have had, not
                    // from the spot. A negative result strands it.
                    if (pass == 1) cell = GreenCellNear(b, probe, edge, field, true);
                    if (cell < 0) stranded.Add(send[i]);
                    else
                    {
                        // Place occupies the cell, so GreenFree turns false for it. Later pieces
                        // in the same pass can't land on it.
                        Fighter f = b.Place(army, send[i], cell);
                        // The hold gets the intended offset, probe minus landCenter, not the cell
                        // the piece actually took. A piece pushed to a neighbouring cell still
                        // keeps its own place in the shape.
                        if (army.Hold != null) b.JoinHold(f, probe - landCenter);
                    }
                }
            // Pieces with no free green cell at all arrive the ordinary way from the same edge, at
            // the battle's current time.
            if (stranded.Count > 0) b.Arrive(army, stranded, edge, b.TimeMs);
            return true;
        }

        /// <summary>
        /// A cell counts as free green when it has no occupant (-1), its terrain isn't Blocked and
        /// it lies in the arrival zone for this edge and field.
        /// </summary>
        private bool GreenFree(Battle b, int cell, int edge, string field)
            => b.OccupantOf(cell) == -1 && b.TerrainOf(cell) != Battle.Blocked
                && FormationZones.InZone(b.Grid.Cells[cell], true, edge, b.Grid.Radius, field);

        // The spot with the most free cells for the shape; ties go to the one nearest the anchor.
        private Hex ShapeSpot(Battle b, List<Hex> places, int edge, string field)
        {
            // Candidates cover rows dr from -1 down to -2·radius and every column from -2·radius
            // to 2·radius. For radius 3 that is 6 rows of 13, so 78 candidate spots, each scored
            // against every offset.
            int radius = b.Grid.Radius;
            // If no candidate places even one piece, the result stays ShapeAnchor.
            Hex spot = ShapeAnchor;
            int most = -1;
            int near = int.MaxValue;
            for (int dr = -1; dr >= -2 * radius; dr--)
                for (int dq = -2 * radius; dq <= 2 * radius; dq++)
                {
                    Hex at = new Hex(dq, dr);
                    int placed = 0;
                    foreach (Hex s in places)
                    {
                        int cell = b.Grid.IndexOf(ZoneTable.ToField(at + s, true, edge, radius));
                        if (cell >= 0 && GreenFree(b, cell, edge, field)) placed++;
                    }
                    // A spot where nothing fits is skipped, so it can't win by being close.
                    if (placed == 0) continue;
                    int d = Hex.Distance(at, ShapeAnchor);
                    // Because the comparisons are strict, a later spot with the same count and the
                    // same distance never replaces an earlier one. The scan order settles exact
                    // ties.
                    if (placed > most || (placed == most && d < near)) { spot = at; most = placed; near = d; }
                }
            return spot;
        }

        /// <summary>
        /// Writes the players' rescue times first, then each army's title, together flag and hero
        /// position. ReadShapes reads back in exactly this order.
        /// </summary>
        private void WriteShapes(BinaryWriter w)
        {
            w.Write(Players.Count);
            foreach (WorldPlayer p in Players) w.Write(p.RescueAtMs);
            w.Write(Armies.Count);
            foreach (WorldArmy a in Armies)
            {
                // A null title is written as an empty string, and ReadShapes turns the empty
                // string back into null.
                w.Write(a.Title ?? "");
                w.Write(a.Together);
                // A flag comes before the hero position. A missing position takes one boolean, and
                // a present one adds two Int16 values.
                w.Write(a.HeroAt != null);
                if (a.HeroAt != null) { w.Write(a.HeroAt[0]); w.Write(a.HeroAt[1]); }
            }
        }
        private void ReadShapes(BinaryReader r)
        {
            // The stored counts can differ from the current lists. Every entry is still read, so
            // the stream stays aligned, but only entries with a matching index are applied.
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                long t = ReadTime(r);
                if (i < Players.Count) Players[i].RescueAtMs = t;
            }
            n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string title = r.ReadString();
                bool together = r.ReadBoolean();
                // The flag has to be read before the two shorts. This mirrors the flag-then-pair
                // layout that WriteShapes uses.
                short[] heroAt = r.ReadBoolean() ? new[] { r.ReadInt16(), r.ReadInt16() } : null;
                if (i < Armies.Count)
                {
                    WorldArmy a = Armies[i];
                    a.Title = title.Length == 0 ? null : title;
                    a.Together = together;
                    a.HeroAt = heroAt;
                }
            }
        }

        // Old saves kept absolute places; they become shape cells relative to the anchor, no two on one cell.
        private void ConvertTo20()
        {
            foreach (WorldArmy a in Armies)
            {
                // Places must hold one (q, r) pair per troop. For example, 4 troops need a length
                // of 8. Any other length is dropped to null, and ArriveShaped then declines the
                // army.
                if (a.Places == null || a.Places.Length != a.Troops.Count * 2) { a.Places = null; continue; }
                var taken = new HashSet<long>();
                var places = new short[a.Places.Length];
                for (int i = 0; i < a.Troops.Count; i++)
                {
                    // Subtracting ShapeAnchor turns the absolute place into an offset. The taken
                    // set holds the offsets of the earlier troops, which keeps two troops off the
                    // same cell.
                    Hex spot = NearestFreeShape(new Hex(a.Places[i * 2], a.Places[i * 2 + 1]) - ShapeAnchor, taken);
                    // Taken cells are kept as ZoneTable keys built from the offset's Q and R.
                    taken.Add(ZoneTable.Key(spot.Q, spot.R));
                    places[i * 2] = (short)spot.Q;
                    places[i * 2 + 1] = (short)spot.R;
                }
                a.Places = places;
            }
        }

        public static bool IsExclusiveSlot(int slot)
        {
            // A slot is exclusive when it is in range and its required level appears in
            // ExclusiveSlotLevels. Out-of-range slots are never exclusive.
            return slot >= 0 && slot < SmithSlotLevels.Length && Array.IndexOf(ExclusiveSlotLevels, SmithSlotLevels[slot]) >= 0;
        }
        private static int ExclusiveRank(int slot)
        {
            // Gives the position of the slot's level in ExclusiveSlotLevels, or -1 for a
            // non-exclusive slot. The public callers clamp -1 to rank 0.
            return Array.IndexOf(ExclusiveSlotLevels, SmithSlotLevels[slot]);
        }
        public int SmithLevel(int player)
        {
            // The other methods treat a result of 0 as having no Blacksmith.
            return BestSpecial(player, Blacksmith);
        }
        // How many slots are open at a given Blacksmith level.
        public static int SlotsOpenAt(int level)
        {
            int n = 0;
            // This counts every level at or below the given one. Callers treat slots 0 to n-1 as
            // the open ones, so SmithSlotLevels is expected in rising order.
            for (int i = 0; i < SmithSlotLevels.Length; i++) if (level >= SmithSlotLevels[i]) n++;
            return n;
        }
        public int WeaponSlots(int player)
        {
            // A Blacksmith at level 8 or above gives two weapon slots. Any lower level, 0
            // included, gives one.
            return SmithLevel(player) >= 8 ? 2 : 1;
        }
        // The first open slot without a blueprint, or -1 when every open slot has one.
        public int NextSmithSlot(int player)
        {
            Realm r = RealmOf(player);
            if (r == null) return -1;
            int open = SlotsOpenAt(SmithLevel(player));
            // The stored slot list can be shorter than the number of open slots. An index past its
            // end counts as a slot without a blueprint.
            for (int i = 0; i < open; i++) if (i >= r.SmithSlots.Count || r.SmithSlots[i].Picked == 0) return i;
            return -1;
        }
        private static int TierFor(int slot)
        {
            int need = SmithSlotLevels[slot];
            // A slot needing a level below 7 deals tier 1, a level from 7 to 14 deals tier 2, and
            // 15 or more deals tier 3. For example, a slot opening at level 10 offers tiers 1 and
            // 2.
            return need < 15 ? (need < 7 ? 1 : 2) : 3;
        }
        private static int WeaponTier(int kind)
        {
            // Only the last two digits of the kind count. Values 0–2 give tier 1, 3–4 give tier 2
            // and 5 or more give tier 3. For example, kind 207 gives 7, which is tier 3.
            if (kind % 100 >= 5) return 3;
            return kind % 100 < 3 ? 1 : 2;
        }
        // The catalogue's blueprints up to the slot's tier that the realm doesn't have yet.
        private List<int> SmithPool(int player, int slot)
        {
            // The realm isn't null-checked here. Both callers reach this only after a realm has
            // been found for the player.
            Realm r = RealmOf(player);
            int maxTier = TierFor(slot);
            var list = new List<int>();
            foreach (Items.Blueprint b in Items.All)
                if (b.Tier <= maxTier && !r.Blueprints.Contains(b.Id)) list.Add(b.Id);
            return list;
        }
        // The realm's unlocks, minus what its other exclusive slots already carry.
        private List<int> ExclusivePool(Realm r)
        {
            var picked = new HashSet<int>();
            for (int i = 0; i < r.SmithSlots.Count; i++)
                if (IsExclusiveSlot(i) && r.SmithSlots[i].Picked != 0) picked.Add(r.SmithSlots[i].Picked);
            var list = new List<int>();
            foreach (int id in r.Unlocked) if (!picked.Contains(id)) list.Add(id);
            return list;
        }
        // Up to three, drawn at random from the slot's pool.
        private int[] DealSmith(int player, int slot)
        {
            Realm r = RealmOf(player);
            // Each pool is a fresh list, which matters because DealThree removes from the list it
            // is given.
            return DealThree(IsExclusiveSlot(slot) ? ExclusivePool(r) : SmithPool(player, slot));
        }
        private int[] DealThree(List<int> pool)
        {
            var offers = new List<int>();
            // Offers are drawn without replacement, so no id appears twice. A pool smaller than
            // three gives a shorter offer, and an empty pool gives an empty array.
            while (offers.Count < 3 && pool.Count > 0)
            {
                int i = Rand(pool.Count);
                offers.Add(pool[i]);
                pool.RemoveAt(i);
            }
            return offers.ToArray();
        }
        private void TickSmith(int player, Realm r)
        {
            // Bot players never get smith offers.
            if (Players[player].Bot) return;
            GiveExtras(player, r);
            int i = NextSmithSlot(player);
            if (i < 0) return;
            while (r.SmithSlots.Count <= i) r.SmithSlots.Add(new SmithSlot());
            SmithSlot s = r.SmithSlots[i];
            // An offer is dealt only while the slot's offer is empty, so the same three stay until
            // a pick or a reset. An empty pool leaves it empty, and the deal is tried again on the
            // next tick.
            if (s.Offer.Length == 0) s.Offer = DealSmith(player, i);
        }
        public bool SmithResetIsPaid(int player, int slot)
        {
            Realm r = RealmOf(player);
            // A slot that has been reset before marks its next reset as paid. The first reset of a
            // slot is free.
            return r != null && slot >= 0 && slot < r.SmithSlots.Count && r.SmithSlots[slot].Resets > 0;
        }
        /// <summary>
        /// The result is null on success or a message saying why nothing happened. A pick of 0 asks
        /// for a reset, and any other value picks that blueprint id.
        /// </summary>
        public string SmithSlotCommand(int player, int slot, int pick, int paid)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            if (SmithLevel(player) == 0) return "build a Blacksmith first";
            if (slot < 0 || slot >= SmithSlotLevels.Length) return "no such slot";
            if (slot >= SlotsOpenAt(SmithLevel(player))) return "that slot opens at Blacksmith level " + SmithSlotLevels[slot];
            // Slots are filled strictly in order. Only the first open slot without a blueprint
            // accepts a pick or a reset.
            if (NextSmithSlot(player) != slot)
            {
                if (slot < r.SmithSlots.Count && r.SmithSlots[slot].Picked != 0) return "that slot has its blueprint";
                return "pick in the slot before first";
            }
            while (r.SmithSlots.Count <= slot) r.SmithSlots.Add(new SmithSlot());
            SmithSlot s = r.SmithSlots[slot];
            if (pick == 0)
            {
                // This method only checks the paid flag. It takes no coins itself.
                if (s.Resets > 0 && paid != 1) return "a reset costs 30 Coins";
                // The count rises on every reset, including the free first one, so every later
                // reset needs paid set to 1.
                s.Resets++;
                s.Offer = DealSmith(player, slot);
                return null;
            }
            // The pick must be one of the ids currently on offer in this slot.
            if (Array.IndexOf(s.Offer, pick) < 0) return "that isn't one of the three";
            s.Picked = pick;
            // Exclusive picks stay only on their slot and are not added to Blueprints.
            // ExclusivePool still keeps a pick from being offered in another exclusive slot.
            if (!IsExclusiveSlot(slot)) r.Blueprints.Add(pick);
            return null;
        }
        public List<(int, int)> ExclusiveBlueprints(int player)
        {
            var list = new List<(int, int)>();
            Realm r = RealmOf(player);
            if (r == null) return list;
            for (int i = 0; i < r.SmithSlots.Count; i++)
                if (IsExclusiveSlot(i) && r.SmithSlots[i].Picked != 0) list.Add((i, r.SmithSlots[i].Picked));
            return list;
        }
        public static (int, int) ExclusiveSlotRank(int slot)
        {
            // A non-exclusive slot falls back to rank 0, so it reads the first tier and effect
            // entries and never a -1 index.
            int i = Math.Max(0, ExclusiveRank(slot));
            return (ExclusiveSlotTier[i], ExclusiveSlotEffects[i]);
        }
        public static int[] ExclusiveForgeCost(int slot)
        {
            // The factor is rank plus one. For example, rank 1 gives factor 2, so the three
            // non-zero amounts become 200, 160 and 300.
            int factor = Math.Max(0, ExclusiveRank(slot)) + 1;
            return Res.Of(0, 100 * factor, 80 * factor, 150 * factor);
        }
        public static int ExclusiveForgeSeconds(int slot)
        {
            // Rank 0 takes 120 seconds and rank 2 takes 360 seconds. A non-exclusive slot is
            // treated as rank 0.
            return 120 * (Math.Max(0, ExclusiveRank(slot)) + 1);
        }
        public string ForgeExclusive(int player, int slot)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            // Forging needs an exclusive slot that already has its pick. A slot beyond the stored
            // list fails the check the same way.
            if (!IsExclusiveSlot(slot) || slot >= r.SmithSlots.Count || r.SmithSlots[slot].Picked == 0)
                return "pick that exclusive blueprint first";
            // The forge queue holds at most 10 jobs.
            if (r.ForgeJobs.Count >= 10) return "the forge's queue is full (10)";
            int[] cost = ExclusiveForgeCost(slot);
            // Afford returns a message when the realm can't pay. In that case nothing is paid and
            // nothing is queued.
            string afford = Afford(r, cost);
            if (afford != null) return afford;
            // The cost is paid when the job is queued, and the same amounts are kept on the job as
            // Paid.
            Pay(r, cost);
            QueueForge(player, r, new ForgeJob { Kind = ForgeJob.Exclusive, Slot = slot, Paid = cost });
            return null;
        }
        public static int ForgeSecondsOf(int entry)
        {
            // Entries from ExclusiveForge to ExclusiveForge+99 carry the slot as the offset. For
            // example, ExclusiveForge+3 means exclusive slot 3.
            if (entry >= ExclusiveForge && entry < ExclusiveForge + 100) return ExclusiveForgeSeconds(entry - ExclusiveForge);
            return GearTable.IsGear(entry) ? GearTable.Seconds(GearTable.Get(entry)) : ForgeSeconds(entry);
        }
        private int ForgeMs(int player, int entry)
        {
            // The QuickStudy value is taken as a percentage off the time. For example, 120 s with
            // a value of 25 gives 120000·75/100 = 90000 ms. The result never drops below 100 ms.
            return Math.Max(100, ForgeSecondsOf(entry) * 1000 * (100 - PolicyValue(player, Policies.QuickStudy)) / 100);
        }
        private void ForgedExclusive(Realm r, int slot)
        {
            // The slot is checked again when the job finishes. A slot that is missing or has no
            // pick yields nothing.
            if (slot < 0 || slot >= r.SmithSlots.Count || r.SmithSlots[slot].Picked == 0) return;
            SmithSlot s = r.SmithSlots[slot];
            // The gear is built from the slot's current pick and its Study, Extra and merge
            // values.
            r.ExclusiveStore.Add(SmithExclusives.Make(s.Picked, s.Study, s.Extra, s.Merge1, s.Merge2));
        }
        private void WriteSmith(System.IO.BinaryWriter w)
        {
            // Null realms are skipped both here and in ReadSmith, so both sides must see the same
            // realms in the same order. Only Picked, Resets and Offer are written for each slot.
            foreach (Realm r in Realms)
            {
                if (r == null) continue;
                w.Write(r.SmithSlots.Count);
                foreach (SmithSlot s in r.SmithSlots) { w.Write(s.Picked); w.Write(s.Resets); IntArray(w, s.Offer); }
                w.Write(r.ExclusiveStore.Count);
                foreach (ExclusiveGear g in r.ExclusiveStore) ExclusiveGear.Write(w, g);
            }
        }
        private void ReadSmith(System.IO.BinaryReader rd)
        {
            foreach (Realm r in Realms)
            {
                if (r == null) continue;
                int n = rd.ReadInt32();
                // Read slots are appended to the realm's existing list, so the list is expected to
                // start empty.
                for (int i = 0; i < n; i++) r.SmithSlots.Add(new SmithSlot { Picked = rd.ReadInt32(), Resets = rd.ReadInt32(),
                    Offer = ReadIntArray(rd) ?? new int[0] });
                n = rd.ReadInt32();
                // A gear entry that reads back as null is dropped after it has been read, so the
                // entries after it stay aligned.
                for (int i = 0; i < n; i++) { ExclusiveGear g = ExclusiveGear.Read(rd); if (g != null) r.ExclusiveStore.Add(g); }
            }
        }
        // Older saves kept studied blueprints loose; each goes into its own slot, in sorted order,
        // up to the first exclusive slot.
        private void ConvertTo25()
        {
            foreach (Realm r in Realms)
            {
                if (r == null) continue;
                // A studied kind is merged into Blueprints and cleared, so it is placed into a
                // slot like the others.
                if (r.StudyKind != 0) { r.Blueprints.Add(r.StudyKind); r.StudyKind = 0; }
                var blueprints = new List<int>(r.Blueprints);
                // The sorted copy makes the order of placement the same on every load. The lowest
                // ids fill the earliest slots.
                blueprints.Sort();
                int i = 0;
                for (int s = 0; s < SmithSlotLevels.Length && i < blueprints.Count; s++)
                {
                    while (r.SmithSlots.Count <= s) r.SmithSlots.Add(new SmithSlot());
                    // Placement stops at the first exclusive slot. For example, if slot 2 is
                    // exclusive and there are four blueprints, slots 0 and 1 get the two lowest
                    // ids and the rest have no slot.
                    if (IsExclusiveSlot(s)) break;
                    r.SmithSlots[s].Picked = blueprints[i];
                    // The offer is set to just the pick, so the slot's pick is still one of its
                    // own offers.
                    r.SmithSlots[s].Offer = new[] { blueprints[i] };
                    i++;
                }
            }
        }

        public WorldArmy SeatCamp(WorldPlayer p, int cell, int heroId, int soldiers, int pawnId)
        {
            // The army gets the next army id, which nextArmyId then moves past.
            var a = new WorldArmy { Id = nextArmyId++, Owner = p.Id, Cell = cell, Hero = HeroLoadout.Default(heroId) };
            PawnDef unit = FreshUnit(pawnId);
            // The same unit definition is added once per soldier. If no unit is found, the army
            // holds only its hero.
            for (int i = 0; i < soldiers && unit != null; i++) a.Troops.Add(unit);
            Armies.Add(a);
            AddVision(p, cell, VisionArmy, 1);
            return a;
        }

        // Bots and the outlaws take the units straight into the army; players get them the usual way.
        public void Grant(WorldArmy a, int pawnId, int count)
        {
            PawnDef unit = FreshUnit(pawnId);
            if (unit == null) return;
            var units = new List<PawnDef>();
            for (int i = 0; i < count; i++) units.Add(unit);
            // Bots and the outlaws get the units straight into Troops. Players' units go through
            // AddUnits.
            if (Players[a.Owner].Bot || IsWild(a.Owner)) { a.Troops.AddRange(units); return; }
            AddUnits(a, units);
        }

        public string CanFound(int player, int cell)
        {
            // A capital index of 0 or more means the village already stands.
            if (Players[player].Capital >= 0) return "your village already stands";
            if (cell < 0 || !Map.Holdable(cell)) return "a village needs good ground";
            if (Owner[cell] >= 0 && Owner[cell] != player) return "this land is someone else's";
            // A cell the player already owns passes. An unowned cell must touch the player's land.
            if (Owner[cell] != player && !Borders(player, cell)) return "found it on your land or next to it";
            return null;
        }

        // The village claims the free cells around it, starts its truce and its threat clock.
        public string Found(int player, int cell)
        {
            string why = CanFound(player, cell);
            if (why != null) return why;
            WorldPlayer p = Players[player];
            p.Capital = cell;
            // The cells are copied before the loop because Claim calls AddVision, which refills
            // the same shared list that Map.Around has just filled.
            Map.Around(cell, StartReach, around);
            foreach (int c in new List<int>(around))
                if (Owner[c] < 0 || Owner[c] == player) Claim(p, c);
            AddVision(p, cell, VisionCapital, 1);
            FoundRealm(p);
            p.TruceUntilMs = TimeMs + CapitalTruceMs;
            // The first threat is scheduled ThreatFirstMs after founding.
            ScheduleThreat(player, TimeMs + ThreatFirstMs);
            return null;
        }

        // Whether one of the cell's neighbours is the player's own.
        public bool Borders(int player, int cell)
        {
            // All six directions are checked. A negative neighbour means off the map and is
            // ignored.
            for (int d = 0; d < 6; d++) { int n = Map.Neighbor(cell, d); if (n >= 0 && Owner[n] == player) return true; }
            return false;
        }

        // A cell passes to a player: the old ruler loses it and its sight, the new one gains both.
        internal void Claim(WorldPlayer p, int cell)
        {
            int was = Owner[cell];
            // Claiming a cell the player already owns does nothing, so tiles and sight are never
            // counted twice.
            if (was == p.Id) return;
            // The previous owner loses one tile and one level of land sight over the cell.
            if (was >= 0) { Players[was].Tiles--; AddVision(Players[was], cell, VisionLand, -1); }
            Owner[cell] = p.Id;
            p.Tiles++;
            AddVision(p, cell, VisionLand, 1);
            // The cell is recorded as changed, and the owned-cell cache is reset so it is rebuilt
            // on the next use.
            OwnerChanges.Add(cell);
            ownedCache = null;
        }

        // A capital set down for a player without one (a fall or a new start): the free cells round
        // it are claimed, the realm begins again from its Village Hall, and the truce starts.
        private void PlaceCapital(WorldPlayer p, int cell)
        {
            // This works like Found but skips CanFound and schedules no new threat.
            p.Capital = cell;
            Map.Around(cell, StartReach, around);
            // The list is copied because Claim's vision update refills the shared list.
            foreach (int c in new List<int>(around))
                if (Owner[c] < 0 || Owner[c] == p.Id) Claim(p, c);
            AddVision(p, cell, VisionCapital, 1);
            FoundRealm(p);
            p.TruceUntilMs = TimeMs + CapitalTruceMs;
        }

        // Sight over the cells within r of a cell, added (+1) or taken back (-1). A cell seen for
        // the first time is marked seen; for the watching player every change of fog is recorded.
        public void AddVision(WorldPlayer p, int cell, int r, int delta)
        {
            // This fills the shared list, so any caller that is itself iterating around must work
            // on a copy.
            Map.Around(cell, r, around);
            foreach (int c in around)
            {
                bool saw = p.Seeing[c] > 0;
                // Seeing counts overlapping sources. For example, two armies watching a cell give
                // 2, and when one leaves the cell stays visible at 1.
                p.Seeing[c] = (short)(p.Seeing[c] + delta);
                // Fog changes only when the count crosses zero in either direction.
                bool fog = saw != (p.Seeing[c] > 0);
                // Seen is only ever set to 1 here and never cleared, and the first sight of a cell
                // always counts as a fog change.
                if (p.Seeing[c] > 0 && p.Seen[c] == 0) { p.Seen[c] = 1; fog = true; }
                // Fog changes are recorded only for the watching player.
                if (fog && p.Id == Watcher) FogChanges.Add(c);
            }
        }

        // Whether a player sees a cell now (not only saw it once).
        public bool Sees(int player, int cell) => Players[player].Seeing[cell] > 0;

        // A save from before sight was kept: every player's sight is worked out again from their
        // land, capital and armies, and the camps set against them.
        private void RebuildVision()
        {
            // Only Seeing is cleared. Seen keeps the cells each player has ever seen.
            foreach (WorldPlayer p in Players) Array.Clear(p.Seeing, 0, p.Seeing.Length);
            for (int c = 0; c < Owner.Length; c++) if (Owner[c] >= 0) AddVision(Players[Owner[c]], c, VisionLand, 1);
            foreach (WorldPlayer p in Players) if (p.Capital >= 0) AddVision(p, p.Capital, VisionCapital, 1);
            foreach (WorldArmy a in Armies) AddVision(Players[a.Owner], a.Cell, VisionArmy, 1);
            // Camps whose target isn't a valid player index give no sight.
            foreach (ThreatCamp c in Camps) if (c.Target >= 0 && c.Target < Players.Count) AddVision(Players[c.Target], c.Cell, CampSight, 1);
        }

        // The realm that holds the outlaws' armies.
        public int Wilds { get { return wilds; } }

        public int Outlaws()
        {
            return EnsureWilds();
        }

        /// <summary>
        /// The player &gt;= 0 check keeps a negative id from matching wilds while the outlaws don't
        /// exist yet.
        /// </summary>
        public bool IsWild(int player) { return player >= 0 && player == wilds; }

        public ThreatCamp CampAt(int cell)
        {
            foreach (ThreatCamp c in Camps) if (c.Cell == cell) return c;
            return null;
        }
        public ThreatCamp ShipAt(int cell)
        {
            foreach (ThreatCamp c in Camps) if (c.Ship == cell) return c;
            return null;
        }
        public ThreatCamp CampOfRaid(WorldArmy a)
        {
            foreach (ThreatCamp c in Camps) if (ReferenceEquals(c.Raid, a)) return c;
            return null;
        }
        public int RaidedAgoMs(int player)
        {
            long t;
            // A player who has never been raided gets int.MaxValue, and long gaps are clamped to
            // the same value.
            return lastRaidMs.TryGetValue(player, out t) ? (int)Math.Min(int.MaxValue, TimeMs - t) : int.MaxValue;
        }

        public long NextThreatMs(int player)
        {
            long t;
            // The result is -1 when no threat is scheduled for the player.
            return nextThreatMs.TryGetValue(player, out t) ? t : -1;
        }
        public void ScheduleThreat(int player, long atMs) { nextThreatMs[player] = atMs; }

        int EnsureWilds()
        {
            // The outlaw player is created on first use and reused after that.
            if (wilds >= 0) return wilds;
            wilds = AddPlayer("Outlaws", true).Id;
            return wilds;
        }

        // The clock: a new camp per realm every period, up to the cap of live camps; lairs don't count.
        void TickThreats()
        {
            // The list of camp changes covers only the current tick, so it is cleared even when
            // threats are off.
            CampChanges.Clear();
            if (!Threats) return;
            foreach (WorldPlayer p in Players)
            {
                if (p.Bot || p.Capital < 0 || RealmOf(p.Id) == null) continue;
                long next;
                // A player seen here for the first time gets a schedule and no camp on this tick.
                if (!nextThreatMs.TryGetValue(p.Id, out next)) { nextThreatMs[p.Id] = TimeMs + ThreatFirstMs; continue; }
                if (TimeMs < next) continue;
                // The next period is scheduled even when the cap blocks the spawn, so a blocked
                // realm waits a full period before trying again.
                nextThreatMs[p.Id] = TimeMs + ThreatEveryMs;
                int live = 0;
                // Lairs are not counted against MaxCamps.
                foreach (ThreatCamp c in Camps) if (c.Target == p.Id && c.Kind != ThreatCamp.Lair) live++;
                if (live < MaxCamps) Spawn(p.Id);
            }
            // From minute ten, every quarter hour, a realm without a lair gets one.
            if (TimeMs >= LairFirstMs && TimeMs % LairEveryMs < TickMs)
                foreach (WorldPlayer p in Players)
                    if (!p.Bot && p.Capital >= 0 && RealmOf(p.Id) != null
                        && !Camps.Exists(c => c.Target == p.Id && c.Kind == ThreatCamp.Lair))
                        SpawnLair(p.Id);
            for (int i = Camps.Count - 1; i >= 0; i--)
            {
                ThreatCamp c = Camps[i];
                // A raid army that no longer exists frees its camp to send another raid.
                if (c.Raid != null && !Armies.Contains(c.Raid)) { c.Raid = null; c.RaidTarget = -1; }
                // Lairs never raid. Other camps raid only when idle, when the time has come and
                // when no battle holds their cell.
                if (c.Kind != ThreatCamp.Lair && c.Raid == null && TimeMs >= c.NextRaidMs && BattleAt(c.Cell) == null) SendRaid(c);
            }
        }

        // A camp two to eight steps from the realm's nearest holding, on free ground with nothing owned
        // and no camp beside it: robbers on land, pirates on a cell by the sea or a lake. Cells right at
        // the border (two steps) are preferred when there are any.
        public ThreatCamp Spawn(int player, int kind = 0)
        {
            WorldPlayer p = Players[player];
            // The owned cells are copied into a list because the loop below goes over them many
            // times.
            var own = new List<int>(OwnedCells(player));
            // A player with no land gets no camp.
            if (own.Count == 0) return null;
            int reach = 0;
            // The reach is the distance from the capital to the player's farthest holding.
            foreach (int h in own) reach = Math.Max(reach, Map.Distance(h, p.Capital));
            var near = new List<int>();
            // The search radius is the reach plus 6, capped at 24. For example, a reach of 5
            // searches 11 cells out.
            Map.Around(p.Capital, Math.Min(reach + 6, 24), near);
            var land = new List<int>();
            var coast = new List<(int camp, int ship)>();
            var closeForest = new List<int>();
            var closeOpen = new List<int>();
            var closeCoast = new List<(int camp, int ship)>();
            foreach (int c in near)
            {
                if (Owner[c] >= 0 || !Map.Holdable(c)) continue;
                if (CampAt(c) != null) continue;
                if (StoryGarrisons.ContainsKey(c)) continue;
                if (BattleAt(c) != null) continue;
                bool taken = false;
                foreach (WorldArmy a in Armies) if (a.Cell == c || a.Target == c) { taken = true; break; }
                if (taken) continue;
                int gap = int.MaxValue;
                // The gap is the distance to the nearest holding. The search stops early once the
                // gap is below 2, since such a cell is rejected anyway.
                foreach (int h in own) { gap = Math.Min(gap, Map.Distance(h, c)); if (gap < 2) break; }
                if (gap < 2 || gap > 8) continue;
                bool ring = true;
                // Every neighbour must be off the map or unowned and free of camps.
                for (int d = 0; d < 6 && ring; d++) { int n = Map.Neighbor(c, d); ring = n < 0 || (Owner[n] < 0 && CampAt(n) == null); }
                if (!ring) continue;
                bool close = gap == 2;
                // Forest within six steps is a land candidate. Open ground is used only at the
                // two-step border.
                if (Map.Type[c] == Land.Wood && gap <= 6)
                    (close ? closeForest : land).Add(c);
                else if (close)
                    closeOpen.Add(c);
                // A cell next to sea or lake water pairs with the first such water cell that has
                // no ship, and it is added as a coast candidate.
                for (int d = 0; d < 6; d++)
                {
                    int w = Map.Neighbor(c, d);
                    if (w >= 0 && (Map.Type[w] == Land.Sea || Map.Type[w] == Land.Lake)
                        && ShipAt(w) == null) { (close ? closeCoast : coast).Add((c, w)); break; }
                }
            }
            // When close cells exist, only close cells are used. Close land with no close coast
            // empties the coast list, so pirates aren't chosen.
            if (closeCoast.Count > 0) coast = closeCoast;
            else if (closeForest.Count + closeOpen.Count > 0) coast.Clear();
            if (closeForest.Count > 0) land = closeForest;
            else if (closeOpen.Count > 0) land = closeOpen;
            // Without a requested kind, pirates are chosen when there is coast and either no land
            // or a coin flip of 0.
            if (kind == 0) kind = coast.Count > 0 && (land.Count == 0 || Rand(2) == 0) ? ThreatCamp.Pirates : ThreatCamp.Robbers;
            int camp;
            int ship = -1;
            if (kind == ThreatCamp.Pirates && coast.Count > 0)
            {
                (int c, int w) = coast[Rand(coast.Count)];
                camp = c; ship = w;
            }
            else if (land.Count > 0) { camp = land[Rand(land.Count)]; kind = ThreatCamp.Robbers; }
            else return null;
            campsBeaten.TryGetValue(player, out int beaten);
            Realm r = RealmOf(player);
            // For example, 3 camps beaten and stage 2 give 1 + 1 + 1 = 3. The level never exceeds
            // 5.
            int level = Math.Min(5, 1 + beaten / 2 + (r != null ? StageOf(r.HallLevel) - 1 : 0));
            var t = new ThreatCamp { Id = nextCampId++, Cell = camp, Kind = kind, Target = player,
                Level = level, Ship = ship, NextRaidMs = TimeMs + FirstRaidMs };
            int[] band = kind == ThreatCamp.Pirates ? PirateBand : RobberBand;
            int soldiers = BandSize(level);
            // The band cycles through the table. If PawnTable.Old returns null, the level-1 pawn
            // is used instead.
            for (int i = 0; i < soldiers; i++) t.Band.Add(PawnTable.Old(band[i % band.Length], Math.Min(level, 5)) ?? PawnTable.Get(band[i % band.Length], 1));
            Camps.Add(t);
            CampChanges.Add(camp);
            if (ship >= 0) CampChanges.Add(ship);
            AddVision(p, camp, CampSight, 1);                // its eyes see it straight away
            // The report names the place.
            string at = "(" + Map.Col(camp) + ", " + Map.Row(camp) + ")";
            Reports.Add(new BattleReport { Cell = camp, WinnerPlayer = -1, Threat = true, Players = new[] { player },
                Text = kind == ThreatCamp.Pirates ? "Pirates have landed on the " + (Map.Type[ship] == Land.Lake ? "lake shore" : "coast") + " at " + at + "! They will raid your land."
                    : "Robbers have made camp in the forest at " + at + "! They will raid your land." });
            return t;
        }

        /// <summary>
        /// Level 1 gives a band of 6 and level 5 gives a band of 18.
        /// </summary>
        public static int BandSize(int level) { return 3 + 3 * level; }

        // A raid: half the camp marches on the realm's nearest holding, preferring ones with a building.
        void SendRaid(ThreatCamp camp)
        {
            // Raid or not, the camp waits a full period before trying again.
            camp.NextRaidMs = TimeMs + RaidEveryMs;
            WorldPlayer to = Players[camp.Target];
            // Without a capital or with fewer than three soldiers there is no raid, but the timer
            // has already been reset.
            if (to.Capital < 0 || camp.Band.Count < 3) return;
            int target = -1;
            int best = int.MaxValue;
            foreach (int c in OwnedCells(camp.Target))
            {
                // The capital and cells already under battle are never targets.
                if (c == to.Capital || BattleAt(c) != null) continue;
                // A ready wall keeps its section: raiders pass it by.
                if (Buildings != null && Buildings[c].Type == Walls && Ready(c)) continue;
                // Each step counts 10 and a building takes 15 off. For example, a building 4 steps
                // away scores 25 and beats a bare cell 3 steps away at 30.
                int value = Map.Distance(c, camp.Cell) * 10 - (Buildings != null && Buildings[c].Type != 0 ? 15 : 0);
                if (value < best) { best = value; target = c; }
            }
            // If every holding is excluded, no raid is sent.
            if (target < 0) return;
            // The raid takes half the band, at least 3. For example, a band of 12 sends 6 and a
            // band of 5 sends 3. The check above keeps the band large enough.
            int size = Math.Max(3, camp.Band.Count / 2);
            var a = new WorldArmy { Id = nextArmyId++, Owner = EnsureWilds(), Cell = camp.Cell };
            for (int i = 0; i < size; i++)
            {
                // Soldiers are taken from the end of the band.
                a.Troops.Add(camp.Band[camp.Band.Count - 1]);
                camp.Band.RemoveAt(camp.Band.Count - 1);
            }
            Armies.Add(a);
            AddVision(Players[a.Owner], a.Cell, VisionArmy, 1);
            // Send returns a message when it fails. In that case the army is undone: its troops go
            // back, its sight is removed and it is dropped from Armies.
            if (Send(a, target) != null)
            {
                // no road to it: the band goes back into the camp
                camp.Band.AddRange(a.Troops);
                AddVision(Players[a.Owner], a.Cell, VisionArmy, -1);
                Armies.Remove(a);
                return;
            }
            camp.Raid = a;
            camp.RaidTarget = target;
            // The report names the building when there is one, otherwise the land type.
            string what = Buildings == null || Buildings[target].Type == 0 ? Land.Name(Map.Type[target]) : DefOf(Buildings[target].Type)?.Name ?? "land";
            Reports.Add(new BattleReport { Cell = target, WinnerPlayer = -1, Threat = true, Players = new[] { camp.Target },
                Text = camp.Name + " (" + size + ") are coming for your " + what + " at (" + Map.Col(target) + ", " + Map.Row(target) + ")! An army there will stop them." });
        }

        // A raider reaching a cell: home folds it back into its camp; elsewhere it joins a battle,
        // fights a wall or the armies standing there, or strikes.
        void RaiderArrives(WorldArmy a, int from)
        {
            ThreatCamp camp = CampOfRaid(a);
            // A raider with no camp, or one back on its camp cell, is folded away, and its troops
            // rejoin the camp if the camp exists.
            if (camp == null || a.Cell == camp.Cell)
            {
                if (camp != null) { camp.Band.AddRange(a.Troops); camp.Raid = null; camp.RaidTarget = -1; }
                AddVision(Players[a.Owner], a.Cell, VisionArmy, -1);
                Armies.Remove(a);
                return;
            }
            WorldBattle wb = BattleAt(a.Cell);
            // A battle on the cell takes the raider in.
            if (wb != null) { Join(wb, a, from); return; }
            // WallFight returns true when it took over the arrival.
            if (WallFight(a, from)) return;
            List<WorldArmy> foes = Hostile(a, a.Cell);
            if (foes.Count > 0) { Open(a.Cell, a, from, foes, new List<PawnDef>()); return; }
            // The raider strikes only when there is no battle, no wall fight and no hostile army
            // on the cell.
            Strike(camp, a);
        }

        // The raid takes villagers and a share of food and gold back to the camp, then heads home.
        void Strike(ThreatCamp camp, WorldArmy a)
        {
            int cell = a.Cell;
            Realm r = RealmOf(camp.Target);
            int captives = 0;
            var lost = new int[Res.Count];
            // Losses happen only on ground the target still owns. Elsewhere the report says little
            // was found.
            if (r != null && Owner[cell] == camp.Target)
            {
                // For example, level 3 with a population of 10 takes 4. A population of 2 takes 1,
                // because at least one villager is always left.
                captives = Math.Max(0, Math.Min(1 + camp.Level, r.Population - 1));
                int tribute = PolicyValue(camp.Target, Policies.Watchmen);
                // A Watchmen value of 10 or more halves the captives, 7 to 9 quarters them, and 1
                // to 6 leaves none.
                if (tribute > 0) captives = tribute >= 10 ? captives / 2 : tribute >= 7 ? captives / 4 : 0;
                r.Population -= captives;
                camp.Captives += captives;
                foreach (int res in new[] { Res.Food, Res.Gold })          // food and gold
                {
                    // Watchmen also sets the share taken, and 15% is used when it is 0. For
                    // example, 40000 food at 15% loses 6000.
                    long amount = r.Stock[res] * (tribute > 0 ? tribute : 15) / 100L;
                    r.Stock[res] -= amount;
                    camp.Loot[res] += amount;
                    // The report shows the amount divided by 1000.
                    lost[res] = (int)(amount / 1000L);
                }
                lastRaidMs[camp.Target] = TimeMs;
            }
            string at = "(" + Map.Col(cell) + ", " + Map.Row(cell) + ")";
            Reports.Add(new BattleReport { Cell = cell, WinnerPlayer = -1, Threat = true, Players = new[] { camp.Target },
                Text = captives > 0 || lost[Res.Food] + lost[Res.Gold] > 0
                    ? camp.Name + " raided " + at + ": " + captives + " villager" + (captives == 1 ? "" : "s") + ", " + lost[Res.Food] + " food and " + lost[Res.Gold] + " gold taken. Beat their " + camp.Place + " to free them."
                    : camp.Name + " raided " + at + " but found little." });
            // If the way home fails, the troops fold straight back into the camp and the army is
            // removed.
            if (Send(a, camp.Cell) != null)
            {
                camp.Band.AddRange(a.Troops);
                camp.Raid = null;
                AddVision(Players[a.Owner], a.Cell, VisionArmy, -1);
                Armies.Remove(a);
            }
            // RaidTarget is cleared either way. Raid stays set while the army marches home.
            camp.RaidTarget = -1;
        }

        // Raiders left standing on the realm's ground after a battle strike; a camp beaten in its own
        // garrison battle is freed.
        void ThreatsAfterBattle(WorldBattle wb, int winner, ref string text)
        {
            foreach (WorldArmy a in wb.Sides.Values)
            {
                // Only living, standing outlaw armies that still exist are checked.
                if (!IsWild(a.Owner) || a.Size == 0 || !Armies.Contains(a) || a.Marching) continue;
                ThreatCamp camp = CampOfRaid(a);
                // Only raiders away from their camp and on the target's own land strike.
                if (camp == null || a.Cell == camp.Cell || Owner[a.Cell] != camp.Target) continue;
                Strike(camp, a);
            }
            ThreatCamp lair = CampAt(wb.Cell);
            // A lair is freed only after its garrison battle is won by someone other than the
            // outlaws.
            if (lair == null || !wb.Garrison || winner < 0 || IsWild(winner)) return;
            text = Free(lair, winner);
        }
    }
}
