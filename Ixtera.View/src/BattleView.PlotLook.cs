/*
 * Shows a plot's field in two modes: a look at a plot's defenders and town, and a plain field for
 * shaping one troop's formation. In the look, LookUpdate advances the session each frame and
 * re-checks the plot's keys every half second, rebuilding the field and HUD on change. It then
 * places the building tags and turns each new tap into a building window, a defender pick or a
 * defender move. MoveDefender sends the troop's whole placing as a Formation command, moves the
 * fighter locally and counts the reply it expects in lookMovesPending, so LookUpdate can absorb
 * the resulting listing change without a rebuild. Shaping runs the same pick-then-tile loop on a
 * fresh battle, where SendShape posts every unit's hex and RebuildShape snaps back on refusal,
 * with four saved slots kept online or in the profile.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        // --- the battle lying on a plot ----------------------------------------

        int TownBuildingAt(int fieldCell)
        {
            // Returns -1 when no town is laid out; otherwise a world building cell. townLayout[i]
            // pairs with townCells[i], and a tap on a layout hex or any of its neighbours counts
            // if that layout hex is blocked terrain. The first match in list order wins.
            if (townLayout == null || townCells == null || fieldCell < 0) return -1;
            Hex c = battle.Grid.Cells[fieldCell];
            // Bounded by both counts, so if the two lists differ in length the extra entries are
            // ignored.
            for (int i = 0; i < townLayout.Count && i < townCells.Count; i++)
                if (Hex.Distance(townLayout[i].at, c) <= 1 && battle.TerrainOf(battle.Grid.IndexOf(townLayout[i].at)) == Battle.Blocked)
                    return townCells[i];
            // The capital is not in the layout: it stands on the centre hex.
            if (Hex.Distance(c, new Hex(0, 0)) <= 2 && battle.TerrainOf(fieldCell) == Battle.Blocked) return lookCell;
            // Neither the layout nor the capital test matched the tapped cell.
            return -1;
        }

        /// <summary>
        /// The list is cleared before the early return, so a plot with no town, or not the player's
        /// own, leaves it empty and PlaceTownPlaques then does nothing.
        /// </summary>
        void BuildTownPlaques(RectTransform root)
        {
            townPlaques.Clear();
            if (townLayout == null || townCells == null || !LookOwn) return;
            World w = LookWorld;
            // Builds one tag for the building at world cell `cell`, tied to field cell
            // `fieldCell`. A building with no definition, or a field cell off the grid (-1), gets
            // no tag.
            void Plaque(int fieldCell, int cell)
            {
                Building bd = w.Buildings[cell];
                BuildingDef def = World.DefOf(bd.Type);
                if (def == null || fieldCell < 0) return;
                RectTransform tag = Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", root);
                // The bottom-centre pivot makes the screen point set in PlaceTownPlaques the tag's
                // lower edge, so the tag sits above the point rather than over it.
                tag.sizeDelta = new Vector2(190f, 52f);
                tag.pivot = new Vector2(0.5f, 0f);
                var lbl = Gui.Text(tag, $"<b>{(bd.Type == World.Hall ? "Capital" : def.Name)}</b> Lv.{bd.Level}",
                    20f, GuiPro.Ink);
                // The tag holds the name at its own size: longer names shrink to fit.
                Ui.Fill(lbl.rectTransform, 4f);
                // Text shrinks from 20 down to 12 to stay inside the fixed 190 by 52 frame.
                lbl.enableAutoSizing = true; lbl.fontSizeMin = 12f; lbl.fontSizeMax = 20f;
                // Tags take no raycasts, so taps pass through them to the field beneath.
                foreach (Graphic g in tag.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
                townPlaques.Add((tag, fieldCell));
            }
            for (int i = 0; i < townLayout.Count && i < townCells.Count; i++)
            {
                // Uses the same blocked-terrain test as TownBuildingAt, so only buildings that can
                // be tapped get a tag.
                int fieldCell = battle.Grid.IndexOf(townLayout[i].at);
                if (fieldCell >= 0 && battle.TerrainOf(fieldCell) == Battle.Blocked) Plaque(fieldCell, townCells[i]);
            }
            // The capital stands on the centre hex.
            Plaque(battle.Grid.IndexOf(new Hex(0, 0)), lookCell);
            // Positions the new tags at once instead of waiting for the next LookUpdate.
            PlaceTownPlaques();
        }

        /// <summary>Each building's name tag floats just above its own roof, dropping away when the building is out of view.</summary>
        void PlaceTownPlaques()
        {
            Camera cam = Camera.main;
            // With no main camera, tags keep their last position and visibility.
            if (cam == null) return;
            foreach ((RectTransform tag, int cell) in townPlaques)
            {
                if (tag == null) continue;
                // Projects a point 1.6 units above the cell's centre, roughly the roof height the
                // tag floats at.
                Vector3 p = cam.WorldToScreenPoint(CellPos(cell) + Vector3.up * 1.6f);
                // Shown only in front of the camera (z > 0) and within a margin past the screen
                // edges: 100 px at the sides, 60 px at top and bottom. On a 1920-wide screen, x
                // must lie between -100 and 2020.
                bool shown = p.z > 0f && p.x > -100f && p.x < Screen.width + 100 && p.y > -60f && p.y < Screen.height + 60;
                // SetActive is called only when visibility actually changes.
                if (tag.gameObject.activeSelf != shown) tag.gameObject.SetActive(shown);
                if (shown) tag.position = new Vector3(p.x, p.y, 0f);
            }
        }

        /// <summary>
        /// Runs once per frame in the plot look. Leaving is checked first, then the half-second
        /// rebuild check, then tags, then taps. Tap handling takes the first route that applies: a
        /// town building, the plot's own building, then defender pick or move.
        /// </summary>
        void LookUpdate()
        {
            // The world keeps advancing while the plot is shown.
            WorldSession.Advance(Time.deltaTime, null);
            // Escape and M go back to the map only when neither the armies panel nor a popup is
            // open.
            if (!AreaArmies.IsOpen && !Popup.IsOpen && (Keys.Down(KeyCode.Escape) || Keys.Down(KeyCode.M))) { BackToMap(); return; }
            // While a popup is up, the selection is recorded but not acted on, so taps made then
            // do nothing once it closes.
            if (Popup.IsOpen) { lookLastSelected = selectedCell; return; }
            if (Time.unscaledTime >= lookCheckAt)
            {
                // Polling uses unscaled time, so it still runs if time scale is changed.
                lookCheckAt = Time.unscaledTime + 0.5f;
                string key = LookKey();
                string placesKey = PlacesKey();
                // Only the places key moved while a move of ours is unanswered: one pending move
                // is consumed per check and the field stays as drawn. After two quick moves,
                // pending is 2 and the next two such changes are absorbed.
                if (key == lookKey && placesKey != lookPlacesKey && lookMovesPending > 0)
                    { lookPlacesKey = placesKey; lookMovesPending--; } // the answer to our own last shift: same picture, fresh listing
                else if (key != lookKey || placesKey != lookPlacesKey)
                {
                    if (!RebuildLook()) { BackToMap(); return; } // a knock or a loss can leave the look with nothing to show: never strand the player
                    if (townLayout != null) BuildLookHud(); // the capital is drawn into this plot's own field
                }
            }
            // A shift is placed by hand: the camera holds still until the view is turned.
            if (lookRig != null) lookRig.locked = lookSetting && !lookViewFree;
            PlaceTownPlaques();
            // Acts only on a newly selected cell, outside placing mode, on the player's own plot
            // with a town.
            if (!lookSetting && selectedCell >= 0 && selectedCell != lookLastSelected
                && LookOwn && townLayout != null)
            {
                // TownBuildingAt returns -1 for taps away from a building, letting the tap fall
                // through to the checks below.
                int buildingCell = TownBuildingAt(selectedCell);
                if (buildingCell >= 0)
                {
                    // Recorded first, so the note or popup below fires once per tap and not every
                    // frame.
                    lookLastSelected = selectedCell;
                    // A battle on the plot blocks every town building.
                    if (LookWorld.BattleAt(lookCell) != null)
                        { Note("A battle is on inside your walls: the " + (World.DefOf(LookWorld.Buildings[buildingCell].Type)?.Name ?? "building") + " can't be used until it ends."); return; }
                    // When no popup handles the building, the map is asked to open its tile on
                    // return.
                    if (BuildingPopups.Open(buildingCell)) return;
                    WorldSession.OpenTileOnReturn = buildingCell;
                    BackToMap();
                    return;
                }
            }
            // The building itself, on its own tile: its window without walking into a town.
            if (!lookSetting && selectedCell >= 0 && selectedCell != lookLastSelected
                && LookOwn && OnPlotBuilding(selectedCell))
            {
                // Unlike a town building, a battle on the plot skips the popup and goes to the map
                // with the tile set to open there.
                lookLastSelected = selectedCell;
                if (LookWorld.BattleAt(lookCell) == null && BuildingPopups.Open(lookCell)) return;
                WorldSession.OpenTileOnReturn = lookCell;
                BackToMap();
                return;
            }
            // Outside placing mode, or while the view is freed, taps just drop any pick and are
            // recorded.
            if (!lookSetting || lookViewFree)
            {
                if (lookPick >= 0) { lookPick = -1; testOverlay++; }
                lookLastSelected = selectedCell;
                return;
            }
            // Only a change of selection is handled, so a held selection does nothing.
            if (selectedCell == lookLastSelected) return;
            lookLastSelected = selectedCell;
            // A tap on no cell (-1) drops the pick.
            if (selectedCell < 0) { lookPick = -1; testOverlay++; return; }   // nothing under the pick: set the pick down
            int o = battle.OccupantOf(selectedCell);
            Fighter occ = o >= 0 ? battle.Get(o) : null;
            // With a unit picked, a tap on an empty cell or another unit's cell moves it there.
            // The selection is then reset to -1 so the same cell can be tapped again.
            if (lookPick >= 0 && (occ == null || occ.Id != lookPick)) { MoveDefender(selectedCell); selectedCell = lookLastSelected = -1; return; }
            // Only a non-hero fighter of one of the player's own armies can be picked. Tapping the
            // picked unit again keeps it picked.
            lookPick = occ != null && occ.Hero == null && OwnTroop(occ) != null && LookOwn ? occ.Id : -1;
            if (occ != null && lookPick < 0 && LookOwn && occ.Hero == null && OwnTroop(occ) == null) Note("That troop isn't yours.");
            testOverlay++;
        }

        /// <summary>
        /// Names the plot in order: the capital with its owner, then a building on an owned cell,
        /// then the land type and level.
        /// </summary>
        string LookPlotName()
        {
            World w = LookWorld;
            WorldMap m = w.Map;
            if (w.Buildings != null && w.IsCapital(lookCell))        // the capital, when something else held the look
                return (w.Owner[lookCell] == WorldSession.Me ? "your" : w.Owner[lookCell] >= 0 ? w.Players[w.Owner[lookCell]].Name + "'s" : "a")
                    + $" Capital Lv.{w.Buildings[lookCell].Level}";
            // A building on an unowned cell is ignored: default has Type 0, so it falls through to
            // the land name.
            Building b = w.Buildings == null || w.Owner[lookCell] < 0 ? default : w.Buildings[lookCell];
            if (b.Type != 0)
            {
                BuildingDef d = World.DefOf(b.Type);
                // A building type with no definition falls back to the land name.
                if (d != null) return $"{d.Name} Lv.{b.Level}";
            }
            return $"{Land.Name(m.Type[lookCell])} Lv.{m.Level[lookCell]}";
        }

        /// <summary>
        /// True only when the plot carries a building and the tapped cell is blocked terrain within
        /// one hex of the centre, where that building stands.
        /// </summary>
        bool OnPlotBuilding(int cell)
        {
            World w = LookWorld;
            if (w?.Buildings == null || lookCell < 0 || w.Buildings[lookCell].Type == 0) return false;
            return battle.TerrainOf(cell) == Battle.Blocked && Hex.Distance(battle.Grid.Cells[cell], new Hex(0, 0)) <= 1;
        }

        WorldArmy OwnTroop(Fighter f)
        {
            if (f?.Army == null) return null;   // a hero or some other standing has no army of their own to move
            // Matches by army id and requires the player as owner, so allied troops return null.
            return LookWorld.Armies.Find(a => a.Id == f.Army.Id && a.Owner == WorldSession.Me);
        }

        void Note(string text) { if (lookNote != null) lookNote.text = text; }

        /// <summary>
        /// Moves the picked defender to field cell `to`. The target must be unblocked and in the
        /// formation zone, and must be empty or hold a unit of the same troop. The troop's full
        /// placing is then sent.
        /// </summary>
        void MoveDefender(int to)
        {
            Fighter f = battle.Get(lookPick);
            WorldArmy a = OwnTroop(f);
            // The pick is dropped before any check, so every exit leaves nothing picked.
            lookPick = -1; testOverlay++;
            if (a == null) return;
            // Defenders stand on green tiles only.
            if (battle.TerrainOf(to) == Battle.Blocked
                || !LookWorld.FormationZones.InZone(battle.Grid.Cells[to], false, 1, battle.Grid.Radius, lookField))
                { Note("Defenders stand on green tiles only."); return; }
            int o = battle.OccupantOf(to);
            Fighter occ = o >= 0 ? battle.Get(o) : null;
            // A unit of the same troop on the target is swapped with the mover; any other occupant
            // blocks the move.
            if (occ != null && (occ.Army == null || occ.Army.Id != a.Id)) { Note("Another troop stands there."); return; }
            // The troop is told the whole placing each time, unit by unit in order.
            int[] cells = new int[a.Troops.Count];
            var used = new HashSet<int>();
            int moved = -1, swapped = -1;
            // Each troop slot i takes the first unused, living, non-hero fighter of this troop
            // whose unit type matches. Prefer offers the mover first and the occupant second, so
            // each claims the earliest slot of its own type.
            for (int i = 0; i < a.Troops.Count; i++)
            {
                cells[i] = -1;
                foreach (Fighter c in Prefer(f, occ))
                    if (c != null && !used.Contains(c.Id) && c.Army != null && c.Army.Id == a.Id && c.Hero == null && !c.Dead
                        && (c.Unit ?? c.Def) == a.Troops[i])
                    {
                        // Worked case: troop [Spear, Spear, Bow]; the mover is a spear on cell 12
                        // and the target holds the bow on cell 30. Slot 0 takes the mover (12,
                        // moved 0) and slot 1 the other spear. Slot 2 takes the bow (30, swapped
                        // 2), giving [30, spear's cell, 12] after the swap.
                        used.Add(c.Id); cells[i] = c.Cell;
                        if (c == f) moved = i;
                        if (c != occ) break;
                        swapped = i; break;    // the displaced unit takes the mover's place
                    }
            }
            // The mover matched no slot: it is dead or its type is not among the troop's entries.
            if (moved < 0) { Note("That unit can't be moved."); return; }
            // The displaced unit takes the mover's old cell before the mover's slot is pointed at
            // `to`.
            if (swapped >= 0) cells[swapped] = cells[moved];
            cells[moved] = to;
            var texts = new List<string>();
            foreach (int c in cells)
            {
                // An unfilled slot aborts before any command is sent.
                if (c < 0) { Note("Some of the troop are not on the field: try again in a moment."); return; }
                // Field hexes are turned into zone coordinates with the same arguments as the zone
                // test, and sent as "q,r" pairs joined by ';' after "d:".
                Hex h = ZoneTable.FromField(battle.Grid.Cells[c], false, 1, battle.Grid.Radius);
                texts.Add(h.Q + "," + h.R);
            }
            // B carries the troop's current Formation value unchanged; only the placing text is
            // new.
            string msg = WorldSession.Do(new Command { Kind = CommandKind.Formation, A = a.Id, B = a.Formation, S = "d:" + string.Join(";", texts) });
            Note(msg == null ? "Moved. That is where it stands when this plot is attacked." : "Can't: " + msg);
            // On refusal, clearing lookKey makes the next half-second check rebuild the field from
            // the world.
            if (msg != null) { lookKey = null; return; }
            battle.Relocate(f, to);
            // The relocation is shown at once, and the listing change the command causes is
            // counted so LookUpdate absorbs it instead of rebuilding.
            lookMovesPending++;
            testOverlay++;
        }

        /// <summary>
        /// Yields a, then b, then every fighter, so a and b come up twice; MoveDefender's used set
        /// skips the repeats.
        /// </summary>
        IEnumerable<Fighter> Prefer(Fighter a, Fighter b)
        {
            if (a != null) yield return a;
            if (b != null) yield return b;
            foreach (Fighter f in battle.Fighters) yield return f;
        }

        /// <summary>
        /// Draws the placing overlay only on the player's own plot in placing mode. Unblocked cells
        /// are green inside the formation zone and red outside. Own troops are outlined blue, and
        /// the picked one gold with a thicker line.
        /// </summary>
        void DrawLookOverlay(LineBuilder lb)
        {
            if (lookCell < 0 || battle == null) return;
            HexGrid g = battle.Grid;
            if (LookOwn && lookSetting)
            {
                var green = new Color(0.10f, 0.90f, 0.20f, 0.42f);
                var red = new Color(1f, 0.08f, 0.06f, 0.38f);
                for (int i = 0; i < g.Count; i++)
                {
                    if (battle.TerrainOf(i) == Battle.Blocked) continue;
                    lb.Fill(CellPos(i) + Vector3.up * LineLift, 0.44f,
                        LookWorld.FormationZones.InZone(g.Cells[i], false, 1, g.Radius, lookField) ? green : red, 0.4f, null);
                }
                foreach (Fighter f in battle.Fighters)
                    if (!f.Dead && f.Hero == null && OwnTroop(f) != null)
                        Outline(lb, f.Cell, f.Id == lookPick ? new Color(1f, 0.85f, 0.25f, 1f) : new Color(0.35f, 0.60f, 1f, 0.9f),
                            f.Id == lookPick ? 0.05f : 0.025f, f.Id == lookPick ? new Color(1f, 0.85f, 0.25f, 0.3f) : new Color(0.35f, 0.60f, 1f, 0.12f));
            }
            // The orange ring goes on the cells EdgeCells(1, 1) returns, whenever placing mode is
            // on.
            if (lookSetting)
                foreach (int b in g.EdgeCells(1, 1))
                    Outline(lb, b, new Color(1f, 0.45f, 0.2f, 0.8f), 0.025f, new Color(1f, 0.45f, 0.2f, 0.12f));
        }

        /// <summary>
        /// True when one of the player's armies is parked on this plot: not marching and in no
        /// battle (BattleId 0).
        /// </summary>
        bool LookHasMine()
        {
            foreach (WorldArmy a in LookWorld.Armies)
                if (a.Cell == lookCell && !a.Marching && a.Owner == WorldSession.Me && a.BattleId == 0) return true;
            return false;
        }


        /// <summary>The plot's own HUD: back to the map, the armies here, setting the
        /// formation, and a card saying what is shown.</summary>
        void BuildLookHud()
        {
            Ui.Theme = theme;
            // The whole HUD is rebuilt from scratch each time; the buttons call BuildLookHud again
            // to relabel themselves.
            if (lookHud != null) Destroy(lookHud.gameObject);
            var r = (RectTransform)(lookHud = Ui.Canvas("Plot HUD", 10)).transform;

            BuildTownPlaques(Ui.Rect(r, "Plaques"));   // every building floats over its own roof

            var back = Gui.Button(r, "Map", ButtonStyle.Primary, BackToMap, 84f, 180f); Ui.At(back.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, -20f), new Vector2(180f, 84f));
            // Closing the armies panel clears lookKey, forcing a rebuild at the next check.
            var armiesButton = Gui.Button(r, "Armies here", ButtonStyle.Gold, () => AreaArmies.Open(lookCell, () => lookKey = null), 84f, 300f);
            Ui.At(armiesButton.GetComponent<RectTransform>(), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -20f), new Vector2(300f, 84f));
            // The formation button appears only on the player's own plot with one of their armies
            // parked there.
            if (LookOwn && LookHasMine())
            {
                var btn = Gui.Button(r, lookSetting ? "Done" : "Set formation", lookSetting ? ButtonStyle.Primary : ButtonStyle.Default,
                    () => { lookSetting = !lookSetting; lookViewFree = false; lookPick = -1; testOverlay++; if (lookRig != null) lookRig.locked = lookSetting; BuildLookHud(); }, 90f, 340f);
                // Toggling placing mode also clears the freed view and the pick, and locks or
                // unlocks the rig to match.
                Ui.At(btn.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 24f), new Vector2(340f, 90f));
                if (lookSetting)
                {
                    var viewButton = Gui.Button(r, lookViewFree ? "Back to placing" : "Change view", lookViewFree ? ButtonStyle.Gold : ButtonStyle.Secondary,
                        () => { lookViewFree = !lookViewFree; lookPick = -1; testOverlay++; if (lookRig != null) lookRig.locked = !lookViewFree; BuildLookHud(); }, 90f, 340f);
                    Ui.At(viewButton.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-380f, 24f), new Vector2(340f, 90f));
                }
            }

            World w = LookWorld;
            WorldMap m = w.Map;
            var card = Gui.Card(r, 1100f); Ui.At(card, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -16f), new Vector2(1100f, 0f));
            int ow = w.Owner[lookCell];
            string owner = ow == WorldSession.Me ? "your plot" : ow >= 0 ? w.Players[ow].Name + "'s plot (an ally)" : "unclaimed";
            Gui.Text(card, $"Inside {LookPlotName()} ({m.Col(lookCell)}, {m.Row(lookCell)})  ·  {owner}", 30f, GuiPro.InkWarm);
            // A scout report is looked up only for unclaimed plots.
            ScoutReport rep = ow < 0 ? w.ScoutedAt(WorldSession.Me, lookCell) : null;
            // The hint is chosen in order: a scout report, an ally's plot, the own plot outside
            // placing, the freed view, then the placing instructions.
            string say = rep != null ? $"As your scout saw it {AreaArmies.Ago(rep.AtMs)} ago: scout again for news."
             : !LookOwn ? "Your ally's troops, standing as they would defend."
             : !lookSetting
                ? (LookHasMine() ? "Your troops stand where they would defend. \"Set formation\" to move them." : "None of your troops stand here.") + (LookOwn && w.Buildings != null && w.Buildings[lookCell].Type != 0 && !w.IsCapital(lookCell) ? $"  Tap the {World.DefOf(w.Buildings[lookCell].Type).Name} to use it." : "") + (LookOwn && townLayout != null ? "  Tap a building inside your walls to open its window." : "")
                : lookViewFree ? "Turn and zoom the view, then \"Back to placing\"."
                : $"Tap one of your units, then a green tile: it stands there to defend. Red tiles (two rows along every edge) take no units. The attacker comes from the orange edge; your places turn to face wherever an attack comes from.";
            var t = Gui.Text(card, say, 22f, GuiPro.InkSoft); t.textWrappingMode = TMPro.TextWrappingModes.Normal; Ui.Size(t, 1040f);
            // Starts empty; Note writes move results and refusals into it.
            lookNote = Gui.Text(card, "", 22f, UiTheme.Good); Ui.Size(lookNote, 1040f, 30f);
        }

        // ------------------------------------------------------------------
        // Shaping a troop's formation: the troop shown alone on a plain field.
        // ------------------------------------------------------------------

        WorldArmy ShapeTroop => WorldSession.World?.Armies.Find(a => a.Id == shapeArmy && a.Owner == WorldSession.Me);

        /// <summary>
        /// Takes the army id from WorldSession.ShapingArmy and resets that to -1, so the handoff is
        /// used once. Returns to the caller's view if the troop is gone.
        /// </summary>
        void StartShape()
        {
            shapeArmy = WorldSession.ShapingArmy; WorldSession.ShapingArmy = -1;
            if (!RebuildShape()) { ShapeBack(); return; }
            BuildShapeHud();
            if (WorldView.ArmiesTest) StartCoroutine(ShapeShots());
            // Near the hex's own size, so the grid reads from a low tilt, with a distance covering its width at a fixed viewing angle.
            { var rig = UnityEngine.Object.FindFirstObjectByType<CameraRig>();
              // The camera is framed, pointed and locked; the view does not turn while shaping.
              if (rig != null) { rig.Frame(5.8999996f, 24f * Sqrt3); rig.pitch = 58f; rig.yaw = 0f; rig.focus = Vector3.zero; rig.locked = true; } }
        }

        /// <summary>
        /// Builds a fresh battle holding only this troop, placed where World.ShapeOf says. Returns
        /// false when the troop is no longer the player's.
        /// </summary>
        bool RebuildShape()
        {
            WorldArmy a = ShapeTroop;
            if (a == null) return false;
            var fresh = new Battle(3, PlotKind.Den);
            var army = new Army(a.Id, 1, a.Priority, a.Hero);
            // shapeUnitOf maps a fighter id to its troop slot, with -1 for the hero. Only fighters
            // in it can be picked or sent.
            shapeUnitOf.Clear();
            Hex heroCell = default;
            List<Hex> cells = World.ShapeOf(a, out heroCell);
            if (a.Hero != null) { var hf = fresh.Place(army, Heroes.Get(a.Hero.HeroId), fresh.Grid.IndexOf(heroCell)); if (hf != null) shapeUnitOf[hf.Id] = -1; }
            // A unit whose Place returns null gets no entry, so it can't be picked.
            for (int i = 0; i < a.Troops.Count; i++) { var f = fresh.Place(army, a.Troops[i], fresh.Grid.IndexOf(cells[i])); if (f != null) shapeUnitOf[f.Id] = i; }
            // No walls, gate, siege or town while this is showing.
            observeWall = observeGate = observeSiege = false; townLayout = null; plotBuildingCell = -1; observeLand = 0;
            fieldDesign = null;     // the ground is the plain: one look, not the troop's home plot
            // keepFrame is true only for the Use call, and only when a battle was already shown.
            keepFrame = battle != null;
            Use(fresh, "Formation", 3);
            keepFrame = false;
            // The battle is paused, so the placed units stay where they are put.
            paused = true;
            shapePick = -1;
            testOverlay++;
            return true;
        }

        /// <summary>
        /// Runs once per frame while shaping. It leaves when the troop is gone or Escape is
        /// pressed, rebuilds the HUD when saved slots change, then handles a newly selected cell
        /// like the plot look.
        /// </summary>
        void ShapeUpdate()
        {
            WorldSession.Advance(Time.deltaTime, null);
            if (ShapeTroop == null) { ShapeBack(); return; }
            if (Keys.Down(KeyCode.Escape)) { ShapeBack(); return; }
            PlaceShapeTags();
            // SlotsKey also covers the troop's Together flag, so a change there rebuilds the
            // picker too.
            if (SlotsKey() != shapeSlotsKey) BuildShapeHud();   // the saved slots changed: rebuild the picker
            if (selectedCell == shapeLastSelected) return;
            shapeLastSelected = selectedCell;
            if (selectedCell < 0) { shapePick = -1; testOverlay++; return; }     // clicking the ground sets the pick down
            int o = battle.OccupantOf(selectedCell);
            Fighter occ = o >= 0 ? battle.Get(o) : null;
            // With a unit picked, a tap on an empty cell or another unit moves it, then the
            // selection resets so the same cell can be tapped again.
            if (shapePick >= 0 && (occ == null || occ.Id != shapePick)) { ShapeMove(selectedCell); selectedCell = shapeLastSelected = -1; return; }
            // Any mapped fighter, hero included, can be picked. Tapping the picked one again drops
            // the pick, unlike the plot look.
            shapePick = occ != null && shapeUnitOf.ContainsKey(occ.Id) && occ.Id != shapePick ? occ.Id : -1;
            if (shapePick >= 0) ShapeSay(occ.Hero != null ? "The hero: tap a tile to move them." : occ.Def.Name + ": tap a tile to move it.");
            testOverlay++;
        }

        void ShapeMove(int to)
        {
            // The pick is dropped before the null check, so a vanished fighter just leaves nothing
            // picked.
            Fighter f = battle.Get(shapePick);
            shapePick = -1; testOverlay++;
            if (f == null) return;
            // No zone or occupancy check is made here; SendShape reports a refusal and snaps back.
            battle.Relocate(f, to);     // whether the move stands is the server's call
            SendShape();
        }

        void SendShape()
        {
            // Collects each mapped fighter's current hex by slot and posts the whole shape as one
            // Formation command with B = 1.
            WorldArmy a = ShapeTroop;
            if (a == null) return;
            Hex[] cells = new Hex[a.Troops.Count];
            Hex? heroCell = null;
            foreach (Fighter f in battle.Fighters)
                if (shapeUnitOf.TryGetValue(f.Id, out int u)) { Hex here = battle.Grid.Cells[f.Cell]; if (u < 0) heroCell = here; else if (u < cells.Length) cells[u] = here; }
            string msg = WorldSession.Do(new Command { Kind = CommandKind.Formation, A = a.Id, B = 1, S = World.ShapeText(new List<Hex>(cells), a.Hero == null ? default(Hex?) : heroCell) });
            ShapeSay(msg == null ? "Moved. The troop takes this formation into every battle it attacks." : "Can't: " + msg);
            if (msg != null) RebuildShape();   // snap back to what it really is
        }

        void ShapeSay(string text) { if (shapeNote != null) shapeNote.text = text; }

        // Four saved formation slots: on the server when online, so every device of the
        // account sees the same four; offline the device's profile keeps them.
        static string[] SlotTexts()
        {
            // Online, the server's array is returned as is; offline, the profile list is padded to
            // at least four entries.
            NetClient nc = NetClient.Instance;
            if (WorldSession.Online && nc != null) return nc.Formations;
            var l = Profile.Current.formations;
            while (l.Count < 4) l.Add("");
            // Padding changes the profile's list in memory without saving it.
            return l.ToArray();
        }

        /// <summary>
        /// Online, the raw text goes to the server; offline it is cleaned with FormationSlots.Clean
        /// and the profile is saved at once.
        /// </summary>
        static void SaveSlot(int slot, string text)
        {
            NetClient nc = NetClient.Instance;
            if (WorldSession.Online && nc != null) { nc.SaveFormation(slot, text); return; }
            var l = Profile.Current.formations; while (l.Count < 4) l.Add("");
            l[slot] = FormationSlots.Clean(text); Profile.Current.Save();
        }

        /// <summary>
        /// Joins the slot texts with newlines and appends |1 or |0 for Together, so ["a","b","",""]
        /// with Together gives "a\nb\n\n|1".
        /// </summary>
        string SlotsKey()
        {
            WorldArmy a = ShapeTroop;
            return string.Join("\n", SlotTexts()) + "|" + (a != null && a.Together ? 1 : 0);
        }

        /// <summary>
        /// Lays a saved slot on the troop through FormationSlots.ApplyText. A missing troop or an
        /// empty slot does nothing.
        /// </summary>
        void UseSlot(int slot)
        {
            WorldArmy a = ShapeTroop;
            FormationSlots.Slot s = FormationSlots.Parse(SlotTexts()[slot]);
            if (a == null || s.Empty) return;
            string msg = WorldSession.Do(new Command { Kind = CommandKind.Formation, A = a.Id, B = 1, S = FormationSlots.ApplyText(s, a) });
            ShapeSay(msg == null ? "\"" + (s.Name.Length > 0 ? s.Name : "Formation " + (slot + 1)) + "\" laid on the troop: each unit to a place of its own kind." : "Can't: " + msg);
            // The field is rebuilt after a delay whether the command succeeded or not.
            StartCoroutine(RebuildSoon());
        }

        System.Collections.IEnumerator RebuildSoon()
        {
            // WaitForSeconds counts scaled time: 0.6 s online, 0.05 s offline.
            yield return new UnityEngine.WaitForSeconds(WorldSession.Online ? 0.6f : 0.05f);   // after the server's answer came back
            // The troop may have gone during the wait, so the rebuild is skipped then.
            if (ShapeTroop != null) RebuildShape();
        }

        /// <summary>
        /// Stores the troop's current shape, with its title from World.TitleOf, into the given
        /// slot.
        /// </summary>
        void SaveHere(int slot)
        {
            WorldArmy a = ShapeTroop;
            if (a == null) return;
            SaveSlot(slot, FormationSlots.Text(FormationSlots.From(a, World.TitleOf(a))));
            ShapeSay($"Saved in slot {slot + 1}. Use it on any troop to set it up the same way.");
            // Online, the slot change arrives through SlotsKey in ShapeUpdate, which rebuilds the
            // HUD.
            if (!WorldSession.Online) BuildShapeHud();   // online the changed slots rebuild it
        }

        /// <summary>
        /// Every cell is filled green, since the plain field has no forbidden zone. The troop's
        /// units are outlined, with the hero in purple and the pick in gold, and the edge ring in
        /// orange.
        /// </summary>
        void DrawShapeOverlay(LineBuilder lb)
        {
            if (shapeArmy < 0 || battle == null) return;
            HexGrid g = battle.Grid;
            var fill = new Color(0.10f, 0.90f, 0.20f, 0.32f);
            for (int i = 0; i < g.Count; i++) lb.Fill(CellPos(i) + Vector3.up * LineLift, 0.44f, fill, 0.4f, null);
            foreach (Fighter f in battle.Fighters)
                if (!f.Dead && shapeUnitOf.ContainsKey(f.Id))
                {
                    bool picked = f.Id == shapePick;
                    Color c = picked ? new Color(1f, 0.85f, 0.25f, 1f) : f.Hero != null ? new Color(0.85f, 0.45f, 1f, 0.95f) : new Color(0.35f, 0.60f, 1f, 0.9f);
                    Outline(lb, f.Cell, c, picked ? 0.05f : 0.025f, new Color(c.r, c.g, c.b, picked ? 0.3f : 0.12f));
                }
            // Edge cells get an orange outline with a fully transparent fill.
            foreach (int i in g.EdgeCells(1, 1))
                Outline(lb, i, new Color(1f, 0.45f, 0.2f, 0.8f), 0.02f, new Color(1f, 0.45f, 0.2f, 0f));
            // One arrow just past the front row, one just past the back row.
            shapeFrontZ = float.MinValue; shapeBackZ = float.MaxValue;
            // Finds the largest and smallest cell z; with nothing on the grid the extremes stay at
            // MinValue and MaxValue.
            for (int i = 0; i < g.Count; i++)
            {
                float z = CellPos(i).z;
                shapeFrontZ = Mathf.Max(shapeFrontZ, z); shapeBackZ = Mathf.Min(shapeBackZ, z);
            }
            // A red arrow sits 0.65 to 1.70 beyond the front row and an orange one 1.60 to 0.60
            // behind the back row, both pointing toward larger z.
            Arrow(lb, shapeFrontZ + 0.65f, shapeFrontZ + 1.70f, new Color(0.92f, 0.18f, 0.15f, 0.95f));
            Arrow(lb, shapeBackZ - 1.60f, shapeBackZ - 0.60f, new Color(1f, 0.45f, 0.2f, 0.95f));
        }

        /// <summary>
        /// Draws a shaft along z at x = 0 with its tip at z1, and two wings going 0.35 back and
        /// 0.35 to each side. The arrow points from z0 toward z1.
        /// </summary>
        void Arrow(LineBuilder lb, float z0, float z1, Color c)
        {
            float y = 0.03f, t = 0.11f, wing = 0.35f;
            var tip = new Vector3(0f, y, z1);
            lb.Line(new Vector3(0f, y, z0), tip, t, c);
            lb.Line(tip, new Vector3(-wing, y, z1 - wing), t, c);
            lb.Line(tip, new Vector3(wing, y, z1 - wing), t, c);
        }
    }
}
