/*
 * Builds the formation and gear steps of the battle test page and runs the mouse brush that puts
 * units on the field or paints where each side may set up. FormationStep, FormationTray and
 * GearStep draw controls from the current Setup; every edit goes through TestDo or sets
 * testPageDirty so the page is drawn again. Each call to TestPagePointer reads the mouse buttons,
 * tracks the painting and erasing flags across calls, and sends each newly entered cell to
 * PaintCell (units) or PaintZone (zone tiles). EndZoneStroke writes zone edits to disk once a
 * stroke ends. FreeForPlacing is the one placement test, shared by hand placing and "Place the
 * rest".
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        // Picks what the unit picker is showing: change the open unit, otherwise add one.
        void PickKind(BattleTest.Kind k)
        {
            TestTroop t = pickTroop;
            TestUnit u = pickUnit;
            // Changing an open unit keeps it valid for the new kind: its level is cut to the
            // kind's MaxLevel, and its horse is dropped if the kind cannot ride.
            if (u != null)
                TestDo(() => { u.kind = k.Id; u.level = Mathf.Min(u.level, k.MaxLevel); if (!k.CanRide) u.horse = false; });
            else if (t != null)
            {
                // Room is what the troop still lacks of World.MaxUnits. For example, 2 short gives
                // a new unit of count 2, and 9 short gives 5, the cap. With no room left, nothing
                // is added.
                int room = World.MaxUnits - t.Units;
                if (room > 0)
                    TestDo(() => t.units.Add(new TestUnit { kind = k.Id, count = Mathf.Min(5, room) }));
            }
            // The picker closes whether or not anything changed.
            pickTroop = null; pickUnit = null; testPageDirty = true;
        }

        // Save or open.
        void SavedPopup()
        {
            // The dim layer covers the whole popup layer and takes raycasts, so clicks cannot
            // reach the page behind it; pressing it closes the popup.
            RectTransform dim = Gui.Block(testPopupLayer, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
            Ui.Fill(dim);
            dim.GetComponent<Image>().raycastTarget = true;
            Gui.Pressable(dim, () => { showSaved = false; testPageDirty = true; });

            RectTransform card = Gui.Card(testPopupLayer, 1000, "Popup_Box_02_DecoLine_Basic", 50, 40, 12);
            Ui.At(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1000, 0));
            Ui.Size(Gui.Text(card, "Saved tests", 40, GuiPro.Ink, TextAlignmentOptions.Center, false), -1, 60);

            RectTransform save = Row(card, 84, 10);
            // The box starts with the current setup's name, and Save reads whatever text the box
            // holds at the moment of the click.
            InputField name = Gui.Field(save, "Name this test", Setup.name, 40);
            Ui.Size(name, 640, 78);
            Gui.Button(save, "Save", ButtonStyle.Gold, () => { BattleTest.SaveAs(name.text); testPageDirty = true; }, 84, 220);

            // Only the list between scrolls, so the name box and the buttons never move.
            RectTransform list = Ui.Rect(card, "Area");
            // The list area has a fixed height of 460, and only the scroll content inside it grows
            // with the number of saved tests.
            Ui.Size(list, -1, 460);
            RectTransform content = Ed.Scroll(list);
            if (BattleTest.SavedTests.Count == 0)
                Ed.Label(content, "Nothing saved yet.", 28, GuiPro.InkSoft, TextAlignmentOptions.MidlineLeft);
            foreach (TestSetup t in BattleTest.SavedTests)
            {
                TestSetup test = t;
                RectTransform r = Row(content, 72, 10);
                // Each entry shows its name, then its field name and the unit totals of attacker
                // and defender in smaller text. Loading replaces Setup with test.Copy() and closes
                // the popup inside TestDo.
                UiButton go = Gui.Button(r, $"{t.name}   <size=22>{BattleTest.FieldNames[t.field]} · {t.attacker.Units} v {t.defender.Units}</size>",
                    ButtonStyle.Secondary, () => TestDo(() => { BattleTest.Setup = test.Copy(); showSaved = false; }), 72, 760);
                // Rich text is switched on so the size tag in the label is drawn rather than shown
                // as text.
                if (go.TmpText != null) go.TmpText.richText = true;
                // Deleting removes the entry and calls BattleTest.Save at once, so the removal is
                // written straight away.
                Gui.Button(r, "x", ButtonStyle.Danger, () => { BattleTest.SavedTests.Remove(test); BattleTest.Save(); testPageDirty = true; }, 72, 72);
            }

            RectTransform btm = Row(card, 84, 10);
            // Right-aligns the bottom row's buttons.
            btm.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
            // Starts over from a new, empty TestSetup and closes the popup.
            Gui.Button(btm, "Start again from nothing", ButtonStyle.Secondary, () => TestDo(() => { BattleTest.Setup = new TestSetup(); showSaved = false; }), 84, -1);
            Gui.Button(btm, "Close", ButtonStyle.Primary, () => { showSaved = false; testPageDirty = true; }, 84, 220);
            Tween.PopIn(card);
        }

        // The formation and the priority order.
        void FormationStep(RectTransform c)
        {
            // Switching sides drops any picked unit and the erase mode, so the brush cannot carry
            // a choice made for one side over to the other.
            SideTabs(c, placeSide, i => { placeSide = i; placePick = null; placeErase = false; testPageDirty = true; testOverlay++; });
            // placeSide 0 means the attacker; any other value means the defender.
            TestSide side = placeSide == 0 ? Setup.attacker : Setup.defender;
            bool att = placeSide == 0;
            RectTransform frm = Row(c, 72, 10);
            Ed.Tab(frm, "Place them yourself", side.formation == BattleTest.FormPlaced, () => TestDo(() => side.formation = BattleTest.FormPlaced), 72, 340);
            Ed.Tab(frm, "Each troop's own (game)", side.formation == BattleTest.FormGame, () => TestDo(() => side.formation = BattleTest.FormGame), 72, 340);

            // The step has three mutually exclusive bodies: game formations per troop, zone
            // painting, or hand placement.
            if (side.formation == BattleTest.FormGame)
            {
                Ed.Label(c, "Each troop stands in its own 3 x 5 formation as the game places it, then they fight freely.",
                    24, GuiPro.InkSoft, TextAlignmentOptions.MidlineLeft);
                for (int i = 0; i < side.troops.Count; i++)
                {
                    TestTroop t = side.troops[i];
                    RectTransform line = Wrap(c, 3, 60, 8, 680);
                    Ed.Label(line, $"Troop {i + 1}", 26);
                    // Only formation names from World.FormLine onward are offered as tabs.
                    for (int f = World.FormLine; f < World.FormNames.Length; f++)
                    {
                        // f is one variable shared by every pass of the for loop, so without this
                        // copy each tab's lambda would see its final value.
                        int fi = f;
                        Ed.Tab(line, World.FormNames[f], t.gameFormation == f, () => TestDo(() => t.gameFormation = fi), 60);
                    }
                }
            }
            else if (zoneEdit)
            {
                string whose = att ? "the attacker" : "the defender";
                Ed.Label(c, $"Paint where {whose} may set up on this kind of field: green tiles take units, red ones do not. " +
                         "Drag with the left button to paint with the brush; the right button paints the other colour. " +
                         "It turns with the attacker's edge, is saved at once and ships with the next build.",
                    24, GuiPro.InkSoft, TextAlignmentOptions.MidlineLeft);
                RectTransform tools = Row(c, 72, 10);
                Ed.Tab(tools, "Green brush", zoneBrushGreen, () => { zoneBrushGreen = true; testPageDirty = true; }, 72, 220);
                Ed.Tab(tools, "Red brush", !zoneBrushGreen, () => { zoneBrushGreen = false; testPageDirty = true; }, 72, 220);
                // Default sets the side's zone for this field to null and saves it, then lifts off
                // any unit that now falls outside the zone.
                Gui.Button(tools, "Default", ButtonStyle.Danger, () => TestDo(() => { FormationZones.Set(BattleTest.ZoneField(Setup), att, null); FormationZones.Save(); DropOffZone(side, att); testOverlay++; }), 72, 200);
                // A null from FormationZones.Get means nothing is painted, so the default rows
                // apply.
                bool custom = FormationZones.Get(BattleTest.ZoneField(Setup), att) != null;
                Ed.Label(c, custom ? $"{BattleTest.FieldNames[Setup.field]}: painted for {whose}." : $"{BattleTest.FieldNames[Setup.field]}: the default rows for {whose} (nothing painted yet).",
                    24, GuiPro.InkSoft, TextAlignmentOptions.MidlineLeft);
                Gui.Button(c, "Done editing tiles", ButtonStyle.Gold, () => { zoneEdit = false; testPageDirty = true; testOverlay++; }, 72, 340);
            }
            else
            {
                Ed.Label(c, $"Pick a unit in the tray below, then tap or drag over the green tiles; red tiles take no units. Right-click (or Remove) takes units off. " +
                         $"Units you do not place come in {(att ? "at the edge" : "round the middle")} and fight freely.",
                    24, GuiPro.InkSoft, TextAlignmentOptions.MidlineLeft);
                // Entering zone editing clears the pick and the erase mode, so a drag paints tiles
                // instead of placing units.
                Gui.Button(c, "Edit green / red tiles (admin)", ButtonStyle.Secondary, () => { zoneEdit = true; placePick = null; placeErase = false; testPageDirty = true; testOverlay++; }, 64, 420);
                RectTransform tools = Row(c, 72, 10);
                Gui.Button(tools, "Place the rest", ButtonStyle.Gold, () =>
                    TestDo(() => BattleTest.PlaceRest(side, att, testRadius, h => FreeForPlacing(BattleTest.Rot(h, testEdge - 1), att))), 72, 250);
                Gui.Button(tools, "Clear", ButtonStyle.Danger, () => TestDo(() => side.placed.Clear()), 72, 160);
                // The count covers only this side's placed list.
                Ui.Size(Gui.Text(tools, $"{side.placed.Count} placed", 26, GuiPro.InkSoft, TextAlignmentOptions.MidlineLeft), 200, 72);

                Ed.Heading(c, "Keeping the formation");
                RectTransform hold = Wrap(c, 2, 64, 8, 680);
                for (int i = 0; i < FormationHold.ModeNames.Length; i++)
                {
                    int mi = i;
                    // mi is a per-pass copy of the loop index for the lambda, for the same reason
                    // as fi above.
                    Ed.Tab(hold, FormationHold.ModeNames[i], side.hold == i, () => TestDo(() => side.hold = mi), 64);
                }
                // Seconds stay between 1 and 600. Above 30 they step by 5 and at 30 or below by 1.
                // For example, 30 goes down to 29 and up to 35, and 35 goes down to 30.
                if (side.hold == FormationHold.ForTime)
                    Stepper(c, "Seconds on the field", side.holdSeconds + " s",
                        () => TestDo(() => side.holdSeconds = Mathf.Max(1, side.holdSeconds - (side.holdSeconds > 30 ? 5 : 1))),
                        () => TestDo(() => side.holdSeconds = Mathf.Min(600, side.holdSeconds + (side.holdSeconds >= 30 ? 5 : 1))), 280);
                // The unit threshold moves by 1 and stays between 1 and 240.
                if (side.hold == FormationHold.UntilFewer)
                    Stepper(c, "Until fewer than", side.holdMin + " units",
                        () => TestDo(() => side.holdMin = Mathf.Max(1, side.holdMin - 1)),
                        () => TestDo(() => side.holdMin = Mathf.Min(240, side.holdMin + 1)), 280);
                // Hold mode 0 gets the "fight freely at once" text. Any other mode is described
                // one way for the attacker and another way for the defender.
                Ed.Label(c, side.hold == 0 ? "They start where you placed them, then fight freely at once."
                    : att ? "While it holds, the block walks in at its slowest unit's pace, its front first; each unit strikes only what it reaches from its place."
                        : "While it holds, they stand where you placed them and strike only what comes within reach.",
                    24, GuiPro.InkSoft, TextAlignmentOptions.MidlineLeft);
            }

            Ed.Heading(c, "Attack first");
            RectTransform prio = Wrap(c, 3, 60, 8, 680);
            // The priority is stored as the index of the chosen label.
            string[] names = Labels();
            for (int i = 0; i < names.Length; i++)
            {
                int ip = i;
                Ed.Tab(prio, names[i], side.priority == i, () => TestDo(() => side.priority = ip), 60);
            }
        }

        // The tray: this side's units still to place, with their count.
        void FormationTray()
        {
            TestSide side = placeSide == 0 ? Setup.attacker : Setup.defender;
            // The tray exists only while this side is being placed by hand and zones are not being
            // painted.
            if (side.formation != BattleTest.FormPlaced || zoneEdit) return;

            RectTransform tray = Ui.Rect(testPageLayer, "Tray");
            // The tray is anchored along the bottom edge. It spans from 804 in from the left to 24
            // in from the right, and from 24 to 234 up, so it is 210 tall.
            tray.anchorMin = new Vector2(0, 0); tray.anchorMax = new Vector2(1, 0);
            tray.pivot = new Vector2(0.5f, 0); tray.offsetMin = new Vector2(804, 24);
            tray.offsetMax = new Vector2(-24, 234);
            Ui.Fill(Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", tray));
            // A fully transparent Image is still a raycast target by default, so the tray's whole
            // area counts as UI under the pointer.
            tray.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);

            RectTransform view = Ui.Rect(tray, "View");
            Ui.Fill(view, 18);
            // RectMask2D clips the strip to the view, so tiles scrolled out of view are hidden.
            view.gameObject.AddComponent<RectMask2D>();
            RectTransform strip = Ui.Rect(view, "Strip");
            // The strip is pinned to the left and stretches to full height. It lays tiles out in a
            // row and sizes its width to them, and the ScrollRect scrolls it sideways only,
            // clamped at both ends.
            strip.anchorMin = new Vector2(0, 0); strip.anchorMax = new Vector2(0, 1);
            strip.pivot = new Vector2(0, 0.5f); strip.offsetMin = strip.offsetMax = Vector2.zero;
            Ui.HStack(strip, 12);
            Ui.FitContent(strip);
            ScrollRect sc = view.gameObject.AddComponent<ScrollRect>();
            sc.content = strip; sc.viewport = view; sc.horizontal = true; sc.vertical = false;
            sc.movementType = ScrollRect.MovementType.Clamped; sc.scrollSensitivity = 60;

            // The REMOVE tile toggles erase mode and clears any pick; its frame turns yellow while
            // erase mode is on.
            UnitTile(strip, -1, null, "REMOVE", placeErase ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Gray", 160, () => { placeErase = !placeErase; placePick = null; testPageDirty = true; }, "UI_Play_Skull_01");

            bool any = false;
            // Each entry gives a troop index, a unit index and how many are left. A unit index of
            // -1 stands for the troop's hero, which gets kind -1, a plum frame, a name from its
            // portrait or hero, and a gear icon.
            foreach ((int ti, int ui, int left) in BattleTest.Unplaced(side))
            {
                // Entries with nothing left get no tile.
                if (left <= 0) continue;
                any = true;
                TestTroop troop = side.troops[ti];
                // Clicking the tile that is already selected clears the pick; clicking any other
                // tile picks it and turns erase mode off.
                bool sel = placePick.HasValue && placePick.Value.troop == ti && placePick.Value.unit == ui;
                int kind = ui == -1 ? -1 : troop.units[ui].kind;
                string name = ui == -1 ? (troop.portrait != 0 ? HeroKit.GetPortrait(troop.portrait)?.Name : Heroes.Get(troop.hero)?.Name) : BattleTest.NameOf(kind);
                int troopIndex = ti; int index = ui;
                RectTransform t = UnitTile(strip, kind, $"x{left}", $"T{ti + 1} {name}", sel ? "ItemFrame_01_Normal_Yellow" : ui == -1 ? "ItemFrame_01_Normal_Plum" : "ItemFrame_01_Normal_Blue",
                    160, () => { placePick = sel ? ((int, int)?)null : (troopIndex, index); placeErase = false; testPageDirty = true; }, ui == -1 ? HeroIcon(troop.hero) : null);
                // The selected tile pulses so the current pick stands out.
                if (sel) Tween.Pulse(t, 0.04f, 1.4f);
            }
            // The message shows only when no entry had any units left.
            if (!any)
                Ui.Size(Gui.Text(strip, "Every unit of this side is placed.", 30, GuiPro.InkSoft, TextAlignmentOptions.MidlineLeft, false), 600, 160);
        }

        // Can one more unit be put at this place? It must be open ground inside the
        // side's zone, not held by one of the battle's own fighters, and not already
        // taken by a placed unit of either side.
        bool FreeForPlacing(Hex cell, bool attacker)
        {
            // A negative index means the hex is not on the grid.
            int index = battle.Grid.IndexOf(cell);
            if (index < 0 || battle.TerrainOf(index) == Battle.Blocked) return false;
            // The zone test uses the field's painted tiles if there are any, by way of
            // BattleTest.ZoneField.
            if (!BattleTest.InZone(cell, attacker, testEdge, testRadius, BattleTest.ZoneField(Setup))) return false;
            int held = battle.OccupantOf(index);
            Fighter occupant = held < 0 ? null : battle.Get(held);
            // A tile held by a fighter with no Army, or whose Army Id is below 100, is refused; a
            // fighter whose Army Id is 100 or more does not block it.
            if (occupant != null && (occupant.Army == null || occupant.Army.Id < 100)) return false;

            // Both sides' placed lists are turned into field hexes and compared, so the check
            // grows with the number of placed units.
            foreach ((TestSide s, bool att) in new[] { (Setup.attacker, true), (Setup.defender, false) })
                foreach (TestPlace p in s.placed)
                    if (BattleTest.ToField(p, att, testEdge, testRadius).Equals(cell)) return false;
            return true;
        }

        // Drags put units on the field or lift them off, like the brush in a sandbox.
        void TestPagePointer()
        {
            // While a test runs or a picker or popup is open, the brush is left alone.
            if (testRunning || testStep != 2 || pickTroop != null || pickUnit != null || showSaved || battle == null)
            {
                // Leaving the brush mid-drag releases the rig, clears both flags and ends any zone
                // stroke, so painted tiles are still saved.
                if (painting && testRig != null) testRig.held = false;
                painting = erasing = false;
                EndZoneStroke();
                return;
            }

            // selectedCell is cleared on every call that reaches this point.
            selectedCell = -1;

            TestSide side = placeSide == 0 ? Setup.attacker : Setup.defender;
            if (side.formation != BattleTest.FormPlaced) return;

            Vector2 mouse = Input.mousePosition;
            bool over = Ui.OverUi(mouse);
            // The cell is -1 when the pointer is over UI or off the grid.
            int cell = over ? -1 : CellAt(Camera.main, mouse);

            if (zoneEdit)
            {
                // A left press starts painting only on a cell. A right press away from UI starts
                // erasing, which in zone mode paints the other colour. Resetting lastPaintCell
                // lets the first cell of a new stroke be painted even if the last stroke ended
                // there.
                if (Input.GetMouseButtonDown(0) && !over && cell >= 0) { painting = true; lastPaintCell = -1; if (testRig != null) testRig.held = true; }
                if (Input.GetMouseButtonDown(1) && !over) { erasing = true; lastPaintCell = -1; }
                if (Input.GetMouseButtonUp(0)) { painting = false; if (testRig != null) testRig.held = false; }
                if (Input.GetMouseButtonUp(1)) erasing = false;
                // Once both buttons are up, the stroke ends and any zone change is saved.
                if (!painting && !erasing) { EndZoneStroke(); return; }
                // Staying on the same cell paints it only once per visit.
                if (cell < 0 || cell == lastPaintCell) return;
                lastPaintCell = cell;
                // For example, with the green brush, a left drag paints green and a right drag
                // paints red.
                PaintZone(cell, painting ? zoneBrushGreen : !zoneBrushGreen);
                return;
            }

            // A left drag only starts when there is something to do, either a picked unit or erase
            // mode.
            if (Input.GetMouseButtonDown(0) && !over && cell >= 0 && (placePick != null || placeErase))
            {
                painting = true; lastPaintCell = -1;
                if (testRig != null) testRig.held = true;
            }
            if (Input.GetMouseButtonDown(1) && !over) { erasing = true; lastPaintCell = -1; }
            if (Input.GetMouseButtonUp(0)) { painting = false; if (testRig != null) testRig.held = false; }
            if (Input.GetMouseButtonUp(1)) erasing = false;
            // && binds tighter than ||, so this returns when no button is held, when the cell is
            // invalid, or when the pointer is still on the last cell.
            if (!painting && !erasing || cell < 0 || cell == lastPaintCell) return;
            lastPaintCell = cell;
            // A right drag always removes units; a left drag removes them when erase mode is on.
            PaintCell(cell, erasing || placeErase);
        }

        void PaintCell(int cell, bool erase)
        {
            TestSide side = placeSide == 0 ? Setup.attacker : Setup.defender;
            bool attacker = placeSide == 0;
            Hex at = battle.Grid.Cells[cell];

            if (erase)
            {
                bool removed = false;
                // Erasing lifts placed units of both sides from the hex, not only those of the
                // side being edited.
                foreach ((TestSide s, bool att) in new[] { (Setup.attacker, true), (Setup.defender, false) })
                    removed |= s.placed.RemoveAll(p => BattleTest.ToField(p, att, testEdge, testRadius).Equals(at)) > 0;
                if (removed) { testDirty = true; testPageDirty = true; testOverlay++; }
                return;
            }
            // Placing needs a picked entry and a cell that passes FreeForPlacing.
            if (placePick == null || !FreeForPlacing(at, attacker)) return;

            (int troop, int unit) = placePick.Value;
            // left is counted before the new unit is added, so 1 here means this placement uses
            // the last one.
            int left = BattleTest.Unplaced(side).Find(x => x.troop == troop && x.unit == unit).left;
            if (left <= 0) return;
            // The unit is stored in the side's own coordinates, produced by FromField with the
            // current testEdge and testRadius.
            side.placed.Add(BattleTest.FromField(at, attacker, testEdge, testRadius, troop, unit));
            if (left == 1)
            {   // this one is on—move to the next unit still left in the tray,
                // so one continuous drag can keep placing without lifting the
                // mouse; only ends the stroke once nothing is left at all.
                placePick = null;
                foreach ((int np, int nu, int nleft) in BattleTest.Unplaced(side))
                    if (nleft > 0) { placePick = (np, nu); break; }
                if (placePick == null) painting = false;
            }
            testDirty = true; testPageDirty = true; testOverlay++;
        }

        // Brushes one tile of the allowed field green or red. Painting the defaults for
        // the first time writes the whole row set out first, so the brush sits on the
        // rows the battle used rather than on blank tiles.
        void PaintZone(int cell, bool green)
        {
            // Blocked terrain can never be painted.
            if (battle.TerrainOf(cell) == Battle.Blocked) return;
            bool attacker = placeSide == 0;
            TestSide side = attacker ? Setup.attacker : Setup.defender;
            string field = BattleTest.ZoneField(Setup);

            HashSet<long> cells = FormationZones.Get(field, attacker);
            if (cells == null)
            {
                cells = new HashSet<long>();
                for (int i = 0; i < battle.Grid.Count; i++)
                {
                    Hex h = battle.Grid.Cells[i];
                    // The seeded set also leaves out blocked tiles.
                    if (BattleTest.InDefaultZone(h, attacker, testEdge, testRadius) && battle.TerrainOf(i) != Battle.Blocked)
                    { TestPlace p = BattleTest.FromField(h, attacker, testEdge, testRadius, 0, 0); cells.Add(FormationZones.Key(p.q, p.r)); }
                }
            }
            TestPlace at = BattleTest.FromField(battle.Grid.Cells[cell], attacker, testEdge, testRadius, 0, 0);
            long key = FormationZones.Key(at.q, at.r);
            if (green) cells.Add(key); else cells.Remove(key);
            // The set is written back into FormationZones at once but is not saved here;
            // zoneChanged leaves the disk write to EndZoneStroke.
            FormationZones.Set(field, attacker, cells);
            zoneChanged = true;

            // A unit left on a tile painted red is lifted off.
            if (!green && side.placed.RemoveAll(x => x.q == at.q && x.r == at.r) > 0) { testDirty = true; testPageDirty = true; }
            // testOverlay is bumped on every painted tile, red or green.
            testOverlay++;
        }

        // A finished stroke is written to disk, so a change survives a restart.
        void EndZoneStroke()
        {
            if (!zoneChanged) return;
            zoneChanged = false;
            // With BattleTest.Shots set, the flag is still cleared but nothing is written.
            if (BattleTest.Shots) return;
            FormationZones.Save();
            testPageDirty = true;
        }

        // Lifts off any unit a redrawn zone has left outside the paintable area.
        void DropOffZone(TestSide side, bool att)
        {
            string field = BattleTest.ZoneField(Setup);
            // Each placed unit is turned back into a field hex and kept only if it still passes
            // InZone for this field.
            side.placed.RemoveAll(x => !BattleTest.InZone(BattleTest.ToField(x, att, testEdge, testRadius), att, testEdge, testRadius, field));
        }

        // Skins, and what each troop is made of. Every squad, levelled on its own.
        void GearStep(RectTransform c)
        {
            // troopSide is kept apart from placeSide, so this step and the formation step can show
            // different sides.
            SideTabs(c, troopSide, i => { troopSide = i; testPageDirty = true; });
            TestSide side = troopSide == 0 ? Setup.attacker : Setup.defender;
            RectTransform look = Row(c, 64, 8);
            // Signed in means NetClient.Instance exists and its Mine is not null.
            bool signedIn = NetClient.Instance?.Mine != null;
            Ui.Size(Ed.Label(look, "Skins", 28, GuiPro.InkSoft, TextAlignmentOptions.MidlineLeft), 110, 64);
            Ed.Tab(look, "Game looks", side.skins == 0, () => TestDo(() => side.skins = 0), 64, 180);
            Ed.Tab(look, "Sample pack", side.skins == 1, () => TestDo(() => side.skins = 1), 64, 190);
            UiButton mine = Ed.Tab(look, "My skins", side.skins == 2, () => TestDo(() => side.skins = 2), 64, 170);
            // The sample pack stays open to anyone as a demo; a player's own skins
            // are theirs alone, so the choice locks down when nobody is signed in.
            if (!signedIn) { mine.Interactable = false; mine.Why = "Sign in to wear your own skins."; }
            // The wall-top toggle appears only for the defender on a ring-wall or gate field.
            if (troopSide == 1 && (Setup.field == BattleTest.FieldRingWall || Setup.field == BattleTest.FieldGate))
                Ed.Tab(c, side.wallTop ? "Rangers and mages climb the wall's top (the game's rule)" : "Rangers and mages stay on the ground",
                    side.wallTop, () => TestDo(() => side.wallTop = !side.wallTop), 64);

            for (int i = 0; i < side.troops.Count; i++)
            {
                TestTroop t = side.troops[i];
                RectTransform troopCard = Gui.Card(c, 700, "BasicFrame_Rectangle_04_Border_Ivory", 22, 18, 10);
                RectTransform head = Row(troopCard, 64, 10);
                Ui.Size(Gui.Text(head, $"TROOP {i + 1}", 32, troopSide == 0 ? AttackerInk : DefenderInk, TextAlignmentOptions.MidlineLeft, false), 200, 64);
                // The level steps are applied to every unit in the troop. They floor at 1, and
                // they cap at each unit's own kind MaxLevel, or at 1 if the kind is not found.
                Gui.Button(head, "All Lv -", ButtonStyle.Secondary, () => TestDo(() => { foreach (TestUnit u in t.units) u.level = Mathf.Max(1, u.level - 1); }), 60, 150);
                Gui.Button(head, "All Lv +", ButtonStyle.Secondary, () => TestDo(() => { foreach (TestUnit u in t.units) u.level = Mathf.Min(BattleTest.KindOf(u.kind)?.MaxLevel ?? 1, u.level + 1); }), 60, 150);

                foreach (TestUnit u in t.units) UnitGear(troopCard, u);

                if (t.hero != 0)
                {
                    // Hero steppers show only when the troop has a hero. Its level runs from 1 to
                    // HeroKit.MaxLevel, and its portrait tier from 1 to 8.
                    Stepper(troopCard, BattleTest.HeroName(t), "Lv" + t.heroLevel,
                        () => TestDo(() => t.heroLevel = Mathf.Max(1, t.heroLevel - 1)),
                        () => TestDo(() => t.heroLevel = Mathf.Min(HeroKit.MaxLevel, t.heroLevel + 1)), 300);
                    if (t.portrait != 0)
                        Stepper(troopCard, "Portrait tier", Portraits.TierName[Mathf.Clamp(t.heroTier, 0, 8)],
                            () => TestDo(() => t.heroTier = Mathf.Max(1, t.heroTier - 1)),
                            () => TestDo(() => t.heroTier = Mathf.Min(8, t.heroTier + 1)), 300);
                }
                WeaponGear(troopCard, t);
            }
        }

        // The gear icon a hero's tile shows in the tray.
        static string HeroIcon(int hero)
        {
            // The icon depends on the hero's position in Heroes.All. Positions 0, 1 and 2 have
            // their own icons, and any other result, including -1 when the hero is not listed,
            // gets the book.
            switch (Array.IndexOf(Heroes.All, hero))
            {
                case 2: return "Gear_Bow_01";
                case 1: return "Gear_Weapons_Axe_01";
                case 0: return "Gear_Shield_03_Blue";
                default: return "Item_Book_02_Purple";
            }
        }
    }
}
