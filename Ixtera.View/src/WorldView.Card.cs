/*
 * The world map's unit card and the opening and closing of the wall ring card. RefreshUnitCard
 * builds a change key from every value it prints and returns early when that key matches unitKey;
 * otherwise it destroys the card body and rebuilds it. The left pane shows the troop's picture, XP
 * bar, stats, and the train, book and scroll buttons; the right pane shows the two weapon slots,
 * the armoury pieces and the exclusive weapons. Taps either send a Command through UnitDo or
 * change unitSlot and repaint at once. OpenRingCard builds a fresh dimmed canvas, seeds the ring
 * fields from the realm's wall and clears ringKey before its first RefreshRingCard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>The world map's unit card, and the wall ring card.</summary>
    public sealed partial class WorldView
    {
        /// <summary>
        /// Works on the card state held in unitArmy, unitIndex, unitSlot and unitKey; setting
        /// unitKey to null before calling it forces a full rebuild even when nothing printed has
        /// changed.
        /// </summary>
        private void RefreshUnitCard()
        {
            // A null canvas means the card is closed, so the method returns before unitRefreshAt
            // is moved on.
            if (unitCanvas == null) return;
            // The gear is changed in exactly this card, so it has to follow a change the
            // card made itself: every half second while it is open.
            unitRefreshAt = Time.unscaledTime + 0.5f;
            var army = unitArmy; var realm = world.RealmOf(Me);
            // Closes the card instead of drawing it when the army has left world.Armies, there is
            // no realm, or the stored index has run off the troop list, for example index 3 in an
            // army of three troops.
            if (army == null || realm == null || !world.Armies.Contains(army) || unitIndex >= army.Troops.Count)
            { CloseUnitCard(); return; }
            // Taken into a local so the tap lambdas below act on the troop drawn here, even if
            // unitIndex is changed before the tap.
            var index = unitIndex;
            // The key takes in everything the card prints that can change while it is open: id,
            // level, horse, chosen slot, XP, health, both slots, the exclusive, the store size,
            // the armoury, books, scrolls, the drill order, where the army stands and the level
            // cap. A value printed here but left out
            // of the key would go stale on screen.
            // Books and scrolls are used only in the capital, by an army that is neither marching
            // nor in a battle.
            var ready = army.Cell == world.Players[Me].Capital && !army.Marching && army.BattleId == 0;
            // The separators keep neighbouring numbers from running together: without them, level
            // 1 and XP 23 would give the same text as level 12 and XP 3.
            var key = new StringBuilder().Append(army.Troops[index].Id).Append('/').Append(army.Troops[index].Level)
                .Append('/').Append(army.Troops[index].Mounted).Append('/').Append(unitSlot).Append('/').Append(World.XpOf(army, index))
                .Append('/').Append(World.HealthOf(army, index));
            // Both printed slots: the gear is changed in this very card, so a change made by
            // the tap has to repaint it too.
            for (var i = 0; i < 2; i++) key.Append(',').Append(SlotItem(army, index, i));
            // An army with no exclusive contributes 0 as its id, so gaining or losing one still
            // changes the key.
            key.Append('|').Append(army.Exclusive?.Id ?? 0).Append(army.ExclusiveForged).Append(World.CarrierOf(army)).Append('|')
               .Append(realm.ExclusiveStore.Count).Append('|').Append(world.WeaponSlots(Me));
            // Each armoury entry goes in as id=count, so forging, equipping or taking off a piece
            // changes the key through its count.
            foreach (var own in realm.Armoury) key.Append('a').Append(own.Key).Append('=').Append(own.Value);
            key.Append('b').Append(realm.Amount(Res.Books)).Append('s').Append(realm.Amount(Res.Scrolls))
               .Append('q').Append(world.DrillOrderOf(Me, army.Id, index))
               .Append('r').Append(ready)
               .Append('o').Append(OwnGround(army)).Append('m').Append(world.MaxUnitLevel(Me));
            var repaint = key.ToString();
            // An unchanged key leaves the drawn card as it is, so the half-second tick costs only
            // the key build.
            if (repaint == unitKey) return;
            unitKey = repaint;
            // Every child of unitBody is destroyed, and the card below is rebuilt from nothing. No
            // element of the previous paint is reused.
            for (var i = unitBody.childCount - 1; i >= 0; i--) Destroy(unitBody.GetChild(i).gameObject);

            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", unitBody), 610, 26f, 420, 62), "UNIT");
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", unitBody), 1504, 26f, 103, 105), CloseUnitCard);

            var troop = army.Troops[index];
            // A level-0 troop whose id is a basic one has no job yet, so its training and scroll
            // use need a job picked from realm.Unlocked.
            var basic = troop.Level == 0 && Jobs.IsBasic(troop.Id);
            // The picture, then what it is and how far along its road.
            var who = Gui.TopLeft(Gui.Block(unitBody, GuiPro.Cream, "Who").rectTransform, 60, 110, 520, 760);
            Ui.At(Gui.Picture(Gui.TopLeft(Gui.Spawn("ItemFrame_01_Normal_Yellow", who), 20, 20, UnitCardH, UnitCardH), TroopIcon(troop.Type), 110).rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(110, 110));
            Gui.TopLeft(Gui.Text(who, SoldierLooks.DisplayName(troop) ?? "", 34, GuiPro.Ink, TMPro.TextAlignmentOptions.Left).rectTransform, 186, 24, 320, 44);
            // The line is named after the basic troop of its line when Jobs.BasicOf returns one,
            // otherwise after the troop's own id, and falls back to the pawn type's name when the
            // table has no entry.
            Gui.TopLeft(Gui.Text(who, $"Lv.{troop.Level}  ·  {PawnTable.Get(Jobs.BasicOf(troop.Id) != 0 ? Jobs.BasicOf(troop.Id) : troop.Id, 0)?.Name ?? PawnType.Name(troop.Type)} line", 24, GuiPro.InkWarm, TMPro.TextAlignmentOptions.Left).rectTransform, 186, 72, 320, 32);
            Gui.TopLeft(Gui.Text(who, basic ? "no job yet" : Jobs.IsJob(troop.Id) ? "its job's weapon is its own (free)" : "", 20, GuiPro.InkSoft, TMPro.TextAlignmentOptions.Left).rectTransform, 186, 108, 320, 56);

            var xp = World.XpOf(army, index);
            // How far along the road it has got, on the card's own wide bar.
            var nextLevel = Mathf.Min(Jobs.MaxLevel, troop.Level + 1);
            // The realm's training cap. It can sit below Jobs.MaxLevel, so the XP text shows both
            // the next level and how far this realm trains.
            var maxLevel = world.MaxUnitLevel(Me);
            var bar = Gui.TopLeft(Gui.Block(who, GuiPro.SandDark, "XP").rectTransform, 20, 186, 480, 26f);
            // The share is the part of the current level's XP span already earned. With
            // XpTo[level] = 100, XpTo[next] = 300 and 200 XP, it is 0.5. The span is at least 1,
            // so equal thresholds never divide by zero, and a unit at Jobs.MaxLevel shows a full bar.
            var share = troop.Level >= Jobs.MaxLevel ? 1f : Mathf.Clamp01((float)(xp - Jobs.XpTo[troop.Level]) / Mathf.Max(1, Jobs.XpTo[nextLevel] - Jobs.XpTo[troop.Level]));
            // The fill width scales the 480-wide bar by the share: a share of 0.5 gives a 240-wide
            // fill.
            Gui.TopLeft(Gui.Block(bar, UiTheme.Good, "Fill").rectTransform, 0, 0, 480 * share, 26f);
            Gui.TopLeft(Gui.Text(who, troop.Level >= Jobs.MaxLevel ? $"XP {xp}: the top" : $"XP {xp} / {Jobs.XpTo[nextLevel]} to Lv.{nextLevel}  ·  trains to Lv.{maxLevel}", 20, GuiPro.Ink, TMPro.TextAlignmentOptions.Left).rectTransform, 20, 216, 480, 30);

            // What is on it, and what that adds up to: the gear on the bare blueprint, or the
            // exclusive weapon on the unit that carries it.
            var boosted = World.WithGear(troop, World.GearsOf(army, index));
            // Defence and dodge come in tenths of a percent and are printed with integer division:
            // a defence of 155 reads "-15% damage taken".
            var (defence, dodge) = World.GearDefence(World.GearsOf(army, index));
            var carrying = World.CarrierOf(army) == index && army.Exclusive != null;
            // The exclusive's boost starts again from the bare troop and replaces the geared
            // result, so for the carrier the gear adds nothing to the printed figures.
            if (carrying) boosted = Exclusives.Boost(troop, army.Exclusive);
            // A "bare" value in brackets appears only when the boost changed that stat; reach is
            // always the troop's own Range.
            var readout = string.Format("<b>{0}</b> HP{1}\n<b>{2}</b> attack{3}\nreach {4}  ·  speed {5}{6}",
                boosted.Hp, boosted.Hp != troop.Hp ? $" ({troop.Hp} bare)" : "",
                boosted.Attack, boosted.Attack != troop.Attack ? $" ({troop.Attack} bare)" : "",
                troop.Range, boosted.Velocity, boosted.Velocity != troop.Velocity ? $" ({troop.Velocity})" : "");
            if (defence > 0 || dodge > 0)
                readout += "\n" + (defence > 0 ? $"-{defence / 10}% damage taken" : "") + (defence > 0 && dodge > 0 ? "  ·  " : "") + (dodge > 0 ? $"{dodge / 10}% dodge" : "");
            // No piece mods are listed for the carrier, which matches the exclusive fighting alone
            // in both slots.
            var mods = carrying ? null : World.PieceMods(World.GearsOf(army, index), false);
            if (mods != null)
            {
                var parts = new List<string>();
                // Mods are in tenths of a percent and CritMul in thousandths: a Bonus of 125
                // prints "+12.5% attack", and a CritMul of 1500 prints "x1.5".
                if (mods.Bonus > 0) parts.Add($"+{mods.Bonus / 10f:0.#}% attack");
                if (mods.Crit > 0) parts.Add($"{mods.Crit / 10f:0.#}% crit (x{mods.CritMul / 1000f:0.##})");
                if (mods.DefFlat > 0) parts.Add($"DEF {mods.DefFlat}");
                if (mods.Lifesteal > 0) parts.Add($"{mods.Lifesteal / 10f:0.#}% lifesteal");
                if (mods.Splash > 0) parts.Add($"{mods.Splash / 10f:0.#}% splash");
                if (mods.StunChance > 0) parts.Add($"{mods.StunChance / 10f:0.#}% stun");
                if (mods.SkillDamage > 0) parts.Add($"+{mods.SkillDamage / 10f:0.#}% skill damage");
                if (mods.ArmourPierce > 0) parts.Add($"{mods.ArmourPierce / 10f:0.#}% armour pierce");
                if (mods.HitChance > 0) parts.Add($"+{mods.HitChance / 10f:0.#}% hit chance");
                if (mods.RageGain > 0) parts.Add($"+{mods.RageGain / 10f:0.#}% rage gain");
                if (mods.HealingReceived > 0) parts.Add($"+{mods.HealingReceived / 10f:0.#}% healing received");
                // The mods line is added only when at least one mod is above zero.
                if (parts.Count > 0) readout += "\n" + string.Join("  ·  ", parts);
            }
            var health = World.HealthOf(army, index);
            // Health is out of 1000: 750 prints "health 75%", and anything under 1000 adds the
            // wounded note.
            readout += $"\nhealth {health / 10}%" + (health < 1000 ? " (wounded: heals resting at home)" : "")
                + "\n" + (troop.Mounted ? "on a horse" : SoldierLines.CanRide(troop) ? "on foot (can ride)" : "on foot");
            Gui.TopLeft(Gui.Text(who, readout, 24, GuiPro.Ink, TMPro.TextAlignmentOptions.Left).rectTransform, 20, 256, 480, 240);

            // The job it will train as, the troop card has to have picked one first.
            var pickedJob = 0;
            // Takes the first unlocked job whose basic troop is this troop; pickedJob stays 0 when
            // the troop is not basic or no such job is unlocked.
            if (basic) foreach (var held in realm.Unlocked) if (Jobs.BasicOf(held) == troop.Id) { pickedJob = held; break; }
            // A value of 0 or more means a drill order is already queued, which turns the train
            // button into a call-off button.
            var ordered = world.DrillOrderOf(Me, army.Id, index);
            var train = Gui.TopLeft(Gui.Spawn(ordered >= 0 ? "Button_02_Yellow" : "Button_02_Green", who), 20, 506, 480, 72);
            var trainLabel = Gui.SetText(train, ordered >= 0 ? "Call off its training"
                : basic ? (pickedJob != 0 ? "Train as " + PawnTable.Get(pickedJob, 1)?.Name : "Pick its job (troop card)")
                : troop.Level >= maxLevel ? "Top level for now" : $"Train to Lv.{troop.Level + 1}");
            // Auto-sizing lets the long job names fit the button; the check skips this when
            // SetText returned no label.
            if (trainLabel) { trainLabel.enableAutoSizing = true; trainLabel.fontSizeMin = 14; trainLabel.fontSizeMax = 30; }
            // A second tap calls the order off and takes its books back.
            var act = Gui.Pressable(train, () => UnitDo(ordered >= 0
                ? new Command { Kind = CommandKind.Drill, A = army.Id, B = index, S = "stop" }
                : new Command { Kind = pickedJob != 0 ? CommandKind.DrillJob : CommandKind.Drill, A = army.Id, B = index, C = pickedJob }, ordered >= 0 ? "called off" : "queued at the Drill Ground"));
            // A null cause means training is allowed. Calling off an existing order is never
            // gated, so it keeps a null cause.
            var cause = ordered >= 0 ? null : world.CanTrain(Me, army, index, pickedJob);
            Enable(act, cause == null, cause);
            var books = realm.Amount(Res.Books); var scrolls = realm.Amount(Res.Scrolls);
            var book = Gui.TopLeft(Gui.Spawn("Button_02_Blue", who), 20, 590, 234, 72);
            Gui.SetText(book, $"Book ({books})");
            // Needs Books and a ready army; the greyed reason names the missing Books first and
            // only then the place.
            Enable(Gui.Pressable(book, () => UnitDo(new Command { Kind = CommandKind.ReadBooks, A = 1, B = army.Id, C = index }, null)),
                books > 0 && ready, books == 0 ? "no Books: a Scriptorium makes them" : "units read at home");
            var scroll = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", who), 266, 590, 234, 72);
            Gui.SetText(scroll, $"Scroll ({scrolls})");
            // A basic troop also needs a picked job, because that job goes with the scroll as C.
            Enable(Gui.Pressable(scroll, () => UnitDo(new Command { Kind = CommandKind.UseScroll, A = army.Id, B = index, C = pickedJob }, null)),
                scrolls > 0 && ready && (!basic || pickedJob != 0), scrolls == 0 ? "no EXP Scrolls: a War Academy makes them" : !ready ? "only at home" : "pick a job of its line first");
            Gui.TopLeft(Gui.Text(who, "Weapons and gear are changed on your own land, out of battle.", 18, GuiPro.InkSoft, TMPro.TextAlignmentOptions.Left).rectTransform, 20, 676, 480, 60);

            // The right side: the two slots = two weapons (the slot-1 weapon is the weapon gear),
            // then the blueprint catalogue (what is in the armoury), tap to put one on.
            var paneX = 620f; float slotW = 300; float gap = 16;
            // Keeps unitSlot at 0 or 1, so that PieceSlotTitles[unitSlot] and SlotCommand below
            // get a slot the card draws.
            if (unitSlot > 1) unitSlot = 0;
            Gui.TopLeft(Gui.Text(unitBody, "Weapon 1 and Weapon 2  ·  each takes any piece: tap a slot, then a piece from the armoury", 24, GuiPro.InkWarm, TMPro.TextAlignmentOptions.Left).rectTransform, paneX, 110, 960, 36);
            int weaponSlots = world.WeaponSlots(Me);                 // a second weapon opens at Blacksmith level 8
            for (var i = 0; i < 2; i++)
            {
                // A for-loop variable is one shared variable, so a lambda capturing i would see 2
                // after the loop; the copy gives each slot its own value.
                var slot = i;
                var gear = SlotItem(army, index, i);
                // The exclusive's carrier shows the exclusive in both slots, since it fights
                // alone.
                var all = army.Exclusive != null && World.CarrierOf(army) == index;
                var type = troop.Type;
                // Only the second slot can be locked, and only while the realm has fewer than two
                // weapon slots.
                var locked = i == 1 && weaponSlots < 2;
                // Slots sit 316 apart: slot 0 at x 620 and slot 1 at x 936. The chosen slot gets
                // the yellow frame.
                var frame = Gui.TopLeft(Gui.Spawn(slot == unitSlot ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Blue", unitBody), paneX + i * (slotW + gap), 150f, slotW, 210);
                Gui.TopLeft(Gui.Text(frame, PieceSlotTitles[i], 22, GuiPro.Ink, TMPro.TextAlignmentOptions.Center).rectTransform, 6, 8, slotW - 12, 28);
                var picture = all ? TroopIcon(PawnTable.Get(army.Exclusive.Id, 1)?.Type ?? troop.Type) : gear != 0 ? ItemIcon(gear) : null;
                if (picture != null) Gui.TopLeft(Gui.Picture(frame, picture, 76).rectTransform, slotW / 2 - 38, 38, 76, 76);
                // The label is chosen in this order: the exclusive, the lock, a machine, the
                // equipped piece with its study stars, and finally "empty".
                var label = all ? Exclusives.Name(army.Exclusive.Id) + (i == 1 ? " (fights alone)" : "")
                    : locked ? "opens at Blacksmith Lv.8"
                    : type == PawnType.Machine ? "machines carry nothing"
                    : gear != 0 ? ItemName(gear) + "  " + Stars(Items.StudyOf(gear)) : "empty";
                var text = Gui.Text(frame, label, 18, gear != 0 | all ? GuiPro.Ink : GuiPro.InkSoft, TMPro.TextAlignmentOptions.Center);
                Gui.TopLeft(text.rectTransform, 8, 118, slotW - 16, 34); text.enableAutoSizing = true; text.fontSizeMin = 12; text.fontSizeMax = 18;
                // Piece stats are drawn only for a real piece, never under the exclusive, whose
                // boost replaces the gear.
                if (gear != 0 && Items.IsPiece(gear) && !all)
                {
                    var stats = Gui.Text(frame, BlueprintStats(Items.BlueprintOfPiece(gear), Items.StudyOf(gear), Items.GemOf(gear), false), 15, Color.white, TMPro.TextAlignmentOptions.Center, false, true);
                    Gui.TopLeft(stats.rectTransform, 6, 152, slotW - 12, 52); stats.enableAutoSizing = true; stats.fontSizeMin = 10; stats.fontSizeMax = 15;
                }
                // The tap is enabled only for a free, unlocked slot on a troop that is not a
                // machine; the greyed reason is picked in the same order.
                Enable(Gui.Pressable(frame, () => { unitSlot = slot; unitKey = null; RefreshUnitCard(); }),
                    !locked && !all && type != PawnType.Machine, locked ? "Weapon 2 opens at Blacksmith level 8"
                   : all ? "it carries the exclusive weapon, which fights alone" : "machines carry nothing");
            }

            // op is the running y of the armoury section, moved down as each row is placed.
            var op = 380f; var inSlot = SlotItem(army, index, unitSlot);
            Gui.TopLeft(Gui.Text(unitBody, PieceSlotTitles[unitSlot] + ": " + (inSlot != 0 ? ItemName(inSlot) : "empty"), 24, GuiPro.Ink, TMPro.TextAlignmentOptions.Left).rectTransform, paneX, op, 960, 34);
            op += 40;

            var owned = new List<int>();
            // Lists only pieces with a positive count, and leaves out the one already in the
            // chosen slot, since putting it on again would change nothing.
            foreach (var have in realm.Armoury) if (have.Value > 0 && have.Key != inSlot && Items.IsPiece(have.Key)) owned.Add(have.Key);
            // Grouped by blueprint kind, the higher piece first within a kind.
            owned.Sort((p1, p2) => Items.BlueprintOfPiece(p1).Kind != Items.BlueprintOfPiece(p2).Kind
                ? Items.BlueprintOfPiece(p1).Kind.CompareTo(Items.BlueprintOfPiece(p2).Kind)
                : p2.CompareTo(p1));
            // A grid of three columns of 312 by 70 cells, 12 apart; items counts the cells used so
            // far.
            const float cw = 312f, ch = 70f; var cols = 3; var items = 0;
            // "Take off" takes the first cell when the slot holds something, which leaves room for
            // eight pieces.
            if (inSlot != 0)
            {
                var back = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", unitBody), paneX, op, cw, ch);
                Gui.SetText(back, "Take off");
                var slotCommand = SlotCommand(unitSlot);
                Gui.Pressable(back, () => UnitDo(new Command { Kind = CommandKind.Equip, A = army.Id, B = index, C = 0, S = slotCommand }, "back in the armoury"));
                items++;
            }
            foreach (var piece in owned)
            {
                if (items >= 9) break;   // three rows of three at most
                // Cell 4 lands in column 1, row 1: x = 620 + 324 = 944 and y = op + 82.
                var column = items % cols; var row = items / cols; items++;
                var px = paneX + column * (cw + 12); var py = op + row * (ch + 12);
                // Pieces with GemOf 1 or 2 get their own tints; every other piece keeps the cream.
                var option = Gui.TopLeft(Gui.Block(unitBody, Items.GemOf(piece) == 1 ? new Color(.82f, .92f, 1f) : Items.GemOf(piece) == 2 ? new Color(.84f, 1f, .86f) : GuiPro.Cream, "Option").rectTransform, px, py, cw, ch);
                Gui.TopLeft(Gui.Picture(option, ItemIcon(piece), 50).rectTransform, 8, 10, 50, 50);
                var name = Gui.Text(option, $"{ItemName(piece)} ×{world.InStore(Me, piece)}", 20, GuiPro.Ink, TMPro.TextAlignmentOptions.Left);
                Gui.TopLeft(name.rectTransform, 64, 4, cw - 72, 30); name.enableAutoSizing = true; name.fontSizeMin = 12; name.fontSizeMax = 20;
                // What this piece does, so the choice is informed.
                var stats = Gui.Text(option, BlueprintStats(Items.BlueprintOfPiece(piece), Items.StudyOf(piece), Items.GemOf(piece), false), 15, GuiPro.InkSoft, TMPro.TextAlignmentOptions.Left);
                Gui.TopLeft(stats.rectTransform, 64, 34, cw - 72, 32); stats.enableAutoSizing = true; stats.fontSizeMin = 10; stats.fontSizeMax = 15;
                // The slot command is worked out while drawing, so the tap equips into the slot
                // that was chosen when the card was painted.
                var slotCommand = SlotCommand(unitSlot);
                Gui.Pressable(option, () => UnitDo(new Command { Kind = CommandKind.Equip, A = army.Id, B = index, C = piece, S = slotCommand }, ItemName(piece) + " on"));
            }
            // The empty note appears only when there is neither a take-off button nor any piece to
            // show.
            if (items == 0) Gui.TopLeft(Gui.Text(unitBody, "No more pieces in the armoury: forge more at the Blacksmith (pick a blueprint first).", 22, GuiPro.InkSoft, TMPro.TextAlignmentOptions.Left).rectTransform, paneX, op + 10, 960, 60);

            // The Blacksmith's exclusive weapons: put one on here, on your own land out of battle.
            var p = 680f;
            Gui.TopLeft(Gui.Text(unitBody, "Your Blacksmith's exclusive weapons (they fight alone: both slots)", 24, UiTheme.Warn, TMPro.TextAlignmentOptions.Left).rectTransform, paneX, p, 960, 34); p += 40;
            var shown = 0;
            // A take-off strip is offered only when the army's exclusive is forged and this unit
            // is its carrier.
            if (army.ExclusiveForged && carrying)
            {
                var strip = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", unitBody), paneX, p, cw + 148, 70);
                Gui.SetText(strip, "Take the " + Exclusives.Name(army.Exclusive.Id) + " off");
                Gui.Pressable(strip, () => UnitDo(new Command { Kind = CommandKind.WearExclusive, A = army.Id, B = -1 }, "back in the store"));
                shown++;
            }
            // Every stored forged weapon that fits this unit, four at most.
            for (var i = 0; i < realm.ExclusiveStore.Count && shown < 4; i++)
            {
                var e = realm.ExclusiveStore[i];
                if (!Exclusives.Fits(e.Id, troop.Id)) continue;       // only a fit for this unit
                // Copied for the closure, for the same shared-loop-variable reason as the slot
                // copy above; B carries the store index and C the troop index.
                var index2 = i;
                // Two columns, 480 apart, with rows 80 apart; a full four-entry list fills two
                // rows.
                var put = Gui.TopLeft(Gui.Spawn("Button_02_Green", unitBody), paneX + (shown % 2) * (cw + 168), p + (shown / 2) * 80, cw + 148, ch);
                // Smith-made weapons show their study out of 8; other exclusives show their tier's
                // name.
                var putText = Gui.SetText(put, "Put on: " + Exclusives.Name(e.Id) + " (" + (SmithExclusives.IsSmith(e) ? $"study {SmithExclusives.StudyOf(e)}/8" : Exclusives.TierName[e.Tier]) + ")");
                if (putText) { putText.enableAutoSizing = true; putText.fontSizeMin = 14; putText.fontSizeMax = 24; }
                // Wearing is gated only on the army's own ground; taking the exclusive off sends B
                // = -1 instead of a store index.
                Enable(Gui.Pressable(put, () => UnitDo(new Command { Kind = CommandKind.WearExclusive, A = army.Id, B = index2, C = index }, "exclusive weapon on")),
                    OwnGround(army), "weapons are changed on your own land, out of battle");
                shown++;
            }
            // The empty note tells an empty store apart from a store with nothing that fits this
            // troop.
            if (shown == 0) Gui.TopLeft(Gui.Text(unitBody, realm.ExclusiveStore.Count == 0 ? "None in the store: the Blacksmith's exclusive slots open at levels 8 and 16." : "None in the store fits this unit.", 20, GuiPro.InkSoft, TMPro.TextAlignmentOptions.Left).rectTransform, paneX, p, 960, 40);
        }

        /// <summary>
        /// With third at 0 the definition is returned as it is; any other value goes through
        /// World.WithSecond.
        /// </summary>
        private static PawnDef ThirdApplied(PawnDef d, int third)
        {
            if (third == 0) return d;
            return World.WithSecond(d, third);
        }

        private void OpenRingCard()
        {
            // Closing first means a second open never leaves an older ring canvas behind.
            CloseRingCard();
            var wall = world.RingOf(Me);
            // Without a wall, the card starts at radius 1 with no gate turn.
            ringRadius = wall != null ? wall.Radius : 1;
            ringGateTurn = wall != null ? wall.GateOffset : 0;
            ringLeftOut.Clear();
            ringCanvas = Ui.Canvas("Wall ring", 45);
            var root = (RectTransform)ringCanvas.transform;
            var dim = Gui.Block(root, new Color(.05f, .04f, .03f, .55f), "Dim").rectTransform;
            Ui.Fill(dim);
            // The dim layer takes raycasts, so presses cannot reach the map beneath while the card
            // is up.
            dim.GetComponent<Image>().raycastTarget = true;

            var fit = Ui.At(Ui.Rect(root, "Fit"), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero,
                new Vector2(RingW, RingH));
            // The scale is the smallest of 1, (canvas width - 32) / RingW and 1790 / RingW, so the
            // card shrinks to leave 16 on each side but never grows past full size.
            var scale = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / RingW, 1790f / RingW);
            fit.localScale = new Vector3(scale, scale, 1f);

            var card = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit);
            Ui.Fill(card);
            // A blank Image so the plate takes the presses.
            card.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            ringBody = Ui.Rect(card, "Body");
            Ui.Fill(ringBody);
            // The RingKeys component is given this view, and is destroyed together with the
            // canvas.
            ringCanvas.gameObject.AddComponent<RingKeys>().View = this;
            Tween.PopIn(card, 0.38f, 0f, 0.82f);
            // Clearing the key forces the first RefreshRingCard to paint, rather than matching a
            // key left over from an earlier card.
            ringKey = null;
            RefreshRingCard(false);
        }

        private void CloseRingCard()
        {
            // Does nothing when the card is already closed; setting the field to null afterwards
            // lets every ringCanvas null check see that the card is gone.
            if (ringCanvas != null) Destroy(ringCanvas.gameObject);
            ringCanvas = null;
        }
    }
}
