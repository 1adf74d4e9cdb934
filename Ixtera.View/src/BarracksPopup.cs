/*
 * Draws the Barracks popup: a header and upgrade strip, a row of job slots (locked, picked or
 * free), a troop chooser with Recruit and Fill buttons, the troop's unit positions and the realm's
 * recruiting queue. Each draw reads the world afresh, and only two values persist in the popup
 * between draws: "sel", a slot index, and "troop", an army id. Taps either change those values or
 * send a Command through p.Do. A free slot leads to Pick, which deals the offer modal, and then to
 * Confirm, which sends the JobSlot command. The queue section and QueueFor walk RecruitOrders
 * against realm.Training in the same way to pair each queued soldier with its order.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;

namespace Ixtera.View
{
    /// <summary>The Barracks: select a job, pick a troop, recruit or fill its holes.</summary>
    public static class BarracksPopup
    {
        /// <summary>
        /// Popup width; job slot spacing is (W - 80) / slot count, and the unit row spacing also
        /// comes from it.
        /// </summary>
        const float W = 1560f;

        /// <summary>
        /// Hooks Draw to the Barracks building kind, so the popup can only be drawn after this has
        /// run.
        /// </summary>
        public static void Register() => BuildingPopups.Register(World.Barracks, Draw);

        /// <summary>
        /// Compares the slot's kind with MeleeJobs and RangedJobs; any other kind reads "Any job".
        /// </summary>
        static string KindWord(int slot)
        {
            if (World.JobSlotKind(slot) == World.MeleeJobs) return "Melee";
            if (World.JobSlotKind(slot) == World.RangedJobs) return "Ranged";
            return "Any job";
        }

        /// <summary>A soldier's registry record: a Basic or an advanced job — they share the table's shape.</summary>
        static PawnDef Def(int kind) => PawnTable.Get(kind, Jobs.IsJob(kind) || Jobs.IsBasic(kind) ? 1 : 0)
            ?? PawnTable.Get(kind);

        /// <summary>
        /// Draws the popup for the building in `cell`; the building's level sets how many job slots
        /// are open.
        /// </summary>
        static void Draw(Popup p, int cell)
        {
            World w = Pk.W;
            RectTransform box = p.Box;
            int me = Pk.Me;
            Realm realm = w.RealmOf(me);
            // With no realm for the player, nothing is drawn at all, not even the header.
            if (realm == null) return;
            int level = w.Buildings[cell].Level;
            BuildingPopups.Header(p, cell, "in your capital  ·  recruits soldiers for your troops  ·  Lv.1 to 20",
                new[] { 0, 3 }, "Recruits in its queue are called off and paid back; job slots above Lv.1 close until it levels up again.",
                "The jobs you picked stay yours (for good), and so do your soldiers.");
            // NextGain supplies the upgrade strip's text about what the next level brings.
            BuildingPopups.UpgradeStrip(p, cell, NextGain, 130f, 92f);

            // Slots whose index is at or above this count are drawn locked.
            int open = World.JobSlotsOpenAt(level);
            // Collects every nonzero pick from all of the realm's slots, including slots that are
            // closed at the current level, so the "chosen" count and the one-job fallback below
            // can include closed slots.
            List<int> picked = new List<int>();
            for (int s = 0; s < realm.JobSlots.Count; s++)
                if (realm.JobSlots[s].Picked != 0) picked.Add(realm.JobSlots[s].Picked);

            // ---- Job slots: pick one, then recruit for it ----
            Pk.Text(box, $"Job slots {Pk.C("#8B5C45", $"·  {picked.Count} chosen  ·  {open}/{World.JobSlotLevels.Length} open")}",
                44f, 232f, 800f, 40f, 30f);
            Pk.Text(box, "Tap a job to select it for recruiting (again to deselect)  ·  i = its card",
                800f, 232f, 700f, 40f, 22f, Pk.Soft, TextAlignmentOptions.Right);

            // Each slot gets an equal share of the width inside 40-unit margins, and its 120-wide
            // frame is centred in that share; with six levels, gap = 1480 / 6 ≈ 246.7 and slot 0
            // sits at x ≈ 103.3.
            float gap = (W - 80f) / World.JobSlotLevels.Length;
            // Selected slot index, or -1 when none is selected; it survives redraws through the
            // popup's state.
            int sel = p.Get("sel", -1);
            // Only the free slot equal to this index can open Pick, which keeps slots being chosen
            // in order.
            int pick = w.NextJobSlot(me);
            for (int s = 0; s < World.JobSlotLevels.Length; s++)
            {
                // The for-loop variable is one shared variable, so each tap lambda needs this
                // per-iteration copy to see its own index.
                int slot = s;
                float x = 40 + s * gap + (gap - 120f) / 2f, y = 274f;
                // Slots past the end of the realm's list count as unpicked (0).
                int job = s < realm.JobSlots.Count ? realm.JobSlots[s].Picked : 0;
                // The lock test comes first, so a job picked in a slot that has since closed is
                // shown as locked.
                if (s >= open)
                {
                    RectTransform sk = Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, y, 120f, 120f);
                    Pk.Img(box, "lock", x + 30f, y + 26f, 60f, 60f);
                    Pk.Text(box, $"Lv.{World.JobSlotLevels[s]}  ·  {KindWord(s)}", x - 50f, y + 124f, 220f, 34f, 22f, Pk.Soft, TextAlignmentOptions.Center);
                    Pk.Tap(sk, () => p.Toast($"Job slot {slot + 1} opens at Barracks Lv.{World.JobSlotLevels[slot]}", true));
                }
                else if (job != 0)
                {
                    PawnDef def = Def(job);
                    RectTransform frame = Pk.Piece(box, Pk.LineFrame(def.Type), x, y, 120f, 120f);
                    Pk.Unit(box, def, x + 4f, y + 4f, 112f, 112f);
                    bool on = sel == s;
                    // Placing the highlight at the frame's sibling index pushes the frame one
                    // place above it, so the yellow border draws behind the unit frame.
                    if (on) Pk.Piece(box, "ItemFrame_01_Normal_Yellow", x - 8f, y - 8f, 136f, 136f).SetSiblingIndex(frame.GetSiblingIndex());
                    Pk.Text(box, def.Name, x - 40f, y + 124f, 200f, 34f, 26f, on ? Pk.Orange : Pk.Ink, TextAlignmentOptions.Center);
                    // `on` is fixed at draw time, so tapping the selected slot clears the
                    // selection to -1 and tapping any other slot selects that one.
                    Pk.Tap(frame, () => p.Set("sel", on ? -1 : slot));
                    Pk.Tip(frame, on ? $"{def.Name} selected: tap to deselect" : $"Select {def.Name} to recruit");
                    Pk.IconButton(box, "Button_01_Blue", "info", x + 92f, y - 10f, 40f, 40f,
                        () => JobCard(p, job, slot), $"{def.Name}: its card");
                }
                else
                {
                    RectTransform free = Pk.Piece(box, "ItemFrame_01_Normal_Yellow", x, y, 120f, 120f);
                    // Only the slot equal to NextJobSlot is "its turn"; other free slots just show
                    // a toast.
                    bool turn = slot == pick;
                    Pk.Text(box, turn ? $"Choose: {KindWord(s).ToLowerInvariant()}" : "choose the slot before first", x - 50f, y + 124f, 220f, 34f, 22f,
                        turn ? Pk.Orange : Pk.Soft, TextAlignmentOptions.Center);
                    Pk.Tap(free, () => { if (turn) Pick(p, slot); else p.Toast("Pick a job in the slot before first", true); });
                }
            }

            // ---- Recruit: the selected job for the troop you pick ----
            int selJob = sel >= 0 && sel < realm.JobSlots.Count && sel < open ? realm.JobSlots[sel].Picked : 0;
            // With no usable selection and exactly one job picked, that job is recruited without a
            // tap, even if it came from a closed slot.
            if (selJob == 0 && picked.Count == 1) selJob = picked[0];

            // The player's armies in world-list order; the arrows, the n/count label and the "T"
            // labels in the queue all use this order.
            List<WorldArmy> troops = w.Armies.FindAll(a => a.Owner == me);
            int current = p.Get("troop", 0);
            // The troop is chosen as the stored "troop" id, else the first troop at home, else the
            // first troop, else null; a stale id left by a vanished troop falls through this
            // chain.
            WorldArmy t = troops.Find(a => a.Id == current) ?? troops.Find(a => w.AtHome(a)) ?? (troops.Count > 0 ? troops[0] : null);
            int tIndex = t != null ? troops.IndexOf(t) : 0;

            Pk.Text(box, "Troop", 44f, 438f, 120f, 50f, 30f);
            // Steps back with wrap-around: with 3 troops and tIndex 0, (0 - 1 + 3) % 3 = 2.
            Pk.Button(box, "ArrowButton_01_Prev", "", 150f, 432f, 64f, 64f, () => { if (troops.Count > 0) p.Set("troop", troops[(tIndex - 1 + troops.Count) % troops.Count].Id); }, tip: "Previous troop");
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", 222f, 432f, 620f, 64f);
            int arriving = t != null ? w.RecruitsFor(me, t.Id) : 0;
            // The status is tested in order: home, marching, in a battle, then away.
            string where = t == null ? "" : w.AtHome(t) ? "in the capital" : t.Marching ? "marching" : t.BattleId != 0 ? "in a battle" : "away";
            Pk.Text(box, t == null ? "No troop yet: recruits make one at home"
                : $"{BuildingPopups.TroopName(t)}  ·  {Mix(t)}  ·  {Pk.C("#8B5C45", where)}  ·  {tIndex + 1}/{troops.Count}",
                240f, 432f, 590f, 64f, 26f, Pk.Ink, TextAlignmentOptions.Center);
            Pk.Button(box, "ArrowButton_01_Next", "", 850f, 432f, 64f, 64f, () => { if (troops.Count > 0) p.Set("troop", troops[(tIndex + 1) % troops.Count].Id); }, tip: "Next troop");

            int have = t?.Troops.Count ?? 0;
            Pk.Text(box, $"{Pk.C(have == World.MaxUnits ? "#2E8B2E" : "#341B19", $"{have}/12")} units{(arriving > 0 ? "\n" + Pk.C("#2F6FD0", $"{arriving} coming") : "")}",
                926f, 428f, 160f, 76f, 26f, Pk.Ink, TextAlignmentOptions.Left, true);

            // Places still open: with MaxUnits 12, 7 units present and 2 arriving, empty is 3;
            // with no troop it is the whole MaxUnits.
            int empty = t != null ? World.MaxUnits - have - arriving : World.MaxUnits;
            int troopId = t?.Id ?? 0;
            PawnDef selDef = selJob != 0 ? Def(selJob) : null;
            // why is null when a single recruit is allowed; otherwise it holds the first failing
            // reason in order: no job, troop not at home, troop full, then the world's CanRecruit
            // check for one soldier.
            string why = selJob == 0 ? "No soldier selected: tap a job slot first"
                : t != null && !w.AtHome(t) ? "recruits join a troop at home"
                : empty <= 0 ? BuildingPopups.TroopName(t) + " is full"
                : w.CanRecruit(me, selJob, 1, troopId);
            // When one recruit passes, Fill is checked again for all empty places (at least 1), so
            // Fill can be refused, for example on cost, while Recruit stays allowed.
            string whyFill = why ?? w.CanRecruit(me, selJob, Mathf.Max(1, empty), troopId);
            // The Fill command asks for `empty` soldiers of the selected job for this troop; the
            // button is gray and disabled whenever whyFill is not null.
            Pk.Button(box, whyFill != null ? "Button_02_Gray" : "Button_02_Blue",
                empty > 0 ? $"Fill ({empty})" : "Fill", 1090f, 442f, 170f, 52f,
                () => p.Do(new Command { Kind = CommandKind.Recruit, A = selJob, B = empty, C = troopId }, $"{empty} {selDef?.Name} for {BuildingPopups.TroopName(t)}"), whyFill != null, whyFill, null, 24);
            // The label font drops from 30 to 24 for job names longer than eight characters.
            UiButton recruit = Pk.Button(box, why != null ? "Button_02_Gray" : "Button_02_Green",
                selDef != null ? "Recruit " + selDef.Name : "Recruit", 1270f, 428f, 250f, 78f,
                () => p.Do(new Command { Kind = CommandKind.Recruit, A = selJob, B = 1, C = troopId }, "1 " + selDef?.Name + " for " + BuildingPopups.TroopName(t)),
                why != null, why, null, selDef != null && selDef.Name.Length > 8 ? 24 : 30);
            // why == null implies selJob != 0, so selDef is never null inside this tip.
            if (why == null)
                Pk.Tip(recruit.transform as RectTransform, $"1 {selDef.Name} into {BuildingPopups.TroopName(t)}: {CostWords(w.RecruitCost(me, selJob, 1))}, {w.RecruitMsOf(me) / 1000f:0.#} s");

            // The troop's twelve slots: units, then its arrivals, then empty ones to fill.
            float size = 104f, space = (W - 80f - 12 * size) / 11;
            var queue = QueueFor(w, realm, troopId);
            // Position s shows a present unit for s < have, then an arrival taken from this
            // troop's queue, then an empty spot.
            for (int s = 0; s < World.MaxUnits; s++)
            {
                float x = 40 + s * (size + space), y = 510f;
                if (t != null && s < have)
                {
                    PawnDef def = t.Troops[s];
                    RectTransform frame = Pk.Piece(box, Pk.LineFrame(def.Type), x, y, size, size);
                    Pk.Unit(box, def, x + 4f, y + 4f, size - 8f, size - 8f);
                    Pk.Tip(frame, $"{def.Name} Lv.{def.Level}");
                }
                else if (s < have + arriving && s - have < queue.Count)
                {
                    // Arrivals are listed in queue order, so position have + k shows this troop's
                    // k-th queued soldier.
                    PawnDef def = Def(queue[s - have]);
                    RectTransform spot = Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, y, size, size);
                    // Ghosted, with its clock: it's coming, not here yet.
                    Pk.Unit(box, def, x + 4f, y + 4f, size - 8f, size - 8f, true);
                    Pk.Img(box, "Item_Clock_01_Gold", x + size - 46f, y + 4f, 40f, 40f);
                    Pk.Tip(spot, def?.Name + ": being recruited");
                }
                else
                {
                    RectTransform spot = Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, y, size, size);
                    // The CanvasGroup fades the empty frame together with its ghosted unit.
                    spot.gameObject.AddComponent<CanvasGroup>().alpha = 0.55f;
                    if (selDef != null) Pk.Unit(box, selDef, x + 4f, y + 4f, size - 8f, size - 8f, true);
                    // The tap obeys the same `why` as the Recruit button: it recruits one soldier
                    // when allowed and otherwise shows the reason.
                    Pk.Tap(spot, () => { if (why == null) p.Do(new Command { Kind = CommandKind.Recruit, A = selJob, B = 1, C = troopId }, "1 " + selDef.Name + " for " + BuildingPopups.TroopName(t)); else p.Toast(why, true); });
                    Pk.Tip(spot, selDef != null ? "Recruit a " + selDef.Name + " here (" + CostWords(w.RecruitCost(me, selJob, 1)) + ")" : "No soldier selected");
                }
            }

            // ---- The recruiting queue ----
            int each = w.RecruitMsOf(me);
            // Orders hold only soldier counts, while Training holds one kind per queued soldier in
            // the same order; walking both pairs each kind with its order index and target troop.
            // With orders [2, 1] and Training [a, b, c], the result is (a,0), (b,0), (c,1).
            List<(int Kind, int Order, int To)> queued = new List<(int, int, int)>();
            List<int> slotKind = new List<int>(realm.Training);
            int next = 0;
            for (int o = 0; o < realm.RecruitOrders.Count; o++)
            {
                int n = realm.RecruitOrders[o];
                // An order with no entry in RecruitTroops gets target 0, which is shown as "any".
                int to = o < realm.RecruitTroops.Count ? realm.RecruitTroops[o] : 0;
                // The walk stops once Training runs out, even if the orders count more soldiers.
                for (int k = 0; k < n && next < slotKind.Count; k++, next++)
                    queued.Add((slotKind[next], o, to));
            }
            Pk.Text(box, $"Recruiting {Pk.C("#8B5C45", $"·  {realm.RecruitOrders.Count}/10 orders  ·  a soldier every {each / 1000f:0.#} s  ·  the red X calls its order off (all paid back)")}",
                44f, 628f, 1400f, 40f, 30f);
            float cw = 128f, cellGap = 20f;
            // Min caps the value at 10 and Max raises it to 10, so there are always ten cells;
            // extra soldiers appear only in the "+n more" count.
            int cells = Mathf.Max(10, Mathf.Min(queued.Count, 10));
            for (int i = 0; i < cells; i++)
            {
                int col = i % 10;
                float x = 44f + col * (cw + cellGap), y = 678f;
                if (i >= queued.Count)
                {
                    // Empty line
                    Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, y, cw, cw).gameObject.AddComponent<CanvasGroup>().alpha = 0.35f;
                    continue;
                }
                var (kind, order, to) = queued[i];
                PawnDef def = Def(kind);
                RectTransform soldier = Pk.Piece(box, Pk.LineFrame(def != null ? def.Type : 0), x, y, cw, cw);
                Pk.Unit(box, def, x + 6f, y + 6f, cw - 12f, cw - 12f);
                WorldArmy aim = to != 0 ? w.Armies.Find(a => a.Id == to) : null;
                // T plus the troop's 1-based position in this player's troop list, matching the
                // chooser's n/count.
                string label = aim != null ? "T" + (troops.IndexOf(aim) + 1) : "any";
                Pk.Text(box, label, x + 10f, y + 6f, 70f, 34f, 26f, Color.white, TextAlignmentOptions.Left, false, true, true);
                Pk.Tip(soldier, (def != null ? def.Name : null) + " for " + (aim != null ? BuildingPopups.TroopName(aim) : "any troop at home"));
                int orderIndex = order;
                // Every cell of the same order carries a button that calls off that whole order by
                // its index.
                Pk.Button(box, "Button_Close_Circle_01", "", x + cw - 36f, y - 8f, 44f, 44f, () => p.Do(new Command { Kind = CommandKind.CancelRecruit, A = orderIndex }, "Called off: everything paid back"),
                    tip: $"Call off this order ({realm.RecruitOrders[orderIndex]} soldiers): all paid back");
                // The one in training carries the recruit bar, under it.
                if (i == 0)
                {
                    // Cell 0 is the soldier in training. Progress is 1 - left / each: with each
                    // 5000 and left 2000 it is 0.6. Max(1, each) keeps the division away from
                    // zero.
                    long left = realm.TrainReadyMs - w.TimeMs;
                    Pk.Bar(box, "Slider_01_Green", x, y + cw + 6f, cw, 30f, 1f - Mathf.Clamp01((float)left / Mathf.Max(1, each)), Pk.Clock(left));
                }
            }
            if (queued.Count > 10)
                Pk.Text(box, $"+{queued.Count - 10} more", 1360f, 640f, 160f, 30f, 22f, Pk.Soft, TextAlignmentOptions.Right);

            if (queued.Count > 0)
            {
                // Total time is what remains for the current soldier plus one full period for each
                // other queued soldier: 3 queued, left 2000, each 5000 gives 12000 ms.
                long all = realm.TrainReadyMs - w.TimeMs + (long)(queued.Count - 1) * each;
                Pk.Img(box, "Item_Clock_01_Gold", 44f, 884f, 40f, 40f);
                Pk.Text(box, $"All {queued.Count} recruited in {Pk.C("#2F6FD0", Pk.Clock(all))}", 92f, 878f, 1000f, 50f, 32f);
            }
            else Pk.Text(box, "No unit is being recruited", 44f, 878f, 1000f, 50f, 32f, Pk.Soft);
        }

        /// <summary>
        /// A level found in JobSlotLevels names the slot it opens. Otherwise the next higher level
        /// is named. Array.Find returns 0 when no higher level exists, which gives the "all open"
        /// text.
        /// </summary>
        static string NextGain(int level)
        {
            int open = Array.IndexOf(World.JobSlotLevels, level);
            if (open >= 0) return $"opens job slot {open + 1} ({KindWord(open).ToLowerInvariant()})";
            int next = Array.Find(World.JobSlotLevels, l => l > level);
            return next > 0 ? $"job slot {Array.IndexOf(World.JobSlotLevels, next) + 1} opens at Lv.{next}" : "all six job slots are open";
        }

        static string Mix(WorldArmy t)
        {
            // Counts units by name, so different units sharing a name are merged into one "n Name"
            // entry.
            Dictionary<string, int> count = new Dictionary<string, int>();
            foreach (PawnDef p in t.Troops) count[p.Name] = count.TryGetValue(p.Name, out int n) ? n + 1 : 1;
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in count) parts.Add($"{kv.Value} {kv.Key}");
            return parts.Count > 0 ? string.Join(", ", parts) : "empty";
        }

        /// <summary>Which queued positions are filling this troop: orders to it, in queue order.</summary>
        static List<int> QueueFor(World w, Realm r, int armyId)
        {
            // An armyId of 0 never matches, so soldiers ordered for "any troop" never show up as
            // arrivals.
            List<int> kinds = new List<int>();
            List<int> slotKind = new List<int>(r.Training);
            int next = 0;
            // The same orders-against-Training walk as the queue section, but it keeps only the
            // kinds whose order targets this army.
            for (int o = 0; o < r.RecruitOrders.Count; o++)
            {
                int n = r.RecruitOrders[o];
                int to = o < r.RecruitTroops.Count ? r.RecruitTroops[o] : 0;
                for (int k = 0; k < n && next < slotKind.Count; k++, next++)
                    if (to == armyId && armyId != 0) kinds.Add(slotKind[next]);
            }
            return kinds;
        }

        static string CostWords(int[] c)
        {
            List<string> parts = new List<string>();
            // Stops at the shorter of Res.Count and the cost array and skips amounts that are zero
            // or below; if nothing is listed, the text is "free".
            for (int i = 0; i < Res.Count && i < c.Length; i++)
                if (c[i] > 0) parts.Add($"{c[i]} {Res.Names[i].ToLowerInvariant()}");
            return parts.Count > 0 ? string.Join(", ", parts) : "free";
        }

        /// <summary>Deal the slot its three jobs; the one you take is yours for good.</summary>
        static void Pick(Popup p, int slot)
        {
            World w = Pk.W;
            Realm r = w.RealmOf(Pk.Me);
            // A slot outside the realm's list, or one with an empty offer, only gets a toast.
            if (slot >= r.JobSlots.Count || r.JobSlots[slot].Offer.Length == 0)
            { p.Toast("No job left to deal", true); return; }

            // The lambda builds the modal body and reads the slot afresh, so calling Pick again
            // shows the newly dealt offer.
            p.Modal(1460f, 820f, 150f, $"Job slot {slot + 1}", box =>
            {
                SmithSlot q = r.JobSlots[slot];
                string which = World.JobSlotKind(slot) == World.MeleeJobs ? "a melee slot: Barbarian and Knight jobs"
                    : World.JobSlotKind(slot) == World.RangedJobs ? "a ranged slot: Ranger and Mage jobs"
                    : "any job";
                Pk.Text(box, $"Pick one job for good  ·  {which}  ·  {Pk.C("#8B5C45", "none you already have")}", 30f, 56f, 1400f,
                    40f, 24f, Pk.Ink, TextAlignmentOptions.Center);
                // Shows at most three cards, 470 apart; choosing a card goes through Confirm
                // rather than straight to the command.
                for (int c = 0; c < q.Offer.Length && c < 3; c++)
                {
                    int job = q.Offer[c];
                    Card(box, job, 40 + c * 470, 110f, () => Confirm(p, slot, job));
                }
                // A free reset is always allowed; a paid one needs an online session and Coins at
                // least JobResetCoins. Coins read as 0 when there is no client or player data.
                bool costs = w.JobResetIsPaid(Pk.Me, slot);
                int coins = NetClient.Instance?.Mine?.Coins ?? 0;
                bool enough = !costs || (WorldSession.Online && coins >= World.JobResetCoins);
                Pk.Button(box, "Button_02_Yellow", costs ? "Reset  ·  50 Coins" : "Reset  ·  free", 540f, 720f, 380f, 76f,
                    () => { string err = WorldSession.Do(new Command { Kind = CommandKind.JobSlot, Player = Pk.Me, A = slot, B = 0 }); if (err != null) p.Toast("Can't: " + err, true); Pick(p, slot); },
                    !enough, costs ? (WorldSession.Online ? $"A reset costs 50 Coins; you have {coins}" : "A paid reset is online only") : null);
                Pk.Text(box, costs ? $"Resets so far: {q.Resets}" : "The first reset is free", 40f, 728f, 360f, 60f, 24f, Pk.Soft,
                    TextAlignmentOptions.Left);
                if (WorldSession.Online) Pk.Text(box, "Coins: " + Pk.C("#C25A1C", "" + coins), 1130f, 728f, 290f, 60f, 30f, Pk.Ink, TextAlignmentOptions.Right);
            });
        }

        static void Confirm(Popup p, int slot, int job)
        {
            PawnDef def = Def(job);
            // Cancel returns to the offer modal; Choose closes the modal and sends JobSlot with
            // the job in B, where B = 0 in Pick means a reset.
            p.Modal(940f, 500f, 290f, "Choose for good?", box =>
            {
                Pk.Piece(box, Pk.LineFrame(def.Type), 40f, 70f, 180f, 180f);
                Pk.Unit(box, def, 44f, 74f, 172f, 172f);
                string basic = PawnTable.Get(Jobs.BasicOf(job))?.Name ?? "";
                Pk.Text(box, $"<b>{def.Name}</b> {Pk.C("#8B5C45", $"·  {basic}  ·  job slot {slot + 1}")}", 250f, 70f, 650f, 44f, 28f);
                Pk.Text(box, $"Once chosen, <b>{def.Name}</b> stays in job slot {slot + 1} <b>{Pk.C("#C83A3A", "for good")}</b>: you can't swap it for another job.\n\nIt only changes if your capital falls and your realm starts again on another plot, or the match is reset. The Altar's {def.Name} heroes open with it.",
                    250f, 120f, 650f, 220f, 23f, Pk.Ink, TextAlignmentOptions.TopLeft, true);
                Pk.Button(box, "Button_02_Brown", "Cancel", 40f, 384f, 260f, 76f, () => Pick(p, slot), size: 30);
                Pk.Button(box, "Button_02_Green", $"Choose {def.Name}", 520f, 384f, 380f, 76f,
                    () => { p.CloseModal(); p.Do(new Command { Kind = CommandKind.JobSlot, A = slot, B = job }, $"Job slot {slot + 1}: {def.Name}  ·  for good"); }, size: def.Name.Length > 10 ? 26 : 30);
            });
        }

        /// <summary>A job's card, for a picked slot or the three dealt.</summary>
        static void JobCard(Popup p, int job, int slot)
        {
            // Passing null as onPick shows the card without a Choose button.
            p.Modal(620f, 820f, 150f, $"Job slot {slot + 1}", box =>
            {
                Pk.Text(box, "Chosen for good: the Barracks recruits it", 30f, 56f, 560f, 40f, 26f, Pk.Soft, TextAlignmentOptions.Center);
                Card(box, job, 50f, 110f, null);
            });
        }

        static void Card(RectTransform box, int job, float x, float y, System.Action onPick)
        {
            PawnDef def = Def(job);
            // 440 wide in the three-card modal (40 + 2·470 + 440 = 1420 within 1460), and 520 when
            // shown alone.
            float w = onPick != null ? 440 : 520, h = 590f;
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", x, y, w, h);
            Pk.Piece(box, Pk.LineFrame(def.Type), x + (w - 140f) / 2f, y + 22f, 140f, 140f);
            Pk.Unit(box, def, x + (w - 136f) / 2f, y + 24f, 136f, 136f);
            Pk.Text(box, def.Name, x, y + 168f, w, 50f, 40f, Pk.Ink, TextAlignmentOptions.Center);
            string basic = PawnTable.Get(Jobs.BasicOf(job))?.Name ?? "";
            Pk.Piece(box, "Label_Tapered_01_Yellow", x + (w - 340f) / 2f, y + 222f, 340f, 46f, basic, 24f);
            Pk.Text(box, $"HP {def.Hp}  ·  Attack {def.Attack}  ·  Reach {def.Range}", x + 20f, y + 276f, w - 40f, 36f,
                24f, Pk.Soft, TextAlignmentOptions.Center);
            Pk.Text(box, SoldierLines.SpecialText(job) ?? "", x + 24f, y + 314f, w - 48f, 140f, 22f, Pk.Ink,
                TextAlignmentOptions.Top, true);
            // BeatsType gives the type this soldier's type is strong against, and LineName turns
            // it into a line name.
            int strong = SoldierLines.BeatsType(def.Type);
            Pk.Text(box, $"{Pk.C("#2E8B2E", "Strong against")}\n{LineName(strong)}", x + 24f, y + 458f, w - 48f, 60f, 23f, Pk.Ink, TextAlignmentOptions.Top, true);
            if (onPick != null) Pk.Button(box, "Button_02_Green", "Choose", x + 60f, y + h - 64f, w - 120f, 64f, onPick);
        }

        /// <summary>
        /// Maps each of the four pawn types to its line's plural; any other type reads "-".
        /// </summary>
        static string LineName(int type) { switch (type) { case PawnType.Pikeman: return "Barbarians"; case PawnType.Peltast: return "Knights"; case PawnType.Archer: return "Rangers"; case PawnType.Sowar: return "Mages"; default: return "-"; } }
    }
}
