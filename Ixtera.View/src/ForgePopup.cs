/*
 * Draws the Blacksmith building panel and its modal dialogs with Unity UI and TextMesh Pro. The
 * panel holds the row of blueprint slots, the selected blueprint with its gem slot and forge
 * buttons, the armoury strip of forged pieces and the forge queue. Each draw and each modal body
 * reads the realm again from the World, and player actions go out as Command objects through the
 * popup's Do or through WorldSession.Do. Choices that must outlive a redraw sit in the popup's
 * State under keys such as "sel", "gem", "gemAsk", "infoTab", "exTab" and "mergePick", and the
 * modals use these keys to hand values back to the panel. Register must run first so that
 * BuildingPopups sends the Blacksmith to Draw. From there, picking, confirming, choosing a gem,
 * the info sheets and merging chain into one another.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Blueprint = Ixtera.Sim.Items.Blueprint;
using StatRange = Ixtera.Sim.Items.StatRange;
using Stat = Ixtera.Sim.Items.Stat;

namespace Ixtera.View
{
    // Blacksmith (B28).
    //
    //   Two kinds of slot open with the Blacksmith's level
    //   (World.SmithSlotLevels): the NORMAL slots take a blueprint of any
    //   kind from the slot's tier group, for any unit or job; the EXCLUSIVE
    //   slots forge the OWN weapon of a job the realm has unlocked at the
    //   Barracks, with its own stats. Exclusives show in GOLD frames with
    //   the job's unit over its weapon. A picked blueprint stays for good.
    public static class ForgePopup
    {
        /// <summary>
        /// Total panel width. It is used only to spread the slot tiles: the room left after the two
        /// 40-unit margins and every 112-unit tile is split evenly over the gaps between
        /// neighbouring tiles.
        /// </summary>
        private const float W = 1560f;

        /// <summary>
        /// Local aliases for the gem ids. NoGem means "no gem" everywhere in this class: in the
        /// popup state values, in CostRow and Pic parameters, and in forge commands. Comparing
        /// against it decides whether a gem icon, a gem cost or a gem name is drawn.
        /// </summary>
        private const int NoGem = Items.NoGem, Diamond = Items.Diamond, Emerald = Items.Emerald;
        /// <summary>
        /// The two blueprint kinds tested here. Weapons get tier-coloured frames and are the only
        /// blueprints a merge can draw from. Capes are the one kind refused a gem, and a selected
        /// cape draws the narrower panel with no gem tile.
        /// </summary>
        private const int KindWeapon = Items.Weapon, KindCape = Items.Cape;
        /// <summary>
        /// Job kinds as stored in ForgeJob.Kind. JobMs, JobWord and the queue tags branch on them,
        /// and any kind they do not name falls to the plain piece-forging case.
        /// </summary>
        private const int JobMake = ForgeJob.Piece, JobRestudy = ForgeJob.Restudy, JobExclusive = ForgeJob.Exclusive, JobReroll = ForgeJob.Reroll, JobMerge = ForgeJob.Merge;
        /// <summary>
        /// Most jobs the forge queue holds. It caps the batch size, feeds ExForgeWhy's room message
        /// and fixes the number of queue tiles drawn; tiles past the queued jobs are faded.
        /// </summary>
        private const int ForgeQueue = 10;
        /// <summary>
        /// Number of resource kinds. Each cost loop stops at this or at the array's length,
        /// whichever comes first, so a shorter cost array is read safely.
        /// </summary>
        private const int Resources = Res.Count;
        /// <summary>
        /// Restudy steps from a new blueprint to full stars. The four stars show two steps each,
        /// and gems and "Top stats" both key on reaching this step.
        /// </summary>
        private const int StudyMax = 8;
        /// <summary>
        /// Coin price of a paid reset in the chooser. The reset button is enabled for a paid reset
        /// only when the session is online and the balance is at least this much.
        /// </summary>
        private const int ResetPrice = 30;

        public static void Register()
        {
            // Hooks Draw in as the Blacksmith's popup body. Until this runs, nothing in this class
            // is reachable from the building.
            BuildingPopups.Register(World.Blacksmith, Draw);
        }

        private static int Level
        {
            // The local player's Blacksmith level, read again on every use so that a level gained
            // or lost between draws takes effect at once. Zero means no Blacksmith, which
            // ExForgeWhy turns into "build a Blacksmith first".
            get { return Pk.W.SmithLevel(Pk.Me); }
        }

        private static int SlotTier(int slot)
        {
            // The tier comes from the level at which the slot opens, not from the slot's index. An
            // opening level below 7 gives tier 1, 7 to 14 gives tier 2, and 15 or more gives tier
            // 3. A slot that opens at Lv.12 offers up to tier 2.
            int need = World.SmithSlotLevels[slot];
            return need < 7 ? 1
                 : need < 15 ? 2 : 3;
        }

        private static int NormalNo(int slot)
        {
            // A 1-based number among normal slots only. It counts every non-exclusive slot from 0
            // up to and including this one. If slot 2 of slots 0 to 3 is exclusive, slot 3 becomes
            // normal slot 3.
            int n = 0;
            for (int s = 0; s <= slot; s++)
                if (!World.IsExclusiveSlot(s))
                    n++;
            return n;
        }

        private static int ExNo(int slot)
        {
            // The exclusive slot that opens at level 8 is numbered 1, and any other exclusive slot
            // is numbered 2.
            return World.SmithSlotLevels[slot] == 8 ? 1 : 2;
        }

        private static string SlotWord(int slot)
        {
            // Slot wording for the unlock dialog, such as "normal slot 3" or "exclusive slot 1".
            // Both numbers are 1-based.
            return World.IsExclusiveSlot(slot)
                ? "exclusive slot " + ExNo(slot)
                : "normal slot " + NormalNo(slot);
        }

        private static string JobName(int job)
        {
            // The job's name comes from its level-1 pawn entry. When there is no entry, the name
            // falls back to "Soldier".
            return PawnTable.Get(job, 1)?.Name ?? "Soldier";
        }

        private static string ExName(int job)
        {
            return Exclusives.Name(job);
        }

        private static string GemIcon(int gem)
        {
            // Any gem other than the Diamond gets the green icon, NoGem included. Callers
            // therefore test for NoGem before drawing a gem.
            return gem == Diamond ? "Economy_Gem_02_Blue" : "Economy_Gem_02_Green";
        }

        private static string GemWords(int gem)
        {
            return gem == Diamond
                ? "HP, DEF and defensive effects (healing, less damage taken, dodge, lifesteal)"
                : "ATK and offensive effects (splash, damage over time, crits, attack speed)";
        }

        private static int GemPct(int gem)
        {
            // Percent figure used only in text: 20 for the Diamond and 30 for anything else. No
            // stat is computed from it here.
            return gem == Diamond ? 20 : 30;
        }

        private static string GemNote(int gem)
        {
            // Full one-line gem description used for the gem tile and armoury tooltips: the gem's
            // name, what it raises, its percent, and then the fixed durability text.
            return Items.GemNames[gem] + ": " + GemWords(gem) + " +" + GemPct(gem)
                + "%  ·  never breaks, never needs repair, never lost: "
                + "back in the armoury 10 min after its unit falls";
        }

        private static string FrameOf(bool ex, Blueprint b)
        {
            // The checks run in order. An exclusive is always gold. A missing blueprint or any
            // kind other than a weapon is brown. A weapon is coloured by tier: red for 3 and up,
            // plum for 2, blue otherwise.
            if (ex)
                return "ItemFrame_01_Normal_Yellow";
            if (b == null || b.Kind != KindWeapon)
                return "ItemFrame_01_Normal_Brown";
            if (b.Tier >= 3)
                return "ItemFrame_01_Normal_Red";
            return b.Tier == 2 ? "ItemFrame_01_Normal_Plum" : "ItemFrame_01_Normal_Blue";
        }

        // the job's own weapon model, a sword when it has none
        private static string WeaponIcon(int job)
        {
            // The right-hand model is used when it is set, otherwise the left-hand one. With no
            // kit, or neither hand set, the icon falls back to a plain sword. The model is wrapped
            // in a temporary weapon blueprint only so that WorldView can resolve its icon name.
            SoldierLooks.Kit k = SoldierLooks.For(PawnTable.Get(job, 1));
            string model = k != null && k.Right != null ? k.Right : k != null ? k.Left : null;
            return model != null
                ? WorldView.BlueprintIcon(new Blueprint { Kind = KindWeapon, Model = model })
                : "Gear_Weapons_Sword_01";
        }

        /// <summary>
        /// Lays out one item picture inside a square of the given size. The icon fills the middle
        /// 80%. An exclusive also puts its job's unit, at 55% of the size, over the lower-left
        /// corner. A gem badge at 42% sits at the top right, slightly above the frame. For size 104
        /// the icon starts 10.4 in and is 83.2 across.
        /// </summary>
        private static void Pic(Transform parent, bool ex, Blueprint b, int job,
                                int gem, float x, float y, float size)
        {
            if (ex)
            {
                Pk.Img(parent, WeaponIcon(job), x + size * 0.1f, y + size * 0.1f,
                       size * 0.8f, size * 0.8f);
                Pk.Unit(parent, PawnTable.Get(job, 1), x - size * 0.06f,
                        y + size * 0.48f, size * 0.55f, size * 0.55f);
            }
            else
            {
                Pk.Img(parent, WorldView.BlueprintIcon(b), x + size * 0.1f,
                       y + size * 0.1f, size * 0.8f, size * 0.8f);
            }
            // With NoGem no badge is drawn. That covers every exclusive here and every normal
            // picture without a chosen gem.
            if (gem != NoGem)
                Pk.Img(parent, GemIcon(gem), x + size * 0.6f, y - size * 0.04f,
                       size * 0.42f, size * 0.42f);
        }

        // four stars of two restudies each: a greyed copy behind, the filled part on top
        private static void Stars(Transform parent, int n, float x, float y,
                                  float size, float gap = 2f)
        {
            // Star i covers restudies 2i and 2i+1, and its fill is (n − 2i) clamped to 0..2, then
            // halved. For n = 5, stars 0 and 1 are full, star 2 is half (5 − 4 = 1) and star 3 is
            // empty (−1 clamped to 0). Any n of 8 or more shows four full stars.
            for (int i = 0; i < 4; i++)
            {
                float sx = x + i * (size + gap);
                float filled = Mathf.Clamp(n - 2 * i, 0, 2) / 2f;
                // The greyed star is always drawn so that empty stars keep their place in the row.
                Graphic back = Pk.Img(parent, "Economy_Star_01_Yellow", sx, y, size, size);
                back.color = new Color(0.5f, 0.5f, 0.5f, 0.8f);
                if (filled <= 0f)
                    continue;
                Image front = Pk.Img(parent, "Economy_Star_01_Yellow", sx, y, size, size);
                // A horizontally filled image from the left shows a half star for one restudy
                // without a separate half-star sprite.
                front.type = Image.Type.Filled;
                front.fillMethod = Image.FillMethod.Horizontal;
                front.fillOrigin = (int)Image.OriginHorizontal.Left;
                front.fillAmount = filled;
            }
        }

        // yellow exclusive frame behind a piece (placed before the piece)
        private static void Ring(Transform parent, RectTransform behind,
                                 float x, float y, float w, float h)
        {
            // The ring is created after the tile, then SetSiblingIndex moves it to the tile's
            // index, which pushes the tile one place later. The tile and the picture drawn after
            // it then render over the ring. Callers therefore place the ring right after the tile
            // and before its picture.
            RectTransform r = Pk.Piece(parent, "ItemFrame_01_Normal_Yellow", x, y, w, h, null);
            r.SetSiblingIndex(behind.GetSiblingIndex());
        }

        private static void Fade(RectTransform rt, float alpha)
        {
            // An existing CanvasGroup is reused, so repeated calls only change the alpha instead
            // of stacking components. The alpha dims the rect together with all its children.
            CanvasGroup cg = rt.GetComponent<CanvasGroup>(); if (cg == null) cg = rt.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = alpha;
        }

        // "Forge: [icon] 2,200 [icon] 650 ..." side by side, amounts red
        // where the realm is short; ms >= 0 appends the clock and time last,
        // a gem adds its icon and one
        private static RectTransform CostRow(Transform parent, string label, int[] cost,
                                             float x, float y, float w, float h, float size,
                                             Realm have = null, long ms = -1,
                                             int gem = NoGem,
                                             TextAnchor anchor = TextAnchor.MiddleLeft,
                                             string after = null)
        {
            // The row is a horizontal stack whose children set their own widths. Each Word takes
            // its text's preferred width plus 8, and each Picture takes size + 4, so the row reads
            // left to right at content width. The order is: label, icon and amount for each priced
            // resource, the gem, "free" when nothing is priced, the clock, then the trailing text.
            RectTransform row = Gui.TopLeft(Ui.Rect(parent, "Cost"), x, y, w, h);

            void Word(string s, Color c, bool numbers = false)
            {
                TextMeshProUGUI t = Gui.Text(row, s, size, c, TextAlignmentOptions.Left,
                                              numbers);
                t.textWrappingMode = TextWrappingModes.NoWrap;
                Ui.Size(t, t.preferredWidth + 8f, h);
            }

            void Picture(string icon)
            {
                Ui.Size(Gui.Picture(row, icon, size + 4f), size + 4f, size + 4f);
            }

            Ui.HStack(row, 8f, 0, anchor);
            // Width expansion is switched off so each child keeps the width Word or Picture gave
            // it, instead of being stretched across the row.
            row.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
            if (label != null)
                Word(label, Pk.Ink);
            bool any = false;
            // Only positive amounts appear. An amount turns red when a realm is given and it holds
            // less than that amount. Passing no realm, as the restudy table does, draws every
            // amount in ink.
            for (int r = 0; cost != null && r < Resources && r < cost.Length; r++)
            {
                if (cost[r] <= 0)
                    continue;
                any = true;
                Picture(WorldView.CostIconOf(r));
                Word(cost[r].ToString("N0"),
                     have != null && have.Amount(r) < cost[r] ? Pk.Red : Pk.Ink, true);
            }
            // A gem costs one unit of that gem, shown red when the realm has none left.
            if (gem != NoGem)
            {
                any = true;
                Picture(GemIcon(gem));
                Word("1", have != null && have.Gems[gem] < 1 ? Pk.Red : Pk.Ink, true);
            }
            // "free" appears only when nothing is priced and no time is given. A job with no cost
            // but a duration shows just the clock.
            if (!any && ms < 0)
                Word("free", Pk.Soft);
            // The default −1 hides the clock, while 0 still draws a clock reading zero time.
            if (ms >= 0)
            {
                Picture("Item_Clock_01_Gold");
                Word(Pk.Clock(ms), Pk.Ink, true);
            }
            if (after != null)
                Word(after, Pk.Ink);
            return row;
        }

        private static string CostWords(int[] c)
        {
            // Plain-text cost for tooltips and toasts. Each positive amount is followed by its
            // lower-cased resource name, and the parts are joined with commas. A null or all-zero
            // array gives "nothing".
            List<string> p = new List<string>();
            for (int r = 0; c != null && r < Resources && r < c.Length; r++)
                if (c[r] > 0)
                    p.Add(c[r] + " " + Res.Names[r].ToLowerInvariant());
            return p.Count > 0 ? string.Join(", ", p) : "nothing";
        }

        // does the realm hold this much of everything (times n)
        private static bool Afford(Realm r, int[] cost, int n = 1)
        {
            // Multiplies in long, so a large unit cost times a batch count cannot wrap an int
            // before the comparison. For example, a cost of 900 with n = 5 asks for 4,500 of that
            // resource. The check returns false at the first shortfall.
            for (int k = 0; k < Resources && k < cost.Length; k++)
                if (r.Amount(k) < (long)cost[k] * n)
                    return false;
            return true;
        }

        // forges of that slot already in r's queue
        private static int Pending(Realm r, int slot, int kind)
        {
            int n = 0;
            // Counts queued jobs that match both the slot and the kind. Callers use it to flag
            // queued restudies, so stars show done steps while the next step counts the queued
            // ones, and to tell whether a reroll is already waiting.
            foreach (ForgeJob j in r.ForgeJobs)
                if (j.Slot == slot && j.Kind == kind)
                    n++;
            return n;
        }

        /// <summary>
        /// Returns the first reason an order of n exclusives cannot go in, or null. The checks run
        /// in this order: no Blacksmith, slot not picked, not enough queue room, then resources for
        /// n copies. With 8 jobs queued and n = 3 the reason is "room for 2"; with 10 queued it
        /// reads "The queue is full (10)". Draw calls it with falling n to size a batch.
        /// </summary>
        private static string ExForgeWhy(Realm r, int slot, int n)
        {
            if (Level == 0)
                return "build a Blacksmith first";
            if (slot >= r.SmithSlots.Count || r.SmithSlots[slot].Picked == 0)
                return "pick that exclusive blueprint first";
            if (r.ForgeJobs.Count + n > ForgeQueue)
                return r.ForgeJobs.Count < ForgeQueue
                    ? "the forge's queue has room for " + (ForgeQueue - r.ForgeJobs.Count)
                    : "The queue is full (" + ForgeQueue + ")";
            if (!Afford(r, World.ExclusiveForgeCost(slot), n))
                return "Not enough wood, stone or gold";
            return null;
        }

        // what one job takes, at the smith's current time discount
        private static long JobMs(Realm r, ForgeJob j)
        {
            // Every duration is computed in seconds and turned into milliseconds at the end. All
            // kinds except merge go through the world's ForgeTime for this player. The slot's
            // blueprint is looked up once, and it is null for exclusive slots with no normal
            // blueprint.
            World w = Pk.W;
            int me = Pk.Me;
            Blueprint bp = w.BlueprintIn(me, j.Slot);
            switch (j.Kind)
            {
                case JobRestudy:
                    // A restudy's step is Extra, with negative values treated as 0. With a
                    // blueprint, the time is that blueprint's restudy seconds for the step.
                    // Without one, as for an exclusive, it is 120 seconds times (step + 1), so
                    // step 2 asks ForgeTime for 360 seconds.
                    return w.ForgeTime(me, bp != null
                        ? Items.RestudySeconds(bp, Math.Max(0, j.Extra))
                        : 120 * (Math.Max(0, j.Extra) + 1)) * 1000L;
                case JobExclusive:
                    return w.ForgeTime(me, World.ExclusiveForgeSeconds(j.Slot)) * 1000L;
                case JobReroll:
                    return w.ForgeTime(me, 60) * 1000L;
                case JobMerge:
                    // A merge is a flat 10 seconds and is not passed through ForgeTime.
                    return 10000L;
                default:
                    // Plain piece forging uses the blueprint's own seconds, or 10 when the slot
                    // has no blueprint.
                    return w.ForgeTime(me, bp != null ? bp.Seconds : 10)
                           * 1000L;
            }
        }

        // the job's word for the call-off toast
        private static string JobWord(ForgeJob j)
        {
            // Every kind not named here, exclusive forging included, is called "forging" in the
            // cancel toast.
            return j.Kind == JobRestudy ? "restudy"
                : j.Kind == JobReroll ? "reroll"
                : j.Kind == JobMerge ? "merge" : "forging";
        }

        /// <summary>
        /// Example: a percent stat ranging 3 to 9 reads "+(3 - 9)%".
        /// </summary>
        private static string Range(StatRange st)
        {
            // Damage taken is the one stat shown with a minus sign. Flat stats drop the percent sign.
            return (st.Stat == Stat.DamageTaken ? "-" : "+")
                + "(" + st.Min + " - " + st.Max + ")"
                + (Items.Flat(st.Stat) ? "" : "%");
        }

        /// <summary>
        /// Builds one "name value" text per stat, each valued at the given restudy step and gem,
        /// joined with a centred dot. The tile tooltip, the selected panel, the gem cards and the
        /// merge cards all use it.
        /// </summary>
        private static string NormalSummary(Blueprint b, int study, int gem)
        {
            List<string> parts = new List<string>();
            foreach (StatRange st in b.Stats)
                parts.Add(Items.StatText(st.Stat, Items.ValueAt(st, study, gem)));
            return string.Join("  ·  ", parts);
        }

        /// <summary>
        /// The values come from the piece id itself, so this shows what that forged piece carries,
        /// even if its blueprint has since been restudied.
        /// </summary>
        private static string PieceStats(int piece)
        {
            List<string> parts = new List<string>();
            foreach ((Stat stat, int value) in Items.StatsOf(piece))
                parts.Add(Items.StatText(stat, value));
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Only the stat type from Basic is used here. The value at the given restudy step comes
        /// from BasicAt.
        /// </summary>
        private static string BasicText(int job, int study)
        {
            (Stat s, _, _) = SmithExclusives.Basic(job);
            return Items.StatText(s, SmithExclusives.BasicAt(job, study));
        }

        // an exclusive's effects: its basic stat and fixed effect at its
        // restudy step, the random extra, and the merged pieces' stats
        private static List<string> ExEffects(SmithSlot s)
        {
            List<string> parts = new List<string>();
            parts.Add(BasicText(s.Picked, s.Study));
            parts.Add(SmithExclusives.FixedText(s.Picked, s.Study));
            // A negative or out-of-range Extra means no extra effect is set. The line is left out
            // instead of indexing past the pool.
            if (s.Extra >= 0 && s.Extra < SmithExclusives.Extras.Length)
                parts.Add(Items.StatText(SmithExclusives.Extras[s.Extra].Stat,
                                         SmithExclusives.Extras[s.Extra].Amount));
            // A merge id of 0 marks an empty merge row, and that row adds nothing.
            foreach (int m in new[] { s.Merge1, s.Merge2 })
                if (m != 0)
                    parts.Add(PieceStats(m));
            return parts;
        }

        // a slot's effects at its restudy step
        private static string Summary(Realm r, int slot, int gem)
        {
            // An exclusive joins its effect list with centred dots. A normal slot whose blueprint
            // id is unknown gives an empty string.
            SmithSlot s = r.SmithSlots[slot];
            if (World.IsExclusiveSlot(slot))
                return string.Join("  ·  ", ExEffects(s));
            Blueprint b = Items.Get(s.Picked);
            return b != null ? NormalSummary(b, s.Study, gem) : "";
        }

        // the slot's blueprint name, with the gem in front
        private static string SlotName(Realm r, int slot, int gem = NoGem)
        {
            SmithSlot s = r.SmithSlots[slot];
            if (World.IsExclusiveSlot(slot))
                return ExName(s.Picked);
            Blueprint b = Items.Get(s.Picked);
            // The gem name goes in front only for normal slots. An exclusive returns its plain
            // name, whatever gem is passed.
            string prefix = gem != NoGem ? Items.GemNames[gem] + " " : "";
            return prefix + (b?.Name ?? "?");
        }

        // forged copies of a job's exclusive in the armoury
        private static int ExInStore(Realm r, int job)
        {
            int n = 0;
            // Matches on the job id alone, so every forged copy of that job's exclusive counts,
            // whatever effects it was forged with.
            foreach (ExclusiveGear g in r.ExclusiveStore)
                if (g.Id == job)
                    n++;
            return n;
        }

        // why a slot's blueprint cannot take a gem, or null when it can
        private static string GemLock(Realm r, int slot)
        {
            // Checked in this order: exclusive slot, unknown blueprint, cape, then fewer than
            // eight restudies. A non-null result is what draws the padlock on the gem tile and
            // blocks GemAsk from opening.
            SmithSlot s = r.SmithSlots[slot];
            if (World.IsExclusiveSlot(slot))
                return "Exclusive weapons are forged without a gem for now";
            Blueprint b = Items.Get(s.Picked);
            if (b == null)
                return "No blueprint";
            if (b.Kind == KindCape)
                return "Capes don't take a gem: weapons, caps and armour do";
            if (s.Study < StudyMax)
                return "Needs full stars: restudied " + s.Study + " / " + StudyMax;
            return null;
        }

        // why a gem cannot go in a slot right now, or null when it can
        private static string GemWhy(Realm r, int slot, int gem)
        {
            // The slot-level locks come first, so their wording wins over the item rules below.
            string why = GemLock(r, slot);
            if (why != null)
                return why;
            // Next, the item rules decide for this particular gem at this study step. Their reason
            // has its first letter made upper case to match the other messages.
            why = Items.GemWhy(Items.Get(r.SmithSlots[slot].Picked), r.SmithSlots[slot].Study, gem);
            if (why != null)
                return char.ToUpperInvariant(why[0]) + why.Substring(1);
            // The last check is stock: with zero or fewer of this gem, the reason says where gems
            // come from.
            return r.Gems[gem] <= 0
                ? "No " + Items.GemNames[gem] + " left: they come from raid events, ruins and special events"
                : null;
        }

        // ---------------- the panel ----------------

        private static void Draw(Popup p, int cell)
        {
            // Rebuilds the whole panel from current realm state on every call. Taps only change
            // popup state or send commands, and the next draw shows the result. Without a realm
            // for the player, nothing is drawn.
            World w = Pk.W;
            RectTransform box = p.Box;
            int me = Pk.Me;
            Realm r = w.RealmOf(me);
            if (r == null)
                return;
            int level = Level;
            // Extra effects open for exclusives by level: 18 or more gives 3, 10 to 17 gives 2, 8
            // or 9 gives 1, and below 8 gives none. At Lv.12 the header reads "2 extra effects";
            // below 8 it reads "from Lv.8".
            int extraEffects = level >= 18 ? 3 : level >= 10 ? 2 : level >= 8 ? 1 : 0;
            int lastSlot = 0;
            // lastSlot ends as the highest-index normal slot the level has opened, and its tier
            // goes into the header. If no normal slot is open it stays 0, and slot 0's tier is
            // shown.
            for (int i = 0; i < World.SmithSlotLevels.Length; i++)
                if (!World.IsExclusiveSlot(i) && level >= World.SmithSlotLevels[i])
                    lastSlot = i;

            BuildingPopups.Header(p, cell,
                "normal blueprints up to " + Pk.B(Pk.C("#341B19", "tier " + SlotTier(lastSlot)))
                + "  ·  exclusives: "
                + Pk.B(Pk.C("#341B19", extraEffects > 0
                       ? extraEffects + " extra effect" + (extraEffects > 1 ? "s" : "")
                       : "from Lv.8"))
                + "  ·  forging and restudy time "
                + Pk.B(Pk.C("#2E8B2E", "-" + World.DrillDiscount(level) + "%")),
                null,
                "Forging in its queue is called off and paid back (gems too); blueprint slots above Lv.1 close until it levels up again.",
                "The blueprints you picked stay yours (for good), and so do your forged weapons.");

            // what the player holds: three resources and the two gems,
            // as an icon with its count
            {
                // Holdings row in the top right. It is right-aligned so that counts of any width
                // stay flush with the panel edge. Wood, stone and gold come first, then the
                // Diamond and the Emerald counts.
                RectTransform row = Gui.TopLeft(Ui.Rect(box, "Have"), 800f, 30f,
                                                650f, 56f);
                void Have(string icon, int n)
                {
                    Ui.Size(Gui.Picture(row, icon, 38f), 38f, 38f);
                    TextMeshProUGUI t = Gui.Text(row, n.ToString("N0"), 30f, Pk.Ink,
                                                 TextAlignmentOptions.Left, true);
                    t.textWrappingMode = TextWrappingModes.NoWrap;
                    Ui.Size(t, t.preferredWidth + 12f, 56f);
                }
                Ui.HStack(row, 10f, 0, TextAnchor.MiddleRight);
                row.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
                foreach (int k in new[] { Res.Wood, Res.Stone, Res.Gold })
                    Have(WorldView.CostIconOf(k), r.Amount(k));
                Have(GemIcon(Diamond), r.Gems[Diamond]);
                Have(GemIcon(Emerald), r.Gems[Emerald]);
            }

            // Upgrade strip for the building, with Gain supplying the text for what each level
            // brings.
            BuildingPopups.UpgradeStrip(p, cell, Gain, 130f, 92f);

            // picked blueprints, normal and exclusive
            int normals = 0, exclusives = 0;
            // Counts picked slots, stopping at the shorter of the realm's slot list and the level
            // table. The /8 and /2 in the caption below are fixed text, not derived from these
            // counts.
            for (int s = 0; s < r.SmithSlots.Count && s < World.SmithSlotLevels.Length; s++)
            {
                if (r.SmithSlots[s].Picked == 0)
                    continue;
                if (World.IsExclusiveSlot(s))
                    exclusives++;
                else
                    normals++;
            }
            Pk.Text(box, "Blueprints " + Pk.C("#8B5C45",
                "·  normal " + normals + "/8"
                + "  ·  exclusive " + exclusives + "/2"
                + "  ·  gold = exclusive"),
                    44f, 232f, 900f, 40f, 30f);
            Pk.Text(box, "Tap to select for forging (again to deselect)  ·  i = its stats",
                    800f, 232f, 700f, 40f, 22f,
                    Pk.Soft, TextAlignmentOptions.Right);

            // The selected slot index is kept in popup state across redraws, with −1 meaning
            // nothing is selected.
            int sel = p.Get("sel", -1);          // picked slot being forged
            // A stored selection is dropped, in state as well, when its slot no longer exists, is
            // unpicked, or opens above the current level, as after the Blacksmith loses levels.
            // Code further down indexes r.SmithSlots[sel] directly and relies on this.
            if (sel >= 0
                && (sel >= r.SmithSlots.Count || r.SmithSlots[sel].Picked == 0
                    || level < World.SmithSlotLevels[sel]))
            {
                sel = -1;
                p.State["sel"] = -1;
            }
            // The one empty slot that may be picked now. Other empty slots tell the player to pick
            // the one before first.
            int turn = w.NextSmithSlot(me);

            // Even spacing between slot tiles. With ten slots: (1560 − 80 − 1120) / 9 = 40, so
            // tile i starts at 40 + 152·i.
            float sp = (W - 2f * 40f - World.SmithSlotLevels.Length * 112f)
                       / (World.SmithSlotLevels.Length - 1);
            for (int i = 0; i < World.SmithSlotLevels.Length; i++)
            {
                // Copies the loop index so that each tap and tooltip lambda below keeps its own
                // slot.
                int slot = i;
                float sx = 40f + i * (112f + sp);
                float sy = 286f;
                bool ex = World.IsExclusiveSlot(slot);
                SmithSlot s = slot < r.SmithSlots.Count ? r.SmithSlots[slot] : null;

                // A slot above the current level shows a lock and its opening level. Exclusive
                // locks keep the gold frame at 60% opacity, and normal locks use a grey frame.
                // Tapping only toasts; it never selects.
                if (level < World.SmithSlotLevels[slot])
                {
                    RectTransform locked = Pk.Piece(box,
                        ex ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Gray", sx, sy, 112f, 112f, null);
                    if (ex)
                        Fade(locked, 0.6f);
                    Pk.Img(box, "lock", sx + 26f, sy + 22f, 60f, 60f);
                    Pk.Text(box, "Lv." + World.SmithSlotLevels[slot]
                        + (ex ? "  ·  Exclusive" : ""),
                            sx - 30f, sy + 112f + 14f, 172f, 30f, 20f, ex ? Pk.Orange : Pk.Soft, TextAlignmentOptions.Center);
                    Pk.Tap(locked, () => p.Toast((ex ? "Exclusive" : "Normal")
                        + " slot opens at Blacksmith Lv." + World.SmithSlotLevels[slot], true));
                    Pk.Tip(locked, ex
                        ? "Exclusive slot (Lv." + World.SmithSlotLevels[slot] + "): the own weapon of a job you unlocked"
                        : "Normal slot (Lv." + World.SmithSlotLevels[slot] + "): tier " + SlotTier(slot) + " blueprints");
                    continue;
                }

                // A picked slot shows its frame, picture, stars and name. The name is orange while
                // the slot is selected.
                if (s != null && s.Picked != 0)
                {
                    Blueprint pb = ex ? null : Items.Get(s.Picked);
                    bool on = sel == slot;
                    RectTransform tile = Pk.Piece(box, FrameOf(ex, pb), sx, sy, 112f, 112f, null);
                    // The ring goes in right after the tile and before the picture, so both the
                    // tile and the picture render over it.
                    if (on)
                        Ring(box, tile, sx - 8f, sy - 8f, 128f, 128f);
                    Pic(box, ex, pb, s.Picked, NoGem, sx + 4f, sy + 4f, 104f);
                    Stars(box, s.Study, sx + 6f, sy + 112f + 2f, 23f, 2f);

                    // A clock badge marks a slot with restudies waiting in the queue; its stars
                    // still count only finished steps.
                    if (Pending(r, slot, JobRestudy) > 0)
                        Pk.Img(box, "Item_Clock_01_Gold", sx - 8f, sy - 8f, 34f, 34f);

                    Pk.Text(box, ex ? JobName(s.Picked) : (pb?.Name ?? "?"),
                            sx - 30f, sy + 112f + 26f, 172f, 28f, 19f, on ? Pk.Orange : Pk.Ink, TextAlignmentOptions.Center);
                    Pk.Tap(tile, () =>
                    {
                        // the gem choice is for the next weapon you forge;
                        // remembering it across a swap risked a wasted one
                        p.State["gem"] = NoGem;
                        // Tapping the selected tile deselects it, and tapping any other picked
                        // tile selects that one.
                        p.Set("sel", on ? -1 : slot);
                    });
                    string slotName = SlotName(r, slot);
                    Pk.Tip(tile, slotName + "  ·  " + Summary(r, slot, NoGem));
                    // The info button opens the exclusive or the normal sheet depending on the
                    // slot's kind.
                    Pk.IconButton(box, "Button_01_Blue", "info",
                        sx + 112f - 26f, sy - 10f, 36f, 36f, () => OpenInfo(p, slot),
                        ex ? slotName + ": effects and merging" : slotName + ": its stats");
                }
                else
                {
                    // empty: the one to act on (turn order) is orange
                    RectTransform tile = Pk.Piece(box,
                        ex ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Blue", sx, sy, 112f, 112f, null);
                    Pk.Text(box, "+", sx, sy, 112f, 102f, 84f, Color.white, TextAlignmentOptions.Center, false, true);
                    // Only the slot whose turn it is reads "Choose". This value is captured by the
                    // tap lambda, so a stale tile keeps its verdict until the next redraw.
                    bool mine = slot == turn;
                    Pk.Text(box, mine ? "Choose" : "pick the one before",
                            sx - 30f, sy + 112f + 14f, 172f, 30f, mine ? 22 : 18, mine ? Pk.Orange : Pk.Soft, TextAlignmentOptions.Center);
                    Pk.Tap(tile, () =>
                    {
                        if (!mine)
                        {
                            p.Toast("Pick a blueprint in the slot before first", true);
                            return;
                        }
                        SmithSlot cur = slot < r.SmithSlots.Count ? r.SmithSlots[slot] : null;
                        // An empty offer has two causes. An exclusive slot has no unclaimed
                        // unlocked job, and a normal slot has not yet been dealt its blueprints;
                        // only a non-empty offer opens the chooser.
                        if (cur == null || cur.Offer.Length == 0)
                            p.Toast(World.IsExclusiveSlot(slot)
                                ? "No job to choose: unlock a job at the Barracks first (or every unlocked job already has its exclusive)"
                                : "Dealing the blueprints: a moment", true);
                        else
                            Pick(p, slot);
                    });
                    Pk.Tip(tile, ex
                        ? "Exclusive: choose one of the jobs you unlocked"
                        : "Choose one of three blueprints (tier "
                          + (SlotTier(slot) != 1 ? "1-" + SlotTier(slot) : "1") + ")");
                }
            }

            // ---- the picked blueprint ----
            bool selEx = sel >= 0 && World.IsExclusiveSlot(sel);
            // The picked normal blueprint. It stays null for an exclusive or when nothing is
            // selected, and later code checks selEx before reading its Kind, Cost or Seconds.
            Blueprint selB = sel >= 0 && !selEx
                ? Items.Get(r.SmithSlots[sel].Picked) : null;
            // the gem for the next forge, dropped when it no longer fits
            int selGem = p.Get("gem", NoGem);
            // A stored gem is cleared, in state as well, when nothing is selected or GemWhy now
            // finds a reason, for example the last gem was spent elsewhere. A forge command
            // therefore never carries a gem that no longer fits.
            if (selGem != NoGem && (sel < 0 || GemWhy(r, sel, selGem) != null))
            {
                selGem = NoGem;
                p.State["gem"] = NoGem;
            }

            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", 40f, 466f, 1000f,
                     104f, null);
            // The armoury stack the next forge would add to: blueprint, current study step and
            // gem. It stays 0 for exclusives and when nothing is selected, which keeps the armoury
            // highlight ring off.
            int pieceId = 0;
            if (sel >= 0)
            {
                SmithSlot cur = r.SmithSlots[sel];
                // Exclusives and any non-cape blueprint count as wide. They narrow the text to 760
                // instead of 840 to leave room for the gem tile at x = 920. An exclusive's gem
                // tile only ever shows the lock.
                bool wide = selEx || (selB != null && selB.Kind != KindCape);
                float selw = wide ? 760f : 840f;
                Pk.Piece(box, FrameOf(selEx, selB),
                         50f, 474f, 88f, 88f, null);
                Pic(box, selEx, selB, cur.Picked, selGem, 52f, 476f, 84f);
                if (selB != null)
                    pieceId = Items.PieceId(selB.Id, cur.Study, selGem);
                int have;
                // Exclusives count every forged copy of the job. Normal pieces count only the
                // stack with the exact current study step and gem, so older or gem-free pieces of
                // the same blueprint are not included.
                int inStore = selEx
                    ? ExInStore(r, cur.Picked)
                    : r.Armoury.TryGetValue(pieceId, out have) ? have : 0;
                string sn = SlotName(r, sel, selGem);
                Pk.Text(box, "<b>" + sn + "</b> "
                             + Pk.C("#8B5C45", "·  " + (selEx
                                   ? "only for " + JobName(cur.Picked) + "s"
                                   : Items.KindNames[selB.Kind] + "  ·  any unit or job")
                                   + "  ·  in the armoury: " + inStore),
                        152f, 470f, selw, 36f, 24f);
                Pk.Text(box, Pk.B(Summary(r, sel, selGem)), 152f, 504f, selw,
                        30f, 21f, selGem == Diamond ? Pk.Blue : Pk.Green);
                // Per-piece time after ForgeTime, in milliseconds, shown in the "Each:" cost row
                // together with the selected gem's cost.
                long ms = w.ForgeTime(me, selEx ? World.ExclusiveForgeSeconds(sel)
                                                : selB.Seconds) * 1000L;
                CostRow(box, "Each:", selEx ? World.ExclusiveForgeCost(sel) : selB.Cost,
                        152f, 534f, selw, 32f, 22f, r, ms, selGem);

                // gem slot (weapons, caps and armour)
                if (wide)
                {
                    // The gem tile's frame follows the chosen gem: blue for the Diamond, green for
                    // the Emerald, grey when empty.
                    float x = 920f, y = 474f;
                    string gemLock = GemLock(r, sel);
                    RectTransform gemTile = Pk.Piece(box,
                        selGem != NoGem
                            ? (selGem == Diamond ? "ItemFrame_01_Normal_Blue" : "ItemFrame_01_Normal_Green")
                            : "ItemFrame_01_Normal_Gray",
                        x, y, 88f, 88f, null);
                    if (selGem != NoGem)
                    {
                        Pk.Img(box, GemIcon(selGem), x + 14f, y + 12f, 60f, 60f);
                        // The small X clears the chosen gem in state, so the next draw shows an
                        // empty tile again.
                        Pk.Button(box, "Button_Close_Circle_01", "", x + 62f, y - 12f, 38f, 38f,
                            () => p.Set("gem", NoGem), false, null,
                            "Take the gem off (forge without one)");
                    }
                    else
                    {
                        // An empty tile is faded more when locked (0.45) than when a gem could go
                        // in (0.8). A lock icon or a "+" then shows which case applies.
                        Fade(gemTile, gemLock != null ? 0.45f : 0.8f);
                        if (gemLock != null)
                            Pk.Img(box, "lock", x + 22f, y + 18f, 44f, 44f);
                        else
                            Pk.Text(box, "+", x, y, 88f, 80f, 60f, Color.white, TextAlignmentOptions.Center, false, true);
                    }
                    Pk.Text(box, "Gem", x - 20f, y - 26f, 128f, 26f, 18f, Pk.Soft, TextAlignmentOptions.Center);
                    // Copies sel for the tap lambda. A locked tap toasts the lock reason, and an
                    // open one starts the gem question for that slot.
                    int at = sel;
                    Pk.Tap(gemTile, () =>
                    {
                        if (gemLock != null)
                            p.Toast(gemLock + " before a Diamond or Emerald can go in", true);
                        else
                            GemAsk(p, at);
                    });
                    Pk.Tip(gemTile, gemLock != null
                        ? gemLock + "  ·  full-star weapons, caps and armour can be forged with a Diamond or an Emerald"
                        : selGem != NoGem
                            ? GemNote(selGem)
                            : "Empty: tap to forge with a Diamond or Emerald");
                }
            }
            else
                Pk.Text(box, Pk.C("#8B5C45", "No blueprint selected  ·  tap a picked slot above  ·  each line's own weapon is free"),
                        64f, 466f, 960f, 104f, 24f, Pk.Ink,
                        TextAlignmentOptions.MidlineLeft, true);

            // ---- forge one, or up to five at once ----
            int sendMax = Math.Max(1, Math.Min(5, ForgeQueue - r.ForgeJobs.Count));
            // The first reason a single piece cannot be forged, or null. An exclusive is checked
            // here, and a normal piece is checked by the world, gem included.
            string why = sel < 0 ? "No blueprint selected"
                                 : selEx ? ExForgeWhy(r, sel, 1)
                                         : w.CanForgePiece(me, sel, 1, selGem);
            // the biggest order you can send now, up to five
            int batch = 0;
            // A batch is only tried with no gem chosen. A gem piece goes in one at a time, so
            // batch stays 0 and the multi-forge button stays off.
            if (why == null && selGem == NoGem)
            {
                // This counts down from the largest size and stops at the first size that passes,
                // so batch is the biggest affordable batch that fits. It stays 0 when even one fails.
                for (int q = sendMax; q >= 1 && batch == 0; q--)
                    if ((selEx ? ExForgeWhy(r, sel, q)
                               : w.CanForgePiece(me, sel, q, NoGem)) == null)
                        batch = q;
            }
            // Reason for the multi-forge button: the single-piece reason first, then the gem rule,
            // then a batch of zero.
            string go = why ?? (selGem != NoGem ? "One gem piece at a time"
                : batch == 0 ? "Not enough wood, stone or gold" : null);
            string name = sel >= 0 ? SlotName(r, sel, selGem) : "";

            // An exclusive order sends one ForgeExclusive command per copy through
            // WorldSession.Do, stops at the first failure, toasts how many went in, and redraws. A
            // normal order sends one Forge command with the count in B and the gem in C, and p.Do
            // gets the toast text.
            void Send(int n)
            {
                if (selEx)
                {
                    int done = 0;
                    string fail = null;
                    for (int i = 0; i < n && fail == null; i++)
                    {
                        fail = WorldSession.Do(new Command
                        {
                            Kind = CommandKind.ForgeExclusive, Player = Pk.Me, A = sel,
                        });
                        if (fail == null)
                            done++;
                    }
                    if (done > 0)
                        p.Toast(done + " x " + name + " into the forge", false);
                    else
                        p.Toast("Can't: " + fail, true);
                    p.Redraw();
                }
                else
                    p.Do(new Command { Kind = CommandKind.Forge, A = sel,
                                       B = n, C = selGem },
                        n + " x " + name + " into the forge");
            }

            // The label shows sendMax, which is the free queue room capped at five and never below
            // 1. The tap sends batch, the largest order that passed the check. With five places
            // free but resources for three, three go in.
            UiButton many = Pk.Button(box, go != null ? "Button_02_Gray" : "Button_02_Blue",
                      "Forge ×" + sendMax,
                      1060f, 490f, 180f, 56f, () => Send(batch), go != null, go, null, 24f);
            UiButton one = Pk.Button(box, why != null ? "Button_02_Gray" : "Button_02_Green", "Forge",
                      1260f, 476f, 260f, 84f, () => Send(1), why != null, why, null, 34f);
            if (why == null)
            {
                int[] unit = selEx ? World.ExclusiveForgeCost(sel) : selB.Cost;
                // Cost tooltips appear only when one piece can be forged. The batch tooltip
                // multiplies the unit cost by batch through Times.
                Pk.Tip((RectTransform)one.transform, "1 " + name + ": " + CostWords(unit)
                    + (selGem != NoGem ? ", 1 " + Items.GemNames[selGem] : ""));
                if (go == null)
                    Pk.Tip((RectTransform)many.transform, batch + " x " + name + ": " + CostWords(Times(unit, batch)));
            }

            // ---- armoury: forged pieces waiting to be equipped from a unit's card ----
            List<(bool excl, int id, int job, int n, string words)> stock = Stock(r);
            // Sums piece counts over all armoury entries, including any beyond the fourteen tiles
            // drawn.
            int total = 0;
            foreach (var pr in stock)
                total += pr.n;
            Pk.Text(box, "Armoury " + Pk.C("#8B5C45",
                "·  forged, ready to equip from a unit's card  ·  " + total + " pieces  ·  "
                + "a piece keeps the stats its blueprint had when it was forged"), 44f, 580f, 1400f, 40f, 28f);
            {
                // Fourteen 84-unit tiles across 1480 units: (1480 − 1176) / 13 ≈ 23.4 units
                // between tiles.
                float gap = (1480f - 14 * 84f) / 13f;
                for (int i = 0; i < 14; i++)   // fourteen tiles in one row
                {
                    float px = 40f + i * (84f + gap);
                    float ay = 624f;
                    // Unused tiles are faded grey frames, so the strip always keeps its length.
                    if (i >= stock.Count)
                        Fade(Pk.Piece(box, "ItemFrame_01_Normal_Gray", px, ay, 84f, 84f, null), 0.35f);
                    else
                    {
                        (bool excl, int id, int job, int n, string words) = stock[i];
                        // A normal entry carries a piece id, and its blueprint is looked up from
                        // that id. An exclusive entry carries its job and effect words, and its
                        // tile shows no gem.
                        Blueprint pb = excl ? null : Items.BlueprintOfPiece(id);
                        RectTransform tile = Pk.Piece(box, FrameOf(excl, pb),
                                                      px, ay, 84f, 84f, null);
                        // Rings the stack that the next forge of the selected blueprint, at its
                        // current study and gem, would grow.
                        if (!excl && id == pieceId && pieceId != 0)
                            Ring(box, tile, px - 5f, ay - 5f, 94f, 94f);
                        Pic(box, excl, pb, job, excl ? NoGem : Items.GemOf(id),
                            px + 3f, ay + 3f, 78f);
                        Pk.Text(box, "×" + n, px, ay + 84f - 30f, 78f, 28f, 22f,
                                Color.white, TextAlignmentOptions.Right, false, true, true);
                        string nm = excl ? ExName(job) : Items.Name(id);
                        string stat = excl
                            ? words
                            : "Study " + Items.StudyOf(id) + "/" + StudyMax
                              + "  ·  " + PieceStats(id);
                        int stockGem = excl ? NoGem : Items.GemOf(id);
                        Pk.Tip(tile, nm + " ×" + n + "  ·  " + stat
                            + (stockGem != NoGem ? "  ·  " + GemNote(stockGem) : ""));
                        // Finds a picked slot of the same kind holding this job or blueprint. The
                        // loop keeps the last match, and without a match no info button is drawn.
                        int at = -1;
                        for (int j = 0; j < r.SmithSlots.Count; j++)
                            if (r.SmithSlots[j].Picked != 0
                                && World.IsExclusiveSlot(j) == excl
                                && (excl ? r.SmithSlots[j].Picked == job
                                         : r.SmithSlots[j].Picked == Items.BlueprintOf(id)))
                                at = j;
                        if (at >= 0)
                            Pk.IconButton(box, "Button_01_Blue", "info", px + 84f - 24f,
                                          ay - 10f, 36f, 36f, () => OpenInfo(p, at),
                                          nm + ": its blueprint's stats");
                    }
                }
                // Entries past fourteen are not drawn, and a count says how many are left out.
                if (stock.Count > 14)
                    Pk.Text(box, "+" + (stock.Count - 14) + " more", 1320f, 580f, 200f, 40f, 22f, Pk.Soft, TextAlignmentOptions.Right);
            }

            // queue
            Pk.Text(box, "Forging " + Pk.C("#8B5C45",
                    "·  " + r.ForgeJobs.Count + "/" + ForgeQueue
                    + "  ·  one at a time  ·  the red X calls it off (all paid back)"),
                    44f, 722f, 1100f, 40f, 28f);
            // Total wait: the head job's remaining time plus each waiting job's full time.
            long queueTotal = 0;
            for (int i = 0; i < ForgeQueue; i++)
            {
                float px = 40f + i * 140f + 4f;
                if (i >= r.ForgeJobs.Count)
                {
                    Fade(Pk.Piece(box, "ItemFrame_01_Normal_Gray", px, 770f, 118f, 118f, null), 0.35f);
                    continue;
                }
                ForgeJob j = r.ForgeJobs[i];
                bool excl = World.IsExclusiveSlot(j.Slot);
                Blueprint jb = excl ? null : w.BlueprintIn(me, j.Slot);
                // A job whose slot lies outside the list falls back to 0 for its picture and name.
                int slotPick = j.Slot < r.SmithSlots.Count ? r.SmithSlots[j.Slot].Picked : 0;
                // The job's Gem is read as a gem only for piece forging. Merge jobs use that field
                // for their merge row, as the merge check in ExInfo reads it.
                int jobGem = j.Kind == JobMake ? j.Gem : NoGem;
                RectTransform tile = Pk.Piece(box, FrameOf(excl, jb),
                                              px, 770f, 118f, 118f, null);
                Pic(box, excl, jb, slotPick, jobGem, px + 4f, 774f, 110f);
                // kind tag along the frame's bottom edge
                string tag = j.Kind == JobRestudy ? "Restudy " + (j.Extra + 1)
                           : j.Kind == JobReroll ? "Reroll"
                           : j.Kind == JobMerge ? "Merge" : null;
                // The restudy tag shows Extra + 1, the step that job completes. Plain forging and
                // exclusive forging get no tag.
                if (tag != null)
                {
                    Pk.Piece(box, j.Kind == JobMerge ? "Label_Tapered_02_Plum" : "Label_Tapered_02_Blue",
                             px - 4f, 770f + 118f - 34f, 126f, 32f, "");
                    Pk.Text(box, tag, px - 4f, 770f + 118f - 34f, 126f,
                            32f, 19f, Color.white, TextAlignmentOptions.Center, false, true);
                }
                string what = excl
                    ? ExName(slotPick)
                    : (jobGem != NoGem ? Items.GemNames[jobGem] + " " : "") + (jb?.Name ?? "?");
                // A merge whose Extra is a piece id is named by that piece going into the
                // exclusive.
                if (j.Kind == JobMerge && Items.IsPiece(j.Extra))
                    what = Items.Name(j.Extra) + " into " + ExName(slotPick);
                long myMs = JobMs(r, j);
                Pk.Tip(tile, (tag ?? "Forge") + ": " + what + "  ·  "
                             + Pk.Clock(myMs));
                int at = i;
                string gerund = JobWord(j);
                bool restudy = j.Kind == JobRestudy;
                // Calls off the job at this queue position with CancelForge. The tooltip lists
                // what the job paid, its gem, and, for a restudy, that the later restudies of the
                // same blueprint go with it.
                Pk.Button(box, "Button_Close_Circle_01", "", px + 118f - 34f, 762f, 42f, 42f,
                    () => p.Do(new Command { Kind = CommandKind.CancelForge, A = at },
                        "Called off: " + gerund + "  ·  all paid back"),
                    false, null,
                    "Call it off: pays back " + CostWords(j.Paid)
                    + (jobGem != NoGem ? ", 1 " + Items.GemNames[jobGem] : "")
                    + (restudy ? " (the later restudies of this blueprint go with it)" : ""));
                if (i == 0)
                {
                    // the head job's remainder, of its true length
                    long left = r.ForgeReadyMs - w.TimeMs;
                    // The head's remaining time is ForgeReadyMs minus the world clock. The fill is
                    // 1 − left / myMs, clamped to 0..1, and the divisor is at least 1 to avoid
                    // dividing by zero. With myMs = 60,000 and 15,000 left, the bar is
                    // three-quarters full.
                    Pk.Bar(box, "Slider_01_Green", px, 770f + 118f + 4f, 118f, 30f,
                           1f - Mathf.Clamp01(left / Mathf.Max(1f, myMs)), Pk.Clock(left));
                    // An overdue head, where left is negative, adds nothing to the total.
                    queueTotal += Math.Max(0, left);
                }
                else
                {
                    // its own full time, still waiting
                    Pk.Text(box, Pk.Clock(myMs), px, 770f + 118f + 2f, 118f, 30f,
                            22f, Pk.Soft, TextAlignmentOptions.Center, false, false, true);
                    // A waiting job adds its own full time at the current discount.
                    queueTotal += myMs;
                }
            }
            // The total appears only when something is queued; otherwise the text says nothing is
            // being forged.
            if (r.ForgeJobs.Count > 0)
                Pk.Text(box, "All " + r.ForgeJobs.Count + " done in "
                        + Pk.C("#2F6FD0", Pk.Clock(queueTotal)),
                        1040f, 722f, 480f, 40f, 28f, Pk.Ink, TextAlignmentOptions.Right);
            else
                Pk.Text(box, "Nothing is being forged", 1040f, 722f, 480f, 40f, 28f,
                        Pk.Soft, TextAlignmentOptions.Right);
        }

        private static int[] Times(int[] c, int n)
        {
            // Works on a clone so the blueprint's own cost array is never scaled. For example,
            // costs {300, 0, 50} with n = 3 give {900, 0, 150}.
            int[] t = (int[])c.Clone();
            for (int k = 0; k < t.Length; k++)
                t[k] *= n;
            return t;
        }

        // pieces behind the armoury strip
        private static List<(bool excl, int id, int job, int n, string words)> Stock(Realm r)
        {
            // Normal pieces come first, sorted by id, so the strip order is stable between draws.
            // Only entries with a positive count whose key is a piece are included. Exclusive
            // groups follow.
            List<(bool, int, int, int, string)> pieces = new List<(bool, int, int, int, string)>();
            List<int> forged = new List<int>();
            foreach (KeyValuePair<int, int> e in r.Armoury)
                if (e.Value > 0 && Items.IsPiece(e.Key))
                    forged.Add(e.Key);
            forged.Sort();
            foreach (int id in forged)
                pieces.Add((false, id, 0, r.Armoury[id], null));
            // forged exclusives, grouped by job and effect words
            Dictionary<string, int> count = new Dictionary<string, int>();
            // Keeps the groups in the order their first copy appears in the store, while the
            // dictionary only counts copies per key.
            List<(string key, int job)> order = new List<(string, int)>();
            foreach (ExclusiveGear g in r.ExclusiveStore)
            {
                // Smith-forged gear is grouped by its effect words, so copies forged at different
                // restudy steps or with different extras stay apart. Other gear is grouped by its
                // exclusive name.
                string words = SmithExclusives.IsSmith(g) ? SmithExclusives.Words(g)
                                                         : Exclusives.Name(g.Id);
                string key = g.Id + "|" + words;
                if (!count.ContainsKey(key))
                {
                    count[key] = 0;
                    order.Add((key, g.Id));
                }
                count[key]++;
            }
            // The words are taken from after the first "|". Since the key starts with the numeric
            // job id, that first "|" is always the separator, even when the words contain one.
            foreach ((string key, int job) in order)
                pieces.Add((true, 0, job, count[key],
                            key.Substring(key.IndexOf('|') + 1)));
            return pieces;
        }

        // ---------------- flows ----------------

        // what a Blacksmith level brings, for the upgrade strip
        private static string Gain(int n)
        {
            // At the top level, and only while the realm has already reached it, everything is
            // open.
            if (n >= World.SmithTop && Pk.W.SmithLevel(Pk.Me) >= World.SmithTop)
                return "all 10 slots open  ·  exclusives have 3 extra effects";
            // The slot that opens exactly at level n, if any. For n = 8 this gives "opens
            // exclusive slot 1  ·  exclusives get 1 extra effect".
            int slot = Array.IndexOf(World.SmithSlotLevels, n);
            string s;
            if (slot >= 0)
                s = World.IsExclusiveSlot(slot)
                    ? "opens exclusive slot " + ExNo(slot)
                      + (n == 8 ? "  ·  exclusives get 1 extra effect" : "")
                    : "opens normal slot " + NormalNo(slot) + " (tier " + SlotTier(slot) + ")";
            else
            {
                // Array.Find returns 0 when no later level exists, which gives "all 10 slots
                // open".
                int next = Array.Find(World.SmithSlotLevels, l => l > n);
                s = next > 0 ? "the next slot opens at Lv." + next : "all 10 slots open";
            }
            if (n == 10)
                s += "  ·  exclusives merge 1 normal weapon";
            if (n == 18)
                s += "  ·  exclusives merge a 2nd normal weapon";
            // Every line ends with the time discount at level n.
            return s + "  ·  time " + Pk.C("#2E8B2E", "-" + World.DrillDiscount(n) + "%");
        }

        // the modal's closing X
        private static void CloseButton(Popup p, RectTransform box, float w)
        {
            // Sized and placed to overhang the modal's top-right corner: 82 in from the right edge
            // and 28 above the top.
            Pk.Button(box, "Button_Close_Circle_01", "", w - 82f, -28f, 100f, 100f,
                      p.CloseModal);
        }

        // exclusives: one of the jobs the realm has unlocked at the Barracks
        // (and not yet claimed by another exclusive slot), fixed for good;
        // normal slots: one of up to three blueprints from the slot's tier
        private static void Pick(Popup p, int slot)
        {
            // The modal body runs again on each redraw and reads the realm fresh each time. A slot
            // beyond the realm's list draws nothing but the title.
            bool ex = World.IsExclusiveSlot(slot);
            p.Modal(1460f, 780f, 170f, ex ? "Exclusive slot " + ExNo(slot) : "Normal slot " + NormalNo(slot),
                delegate(RectTransform box)
                {
                    World w = Pk.W;
                    Realm r = w.RealmOf(Pk.Me);
                    if (r == null || slot >= r.SmithSlots.Count)
                        return;
                    SmithSlot s = r.SmithSlots[slot];
                    CloseButton(p, box, 1460f);
                    // A slot already picked shows only its name and "for good", so no second pick
                    // can be sent from here.
                    if (s.Picked != 0)
                    {
                        Pk.Text(box, SlotName(r, slot, NoGem) + ": unlocked for good", 60f, 300f, 1340f, 80f,
                                30f, Pk.Green, TextAlignmentOptions.Center);
                        return;
                    }
                    if (ex)
                    {
                        List<string> have = new List<string>();
                        // Lists the names of every job the realm has unlocked. An empty list reads
                        // "none".
                        foreach (int j in r.Unlocked)
                            have.Add(JobName(j));
                        Pk.Text(box, "Pick the exclusive weapon of a job you unlocked (Barracks)  ·  only that job can use it  ·  "
                                     + Pk.C("#8B5C45", "jobs unlocked: "
                                         + (have.Count > 0 ? string.Join(", ", have) : "none")),
                                30f, 56f, 1400f, 40f, 24f, Pk.Ink, TextAlignmentOptions.Center);
                        int n = s.Offer.Length;
                        if (n == 0)
                        {
                            Pk.Text(box, "No job to choose: unlock a job at the Barracks first (or every unlocked job already has its exclusive)",
                                    60f, 300f, 1340f, 80f, 30f,
                                    Pk.Red, TextAlignmentOptions.Center, true);
                            return;
                        }
                        // Card width for n offered jobs is capped at 440, and the row is centred.
                        // For n = 2 the width is min(440, 678) = 440, the side margin is (1380 −
                        // 880 − 24) / 2 = 238, and the cards start at x = 278 and 742.
                        float cw = Mathf.Min(440f, (1380f - (n - 1) * 24) / n);
                        for (int i = 0; i < n; i++)
                        {
                            int job = s.Offer[i];
                            float cx = 40f + i * (cw + 24f)
                                       + (1380f - n * cw - (n - 1) * 24) / 2f;
                            float cy = 110f, ch = 620f;
                            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", cx, cy, cw, ch, null);
                            // the job's own weapon in a gold frame
                            Pk.Piece(box, "ItemFrame_01_Normal_Yellow", cx + (cw - 180f) / 2f,
                                     cy + 24f, 180f, 180f, null);
                            // A null blueprint is fine here, because the exclusive branch of Pic
                            // draws from the job.
                            Pic(box, true, null, job, NoGem, cx + (cw - 172f) / 2f, cy + 28f, 172f);
                            Pk.Text(box, ExName(job), cx, cy + 214f, cw, 46f,
                                    32f, Pk.Ink, TextAlignmentOptions.Center);
                            Pk.Text(box, "Only for " + JobName(job) + "s", cx, cy + 260f,
                                    cw, 34f, 24f, Pk.Soft, TextAlignmentOptions.Center);
                            (Stat bs, int bMin, int bMax) = SmithExclusives.Basic(job);
                            // Shows the job's fixed-effect range and its basic stat range, so the
                            // card shows the spread before any restudy.
                            Pk.Text(box, Pk.C("#C25A1C", "Fixed effect")
                                + "\n" + SmithExclusives.FixedRange(job) + "\n"
                                + Pk.C("#2E8B2E", Items.StatNames[(int)bs] + " +("
                                    + bMin + " - " + bMax + ")"),
                                    cx + 20f, cy + 296f, cw - 40f, 100f, 23f, Pk.Ink, TextAlignmentOptions.Top, true);
                            Pk.Text(box, Pk.B("+1 random extra effect from Lv.8  ·  Lv.10 and 18: merge normal weapons in"),
                                    cx + 20f, cy + 396f, cw - 40f, 70f, 21f,
                                    Pk.Soft, TextAlignmentOptions.Top, true);
                            // The forge cost has no time (−1) and is checked against the realm's
                            // holdings.
                            CostRow(box, "Forge:", World.ExclusiveForgeCost(slot),
                                    cx, cy + 476f, cw, 36f, 22f, r, -1, NoGem, TextAnchor.MiddleCenter);
                            Pk.Button(box, "Button_02_Green", "Choose",
                                      cx + 40f, cy + ch - 80f, cw - 80f, 64f,
                                      () => Confirm(p, slot, job));
                        }
                        // more unclaimed jobs than were dealt: a reset deals again
                        int unclaimed = 0;
                        // Counts unlocked jobs that no exclusive slot has picked yet.
                        foreach (int job in r.Unlocked)
                        {
                            bool claimed = false;
                            for (int k = 0; k < r.SmithSlots.Count; k++)
                                if (World.IsExclusiveSlot(k)
                                    && r.SmithSlots[k].Picked == job)
                                    claimed = true;
                            if (!claimed)
                                unclaimed++;
                        }
                        // The reset row appears only when there are more unclaimed jobs than were
                        // dealt, since dealing again could then offer others.
                        if (unclaimed > n)
                            ResetRow(p, box, r, slot, 1460f, 780f, 24f);
                    }
                    else
                    {
                        int tier = SlotTier(slot);
                        Pk.Text(box, "Pick one blueprint for good  ·  weapons and gear up to tier " + tier
                                     + "  ·  any unit or job can use them  ·  " + Pk.C("#8B5C45", "none you already know"), 30f, 56f,
                                1400f, 40f, 24f, Pk.Ink, TextAlignmentOptions.Center);
                        // At most three offers. An unknown id is skipped, but the column stays
                        // where it was (x = 40 + 470·o), so the cards keep their places.
                        for (int o = 0; o < s.Offer.Length && o < 3; o++)
                        {
                            int id = s.Offer[o];
                            Blueprint b = Items.Get(id);
                            if (b == null)
                                continue;
                            float cx = 40 + o * 470, cy = 110f, cw = 440f, ch = 520f;
                            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", cx, cy, cw, ch, null);
                            Pk.Piece(box, FrameOf(false, b), cx + (cw - 170f) / 2f, cy + 22f,
                                     170f, 170f, null);
                            Pic(box, false, b, 0, NoGem, cx + (cw - 162f) / 2f, cy + 26f, 162f);
                            Pk.Text(box, b.Name, cx, cy + 200f, cw, 46f, 34f,
                                    Pk.Ink, TextAlignmentOptions.Center);
                            Pk.Text(box, Items.KindNames[b.Kind] + "  ·  tier " + b.Tier + "  ·  any unit or job",
                                    cx, cy + 246f, cw, 32f, 22f, Pk.Soft, TextAlignmentOptions.Center);
                            List<string> lines = new List<string>();
                            foreach (StatRange st in b.Stats)
                                lines.Add(Items.StatNames[(int)st.Stat] + " <b>"
                                          + Range(st) + "</b>");
                            Pk.Text(box, string.Join("\n", lines), cx + 20f, cy + 284f,
                                    cw - 40f, 80f, 25f, Pk.Green, TextAlignmentOptions.Top, true);
                            Pk.Text(box, Pk.B("Starts low  ·  8 restudies to the top"), cx, cy + 366f, cw,
                                    30f, 20f, Pk.Soft, TextAlignmentOptions.Center);
                            CostRow(box, "Forge:", b.Cost, cx, cy + 400f, cw, 36f, 22f, r,
                                    w.ForgeTime(Pk.Me, b.Seconds) * 1000L, NoGem, TextAnchor.MiddleCenter);
                            // Copies the id for the Choose lambda, which hands it to the unlock
                            // dialog.
                            int pick = id;
                            Pk.Button(box, "Button_02_Green", "Choose",
                                      cx + 60f, cy + ch - 76f, cw - 120f, 64f,
                                      () => Confirm(p, slot, pick));
                        }
                        // Normal choosers always get the reset row, with a different height from
                        // the exclusive one.
                        ResetRow(p, box, r, slot, 1460f, 780f, 118f);
                    }
                });
        }

        // "Reset" under a chooser deals its blueprints again: the first is
        // free, later ones cost Coins (online only); the balance sits right
        private static void ResetRow(Popup p, RectTransform box, Realm r,
                                     int slot, float mw, float mh, float up)
        {
            // Whether this reset is paid is decided by the world, per player and slot.
            World w = Pk.W;
            SmithSlot s = r.SmithSlots[slot];
            bool paid = w.SmithResetIsPaid(Pk.Me, slot);
            // The coin balance reads 0 when there is no network client or no account data.
            int coins = NetClient.Instance?.Mine?.Coins ?? 0;
            // A free reset is always enabled. A paid one needs an online session and at least
            // ResetPrice coins.
            bool ok = !paid || (WorldSession.Online && coins >= ResetPrice);
            Pk.Button(box, "Button_02_Yellow", paid
                          ? "Reset  ·  " + ResetPrice + " Coins"
                          : "Reset  ·  free",
                      (mw - 380f) / 2f, mh - up, 380f, 76f, () =>
            {
                // A reset is a SmithSlot command with B = 0, while Confirm sends the same kind
                // with the chosen id. The chooser is redrawn afterwards whether or not the command
                // failed.
                string e = WorldSession.Do(new Command { Kind = CommandKind.SmithSlot,
                                                         Player = Pk.Me, A = slot, B = 0 });
                if (e != null)
                    p.Toast("Can't: " + e, true);
                else
                    p.Toast(paid
                        ? "Reset: " + ResetPrice + " Coins"
                        : "Reset (the first is free)",
                        false);
                Pick(p, slot);
            }, !ok, paid ? (WorldSession.Online
                ? "A reset costs " + ResetPrice + " Coins; you have " + coins
                : "A paid reset is online only") : null);
            // A paid reset shows the reset count so far, and a free one just says so.
            Pk.Text(box, paid ? "Resets so far: " + s.Resets : "The first reset is free", 40f,
                    mh - up + 8f, 360f, 60f, 24f, Pk.Soft);
            // balance
            if (WorldSession.Online)
            {
                // The balance appears only online, because paid resets are refused offline anyway.
                RectTransform row = Gui.TopLeft(Ui.Rect(box, "Coins"),
                                                mw - 330f, mh - up + 8f, 280f, 60f);
                Ui.HStack(row, 8f, 0, TextAnchor.MiddleRight);
                row.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
                Ui.Size(Gui.Picture(row, "Economy_Coin_02_Gold", 40f), 40f, 40f);
                TextMeshProUGUI t = Gui.Text(row, coins.ToString("N0"), 30f, Pk.Ink,
                                             TextAlignmentOptions.Left, true);
                t.textWrappingMode = TextWrappingModes.NoWrap;
                Ui.Size(t, t.preferredWidth + 8f, 60f);
            }
        }

        /// <summary>
        /// Builds the name and description once, before the modal opens. For an exclusive the id is
        /// a job, and for a normal slot it is a blueprint id.
        /// </summary>
        private static void Confirm(Popup p, int slot, int id)
        {
            bool ex = World.IsExclusiveSlot(slot);
            Blueprint b = ex ? null : Items.Get(id);
            string name = !ex
                ? (b?.Name ?? "?")
                : ExName(id);
            string what = ex
                ? "only for " + JobName(id) + "s"
                : Items.KindNames[b.Kind] + "  ·  tier " + b.Tier;
            string sl = SlotWord(slot);
            p.Modal(960f, 500f, 290f, "Unlock for good?",
                delegate(RectTransform box)
                {
                    Pk.Piece(box, FrameOf(ex, b), 40f, 70f, 180f, 180f, null);
                    Pic(box, ex, b, id, NoGem, 46f, 76f, 168f);
                    Pk.Text(box, "<b>" + name + "</b> "
                                 + Pk.C("#8B5C45", "·  " + what + "  ·  " + sl),
                            250f, 70f, 670f, 44f, 26f);
                    Pk.Text(box, Pk.B("Once unlocked, <b>" + name + "</b> stays in " + sl + " "
                            + Pk.C("#C83A3A", "for good")
                            + ": you can't swap it for another blueprint.\n\nIt only changes if your capital falls and your realm starts again on another plot, or the match is reset."
                            + (ex ? "" : " You can still restudy it to raise its stats.")),
                            250f, 120f, 670f, 220f, 23f, Pk.Ink,
                            TextAlignmentOptions.TopLeft, true);
                    // Cancel returns to the chooser instead of just closing.
                    Pk.Button(box, "Button_02_Brown", "Cancel",
                              40f, 384f, 260f, 76f, () => Pick(p, slot),
                              size: 30f);
                    // Names longer than 16 characters drop out of the button label, and names
                    // longer than 10 get a smaller font.
                    Pk.Button(box, "Button_02_Green",
                              name.Length > 16 ? "Unlock" : "Unlock " + name, 520f, 384f, 400f, 76f,
                        delegate
                        {
                            // The gem choice is cleared before sending. On success the new slot is
                            // selected, and an exclusive goes straight to its info sheet.
                            p.CloseModal();
                            p.State["gem"] = NoGem;
                            if (p.Do(new Command { Kind = CommandKind.SmithSlot,
                                                   A = slot, B = id },
                                     ex ? name + ": blueprint unlocked for good"
                                        : name + ": blueprint unlocked for good"
                                          + "  ·  selected for forging") == null)
                            {
                                p.Set("sel", slot);
                                if (ex)
                                    ExInfo(p, slot);
                            }
                        },
                        size: name.Length > 10 ? 24f : 30f);
                });
        }

        // gem question: Diamond or Emerald for the next piece of this slot
        private static void GemAsk(Popup p, int slot)
        {
            // Seeds the tentative choice with the current gem, so the modal opens with that gem
            // marked. Taps change only this key until Confirm.
            p.State["gemAsk"] = p.Get("gem", NoGem);
            p.Modal(1100f, 620f, 230f, "Forge with Diamond or Emerald?", delegate(RectTransform box)
            {
                Realm r = Pk.W.RealmOf(Pk.Me);
                if (r == null || slot >= r.SmithSlots.Count)
                    return;
                SmithSlot s = r.SmithSlots[slot];
                Blueprint b = Items.Get(s.Picked);
                if (b == null)
                    return;
                // With neither gem in stock, the text says where gems come from, Cancel moves to
                // the middle and no Confirm is drawn.
                bool none = r.Gems[Diamond] <= 0 && r.Gems[Emerald] <= 0;
                int pick = p.Get("gemAsk", NoGem);
                Pk.Text(box, none
                        ? "<b>" + Pk.C("#C83A3A", "You have no Diamond or Emerald.") + "</b> "
                          + Pk.C("#8B5C45", "They come from winning raid events, conquering ruins and special events.")
                        : "<b>" + b.Name + "</b> "
                          + Pk.C("#8B5C45", "·  the gem is set into the next piece forged, for good  ·  "
                              + "it never breaks, needs no repair and is never lost (back in the armoury 10 min after its unit falls)"),
                        40f, 66f, 1020f, 64f, 22f, Pk.Ink, TextAlignmentOptions.TopLeft, true);
                int shown = 0;
                foreach (int gem in new[] { Diamond, Emerald })
                {
                    int g = gem;
                    // Two cards, 500 wide, at x = 40 and x = 560.
                    float x = 40 + shown * 520, y = 146f, w = 500f, h = 330f;
                    shown++;
                    // Each gem is checked on its own, so one card can be faded and refuse taps
                    // while the other works.
                    string why = GemWhy(r, slot, g);
                    bool chosen = pick == g;
                    if (chosen)
                        Pk.Piece(box, "ItemFrame_01_Normal_Yellow", x - 6f, y - 6f, w + 12f,
                                 h + 12f, null);
                    RectTransform tile = Pk.Piece(box,
                        chosen ? "BasicFrame_Rectangle_04_Border_Beige" : "BasicFrame_Rectangle_04_Border_Ivory",
                        x, y, w, h, null);
                    if (why != null)
                        Fade(tile, 0.55f);
                    Pk.Piece(box, g == Diamond ? "ItemFrame_01_Normal_Blue" : "ItemFrame_01_Normal_Green",
                             x + 20f, y + 20f, 130f, 130f, null);
                    // Shows the blueprint with this gem's badge, as the forged piece would look.
                    Pic(box, false, b, 0, g, x + 24f, y + 24f, 122f);
                    Pk.Img(box, GemIcon(g), x + 170f, y + 22f, 54f, 54f);
                    Pk.Text(box, "<b>" + Items.GemNames[g] + "</b> "
                                 + Pk.C("#8B5C45", "×" + r.Gems[g]),
                            x + 232f, y + 26f, w - 250f, 48f, 30f);
                    Pk.Text(box, Pk.B(GemWords(g) + " +" + GemPct(g) + "%"),
                            x + 170f, y + 80f, w - 190f, 80f, 19f, Pk.Soft,
                            TextAlignmentOptions.TopLeft, true);
                    // A blocked card shows its reason in red. An open card shows every stat at the
                    // slot's study step with this gem applied.
                    Pk.Text(box, Pk.B(why != null ? Pk.C("#C83A3A", why) : NormalSummary(b, s.Study, g)),
                            x + 20f, y + 170f, w - 40f, 140f, 21f,
                            g == Diamond ? Pk.Blue : Pk.Green, TextAlignmentOptions.TopLeft, true);
                    // Tapping an open card only changes the tentative pick. The panel's gem
                    // changes on Confirm.
                    Pk.Tap(tile, () =>
                    {
                        if (why != null)
                            p.Toast(why, true);
                        else
                            p.Set("gemAsk", g);
                    });
                }
                Pk.Button(box, "Button_02_Brown", "Cancel",
                          none ? 400f : 40f, 504f, 300f, 76f, p.CloseModal, size: 30f);
                if (!none)
                {
                    // the choice only counts once confirmed
                    Pk.Button(box, pick != NoGem ? "Button_02_Green" : "Button_02_Gray",
                             "Confirm", 760f, 504f, 300f, 76f, delegate
                             {
                                 p.CloseModal();
                                 // "an" before Emerald, "a" otherwise.
                                 p.Toast("The next " + b.Name + " is forged with "
                                     + (pick == Emerald ? "an" : "a") + " "
                                     + Items.GemNames[pick], false);
                                 // Sets the panel's gem. The next panel draw checks it again
                                 // through GemWhy.
                                 p.Set("gem", pick);
                             }, pick == NoGem, "Tap Diamond or Emerald first", size: 30f);
                }
            });
        }

        // ---------------- info modal ----------------

        // a slot's info sheet: effects and merging for an exclusive, stats for a normal one
        private static void OpenInfo(Popup p, int slot)
        {
            // Exclusive slots get the effects and merging sheet, and normal slots get the stats
            // sheet.
            if (World.IsExclusiveSlot(slot))
                ExInfo(p, slot);
            else
                NormalInfo(p, slot);
        }

        // tab buttons over an info sheet; the open one is disabled
        private static void Tabs(Popup p, RectTransform box, string key,
                                 string[] labels)
        {
            // The tab index lives in popup state under the given key, defaulting to 0. The open
            // tab is orange and disabled, and the others set the key and redraw. The buttons sit
            // 300 apart from x = 40.
            int cur = p.Get(key, 0);
            for (int t = 0; t < labels.Length; t++)
            {
                int tab = t;
                UiButton tb = Pk.Button(box, tab == cur ? "Button_02_Orange" : "Button_02_Brown",
                          labels[tab], 40 + t * 300, 60f, 280f, 60f,
                          () => p.Set(key, tab), size: 26f);
                if (tab == cur)
                    tb.Interactable = false;
            }
        }

        private static void NormalInfo(Popup p, int slot)
        {
            Realm rr = Pk.W.RealmOf(Pk.Me);
            p.State["infoTab"] = 0;   // opens on Current stats
            // The title reads the blueprint once when the modal opens and falls back to
            // "Blueprint".
            p.Modal(1200f, 800f, 160f,
                Items.Get(rr.SmithSlots[slot].Picked)?.Name ?? "Blueprint",
                delegate (RectTransform box)
                {
                    World w = Pk.W;
                    int me = Pk.Me;
                    Realm r = w.RealmOf(me);
                    if (r == null || slot >= r.SmithSlots.Count)
                        return;
                    SmithSlot s = r.SmithSlots[slot];
                    Blueprint b = Items.Get(s.Picked);
                    if (b == null)
                        return;
                    CloseButton(p, box, 1200f);

                    Tabs(p, box, "infoTab", new[] { "Current stats", "Min - Max" });

                    // left column: the tile, kind/tier and the piece count
                    Pk.Piece(box, FrameOf(false, b), 40f, 150f,
                             220f, 220f, null);
                    Pic(box, false, b, 0, NoGem, 46f,
                        156f, 208f);
                    Pk.Text(box, Items.KindNames[b.Kind] + "  ·  tier " + b.Tier,
                            40f, 380f, 220f, 30f, 22f, Pk.Soft, TextAlignmentOptions.Center);
                    Pk.Text(box, "Any unit or job", 40f, 410f,
                            220f, 30f, 22f, Pk.Green, TextAlignmentOptions.Center);
                    // Counts every forged piece of this blueprint, whatever its study step or gem.
                    // This differs from the panel, which counts one exact stack.
                    int armoury = 0;
                    foreach (KeyValuePair<int, int> pr in r.Armoury)
                        if (Items.IsPiece(pr.Key)
                            && Items.BlueprintOf(pr.Key) == b.Id)
                            armoury += pr.Value;
                    Pk.Text(box, "In the armoury: " + armoury, 40f, 444f,
                            220f, 30f, 22f, Pk.Ink, TextAlignmentOptions.Center);
                    int queued = Pending(r, slot, JobRestudy);   // restudies ahead
                    // The first tab shows the current stats, each with its bar and its min and
                    // max.
                    if (p.Get("infoTab", 0) == 0)
                    {
                        Pk.Text(box, "Restudied <b>" + s.Study + " / " + StudyMax + "</b>"
                                     + (queued > 0
                                         ? " " + Pk.C("#2F6FD0",
                                               "·  " + queued + " in the queue") : ""),
                                300f, 150f, 520f, 44f, 30f);
                        // Large stars at the top right show finished restudies only.
                        Stars(box, s.Study, 940f, 146f, 48f, 4f);
                        for (int k = 0; k < b.Stats.Length; k++)
                        {
                            StatRange st = b.Stats[k];
                            // One 116-high box per stat, 130 apart, starting at y = 230.
                            float ty = 230 + k * 130;
                            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 300f, ty, 860f, 116f, null);
                            Pk.Text(box, Items.StatNames[(int)st.Stat], 330f, ty + 10f,
                                    400f, 40f, 30f);
                            Pk.Text(box, Value(st, s.Study), 840f, ty + 6f, 300f, 50f, 44f,
                                    Pk.Green, TextAlignmentOptions.Right, false, false, true);
                            // The bar is the finished share of the eight steps. Five restudies
                            // fill 0.625 of it.
                            Pk.Bar(box, "Slider_01_Green", 330f, ty + 62f, 800f, 18f,
                                   s.Study / (float)StudyMax, "");
                            Pk.Text(box, "min " + Value(st, 0), 330f, ty + 84f, 300f, 26f,
                                    19f, Pk.Soft);
                            Pk.Text(box, "max " + Value(st, StudyMax), 840f, ty + 84f, 300f, 26f,
                                    19f, Pk.Soft, TextAlignmentOptions.Right);
                        }
                        // Queued restudies push the preview on. With study 3 and two queued, the
                        // next shown is Restudy 6.
                        int step = s.Study + queued;   // next restudy, queued ones ahead
                        float by = 670f;
                        // Once finished and queued steps reach eight, only "Top stats" shows, with
                        // no cost or button.
                        if (step >= StudyMax)
                        {
                            Pk.Text(box, "<b>Top stats</b>  ·  "
                                         + (s.Study >= StudyMax
                                             ? "restudied 8 / 8" : "the last restudies are in the queue"), 300f, by, 700f,
                                    70f, 30f, Pk.Green);
                            return;
                        }
                        // Each stat's value after the next step.
                        List<string> cells = new List<string>();
                        foreach (StatRange st in b.Stats)
                            cells.Add(Items.StatNames[(int)st.Stat] + " to "
                                      + Value(st, step + 1));
                        Pk.Text(box, "Restudy " + (step + 1) + " / " + StudyMax + ": "
                                     + string.Join("  ·  ", cells),
                                300f, by - 10f, 560f, 44f,
                                24f, Pk.Ink, TextAlignmentOptions.Left, true);
                        // Cost and time of the step after the queued ones, with red where the
                        // realm is short.
                        CostRow(box, null, Items.RestudyCost(b, step),
                            300f, by + 38f, 560f, 34f, 22f, r,
                            w.ForgeTime(me, Items.RestudySeconds(b, step)) * 1000L);
                        // every restudy is its own forge: same rule as a new one
                        string why = w.CanRestudy(me, slot);
                        // Restudy sends the slot. Its label and toast number the step from the
                        // queued count that was read at draw time.
                        UiButton go = Pk.Button(box, why != null
                                            ? "Button_02_Gray" : "Button_02_Green",
                                     "Restudy", 880f, by, 280f, 76f, () =>
                            p.Do(new Command { Kind = CommandKind.Restudy,
                                               A = slot },
                                 "Restudy " + (step + 1) + " / " + StudyMax
                                     + " queued: " + b.Name),
                            why != null, why);
                        if (why == null)
                            Pk.Tip((RectTransform)go.transform,
                                "Raises every stat one step when done (it goes in the forge's queue); 8 restudies reach the top");
                        return;
                    }
                    // restudy table for this blueprint (with its own cost and time)
                    float tableX = 300f, tableW = 860f, stepColW = 200f,
                          costColW = 300f, col = (tableW - stepColW - costColW) / Mathf.Max(1, b.Stats.Length);
                    // Stat columns share the width left between the step column and the cost
                    // column. With two stats, each gets (860 − 200 − 300) / 2 = 180. The Max(1)
                    // guards a blueprint with no stats.
                    Pk.Text(box, "<b>Step</b>", tableX + 10f, 150f, stepColW - 10f,
                            40f, 22f);
                    for (int k = 0; k < b.Stats.Length; k++)
                    {
                        Pk.Text(box, "<b>" + Items.StatNames[(int)b.Stats[k].Stat] + "</b> "
                                     + Range(b.Stats[k]),
                                tableX + stepColW + k * col, 150f, col - 8f, 40f, 20f, Pk.Ink,
                                TextAlignmentOptions.Center);
                    }
                    Pk.Text(box, "<b>Restudy cost and time</b>", tableX + tableW - costColW, 150f, costColW,
                            40f, 20f, Pk.Ink, TextAlignmentOptions.Center);
                    // Nine rows, steps 0 to 8, 58 apart. The current step is boxed, earlier steps
                    // are grey, later steps green.
                    for (int st = 0; st <= StudyMax; st++)
                    {
                        float ty = 196 + st * 58;
                        bool now = st == s.Study;
                        bool done = st < s.Study;
                        if (now)
                            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", tableX, ty - 2f, tableW, 56f, null);
                        Color stepInk = done ? Pk.Soft : Pk.Ink;
                        Pk.Text(box, (st == 0 ? "Unlocked"
                                              : "Restudy " + st)
                                     + (now ? "  " + Pk.C("#2F6FD0", "<b>NOW</b>") : ""),
                                tableX + 10f, ty, stepColW - 10f, 52f, 22f, stepInk);
                        for (int k = 0; k < b.Stats.Length; k++)
                        {
                            float cx = tableX + stepColW + k * col;
                            Pk.Text(box, Value(b.Stats[k], st), cx, ty, col - 8f, 52f, 24f,
                                    done ? Pk.Soft : Pk.Green, TextAlignmentOptions.Center, false, false, true);
                        }
                        // Step 0 is the unlocked state and costs nothing here. Row st shows the
                        // restudy from st − 1, which is the one that reaches it.
                        if (st == 0)
                            Pk.Text(box, "-", tableX + tableW - costColW, ty, costColW, 52f, 22f, Pk.Soft,
                                    TextAlignmentOptions.Center);
                        else
                            CostRow(box, null, Items.RestudyCost(b, st - 1),
                                tableX + tableW - costColW, ty + 10f, costColW, 32f, 17f, null,
                                w.ForgeTime(me, Items.RestudySeconds(b, st - 1)) * 1000L,
                                NoGem, TextAnchor.MiddleCenter);
                    }
                });
        }

        // one row's range value without the stat name (which is a column here)
        private static string Value(StatRange st, int study)
        {
            // Cuts the stat name and one more character from the full text. This relies on
            // StatText starting with the stat's name and one separator character, since the name
            // heads the column.
            string full = Items.StatText(st.Stat, Items.ValueAt(st, study, NoGem));
            return full.Substring(Items.StatNames[(int)st.Stat].Length + 1);
        }

        // unlocked exclusive slot: its basic stat (+ fixed effect, range)
        // at its restudy step, the random extra, and merging slots; a
        // second tab holds the guide
        private static void ExInfo(Popup p, int slot)
        {
            Realm rr = Pk.W.RealmOf(Pk.Me);
            // The job is read once for the title. A slot with no pick falls back to "Exclusive
            // slot n".
            int jobId = slot < rr.SmithSlots.Count ? rr.SmithSlots[slot].Picked : 0;
            p.State["exTab"] = 0;   // opens on the slot's own effects
            p.Modal(1400f, 860f, 130f,
                jobId != 0 ? ExName(jobId)
                           : "Exclusive slot " + ExNo(slot),
                delegate (RectTransform box)
                {
                    World w = Pk.W;
                    int me = Pk.Me;
                    Realm r = w.RealmOf(me);
                    CloseButton(p, box, 1400f);
                    // With no realm, or an unpicked slot, the sheet shows only a placeholder, and
                    // draws again once state arrives.
                    if (r == null || slot >= r.SmithSlots.Count
                        || r.SmithSlots[slot].Picked == 0)
                    {
                        Pk.Text(box, "Unlocking...", 60f, 300f, 1280f, 80f, 30f,
                                Pk.Soft, TextAlignmentOptions.Center);
                        return;
                    }
                    SmithSlot s = r.SmithSlots[slot];
                    int job = s.Picked;
                    int lvl = Level;     // which extra effects are open

                    Tabs(p, box, "exTab", new[] { "Effects & merge", "Guide" });

                    // left column: squared tile with the job's weapon, info
                    Pk.Piece(box, "ItemFrame_01_Normal_Yellow", 40f, 150f,
                             220f, 220f, null);
                    Pic(box, true, null, job, NoGem, 46f,
                        156f, 208f);
                    Pk.Text(box, "Only for " + JobName(job) + "s", 40f, 380f,
                            220f, 30f, 22f, Pk.Orange, TextAlignmentOptions.Center);
                    Pk.Text(box, "In the armoury: " + ExInStore(r, job), 40f, 414f,
                            220f, 30f, 22f, Pk.Ink, TextAlignmentOptions.Center);

                    // The second tab is a fixed guide. Its levels, pool and costs are read live
                    // from World and from this player's forge time.
                    if (p.Get("exTab", 0) == 1)
                    {
                        List<string> pool = new List<string>();
                        foreach ((Stat st, int v) in SmithExclusives.Extras)
                            pool.Add(Items.StatText(st, v));
                        string[] guide =
                        {
                            "Exclusive slots open at Blacksmith Lv." + World.ExclusiveSlotLevels[0]
                                + " and Lv." + World.ExclusiveSlotLevels[1]
                                + ". Each deals the jobs you have unlocked at the Barracks (not one already chosen); you keep one for good.",
                            "An exclusive weapon fits only its own job. It has a <b>basic stat</b> (ATK, or DEF for Knights) and its <b>fixed effect</b>, both with a range: up to 8 restudies raise them to the top (each half star is one restudy).",
                            "From Blacksmith Lv.8 it has <b>1 extra effect</b>, random from the pool. <b>Reroll</b> rolls it again (always a different one).",
                            "From Lv.10: a <b>2nd extra effect</b>, merged from one of your normal weapon blueprints. It takes <b>all</b> its stats <b>as they are now</b>, the basic ATK too: restudy it first for better stats. Merging again replaces it.",
                            "From Lv.18: a <b>3rd extra effect</b>, merged from a second normal weapon blueprint.",
                            "Full stars (8 / 8): forge a normal weapon, cap or armour with a <b>Diamond</b> (HP, DEF and defensive effects +20%) or an <b>Emerald</b> (ATK and offensive effects +30%). A gem piece never breaks, needs no repair and is never lost: back in the armoury 10 min after its unit falls.",
                            "Normal blueprints give a basic stat (weapons ATK, head gear HP, armour and capes DEF) plus their % effects; each restudy raises them all, to the top at 8.",
                            "Merging copies the stats: the normal blueprint stays yours. A forged exclusive keeps the effects the slot had when it was forged.",
                            "The pool: " + string.Join(", ", pool) + ".",
                            "Restudies, rerolls and merges go in the forge's queue with the forging (10 places) and take time; the Blacksmith's level takes 0% (Lv.1) to 40% (Lv.20) off forging and restudy times.",
                            "Costs: restudy " + CostWords(World.ExclusiveRestudyCost(0)) + ", "
                                + Pk.Clock(w.ForgeTime(me, 120) * 1000L) + " the first time, more each time  ·  reroll "
                                + CostWords(World.RerollCost) + ", " + Pk.Clock(w.ForgeTime(me, 60) * 1000L)
                                + "  ·  merge " + Pk.Clock(10000L) + " only  ·  forge "
                                + CostWords(World.ExclusiveForgeCost(slot)),
                        };
                        Pk.Text(box, "- " + string.Join("\n- ", guide),
                            300f, 150f, 1060f, 670f, 23f, Pk.Ink,
                            TextAlignmentOptions.TopLeft, true);
                        return;
                    }

                    // Width of every section box on the effects tab.
                    float RW = 1060f;

                    // a section box with its title; below the level that opens
                    // it a lock and false
                    bool RowOpen(int k, string title, int need, out float y)
                    {
                        // Section k sits at y = 150 + 152·k. Below its level it draws the lock and
                        // returns false, so the caller skips its content. A need of 0 means always
                        // open and leaves out the level note.
                        y = 150f + k * 152f;
                        bool locked = lvl < need;
                        Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 300f, y, RW, 140f, null);
                        Pk.Text(box, title + (need > 0 ? " " + Pk.C("#8B5C45",
                               "·  Blacksmith Lv." + need) : ""),
                                324f, y + 8f, 800f, 36f, 24f,
                                locked ? Pk.Soft : Pk.Orange);
                        if (!locked)
                            return true;
                        Pk.Img(box, "lock", 324f, y + 54f, 50f, 50f);
                        Pk.Text(box, "Opens at Blacksmith Lv." + need, 390f,
                                y + 54f, 700f, 50f, 26f, Pk.Soft);
                        return false;
                    }

                    int queued = Pending(r, slot, JobRestudy);   // restudies ahead
                    // 1 the job's own blueprint: basic stat + fixed effect
                    if (RowOpen(0, "Basic stat and fixed effect  ·  restudied " + s.Study + " / " + StudyMax
                                   + (queued > 0 ? " (+" + queued + " queued)" : ""), 0, out float y0))
                    {
                        // Basic stat and fixed effect at the finished study step, not counting
                        // queued steps.
                        Pk.Text(box, Pk.C("#2E8B2E", BasicText(job, s.Study)) + "  ·  "
                                     + SmithExclusives.FixedText(job, s.Study),
                                324f, y0 + 44f, RW - 360f, 56f, 25f, Pk.Ink,
                                TextAlignmentOptions.TopLeft, true);
                        Stars(box, s.Study, 324f, y0 + 100f, 28f, 3f);
                        (Stat bs, int bMin, int bMax) = SmithExclusives.Basic(job);
                        // A transparent block over the stars, made a raycast target so the range
                        // tooltip has an area to catch the pointer.
                        RectTransform rng = Gui.Block(box, new Color(1f, 1f, 1f, 0f), "Range")
                                                .rectTransform;
                        Gui.TopLeft(rng, 320f, y0 + 96f, 130f, 36f);
                        rng.GetComponent<Image>().raycastTarget = true;
                        Pk.Tip(rng, "Range: " + Items.StatNames[(int)bs] + " +("
                                    + bMin + " - " + bMax + ")  ·  "
                                    + SmithExclusives.FixedRange(job));
                        int step = s.Study + queued;   // next restudy, queued ones ahead
                        if (step >= StudyMax)
                            Pk.Text(box, "Top stats", 300f + RW - 290f, y0 + 54f, 260f, 66f,
                                    30f, Pk.Green, TextAlignmentOptions.Center);
                        else
                        {
                            // The exclusive restudy time is 120 × (step + 1) seconds before
                            // ForgeTime, the same formula JobMs uses when a restudy has no
                            // blueprint.
                            CostRow(box, "Next:", World.ExclusiveRestudyCost(step),
                                    300f + RW - 700f, y0 + 104f, 400f, 30f, 19f, r,
                                    w.ForgeTime(me, 120 * (step + 1)) * 1000L, NoGem, TextAnchor.MiddleRight);
                            string why = w.CanRestudy(me, slot);
                            Pk.Button(box, why != null
                                    ? "Button_02_Gray" : "Button_02_Green",
                                      "Restudy " + (step + 1) + "/" + StudyMax, 300f + RW
                                      - 290f, y0 + 40f, 260f, 62f, () =>
                                p.Do(new Command { Kind = CommandKind.Restudy,
                                                   A = slot },
                                     "Restudy " + (step + 1) + " / " + StudyMax + " queued: "
                                     + ExName(job)), why != null, why,
                                "Raises the basic stat and the fixed effect one step");
                        }
                    }

                    // 2 random extra effect (reroll in the forge's queue)
                    if (RowOpen(1, "Extra effect 1  ·  random from the pool", 8, out float y1))
                    {
                        // A negative or out-of-range index shows "being rolled..." instead of an
                        // effect.
                        string extra = s.Extra >= 0 && s.Extra < SmithExclusives.Extras.Length
                            ? Items.StatText(SmithExclusives.Extras[s.Extra].Stat,
                                         SmithExclusives.Extras[s.Extra].Amount)
                            : "being rolled...";
                        Pk.Text(box, extra, 324f, y1 + 52f,
                                560f, 60f, 36f, Pk.Green);
                        CostRow(box, null, World.RerollCost, 300f + RW - 680f, y1 + 64f,
                                380f, 40f, 21f, r,
                                w.ForgeTime(me, 60) * 1000L, NoGem, TextAnchor.MiddleRight);
                        // A reroll already queued changes the label and replaces the disabled
                        // reason, while the world's own check still decides whether the button is
                        // enabled.
                        bool redo = Pending(r, slot, JobReroll) > 0;
                        string why = w.CanReroll(me, slot);
                        Pk.Button(box, why != null
                                ? "Button_02_Gray" : "Button_02_Blue",
                                  redo ? "Rerolling..." : "Reroll", 300f + RW - 290f,
                                  y1 + 54f, 260f, 66f, () =>
                            p.Do(new Command { Kind = CommandKind.Reroll,
                                               A = slot },
                                 "Reroll queued: " + ExName(job)),
                            why != null, redo ? "Already in the queue" : why,
                            "Roll a different extra effect from the pool");
                    }

                    // 3-4 merging slots (unlock instead of price)
                    for (int k = 0; k < 2; k++)
                    {
                        // Copies the row index (0 or 1) for the merge lambda. It becomes the
                        // command's C and the picker's other-row check.
                        int which = k;
                        // Merge rows open at Lv.10 and Lv.18. A locked row skips both its content
                        // and its button.
                        if (!RowOpen(2 + k,
                                     "Extra effect " + (2 + k) + "  ·  merged from a normal weapon",
                                     k == 0 ? 10 : 18, out float y))
                            continue;
                        int piece = k == 0 ? s.Merge1 : s.Merge2;
                        bool forging = false;
                        // A merge job counts for this row when its slot matches and its Gem field
                        // equals the row index.
                        foreach (ForgeJob fj in r.ForgeJobs)
                            if (fj.Kind == JobMerge && fj.Slot == slot && fj.Gem == k)
                                forging = true;
                        if (piece != 0)
                        {
                            // Shows the merged piece and the study step it had when merged,
                            // because the piece keeps those stats whatever its blueprint does
                            // later.
                            Pk.Text(box, "<b>" + Items.Name(piece) + "</b> "
                                         + Pk.C("#8B5C45", "(restudied " + Items.StudyOf(piece) + " / " + StudyMax + " when merged)")
                                         + (forging ? " " + Pk.C("#2F6FD0",
                                               "·  a new merge is in the queue") : ""),
                                    324f, y + 46f, 760f, 36f, 24f);
                            Pk.Text(box, PieceStats(piece).Replace(", ", "  ·  "),
                                    324f, y + 84f, 760f, 44f, 30f,
                                    Pk.Green);
                        }
                        else
                            Pk.Text(box, forging
                                            ? "The merge is in the forge's queue"
                                            : "Nothing merged yet: choose a normal weapon",
                                    324f, y + 58f, 760f, 50f, 26f,
                                    forging ? Pk.Blue : Pk.Soft);
                        // Choose and Change both open the picker for this row. A new merge
                        // replaces the old one.
                        Pk.Button(box, "Button_02_Blue", piece != 0 ? "Change" : "Choose weapon",
                                  300f + RW - 290f, y + 54f, 260f, 66f,
                            () => MergePick(p, slot, which));
                    }
                });
        }

        // merge picker: the realm's normal weapon blueprints, bar the one
        // merged in the other row, with their stats at their restudy step now
        private static void MergePick(Popup p, int slot, int which)
        {
            // Clears any earlier choice, so every picker opens with nothing marked.
            p.State["mergePick"] = -1;
            p.Modal(1200f, 580f, 300f, null, delegate(RectTransform box)
            {
                World w = Pk.W;
                int me = Pk.Me;
                Realm r = w.RealmOf(me);
                if (r == null || slot >= r.SmithSlots.Count)
                    return;
                SmithSlot s = r.SmithSlots[slot];
                Pk.Text(box, "Merge a normal weapon into extra effect " + (2 + which)
                             + "  ·  all its stats as they are now (basic ATK included)",
                        30f, 24f, 1140f, 40f, 26f, Pk.Ink, TextAlignmentOptions.Center);
                // The piece merged in the other row, whose blueprint is left out here.
                int already = which == 0 ? s.Merge2 : s.Merge1;
                List<int> from = new List<int>();
                // Offers every slot holding a weapon blueprint, except the one whose blueprint is
                // already in the other row.
                for (int i = 0; i < r.SmithSlots.Count; i++)
                {
                    Blueprint b = w.BlueprintIn(me, i);
                    if (b == null || b.Kind != KindWeapon)
                        continue;
                    if (already != 0 && Items.BlueprintOf(already) == b.Id)
                        continue;
                    from.Add(i);
                }
                if (from.Count == 0)
                    Pk.Text(box, "No normal weapon blueprint to merge: pick one in a normal slot first",
                            40f, 200f, 1120f, 80f,
                            28f, Pk.Red, TextAlignmentOptions.Center, true);
                int pick = p.Get("mergePick", -1);
                float cg = 18f;
                // Card width is capped at 180 and shrinks to fit 1120 units. For three weapons it
                // is min(180, (1120 − 36) / 3) = 180. Max(1) guards the empty case, which shows
                // its own message instead.
                float cw = Mathf.Min(180f, (1120f - (from.Count - 1) * cg)
                                           / Mathf.Max(1, from.Count));
                for (int i = 0; i < from.Count; i++)
                {
                    int fromSlot = from[i];
                    Blueprint b = w.BlueprintIn(me, fromSlot);
                    int st = r.SmithSlots[fromSlot].Study;
                    float x = 40f + i * (cw + cg), y = 84f;
                    if (pick == fromSlot)
                        Pk.Piece(box, "ItemFrame_01_Normal_Yellow", x - 6f, y - 6f,
                                 cw + 12f, 352f, null);
                    RectTransform pickTile = Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", x, y, cw,
                                      340f, null);
                    // tile with the weapon picture, restudy stars under it,
                    // the stats below
                    float pw = Mathf.Min(120f, cw - 20f);
                    Pk.Piece(box, FrameOf(false, b), x + (cw - pw) / 2f, y + 14f,
                             pw, pw, null);
                    Pic(box, false, b, 0, NoGem, x + (cw - pw) / 2f + 4f, y + 18f, pw - 8f);
                    Pk.Text(box, b.Name, x, y + 140f, cw, 34f, 22f, Pk.Ink, TextAlignmentOptions.Center);
                    Stars(box, st, x + (cw - 120f) / 2f, y + 172f, 26f, 4f);
                    Pk.Text(box, NormalSummary(b, st, NoGem).Replace("  ·  ", "\n"),
                            x + 8f, y + 204f, cw - 16f, 120f, 20f, Pk.Green, TextAlignmentOptions.Top, true);
                    // Tapping records the source slot index, not the blueprint id, because
                    // CanMerge and the Merge command take a slot.
                    Pk.Tap(pickTile, () => p.Set("mergePick", fromSlot));
                }
                Pk.Text(box, "Merge: " + Pk.Clock(10000L) + " only (no resources)  ·  it goes in the forge's queue",
                        40f, 482f, 700f, 50f, 24f);
                Pk.Button(box, "Button_02_Brown", "Cancel",
                          620f, 470f, 220f, 70f, () => ExInfo(p, slot));
                // The world's own check runs only after a card is tapped. Until then the button
                // says to tap one.
                string why = pick < 0 ? "Tap a blueprint to merge first" : w.CanMerge(me, slot, pick, which);
                Pk.Button(box, why == null ? "Button_02_Green" : "Button_02_Gray",
                          "Merge", 860f, 470f, 300f, 70f, () =>
                {
                    string name = w.BlueprintIn(me, pick)?.Name ?? "a weapon";
                    p.CloseModal();
                    // Merge sends the exclusive slot, the source slot and the row. On success the
                    // effects sheet reopens to show the queued merge.
                    if (p.Do(new Command { Kind = CommandKind.Merge,
                                           A = slot, B = pick, C = which },
                        "Merging " + name + " into " + ExName(s.Picked)) == null)
                        ExInfo(p, slot);
                }, why != null, why);
            });
        }
    }
}
