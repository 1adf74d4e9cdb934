/*
 * Builds the plot sheet for the player's own plots and keeps the resource chips on the world
 * screen current. OwnPlotSection picks what a plot shows. A queued build job comes first, then a
 * castle note, a grid of buildable cards (PackBuildOption or a plain panel) or BuildingSection for
 * a standing building, which in turn uses UpgradeRows, Gives and HallGives for its text. Each
 * button sends a Command through WorldSession.Do, reports the result with Say and calls
 * RebuildSheet so the sheet is drawn again from the updated world. BuildResourceChips has to run
 * before UpdateResourceChips, which reads the chip texts it stores and uses shownChipEra to change
 * chip visibility only when the era moves.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    // The world screen's plot cards: what can be built on a plot, a building's own card,
    // the drill queue, and the resource chips across the top.
    public sealed partial class WorldView : MonoBehaviour
    {
        // One Build card in the Pack look: the building's icon, its name, what it gives,
        // its cost, and the whole card as the button.
        void PackBuildOption(RectTransform grid, BuildingDef d, string why, Action onTap)
        {
            // The ivory frame is the card itself. Its body fills it with a 10-unit inset and
            // stacks the icon row, the gives line and the cost row from the top centre.
            RectTransform card = Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", grid);
            RectTransform body = Ui.Rect(card, "Body");
            Ui.Fill(body, 10f);
            Ui.VStack(body, 2f, 0, TextAnchor.UpperCenter);
            RectTransform cluster = Ui.Rect(body, "Top");
            Ui.HStack(cluster, 8f, 0, TextAnchor.MiddleCenter);
            // The building's icon, then its name, then what it gives.
            Ui.Icon(cluster, d.Icon, 56f);
            TextMeshProUGUI nameT = Gui.Text(cluster, d.Name, 28f, GuiPro.Ink,
                TextAlignmentOptions.Left, false, false);
            // With no wrapping, the preferred width is one line of text. Sizing the label to that
            // width plus 4 keeps the name beside its 56-unit icon in the centred row.
            nameT.textWrappingMode = TextWrappingModes.NoWrap;
            Ui.Size(nameT, nameT.preferredWidth + 4f, 56f);
            // The gives line is built for level 1, the level a new building starts at.
            TextMeshProUGUI whatT = Gui.Text(body, Gives(d, 1), 20f, GuiPro.InkSoft,
                TextAlignmentOptions.Center, false, false);
            Ui.Size(whatT, -1f, 30f);
            // Auto-sizing lets a long gives line shrink from 20 down to 14 to fit its 30-unit
            // height instead of spilling out.
            whatT.enableAutoSizing = true; whatT.fontSizeMin = 14f; whatT.fontSizeMax = 20f;
            // The cost row shows the level-1 price. Its shortfall colouring comes from the Pack
            // cost row.
            PackCostRow(body, world.CostOf(d.Id, 1));
            // The pressable covers the whole card. A non-null reason disables it and keeps that
            // reason on the button.
            UiButton pill = Gui.Pressable(card, onTap);
            if (why != null) { pill.Interactable = false; pill.Why = why; }
            // The cost is set on the button whether it is enabled or not.
            pill.Cost = world.CostOf(d.Id, 1);
            // Freshly opened: the cards bounce in one after another down the grid.
            if (plotFresh) Tween.Bounce(card, 0.35f, 0.15f + grid.childCount * 0.04f);
        }

        /// <summary>
        /// A chip's object is the parent of its text. The method returns null when the text or its
        /// parent is missing, so callers use ?. before SetActive.
        /// </summary>
        static GameObject ChipOf(TMP_Text t)
        {
            return t != null && t.transform.parent != null ? t.transform.parent.gameObject : null;
        }

        // Build every resource chip once: the first eight resources each get a chip in the
        // bar, the worked goods share one, and the realm row shows villagers and happiness.
        void BuildResourceChips(RectTransform bar, RectTransform realmRow)
        {
            // Tapping a chip opens that resource's guide.
            for (int res = 0; res < Res.Count; res++)
            {
                // The lambda captures r, a fresh copy for each pass. Capturing res would leave
                // every chip opening the guide at index Res.Count.
                int r = res;
                // Only indices 0 to 7 get their own chip. Later slots stay null, and every later
                // loop skips them through that null check; those resources are counted in the
                // goods chip instead.
                resText[res] = res < 8
                    ? Chip(bar, CostIcons[res], Res.Names[res] + ": what you have, and how much it "
                            + "changes a minute (made minus used).", null, Res.Names[res],
                        () => ResourceGuide.Show(world.RealmOf(Me), r))
                    : null;
            }
            // An era mark of -1 makes the next refresh recompute which chips each era shows.
            shownChipEra = -1;
            // Worked goods: one chip for their total, tap for their guide.
            goodsText = Chip(bar, "Item_Bag_02_Brown", "Your worked goods: charcoal, steel, "
                    + "leather, wool, nails, books and EXP scrolls.", null, "Goods",
                () => ResourceGuide.ShowGoods(world.RealmOf(Me)));
            // The realm's people and happiness.
            popText = Chip(realmRow, "UI_Social_Friends_01", "Villagers / room in houses. They "
                    + "work buildings, pay taxes and eat food.", null, "Villagers", null);
            happyText = Chip(realmRow, "Economy_Heart_Red", "Happiness: 50 or more and villagers "
                    + "move in; under 30 they leave. Tap Realm to see why.", null, "Happiness", null);
        }

        // Refresh the chips from my realm: hidden until there is a realm, one chip per
        // resource your era has reached, then the goods, villagers and happiness numbers.
        void UpdateResourceChips()
        {
            // With no realm yet, each chip is hidden. The per-resource chips are not shown again
            // here; the era block below does that.
            Realm realm = world.RealmOf(Me);
            bool have = realm != null;
            for (int res = 0; res < Res.Count; res++)
                if (resText[res] != null && !have) ChipOf(resText[res])?.SetActive(false);
            // Goods, villagers and happiness simply follow whether a realm exists.
            foreach (TMP_Text t in new[] { goodsText, popText, happyText })
                ChipOf(t)?.SetActive(have);
            // The era mark is cleared so that a realm appearing later gets its chip visibility set
            // from scratch.
            if (!have) { shownChipEra = -1; return; }
            // Visibility is only redone when the era changes. A chip is shown when the resource's
            // first era is at or below the realm's era.
            if (shownChipEra != realm.Era)
            {
                shownChipEra = realm.Era;
                for (int res = 0; res < Res.Count; res++)
                    if (resText[res] != null)
                        ChipOf(resText[res])?.SetActive(Res.FromEra[res] <= realm.Era);
            }
            for (int res = 0; res < Res.Count; res++)
            {
                // Resources the era has not reached are skipped, as are those with no chip of
                // their own.
                if (Res.FromEra[res] > realm.Era || resText[res] == null) continue;
                // The net change is per minute. Income 12 and upkeep 5 give net 7, shown green as
                // "+7". Income 3 and upkeep 8 give -5, shown red with its own minus sign. A net of
                // 0 adds no rate text.
                int net = realm.Income[res] - realm.Upkeep[res];
                // Green when the pile is growing over a minute, red when burning down.
                string rate = net == 0 ? "" : $" <size=22><color={(net > 0 ? "#8EE09E" : "#FF8A80")}>"
                    + $"{(net > 0 ? "+" : "")}{net}</color></size>";
                // The amount goes through Short, so large piles read as thousands.
                resText[res].text = Short(realm.Amount(res)) + rate;
            }
            // The worked goods, all together (later eras).
            int goods = 0;
            // The goods total adds every resource from index 8 up that the era has reached.
            // Resources still locked do not count toward it.
            for (int res = 8; res < Res.Count; res++)
                if (Res.FromEra[res] <= realm.Era) goods += realm.Amount(res);
            goodsText.text = Short(goods);
            // Population is shown over housing, with the housing figure in smaller type.
            popText.text = $"{realm.Population}<size=24>/{realm.Housing}</size>";
            // Happiness colour bands: 60 or more green, 40 to 59 yellow, below 40 red.
            string hc = realm.Happiness >= 60 ? "#8EE09E" : realm.Happiness >= 40 ? "#FFD27A" : "#FF8A80";
            happyText.text = $"<color={hc}>{realm.Happiness}</color>";
        }

        /// <summary>
        /// Below 10000 the exact number is shown. From 10000 up, integer division drops the
        /// remainder, so 12345 reads "12k" and 9999 stays "9999".
        /// </summary>
        static string Short(int v) => v < 10000 ? v.ToString() : (v / 1000) + "k";

        // A cost row: each resource's icon and number, red while you are short of it.
        void CostRow(Transform parent, int[] cost)
        {
            // In the Pack look the whole row is left to PackCostRow.
            if (Pack) { PackCostRow(parent, cost); return; }
            // The realm may be null, and then no number is marked as short.
            Realm realm = world.RealmOf(Me);
            RectTransform row = Ui.Rect(parent, "Cost");
            Ui.HStack(row, 6f, 0, TextAnchor.MiddleCenter);
            bool any = false;
            int nonZero = 0;
            // Only positive entries count as lines of cost, and that count decides the compact
            // size.
            foreach (int c in cost) if (c > 0) nonZero++;
            // Four or more lines: smaller, so all four stay readable on the card.
            bool compact = nonZero >= 4;
            // The loop reads cost by resource index, so the array needs at least Res.Count
            // entries.
            for (int res = 0; res < Res.Count; res++)
            {
                if (cost[res] <= 0) continue;
                any = true;
                Ui.Icon(row, Res.Icons[res], compact ? 26 : 34);
                // A cost is short when the current pile is below it. With 40 stone and a cost of
                // 50, the 50 shows in the bad colour.
                bool isShort = realm != null && realm.Amount(res) < cost[res];
                Text n = Ui.Label(row, cost[res].ToString(), compact ? 19 : 24,
                    isShort ? UiTheme.Bad : UiTheme.Ink, TextAnchor.MiddleLeft, false, true);
                // Overflow keeps a long number from being clipped or wrapped inside its label.
                n.horizontalOverflow = HorizontalWrapMode.Overflow;
            }
            // A cost with no positive entry shows the single word "free".
            if (!any) Ui.Label(row, "free", 24, UiTheme.InkSoft);
        }

        // The building model for a plot: the capital by its stage, the rest by type;
        // null where there is no model.
        string BuildingModel(int cell, string kit)
        {
            // With no buildings array, the cell is read as a default Building value.
            Building b = world.Buildings == null ? default : world.Buildings[cell];
            if (b.Type == (int)BuildKind.None) return null;
            // A plot that is not ready is being built or upgraded.
            if (!world.Ready(cell))
            {
                // A new plot's first stint: the wood frame. An upgrade keeps the
                // current look.
                bool firstStint = b.Level <= 1 && b.Type != (int)BuildKind.Capital;
                return firstStint ? "building_scaffolding" : null;
            }
            switch ((BuildKind)b.Type)
            {
                case BuildKind.Capital:
                    // The capital's look follows its stage. Stage 3 or above is a castle, stage 2
                    // a tavern, and anything lower the B home, each with the kit suffix.
                    int stage = World.StageOf(b.Level);
                    return stage >= 3 ? "building_castle_" + kit
                        : stage == 2 ? "building_tavern_" + kit
                        : "building_home_B_" + kit;
                // Houses use the A home at level 1 and the B home from level 2.
                case BuildKind.House: return b.Level < 2 ? "building_home_A_" + kit : "building_home_B_" + kit;
                case BuildKind.Windmill: return "building_windmill_" + kit;
                // Several kinds share one model family, told apart only by the kit suffix.
                case BuildKind.Woodcutter: case BuildKind.Sawmill: return "building_lumbermill_" + kit;
                case BuildKind.Quarry: case BuildKind.Mine: return "building_mine_" + kit;
                case BuildKind.Foundry: return "building_blacksmith_" + kit;
                case BuildKind.Barracks: return "building_barracks_" + kit;
                case BuildKind.Blacksmith: return "building_blacksmith_" + kit;
                case BuildKind.DrillGround: return "building_archeryrange_" + kit;
                case BuildKind.Clinic: return "building_well_" + kit;
                case BuildKind.Stable: return "building_home_B_" + kit;
                case BuildKind.Altar: return "building_church_" + kit;
                case BuildKind.Market: return "building_market_" + kit;
                case BuildKind.Shrine: return "building_church_" + kit;
                // Walls grow with level: tower A at 1, tower B at 2, the catapult tower at 3 and
                // above.
                case BuildKind.Wall: return b.Level >= 3 ? "building_tower_catapult_" + kit
                    : b.Level >= 2 ? "building_tower_B_" + kit : "building_tower_A_" + kit;
                case BuildKind.Bulwark: return "building_tower_B_" + kit;
                case BuildKind.Tavern: return "building_tavern_" + kit;
                case BuildKind.Armory: return "building_blacksmith_" + kit;
                case BuildKind.Chapter: return "building_church_" + kit;
                case BuildKind.Bastion: return "building_tower_A_" + kit;
                case BuildKind.Waymill: return "building_watermill_" + kit;
                case BuildKind.Mine2: return "building_mine_" + kit;
                case BuildKind.Fortress: return "building_castle_" + kit;
                case BuildKind.Tower: return "building_tower_B_" + kit;
                case BuildKind.Weavery: case BuildKind.Fletcher: return "building_blacksmith_" + kit;
                case BuildKind.Tannery: case BuildKind.Cloth: return "building_home_B_" + kit;
                case BuildKind.Stone4: case BuildKind.Stone4b:
                case BuildKind.Stone5: return "building_tower_base_" + kit;
                // Any kind not listed has no model and gets null.
                default: return null;
            }
        }

        // My own plot: a queued build first, then on an empty plot the list of what can be
        // built there, otherwise the building's own card.
        void OwnPlotSection(int c)
        {
            // buildOpenCell is cleared first and set again only when the build grid for an empty
            // plot is drawn.
            buildOpenCell = -1;
            // Without buildings or a realm there is nothing to build on yet, so only the founding
            // note shows.
            if (world.Buildings == null || world.RealmOf(Me) == null)
            {
                Note("Found your village first: then you can build on your land.", null);
                return;
            }
            Building b = world.Buildings[c];
            ZoneRow(c);
            // A job queued for this cell is shown before anything else on the plot.
            BuildJob mine = world.QueuedAt(Me, c);
            if (mine != null)
            {
                var jobs = world.RealmOf(Me).BuildQueue;
                // The position serves both for the "n of m" text and as the index the cancel
                // command sends. It is fixed when the sheet is drawn, and each command redraws the
                // sheet.
                int at = jobs.IndexOf(mine);
                RectTransform row = Row(14f);
                // "to level N" only appears for upgrades, meaning job levels above 1.
                SheetLabel(row, $"<b>Waiting for a builder</b>: {World.DefOf(mine.Type)?.Name}"
                    + $" {(mine.Level > 1 ? "to level " + mine.Level : "")}  ·  {at + 1} of {jobs.Count} in the queue",
                    24f, UiTheme.You);
                SheetButton(row, "Cancel (refund)", null, ButtonStyle.Secondary, () =>
                {
                    string err = WorldSession.Do(new Command
                        { Kind = CommandKind.CancelBuild, A = at });
                    Say(err == null ? "Taken out of the queue: refunded" : "Can't: " + err,
                        err == null ? UiTheme.You : UiTheme.Bad);
                    RebuildSheet();
                }, 52f);
                // An empty plot with a queued build stops here, so the build grid is not offered
                // on top of a pending job. An upgrade job falls through to the building's card.
                if (b.Type == (int)BuildKind.None) return;
            }
            if (b.Type == (int)BuildKind.None)
            {
                // A plot under a castle has nothing to raise.
                if (world.CastleGround(c))
                {
                    Note("The castle covers this plot: nothing else is built here.", null);
                    return;
                }
                // This plot is recorded as the one whose build list is open.
                buildOpenCell = c;
                // Holdable land gets the note about farms, camps and quarries needing their own
                // land; other land gets an empty note.
                Note(Land.Holdable(map.Type[c], map.Level[c])
                    ? "Farms, camps and quarries need their own land." : "", null);
                RectTransform grid = Ui.Rect(sheetBody, "Buildings");
                var g = grid.gameObject.AddComponent<GridLayoutGroup>();
                // Pack cards are wider and shorter (360 by 128) than plain cards (300 by 150).
                g.cellSize = Pack ? new Vector2(360, 128) : new Vector2(300, 150f);
                g.spacing = new Vector2(12, 12);
                g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                g.constraintCount = 3;
                // The options decide the grid height, with three to a row. Seven plain cards give
                // (7+2)/3 = 3 rows, and 3 × (150+12) − 12 = 474.
                List<BuildingDef> opts = new List<BuildingDef>();
                foreach (BuildingDef d in World.BuildingDefs)
                {
                    // Each filter drops a def for its own reason. The capital and wall pieces are
                    // never offered, retired defs and those from a later era are left out, and
                    // land-bound defs need this cell's land type. Coastal ones need water beside
                    // the cell, and defs at their limit for the realm are dropped too.
                    if (d.Id == (int)BuildKind.Capital || World.IsWallPiece(d.Id)) continue;
                    if (d.Retired || d.Era > world.EraOf(Me)) continue;
                    if (d.Land > 0 && d.Land != map.Type[c]) continue;
                    if (d.Coast && !world.ByWater(c)) continue;
                    if (world.AtTheMost(Me, d.Id)) continue;
                    opts.Add(d);
                }
                // Three cards a row: the grid's height fits its rows.
                Ui.Size(grid, -1, (opts.Count + 2) / 3 * (g.cellSize.y + 12f) - 12f);
                foreach (BuildingDef d in opts)
                {
                    // def is the copy the tap closure reads when it fires later.
                    BuildingDef def = d;
                    // The reason is fixed when the sheet is drawn; null means the build is
                    // allowed.
                    string why = world.CanBuild(Me, c, d.Id);
                    Action tap = () =>
                    {
                        // Whether the job would wait is read at tap time, before the confirm popup
                        // sends anything, so the message matches the queue as it was when the
                        // player tapped.
                        bool waits = world.WouldWait(Me, def.Id);
                        BuildingPopups.ConfirmBuild(c, def, Gives(def, 1),
                            err =>
                            {
                                // An error wins. Otherwise a waiting job gets the queue message
                                // with a link to the build list, and an immediate one gets its
                                // build time.
                                if (err != null) Say("Can't build: " + err, UiTheme.Bad);
                                else if (waits)
                                    Say($"Your builders are busy: the {def.Name} waits in the queue"
                                        + " and starts by itself", UiTheme.You, OpenBuildList, def.Icon);
                                else Say($"Building {Article(def.Name)} {def.Name}: ready in {def.BuildS} s",
                                    UiTheme.You, null, def.Icon);
                                // The sheet is redrawn after every result, successful or not.
                                RebuildSheet();
                            });
                    };
                    // The Pack look gets the same reason and the same tap action, so both looks
                    // behave alike.
                    if (Pack) { PackBuildOption(grid, d, why, tap); continue; }
                    // Cards in a grid: icon, name, and what it gives.
                    var opt = Ui.Panel(grid,
                        why == null ? UiTheme.PaperDark : new Color(0.93f, 0.9f, 0.84f), 22f, "Option");
                    RectTransform lay = opt.rectTransform;
                    Ui.VStack(lay, 2f, 10, TextAnchor.UpperCenter);
                    RectTransform top = Ui.Rect(lay, "Top");
                    Ui.HStack(top, 8f, 0, TextAnchor.MiddleCenter);
                    Ui.Icon(top, d.Icon, 60);
                    Ui.Label(top, d.Name, 28, UiTheme.Ink, TextAnchor.MiddleLeft, true, false)
                        .horizontalOverflow = HorizontalWrapMode.Overflow;
                    Ui.Label(lay, Gives(d, 1), 20, UiTheme.InkSoft, TextAnchor.MiddleCenter);
                    CostRow(lay, world.CostOf(d.Id, 1));
                    // The whole panel is the button, using the panel's own image as its
                    // background.
                    var pick = opt.gameObject.AddComponent<UiButton>();
                    pick.Background = opt.GetComponent<Image>();
                    pick.OnClick = tap;
                    if (why != null) { pick.Interactable = false; pick.Why = why; }
                }
                return;
            }
            // A standing building, ready or not, goes to its own card.
            BuildingSection(c, b);
        }

        // What a building gives at a level, in words: output and rate, housing, happiness,
        // and what each special building adds.
        internal static string Gives(BuildingDef d, int level)
        {
            // Per-level arrays are read at level − 1, so level must be at least 1 and no higher
            // than the arrays reach.
            int i = level - 1;
            List<string> bits = new List<string>();
            // A Makes of 0 or more names the produced resource. A rate of 5 reads "+5
            // <resource>/min", with the name in lower case.
            if (d.Makes >= 0) bits.Add($"+{d.Rate[i]} {Res.Names[d.Makes].ToLowerInvariant()}/min");
            if (d.Housing[i] > 0) bits.Add($"room for {d.Housing[i]}");
            if (d.Happiness[i] > 0) bits.Add($"+{d.Happiness[i]} happiness");
            // Barracks add their job slots, with the plural chosen from the count.
            if (d.Id == (int)BuildKind.Barracks)
                bits.Add($"recruits your jobs, {World.JobSlotsOpenAt(level)} job "
                       + $"slot{(World.JobSlotsOpenAt(level) == 1 ? "" : "s")}");
            if (d.Id == (int)BuildKind.Wall) bits.Add($"+{World.WallGuards[i]} guards");
            if (d.Great) bits.Add("the era's great work");
            if (d.Uses >= 0) bits.Add($"burns {d.UseRate[i]} {Res.Names[d.Uses].ToLowerInvariant()}/min");
            if (d.Id == (int)BuildKind.DrillGround) bits.Add($"units to Lv.{World.TrainCap(level)}");
            if (d.Id == (int)BuildKind.Clinic)
                bits.Add($"{World.ClinicBeds(level)} beds, heals {World.DrillDiscount(level)}% quicker,"
                       + $" heavy wounds {World.ClinicHeavy(level)}%");
            if (d.Id == (int)BuildKind.Stable)
            {
                var odds = World.HorseOdds(level);
                bits.Add($"stables {World.StablesAt(level)}, a horse each {World.BreedSecondsAt(level)} s, "
                       + $"{odds.Item1}/{odds.Item2}/{odds.Item3}"
                       + "% low/medium/high");
            }
            // Exclusive slots are counted apart from the blueprint slots.
            if (d.Id == (int)BuildKind.Blacksmith)
            {
                int exc = 0;
                // Exclusive slots are the entries of ExclusiveSlotLevels at or below the level.
                // Blueprint slots are the open slots minus these, and from level 8 each unit gets
                // two weapon slots.
                foreach (int l in World.ExclusiveSlotLevels) if (level >= l) exc++;
                bits.Add($"{World.SlotsOpenAt(level) - exc} blueprint slots"
                    + (exc > 0 ? $", {exc} exclusive" : "")
                    + $", {(level >= 8 ? 2 : 1)} weapon slot{(level >= 8 ? "s" : "")} a unit");
            }
            if (d.Id == (int)BuildKind.Altar)
            {
                // Heroes start at 1. Each threshold from index 1 on that the level meets sets the
                // count to its index + 1, so the highest one met wins. With thresholds 5 and 10 at
                // indices 1 and 2, level 7 gives 2 heroes.
                int heroes = 1;
                for (int i2 = 1; i2 < World.AltarForHeroes.Length; i2++)
                    if (level >= World.AltarForHeroes[i2]) heroes = i2 + 1;
                bits.Add($"{heroes} hero{(heroes == 1 ? "" : "es")}");
            }
            if (d.Workers[i] > 0) bits.Add($"{d.Workers[i]} workers");
            // The parts are joined with " · ". A def that matches none of them gives an empty
            // string.
            return string.Join(" · ", bits);
        }

        // What the hall gives at a level: houses for people, fields of land, the ruling family,
        // the town stores, its builders and its troops.
        internal static string HallGives(int level, int era)
        {
            // Level indexes the hall tables directly. Stores are formatted with thousands
            // separators, and "builder" is made plural unless there is exactly one.
            return $"{World.HouseCap(level)} houses · {World.FieldCap(level)} farms, camps and quarries"
                + $" each · ruling family {World.Royals(level)}"
                + $" · stores {World.HallStorage[level]:N0} · {World.HallBuilders[level]} builder"
                + $"{(World.HallBuilders[level] == 1 ? "" : "s")} · {World.TroopsByHall[level]} troops";
        }

        // My own plot with a building on it: what it gives, its upgrade, its window and
        // extra buttons; for the hall its levels, the wall ring and the realm.
        void BuildingSection(int c, Building b)
        {
            // OwnPlotSection only gets here once the player has a realm.
            Realm realmMine = world.RealmOf(Me);
            // The Village Hall: its level, what this and the next level give, the wall ring.
            if (b.Type == (int)BuildKind.Capital)
            {
                // The castle sentence depends on BigCastle: it either says the castle already
                // covers the six plots or that it will at level 10.
                Note($"<b>Village Hall</b>, level {b.Level} of 20 "
                    + $"({World.StageName(b.Level)}).  The heart of your realm."
                    + (world.BigCastle(c) ? "  Its castle covers the six plots round it."
                        : $"  At level 10 it becomes a castle over the six plots round it."), null);
                Note($"Level {b.Level}: {HallGives(b.Level, realmMine.Era)}", null);
                // The next level is previewed only below the top hall level.
                if (b.Level < World.HallTop)
                    Note($"Level {b.Level + 1}: {HallGives(b.Level + 1, realmMine.Era)}",
                        UiTheme.You);
                // The wall ring's state, green once it is closed.
                WallRing ring = world.RingOf(Me);
                // With no ring yet there is no ring line, and the button below offers to build
                // one.
                if (ring != null)
                    Note(RingLine(ring), ring.Closed ? UiTheme.Good : UiTheme.Warn);
                RectTransform actions = Row(14f);
                SheetButton(actions, "Realm", "castle", ButtonStyle.Primary, () => OpenSheet(SheetKind.Realm), 104f);
                SheetButton(actions, ring == null ? "Build a wall ring" : "Wall ring",
                    "shield", ButtonStyle.Gold, () => { CloseSheet(); WallsPopup.OpenRing(); }, 104f);
                return;
            }
            BuildingDef def = World.DefOf(b.Type);
            // A building still under way shows only its countdown. No upgrade or other buttons
            // appear until it is ready.
            if (!world.Ready(c))
            {
                // The remaining time rounds up to whole seconds: 1500 ms left gives
                // (1500+999)/1000 = 2 s.
                int left = (int)((b.ReadyMs - world.TimeMs + 999) / 1000);
                Note($"<b>{def.Name}</b> {(b.Level > 1 ? "upgrading to level " + b.Level : "being built")}: "
                    + $"{left} s to go", UiTheme.You);
                return;
            }
            // UpgradeRows hands back its action row, and the window, blacksmith and demolish
            // buttons are added to that same row.
            RectTransform upgrade = UpgradeRows(c, b, def);
            if (HasWindow(b.Type))
                SheetButton(upgrade, "Its window", def.Icon, ButtonStyle.Gold,
                    () => OpenBuildingWindow(c), 104f);
            PathChoice(c, b, def);
            // Every building on the windmill's path shows the season. The next season is
            // (Season+1) % 4, and 90000 ms left reads as 90000/60000 + 1 = 2 min.
            if (World.PathBase(b.Type) == (int)BuildKind.Windmill)
                Note($"{World.SeasonNames[world.Season]}: farms make {World.SeasonFood[world.Season]}% food · "
                    + $"{World.SeasonNames[(world.Season + 1) % 4]} in {world.SeasonLeftMs / 60000 + 1} min", UiTheme.InkSoft);
            if (b.Type == (int)BuildKind.Shrine)
                Note($"Reaches {World.ShrineReachAt(b.Level)} plots round it: houses +{World.ShrineHappiness(b.Level)} happiness, "
                    + $"work buildings +{World.ShrineWork(b.Level)}% (the best shrine counts where they overlap).", UiTheme.InkSoft);
            // The blacksmith opens the forge card: on the blueprint tab while a slot waits
            // for a pick, otherwise on the next tab.
            if (b.Type == (int)BuildKind.Blacksmith)
                SheetButton(upgrade, world.NextSmithSlot(Me) >= 0 ? "Blacksmith (pick!)" : "Blacksmith",
                    "hammer", ButtonStyle.Gold, () =>
                { CloseSheet(); forgeTab = world.NextSmithSlot(Me) >= 0 ? 0 : 1; OpenForgeCard(); }, 104f);
            // Demolish comes last in the action row.
            DemolishButton(upgrade, c, b, def);
        }

        // What the Drill Ground trains: how far units train, the queue with a cancel on
        // each order, and a train button for each hero at home.
        void DrillSection()
        {
            // The section is empty for a player without a realm, and a Drill Ground at level 0
            // gets only a note.
            Realm r = world.RealmOf(Me);
            if (r == null) return;
            int drill = world.DrillLevel(Me);
            int trainTo = world.MaxUnitLevel(Me);
            int cap = world.DrillQueueMax(Me);
            if (drill == 0)
            {
                Note("The Drill Ground trains units when it is built.", UiTheme.InkSoft);
                return;
            }
            // Below unit level 10, the note names the Drill Ground level for the next unit level,
            // min(20, 2 × (trainTo+1)). Training to 4 gives level 5 at Drill Ground level 10.
            Note($"<b>Units train to level {trainTo}</b>"
                + (trainTo < 10
                    ? $" ({trainTo + 1} at Drill Ground level {UnityEngine.Mathf.Min(20, 2 * (trainTo + 1))})" : "")
                + $"  ·  <b>queue</b> {r.DrillQueue.Count}/{cap}  ·  a level costs food and time, and Books from level 4",
                UiTheme.Ink);
            // The queue, each order with its own cancel, which pays its price back.
            for (int i = 0; i < r.DrillQueue.Count; i++)
            {
                // Each row's cancel closes over its own index: a loop variable inside an
                // action otherwise reads as the last row
                int at = i;
                DrillOrder o = r.DrillQueue[i];
                // The order's troop may no longer exist, and then it is named generically.
                WorldArmy army = world.Armies.Find(a => a.Id == o.Army);
                // A basic unit's first order turns it into a job unit at level 1, so its text
                // names both the kind and the job.
                bool basic = o.Unit >= 0 && o.Level == 0 && Jobs.IsBasic(o.Kind);
                // A negative unit index marks a hero order; its text uses the hero's label when
                // the troop still has one.
                string what = o.Unit < 0
                    ? $"{(army?.Hero != null ? HeroLabel(army.Hero) : "a hero")} -> Lv.{o.Level + 1}"
                    : basic ? $"{PawnTable.Get(o.Kind, 0)?.Name} -> {PawnTable.Get(o.Job, 1)?.Name} Lv.1"
                    : $"{PawnTable.Get(o.Kind, UnityEngine.Mathf.Max(0, o.Level))?.Name} Lv.{o.Level} -> {o.Level + 1}";
                // A troop is away when it is marching, in a battle, or standing anywhere other
                // than the capital.
                bool abroad = army != null && (army.Marching || army.BattleId != 0 || army.Cell != world.Players[Me].Capital);
                // Only the head of the queue counts down, and only while its troop is home. Its
                // seconds round up and never go below 0.
                string when = i > 0 ? "waiting"
                    : abroad ? "waits for its troop to come home"
                    : $"{UnityEngine.Mathf.Max(0f, (float)((r.DrillReadyMs - world.TimeMs + 999) / 1000))} s to go";
                RectTransform row = Row(8f);
                SheetLabel(row, what + "  ·  " + (army != null ? ArmyName(army) : "a troop")
                    + "  ·  " + when, 22f, i == 0 ? UiTheme.You : UiTheme.InkSoft);
                // Calling off sends this row's index; the redraw afterwards renumbers the
                // remaining rows.
                SheetButton(row, "Call off", null, ButtonStyle.Secondary, () =>
                {
                    string err = WorldSession.Do(new Command { Kind = CommandKind.CancelDrill, A = at });
                    Say(err == null ? "Called off, its price back" : "Can't: " + err,
                        err == null ? UiTheme.You : UiTheme.Bad);
                    RebuildSheet();
                }, 52f);
            }
            if (r.DrillQueue.Count == 0)
                Note("Nobody is training. Queue units from their troop's card (Armies, then a unit).",
                    UiTheme.InkSoft);
            // Heroes at home and not yet queued get a train button here.
            if (World.DrillDiscount(drill) > 0)
                Note($"Drill Ground level {drill}: training takes {World.DrillDiscount(drill)}% less time.", UiTheme.InkSoft);
            // Heroes whose troops are away do not get a train button here.
            foreach (WorldArmy a in world.Armies)
            {
                // Only the player's own troops with a hero, and only while they are at home.
                if (a.Owner != Me || a.Hero == null || !world.AtHome(a)) continue;
                int lvl = Ixtera.Sim.HeroKit.LevelFor(a.Hero.Xp);
                // Heroes already at the top level are skipped, as are those that already have a
                // hero order (unit −1) in the queue.
                if (lvl >= HeroKit.MaxLevel || world.DrillOrderOf(Me, a.Id, -1) >= 0) continue;
                // The price for the hero's current level gives the food and gold shown on the
                // button.
                int[] cost = World.TrainCost(lvl);
                WorldArmy army = a;
                RectTransform erow = Row(10f);
                UiButton trainButton = SheetButton(erow, $"Train {HeroLabel(a.Hero)} to level {lvl + 1} · {cost[Res.Food]} food, {cost[Res.Gold]} gold, "
                    + $"{world.HeroTrainSeconds(Me, lvl)} s", "helmet", ButtonStyle.Primary, () =>
                    {
                        string err = WorldSession.Do(new Command
                            { Kind = CommandKind.TrainHero, A = army.Id });
                        Say(err == null ? "The hero is in the Drill Ground's queue" : "Can't: " + err,
                            err == null ? UiTheme.Good : UiTheme.Bad);
                        RebuildSheet();
                    }, 60f);
                // The button stays but is disabled with its reason when the hero cannot train now.
                string why = world.CanTrainHero(Me, a);
                trainButton.Interactable = why == null; trainButton.Why = why;
            }
            Note("Jobs are picked in the Barracks' job slots, and recruited there at level 1.", UiTheme.InkSoft);
        }

        // A building's upgrade rows: what this level gives, what the next one gives, a
        // warning when it lacks workers, then the upgrade button with what it costs.
        RectTransform UpgradeRows(int c, Building b, BuildingDef d)
        {
            // The staff note uses the current level's worker need. A level that needs no workers
            // shows none.
            string staff = d.Workers[b.Level - 1] > 0 ? $"  ·  workers {b.Staff}/{d.Workers[b.Level - 1]}" : "";
            Note($"<b>{d.Name}</b> level {b.Level}: {Gives(d, b.Level)}{staff}", null);
            if (b.Level < d.MaxLevel)
                Note($"Level {b.Level + 1}: {Gives(d, b.Level + 1)}", UiTheme.You);
            // Short of workers: say so.
            if (d.Workers[b.Level - 1] > 0 && b.Staff < d.Workers[b.Level - 1])
                Note("Not enough villagers to work it: build houses, keep them happy.", UiTheme.Warn);
            // The action row always exists, even at max level, so the caller can add its own
            // buttons to it.
            RectTransform actions = Row(14f);
            if (b.Level < d.MaxLevel)
            {
                string why = world.CanUpgrade(Me, c);
                UiButton up = SheetButton(actions, $"Upgrade to {b.Level + 1}", "hammer",
                    ButtonStyle.Go, () =>
                    {
                        // Whether the upgrade would wait is read before the command runs, so the
                        // message matches the queue at tap time.
                        bool waits = world.WouldWait(Me, b.Type);
                        string err = WorldSession.Do(new Command
                            { Kind = CommandKind.Upgrade, A = c });
                        Say(err != null ? "Can't upgrade: " + err
                            : waits ? $"Your builders are busy: the {d.Name}'s upgrade waits in the queue"
                            : $"{d.Name} upgrading", err == null ? UiTheme.You : UiTheme.Bad);
                        RebuildSheet();
                    }, 104f);
                // The reason is fixed when the sheet is drawn. A disabled button keeps it to show
                // why.
                up.Interactable = why == null; up.Why = why;
                // Both the button and the row show the price of the next level.
                up.Cost = world.CostOf(b.Type, b.Level + 1);
                CostRow(actions, world.CostOf(b.Type, b.Level + 1));
            }
            // The row is returned so BuildingSection can add the window, forge and demolish
            // buttons beside the upgrade.
            return actions;
        }
    }
}
