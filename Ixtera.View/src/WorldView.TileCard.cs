/*
 * Fills the world map's side sheet for one picked cell. TileCard reads the world and map for that
 * cell and writes a header. It then adds notes, force rosters, a win bar and buttons through the
 * smaller helpers below. Forces, Note and WinBar each check Pack first and, when it is set, hand
 * their data to the matching Pack method instead of building Unity layout objects. Button actions
 * go through WorldSession.Do or a world call, then RebuildSheet or CloseSheet, so the sheet is
 * redrawn from the new state. TileCard also clears the shared tileGo shortcut and sets it again
 * only when marching to the cell is allowed.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>Fold a roster into "<n> <kind>" lines. With <paramref name="byKind"/> every named soldier is just his kind, so ten Archers are one line.</summary>
        private void Forces(IEnumerable<PawnDef> soldiers, string label, bool byKind = false)
        {
            // Maps each line's key to the first soldier seen under it and a running count; order
            // remembers first-seen order so the lines come out in roster order, not dictionary
            // order.
            var by = new Dictionary<string, (PawnDef, int)>();
            var order = new List<string>();
            foreach (var soldier in soldiers)
            {
                // A hero always keeps his own display name, even with byKind. So Archer, Hero,
                // Archer folds to two lines: 2 Archer and 1 for the hero.
                var key = byKind && soldier.Type != PawnType.Hero
                    ? PawnType.Name(soldier.Type)
                    : SoldierLooks.DisplayName(soldier);
                // The first soldier of a key stays as that line's face for the icon; later ones
                // only add to the count. The tuple is written back whole because a tuple read from
                // a dictionary is a copy.
                if (!by.ContainsKey(key)) { by[key] = (soldier, 0); order.Add(key); }
                by[key] = (by[key].Item1, by[key].Item2 + 1);
            }
            // The packed path gets (face soldier, count, key) triples in the same first-seen order
            // and builds no layout here.
            if (Pack)
            {
                var lines = new List<(PawnDef, int, string)>();
                foreach (var key in order) lines.Add((by[key].Item1, by[key].Item2, key));
                PackForces(lines, label);
                return;
            }
            // Each kind gets a card with its own face, three cards to a row.
            var row = Row(10);
            // Upper-left alignment keeps the label level with the grid's first row when the grid
            // runs to several rows.
            row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
            Ui.Size(Ui.Label(row, label, 28, UiTheme.InkSoft, TextAnchor.MiddleLeft, false, true), 170, 60);
            var grid = Ui.Rect(row, "Forces");
            Ui.Size(grid, flexible: 1);
            // Rounds up to whole rows of three: 4 kinds give (4 + 2) / 3 = 2 rows, and 3 kinds
            // give 1 row.
            var rows = (order.Count + 2) / 3;
            grid.gameObject.AddComponent<GridLayoutGroup>();
            var gridLayout = grid.gameObject.GetComponent<GridLayoutGroup>();
            gridLayout.cellSize = new Vector2(244, 60);
            gridLayout.spacing = new Vector2(10, 10);
            gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            gridLayout.constraintCount = 3;
            // Each row takes a 60-high cell plus 10 of spacing, so 3 rows come to 210 before
            // 10 is taken off.
            Ui.Size(grid, height: rows * 70 - 10, flexible: 1);
            foreach (var key in order)
            {
                // Each card is a dark panel laid out horizontally, with the kind's icon on the
                // left and the count line filling the rest.
                var face = Ui.Panel(grid, UiTheme.PaperDark, 22, "Force").rectTransform;
                Ui.HStack(face, 6, align: TextAnchor.MiddleLeft).padding =
                    new RectOffset(8, 10, 4, 4);
                Ui.Icon(face, KindIcon(by[key].Item1), 48);
                var line = Ui.Label(face, $"<b>{by[key].Item2}</b> {key}", 24, UiTheme.Ink, TextAnchor.MiddleLeft);
                // Best fit lets a long name shrink from 24 down to 16 so it stays inside the
                // 52-high line instead of spilling out of the 244-wide cell.
                line.horizontalOverflow = HorizontalWrapMode.Wrap; line.resizeTextForBestFit = true;
                line.resizeTextMinSize = 16; line.resizeTextMaxSize = 24;
                Ui.Size(line, flexible: 1, height: 52);
            }
        }

        /// <summary>One grey line for the campaign sheet. With colour it turns red/green like an event line.</summary>
        private void Note(string text, Color? colour = null)
        {
            // With no colour given, both the packed and the laid-out paths use InkSoft, so plain
            // notes look the same either way.
            if (Pack) { PackNote(text, colour ?? UiTheme.InkSoft); return; }
            Ui.Label(sheetBody, text, 28, colour ?? UiTheme.InkSoft, TextAnchor.MiddleLeft);
        }

        /// <summary>The inside line: healing where you can look in, else when your scout arrives.</summary>
        private void InsideRow(int c, ThreatCamp camp)
        {
            // Either shows the healing rate, when the player can look inside, or shows when a
            // scout reaches free holdable land; any other cell adds nothing.
            var owner = world.Owner[c];
            if (world.CanLookInside(Me, c))
            {
                var heal = world.HealRate(Me, c);
                // HealRate is in tenths of a percent: 25 shows as 2.5%, and 20 shows as 2% because
                // the format drops a zero decimal.
                Note(heal > 0
                    ? $"Troops resting here heal {heal / 10f:0.#}% of their HP a minute."
                    : "Troops don't heal here: rest them by a building, best a Barracks, the Drill Ground, a wall or your capital.",
                    heal > 0 ? UiTheme.Good : UiTheme.InkSoft);
                return;
            }
            // Owned or unholdable cells stop here, so the scout countdown only appears on free
            // land.
            if (owner >= 0 || !map.Holdable(c)) return;
            var player = world.Players[Me];
            var scout = player.Scouts.FindIndex(x => x.Cell == c);
            // The remaining milliseconds are cut to whole seconds and held at 0 once the arrival
            // time has passed: 4500 ms left shows 4 s.
            if (scout >= 0) Note($"Your scout gets there in {Mathf.Max(0, (player.Scouts[scout].DoneMs - world.TimeMs) / 1000)} s.");
        }

        /// <summary>What a wild camp is: its band and level, whom it holds, and when it raids.</summary>
        private void CampLines(ThreatCamp camp)
        {
            // The captives clause is added only when the camp holds at least one.
            Note($"A {camp.Place}: {camp.Band.Count} {camp.Name.ToLowerInvariant()}, level {camp.Level}"
                + (camp.Captives > 0 ? $", holding {camp.Captives} captives" : ""), UiTheme.Enemy);
            // A lair never raids, so it gets no raid timer.
            if (camp.Kind == ThreatCamp.Lair) { Note("Beat them for treasure."); return; }
            // Raiders already out take precedence over the countdown; once the time is up and no
            // raid is out, no line is added. 125000 ms left shows as 2:05.
            var left = camp.NextRaidMs - world.TimeMs;
            if (camp.Raid != null) Note("Its raiders are out.", UiTheme.Warn);
            else if (left > 0) Note($"Its next raid in {left / 60000}:{left / 1000 % 60:00}.", UiTheme.Warn);
        }

        /// <summary>The scout button: "Send scout" when nobody has been, "Scout again" once there is a report.</summary>
        private UiButton ScoutButton(Transform row, int c, bool again)
        {
            // A negative step count means the cell can't be scouted: no button is added and null
            // is returned.
            var steps = world.ScoutSteps(Me, c);
            if (steps < 0) return null;
            // A scout already heading to this cell disables the button with its own reason;
            // otherwise CanScout gives the reason, with null meaning allowed.
            var coming = world.Players[Me].Scouts.FindIndex(x => x.Cell == c) >= 0;
            var why = coming ? "your scout is on the way" : world.CanScout(Me, c);
            // Zero steps still count as one, for both the gold price and the time away.
            var gold = World.ScoutGold(Mathf.Max(1, steps));
            var secs = Mathf.Max(1, steps) * World.ScoutSecondsPerStep;   // how long he'll be away, so the player isn't waiting for nothing
            var button = IconSheetButton(row, "view", $"{(again ? "Scout again" : "Send scout")}: {gold} gold · {secs} s", ButtonStyle.Primary, () =>
            {
                // The scout command goes through the session; a non-null result is the refusal
                // text shown to the player.
                var err = WorldSession.Do(new Command { Kind = CommandKind.Scout, A = c });
                if (err != null) Say("Can't: " + err, UiTheme.Warn);
                else Say($"A scout sets off: there in {secs} s", UiTheme.Good);
                // The sheet is rebuilt after success or failure, so the button picks up the scout
                // now on the way.
                RebuildSheet();
            }, 270);
            button.Interactable = why == null;
            button.Why = why;
            // Gold goes in the fourth slot of the cost, so the button can show and check the
            // price.
            button.Cost = Res.Of(0, 0, 0, gold);
            return button;
        }

        /// <summary>
        /// Builds the whole card for cell c. A live battle the player may see replaces everything
        /// below the header. Otherwise come sight-dependent notes, the founding button, the
        /// player's own plot section, the troops standing here, and last the row of intelligence
        /// and march buttons.
        /// </summary>
        private void TileCard(int c)
        {
            // Cleared first so a shortcut from the previously shown tile can't survive; it is set
            // again near the end only if marching here is allowed.
            tileGo = null;
            var owner = world.Owner[c];
            var capital = world.CapitalOwner(c);
            var ruin = world.FallenCapitals.Contains(c);
            var camp = SeesCell(c) ? world.CampAt(c) : null;   // robbers show as themselves, never as the tile they stand on
            // Title precedence: capital, then ruin, then camp, then the bare land with its level.
            // A building on the tile overrides all of these just below.
            var title = capital >= 0 ? "Capital of " + world.Players[capital].Name
                : ruin ? "Ruins of a capital"
                : camp != null ? ((camp.Kind == ThreatCamp.Pirates ? "Pirate landing" : "Robbers' camp") + $"  Lv.{camp.Level}")
                : Land.Name(map.Type[c]) + (map.Level[c] > 0 ? $"  Lv.{map.Level[c]}" : "");
            // A building is read only for an owned, seen tile that is not a capital, ruin or camp;
            // otherwise the default Building has Type 0, so structure stays null.
            var building = world.Buildings != null && capital < 0 && !ruin && camp == null && owner >= 0 && SeesCell(c)
                ? world.Buildings[c] : default(Building);
            var structure = building.Type != 0 ? World.DefOf(building.Type) : null;
            // The "(building)" suffix stays until world.Ready reports the construction done.
            if (structure != null) title = $"{structure.Name}  Lv.{building.Level}" + (world.Ready(c) ? "" : "  (building)");
            var holder = owner == Me ? Ui.Rich("Yours", UiTheme.You)
                : owner >= 0 ? Ui.Rich("Held by " + world.Players[owner].Name, UiTheme.Enemy)
                : map.Holdable(c) ? "Free land" : "Can't be held";
            var seen = SeesCell(c) ? "in sight" : SeenCell(c) ? "seen before" : "never seen";
            // Outlaws replace the ownership text, since a camp isn't anyone's holding.
            if (camp != null) holder = Ui.Rich("Outlaws", UiTheme.Enemy) + " on " + Land.Name(map.Type[c]).ToLowerInvariant();
            if (structure != null) holder += "  ·  on " + Land.Name(map.Type[c]).ToLowerInvariant()
                                             + (map.Level[c] > 0 ? $" Lv.{map.Level[c]}" : "");
            // The header icon follows the same precedence as the title.
            Header(capital >= 0 ? "castle" : ruin ? "rubble" : camp != null ? "tent" : (structure != null ? structure.Icon : LandIcon(map.Type[c])), title,
                holder + "  ·  " + seen);

            // A live battle here comes first: the play is happening
            var battle = world.BattleAt(c);
            // A battle shows even on an unseen cell when the player fights in it. The early return
            // below skips every other line and button, tileGo included.
            if (battle != null && (SeesCell(c) || battle.Players.Contains(Me)))
            {
                Note($"<b>Battle</b> for {battle.Battle.TimeMs / 1000}s: {Standing(battle)}", UiTheme.Bad);
                var watch = Row(14);
                SheetButton(watch, "Watch the battle", "sword", ButtonStyle.Danger, () => Watch(battle), 104);
                // Allied also covers the player's own land.
                var allied = owner >= 0 && (owner == Me || world.Allies(owner, Me));
                if (allied || battle.Players.Contains(Me))
                {
                    // Allies get "Send support"; a player fighting here without owning or sharing
                    // the land gets "Send more troops".
                    var support = SheetButton(watch, allied ? "Send support" : "Send more troops", "soldier", ButtonStyle.Go, () => OpenMarchPicker(c), 104);
                    // No village means no troops: say why.
                    if (world.Players[Me].Capital < 0 && !WorldSession.Chapter.HasValue)
                    { support.Interactable = false; support.Why = "found your village first"; }
                }
                // This button is added in every battle case, whoever owns the land.
                SheetButton(watch, "Armies here", "helmet", ButtonStyle.Secondary, () => AreaArmies.Open(c, null), 104);
                return;
            }
            // An unseen cell gets only this note, but the founding, troop and march rows further
            // down still run.
            if (!SeesCell(c)) { Note("You can't see what is here. March closer, or take land nearby."); }
            else
            {
                // Player 0's capital gets no truce line. Time left is shown as m:ss, so 90000 ms
                // reads 1:30.
                if (capital >= 0 && capital != 0)
                {
                    var left = world.TruceLeftMs(capital);
                    Note(left > 0 ? $"Under truce for {left / 60000}:{left / 1000 % 60:00}: it can't be besieged yet."
                        : "Its castle stands until its defenders are gone and its door is broken.");
                }
                if (camp != null)
                    CampLines(camp);
                // Weather is described only for cells that can be fought over: holdable land or a
                // capital.
                if (SeesWeather && (map.Holdable(c) || capital >= 0))
                {
                    var weather = world.BattleWeatherAt(c);   // baked into anything fought here right now
                    Note(Battle.Effects(weather) + (weather > 0 ? "  (a battle here changes as the weather moves)" : ""),
                        weather >= WeatherLevel.Storm ? UiTheme.Warn : UiTheme.InkSoft);
                }
                if (world.CanLookInside(Me, c))          // your own land, or a castle you hold the door of
                {
                    // The garrison roster appears only when someone is in it.
                    var guard = world.GarrisonOf(c);
                    if (guard.Count > 0) Forces(guard, "Defenders");
                }
                else if (owner < 0 && map.Holdable(c) && WorldSession.Chapter.HasValue)
                {
                    // In a story chapter, the free plot's garrison is shown outright, no scout
                    // needed.
                    var guard = world.GarrisonOf(c);
                    if (guard.Count > 0) Forces(guard, "Who holds it");
                    WorldArmy ourArmy = null;
                    // Uses the first of the player's armies in world.Armies order that is not in a
                    // battle.
                    foreach (var a in world.Armies) if (a.Owner == Me && a.BattleId == 0) { ourArmy = a; break; }
                    if (ourArmy != null && guard.Count > 0 && ourArmy.Cell != c)
                    {
                        // The march time passed to WinBar is tiles times ms per tile, in whole
                        // seconds: 3 tiles at 4000 ms each give 12 s.
                        var p = world.Predict(ourArmy, c);
                        if (p.NoFight || p.Refused != null)
                            Note(p.Refused != null ? "Not now: " + p.Refused : "Not this plot yet: follow the story.", UiTheme.InkSoft);
                        else WinBar(p, map.Distance(ourArmy.Cell, c) * world.MarchMsPerTile(ourArmy) / 1000);
                    }
                }
                else if (owner < 0 && map.Holdable(c))
                {
                    // Outside the story, free land shows only the player's last scout report, or
                    // asks for one.
                    var report = world.ScoutedAt(Me, c);
                    if (report == null)
                        Note(camp != null ? "What waits inside is unknown: send a scout." : "Who guards it is unknown: send a scout to look inside.");
                    else if (report.Garrison.Count > 0) Forces(report.Garrison, "Scouted " + AreaArmies.Ago(report.AtMs) + " ago");
                    else Note("Nobody guarded it when your scout looked, " + AreaArmies.Ago(report.AtMs) + " ago.", UiTheme.Good);
                }
                else if (owner >= 0)
                {
                    // Counts other players' armies standing idle here, leaving out any that are
                    // marching or fighting.
                    var stand = 0;
                    foreach (var t in world.Armies) if (t.Owner != Me && t.Cell == c && !t.Marching && t.BattleId == 0) stand++;
                    Note("Another lord's land: you can't see inside." + (stand > 0 ? $"  {stand} troop{(stand == 1 ? "" : "s")} stand here." : ""));
                }
                // The scout countdown or healing line always comes after the ownership branches.
                InsideRow(c, camp);
            }
            // Founding is offered only while the player has no capital, the story permits it and
            // CanFound returns no objection.
            if (world.Players[Me].Capital < 0 && StoryRunner.Allows("founded")
                && world.CanFound(Me, c) == null)
            {
                var row = Row(14);
                SheetButton(row, "Found your village here", "castle", ButtonStyle.Gold, () =>
                {
                    // Founding calls the world directly rather than going through WorldSession.Do.
                    var err = world.Found(Me, c);
                    if (err != null) { Say(err, UiTheme.Warn); return; }
                    Say("Your village is founded!", UiTheme.Good, icon: "castle");
                    RebuildSheet();
                }, 104);
            }
            if (owner == Me) OwnPlotSection(c);
            if (SeesCell(c)) TroopLines(c);

            var ally = owner >= 0 && (owner == Me || world.Allies(owner, Me));
            // In PvE, another human player's land is marched to like a friend's, except where a
            // camp stands.
            var pveFriend = !ally && world.PvE && owner >= 0 && owner != Me && world.Human(owner) && camp == null;
            // The march button's verb follows the tile: a friendly march, a siege of a capital, an
            // attack on owned land or a camp, or taking free land.
            var go = ally || pveFriend ? "March here" : capital >= 0 ? "Besiege" : owner >= 0 || camp != null ? "Attack" : "March / take";
            var troops = world.TroopsPerSide(c);
            var here = 0;
            // Friendly armies standing here and the player's own armies marching here both count
            // toward the plot's troop limit.
            foreach (var t in world.Armies) if (t.Cell == c && !t.Marching && (t.Owner == Me || (owner >= 0 && world.Allies(t.Owner, Me))))
                here++;
            foreach (var t in world.Armies) if (t.Owner == Me && t.Marching && t.Target == c) here++;
            // The cap applies only to friendly plots: with a limit of 3, two armies standing and
            // one on the way make it full.
            var full = ally && here >= troops ? $"this plot holds {troops} troops ({here} here or on the way)" : null;
            // Intelligence row: see inside where you may, scout free land.
            var dataRow = Row(14);
            // A free plot is seen, holdable, unowned land that is not a capital, the only kind
            // that can be scouted from here.
            var freePlot = owner < 0 && map.Holdable(c) && capital < 0 && SeesCell(c);
            var known = world.ScoutedAt(Me, c) != null;
            var raised = world.Players[Me].Capital >= 0;
            // Unowned land can be looked into once it has a scout report, even though
            // CanLookInside refuses it.
            if (world.CanLookInside(Me, c) || (owner < 0 && known))
                IconSheetButton(dataRow, "view_on", owner < 0 ? "See inside (scouted)" : "See inside",
                    ButtonStyle.Primary, () => LookInside(c), 190);
            else if (freePlot && raised) ScoutButton(dataRow, c, again: false);
            // An unscouted free plot is labelled Attack, since unknown defenders may be inside.
            if (freePlot && !known) go = "Attack";
            var march = IconSheetButton(dataRow, ally || pveFriend ? "mappin" : "attack", go,
                ally || pveFriend ? ButtonStyle.Go : ButtonStyle.Danger,
                () => OpenMarchPicker(c), 170);
            // Outside the story, a player with no village can't march at all.
            var why = raised || WorldSession.Chapter.HasValue ? null : "found your village first";
            // In the story, the tutorial may refuse a march to this cell with its own reason.
            if (why == null && WorldSession.Chapter.HasValue) why = StoryRunner.TutorialMarch(c);
            // A full plot's reason wins over the village or story reason on the button.
            march.Interactable = full == null && why == null;
            march.Why = full ?? why;
            if (full == null && why == null) tileGo = () => OpenMarchPicker(c);
            // "Scout again" is placed after the march button, so it only shows once a report
            // exists.
            if (freePlot && known) ScoutButton(dataRow, c, again: true);
            // Counts every army standing here, whatever its owner, but the button needs friendly
            // land or a live battle.
            var gathered = 0; foreach (var t in world.Armies) if (t.Cell == c && !t.Marching) gathered++;
            if (gathered > 0 && (ally || world.BattleAt(c) != null))
                IconSheetButton(dataRow, "warrior", $"Armies ({gathered})", ButtonStyle.Secondary,
                    () => AreaArmies.Open(c, null), 160);
            // The full-plot warning also goes under the row as a note.
            if (full != null) Note(full, UiTheme.Warn);
        }

        /// <summary>The armies standing here: a roster line per friendly army, a count of the others.</summary>
        private void TroopLines(int c)
        {
            // Friendly armies each get a roster line under one header, added only once; others are
            // only counted.
            var hostile = 0; var shown = false;
            foreach (var w in world.Armies) if (w.Cell == c && !w.Marching)
            {
                var friendly = w.Owner == Me || world.Allies(w.Owner, Me);
                if (!friendly) { hostile++; continue; }
                if (!shown)
                {
                    Note("<b>Armies here</b>");
                    shown = true;
                }
                // One roster line per army, with who commands it.
                var counts = new SortedDictionary<int, int>();
                // A sorted dictionary lists the kinds by type number; each count starts from 0
                // through GetValueOrDefault.
                foreach (var p in w.Troops) counts[p.Type] = counts.GetValueOrDefault(p.Type) + 1;
                var kit = new List<string>();
                foreach (var pair in counts) kit.Add($"{pair.Value} {PawnType.Name(pair.Key)}");
                var captain = World.CaptainOf(w);
                // A captain is named by display name, falling back to his plain Name; with no
                // captain the hero leads, and with neither the text is empty.
                var led = captain >= 0 ? "captain: " + (SoldierLooks.DisplayName(w.Troops[captain]) ?? w.Troops[captain].Name)
                    : w.Hero != null ? $"led by {Heroes.Get(w.Hero.HeroId)?.Name}" : "";
                var who = w.Owner == Me ? "Your" : world.Players[w.Owner].Name + "'s";
                // The roster is shown against a fixed 12.
                Note($"{who} troop {w.Id}  ·  {led}  ·  {string.Join(", ", kit)}  ({w.Troops.Count}/12)" + (w.BattleId != 0 ? "  ·  fighting" : ""),
                    w.Owner == Me ? UiTheme.You : UiTheme.Good);
            }
            if (hostile > 0) Note($"{hostile} troop{(hostile == 1 ? "" : "s")} of another lord stand here.", UiTheme.Enemy);
        }

        /// <summary>Win percent bar with march time.</summary>
        private void WinBar(Prediction p, int secs)
        {
            // Packed mode gets the prediction and march time as they are and builds no bar.
            if (Pack) { PackWinBar(p, secs); return; }
            var row = Row(14);
            // At 80 and above the bar is green, from 40 up to 80 it is the warning colour, and
            // below 40 it is red. The label below uses the same thresholds.
            var color = p.WinPercent >= 80 ? UiTheme.Good : p.WinPercent >= 40 ? UiTheme.Warn : UiTheme.Bad;
            var track = Ui.Panel(row, UiTheme.PaperDark, 14, "Win track");
            Ui.Size(track, 300, 30);
            var fill = Ui.Panel(track.rectTransform, color, 14, "Win fill");
            fill.rectTransform.anchorMin = Vector2.zero;
            // The fill spans a fraction of the 300-wide track: 65% fills 195. It never drops below
            // 4%, so even 0% shows a sliver.
            fill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.04f, p.WinPercent / 100f), 1);
            // Zero offsets make the fill match its anchors exactly, filling the track's height.
            fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero;
            var label = p.WinPercent >= 80 ? "Likely win" : p.WinPercent >= 40 ? "Risky" : "Likely loss";
            Ui.Size(Ui.Label(row, $"<b>{label}</b> {p.WinPercent}%", 30, color, TextAnchor.MiddleLeft, false, true), 260);
            // When the prediction has any wins, it shows expected survivors; otherwise it shows
            // the defender count.
            var odds = p.Wins > 0 ? $"you keep ~{p.Survivors} of {p.Size}" : $"{p.Enemies} defenders";
            Ui.Size(Ui.Label(row, $"{odds}  ·  {secs} s march", 26, UiTheme.InkSoft, TextAnchor.MiddleLeft),
                flexible: 1);
        }

        /// <summary>Move an army: locally the one authority, online the server's.</summary>
        private void March(WorldArmy a, int cell)
        {
            // A carries the army id and B the target cell.
            var err = WorldSession.Do(new Command { Kind = CommandKind.March, A = a.Id, B = cell });
            if (err != null) { Say("Can't go: " + err, UiTheme.Bad); return; }
            // Offline the reply names the path length in steps; online it only says the army set
            // off. Tapping the message focuses the camera on the army and opens it.
            Say(WorldSession.Online ? ArmyName(a) + " sets off" : $"{ArmyName(a)} marches: {a.Path.Count} steps",
                UiTheme.You, () => { rig.focus = Pos(a.Cell); OpenArmy(a); }, "soldier");
            // The sheet closes after a successful march only; a refusal leaves it open.
            CloseSheet();
        }

        /// <summary>What an army is called on the battle line: its hero's name, else its number.</summary>
        private static string ArmyName(WorldArmy a) => a.Hero == null ? "Army " + a.Id : Heroes.Get(a.Hero.HeroId).Name;

        /// <summary>The army list, one tap from everywhere.</summary>
        private void ArmiesCard()
        {
            // Lists only the player's own armies, one button and status line each.
            Header("soldier", "Your armies", "Tap one to see it. Your capital sends a new army while you have fewer than 3.");
            foreach (var a in world.Armies) if (a.Owner == Me)
            {
                var army = a;
                var row = Row(14);
                // The hero's level comes from his experience through HeroKit.LevelFor.
                var name = a.Hero != null ? $"{Heroes.Get(a.Hero.HeroId).Name} Lv {HeroKit.LevelFor(a.Hero.Xp)}" : "No hero";
                // Fighting takes precedence over marching in the status text.
                var doing = a.BattleId != 0 ? Ui.Rich("fighting", UiTheme.Bad) : a.Marching ? "marching" : "ready";
                Ui.Size(SheetButton(row, $"Army {a.Id}", a.Hero != null ? "helmet" : "soldier", ButtonStyle.Primary,
                    () => { rig.focus = Pos(army.Cell); OpenArmy(army); }, 84), 260, 84);
                SheetLabel(row, $"{name}  ·  {a.Troops.Count} soldiers  ·  {doing}", 28, UiTheme.Ink);
            }
        }
    }
}
