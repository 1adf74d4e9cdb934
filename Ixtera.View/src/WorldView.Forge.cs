/*
 * Builds the Blacksmith card, which has three tabs: picking blueprints, the forge queue with
 * per-slot actions, and the stored items. RefreshForgeCard is the entry point. It builds a text
 * key from the realm's forge state and tears down and respawns every child of forgeBody only when
 * that key has changed. It then draws the header and tabs and hands the body area to
 * ForgeBlueprints, ForgeMake or ForgeInventory, chosen by forgeTab. Every button sends a Command
 * through WorldSession.Do, which returns null on success or a reason string. The button then
 * reports the result, clears forgeKey and calls RefreshForgeCard again, so the card redraws at
 * once.
 */
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View;

using static Gui;

public sealed partial class WorldView
{
    // The Blacksmith card: the blueprints (deal, pick, reset), the forge queue, the inventory.

    private void RefreshForgeCard()
    {
        // Returns without doing anything until the card's canvas exists, so it is safe to call
        // before the card has ever been opened.
        if (forgeCanvas == null) return;
        // The refresh stamp uses unscaled time, so it keeps advancing whatever Time.timeScale is
        // set to.
        forgeRefreshAt = Time.unscaledTime + 0.5f;
        Realm mine = world.RealmOf(Me);
        // A player with no realm cannot show this card, so the card is closed rather than drawn
        // empty.
        if (mine == null) { CloseForgeCard(); return; }
        int level = world.SmithLevel(Me);

        // A key over everything the card shows: blueprints, picks, studies, forging, the store. The ready times belong to it, so the seconds
        // count down.
        System.Text.StringBuilder key = new();
        key.Append(forgeTab).Append('|').Append(forgeConfirm).Append('|').Append(level).Append('|').Append(mine.ForgeJobs.Count)
            .Append('g').Append(mine.Gems[1]).Append(',').Append(mine.Gems[2]).Append('|').Append(mine.Repairing.Count).Append('|').Append(mine.ExclusiveStore.Count);
        foreach (KeyValuePair<int, int> kv in mine.Armoury) key.Append('a').Append(kv.Key).Append('=').Append(kv.Value);
        foreach (KeyValuePair<int, int> kv in mine.Damaged) key.Append('r').Append(kv.Key).Append('=').Append(kv.Value);
        foreach (SmithSlot ss in mine.SmithSlots)
        {
            key.Append('s').Append(ss.Picked).Append(',').Append(ss.Resets).Append(',').Append(ss.Study);
            foreach (int id in ss.Offer) key.Append(',').Append(id);
        }
        // Only the whole seconds left go into the key. With whole-number milliseconds, 4500 ms and
        // 4100 ms both add "f4", so the card rebuilds about once a second rather than every call.
        if (mine.ForgeJobs.Count > 0) key.Append('f').Append((mine.ForgeReadyMs - world.TimeMs) / 1000);
        if (mine.Repairing.Count > 0) key.Append('p').Append((mine.RepairReadyMs - world.TimeMs) / 1000);
        string current = key.ToString();
        // An unchanged key means nothing visible has changed, so the existing children are kept
        // and nothing is destroyed or respawned.
        if (current == forgeKey) return;
        forgeKey = current;
        // Children are removed by index from last to first. Unity's Destroy only takes effect at
        // the end of the frame, so the old objects sit alongside the new ones until then.
        for (int i = forgeBody.childCount - 1; i >= 0; i--) Destroy(forgeBody.GetChild(i).gameObject);

        SetText(Gui.TopLeft(Spawn("Label_Tapered_01_Yellow", forgeBody), 610f, 26f, 420f, 62f), "BLACKSMITH");
        Pressable(Gui.TopLeft(Spawn("Button_Close_Circle_01", forgeBody), 1504f, 26f, 103f, 105f), CloseForgeCard);

        // At level 0 the card shows only the hint under the title, with no tabs, upgrade button or
        // body.
        if (level == 0)
        {
            Gui.TopLeft(Text(forgeBody, "Build a Blacksmith (on any plot of yours) to unlock blueprints and forge weapons and gear.", 30f, GuiPro.Ink, TextAlignmentOptions.Center).rectTransform, 60f, 300f, 1520f, 60f);
            return;
        }

        int slotsOpen = World.SlotsOpenAt(level);
        int slotsUsed = 0;
        foreach (SmithSlot ss in mine.SmithSlots) if (ss.Picked != 0) slotsUsed++;
        // Adding 999 before dividing rounds the remaining time up. For example, 4001 ms left shows
        // as "5 s", and a deadline already past is clamped to 0.
        string jobsText = mine.ForgeJobs.Count > 0 ? $"queue {mine.ForgeJobs.Count}/{10}, the next in {Mathf.Max(0f, (mine.ForgeReadyMs - world.TimeMs + 999) / 1000)} s" : $"queue 0/{10}";
        int weaponSlots = world.WeaponSlots(Me);
        int drill = World.DrillDiscount(level);
        Gui.TopLeft(Text(forgeBody, $"Level {level}  ·  blueprints {slotsUsed}/{slotsOpen}  ·  {jobsText}  ·  {weaponSlots} weapon slot{(weaponSlots == 1 ? "" : "s")} a unit{(drill > 0 ? $"  ·  {drill}% quicker" : "")}  ·  Diamonds {mine.Gems[1]}, Emeralds {mine.Gems[2]}", 24f, GuiPro.InkSoft, TextAlignmentOptions.Center).rectTransform, 60f, 100f, 1520f, 40f);

        string[] tabLabels = { "Blueprints", "Forge", "Inventory" };
        for (int i = 0; i < tabLabels.Length; i++)
        {
            // The loop index is copied into a local, so each tab's click handler keeps its own
            // value rather than the loop variable's final value.
            int tab = i;
            // Tabs sit 264 px apart starting at x 430, which puts them at 430, 694 and 958. The
            // selected tab uses the blue sprite.
            RectTransform tile = Gui.TopLeft(Spawn(i == forgeTab ? "Button_02_Blue" : "Button_02_Yellow", forgeBody), 430f + i * 264, 150f - 4f, 252f, 64f);
            string label = tabLabels[i];
            // The Blueprints tab gets a marker whenever NextSmithSlot reports a slot index,
            // meaning a slot is waiting to be filled.
            if (i == 0 && world.NextSmithSlot(Me) >= 0) label += " (pick!)";
            SetText(tile, label);
            // Switching tabs also clears any pending confirmation and the key, forcing a full
            // rebuild for the new tab.
            Pressable(tile, () => { forgeTab = tab; forgeConfirm = 0; forgeKey = null; RefreshForgeCard(); });
        }
        // A negative cell means the player has no Blacksmith building on the map, so neither the
        // upgrade button nor "The plot" button is drawn.
        int smithCell = MyBuilding(World.Blacksmith);
        if (smithCell >= 0)
        {
            BuildingDef def = World.DefOf(World.Blacksmith);
            if (level < def.MaxLevel)
            {
                RectTransform upg = Gui.TopLeft(Spawn("Button_02_Green", forgeBody), 60f, 150f - 4f, 300f, 64f);
                SetText(upg, $"Upgrade to {level + 1}");
                string blocked = world.CanUpgrade(Me, smithCell);
                UiButton u = Pressable(upg, () =>
                {
                    string r = WorldSession.Do(new Command { Kind = CommandKind.Upgrade, A = smithCell });
                    Say(r == null ? "Blacksmith upgrading" : "Can't upgrade: " + r, r == null ? UiTheme.You : UiTheme.Bad);
                    forgeKey = null; RefreshForgeCard();
                });
                // CanUpgrade returns null when the upgrade is allowed. Any other result disables
                // the button and passes the reason along to Enable.
                Enable(u, blocked == null, blocked);
                u.Cost = world.CostOf(World.Blacksmith, level + 1);
                Gui.TopLeft(Text(forgeBody, $"Level {level + 1}: {Gives(def, level + 1)}  ·  {CostText(world.CostOf(28, level + 1))}", 18f, UiTheme.You, TextAlignmentOptions.Center).rectTransform, 60f, 212f, 1520f, 24f);
            }
            RectTransform gate = Gui.TopLeft(Spawn("Button_02_Yellow", forgeBody), 1280f, 150f - 4f, 300f, 64f);
            SetText(gate, "The plot");
            Pressable(gate, () => { CloseForgeCard(); OpenTile(smithCell, true); });
        }

        // The body area starts at y 244, below the header line, tabs and upgrade caption.
        if (forgeTab == 0) ForgeBlueprints(mine, level, 244f);
        else if (forgeTab == 1) ForgeMake(mine, 244f);
        else ForgeInventory(mine, 244f);
    }

    private void ForgeBlueprints(Realm r, int level, float top)
    {
        // NextSmithSlot gives the index of the slot to fill next, or a negative value when none is
        // waiting.
        int slot = world.NextSmithSlot(Me);
        float width = 1520f;
        // An offer is only drawn when that index exists in the realm's slot list and something has
        // actually been dealt. Otherwise the else branch explains why nothing can be picked.
        if (slot >= 0 && slot < r.SmithSlots.Count && r.SmithSlots[slot].Offer.Length > 0)
        {
            SmithSlot ss = r.SmithSlots[slot];
            bool exclusive = World.IsExclusiveSlot(slot);
            string intro = exclusive ? $"Exclusive slot (level {World.SmithSlotLevels[slot]}): a job's own weapon, only for that job (the jobs you unlocked at the Barracks)" : $"Slot {slot + 1} (level {World.SmithSlotLevels[slot]}): pick one blueprint, for good";
            Gui.TopLeft(Text(forgeBody, intro, 26f, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform, 60f, top, width, 36f);
            // At most three offers are drawn, at x 60, 476 and 892, each 400 px wide.
            int count = Mathf.Min(ss.Offer.Length, 3);
            for (int i = 0; i < count; i++)
            {
                int id = ss.Offer[i];
                // Exclusive offers are job weapon ids named through Exclusives and PawnTable, so
                // no Items blueprint is looked up for them and bp stays null.
                Items.Blueprint bp = exclusive ? null : Items.Get(id);
                string name = exclusive ? Exclusives.Name(id) : bp?.Name ?? "?";
                RectTransform card = Gui.TopLeft(Block(forgeBody, GuiPro.Cream, "Offer").rectTransform, 60f + i * 416f, top + 44f, 400f, 150f);
                Gui.TopLeft(Picture(card, exclusive ? ItemIcon(id) : BlueprintIcon(bp), 56f).rectTransform, 10f, 12f, 56f, 56f);
                Gui.TopLeft(Text(card, name, 26f, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform, 76f, 8f, 314f, 34f);
                string use = exclusive ? $"only for {PawnTable.Get(id, 1)?.Name}s" : $"{Items.KindNames[bp.Kind]}, tier {bp.Tier}: {BlueprintStats(bp, 0, 0, true)}\nforge: {CostText(bp.Cost)}";
                TextMeshProUGUI useText = Text(card, use, 19f, GuiPro.InkSoft, TextAlignmentOptions.Left);
                Gui.TopLeft(useText.rectTransform, 76f, 44f, 314f, 100f);
                useText.enableAutoSizing = true; useText.fontSizeMin = 13f; useText.fontSizeMax = 19f;
                // Picking is permanent, so a click only opens a confirmation popup. Confirming
                // sends SmithSlot with the offered id in B.
                Pressable(card, () => AskPopup.Show("Unlock for good?", $"<b>{name}</b> in slot {slot + 1} ({(exclusive ? "exclusive" : "normal")}).\n\nYou can't swap it: it only changes if your capital falls and your realm starts again on another plot, or the match is reset." + (exclusive ? "" : "\n\nYou can still restudy it: 8 times, each raising its stats to their top."), $"Unlock {name}", () =>
                {
                    string result = WorldSession.Do(new Command { Kind = CommandKind.SmithSlot, A = slot, B = id });
                    Say(result == null ? $"{name}: blueprint unlocked" : "Can't: " + result, result == null ? UiTheme.Good : UiTheme.Bad);
                    forgeKey = null; RefreshForgeCard();
                }, "Cancel"));
            }
            // Whether the reset costs Coins is read once while drawing. The click handler and the
            // label both use that captured value until the next rebuild.
            bool paid = world.SmithResetIsPaid(Me, slot);
            RectTransform reset = Gui.TopLeft(Spawn("Button_02_Yellow", forgeBody), 1308f, top + 70f, 240f, 96f);
            TextMeshProUGUI resetLabel = SetText(reset, paid ? $"Reset\n{30} Coins" : "Free Reset");
            if (resetLabel != null) { resetLabel.enableAutoSizing = true; resetLabel.fontSizeMin = 18f; resetLabel.fontSizeMax = 30f; }
            UiButton rUi = Pressable(reset, () =>
            {
                // When offline, a paid reset is refused locally with a message instead of sending
                // the command.
                if (paid && !WorldSession.Online) { Say($"A reset after the free one costs {30} Coins, online only.", UiTheme.Bad); return; }
                // A reset reuses the SmithSlot command, with 0 in B in place of a blueprint id.
                string result = WorldSession.Do(new Command { Kind = CommandKind.SmithSlot, A = slot, B = 0 });
                if (result != null) Say("Can't: " + result, UiTheme.Bad);
                forgeKey = null; RefreshForgeCard();
            });
            // The Coins check only runs online, when the client's own record is available. In
            // every other case the button stays enabled.
            if (paid && WorldSession.Online && NetClient.Instance?.Mine != null) Enable(rUi, NetClient.Instance.Mine.Coins >= 30, $"needs {30} Coins");
            top += 210f;
        }
        else
        {
            // Array.Find returns the first slot level above the current Blacksmith level. If no
            // level is higher it returns int's default 0, which falls through to the "all slots"
            // message.
            int nextOpen = System.Array.Find(World.SmithSlotLevels, l => l > level);
            string note = slot >= 0 && World.IsExclusiveSlot(slot) ? "The exclusive slot deals the jobs you unlocked: pick a job at the Barracks first." :
                          slot >= 0 ? "Dealing the next blueprints..." :
                          nextOpen > 0 ? $"Every open slot has its blueprint. The next slot opens at Blacksmith level {nextOpen}: upgrade it on the map." : $"All {World.SmithSlotLevels.Length} slots have their blueprints.";
            Gui.TopLeft(Text(forgeBody, note, 26f, GuiPro.InkSoft, TextAlignmentOptions.Left).rectTransform, 60f, top, width, 40f);
            top += 56f;
        }
        // Five tiles share the 1520 px width with 10 px gaps, giving each tile (1520 - 40) / 5 =
        // 296 px.
        float tile = (width - 40f) / 5f;
        for (int i = 0; i < World.SmithSlotLevels.Length; i++)
        {
            // Slot i goes to column i % 5 and row i / 5. For example, slot 7 lands at x 60 + 2 ×
            // 306 = 672, one row (104 px) down.
            float left = 60f + (i % 5) * (tile + 10f);
            float y = top + (i / 5) * 104f;
            bool exclusive = World.IsExclusiveSlot(i);
            // Slot levels beyond the realm's slot list count as unpicked, so the grid always shows
            // every level in SmithSlotLevels.
            int picked = i < r.SmithSlots.Count ? r.SmithSlots[i].Picked : 0;
            bool open = level >= World.SmithSlotLevels[i];
            // Colours by state: a picked exclusive is warm yellow, a picked normal slot is cream,
            // an open empty slot is pale green, and a slot above the current level is dark sand.
            Color cream = picked != 0 ? exclusive ? new Color(1f, 0.88f, 0.6f) : GuiPro.Cream : open ? new Color(0.85f, 0.95f, 0.8f) : GuiPro.SandDark;
            RectTransform tileRect = Gui.TopLeft(Block(forgeBody, cream, "Slot").rectTransform, left, y, tile, 94f);
            Gui.TopLeft(Text(tileRect, $"Lv.{World.SmithSlotLevels[i]}{(exclusive ? "  exclusive" : "")}", 18f, exclusive ? UiTheme.Warn : GuiPro.InkSoft, TextAlignmentOptions.Left).rectTransform, 10f, 4f, tile - 20f, 24f);
            TextMeshProUGUI nameText = Text(tileRect, picked != 0 ? exclusive ? Exclusives.Name(picked) : Items.Get(picked)?.Name ?? "?" : open ? "to pick" : "shut", 21f, picked != 0 ? GuiPro.Ink : GuiPro.InkSoft, TextAlignmentOptions.Left);
            Gui.TopLeft(nameText.rectTransform, 10f, 28f, tile - 20f, 34f);
            nameText.enableAutoSizing = true; nameText.fontSizeMin = 13f; nameText.fontSizeMax = 21f;
            // Study stars are shown only on picked normal slots.
            if (picked != 0 && !exclusive) Gui.TopLeft(Text(tileRect, Stars(r.SmithSlots[i].Study), 18f, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform, 10f, 62f, tile - 20f, 26f);
        }
    }

    private void ForgeMake(Realm r, float top)
    {
        float width = 1520f;
        // The queue tiles come first. Only the head job, which is green, shows a countdown,
        // because the realm holds a single ready time for the queue.
        if (r.ForgeJobs.Count > 0)
        {
            float x = 60f;
            for (int i = 0; i < r.ForgeJobs.Count; i++)
            {
                ForgeJob job = r.ForgeJobs[i];
                // The queue index is captured for the cancel handler. CancelForge identifies the
                // job by its position in ForgeJobs.
                int at = i;
                Items.Blueprint bp = world.BlueprintIn(Me, job.Slot);
                // A restudy shows its target step, Extra + 1 out of 8. An exclusive shows the
                // weapon picked in its slot. A normal forge shows the gem name first when one was
                // chosen.
                string line = job.Kind == ForgeJob.Restudy ? $"Restudy {bp?.Name} {job.Extra + 1}/8"
                            : job.Kind == ForgeJob.Exclusive ? Exclusives.Name(r.SmithSlots[job.Slot].Picked) ?? ""
                            : $"{(job.Gem != 0 ? Items.GemNames[job.Gem] + " " : "")}{bp?.Name}";
                if (i == 0) line += $"  {Mathf.Max(0f, (r.ForgeReadyMs - world.TimeMs + 999) / 1000)} s";
                RectTransform tile = Gui.TopLeft(Spawn(i == 0 ? "Button_02_Green" : "Button_02_Yellow", forgeBody), x, top, 178f, 54f);
                TextMeshProUGUI t = SetText(tile, line + "  ×");
                if (t != null) { t.enableAutoSizing = true; t.fontSizeMin = 11f; t.fontSizeMax = 17f; }
                Pressable(tile, () =>
                {
                    string result = WorldSession.Do(new Command { Kind = CommandKind.CancelForge, A = at });
                    Say(result == null ? "Called off: everything paid back" : "Can't: " + result, result == null ? UiTheme.You : UiTheme.Bad);
                    forgeKey = null; RefreshForgeCard();
                });
                x += 184f;
                // Queue tiles wrap to a new line once x passes 1400. Each tile advances 184 px.
                if (x > 1400f) { x = 60f; top += 60f; }
            }
            // Moves below the last row of queue tiles before the slot rows begin.
            top += 66f;
        }

        // Every picked slot's row, with its studies and its forging.
        int row = 0;
        for (int i = 0; i < r.SmithSlots.Count; i++)
        {
            SmithSlot ss = r.SmithSlots[i];
            if (ss.Picked == 0) continue;
            // Rows are 92 px apart. Once a row would start below y 810 the loop stops, and later
            // picked slots are not drawn at all.
            float y = top + row * 92f;
            if (y > 810f) break;
            row++;
            int at = i;
            RectTransform card = Gui.TopLeft(Block(forgeBody, GuiPro.Cream, "Blueprint").rectTransform, 60f, y, width, 84f);
            if (World.IsExclusiveSlot(i))
            {
                Ui.Size(card, width, Slot, -1);
                // An exclusive card advances the row counter twice, so the next card starts two
                // rows (184 px) further down.
                row++;
                Gui.TopLeft(Picture(card, ItemIcon(ss.Picked), 56f).rectTransform, 10f, 14f, 56f, 56f);
                Gui.TopLeft(Text(card, $"{Exclusives.Name(ss.Picked)}  {Stars(ss.Study)}  <size=18>(exclusive, only for {PawnTable.Get(ss.Picked, 1)?.Name}s)</size>", 24f, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform, 76f, 4f, width - 140f, 34f);
                (Items.Stat basic, int floor, int ceiling) = SmithExclusives.Basic(ss.Picked);
                List<string> lines = new() { Items.StatText(basic, SmithExclusives.BasicAt(ss.Picked, ss.Study)), SmithExclusives.FixedText(ss.Picked, ss.Study) };
                if (ss.Extra >= 0) lines.Add("extra: " + Items.StatText(SmithExclusives.Extras[ss.Extra].Stat, SmithExclusives.Extras[ss.Extra].Amount));
                else lines.Add($"extra effect at Blacksmith Lv.{8}");
                foreach (int piece in new[] { ss.Merge1, ss.Merge2 }) if (piece != 0) lines.Add($"merged: {Items.Name(piece)} ({Items.StudyOf(piece)}/8)");
                TextMeshProUGUI eff = Text(card, string.Join("  ·  ", lines) + $"\nforge {CostText(World.ExclusiveForgeCost(i))}, {world.ForgeTime(Me, World.ExclusiveForgeSeconds(i))} s", 18f, GuiPro.InkSoft, TextAlignmentOptions.Left);
                Gui.TopLeft(eff.rectTransform, 76f, 38f, width - 90f, 46f);
                eff.enableAutoSizing = true; eff.fontSizeMin = 12f; eff.fontSizeMax = 18f;
                float left = 76f;
                // Act lays its buttons out left to right from x 76 inside the card, advancing the
                // shared left value by each button's size.
                void Act(string sprite, string text, string blocked, int[] price, Command command, float size)
                {
                    RectTransform b = Gui.TopLeft(Spawn(sprite, card), left, 10f, size - 10f, 64f);
                    SetText(b, text);
                    UiButton u = Pressable(b, () => Issue(command));
                    if (price != null) u.Cost = price;
                    Enable(u, blocked == null, blocked);
                    left += size;
                }
                int study = ss.Study;
                // Restudies already queued for this slot are added to the study count. With Study
                // 3 and two queued restudies, the button offers "Restudy 6/8".
                foreach (ForgeJob f in r.ForgeJobs) if (f.Kind == ForgeJob.Restudy && f.Slot == i) study++;
                Act("Button_02_Blue", study >= SmithExclusives.MaxStudy ? "Studied" : $"Restudy {study + 1}/8", world.CanRestudy(Me, i), study < SmithExclusives.MaxStudy ? World.ExclusiveRestudyCost(study) : null, new Command { Kind = CommandKind.Restudy, A = at }, 160f);
                Act("Button_02_Yellow", "Reroll extra", world.CanReroll(Me, i), World.RerollCost, new Command { Kind = CommandKind.Reroll, A = at }, 150f);
                // Merge buttons are offered for both charges against every slot whose blueprint
                // has Kind 0. They are skipped once left passes width - 340, which is 1180, so
                // later candidates simply don't appear.
                for (int charge = 0; charge < 2; charge++)
                for (int j = 0; j < r.SmithSlots.Count; j++)
                {
                    Items.Blueprint piece = world.BlueprintIn(Me, j);
                    if (piece == null || piece.Kind != 0 || left > width - 340f) continue;
                    Act("Button_02_Green", $"Merge {charge + 1}: {piece.Name}", world.CanMerge(Me, i, j, charge), null, new Command { Kind = CommandKind.Merge, A = at, B = j, C = charge }, 200f);
                }
                // The Forge button is pinned to the card's right edge, independent of where the
                // Act buttons end.
                RectTransform forge = Gui.TopLeft(Spawn("Button_02_Green", card), width - 180f, 10f, 166f, 64f);
                SetText(forge, "Forge");
                UiButton mc = Pressable(forge, () => StartExclusiveCraft(at));
                mc.Cost = World.ExclusiveForgeCost(i);
                continue;
            }
            // Normal slots use the Items blueprint. Its cost and forge time come from the
            // blueprint, passed through ForgeTime.
            Items.Blueprint bp = Items.Get(ss.Picked);
            if (bp == null) continue;
            Gui.TopLeft(Picture(card, BlueprintIcon(bp), 56f).rectTransform, 10f, 14f, 56f, 56f);
            Gui.TopLeft(Text(card, $"{bp.Name}  {Stars(ss.Study)}", 24f, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform, 76f, 4f, 520f, 34f);
            TextMeshProUGUI stats = Text(card, $"{BlueprintStats(bp, ss.Study, 0, false)}  ·  forge {CostText(bp.Cost)}, {world.ForgeTime(Me, bp.Seconds)} s  ·  in store {StoreOf(r, bp.Id)}", 18f, GuiPro.InkSoft, TextAlignmentOptions.Left);
            Gui.TopLeft(stats.rectTransform, 76f, 40f, width - 760f, 40f);
            stats.enableAutoSizing = true; stats.fontSizeMin = 12f; stats.fontSizeMax = 18f;
            // Buttons run rightward from x 850. Restudy (170), +1 (70), +5 (70) and the two gem
            // buttons (170 each) total 650 px, ending at 1500.
            float right = width - 670f;
            void Tap(string sprite, string text, string blocked, int[] price, System.Action onClick, float size)
            {
                RectTransform b = Gui.TopLeft(Spawn(sprite, card), right, 10f, size - 10f, 64f);
                SetText(b, text);
                UiButton u = Pressable(b, onClick);
                if (price != null) u.Cost = price;
                Enable(u, blocked == null, blocked);
                right += size;
            }
            int studying = ss.Study;
            // This counts queued restudies the same way as the exclusive branch, so the label and
            // cost reflect the next step that is not yet queued.
            foreach (ForgeJob j in r.ForgeJobs) if (j.Kind == ForgeJob.Restudy && j.Slot == i) studying++;
            Tap("Button_02_Blue", studying >= Items.MaxStudy ? "Studied" : $"Restudy {studying + 1}/8", world.CanRestudy(Me, i), studying < Items.MaxStudy ? Items.RestudyCost(bp, studying) : null, () => StartRestudy(at), 170f);
            Tap("Button_02_Yellow", "+1", world.CanForgePiece(Me, i, 1, 0), bp.Cost, () => StartForge(at, 1, 0), 70f);
            // The +5 button gets no Cost, so unlike +1 it shows no price.
            Tap("Button_02_Green", "+5", world.CanForgePiece(Me, i, 5, 0), null, () => StartForge(at, 5, 0), 70f);
            // Gem ids 1 and 2 match the Diamonds and Emeralds counts shown in the header line.
            foreach (int g in new[] { 1, 2 })
            {
                string label = "+1 " + Items.GemNames[g];
                Tap(g == 1 ? "Button_02_Blue" : "Button_02_Green", label, world.CanForgePiece(Me, i, 1, g), bp.Cost, () => StartForge(at, 1, g), 170f);
            }
        }
        // A zero row count means no picked slot produced a row, so only the hint is shown.
        if (row == 0) Gui.TopLeft(Text(forgeBody, "Nothing to forge yet: pick a blueprint in the Blueprints tab first. The jobs' own weapons need no forging.", 28f, GuiPro.Ink, TextAlignmentOptions.Center).rectTransform, 60f, top + 60f, width, 80f);
    }

    // One forge order from the card, with what came of it said and the card redrawn.
    private void Issue(Command c)
    {
        // Every forge action funnels through here, so the success wording and the forced redraw
        // are the same for all of them.
        string result = WorldSession.Do(c);
        Say(result == null ? "Into the forge's queue" : "Can't: " + result, result == null ? UiTheme.You : UiTheme.Bad);
        forgeKey = null; RefreshForgeCard();
    }

    /// <summary>
    /// A forge order puts the slot in A, the number of pieces in B and the gem id in C, with 0
    /// meaning no gem.
    /// </summary>
    private void StartForge(int slot, int count, int gem) => Issue(new Command { Kind = CommandKind.Forge, A = slot, B = count, C = gem });

    private void StartRestudy(int slot) => Issue(new Command { Kind = CommandKind.Restudy, A = slot });

    private void StartExclusiveCraft(int slot) => Issue(new Command { Kind = CommandKind.ForgeExclusive, A = slot });

    /// <summary>
    /// Counts the stored pieces forged from one blueprint by summing the Armoury counts of every
    /// piece id that maps back to it. The result is 0 when there are none.
    /// </summary>
    private static int StoreOf(Realm r, int blueprint)
    {
        int count = 0;
        foreach (KeyValuePair<int, int> kv in r.Armoury) if (Items.IsPiece(kv.Key) && Items.BlueprintOf(kv.Key) == blueprint) count += kv.Value;
        return count;
    }
}
