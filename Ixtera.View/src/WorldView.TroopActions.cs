/*
 * Builds the troop side panel for one army, the detail panel for one of its units, and the
 * Blacksmith's forge overlay, along with text and icon helpers for items. TroopActions and
 * UnitPanel place buttons at fixed pixel positions on troopSide. Each button sends a Command
 * through TroopDo and is passed to Enable with a reason string, which is null when the action is
 * allowed. View state is shared through fields: saddleQ (chosen horse quality), jobPick and
 * troopPick (selections), and troopKey and forgeKey, which are cleared before their cards are
 * refreshed. OpenForgeCard creates forgeCanvas, forgeCard and forgeBody before it calls
 * RefreshForgeCard, and CloseForgeCard tears them down and redraws the troop card.
 */
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Lays out troop-wide actions: a header, the exclusive weapon button, a status line, then
        /// two rows of three buttons and two info lines. Widths derive from the panel width w.
        /// </summary>
        private void TroopActions(WorldArmy a)
        {
            Rect s = troopSide.rect;
            float w = s.width;

            Gui.TopLeft(Gui.Text(troopSide, "The troop", 30f, GuiPro.InkWarm).rectTransform,
                20f, 14f, w - 40f, 40f);
            // Its exclusive weapon, opened on its own card.
            RectTransform ex = Gui.TopLeft(Gui.Spawn(a.Exclusive != null ? "Button_02_Yellow" : "Button_02_Blue", troopSide),
                w - 360f, 6f, 340f, 56f);
            // Label for an equipped exclusive: the owner's name, then either its study out of 8
            // (smith-made) or its tier name indexed by Tier. A missing PawnTable entry leaves the
            // name empty, because concatenating null adds nothing.
            Gui.SetText(ex, a.Exclusive != null
                ? PawnTable.Get(a.Exclusive.Id, 1)?.Name + "'s weapon · " + (SmithExclusives.IsSmith(a.Exclusive) ? "study " + SmithExclusives.StudyOf(a.Exclusive) + "/8" : Exclusives.TierName[a.Exclusive.Tier])
                : "Exclusive weapon");
            Gui.Pressable(ex, () => OpenExclusiveCard(a));

            // rm may be null, so every later read of Books, Horses or DrillQueue checks it first.
            Realm rm = world.RealmOf(Me);
            int cap = world.MaxUnitLevel(Me);
            // Two counts for the status line. growable counts non-machine units below the level
            // cap. waiting counts level-0 units whose id is a basic job. With cap 5 and troops at
            // levels 0 (basic), 3 and 5, both counts are 1 (the level-0 unit is in both).
            int growable = 0, waiting = 0;
            foreach (PawnDef man in a.Troops)
            {
                if (man.Level < cap && man.Type != PawnType.Machine) growable++;
                if (man.Level == 0 && Jobs.IsBasic(man.Id)) waiting++;
            }
            Gui.TopLeft(Gui.Text(troopSide, "Tap a unit to train it, give it its job, a Book, a Scroll, a second weapon, or move it."
                + "  " + growable + " can still grow (to level " + cap + " at your Drill Ground); " + waiting + " at level 0 wait for a job.", 22f, GuiPro.Ink).rectTransform,
                20f, 58f, w - 40f, 90f);

            // The whole troop's training, queued; or a Book each.
            float gap = (w - 60f) / 3f;
            // garrison means parked at the capital, not marching and not in battle. Training and
            // reading are only allowed in that state.
            bool garrison = a.Cell == world.Players[Me].Capital && !a.Marching && a.BattleId == 0;
            RectTransform go = Gui.TopLeft(Gui.Spawn("Button_02_Green", troopSide), 20f, 160f, gap, 84f);
            Gui.SetText(go, "Train them all (queue)");
            // B = -1 targets the whole troop. UnitPanel sends the same Drill kind with a unit
            // index instead.
            UiButton goBtn = Gui.Pressable(go, () => TroopDo(new Command { Kind = CommandKind.Drill, A = a.Id, B = -1 }));
            // Reason chains return the first failing check. A missing Drill Ground is reported
            // before being away from home.
            string goWhy = world.DrillLevel(Me) == 0 ? "build a Drill Ground first" : (garrison ? null : "units train at home");
            Enable(goBtn, goWhy == null, goWhy);
            int books = rm != null ? rm.Amount(Res.Books) : 0;
            RectTransform push = Gui.TopLeft(Gui.Spawn("Button_02_Blue", troopSide), 30f + gap, 160f, gap, 84f);
            TextMeshProUGUI bookT = Gui.SetText(push, "Books for all" + " (" + books + ")");
            // Auto-sizing lets the label shrink down to 16 pt when the Books count makes it long.
            // It never grows beyond its current size.
            if (bookT != null) { bookT.enableAutoSizing = true; bookT.fontSizeMin = 16f; bookT.fontSizeMax = bookT.fontSize; }
            // ReadBooks takes the army in B and the unit in C. Here C = -1 applies it to every
            // unit.
            UiButton pushBtn = Gui.Pressable(push, () => TroopDo(new Command { Kind = CommandKind.ReadBooks, A = 1, B = a.Id, C = -1 }));
            string pushWhy = books == 0 ? "no Books: a Scriptorium makes them" : (garrison ? null : "units read at home");
            Enable(pushBtn, pushWhy == null, pushWhy);
            // The Blacksmith's forge card.
            RectTransform fg = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", troopSide), 40f + 2f * gap, 160f, gap, 84f);
            TextMeshProUGUI forgeT = Gui.SetText(fg, "Forge weapons");
            if (forgeT != null) { forgeT.enableAutoSizing = true; forgeT.fontSizeMin = 16f; forgeT.fontSizeMax = forgeT.fontSize; }
            // The forge button is enabled only while at least one Blacksmith exists. Pressing it
            // calls OpenForgeCard.
            Enable(Gui.Pressable(fg, OpenForgeCard), world.CountOf(Me, World.Blacksmith) > 0, "build a Blacksmith first");

            // How many here ride, and how many could.
            int riding = 0, rides = 0;
            // A mounted unit counts only toward riding. rides counts unmounted units that
            // SoldierLines says can ride, so the saddle button disables once everyone eligible is
            // mounted.
            foreach (PawnDef man in a.Troops)
            {
                if (man.Mounted) riding++;
                else if (SoldierLines.CanRide(man)) rides++;
            }
            RectTransform sa = Gui.TopLeft(Gui.Spawn("Button_02_Blue", troopSide), 20f, 260f, gap, 84f);
            // saddleQ below zero means no horse quality is chosen; otherwise it indexes
            // HorseNames.
            Gui.SetText(sa, saddleQ < 0 ? "Saddle them all" : "Saddle all (" + World.HorseNames[saddleQ] + ")");
            // In Saddle commands C = 1 saddles and C = 0 unsaddles. S carries the chosen quality
            // as text, or null to leave it unspecified.
            UiButton saBtn = Gui.Pressable(sa, () => TroopDo(new Command { Kind = CommandKind.Saddle, A = a.Id, B = -1, C = 1, S = saddleQ < 0 ? null : saddleQ.ToString() }));
            // Checked in order: Barn exists, troop is on own ground, someone can still ride, and
            // horses are in stock.
            string saWhy = world.BarnLevel(Me) == 0 ? "build a Barn to breed horses"
                : !OwnGround(a) ? "horses are saddled on your own land, out of battle"
                : (rides == 0) ? "no one left to saddle"
                : (rm == null || rm.Horses == 0) ? "no horses in the Barn" : null;
            Enable(saBtn, saWhy == null, saWhy);
            RectTransform un = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", troopSide), 30f + gap, 260f, gap, 84f);
            Gui.SetText(un, "Unsaddle all");
            // The reason shown is "nobody is riding" when riding is 0. Otherwise the button is
            // blocked only because the troop is off its own ground.
            Enable(Gui.Pressable(un, () => TroopDo(new Command { Kind = CommandKind.Saddle, A = a.Id, B = -1, C = 0 })),
                riding > 0 && OwnGround(a), riding == 0 ? "nobody is riding" : "horses are taken off on your own land, out of battle");
            // Counts this army's orders in the realm-wide drill queue. It enables Stop training
            // and feeds the queue line below.
            int queued = 0;
            if (rm != null)
                foreach (DrillOrder o in rm.DrillQueue) if (o.Army == a.Id) queued++;
            RectTransform stop = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", troopSide), 40f + 2f * gap, 260f, gap, 84f);
            TextMeshProUGUI stopT = Gui.SetText(stop, "Stop training");
            if (stopT != null) { stopT.enableAutoSizing = true; stopT.fontSizeMin = 16f; stopT.fontSizeMax = stopT.fontSize; }
            Enable(Gui.Pressable(stop, () => TroopDo(new Command { Kind = CommandKind.Drill, A = a.Id, B = -1, S = "stop" })),
                queued > 0, "none of them is in the queue");
            // Milliseconds per tile shown in seconds with one decimal, so 2500 displays as "2.5 s
            // a tile".
            int ms = world.MarchMsPerTile(a);
            // The "all must ride" hint appears only when some, but not all, of the troop is
            // mounted.
            Gui.TopLeft(Gui.Text(troopSide, riding + " riding · " + (rm != null ? rm.Horses : 0) + " horses in the Barn · "
                + $"{ms / 1000.0:0.0} s a tile" + (riding > 0 && riding < a.Troops.Count ? " (all must ride to march faster)" : "") + ". A horse dies with its rider.", 20f, GuiPro.InkSoft).rectTransform,
                20f, 352f, w - 40f, 56f);
            // The queue summary shows this troop's entries against the realm total and the queue
            // maximum. It appears only once a Drill Ground exists.
            if (rm != null && world.DrillLevel(Me) > 0)
                Gui.TopLeft(Gui.Text(troopSide, queued + " of these in the Drill Ground's queue  ·  "
                    + rm.DrillQueue.Count + "/" + world.DrillQueueMax(Me) + " in all  ·  a level each, paid when queued", 22f, GuiPro.InkSoft).rectTransform,
                    20f, 410f, w - 40f, 30f);
        }

        // A cell under battle is not your own ground for this.
        private bool OwnGround(WorldArmy a)
        {
            // Broader than the garrison test because any owned cell counts, not just the capital.
            // Stricter because no battle may be running on that cell, even when the army itself is
            // not in it.
            return !a.Marching && a.BattleId == 0 && world.Owner[a.Cell] == Me && world.BattleAt(a.Cell) == null;
        }

        /// <summary>
        /// Builds the panel for the unit at index unit in a.Troops: title and stats,
        /// train/read/scroll buttons, an XP line, job chips or weapon slots, then move and saddle
        /// controls.
        /// </summary>
        private void UnitPanel(WorldArmy a, int unit)
        {
            float w = troopSide.rect.width;
            PawnDef u = a.Troops[unit];
            Realm rm = world.RealmOf(Me);
            int xp = World.XpOf(a, unit);
            int top = world.MaxUnitLevel(Me);
            // none marks a level-0 basic unit that still needs a job; it switches most labels and
            // reasons below.
            bool none = u.Level == 0 && Jobs.IsBasic(u.Id);
            bool garrison = a.Cell == world.Players[Me].Capital && !a.Marching && a.BattleId == 0;
            // ord is the unit's position in the drill queue, or negative when not queued. Position
            // 0 is the order currently training.
            int ord = world.DrillOrderOf(Me, a.Id, unit);
            bool drilling = ord >= 0;
            Gui.TopLeft(Gui.Text(troopSide, SoldierLooks.DisplayName(u) + "  Lv." + u.Level + (none ? "  ·  no job yet" : ""), 32f,
                GuiPro.Ink).rectTransform, 20f, 12f, w - 40f, 42f);
            string job = JobSkills.Active(u.Id);
            // With an active job skill, the text shows the job and its rage cost, followed by any
            // special. Without one, it shows only the special text, which may be null and is then
            // omitted.
            string playskill = job != null ? job + " at " + JobSkills.Rage(u.Id) + " rage"
                + (SoldierLines.SpecialText(u.Id) is string special ? "; " + special : "") : SoldierLines.SpecialText(u.Id);
            Gui.TopLeft(Gui.Text(troopSide, PawnType.Name(u.Type) + (u.Mounted ? " on a horse" : "") + "  ·  " + u.Hp + " health  ·  " + u.Attack
                + " attack  ·  reach " + u.Range + (playskill != null ? "  ·  " + playskill : ""), 20f, GuiPro.InkSoft).rectTransform,
                20f, 54f, w - 40f, 34f);

            // Train it; or, with no job yet, the job of its line to train into.
            var trainable = new System.Collections.Generic.List<int>();
            // Only jobs of the unit's line that the realm has unlocked can be picked; units that
            // already have a job leave this list empty.
            if (none && rm != null)
                foreach (int b in Jobs.JobsOf(u.Id))
                    if (rm.Unlocked.Contains(b)) trainable.Add(b);
            // The target job is 0 for units with a job. For jobless units it is, in order: the
            // current jobPick if trainable, the job of its queued order, the first trainable job,
            // else 0.
            int basePick = !none ? 0
                : trainable.Contains(jobPick) ? jobPick
                : (drilling && trainable.Contains(rm.DrillQueue[ord].Job) ? rm.DrillQueue[ord].Job
                : (trainable.Count > 0 ? trainable[0] : 0));
            float tw = (w - 60f) / 3f;
            RectTransform tr = Gui.TopLeft(Gui.Spawn(drilling ? "Button_02_Yellow" : "Button_02_Green", troopSide), 20f, 92f, tw, 76f);
            // Cost of the next level. A jobless unit is priced for level 1, and a level-3 unit for
            // level 4.
            int[] cost = World.TrainLevelCost(none ? 1 : u.Level + 1);
            // The price lists food, Books only when needed (with the plural), and training time in
            // minutes, so 90 seconds shows as "1.5 min".
            string price = cost[Res.Food] + " food" + (cost[Res.Books] > 0 ? ", " + cost[Res.Books] + " Book" + (cost[Res.Books] == 1 ? "" : "s") : "")
                + ", " + (world.TrainLevelSeconds(Me, none ? 1 : u.Level + 1) / 60f).ToString("0.#") + " min";
            // While queued the button cancels. Otherwise it offers the job to train into, "Pick
            // its job", "Top level", or the next level with its price.
            TextMeshProUGUI trT = Gui.SetText(tr, drilling ? "Call off its training"
                : none ? (basePick != 0 ? "Train as " + PawnTable.Get(basePick, 1)?.Name + "\n" + price : "Pick its job")
                : (u.Level >= top ? "Top level" : "Train to Lv." + (u.Level + 1) + "\n" + price));
            if (trT != null) { trT.enableAutoSizing = true; trT.fontSizeMin = 14f; trT.fontSizeMax = trT.fontSize; }
            int pick = basePick;
            // Queued units get a stop order. A jobless unit with a pick gets DrillJob carrying the
            // job in C. Every other case is a plain Drill with C = pick, which is 0 for units that
            // already have a job.
            UiButton trBtn = Gui.Pressable(tr, () => TroopDo(drilling
                ? new Command { Kind = CommandKind.Drill, A = a.Id, B = unit, S = "stop" }
                : new Command { Kind = none && pick != 0 ? CommandKind.DrillJob : CommandKind.Drill, A = a.Id, B = unit, C = pick }));
            // CanTrain is skipped while drilling, so calling off training is never blocked.
            string trWhy = drilling ? null : world.CanTrain(Me, a, unit, pick);
            Enable(trBtn, trWhy == null, trWhy);

            // Read a Book, or use an EXP Scroll.
            int books = rm != null ? rm.Amount(Res.Books) : 0;
            int scrolls = rm != null ? rm.Amount(Res.Scrolls) : 0;
            RectTransform rd = Gui.TopLeft(Gui.Spawn("Button_02_Blue", troopSide), 30f + tw, 92f, tw, 76f);
            TextMeshProUGUI rdT = Gui.SetText(rd, "Read a Book" + " (" + books + ")");
            if (rdT != null) { rdT.enableAutoSizing = true; rdT.fontSizeMin = 14f; rdT.fontSizeMax = rdT.fontSize; }
            UiButton rdBtn = Gui.Pressable(rd, () => TroopDo(new Command { Kind = CommandKind.ReadBooks, A = 1, B = a.Id, C = unit }));
            // A Book is refused for a jobless unit with no pick once its XP has reached XpTo[1],
            // since it must take a job first. A unit with a job is refused at the level cap.
            string rdWhy = books == 0 ? "no Books: a Scriptorium makes them"
                : (!garrison ? "units read at home"
                : (u.Type == PawnType.Machine ? "machines don't read"
                : (none && pick == 0 && xp >= Jobs.XpTo[1] ? "it has 30 XP: give it a job"
                : (!none && u.Level >= top ? "level " + top + " is the most: raise the Drill Ground" : null))));
            Enable(rdBtn, rdWhy == null, rdWhy);

            RectTransform sk = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", troopSide), 40f + 2f * tw, 92f, tw, 76f);
            TextMeshProUGUI skT = Gui.SetText(sk, "EXP Scroll" + " (" + scrolls + ")");
            if (skT != null) { skT.enableAutoSizing = true; skT.fontSizeMin = 14f; skT.fontSizeMax = skT.fontSize; }
            UiButton skBtn = Gui.Pressable(sk, () => TroopDo(new Command { Kind = CommandKind.UseScroll, A = a.Id, B = unit, C = pick }));
            // Unlike Books, a jobless unit with no pick is refused a scroll whatever its XP.
            string skWhy = scrolls == 0 ? "no EXP Scrolls: a War Academy makes them"
                : (!garrison ? "only at home"
                : (u.Type == PawnType.Machine ? "machines don't read"
                : (none && pick == 0 ? "pick a job of its line in a Barracks job slot"
                : (!none && u.Level >= top ? "level " + top + " is the most: raise the Drill Ground" : null))));
            Enable(skBtn, skWhy == null, skWhy);

            // The next-level XP target is clamped to Jobs.MaxLevel, so a unit at or above it shows
            // only its XP as the top.
            int at = System.Math.Min(Jobs.MaxLevel, u.Level + 1);
            string right = none ? "Level 0: train it at the Drill Ground to take its job"
                : u.Level >= Jobs.MaxLevel ? "XP " + xp + ": the top" : "XP " + xp + " / " + Jobs.XpTo[at] + " to Lv." + at;
            // Only the head of the queue shows a countdown, clamped at zero. Later orders show
            // their 1-based place in the queue.
            if (drilling) right += ord == 0 ? "  ·  training: " + System.Math.Max(0f, (rm.DrillReadyMs - world.TimeMs + 999)/1000) + " s to the next level"
                : "  ·  number " + (ord + 1) + " in the Drill Ground's queue";
            Gui.TopLeft(Gui.Text(troopSide, right, 21f, GuiPro.InkWarm).rectTransform, 20f, 176f, w - 40f, 30f);

            // The job picks, or both weapon slots as equipped.
            RectTransform row = Gui.TopLeft(Ui.Rect(troopSide, "Jobs"), 20f, 250f, w - 40f, 72f);
            // Each job chip takes a fifth of the row's width, less an 8 px gap.
            float chip = (w - 40f) / 5f;
            if (none)
            {
                Gui.TopLeft(Gui.Text(troopSide, "Its job", 24f, GuiPro.InkWarm).rectTransform, 20f, 212f, 300f, 34f);
                int[] jobs = Jobs.JobsOf(u.Id);
                // jb is declared inside the loop body, so each chip's lambda captures its own job
                // instead of a shared loop variable.
                for (int i = 0; i < jobs.Length; i++) { int jb = jobs[i];
                    bool yours = trainable.Contains(jb);
                    // The chip matching the current pick is blue, the others yellow.
                    RectTransform o = Gui.TopLeft(Gui.Spawn(jb == basePick ? "Button_02_Blue" : "Button_02_Yellow", row),
                        i * chip, 0f, chip - 8f, 68f);
                    TextMeshProUGUI oT = Gui.SetText(o, PawnTable.Get(jb, 1)?.Name ?? "Job");
                    if (oT != null) { oT.enableAutoSizing = true; oT.fontSizeMin = 12f; oT.fontSizeMax = 20f; }
                    // Choosing a chip stores jobPick, clears troopKey and calls RefreshTroopCard,
                    // so basePick is recomputed from the new choice. Chips for jobs not yet
                    // unlocked stay disabled.
                    Enable(Gui.Pressable(o, () => { jobPick = jb; troopKey = null; RefreshTroopCard(); }),
                        yours, yours ? null : "pick it in a Barracks job slot first");
                }
            }
            else
            {
                Gui.TopLeft(Gui.Text(troopSide, "Weapon 1 and Weapon 2", 24f, GuiPro.InkWarm).rectTransform, 20f, 212f, 400f, 34f);
                // s runs over 0 and 1, while GearOf takes the 1-based slot number.
                for (int s = 0; s < 2; s++)
                {
                    int gid = World.GearOf(a, unit, s + 1);
                    RectTransform o = Gui.TopLeft(Gui.Spawn(gid != 0 ? "Button_02_Blue" : "Button_02_Yellow", row),
                        s * (w - 40f) / 2f, 0f, (w - 40f) / 2f - 8f, 68f);
                    // An empty second slot explains that it opens at Blacksmith level 8 while
                    // WeaponSlots is below 2.
                    TextMeshProUGUI oT = Gui.SetText(o, gid != 0 ? ItemName(gid) + " (" + Items.StudyOf(gid) + "/8)"
                        : (s == 1 && world.WeaponSlots(Me) < 2 ? "opens at Blacksmith Lv.8" : "empty"));
                    if (oT != null) { oT.enableAutoSizing = true; oT.fontSizeMin = 12f; oT.fontSizeMax = 20f; }
                    // Either slot opens the same unit card as the Weapons button below.
                    Gui.Pressable(o, () => OpenUnitCard(a, unit));
                }
            }
            RectTransform full = Gui.TopLeft(Gui.Spawn("Button_02_Blue", troopSide), 20f, 326f, 380f, 56f);
            Gui.SetText(full, "Weapons");
            Gui.Pressable(full, () => OpenUnitCard(a, unit));
            Gui.TopLeft(Gui.Text(troopSide, none ? "Pick its job, then train it." : "Its job's weapon is its own; Weapon 1 and 2 take the Blacksmith's pieces.",
                18f, GuiPro.InkSoft).rectTransform, 420f, 330f, w - 440f, 50f);

            // Move it into another troop on this cell, or into a new one.
            var into = world.Armies.FindAll(o => o.Owner == Me && o != a && o.Cell == a.Cell && !o.Marching && o.BattleId == 0 && o.Troops.Count < World.MaxUnits);
            RectTransform mt = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", troopSide), 20f, 390f, 380f, 76f);
            Gui.SetText(mt, into.Count > 0 ? "Move to troop " + into[0].Id : "Move to a new troop");
            int toId = into.Count > 0 ? into[0].Id : -1;
            // troopPick is reset before the move, because the unit leaves its place in this troop.
            Gui.Pressable(mt, () => { troopPick = -1; TroopDo(new Command { Kind = CommandKind.MoveUnit, A = a.Id, B = unit, C = toId }); });

            // Saddle or unsaddle this one.
            RectTransform mo = Gui.TopLeft(Gui.Spawn(u.Mounted ? "Button_02_Yellow" : "Button_02_Blue", troopSide), 420f, 390f, 300f, 76f);
            // A mounted unit's label names its current horse quality; an unmounted one names the
            // chosen saddleQ, if any.
            Gui.SetText(mo, u.Mounted ? "Unsaddle (" + World.HorseNames[World.HorseQOf(a, unit)] + " horse)"
                : (saddleQ < 0 ? "Saddle" : "Saddle (" + World.HorseNames[saddleQ] + ")"));
            UiButton moBtn = Gui.Pressable(mo, () => TroopDo(new Command { Kind = CommandKind.Saddle, A = a.Id, B = unit, C = u.Mounted ? 0 : 1,
                S = saddleQ < 0 ? null : saddleQ.ToString() }));
            // Unsaddling needs only own ground. Saddling also needs a unit that can ride, a Barn,
            // and horses in stock.
            string moWhy = !OwnGround(a) ? "horses are saddled on your own land, out of battle"
                : (u.Mounted ? null : (!SoldierLines.CanRide(u) ? "this kind doesn't ride"
                : (world.BarnLevel(Me) == 0 ? "build a Barn to breed horses" : (rm == null || rm.Horses == 0 ? "no horses in the Barn" : null))));
            Enable(moBtn, moWhy == null, moWhy);
            // The riding trade-off hint appears only for units that could mount but are not
            // mounted yet.
            if (!u.Mounted && SoldierLines.CanRide(u))
            {
                string gain = u.Type == PawnType.Peltast ? "+50% speed: Knights ride best"
                    : u.Type == PawnType.Archer ? "+40% speed, 15% more misses"
                    : u.Type == PawnType.Sowar ? "+40% speed, -20% magic" : "+15% speed, -20% attack";
                Gui.TopLeft(Gui.Text(troopSide, "On a horse: " + gain, 18f, GuiPro.InkSoft, TextAlignmentOptions.Right).rectTransform,
                    320f, 216f, w - 340f, 28f);
            }
        }

        // The smith's work card.
        public bool ForgeCardOpen { get { return forgeCanvas != null; } }

        /// <summary>
        /// Does nothing if the card is already open. A ForgeKeys component on the canvas gets a
        /// reference back to this view.
        /// </summary>
        private void OpenForgeCard()
        {
            if (forgeCanvas != null) return;
            forgeCanvas = Ui.Canvas("Forge card", 45);
            RectTransform wall = (RectTransform)forgeCanvas.transform;
            forgeCanvas.gameObject.AddComponent<ForgeKeys>().View = this;
            RectTransform dim = Gui.Block(wall, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
            Ui.Fill(dim);
            // The dim layer takes raycasts, so clicks do not reach the world behind the card.
            dim.GetComponent<Image>().raycastTarget = true;
            RectTransform holder = Ui.At(Ui.Rect(wall, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1640f, 960f));
            // Scales the 1640×960 card down to fit the canvas width with a 16 px margin each side.
            // A 1400-wide canvas gives 1368/1640 ≈ 0.83. The height term 1048/960 is above 1, so
            // it never lowers the scale.
            float fit = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / 1640f, 1048f / 960f);
            holder.localScale = new Vector3(fit, fit, 1f);
            forgeCard = Gui.Spawn("Popup_Box_02_DecoLine_Basic", holder);
            Ui.Fill(forgeCard);
            forgeCard.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
            forgeBody = Ui.Rect(forgeCard, "Body");
            Ui.Fill(forgeBody);
            Tween.PopIn(forgeCard, 0.38f, 0f, 0.82f);
            // forgeKey is cleared before the first RefreshForgeCard.
            forgeKey = null;
            RefreshForgeCard();
        }

        private void CloseForgeCard()
        {
            // Closing twice is harmless: the second call sees forgeCanvas already null.
            if (forgeCanvas == null) return;
            Canvas c = forgeCanvas;
            // The field is cleared at once so ForgeCardOpen reports false during the pop-out. The
            // captured canvas c is destroyed when the tween ends.
            forgeCanvas = null;
            Tween.PopOut(forgeCard, () => { if (c != null) Destroy(c.gameObject); });
            // The troop card is redrawn so its counts reflect any forging done on the card.
            troopKey = null;
            RefreshTroopCard();
        }


        /// <summary>
        /// Pieces use their blueprint's icon. Non-gear ids use the icon of the matching troop type,
        /// or a hammer when PawnTable has no entry. Head gear and the last case pick from
        /// tier-indexed arrays whose entry 0 is empty.
        /// </summary>
        private static string ItemIcon(int id)
        {
            if (Items.IsPiece(id)) return BlueprintIcon(Items.BlueprintOfPiece(id));
            if (!GearTable.IsGear(id)) { PawnDef m = PawnTable.Get(id, 1); return m != null ? TroopIcon(m.Type) : "Gear_Weapons_Hammer_01"; }
            GearDef g = GearTable.Get(id);
            if (g.Slot == GearTable.Head) return new[] { "", "Gear_Helmet_01", "Gear_Helmet_03", "Gear_Helmet_05_Purple" }[g.Tier];
            if (g.Slot == GearTable.Body) return "Gear_Chest_01";
            return new[] { "", "Item_Flag_02_White", "Item_Flag_02_Blue", "Item_Flag_02_Purple" }[g.Tier];
        }

        private static string ItemName(int id)
        {
            // Pieces and gear use their own names (gear falls back to "Gear"). Any other id is
            // treated as a troop and named through SoldierLooks.
            return Items.IsPiece(id) ? Items.Name(id) : (GearTable.IsGear(id) ? GearTable.Get(id)?.Name ?? "Gear"
                : SoldierLooks.DisplayName(PawnTable.Get(id, 1)));
        }
        internal static string BlueprintIcon(Items.Blueprint b)
        {
            // A null blueprint gets the sword icon. A nonzero Kind returns the model string itself
            // as the icon name.
            if (b == null) return "Gear_Weapons_Sword_01";
            if (b.Kind != 0) return b.Model;
            string m = b.Model ?? "";
            // Substring checks run in order and the first match wins, so a model containing both
            // "axe" and "bow" gets the axe icon. Anything unmatched, including a null model, falls
            // back to the sword.
            if (m.Contains("axe")) return "Gear_Weapons_Axe_01";
            if (m.Contains("hammer")) return "Gear_Weapons_Hammer_01";
            if (m.Contains("bow")) return "Gear_Bow_01";
            if (m.Contains("halberd") || m.Contains("scythe")) return "Gear_Weapons_Spear_01";
            if (m.Contains("staff")) return "Item_Book_02_Purple";
            if (m.Contains("dagger") || m.Contains("fist")) return "Gear_Weapons_Sickle_01";
            return "Gear_Weapons_Sword_01";
        }
        // The weapon's stats at this study and gem, or their full ranges.
        internal static string BlueprintStats(Items.Blueprint b, int study, int gem, bool ranges = false)
        {
            // One entry per stat range of the blueprint, joined with " · ".
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            foreach (Items.StatRange r in b.Stats)
            {
                // Range mode shows min-max, with a minus for DamageTaken and a plus otherwise, and
                // a percent sign unless the stat is flat, for example "+3-7%". Otherwise the value
                // at the given study and gem is formatted by StatText.
                lines.Add(ranges
                    ? Items.StatNames[(int)r.Stat] + " " + (r.Stat == Items.Stat.DamageTaken ? "-" : "+") + r.Min + "-" + r.Max + (Items.Flat(r.Stat) ? "" : "%")
                    : Items.StatText(r.Stat, Items.ValueAt(r, study, gem)));
            }
            return string.Join("  ·  ", lines);
        }
        /// <summary>
        /// Rich-text study label, coloured gold, out of 8.
        /// </summary>
        internal static string Stars(int study) { return "<color=#C08010>Study " + study + "/8</color>"; }

        private static string ItemWhat(int id)
        {
            // Gear describes its slot, tier, effect and the units it suits.
            if (GearTable.IsGear(id)) { GearDef g = GearTable.Get(id); return GearTable.SlotNames[g.Slot] + ", tier " + g.Tier + ": " + GearTable.Effect(g) + " (" + GearTable.Suits(g) + ")"; }
            // Other ids take their tier from the last two digits: 5 or more gives tier 3, 3-4
            // gives tier 2, and 0-2 gives tier 1. So 1204 is tier 2.
            int t = id % 100 >= 5 ? 3 : (id % 100 >= 3 ? 2 : 1);
            return "weapon, tier " + t + ": a second weapon for " + (PawnTable.Get(Jobs.BasicOf(id), 0)?.Name ?? "its line") + "s";
        }

        private static string CostText(int[] cost)
        {
            System.Collections.Generic.List<string> p = new System.Collections.Generic.List<string>();
            // Lists only positive amounts, in Res order with lowercase names, for example "40
            // food, 2 books". A cost of all zeros yields an empty string.
            for (int i = 0; i < Res.Count; i++) if (cost[i] > 0) p.Add(cost[i] + " " + Res.Names[i].ToLowerInvariant());
            return string.Join(", ", p);
        }
    }
}
