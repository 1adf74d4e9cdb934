/*
 * Draws the body of the Capital (Hall) popup for the local player's own realm. Each draw reads the
 * world and player from Pk.W and Pk.Me, then lays out a header, a strip for the current upgrade,
 * next level or era move, a row of tab and shortcut buttons, and one of four tab pages. The static
 * tab index picks the page, and it is shared by every draw. Player actions go out as Commands
 * through p.Do, and tab clicks call p.Redraw. Shortcut and building taps fall back to a toast
 * unless the view has set OnShortcut or OnOpenCell.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Ixtera.View {
    /// The Capital window: the realm's level, era, and how it is run; a minute's income; who
    /// lives in it and how happy they are; the limits its level allows; and the buildings of
    /// the whole realm.
    public static class CapitalPopup {
        /// <summary>
        /// Layout in popup units. W is the content width. PX, PY, PW and PH frame the active tab's
        /// page. X is the side margin, and IW = 1560 - 2·56 = 1448 is the inner width that the tab
        /// pages share.
        /// </summary>
        const float W = 1560, PX = 30, PY = 290, PW = 1500, PH = 620, X = 56, IW = W - 2 * X;

        /// Set by the view: the shortcut buttons need root navigation the view owns.
        public static Action<string> OnShortcut;
        /// Opens a building the Capital window listed, by its plot.
        public static Action<int> OnOpenCell;

        /// <summary>
        /// Hooks Draw in as the popup body for the Hall building type, so opening a Hall plot
        /// renders this window.
        /// </summary>
        public static void Register() { BuildingPopups.Register(World.Hall, Draw); }

        /// <summary>
        /// Static, so the chosen tab survives p.Redraw and later openings of the window. Draw
        /// treats any value other than 0, 1 or 2 as the Buildings tab.
        /// </summary>
        static int tab;                                      // 0 realm, 1 people, 2 limits, 3 buildings

        static void Draw(Popup p, int cell) {
            World w = Pk.W;
            var b = p.Box;
            int me = Pk.Me;
            Realm r = w.RealmOf(me);
            // cap is -1 when Me is outside the Players list. The guard below then also covers a
            // player whose Capital is negative. In either case only the placeholder text is drawn,
            // and nothing after this point runs.
            int cap = me >= 0 && me < w.Players.Count ? w.Players[me].Capital : -1;
            if (r == null || cap < 0) {
                p.SetTitle("Capital");
                Pk.Text(b, "Found your village first.", 0, 400, W, 60, 32, Pk.Soft, TextAlignmentOptions.Center);
                return;
            }
            // The title, header and strip are drawn before the tabs. Strip reads w.Buildings[cap],
            // so it depends on the guard above.
            p.SetTitle($"Capital Lv.{r.HallLevel}");
            Header(p, r, cap);
            Strip(p, r, cap);
            string[] tabs = { "Realm", "People", "Limits", "Buildings" };
            for (int i = 0; i < tabs.Length; i++) {
                // Copies i into t so each lambda captures its own tab number. Capturing the loop
                // variable would leave every button set to 4 after the loop ends.
                int t = i;
                // Tab buttons sit 176 apart from x=40: Realm at 40, People at 216, Limits at 392,
                // Buildings at 568. The active tab is orange.
                Pk.Button(b, tab == i ? "Button_02_Orange" : "Button_02_Brown", tabs[i],
                          40 + i * 176, 226, 168, 56f, () => { tab = t; p.Redraw(); }, size: 24);
            }
            // Shortcuts to the places the realm is run from.
            (string name, string key)[] shortcuts =
                { ("Research", "research"), ("Castle Door", "door"), ("Market", "market"), ("Admin Duty", "duty") };
            // The four shortcuts are right-aligned at 186 spacing. For i=0, x = 1520 − 4·186 + 6 =
            // 782. For i=3, x = 1340, so the last 180-wide button ends at 1520.
            for (int i = 0; i < shortcuts.Length; i++) {
                string key = shortcuts[i].key;
                // Research is greyed out below era 2, and its tooltip names the era it opens in.
                // The other shortcuts are never gated here.
                bool gated = key == "research" && r.Era < 2;
                Pk.Button(b, "Button_02_Yellow", shortcuts[i].name, 1520 - (4 - i) * 186 + 6, 226, 180, 56f,
                          () => Shortcut(p, key), disabled: gated,
                          tip: gated ? "Research opens in the " + World.EraNames[2] : null, size: 21);
            }
            // The common page frame is drawn before the tab contents, so each tab draws on top of
            // it.
            Pk.Piece(b, "BasicFrame_Rectangle_04_Border_Beige", PX, PY, PW, PH);       // the page the active tab fills
            if      (tab == 0) RealmTab(p, r);
            else if (tab == 1) PeopleTab(p, r);
            else if (tab == 2) LimitsTab(p, r);
            else               BuildingsTab(p, r);
        }

        /// <summary>
        /// For "market" this first tries to open one of the player's own Market buildings in its
        /// own popup, and stops at the first one that opens. Any other key, or no market that
        /// opens, closes this popup and passes the key to the view's OnShortcut. If the view never
        /// set OnShortcut, only a toast shows and the popup stays open.
        /// </summary>
        static void Shortcut(Popup p, string key) {
            if (key == "market" && Pk.W != null)
                foreach (int c in Pk.W.OwnedCells(Pk.Me))
                    if (Pk.W.Buildings[c].Type == Ixtera.Sim.World.Market && BuildingPopups.Open(c)) return;
            if (OnShortcut == null) { p.Toast("Open it from the map"); return; }
            p.Close();
            OnShortcut(key);
        }

        static void Header(Popup p, Realm r, int cap) {
            World w = Pk.W;
            var b = p.Box;
            BuildingDef castle = World.DefOf(World.Hall);
            // Falls back to the "castle" image when the Hall has no definition. The guide button
            // below is drawn only when a definition exists.
            Pk.Img(b, castle?.Icon ?? "castle", 44, 22, 96, 96);
            Pk.Text(b, $"Lv.{r.HallLevel}", 160, 24, 160, 64, 46, Pk.Blue, TextAlignmentOptions.Left, bold: true);
            if (castle != null)
                Pk.IconButton(b, "Button_01_Blue", "info", 320, 28, 56f, 56f, () => BuildingPopups.Guide(p, castle, r.HallLevel), "Capital guide: all 20 levels");
            // A right-aligned horizontal stack of the four base resources. childForceExpandWidth
            // is turned off so each icon and number keeps the size Ui.Size gives it, instead of
            // being stretched across the 600-wide row.
            var have = Gui.TopLeft(Ui.Rect(b, "Have"), 900, 30f, 600, 56f);
            Ui.HStack(have, 10, 0, TextAnchor.MiddleRight);
            have.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
            foreach (int i in new[] { Res.Food, Res.Wood, Res.Stone, Res.Gold }) {
                Ui.Size(Gui.Picture(have, WorldView.CostIconOf(i), 40), 40, 40, -1);
                // Amounts are set to NoWrap and then sized to their own preferredWidth plus 12, so
                // a long number such as "1,250,000" stays on one line and pushes its neighbours
                // along.
                var amtNoWrap = Gui.Text(have, r.Amount(i).ToString("N0"), 32, Pk.Ink);
                amtNoWrap.textWrappingMode = TextWrappingModes.NoWrap;
                Ui.Size(amtNoWrap, amtNoWrap.preferredWidth + 12, 56f, -1);
            }
            // These loops walk down and up from the current level while StageOf stays the same,
            // which finds the level range of the current stage. With the stages listed on the
            // Limits tab (Town 4-6), level 5 gives stageFirst 4 and stageLast 6. The loops are
            // bounded by 1 and HallTop.
            int stageFirst = r.HallLevel;
            while (stageFirst > 1 && World.StageOf(stageFirst - 1) == World.StageOf(r.HallLevel)) stageFirst--;
            int stageLast = r.HallLevel;
            while (stageLast < World.HallTop && World.StageOf(stageLast + 1) == World.StageOf(r.HallLevel)) stageLast++;
            // Indexing Players by Pk.Me relies on Draw's earlier check that Me is within the list.
            Pk.Text(b, $"{Pk.C("#2F6FD0", "Your capital")}  ·  <b>{World.StageName(r.HallLevel)}</b> (Lv.{stageFirst}-{stageLast})  ·  {World.EraNames[r.Era]}" +
                   $"  ·  {w.Players[Pk.Me].Tiles} plots  ·  the heart of your realm: it can never be demolished",
                160, 84, 1360, 36, 24, Pk.Soft, TextAlignmentOptions.Left);
        }

        /// What the Capital offers: the upgrade under way, the next level and what it brings,
        /// or the move to the next era.
        static void Strip(Popup p, Realm r, int cap) {
            World w = Pk.W;
            var b = p.Box;
            int me = Pk.Me;
            Building capital = w.Buildings[cap];
            Pk.Piece(b, "BasicFrame_Rectangle_04_Border_Beige", 40, 130, 1480, 84);
            // An upgrade is under way while the capital's ReadyMs lies ahead of the world clock.
            // During that time capital.Level already holds the target level, which is why the text
            // says "Going up to Lv.{capital.Level}".
            if (capital.ReadyMs > w.TimeMs) {
                long total = w.HallUpgradeMs(me, capital.Level), left = capital.ReadyMs - w.TimeMs;
                Pk.Text(b, $"<b>Going up to Lv.{capital.Level}</b>  ·  one builder at work", 66, 136, 600, 36, 25, align: TextAlignmentOptions.Left);
                Pk.Text(b, "Cancel pays everything back", 66, 172, 600, 32, 20, Pk.Soft, TextAlignmentOptions.Left);
                // The fill is 1 − left/total, clamped. For example, total 60,000 ms with 15,000 ms
                // left gives 0.75. A zero total shows a full bar instead of dividing by zero.
                Pk.Bar(b, "Slider_01_Green", 640, 154, 520, 34, total > 0 ? 1 - Mathf.Clamp01((float)left / total) : 1, Pk.Clock(left));
                // The Can* checks here return null when the action is allowed and a reason string
                // otherwise. The same string both disables the button and becomes its tooltip.
                string cancelBad = w.CanCancelHall(me);
                Pk.Button(b, "Button_02_Brown", "Cancel", 1260, 142, 240, 62, () =>
                    p.Do(new Command { Kind = CommandKind.CancelHall }, "Upgrade cancelled  ·  everything paid back"), disabled: cancelBad != null, tip: cancelBad);
            } else if (!Growing(w, r)) {
                EraStrip(p, r);
            } else {
                // The list keeps only the values that rise from this level to the next, and
                // storage is always listed. The per-level arrays are indexed by next, which
                // Growing keeps at or below HallTop.
                int next = r.HallLevel + 1;
                var did = new List<string>();
                if (World.StageOf(next) != World.StageOf(r.HallLevel)) did.Add("<b>" + Pk.C("#C25A1C", "becomes a " + World.StageName(next)) + "</b>");
                if (World.TroopsByHall[next] > World.TroopsByHall[r.HallLevel]) did.Add($"troops {World.TroopsByHall[r.HallLevel]}→<b>{World.TroopsByHall[next]}</b>");
                if (World.HouseCap(next) > World.HouseCap(r.HallLevel)) did.Add($"houses {World.HouseCap(r.HallLevel)}→<b>{World.HouseCap(next)}</b>");
                if (World.FieldCap(next) > World.FieldCap(r.HallLevel)) did.Add($"farms, camps, quarries {World.FieldCap(r.HallLevel)}→<b>{World.FieldCap(next)}</b>");
                if (World.HallBuilders[next] > World.HallBuilders[r.HallLevel]) did.Add($"builders {World.HallBuilders[r.HallLevel]}→<b>{World.HallBuilders[next]}</b>");
                did.Add($"storage <b>{World.HallStorage[next]:N0}</b>");
                // Reaching CastleLevel gets its own highlighted entry, because the castle spreads
                // over the surrounding plots.
                if (next == World.CastleLevel) did.Add("<b>" + Pk.C("#C25A1C", "a castle over 7 plots") + "</b>");
                Pk.Text(b, $"<b>Next: Lv.{next}</b>  ·  {string.Join("  ·  ", did)}", 66, 134, 1150, 40, 23, align: TextAlignmentOptions.Left);
                // The population needed for the next level shows green when met and red when not,
                // with the current population in brackets.
                bool popOk = r.Population >= World.HallPopulation[next];
                var need = Pk.Text(b, $"needs <b>{Pk.C(popOk ? "#2E8B2E" : "#C83A3A", World.HallPopulation[next] + " villagers")}</b> ({r.Population})  ·", 66, 172, 520, 36, 22, align: TextAlignmentOptions.Left);
                // The label is shrunk to its text width, capped at 520, so the cost row starts
                // just after it. A preferred width of 300 gives needW 312, which puts the cost at
                // x 378.
                float needW = Mathf.Min(520, need.preferredWidth + 12);
                Gui.TopLeft(need.rectTransform, 66, 172, needW, 36);
                Pk.Cost(b, w.CostOf(World.Hall, next), 66 + needW, 172, 36, 22, r, ms: w.HallUpgradeMs(me, next));
                string bad = w.CanUpgrade(me, cap);
                // The Upgrade button is enabled only when CanUpgrade returns null. Its click
                // handler is the only place the castle confirmation can be triggered.
                Pk.Button(b, "Button_02_Green", "Upgrade", 1260, 142, 240, 62, () => {
                    // At Lv.10 the capital becomes a castle over the six plots round it: ask
                    // first when something stands on them.
                    if (next == World.CastleLevel && Pk.W.CastleClears(Pk.Me).Count > 0) { Castle(p, cap); return; }
                    // Below the castle level, or when the six plots are already clear, the upgrade
                    // is sent straight away with no confirmation.
                    Grow(p, next);
                }, disabled: bad != null, tip: bad);
            }
        }

        /// True while the strip offers the next level; false at the top level, or once a
        /// castle can move on to the next era.
        static bool Growing(World w, Realm r)
            => r.HallLevel < World.HallTop && (World.StageOf(r.HallLevel) < 4 || w.CanAdvance(Pk.Me) != null);

        /// <summary>
        /// Targets the capital cell read again from the world at click time. Castle's confirm
        /// button also calls this, with CastleLevel.
        /// </summary>
        static void Grow(Popup p, int next)
            => p.Do(new Command { Kind = CommandKind.Upgrade, A = Pk.W.Players[Pk.Me].Capital },
                    $"The Capital is going up to Lv.{next} ({World.StageName(next)})");

        /// The era ahead, with its button; or the top level when the era can't be moved on yet.
        static void EraStrip(Popup p, Realm r) {
            World w = Pk.W;
            var b = p.Box;
            if (r.Launched) {
                Pk.Text(b, "<b>The colony ship has left</b>  ·  your people sail for a new world.", 66, 152, 1200, 44, 26, align: TextAlignmentOptions.Left);
                return;
            }
            string bad = w.CanAdvance(Pk.Me);
            // At the top level with advancing still blocked, this shows a summary of the final
            // limits, and no button is drawn.
            if (r.HallLevel >= World.HallTop && bad != null) {
                Pk.Text(b, $"<b>Top level</b>  ·  {World.TroopsByHall[r.HallLevel]} troops  ·  {World.HouseCap(r.HallLevel)} houses  ·  storage {w.StorageOf(r):N0}  ·  see the Realm tab for the next era",
                    66, 152, 1300, 44, 24, align: TextAlignmentOptions.Left);
                return;
            }
            // When Era has reached Eras there is no next era name to show, so the text and button
            // switch to the launch wording. EraNames[r.Era + 1] is read only when last is false.
            bool last = r.Era >= World.Eras;
            Pk.Text(b, last ? "<b>The last voyage</b>: the colony ship is ready" : "<b>On to the " + World.EraNames[r.Era + 1] + "</b>: everything it needs is done",
                66, 152, 1100, 44, 26, align: TextAlignmentOptions.Left);
            Pk.Button(b, "Button_02_Green", last ? "Launch" : "Move on", 1260, 142, 240, 62, () => Advance(p), disabled: bad != null, tip: bad);
        }

        static void Advance(Popup p) {
            // Reads the era when the button is clicked rather than when it was drawn, so the toast
            // names the era that follows the current one.
            int era = Pk.W.RealmOf(Pk.Me).Era;
            p.Do(new Command { Kind = CommandKind.Advance },
                 era < World.Eras ? "The " + World.EraNames[era + 1] + " begins! New buildings, research and soldiers." : "The colony ship lifts off for a new world!");
        }

        /// Lv.9 to 10: the castle takes over the six plots round the capital; this asks before
        /// what stands on them is demolished.
        static void Castle(Popup p, int cap) {
            // The modal body is built inside the callback. Pk.W is read again there rather than
            // captured from the caller.
            p.Modal(980, 600, 240, "The castle needs its ground", box => {
                World w = Pk.W;
                Pk.Text(box, $"At Lv.{World.CastleLevel} your capital becomes a <b>castle over the six plots round it</b>." +
                    $" What stands on them is <b>{Pk.C("#C83A3A", "demolished")}</b>, and nothing can be built there after:",
                    44, 70, 892, 80, 24, Pk.Ink, align: TextAlignmentOptions.TopLeft, wrap: true);
                float cw = 446;
                // Lists the six neighbours of the capital cell in a two-column, three-row grid.
                // For k=3, px = 44 + 446 = 490 and py = 170 + 64 = 234.
                for (int k = 0; k < 6; k++) {
                    int nc = w.Map.Neighbor(cap, k);
                    float px = 44 + (k % 2) * cw, py = 170 + (k / 2) * 64;
                    Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", px, py, cw - 12, 56);
                    // A negative neighbour index means the direction runs off the map. A building
                    // Type of 0 marks an empty plot. Any other type is named in red with its
                    // level.
                    string what = nc < 0 ? Pk.C("#8B5C45", "off the map")
                        : $"({w.Map.Col(nc)}, {w.Map.Row(nc)}): " + (w.Buildings[nc].Type == 0 ? Pk.C("#8B5C45", "empty")
                        : "<b>" + Pk.C("#C83A3A", $"{World.DefOf(w.Buildings[nc].Type)?.Name} Lv.{w.Buildings[nc].Level}") + "</b>");
                    Pk.Text(box, what, px + 16, py + 10, cw - 40, 36, 22);
                }
                Pk.Text(box, $"<b>This can't be undone.</b>", 44, 380, 892, 36, 24, Pk.Red);
                Pk.Text(box, "Their workers go back to the free villagers; a demolished farm, house, camp or quarry no longer counts in your limits.",
                    44, 418, 892, 60, 20, Pk.Soft, TextAlignmentOptions.TopLeft, wrap: true);
                Pk.Button(box, "Button_02_Brown", "Cancel", 40, 490, 240, 72, p.CloseModal, size: 28);
                // The modal is closed before the upgrade command is sent. The level passed is
                // CastleLevel, the same value as next in Strip.
                Pk.Button(box, "Button_02_Red", $"Upgrade and demolish them", 480, 490, 460, 72, () => { p.CloseModal(); Grow(p, World.CastleLevel); }, size: 24);
            });
        }

        /// The realm at a glance: a minute's income, the realm's numbers, and what the next
        /// era asks, with the button to move on.
        static void RealmTab(Popup p, Realm r) {
            World w = Pk.W;
            var b = p.Box;
            int me = Pk.Me;
            // A store that is full throws away what comes in over it: point that out where the
            // income is counted.
            int cap = w.StorageOf(r);
            // StorageOf(r) is one limit that applies to each resource separately. Every income
            // card compares its own amount against it.
            Pk.Text(b, "A minute's income " + Pk.C("#8B5C45", $"·  what comes in, what villagers and soldiers use  ·  storage {cap:N0} each"),
                X, 302, IW, 40, 26);
            // Just the resources the realm's era has opened.
            var show = new List<int>();
            // Only resources whose FromEra is at or below the realm's era are shown, so the card
            // count grows as eras open.
            for (int i = 0; i < Res.Count; i++) if (Res.FromEra[i] <= r.Era) show.Add(i);
            bool anyFull = false;
            // Up to seven cards go in one row of fixed width: (1448 − 6·14)/7 ≈ 194.9 each. With
            // fewer than seven cards, the row is left-aligned at that same width.
            if (show.Count <= 7) {                          // one row up to seven
                float cw = (IW - 6f * 14) / 7;
                for (int n = 0; n < show.Count; n++) {
                    int i = show[n];
                    float cx = X + n * (cw + 14f), cy = 346;
                    int net = r.Income[i] - r.Upkeep[i];
                    int amt = r.Amount(i);
                    // anyFull becomes true when any shown resource is at or over storage. The
                    // warning below uses it.
                    if (amt >= cap) anyFull = true;
                    Pk.Piece(b, "BasicFrame_Rectangle_04_Border_Ivory", cx, cy, cw, 200);
                    Pk.Img(b, WorldView.CostIconOf(i), cx + (cw - 64) / 2, cy + 8, 64, 64);
                    Pk.Text(b, (net >= 0 ? "+" : "") + net, cx, cy + 74, cw, 44, 36, net >= 0 ? Pk.Green : Pk.Red, align: TextAlignmentOptions.Center, bold: true);
                    Pk.Text(b, $"in {r.Income[i]}" + (r.Upkeep[i] > 0 ? $"  ·  out {r.Upkeep[i]}" : ""), cx, cy + 118, cw, 28, 18, Pk.Soft, TextAlignmentOptions.Center);
                    // The bar turns red once the amount reaches storage. The label is clamped to
                    // storage, and a storage of 0 gives an empty bar.
                    Pk.Bar(b, amt >= cap ? "Slider_01_Red" : "Slider_01_Green", cx + 12, cy + 152, cw - 24, 30,
                           cap > 0 ? (float)amt / cap : 0, $"{Mathf.Min(amt, cap):N0}");
                }
            } else {                                        // more than seven, in two rows
                // With more than seven cards, each row holds half the cards, rounded up. Nine
                // resources give perRow 5, so five cards go on top and four below, each (1448 −
                // 4·14)/5 = 278.4 wide.
                int perRow = (show.Count + 1) / 2;
                float cw = (IW - (perRow - 1) * 14) / perRow;
                for (int n = 0; n < show.Count; n++) {
                    int i = show[n];
                    float cx = X + (n % perRow) * (cw + 14), cy = 346 + (n / perRow) * 110;
                    int net = r.Income[i] - r.Upkeep[i];
                    int amt = r.Amount(i);
                    if (amt >= cap) anyFull = true;
                    Pk.Piece(b, "BasicFrame_Rectangle_04_Border_Ivory", cx, cy, cw, 100);
                    Pk.Img(b, WorldView.CostIconOf(i), cx + 8, cy + 6, 46, 46);
                    Pk.Text(b, (net >= 0 ? "+" : "") + net, cx + 60, cy + 4, cw - 66, 32, 28, net >= 0 ? Pk.Green : Pk.Red, bold: true);
                    Pk.Text(b, $"in {r.Income[i]}" + (r.Upkeep[i] > 0 ? $" · out {r.Upkeep[i]}" : ""), cx + 60, cy + 34, cw - 66, 22, 16, Pk.Soft);
                    Pk.Bar(b, amt >= cap ? "Slider_01_Red" : "Slider_01_Green", cx + 8, cy + 60, cw - 16, 30,
                           cap > 0 ? (float)amt / cap : 0, $"{Mathf.Min(amt, cap):N0}");
                }
            }
            WorldPlayer player = w.Players[me];
            Pk.Piece(b, "BasicFrame_Rectangle_04_Border_Ivory", X, 566, 700, 326);
            Pk.Text(b, "Your realm", 76, 576, 400, 34, 24, Pk.Orange);
            int troops = 0, soldiers = 0;
            // troops counts the armies this player owns. soldiers adds up the units in those
            // armies' Troops lists.
            foreach (WorldArmy ar in w.Armies) if (ar.Owner == me) { troops++; soldiers += ar.Troops.Count; }
            // The ruling family is counted inside Population, so it is taken out of the villager
            // figure. The figure is clamped at 0 in case Population is below the royal count.
            int rulers = World.Royals(r.HallLevel);
            string[,] rows = {
                { "Plots held", $"{player.Tiles}" },
                { "Villagers", $"{Mathf.Max(0, r.Population - rulers)} + {rulers} ruling family" },
                { "Happiness", $"{r.Happiness} / 100" },
                { "Troops", $"{troops} / {w.MaxArmiesOf(me)} ({soldiers} units)" },
                { "Taxes", $"{r.TaxRate}%  ·  {r.Income[Res.Gold]} gold a minute in all" },
                { "Builders", $"{w.BuildersAtWork(me)} / {w.Builders(me)} busy" }};
            for (int i = 0; i < rows.GetLength(0); i++) {
                Pk.Text(b, rows[i, 0], 76, 616 + i * 40, 260, 34, 22, align: TextAlignmentOptions.Left);
                Pk.Text(b, "<b>" + rows[i, 1] + "</b>", 336, 616 + i * 40, 400, 34, 22, align: TextAlignmentOptions.Left);
            }
            // Only one warning line is shown, picked in this order: starving, then a full store,
            // then no free housing.
            string flag = r.Starving ? "Your people are starving! Build farms, or keep fewer soldiers."
                        : anyFull ? "A store is full: what comes in over the storage is lost. A higher Capital stores more."
                        : r.Population >= r.Housing ? "No room for more villagers: build houses." : "";
            if (flag != "") Pk.Text(b, "<b>" + flag + "</b>", 76, 850, 660, 34, 20, Pk.Red, align: TextAlignmentOptions.Left);
            // The next era: what it asks, and moving on to it.
            float o = 780, ow = 724;
            Pk.Piece(b, "BasicFrame_Rectangle_04_Border_Ivory", o, 566, ow, 326);
            // After launch the era panel shows only the departure line, and nothing more is drawn
            // on this tab.
            if (r.Launched) {
                Pk.Text(b, "The colony ship has left: your people sail for a new world.", o + 20, 576, ow - 40, 34, 24, Pk.Orange);
                return;
            }
            int era = r.Era;
            // GreatWorkOf is indexed by the current era, including the final era, so it needs an
            // entry for every era up to Eras. A missing definition shows "great work".
            string starName = World.DefOf(World.GreatWorkOf[era])?.Name ?? "great work";
            bool starShown = w.GreatWorkStands(me, era);
            // The Launch and Move on buttons follow only CanAdvance. The done / not yet rows below
            // are display only and do not decide the button.
            string eraBad = w.CanAdvance(me);
            if (era >= World.Eras) {
                Pk.Text(b, "The last voyage", o + 20, 576, ow - 40, 34, 24, Pk.Orange);
                Pk.Text(b, Pk.C(starShown ? "#2E8B2E" : "#C83A3A", starName + " " + (starShown ? "ready" : "not built")),
                        o + 24, 618, ow - 48, 34, 22);
                Pk.Button(b, eraBad == null ? "Button_02_Green" : "Button_02_Gray", "Launch", o + ow - 260, 820, 230, 58,
                          () => Advance(p), disabled: eraBad != null, tip: eraBad, size: 24);
            } else {
                Pk.Text(b, "On to the " + World.EraNames[era + 1], o + 20, 576, ow - 40, 34, 24, Pk.Orange);
                // There are four requirement rows: the capital's stage (4 or above), the era's
                // great work, the era's villager count and the era's plot count. Each shows its
                // current value in brackets.
                var reqs = new List<(string text, bool ok)> {
                    ($"A Capital (Lv.{World.CastleLevel}+)", World.StageOf(r.HallLevel) >= 4),
                    ($"The {starName} built", starShown),
                    ($"{World.EraPopulationOf[era]} villagers ({r.Population})", r.Population >= World.EraPopulationOf[era]),
                    ($"{World.EraPlotsOf[era]} plots ({player.Tiles})", player.Tiles >= World.EraPlotsOf[era]) };
                for (int i = 0; i < reqs.Count; i++)
                    Pk.Text(b, "<b>" + Pk.C(reqs[i].ok ? "#2E8B2E" : "#C83A3A", reqs[i].ok ? "done" : "not yet") + "</b>   " + reqs[i].text, o + 24, 618 + i * 40, ow - 48, 34, 22);
                Pk.Text(b, "A new era opens new buildings, jobs and resources for the whole realm.", o + 24, 780, ow - 48, 30, 19, Pk.Soft);
                Pk.Button(b, eraBad == null ? "Button_02_Green" : "Button_02_Gray", "Move on", o + ow - 260, 820, 230, 58,
                          () => Advance(p), disabled: eraBad != null, tip: eraBad, size: 24);
            }
        }

        static void PeopleTab(Popup p, Realm r) {
            var b = p.Box;
            // The ruling family live in the Capital and don't work.
            int rulers = World.Royals(r.HallLevel);
            // The ruling family does not work. working is capped by both the non-royal population
            // and r.Workers, and free is the rest. Population 50, 4 royals and 40 workers give
            // working 40 and free 6.
            int workingPop = Mathf.Max(0, r.Population - rulers);
            int working = Mathf.Min(workingPop, r.Workers);
            int free = Mathf.Max(0, workingPop - working);
            Pk.Img(b, "UI_Social_Friends_01", X, 306, 84, 84);
            Pk.Text(b, $"{r.Population:N0}", 156, 300, 260, 70, 60, Pk.Ink, bold: true, align: TextAlignmentOptions.Left);
            Pk.Text(b, "people in your realm", 156, 366, 400, 30, 22, Pk.Soft, TextAlignmentOptions.Left);
            var rows = new (string name, int num, string c)[] {
                ("Working", working, "#2E8B2E"), ("Free (no job)", free, "#2F6FD0"),
                ("Ruling family", rulers, "#C25A1C"), ("Jobs open", Mathf.Max(0, r.Jobs - r.Workers), "#341B19") };
            for (int i = 0; i < rows.Length; i++) {
                Pk.Text(b, rows[i].name, 436, 300 + i * 30, 260, 28, 20, align: TextAlignmentOptions.Left);
                Pk.Text(b, "<b>" + Pk.C(rows[i].c, rows[i].num.ToString()) + "</b>", 676, 300 + i * 30, 80, 28, 20, Pk.Ink, TextAlignmentOptions.Right);
            }
            Pk.Text(b, "Room " + Pk.C("#8B5C45", "·  your houses and the Capital (the ruling family's)"), X, 458, 680, 32, 22);
            // A Housing of 0 shows a full bar instead of dividing by zero. The bar turns red once
            // population reaches housing.
            Pk.Bar(b, r.Population < r.Housing ? "Slider_01_Green" : "Slider_01_Red", X, 494, 680, 34,
                   r.Housing > 0 ? (float)r.Population / r.Housing : 1, $"{r.Population} / {r.Housing}");
            Pk.Text(b, "The ruling family " + Pk.C("#8B5C45", $"·  {rulers} live in the Capital (4 at Lv.1, 20 at Lv.20)  ·  they don't work"), X, 548, 700, 34, 22);
            // Royals are drawn ten to a row, 70 apart, with rows 84 apart. The first two get a
            // yellow frame and a crown, and the rest get blue frames.
            for (int i = 0; i < rulers; i++) {
                float cx = X + (i % 10) * 70, cy = 600 + (i / 10) * 84;
                Pk.Piece(b, i < 2 ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Blue", cx, cy, 62, 62);   // the first two reign
                Pk.Img(b, "UI_Social_Friends_01", cx + 9, cy + 9, 44, 44);
                if (i < 2) Pk.Img(b, "Economy_Crown_01_Gold", cx + 38, cy - 12, 30, 30);
            }
            // The next-level note goes below the last royal row. The row count is (rulers + 9)/10,
            // so 12 royals give 2 rows and y = 600 + 168 = 768.
            if (r.HallLevel < World.HallTop)
                Pk.Text(b, $"Lv.{r.HallLevel + 1}: {World.Royals(r.HallLevel + 1)} in the family", X, 600 + ((rulers + 9) / 10) * 84,
                        680, 30, 19, Pk.Soft);
            float rx = 800, rw = W - X - rx;
            int happy = r.Happiness;
            // The same thresholds colour the number and the bar: 60 and over is green, 40 to 59 is
            // orange or yellow, and under 40 is red.
            string hc = happy >= 60 ? "#2E8B2E" : happy >= 40 ? "#C25A1C" : "#C83A3A";
            // The trend is added only when HappinessTarget differs from the current happiness, to
            // say which way it is heading.
            string hTrend = r.HappinessTarget > happy ? $", rising to {r.HappinessTarget}"
                          : r.HappinessTarget < happy ? $", falling to {r.HappinessTarget}" : "";
            Pk.Text(b, $"Happiness <b>{Pk.C(hc, happy.ToString())}</b> / 100{hTrend}", rx, 302, rw, 40, 28);
            Pk.Bar(b, happy >= 60 ? "Slider_01_Green" : happy >= 40 ? "Slider_01_Yellow" : "Slider_01_Red",
                   rx, 346, rw, 34, happy / 100f,
                   happy >= 60 ? "happy: families move in" : happy >= 40 ? "content" : "uneasy: people leave");
            Pk.Piece(b, "BasicFrame_Rectangle_04_Border_Ivory", rx, 394, rw, 226);
            Pk.Text(b, "What moves them", rx + 18, 402, 400, 32, 22, Pk.Orange);
            // Shows at most five reasons, in the order HappinessWhy yields them. If it yields
            // none, the fallback line is shown.
            int rows2 = 0;
            foreach ((string why, int pts) in r.HappinessWhy) {
                if (rows2 >= 5) break;
                Pk.Text(b, why, rx + 18, 438 + rows2 * 34, rw - 160, 30, 20);
                Pk.Text(b, $"<b>{(pts > 0 ? "+" : "")}{pts}</b>", rx + rw - 130, 438 + rows2 * 34, 110, 30, 20, pts < 0 ? Pk.Red : Pk.Green, TextAlignmentOptions.Right);
                rows2++;
            }
            if (rows2 == 0) Pk.Text(b, "Content: nothing pleases or troubles them.", rx + 18, 438, rw - 36, 30, 20, Pk.Soft);
            Pk.Piece(b, "BasicFrame_Rectangle_04_Border_Ivory", rx, 636, rw, 256);
            Pk.Text(b, "Taxes", rx + 18, 644, 300, 36, 26, Pk.Orange);
            // The current rate is captured at draw time. Each button sends rate ± 5 as the new
            // tax. Minus is disabled at 0 and plus at 30, and both send a null toast message.
            int rate = r.TaxRate;
            Pk.Button(b, "Button_Minus", "", rx + 18, 690, 72, 72, () => p.Do(new Command { Kind = CommandKind.Tax, A = rate - 5 }, null), disabled: rate <= 0, tip: "taxes are already at nothing");
            Pk.Text(b, rate + "%", rx + 96, 690, 150, 72, 52, Pk.Ink, TextAlignmentOptions.Center, bold: true);
            Pk.Button(b, "Button_Plus",  "", rx + 252, 690, 72, 72, () => p.Do(new Command { Kind = CommandKind.Tax, A = rate + 5 }, null), disabled: rate >= 30, tip: "30% is the most");
            Pk.Text(b, "<b>" + Pk.C("#2E8B2E", $"{r.Income[Res.Gold]} gold") + "</b> a minute in all", 1150, 694, rw - 370, 34, 24);
            Pk.Text(b, "villagers × the rate, more from happy ones", 1150, 728, rw - 370, 30, 19, Pk.Soft);
            Pk.Text(b, "More gold, less happy villagers: each 1% above 10% costs 2 happiness. Below 40 people leave; above 50 families move in while there are houses.", rx + 18, 782, rw - 36, 100, 20, Pk.Soft, TextAlignmentOptions.TopLeft, wrap: true);
        }

        static void LimitsTab(Popup p, Realm r) {
            World w = Pk.W;
            var b = p.Box;
            // next is clamped to HallTop so that array lookups at next stay in range at the top
            // level. When maxed is true the next column is left blank.
            int me = Pk.Me, lvl = r.HallLevel, next = Mathf.Min(World.HallTop, lvl + 1);
            bool maxed = lvl >= World.HallTop;
            Pk.Text(b, "What your Capital's level allows " + Pk.C("#8B5C45", "·  a conquered capital's houses, farms, lumber camps and quarries add to these"), X, 302, IW, 40, 24);
            // These are the x positions and widths of the five columns: name, yours, this level's
            // limit, next level's limit, and note.
            float[] lx = { PX + 36, 536, 776, 1016, 1246 };
            float[] lw = { 460, 220, 220, 220, 230 };
            // The column heads: what you have, what this level allows, and the next level.
            string[] now = { "", "Yours", $"Lv.{lvl} allows", maxed ? "" : $"At Lv.{next}", "" };
            for (int i = 0; i < lx.Length; i++)
                Pk.Text(b, "<b>" + now[i] + "</b>", lx[i], PY + 58, lw[i], 32, 22, Pk.Orange);
            int troops = 0;
            foreach (WorldArmy ar in w.Armies) if (ar.Owner == me) troops++;
            int stores = 0;
            // stores is the largest amount held of any one resource. Because storage is a limit on
            // each resource, the fullest one is the one that matters.
            for (int i = 0; i < Res.Count; i++) stores = Mathf.Max(stores, r.Amount(i));
            // mult is how many times the realm's storage exceeds the base storage for this level,
            // using integer division, with Max(1) guarding against a zero base. Storage 30,000 on
            // a 10,000 base gives 3, so a next-level base of 15,000 is shown as 45,000.
            int mult = w.StorageOf(r) / Mathf.Max(1, Ixtera.Sim.World.HallStorage[lvl]);
            // Each row holds: what is held, this level's limit, the next level's limit and a note.
            // An atMax of -1 means the row has no next-level figure.
            var rows = new List<(string name, int have, int now, int atMax, string note)> {
                ("Troops (12 units each)", troops, w.MaxArmiesOf(me), World.TroopsByHall[next], "soldiers are recruited at the Barracks"),
                ("Horses (stabled, ridden, ordered)", w.HorsesHeld(me), w.HorseLimit(me), World.TroopsByHall[next] * 6, "troops × 6"),
                ("Houses", w.GroupCount(me, World.House), World.HouseCap(lvl), World.HouseCap(next), ConquestsNote(World.House, w, me)),
                ("People (room in houses)", r.Population, r.Housing, -1, "build houses for more"),
                ("Ruling family", World.Royals(lvl), World.Royals(lvl), World.Royals(next), "live in the Capital"),
                ("Farms (with Livestock Farms, Barns)", w.GroupCount(me, World.Farm), World.FieldCap(lvl), World.FieldCap(next), ConquestsNote(World.Farm, w, me)),
                ("Lumber camps (with Saw Mills)", w.GroupCount(me, World.LumberCamp), World.FieldCap(lvl), World.FieldCap(next), ConquestsNote(World.LumberCamp, w, me)),
                ("Quarries (Stone, Iron, Steel Works)", w.GroupCount(me, World.Quarry), World.FieldCap(lvl), World.FieldCap(next), ConquestsNote(World.Quarry, w, me)),
                ("Storage (each resource)", stores, w.StorageOf(r), Ixtera.Sim.World.HallStorage[next] * mult, "more is lost"),
                ("Builders (upgrades at once)", w.BuildersAtWork(me), w.Builders(me), World.HallBuilders[next], "") };
            for (int i = 0; i < rows.Count; i++) {
                var row = rows[i];
                float y = PY + 98 + i * 46;
                // A faint band behind every even row makes the wide table easier to read across.
                if (i % 2 == 0) Gui.TopLeft(Gui.Block(b, new Color(0.69f, 0.48f, 0.31f, 0.12f), "Band").rectTransform, X, y - 6, IW, 46);
                Pk.Text(b, row.name, lx[0], y, lw[0], 34, 22);
                // Yours turns red when it has reached the limit. Row 4, the ruling family, is left
                // out because its held and allowed values are always the same.
                Pk.Text(b, $"<b>{row.have:N0}</b>", lx[1], y, lw[1], 34, 22, row.have >= row.now && i != 4 ? Pk.Red : Pk.Ink, bold: true);
                Pk.Text(b, $"<b>{row.now:N0}</b>", lx[2], y, lw[2], 34, 22, Pk.Ink, bold: true);
                // The next-level value is shown only below the top level and when the row has one.
                // When it rises, it is green and shows the gain, for example "45,000 (+15,000)".
                if (!maxed && row.atMax >= 0)
                    Pk.Text(b, row.atMax > row.now ? "<b>" + Pk.C("#2E8B2E", $"{row.atMax:N0} (+{row.atMax - row.now:N0})") + "</b>" : $"<b>{row.atMax:N0}</b>",
                            lx[3], y, lw[3], 34, 22, Pk.Soft, bold: true);
                Pk.Text(b, row.note, lx[4], y, lw[4], 34, 18, Pk.Soft);
            }
            Pk.Text(b, Pk.C("#C83A3A", "Red") + ": full  ·  the Capital's stage opens buildings: Village (Lv.1-3), Town (4-6), City (7-9), Capital (10-20)",
                X, 862, IW, 30, 19, Pk.Soft);
        }

        /// <summary>
        /// Groups every plot the player owns by building type. The capital, empty plots and wall
        /// pieces are skipped. For each type it keeps a representative cell, the number of plots,
        /// the lowest and highest levels, and whether any of them is upgrading.
        /// </summary>
        static List<(int type, int rep, int count, int lv, int lvHi, bool busy)> RealmBuildings(World w, int me) {
            var by = new Dictionary<int, (int rep, int count, int lv, int lvHi, bool busy)>();
            int cap = w.Players[me].Capital;
            for (int c = 0; c < w.Owner.Length; c++) {
                if (w.Owner[c] != me || c == cap) continue;
                Building b = w.Buildings[c];
                if (b.Type == 0 || World.IsWallPiece(b.Type)) continue;
                bool busy = b.ReadyMs > w.TimeMs;
                // The representative becomes a cell only when its level is strictly above the best
                // so far. So among equal top levels, the cell found first in the scan is kept.
                if (by.TryGetValue(b.Type, out var cur))
                    by[b.Type] = (b.Level > cur.lvHi ? c : cur.rep, cur.count + 1,
                                  Mathf.Min(cur.lv, b.Level), Mathf.Max(cur.lvHi, b.Level), cur.busy || busy);
                else by[b.Type] = (c, 1, b.Level, b.Level, busy);
            }
            var list = new List<(int type, int rep, int count, int lv, int lvHi, bool busy)>();
            foreach (var kv in by) list.Add((kv.Key, kv.Value.rep, kv.Value.count, kv.Value.lv, kv.Value.lvHi, kv.Value.busy));
            // The special buildings first, then those outside the limit groups, then the rest; by type within each.
            list.Sort((a, b) => Rank(a.type) == Rank(b.type) ? a.type.CompareTo(b.type) : Rank(a.type).CompareTo(Rank(b.type)));
            return list;
        }
        /// <summary>
        /// Rank 0 goes to the special types, the Market and Walls. Rank 1 goes to types in no limit
        /// group. Everything else gets rank 2.
        /// </summary>
        static int Rank(int t) => World.IsSpecialTwo(t) || t == World.Market || t == World.Walls ? 0 : World.LimitGroup(t) == 0 ? 1 : 2;

        /// <summary>
        /// Returns the short activity line for a building card, or an empty string, which means no
        /// line is drawn. The Barn always returns text and shows its horse count when nothing is
        /// breeding.
        /// </summary>
        static string BusyWith(World w, int type, Realm r, int me) {
            switch (type) {
                case World.Barracks:      return r.RecruitOrders.Count > 0 ? $"{r.RecruitOrders.Count} recruit orders" : "";
                case World.Blacksmith:    return r.ForgeJobs.Count > 0 ? $"forging {r.ForgeJobs.Count}" : "";
                case World.Barn:       return r.BreedOrders > 0 ? $"breeding {r.BreedOrders}" : $"{r.Horses} horses";
                // Counts every transit in the world that belongs to this player.
                case World.Market:        int caravans = w.Transits.FindAll(t => t.Owner == me).Count;
                                          return caravans > 0 ? $"{caravans} caravans out" : "";
                default:                  return "";
            }
        }

        static void BuildingsTab(Popup p, Realm r) {
            World w = Pk.W;
            var b = p.Box;
            int me = Pk.Me;
            var byType = RealmBuildings(w, me);          // type -> (a rep cell, plots, level low/high, busy)
            Pk.Text(b, "Your buildings " + Pk.C("#8B5C45", $"·  tap one to open its window (the same as tapping it on the map, or inside the capital)  ·  builders {w.BuildersAtWork(me)} / {w.Builders(me)} busy"),
                X, 302, IW, 40, 24);
            if (byType.Count == 0) { Pk.Text(b, "Nothing built yet: tap one of your plots on the map to build.", X, 360, IW, 36, 24, Pk.Soft); return; }
            // Cards go seven to a row, with the row count rounded up: 15 types make 3 rows.
            int rows = (byType.Count + 7 - 1) / 7;                    // up to seven a row
            float cw = (W - 2 * X - 6 * 14) / 7;
            // The card height is integer division capped at 250. Two rows give 264, capped to 250,
            // with a 100 icon. Three rows give (544 − 32)/3 = 170, and the icon is clamped up to
            // 40.
            float ch = Mathf.Min(250, (544 - 16 * (rows - 1)) / rows);
            float icon = Mathf.Clamp(ch - 150, 40, 100);              // the icon, scaled down when many rows
            for (int n = 0; n < byType.Count; n++) {
                var (type, rep, count, lv, lvHi, busy) = byType[n];
                BuildingDef def = World.DefOf(type);
                // A type with no definition is skipped, but n still advances, so its slot in the
                // grid stays empty.
                if (def == null) continue;
                float cx = X + (n % 7) * (cw + 14), cy = PY + 62 + (n / 7) * (ch + 16);
                var piece = Pk.Piece(b, busy ? "ItemFrame_01_Normal_Yellow" : "BasicFrame_Rectangle_04_Border_Ivory", cx, cy, cw, ch);
                float iy = cy + Mathf.Min(14, ch * 0.06f);
                Pk.Img(b, def.Icon, cx + (cw - icon) / 2, iy, icon, icon);
                // The remaining card height is split into three text lines (name, count and level,
                // activity), each at most 34 high.
                float ty = iy + icon + 6, th = Mathf.Min(34, (cy + ch - ty - 6) / 3f);
                string pl = count > 1 ? Plural(def.Name) : def.Name;
                Pk.Text(b, "<b>" + pl + "</b>", cx + 6, ty, cw - 12, th, 22, Pk.Ink, align: TextAlignmentOptions.Center);
                // A single building shows only its level. A group shows its count and its level
                // range, which collapses to one number when all levels match.
                Pk.Text(b, count > 1 ? $"×{count}  ·  Lv.{(lvHi == lv ? $"{lv}" : $"{lv}-{lvHi}")}" : $"Lv.{lv}",
                        cx, ty + th, cw, th, 22, Pk.Blue, TextAlignmentOptions.Center, bold: true);
                string line = busy ? "<b>" + Pk.C("#C25A1C", "upgrading") + "</b>" : BusyWith(w, type, r, me);
                if (line != "") Pk.Text(b, line, cx, ty + 2 * th, cw, th, 19, Pk.Soft, TextAlignmentOptions.Center);
                int at = rep;
                // A tap opens the representative cell, which is the highest-level building of that
                // type.
                Pk.Tap(piece, () => OpenCell(p, at));
                Pk.Tip(piece, "Open the " + def.Name);
            }
        }

        /// A tap opens that building in its own window. Where it has none, the view opens it
        /// from the map.
        static void OpenCell(Popup p, int cell) {
            World w = Pk.W;
            // Opens the building's own popup when one is registered for its type and it opens.
            // Otherwise it closes this window and passes the cell to the view. If the view has not
            // set OnOpenCell, it shows a toast and keeps the window open.
            if (w != null && cell >= 0 && BuildingPopups.Has(w.Buildings[cell].Type) && BuildingPopups.Open(cell)) return;
            if (OnOpenCell == null) { p.Toast("Open it from the map"); return; }
            p.Close();
            OnOpenCell(cell);
        }

        /// The list shows one entry per building: a count, not a row each.
        static string Plural(string name) => name.EndsWith("s") ? name
            : name.EndsWith("y") ? name.Substring(0, name.Length - 1) + "ies" : name + "s";
        /// How many buildings of one limit group this realm holds on conquered plots.
        static int Extra(int group, World w, int me) {
            // Scans every cell each call, counting only owned, conquered buildings whose type
            // falls in the given limit group.
            int n = 0;
            for (int c = 0; c < w.Owner.Length; c++)
                if (w.Owner[c] == me && w.Buildings[c].Conquered && World.LimitGroup(w.Buildings[c].Type) == group) n++;
            return n;
        }
        static string ConquestsNote(int group, World w, int me) {
            // Returns an empty note when no conquered building falls in the group, so the Limits
            // row shows nothing there.
            int extra = Extra(group, w, me);
            return extra > 0 ? $"+{extra} conquered" : "";
        }
    }
}
