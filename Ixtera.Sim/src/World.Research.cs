/*
 * Runs a realm's progression: Barracks job slots that deal three jobs to pick from, timed research
 * paid in knowledge, recruit kinds and their costs, era advancement, and the Blacksmith's forge
 * queue of pieces, restudies, rerolls and merges. Nearly all state sits on each Realm, such as
 * JobSlots, SmithSlots, ForgeJobs, Techs and Stock. Commands follow one pattern: a Can method
 * returns a reason string or null, and the matching action calls it first and only then pays and
 * queues. The forge queue runs one job at a time, and only its head has a ready time. The Write
 * and Read pairs must walk the same non-null realms in the same order, and the Convert methods
 * bring older saves up to the current fields.
 */
using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    public sealed partial class World
    {
        /// <summary>
        /// Returns null on success or a message for the player. A pick of 0 deals the slot's jobs,
        /// and any other pick chooses one of the dealt jobs. Checks run in order: realm, Barracks
        /// built, slot index in range, slot open at this Barracks level, and slot is the next one
        /// still without a job.
        /// </summary>
        public string JobSlotCommand(int player, int slot, int pick, int paid)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            int barracks = BarracksLevel(player);
            if (barracks == 0) return "build a Barracks first";
            if (slot < 0 || slot >= JobSlotLevels.Length) return "no such slot";
            // JobSlotsOpenAt counts the slot levels already reached, so any index at or past that
            // count is still closed; the message gives the level listed for this slot.
            if (slot >= JobSlotsOpenAt(barracks)) return $"that slot opens at Barracks level {JobSlotLevels[slot]}";
            // Only the next unfilled slot takes commands, so slots fill strictly in order. An
            // earlier slot that is filled reports that it has its job, and a later slot asks for
            // the earlier one first.
            if (NextJobSlot(player) != slot)
            {
                if (slot < r.JobSlots.Count && r.JobSlots[slot].Picked != 0) return "that slot has its job";
                return "pick in the slot before first";
            }
            while (r.JobSlots.Count <= slot) r.JobSlots.Add(new SmithSlot());
            SmithSlot s = r.JobSlots[slot];
            // Dealing: Resets counts every deal made here, not only repeats. The first deal
            // through this command is free, and each later one needs paid to be 1.
            if (pick == 0)
            {
                if (s.Resets > 0 && paid != 1) return $"a reset costs {JobResetCoins} Coins";
                s.Resets++;
                // The deal at TickJobs leaves Resets at 0, so after an automatic deal the player's
                // first deal here is still free.
                s.Offer = DealJobs(player, slot);
                return null;
            }
            // The pick must appear in the dealt offer; with an empty offer, every nonzero pick is
            // refused.
            if (System.Array.IndexOf(s.Offer, pick) < 0) return "that isn't one of the three";
            // A nonzero Picked makes NextJobSlot move past this slot. Adding to Unlocked without
            // duplicates also drops the job from every later DealJobs pool.
            s.Picked = pick;
            if (!r.Unlocked.Contains(pick)) r.Unlocked.Add(pick);
            return null;
        }

        // Whether dealing a job slot again costs Coins: every deal after its first.
        public bool JobResetIsPaid(int player, int slot)
        {
            Realm r = RealmOf(player);
            // True once the slot has been dealt at least once; slots not yet in the list count as
            // unpaid.
            return r != null && slot >= 0 && slot < r.JobSlots.Count && r.JobSlots[slot].Resets > 0;
        }

        // How many job slots are open at a Barracks level.
        public static int JobSlotsOpenAt(int level)
        {
            int n = 0;
            // Counts every level reached, without stopping at the first miss. With levels {1, 3,
            // 5} and a Barracks at level 4, n is 2.
            for (int i = 0; i < JobSlotLevels.Length; i++) if (level >= JobSlotLevels[i]) n++;
            return n;
        }

        // What a job slot deals: slots 1 and 3 melee jobs, slots 2 and 4 ranged jobs, the rest any job.
        public static int JobSlotKind(int slot)
        {
            // Takes a zero-based slot index: indexes 0 and 2 map to MeleeJobs, 1 and 3 to
            // RangedJobs, and every other index to AnyJobs.
            return slot == 0 || slot == 2 ? MeleeJobs : slot == 1 || slot == 3 ? RangedJobs : AnyJobs;
        }

        // The first open job slot without a job, or -1 when every open slot has one.
        public int NextJobSlot(int player)
        {
            Realm r = RealmOf(player);
            if (r == null) return -1;
            int open = JobSlotsOpenAt(BarracksLevel(player));
            // A slot index past the end of JobSlots has no entry yet, so it counts as having no
            // job.
            for (int i = 0; i < open; i++) if (i >= r.JobSlots.Count || r.JobSlots[i].Picked == 0) return i;
            return -1;
        }

        // The next open job slot has its three jobs dealt while it has none, as the Blacksmith's slots do.
        private void TickJobs(int player, Realm r)
        {
            // Bot realms are skipped, so only players' slots are dealt here.
            if (Players[player].Bot) return;
            int i = NextJobSlot(player);
            if (i < 0) return;
            while (r.JobSlots.Count <= i) r.JobSlots.Add(new SmithSlot());
            // Offer is empty only on a slot that has never been dealt. A dealt but unpicked slot
            // keeps its offer, so this never redeals.
            if (r.JobSlots[i].Offer.Length == 0) r.JobSlots[i].Offer = DealJobs(player, i);
        }

        // Up to three jobs of the slot's kind, drawn at random among those the realm doesn't have;
        // a job that needs research is dealt only once it is researched.
        private int[] DealJobs(int player, int slot)
        {
            Realm r = RealmOf(player);
            int kind = JobSlotKind(slot);
            var pool = new List<int>();
            foreach (int basic in Jobs.Basics)
            {
                // The Barbarian (31xx) and Knight (32xx) lines fight up close; Rangers and Mages from afar.
                bool melee = basic / 100 == 31 || basic / 100 == 32;
                // AnyJobs passes both tests. MeleeJobs keeps only the 31xx and 32xx lines, and
                // RangedJobs keeps all the others.
                if ((kind == MeleeJobs && !melee) || (kind == RangedJobs && melee)) continue;
                foreach (int job in Jobs.JobsOf(basic))
                    if (!r.Unlocked.Contains(job) && (Jobs.TechFor(job) == 0 || HasTech(player, Jobs.TechFor(job)))) pool.Add(job);
            }
            return DealThree(pool);
        }

        // The drill yard's save: job slots, the drill queue and its timer.
        private void WriteDrill(System.IO.BinaryWriter w)
        {
            // Per realm: the job slot count, then each slot's Picked, Resets and Offer, then the
            // drill queue count and its orders, then the ready time. ReadDrill reads the fields
            // back in exactly this order.
            foreach (Realm r in Realms) if (r != null)
            {
                w.Write(r.JobSlots.Count);
                foreach (SmithSlot s in r.JobSlots) { w.Write(s.Picked); w.Write(s.Resets); IntArray(w, s.Offer); }
                w.Write(r.DrillQueue.Count);
                foreach (DrillOrder d in r.DrillQueue) { w.Write(d.Army); w.Write(d.Unit); w.Write(d.Kind); w.Write(d.Level); w.Write(d.Job); IntArray(w, d.Paid); }
                w.Write(r.DrillReadyMs);
            }
        }
        private void ReadDrill(System.IO.BinaryReader rd)
        {
            foreach (Realm r in Realms) if (r != null)
            {
                // Slots and orders are appended, so JobSlots and DrillQueue must be empty before
                // reading. A null array from ReadIntArray becomes an empty array.
                int n = rd.ReadInt32();
                for (int i = 0; i < n; i++) r.JobSlots.Add(new SmithSlot { Picked = rd.ReadInt32(), Resets = rd.ReadInt32(), Offer = ReadIntArray(rd) ?? new int[0] });
                n = rd.ReadInt32();
                for (int i = 0; i < n; i++) r.DrillQueue.Add(new DrillOrder { Army = rd.ReadInt32(), Unit = rd.ReadInt32(), Kind = rd.ReadInt32(), Level = rd.ReadInt32(), Job = rd.ReadInt32(), Paid = ReadIntArray(rd) ?? new int[0] });
                r.DrillReadyMs = ReadTime(rd);
            }
        }

        // A save from before the drills: drilling under way is dropped, an unlock under way counts
        // as done, and each unlocked kind becomes a picked job slot.
        private void ConvertTo26()
        {
            foreach (Realm r in Realms) if (r != null)
            {
                // Drilling in progress is dropped with no refund.
                r.Drilling.Clear();
                if (r.Unlocking != 0) { if (!r.Unlocked.Contains(r.Unlocking)) r.Unlocked.Add(r.Unlocking); r.Unlocking = 0; }
                // Only the first JobSlotLevels.Length unlocked jobs get slots. Any unlocked jobs
                // past that stay unlocked but have no slot. Each offer holds just the picked job,
                // so Picked always lies within Offer.
                for (int i = 0; i < r.Unlocked.Count && i < JobSlotLevels.Length; i++)
                    r.JobSlots.Add(new SmithSlot { Picked = r.Unlocked[i], Offer = new[] { r.Unlocked[i] } });
            }
        }

        public int StorageOf(Realm r)
        {
            // The base is the Hall table value times the Era table value. HiddenProwess then adds
            // b percent with integer division: a base of 2000 with b = 25 gives 2000 * 125 / 100 =
            // 2500.
            int levels = HallStorage[r.HallLevel] * EraStorage[r.Era];
            int b = PolicyValue(Realms.IndexOf(r), Policies.HiddenProwess);
            return b > 0 ? levels * (100 + b) / 100 : levels;
        }

        public int EraOf(int player)
        {
            // A player with no realm counts as era 1.
            return RealmOf(player)?.Era ?? 1;
        }

        public bool ByWater(int cell)
        {
            // Checks all six neighbour directions. A negative neighbour (off the map) is skipped,
            // and the first Sea or Lake neighbour returns true.
            for (int dir = 0; dir < 6; dir++)
            {
                int n = Map.Neighbor(cell, dir);
                if (n >= 0 && (Map.Type[n] == Land.Sea || Map.Type[n] == Land.Lake)) return true;
            }
            return false;
        }

        public static TechDef TechOf(int id)
        {
            // Linear search by Id; returns null for an unknown id.
            foreach (TechDef d in TechDefs) if (d.Id == id) return d;
            return null;
        }

        public bool HasTech(int player, int tech)
        {
            Realm r = RealmOf(player);
            // Techs is a 64-bit mask with the tech id used as the bit index, so ids must fall
            // between 0 and 63.
            return r != null && (r.Techs & (1L << tech)) != 0;
        }

        // Techs that wait for every other tech of their era.
        private static bool IsGreatTech(TechDef t)
        {
            return t.Id == Tech.Cathedrals || t.Id == Tech.PrintingPress || t.Id == Tech.Railways || t.Id == Tech.Starship;
        }

        // Why an idea cannot be started yet, or null when it can.
        public string CanResearch(int player, int tech)
        {
            // Checks run in order: unknown tech, already known, era not reached, scholars busy
            // (one research at a time), a great tech missing another tech of its era, then
            // knowledge short. Only the first failing check is reported.
            Realm r = RealmOf(player);
            TechDef d = TechOf(tech);
            if (r == null || d == null) return "unknown research";
            if (HasTech(player, tech)) return "already known";
            if (d.Era > r.Era) return $"it comes with the {EraNames[d.Era]}";
            if (r.Researching != 0) return $"your scholars are busy with {TechOf(r.Researching).Name}";
            if (IsGreatTech(d))
                foreach (TechDef other in TechDefs)
                    if (other.Era == d.Era && other.Id != d.Id && !HasTech(player, other.Id))
                        return $"research {other.Name} first";
            if (r.Amount(Res.Knowledge) < d.Knowledge)
                return $"needs {d.Knowledge - r.Amount(Res.Knowledge)} more knowledge";
            return null;
        }

        public string StartResearch(int player, int tech)
        {
            string why = CanResearch(player, tech);
            if (why != null) return why;
            Realm r = RealmOf(player);
            TechDef d = TechOf(tech);
            // Knowledge is taken from Stock at 1000 per point. The cast to long comes before the
            // multiply, so the product is done in 64 bits.
            r.Stock[Res.Knowledge] -= (long)d.Knowledge * 1000;
            r.Researching = tech;
            // The ScholarsPatronage percent cuts the duration: 300 seconds with a value of 20
            // gives 300 * 1000 * 80 / 100 = 240000 ms from now.
            r.ResearchReadyMs = TimeMs + d.Seconds * 1000 * (100 - PolicyValue(player, Policies.ScholarsPatronage)) / 100;
            return null;
        }

        private void Research(int pi, Realm r)
        {
            // Finishes only when the clock reaches the ready time. It then sets the tech's bit and
            // frees the scholars for the next StartResearch.
            if (r.Researching == 0 || TimeMs < r.ResearchReadyMs) return;
            r.Techs |= 1L << r.Researching;
            r.Researching = 0;
        }

        public int RecruitKind(int player, int line)
        {
            // Lines inside RecruitKinds map straight to their base kind; later lines go to
            // EraKind, which gives -1 unless a held tech lists them.
            return line < RecruitKinds.Length ? RecruitKinds[line] : EraKind(player, line);
        }

        // The troop a line becomes with the techs the realm holds.
        public int EraKind(int player, int line)
        {
            int kind = line < RecruitKinds.Length ? RecruitKinds[line] : -1;
            // Troops holds pairs of line and kind. Every held tech that lists the line overwrites
            // kind, so the last match in TechDefs order wins.
            foreach (TechDef d in TechDefs)
                if (HasTech(player, d.Id))
                    for (int i = 0; i + 1 < d.Troops.Length; i += 2)
                        if (d.Troops[i] == line) kind = d.Troops[i + 1];
            return kind;
        }

        public bool Recruitable(int player, int kind)
        {
            // Machines only need to be researched. Every other kind must be a job the realm has
            // unlocked, and its tech must be held if it needs one.
            if (PawnTable.Get(kind, 0)?.Type == PawnType.Machine) return Researched(player, kind);
            Realm r = RealmOf(player);
            return Jobs.IsJob(kind) && r != null && r.Unlocked.Contains(kind) && (Jobs.TechFor(kind) == 0 || HasTech(player, Jobs.TechFor(kind)));
        }

        public bool Researched(int player, int kind)
        {
            // Base recruit kinds always count. Any other kind must be the second entry of a pair
            // in a held tech's Troops.
            if (Array.IndexOf(RecruitKinds, kind) >= 0) return true;
            foreach (TechDef d in TechDefs)
                if (HasTech(player, d.Id))
                    for (int i = 1; i < d.Troops.Length; i += 2)
                        if (d.Troops[i] == kind) return true;
            return false;
        }

        public static int KindEra(int kind)
        {
            // Returns the era of the first tech whose Troops yields the kind, and era 1 when none
            // does.
            foreach (TechDef d in TechDefs)
                for (int i = 1; i < d.Troops.Length; i += 2)
                    if (d.Troops[i] == kind) return d.Era;
            return 1;
        }

        public int[] RecruitCost(int player, int kind, int count = 1)
        {
            int era = EraOf(player), kindEra = KindEra(kind);
            // Food and gold grow by 5 and 6 per era past the first. Iron is added from kind era 2
            // (2, 3, then 4); oil from era 4 (2 at era 4, 1 after); crystal from era 5.
            int[] cost = Res.Of(new[] { RecruitFood + 5 * (era - 1), 0, 0, RecruitGold + 6 * (era - 1) });
            if (kindEra >= 2) cost[Res.Iron] = kindEra == 2 ? 2 : kindEra == 3 ? 3 : 4;
            if (kindEra >= 4) cost[Res.Oil] = kindEra == 4 ? 2 : 1;
            if (kindEra >= 5) cost[Res.Crystal] = 1;
            // Machines add 40 wood and 20 stone, plus 10 iron from kind era 3 on.
            if (PawnTable.Get(kind, 1)?.Type == PawnType.Machine)
            {
                cost[Res.Wood] += 40;
                cost[Res.Stone] += 20;
                cost[Res.Iron] += kindEra >= 3 ? 10 : 0;
            }
            // Every entry is scaled by count at the end. For example, a realm in era 3 recruiting
            // two of an era-4 non-machine kind pays (RecruitFood + 10) * 2 food, (RecruitGold +
            // 12) * 2 gold, 8 iron and 4 oil.
            for (int i = 0; i < Res.Count; i++) cost[i] *= count;
            return cost;
        }

        public bool GreatWorkStands(int player)
        {
            return GreatWorkStands(player, EraOf(player));
        }

        public bool GreatWorkStands(int player, int era)
        {
            // Only eras 1 to 5 have a great work. It must be on a cell the player owns, be of that
            // era's type and be Ready.
            if (Buildings == null || era < 1 || era > 5) return false;
            int type = GreatWorkOf[era];
            foreach (int cell in buildingCells)
                if (Owner[cell] == player && Buildings[cell].Type == type && Ready(cell)) return true;
            return false;
        }

        public bool EraDone(int player)
        {
            return EraComplete(player, EraOf(player));
        }

        public bool EraComplete(int player, int era)
        {
            Realm r = RealmOf(player);
            if (r == null) return false;
            // Past eras are complete and future ones are not.
            if (r.Era > era) return true;
            if (r.Era < era) return false;
            // The last era is complete once the colony ship has launched or its great work stands;
            // earlier eras also need Capital stage, population and plots.
            if (era == 5) return r.Launched || GreatWorkStands(player, era);
            return StageOf(r.HallLevel) >= 4 && r.Population >= EraPopulationOf[era] && Players[player].Tiles >= EraPlotsOf[era] && GreatWorkStands(player, era);
        }

        public string CanAdvance(int player)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            // A launch ends advancement for good.
            if (r.Launched) return "the colony ship has already left";
            int era = r.Era;
            if (StageOf(r.HallLevel) < 4) return $"become a Capital first (Village Hall level {CastleLevel})";
            // In era 5 the population and plot checks are skipped, so only the Capital stage and
            // the great work are needed.
            if (era < 5 && r.Population < EraPopulationOf[era]) return $"needs {EraPopulationOf[era]} villagers";
            if (era < 5 && Players[player].Tiles < EraPlotsOf[era]) return $"needs {EraPlotsOf[era]} plots";
            if (!GreatWorkStands(player, era)) return $"build the {DefOf(GreatWorkOf[era]).Name} first";
            return null;
        }

        public string Advance(int player)
        {
            string why = CanAdvance(player);
            if (why != null) return why;
            Realm r = RealmOf(player);
            // Below era 5 an advance raises the era, updates policies and settles all; in era 5 it
            // sets Launched instead.
            if (r.Era < 5)
            {
                r.Era++;
                PoliciesOnNewEra(player);
                SettleAll(player);
            }
            else r.Launched = true;
            // Every building cell the player owns is added to BuildingChanges.
            foreach (int cell in buildingCells)
                if (Owner[cell] == player) BuildingChanges.Add(cell);
            return null;
        }

        public int GemsOf(int player, int gem)
        {
            Realm r = RealmOf(player);
            // Only gem indexes 1 and 2 exist here; any other index reads as 0.
            if (r == null || gem < 1 || gem > 2) return 0;
            return r.Gems[gem];
        }

        public void GiveGem(int player, int gem, int n)
        {
            Realm r = RealmOf(player);
            // Adding a negative n removes gems, and the count is floored at 0.
            if (r != null && gem >= 1 && gem <= 2) r.Gems[gem] = Math.Max(0, r.Gems[gem] + n);
        }

        public Items.Blueprint BlueprintIn(int player, int slot)
        {
            Realm r = RealmOf(player);
            // Exclusive slots return null, so every blueprint-based path treats them as having no
            // normal blueprint.
            if (r == null || slot < 0 || slot >= r.SmithSlots.Count || IsExclusiveSlot(slot)) return null;
            return Items.Get(r.SmithSlots[slot].Picked);
        }

        // The study a slot will have once its queued restudies are done.
        private int StudyQueued(Realm r, int slot)
        {
            int study = slot >= 0 && slot < r.SmithSlots.Count ? r.SmithSlots[slot].Study : 0;
            // Adds one step per queued restudy of the slot, so chained restudies are each priced
            // at their own step. Study 2 with two queued gives 4.
            foreach (ForgeJob j in r.ForgeJobs) if (j.Slot == slot && j.Kind == ForgeJob.Restudy) study++;
            return study;
        }

        public int ForgeTime(int player, int seconds)
        {
            // Two percent cuts apply in turn, each with integer division, and the result is at
            // least 1. 100 seconds with a discount of 10 and QuickStudy 20 gives 100 * 90 / 100 =
            // 90, then 90 * 80 / 100 = 72.
            return Math.Max(1, seconds * (100 - DrillDiscount(SmithLevel(player))) / 100 * (100 - PolicyValue(player, Policies.QuickStudy)) / 100);
        }

        private int JobSeconds(int player, Realm r, ForgeJob j)
        {
            switch (j.Kind)
            {
                case ForgeJob.Restudy:
                    {
                        Items.Blueprint b = BlueprintIn(player, j.Slot);
                        // Extra holds the study step when the job was queued. With no normal
                        // blueprint (an exclusive slot), the time is 120 * (step + 1): step 2
                        // gives 360 seconds before ForgeTime.
                        return ForgeTime(player, b != null ? Items.RestudySeconds(b, Math.Max(0, j.Extra)) : 120 * (Math.Max(0, j.Extra) + 1));
                    }
                case ForgeJob.Exclusive: return ForgeTime(player, ExclusiveForgeSeconds(j.Slot));
                case ForgeJob.Reroll: return ForgeTime(player, 60);
                // A merge takes a flat 10 seconds without going through ForgeTime.
                case ForgeJob.Merge: return 10;
                default:
                    {
                        Items.Blueprint b = BlueprintIn(player, j.Slot);
                        return ForgeTime(player, b != null ? b.Seconds : 10);
                    }
            }
        }

        private void QueueForge(int player, Realm r, ForgeJob j)
        {
            r.ForgeJobs.Add(j);
            // The ready time is set only when the job lands in an empty queue. Otherwise
            // TickForgeJobs or CancelForge sets it when this job reaches the head.
            if (r.ForgeJobs.Count == 1) r.ForgeReadyMs = TimeMs + JobSeconds(player, r, j) * 1000L;
        }

        private string ForgeWhy(int player, Realm r)
        {
            if (SmithLevel(player) == 0) return "build a Blacksmith first";
            if (r.ForgeJobs.Count >= 10) return $"the forge's queue is full ({10})";
            return null;
        }

        public string CanForgePiece(int player, int slot, int count, int gem)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            string why = ForgeWhy(player, r);
            if (why != null) return why;
            Items.Blueprint b = BlueprintIn(player, slot);
            if (b == null) return "pick a blueprint in that slot first";
            // The count must be at least 1 and fit the free room in the queue of 10.
            if (count < 1 || r.ForgeJobs.Count + count > 10) return $"the forge's queue has room for {10 - r.ForgeJobs.Count}";
            if (gem != 0)
            {
                if (count != 1) return "one gem piece at a time";
                // The gem check uses the slot's current study, not any study still queued.
                why = Items.GemWhy(b, r.SmithSlots[slot].Study, gem);
                if (why != null) return why;
                if (r.Gems[gem] <= 0) return $"no {Items.GemNames[gem]} left: they come from raid events, ruins and special events";
            }
            // Up to count pieces come free under ThoroughlyTempered, and only the rest are priced.
            // The clone keeps the blueprint's own Cost unchanged.
            int free = Math.Min(count, FreeLeft(player, Policies.ThoroughlyTempered));
            int[] cost = (int[])b.Cost.Clone();
            for (int i = 0; i < cost.Length; i++) cost[i] *= count - free;
            return Afford(r, cost);
        }

        public string ForgePiece(int player, int slot, int count, int gem)
        {
            string why = CanForgePiece(player, slot, count, gem);
            if (why != null) return why;
            Realm r = RealmOf(player);
            Items.Blueprint b = BlueprintIn(player, slot);
            for (int i = 0; i < count; i++)
            {
                // UseFree is called once per piece, so free pieces record an all-zero Paid. Each
                // job keeps what it paid, plus its gem, so CancelForge can return exactly that.
                int[] paid = UseFree(player, Policies.ThoroughlyTempered) ? new int[Res.Count] : (int[])b.Cost.Clone();
                Pay(r, paid);
                if (gem != 0) r.Gems[gem]--;
                QueueForge(player, r, new ForgeJob { Kind = ForgeJob.Piece, Slot = slot, Gem = gem, Paid = paid });
            }
            return null;
        }

        public string CanRestudy(int player, int slot)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            if (slot < 0 || slot >= SmithSlotLevels.Length) return "no such slot";
            string why = ForgeWhy(player, r);
            if (why != null) return why;
            // The queued study is used so pending restudies count toward the maximum.
            int study = StudyQueued(r, slot);
            // An exclusive slot has no normal blueprint, so it is checked against its pick,
            // SmithExclusives.MaxStudy and ExclusiveRestudyCost.
            if (IsExclusiveSlot(slot))
            {
                if (slot >= r.SmithSlots.Count || r.SmithSlots[slot].Picked == 0) return "pick that exclusive blueprint first";
                if (study >= SmithExclusives.MaxStudy) return $"fully studied ({SmithExclusives.MaxStudy} / {SmithExclusives.MaxStudy})";
                return Afford(r, ExclusiveRestudyCost(study));
            }
            Items.Blueprint b = BlueprintIn(player, slot);
            if (b == null) return "pick a blueprint in that slot first";
            if (study >= Items.MaxStudy) return $"fully studied ({Items.MaxStudy} / {Items.MaxStudy})";
            return Afford(r, Items.RestudyCost(b, study));
        }

        public string RestudyBlueprint(int player, int slot)
        {
            string why = CanRestudy(player, slot);
            if (why != null) return why;
            Realm r = RealmOf(player);
            Items.Blueprint b = BlueprintIn(player, slot);
            int study = StudyQueued(r, slot);
            // BlueprintIn is null for exclusive slots, and that selects the exclusive cost here.
            int[] cost = b != null ? Items.RestudyCost(b, study) : ExclusiveRestudyCost(study);
            Pay(r, cost);
            // Extra records the step this restudy was priced at. When it finishes, Study simply
            // rises by one.
            QueueForge(player, r, new ForgeJob { Kind = ForgeJob.Restudy, Slot = slot, Extra = study, Paid = cost });
            return null;
        }

        public static int[] ExclusiveRestudyCost(int step)
        {
            // The cost grows linearly with the step: step 0 costs {0, 100, 80, 150} and step 2
            // costs {0, 300, 240, 450}.
            return Res.Of(new[] { 0, 100 * (step + 1), 80 * (step + 1), 150 * (step + 1) });
        }

        // A random extra effect, never the one it had.
        private int RollExtra(int had)
        {
            int n = SmithExclusives.Extras.Length;
            // With a previous extra, the draw is among n - 1 values and any draw at or above had
            // shifts up by one, so had is skipped. With had = 2, a draw of 2 becomes 3.
            int pick = Rand(n - (had < 0 ? 0 : 1));
            if (had >= 0 && pick >= had) pick++;
            return pick;
        }

        private void GiveExtras(int player, Realm r)
        {
            // From Blacksmith level 8, each picked exclusive slot whose Extra is still negative
            // (meaning none) gets a first random extra.
            if (SmithLevel(player) < 8) return;
            for (int i = 0; i < r.SmithSlots.Count; i++)
                if (IsExclusiveSlot(i) && r.SmithSlots[i].Picked != 0 && r.SmithSlots[i].Extra < 0)
                    r.SmithSlots[i].Extra = RollExtra(-1);
        }

        public string CanReroll(int player, int slot)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            if (slot < 0 || slot >= SmithSlotLevels.Length) return "no such slot";
            string why = ForgeWhy(player, r);
            if (why != null) return why;
            if (!IsExclusiveSlot(slot) || slot >= r.SmithSlots.Count || r.SmithSlots[slot].Picked == 0) return "pick that exclusive blueprint first";
            if (r.SmithSlots[slot].Extra < 0) return $"its extra effect comes at Blacksmith level {8}";
            // Only one reroll per slot may wait in the queue.
            foreach (ForgeJob j in r.ForgeJobs)
                if (j.Kind == ForgeJob.Reroll && j.Slot == slot) return "a reroll is in the queue already";
            return Afford(r, RerollCost);
        }

        public string RerollExtra(int player, int slot)
        {
            string why = CanReroll(player, slot);
            if (why != null) return why;
            Realm r = RealmOf(player);
            Pay(r, RerollCost);
            // Paid gets its own copy instead of the shared RerollCost array.
            QueueForge(player, r, new ForgeJob { Kind = ForgeJob.Reroll, Slot = slot, Paid = (int[])RerollCost.Clone() });
            return null;
        }

        public string CanMerge(int player, int slot, int from, int which)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            if (slot < 0 || slot >= SmithSlotLevels.Length) return "no such slot";
            string why = ForgeWhy(player, r);
            if (why != null) return why;
            if (!IsExclusiveSlot(slot) || slot >= r.SmithSlots.Count || r.SmithSlots[slot].Picked == 0) return "pick that exclusive blueprint first";
            // which 0 is the first merge and opens at level 10; any other value is the second and
            // opens at level 18.
            int level = which == 0 ? 10 : 18;
            if (SmithLevel(player) < level) return $"a {(which == 0 ? "first" : "second")} merge opens at Blacksmith level {level}";
            Items.Blueprint b = BlueprintIn(player, from);
            if (b == null || b.Kind != 0) return "merge one of your normal weapon blueprints";
            SmithSlot s = r.SmithSlots[slot];
            // The other merge position must not already hold a piece of the same blueprint.
            int other = which == 0 ? s.Merge2 : s.Merge1;
            if (other != 0 && Items.BlueprintOf(other) == b.Id) return "that weapon is merged in already";
            foreach (ForgeJob j in r.ForgeJobs)
                if (j.Kind == ForgeJob.Merge && j.Slot == slot && j.Gem == which) return "that merge is in the queue already";
            return null;
        }

        public string MergeInto(int player, int slot, int from, int which)
        {
            string why = CanMerge(player, slot, from, which);
            if (why != null) return why;
            Realm r = RealmOf(player);
            Items.Blueprint b = BlueprintIn(player, from);
            // Extra stores a piece id built from the source slot's current study with no gem; it
            // is written to Merge1 or Merge2 when the job finishes.
            QueueForge(player, r, new ForgeJob { Kind = ForgeJob.Merge, Slot = slot, Gem = which, Extra = Items.PieceId(b.Id, r.SmithSlots[from].Study, 0) });
            return null;
        }

        // Cancelling a restudy also cancels the later restudies of the same slot.
        public string CancelForge(int player, int index)
        {
            Realm r = RealmOf(player);
            if (r == null || index < 0 || index >= r.ForgeJobs.Count) return "no such place in the queue";
            ForgeJob job = r.ForgeJobs[index];
            List<ForgeJob> drop = new List<ForgeJob> { job };
            // Later restudies of the same slot go too, because each was priced at a step that
            // counted the one cancelled here.
            if (job.Kind == ForgeJob.Restudy)
                for (int i = index + 1; i < r.ForgeJobs.Count; i++)
                    if (r.ForgeJobs[i].Kind == ForgeJob.Restudy && r.ForgeJobs[i].Slot == job.Slot) drop.Add(r.ForgeJobs[i]);
            foreach (ForgeJob j in drop)
            {
                // Each dropped job refunds its Paid, and a gem piece also returns its gem.
                Refund(r, j.Paid);
                if (j.Kind == ForgeJob.Piece && j.Gem != 0) r.Gems[j.Gem]++;
                r.ForgeJobs.Remove(j);
            }
            // If the head was removed, the new head's full duration starts from now, and an
            // emptied queue resets the time to 0. Cancelling a later job leaves the head's time
            // alone.
            if (index == 0 || r.ForgeJobs.Count == 0)
                r.ForgeReadyMs = r.ForgeJobs.Count > 0 ? TimeMs + JobSeconds(player, r, r.ForgeJobs[0]) * 1000L : 0;
            return null;
        }

        private void TickForgeJobs(int player, Realm r)
        {
            // The next ready time counts from the current TimeMs, and JobSeconds is always at
            // least 1, so each call finishes at most one job.
            while (r.ForgeJobs.Count > 0 && TimeMs >= r.ForgeReadyMs)
            {
                ForgeJob j = r.ForgeJobs[0];
                r.ForgeJobs.RemoveAt(0);
                switch (j.Kind)
                {
                    case ForgeJob.Piece: { Items.Blueprint b = BlueprintIn(player, j.Slot);
                            // If the slot has no blueprint by then, the cost is refunded and no
                            // piece is made.
                            if (b == null) { Refund(r, j.Paid); break; }
                            // The piece takes the slot's study at finish time, not at queue time.
                            int p = Items.PieceId(b.Id, r.SmithSlots[j.Slot].Study, j.Gem);
                            r.Armoury.TryGetValue(p, out int h);
                            // Rekindled applies only to pieces without a gem: when Rand(100) falls
                            // below pf, two pieces land in the Armoury instead of one.
                            int pf = j.Gem == 0 ? PolicyValue(player, Policies.Rekindled) : 0;
                            r.Armoury[p] = h + (pf > 0 && Rand(100) < pf ? 2 : 1);
                            break; }
                    case ForgeJob.Restudy:
                        // Study is capped at 8.
                        if (j.Slot < r.SmithSlots.Count) r.SmithSlots[j.Slot].Study = Math.Min(8, r.SmithSlots[j.Slot].Study + 1);
                        break;
                    case ForgeJob.Exclusive: ForgedExclusive(r, j.Slot); break;
                    case ForgeJob.Reroll:
                        if (j.Slot < r.SmithSlots.Count) r.SmithSlots[j.Slot].Extra = RollExtra(r.SmithSlots[j.Slot].Extra);
                        break;
                    case ForgeJob.Merge:
                        if (j.Slot < r.SmithSlots.Count) { SmithSlot s = r.SmithSlots[j.Slot]; if (j.Gem == 0) s.Merge1 = j.Extra; else s.Merge2 = j.Extra; }
                        break;
                }
                if (r.ForgeJobs.Count > 0) r.ForgeReadyMs = TimeMs + JobSeconds(player, r, r.ForgeJobs[0]) * 1000L;
            }
        }

        // The forge's save: orders, gems, smith slots, the forge queue and horses.
        private void WriteForge(System.IO.BinaryWriter w)
        {
            // Writes only each trade order's Scope, in list order. ReadForge applies them back by
            // index to orders that already exist.
            w.Write(Orders.Count);
            foreach (TradeOrder o in Orders) w.Write(o.Scope);
            foreach (Realm r in Realms) if (r != null)
            {
                w.Write(r.Gems[1]); w.Write(r.Gems[2]);
                w.Write(r.SmithSlots.Count);
                // Picked and Offer are not written here, so ReadForge only fills slots that
                // already exist in SmithSlots.
                foreach (SmithSlot s in r.SmithSlots) { w.Write(s.Study); w.Write(s.Extra); w.Write(s.Merge1); w.Write(s.Merge2); }
                w.Write(r.ForgeJobs.Count);
                foreach (ForgeJob j in r.ForgeJobs) { w.Write(j.Kind); w.Write(j.Slot); w.Write(j.Gem); w.Write(j.Extra); IntArray(w, j.Paid); }
                w.Write(r.HorsesMid); w.Write(r.HorsesHigh);
            }
        }
        private void ReadForge(System.IO.BinaryReader rd)
        {
            int no = rd.ReadInt32();
            // A scope past the current order count is read and dropped, so the stream stays
            // aligned.
            for (int i = 0; i < no; i++) { int scope = rd.ReadInt32(); if (i < Orders.Count) Orders[i].Scope = scope; }
            foreach (Realm r in Realms) if (r != null)
            {
                r.Gems[1] = rd.ReadInt32(); r.Gems[2] = rd.ReadInt32();
                int n = rd.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    int study = rd.ReadInt32(), extra = rd.ReadInt32(), m1 = rd.ReadInt32(), m2 = rd.ReadInt32();
                    // Slot entries beyond the existing SmithSlots are read and discarded.
                    if (i < r.SmithSlots.Count) { SmithSlot s = r.SmithSlots[i]; s.Study = study; s.Extra = extra; s.Merge1 = m1; s.Merge2 = m2; }
                }
                n = rd.ReadInt32();
                for (int i = 0; i < n; i++) r.ForgeJobs.Add(new ForgeJob { Kind = rd.ReadInt32(), Slot = rd.ReadInt32(), Gem = rd.ReadInt32(), Extra = rd.ReadInt32(), Paid = ReadIntArray(rd) ?? new int[0] });
                r.HorsesMid = rd.ReadInt32(); r.HorsesHigh = rd.ReadInt32();
            }
        }

        // A save from before the forge: weapon offers leave the market with their cost or goods
        // returned, armouries, forging and army kit are refunded, and the smith slots are set out
        // anew, keeping the exclusive picks.
        private void ConvertTo32()
        {
            // The loop walks a copy, because Orders.Remove runs inside it.
            foreach (TradeOrder o in new List<TradeOrder>(Orders))
                if (IsWeaponGoods(o.SellType) || IsWeaponGoods(o.BuyType))
                {
                    Realm r = RealmOf(o.Seller);
                    // Weapon goods sit 1000 above the weapon kind.
                    int weapon = o.SellType - 1000;
                    // Selling a weapon that is not free returns its gear or forge cost times the
                    // count to Stock in thousandths. Every other matching order returns the goods
                    // it offered through Store.
                    if (r != null && IsWeaponGoods(o.SellType) && !FreeWeapon(weapon))
                    {
                        int[] cost = GearTable.IsGear(weapon) ? GearTable.Cost(GearTable.Get(weapon)) : ForgeCost(weapon);
                        for (int x = 0; x < cost.Length; x++) r.Stock[x] += (long)cost[x] * o.SellCount * 1000;
                    }
                    else if (r != null) Store(o.Seller, o.SellType, o.SellCount);
                    Orders.Remove(o);
                }
            for (int pi = 0; pi < Realms.Count; pi++)
            {
                Realm r = Realms[pi];
                if (r == null) continue;
                // Back refunds the cost of v items of a kind; kind 0, a non-positive v and free
                // weapons add nothing.
                void Back(int kind, int v) { if (kind == 0 || v <= 0 || FreeWeapon(kind)) return;
                    int[] cost = GearTable.IsGear(kind) ? GearTable.Cost(GearTable.Get(kind)) : ForgeCost(kind);
                    for (int x = 0; x < cost.Length; x++) r.Stock[x] += (long)cost[x] * v * 1000; }
                foreach (KeyValuePair<int, int> p in new List<KeyValuePair<int, int>>(r.Armoury)) { Back(p.Key, p.Value); r.Armoury.Remove(p.Key); }
                // Forging entries from ExclusiveForge up to 99 above it are exclusive forges,
                // refunded by their offset; every other entry is refunded as one item.
                foreach (int at in r.Forging)
                    if (at >= ExclusiveForge && at < ExclusiveForge + 100) { int[] cost = ExclusiveForgeCost(at - ExclusiveForge); for (int x = 0; x < cost.Length; x++) r.Stock[x] += cost[x] * 1000L; }
                    else Back(at, 1);
                r.Forging.Clear(); r.ForgeReadyMs = 0;
                // Armies are matched by realm index; all their weapons and gear are refunded and
                // the kit lists cleared.
                foreach (WorldArmy a in Armies) if (a.Owner == pi)
                {
                    if (a.Second != null) foreach (int k in a.Second) Back(k, 1);
                    if (a.Third != null) foreach (int k in a.Third) Back(k, 1);
                    if (a.Gear != null) foreach (int k in a.Gear) Back(k, 1);
                    a.Second = null; a.Third = null; a.Gear = null; a.Slots = null;
                }
                // The slots are rebuilt from a copy of the old list. Each exclusive slot keeps its
                // old pick, found by its unlock level in OldSmithSlotLevels; every other slot
                // starts empty.
                List<SmithSlot> old = new List<SmithSlot>(r.SmithSlots);
                r.SmithSlots.Clear(); r.Blueprints.Clear(); r.StudyKind = 0;
                for (int i = 0; i < SmithSlotLevels.Length; i++)
                {
                    SmithSlot s = new SmithSlot();
                    if (IsExclusiveSlot(i))
                    {
                        int was = Array.IndexOf(OldSmithSlotLevels, SmithSlotLevels[i]);
                        if (was >= 0 && was < old.Count && old[was].Picked != 0) { s.Picked = old[was].Picked; s.Offer = new[] { s.Picked }; }
                    }
                    r.SmithSlots.Add(s);
                }
                // Trailing slots with no pick and no offer are removed.
                while (r.SmithSlots.Count > 0 && r.SmithSlots[r.SmithSlots.Count - 1].Picked == 0 && r.SmithSlots[r.SmithSlots.Count - 1].Offer.Length == 0)
                    r.SmithSlots.RemoveAt(r.SmithSlots.Count - 1);
            }
        }

        public static int ThirdOf(WorldArmy a, int unit)
        {
            // A missing list or an out-of-range unit reads as 0, meaning no weapon.
            if (a.Third == null || unit < 0 || unit >= a.Third.Count) return 0;
            return a.Third[unit];
        }

        // Each unit carries three gear slots, numbered 1 to 3.
        public static int GearOf(WorldArmy a, int unit, int slot)
        {
            // Gear is a flat list of three entries per unit: unit 2, slot 3 sits at index 2 * 3 +
            // 3 - 1 = 8. Anything out of range reads as 0.
            if (a.Gear == null || unit < 0 || slot < 1 || slot > 3 || unit * 3 + slot - 1 >= a.Gear.Count) return 0;
            return a.Gear[unit * 3 + slot - 1];
        }

        public static int[] GearsOf(WorldArmy a, int unit)
        {
            int g1 = GearOf(a, unit, 1), g2 = GearOf(a, unit, 2), g3 = GearOf(a, unit, 3);
            // Returns null when all three slots are empty.
            return g1 != 0 || g2 != 0 || g3 != 0 ? new[] { g1, g2, g3 } : null;
        }

        // Keeps the Third list (a weapon per unit) as long as the troops, dropping it when it holds nothing.
        private static void FitThird(WorldArmy a)
        {
            // The list is padded with zeros or trimmed to the troop count. If it then holds only
            // zeros it becomes null, which ThirdOf reads as 0 for every unit.
            if (a.Third == null) return;
            while (a.Third.Count < a.Troops.Count) a.Third.Add(0);
            if (a.Third.Count > a.Troops.Count) a.Third.RemoveRange(a.Troops.Count, a.Third.Count - a.Troops.Count);
            if (!a.Third.Exists(k => k != 0)) a.Third = null;
        }
    }
}
