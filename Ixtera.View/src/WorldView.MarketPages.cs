/*
 * Builds the market pages, the list of owned buildings and the demo tours for the world view. The
 * market pages draw picker rows whose callbacks only change view fields such as postSell, giftTo
 * or natN. Each action button asks the world for a reason string through CanPost, CanGift or
 * CanNature, and is enabled only when that string is null. Actions go out as Commands through
 * MarketDo, along with a confirmation message. AllBuildings groups owned cells with KindOf and
 * describes each with StateOf, and ObserveWorld is a coroutine that picks a tour by name,
 * sometimes handing control to WallsDemo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>
    /// The market: your own listings, gifts to your allies, the quick exchange with nature and
    /// your traders on the road. Also the list of everything you have built, and the tours that
    /// show the world while nothing is running.
    /// </summary>
    public sealed partial class WorldView
    {
        // ---- the market ---------------------------------------------------------------------

        /// <summary>List your own sale or buy, by hand.</summary>
        private void MyListings(RectTransform page)
        {
            // "Sell [5] [food v]  for  [5] [iron v]", read as a sentence, every word a picker
            var sell = MarketRow(page, 64f);
            // The first row reads as a sentence: a label followed by four pickers, each with a
            // back and a forward callback. The amount pickers give StepGoods the current good as
            // well as the count. The good pickers cycle through TradeGoods with NextGood.
            Ui.Size(Gui.Text(sell, "Sell", 24f, GuiPro.InkSoft, TextAlignmentOptions.Left), 70f, 56f);
            MarketPicker(sell, $"{postSellN}", () => postSellN = StepGoods(postSell, postSellN, -1),
                () => postSellN = StepGoods(postSell, postSellN, 1), 80f);
            MarketPicker(sell, GoodName(postSell), () => postSell = NextGood(TradeGoods, postSell, -1),
                () => postSell = NextGood(TradeGoods, postSell, 1), 200f);
            Ui.Size(Gui.Text(sell, "for", 24f, GuiPro.InkSoft, TextAlignmentOptions.Left), 44f, 56f);
            MarketPicker(sell, $"{postBuyN}", () => postBuyN = StepGoods(postBuy, postBuyN, -1),
                () => postBuyN = StepGoods(postBuy, postBuyN, 1), 80f);
            MarketPicker(sell, GoodName(postBuy), () => postBuy = NextGood(TradeGoods, postBuy, -1),
                () => postBuy = NextGood(TradeGoods, postBuy, 1), 150f);
            var post = MarketRow(page, 64f);
            Ui.Size(Gui.Text(post, "On", 24f, GuiPro.InkSoft, TextAlignmentOptions.Left), 70f, 56f);
            // Scope 1 means the Union only and 0 means everyone. The same value goes into the
            // command's S text and picks the wording of the confirmation.
            foreach ((int scope, string label) in new[] { (1, "Union only"), (0, "Everyone") })
            {
                int s = scope;
                Gui.Button(post, label, postScope == scope ? ButtonStyle.Primary : ButtonStyle.Secondary,
                    () => { postScope = s; RefreshMarket(); }, 60f, 170f);
            }
            Ui.Size(Gui.Text(post, "for", 24f, GuiPro.InkSoft, TextAlignmentOptions.Left), 50f, 56f);
            for (int k = 0; k < World.ListingNames.Length; k++)
            {
                // The loop variable is copied because a for loop shares one k across iterations.
                // Without the copy, every button would set postLife to ListingNames.Length once
                // the loop had ended.
                int lt = k;
                Gui.Button(post, World.ListingNames[k],
                    postLife == k ? ButtonStyle.Primary : ButtonStyle.Secondary,
                    () => { postLife = lt; RefreshMarket(); }, 60f, 120f);
            }
            // CanPost returns null when the listing is allowed, or a reason when it is not. The
            // button is enabled only on null, and the reason is handed to Enable.
            string why = world.CanPost(Me, postSell, postSellN, postBuy, postBuyN);
            // Both goods are packed into A as postSell * World.TradePack + postBuy, and the counts
            // go in B and C. Scope and life travel as the text "scope,life" in S, so the Union
            // scope with the first life gives "1,0".
            Enable(Gui.Button(post, $"List ({world.MerchantsFor(Me, postSell, postSellN)} merchants)",
                ButtonStyle.Go, () => MarketDo(new Command
                {
                    Kind = CommandKind.TradePost, A = postSell * World.TradePack + postBuy,
                    B = postSellN, C = postBuyN,
                    S = $"{postScope},{postLife}"
                }, "Listed on the " + (postScope == 1 ? "Union" : "World") + " market for "
                    + World.ListingNames[postLife]), 60f, 300f), why == null, why);

            // your own listings, each with a way to take it down
            var mine = world.Orders.FindAll(o => o.Seller == Me);
            // The count comes from world.Orders filtered to orders whose seller is this player. An
            // empty result shows a single line instead of the header.
            MarketLine(page, mine.Count == 0 ? "You have nothing listed."
                : $"Your listings ({mine.Count} of 5)  ·  what is not bought by the end comes back",
                22f, 36f).color = GuiPro.InkSoft;
            foreach (var o in mine)
            {
                var row = MarketRow(page, 54f);
                // Time left is the order's ExpireMs minus the world clock, formatted by Left.
                Ui.Size(Gui.Text(row, $"<b>{o.SellCount} {GoodName(o.SellType)}</b> for "
                    + $"<b>{o.BuyCount} {GoodName(o.BuyType)}</b>  ·  "
                    + (o.Scope == 1 ? "Union only" : "everyone") + $"  ·  {Left(o.ExpireMs - world.TimeMs)}",
                    22f, GuiPro.Orange, TextAlignmentOptions.Left), 940f, 54f);
                // The cancel closure keeps only the listing id and not the order object.
                int id = o.Id;
                Gui.Button(row, "Cancel", ButtonStyle.Secondary,
                    () => MarketDo(new Command { Kind = CommandKind.TradeCancel, A = id },
                        "Listing taken down: the goods are back"), 52f, 200f);
            }
        }

        /// <summary>Send goods to an ally: they go, or they can't, and traders may lose some of
        /// them to looting on the way.</summary>
        private void GiftPage(RectTransform page)
        {
            // Recipients are the other players who have a capital (Capital >= 0) and are not wild.
            var others = new List<int>();
            foreach (var q in world.Players)
                if (q.Id != Me && q.Capital >= 0 && !world.IsWild(q.Id)) others.Add(q.Id);
            if (others.Count == 0) { MarketLine(page, "Nobody to send to."); return; }
            // If the remembered recipient is no longer eligible, or was never set, the first
            // eligible player is chosen.
            if (!others.Contains(giftTo)) giftTo = others[0];
            var who = MarketRow(page, 64f);
            Ui.Size(Gui.Text(who, "To", 24f, GuiPro.InkSoft, TextAlignmentOptions.Left), 60f, 56f);
            // The index is taken once while the row is built, and both callbacks wrap around it.
            // With three recipients and at = 0, going back picks others[(0 - 1 + 3) % 3] =
            // others[2]. Adding Count keeps the operand non-negative, because % in C# keeps the
            // sign of the dividend.
            int at = others.IndexOf(giftTo);
            MarketPicker(who, world.Players[giftTo].Name,
                () => giftTo = others[(at - 1 + others.Count) % others.Count],
                () => giftTo = others[(at + 1) % others.Count], 300f);
            // Integer division truncates the time, so 2500 ms shows as 2 s.
            Ui.Size(Gui.Text(who, $"{world.TradeMs(Me, giftTo) / 1000} s away",
                22f, GuiPro.InkSoft, TextAlignmentOptions.Left), 200f, 56f);
            var send = MarketRow(page, 64f);
            Ui.Size(Gui.Text(send, "Send", 24f, GuiPro.InkSoft, TextAlignmentOptions.Left), 60f, 56f);
            MarketPicker(send, $"{giftN}", () => giftN = StepGoods(giftType, giftN, -1),
                () => giftN = StepGoods(giftType, giftN, 1), 90f);
            MarketPicker(send, GoodName(giftType),
                () => giftType = NextGood(TradeGoods, giftType, -1),
                () => giftType = NextGood(TradeGoods, giftType, 1), 240f);
            // This follows the same rule as the listing button: the button is enabled only on a
            // null reason.
            string why = world.CanGift(Me, giftTo, giftType, giftN);
            // The gift command carries the recipient id in A, the good in B and the count in C.
            Enable(Gui.Button(send, $"Send ({world.MerchantsFor(Me, giftType, giftN)} merchants)",
                ButtonStyle.Go, () => MarketDo(new Command
                {
                    Kind = CommandKind.TradeGift, A = giftTo, B = giftType, C = giftN
                }, "Your traders set out with the gift"), 60f, 320f), why == null, why);
            MarketLine(page, "Traders near a robbers' camp or a pirate landing may lose some "
                + "goods on the way.", 20f, 36f).color = GuiPro.InkSoft;
        }

        /// <summary>The quick deal with nature: one basic good for another, at once, less a
        /// fee.</summary>
        private void ExchangePage(RectTransform page)
        {
            // Only these three goods can be given or asked for here, because both good pickers
            // cycle this array.
            int[] give = { Res.Food, Res.Wood, Res.Stone };
            // Only the number of exchanges left today is read live, from NatureLeft.
            MarketLine(page, $"Nature delivers at once, less a 60% fee. "
                + $"100 at least; {world.NatureLeft(Me)} of "
                + $"3 left today.", 24f, 44f);
            var deal = MarketRow(page, 64f);
            Ui.Size(Gui.Text(deal, "Give", 24f, GuiPro.InkSoft, TextAlignmentOptions.Left), 70f, 56f);
            // The lower picker is floored at World.NatureMin, so the amount cannot be stepped
            // below it. The upper picker has no ceiling here.
            MarketPicker(deal, $"{natN}", () => natN = Mathf.Max(World.NatureMin, StepAmount(natN, -1)),
                () => natN = StepAmount(natN, 1), 90f);
            MarketPicker(deal, GoodName(natFrom), () => natFrom = NextGood(give, natFrom, -1),
                () => natFrom = NextGood(give, natFrom, 1), 130f);
            // The amount received is World.NatureGives(natN), recomputed each time the page is
            // built.
            Ui.Size(Gui.Text(deal, $"for {World.NatureGives(natN)}", 24f, GuiPro.InkSoft, TextAlignmentOptions.Left),
                130f, 56f);
            MarketPicker(deal, GoodName(natTo), () => natTo = NextGood(give, natTo, -1),
                () => natTo = NextGood(give, natTo, 1), 130f);
            // CanNature returns null when the exchange is allowed, and only then is the button
            // enabled.
            var why = world.CanNature(Me, natFrom, natTo, natN);
            Enable(Gui.Button(deal, "Exchange", ButtonStyle.Go, () => MarketDo(new Command
            {
                Kind = CommandKind.NatureTrade, A = natFrom, B = natTo, C = natN
            }, "Exchanged"), 60f, 240f), why == null, why);
        }

        /// <summary>Your traders on the road and those coming to you, with what they carry and
        /// how long is left.</summary>
        private void TradersPage(RectTransform page)
        {
            // The list takes both the trips this player sent and the trips heading to this player.
            var ts = world.Transits.FindAll(t => t.Owner == Me || t.To == Me);
            if (ts.Count == 0) { MarketLine(page, "No traders on the road."); return; }
            foreach (var t in ts)
            {
                // Remaining seconds are rounded up. With NeedMs 5000 and ElapsedMs 3200, (1800 +
                // 999) / 1000 gives 2. The value is clamped to 0 once the elapsed time passes the
                // need.
                int left = Mathf.Max(0, (t.NeedMs - t.ElapsedMs + 999) / 1000);
                // Leg 0 is the outward trip and names the good and the partner. Any other leg is
                // described as the trip home, carrying BackCount goods or nothing.
                string what = t.Leg == 0
                    ? $"{t.GoodsCount} {GoodName(t.GoodsType)} "
                        + (t.Owner == Me ? "to " + world.Players[t.To].Name
                            : "coming from " + world.Players[t.Owner].Name)
                    : t.BackCount > 0 ? $"home with {t.BackCount} {GoodName(t.BackType)}" : "home, empty";
                if (t.Owner != Me && t.Leg == 1) continue; // a visitor's journey home is not yours to watch
                // A paused trip shows a red waiting notice in place of the countdown.
                string state = t.Paused ? "<color=#C0392B>waiting: the city is attacked</color>"
                    : $"{left} s";
                // Kind 1 is labelled Gift, and every other kind Trade.
                MarketLine(page, $"{(t.Kind == 1 ? "Gift" : "Trade")}: {what}  ·  {t.Merchants} merchants"
                    + $"  ·  {state}", 22f, 44f);
            }
        }

        // ---- buildings: the things themselves, somewhere -------------------------------------

        static int KindOf(BuildingDef d)
        {
            // Maps a definition to a kind index from 0 to 4, which AllBuildings uses to index
            // BuildingKinds. Great definitions are 4 whatever their id. The listed ids map to 3, 2
            // or 1, and any other id maps to 0.
            if (d.Great) return 4;
            switch (d.Id)
            {
                case 6: case 9: case 26: case 27: case 28: case 29: case 30: case 31:
                case 36: case 37: return 3;
                case 19: case 32: case 33: case 34: case 35: return 2;
                case 3: case 4: case 5: case 12: case 16: case 18: case 23:
                case 40: case 41: case 42: return 1;
                default: return 0;
            }
        }

        /// <summary>What a building of yours is doing this instant, and the colour to show it in.
        /// Going up, waiting for a builder, short of workers, or working: the shortage only
        /// happens to things that need workers.</summary>
        (string, Color) StateOf(int c)
        {
            // The checks run in order: not yet ready, a queued upgrade, a worker shortage, then
            // working or ready. The first one that matches gives the result.
            var b = world.Buildings[c];
            var def = World.DefOf(b.Type);
            if (!world.Ready(c))
            {
                // The seconds left are clamped at zero before the division. From one minute up
                // they show as m:ss, so 125 s gives "2:05".
                int s = (int)Math.Max(0L, b.ReadyMs - world.TimeMs) / 1000;
                string left = s >= 60 ? $"{s / 60}:{s % 60:00}" : $"{s} s";
                // A building above level 1 that is not ready is shown as upgrading to that level,
                // while level 1 is shown as first construction.
                return (b.Level > 1 ? $"upgrading to {b.Level}  ·  {left}" : "going up  ·  " + left, UiTheme.You);
            }
            var queued = world.QueuedAt(Me, c);
            if (queued != null) return ($"upgrade to {queued.Level} waits for a builder", GuiPro.InkWarm);
            // Workers are listed per level, and the index Level - 1 is clamped into the array, so
            // levels past the table reuse its last entry. With Workers {2, 4} and level 3, the
            // index clamps to 1 and the need is 4. A missing definition or an empty table means no
            // need.
            int need = def != null && def.Workers != null && def.Workers.Length > 0
                ? def.Workers[Mathf.Clamp(b.Level - 1, 0, def.Workers.Length - 1)] : 0;
            // Only buildings that need workers can be short of them. Zero staff is worded as idle.
            if (need > 0 && b.Staff < need)
                return (b.Staff == 0 ? $"idle: no workers (needs {need})" : $"short of workers ({b.Staff}/{need})",
                    UiTheme.Warn);
            return (need > 0 ? $"working ({b.Staff}/{need})" : "ready", UiTheme.Good);
        }

        /// <summary>A list of everything you have built, grouped by kind, each with its level,
        /// where it is and what it is doing.</summary>
        void AllBuildings(RectTransform content, float w)
        {
            // A cell is kept only if this player owns it, it has a non-zero type and that type has
            // a definition. That keeps every DefOf call below non-null for the grouping, the sort
            // and the rows.
            var all = new List<int>();
            for (int c = 0; c < map.Count; c++)
                if (world.Owner[c] == Me && world.Buildings[c].Type != 0
                    && World.DefOf(world.Buildings[c].Type) != null)
                    all.Add(c);
            if (all.Count == 0)
            {
                Ui.Size(Gui.Text(content, "You have no buildings yet: tap one of your plots and pick a building.",
                    24f, GuiPro.InkSoft, TextAlignmentOptions.Left), w, 40f);
                return;
            }
            // There is one pass per kind. Each pass rescans all owned cells and recomputes KindOf,
            // and kinds with no buildings print no header.
            for (int kind = 0; kind < BuildingKinds.Length; kind++)
            {
                var group = all.FindAll(c => KindOf(World.DefOf(world.Buildings[c].Type)) == kind);
                if (group.Count == 0) continue;
                // Within a group, buildings sort by name with an ordinal compare, then by level
                // from highest to lowest, because b is compared to a.
                group.Sort((a, b) =>
                {
                    int by = string.CompareOrdinal(World.DefOf(world.Buildings[a].Type).Name,
                        World.DefOf(world.Buildings[b].Type).Name);
                    return by != 0 ? by : world.Buildings[b].Level.CompareTo(world.Buildings[a].Level);
                });
                Ui.Size(Gui.Text(content, $"<b>{BuildingKinds[kind]}</b>  ({group.Count})", 28f, GuiPro.InkWarm,
                    TextAlignmentOptions.Left), w, 44f);
                foreach (int c in group)
                {
                    var b = world.Buildings[c];
                    var def = World.DefOf(b.Type);
                    var row = Gui.Block(content, GuiPro.Cream, def.Name).rectTransform;
                    Ui.Size(row, w, 64f);
                    var name = Gui.Text(row, $"<b>{def.Name}</b>  <size=20>Lv.{b.Level}</size>", 24f,
                        GuiPro.Ink, TextAlignmentOptions.Left);
                    // The name takes the first 0.32 share of the row width, the coordinates
                    // follow it, and the state fills what is left after a further 230 units.
                    Gui.TopLeft(name.rectTransform, 16f, 4f, w * 0.32f, 56f);
                    // The coordinates start just after the name column.
                    ListCoord(row, c, 16f + w * 0.32f);
                    var (text, tone) = StateOf(c);
                    var state = Gui.Text(row, text, 22f, tone, TextAlignmentOptions.Right);
                    Gui.TopLeft(state.rectTransform, w * 0.32f + 230f, 14f,
                        w - (w * 0.32f + 230f) - 16f, 36f);
                    // Auto-sizing between 14 and 22 lets a long state text shrink to fit its box
                    // instead of overflowing.
                    state.enableAutoSizing = true;
                    state.fontSizeMin = 14f;
                    state.fontSizeMax = 22f;
                }
            }
        }

        // ---- a tour of the world asleep: what is in it when nothing is running --------------

        IEnumerator ObserveWorld()
        {
            // Screenshots run as a separate coroutine, so the tour goes on without waiting for
            // them.
            if (Observe.Shots) StartCoroutine(Observe.Shoot("world-" + Observe.World, 8f, 16f, 30f));
            yield return new WaitForSeconds(1.5f);
            // The back button sits on its own canvas, anchored and pivoted at the bottom-right
            // corner, 24 in from the edge and 150 up.
            Ui.At((RectTransform)Ed.Button(Ui.Canvas("Observe", 46).transform, "Back to the editor", ButtonStyle.Gold,
                    Observe.BackToEditor, 70f, 380f).transform,
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 150f), new Vector2(380f, 70f));

            var player = world.Players[Me];
            int cap = world.Players[Me].Capital;
            var r = world.RealmOf(Me);
            // The tour is chosen by the Observe.World name, and any name not listed falls to the
            // default world-map tour.
            switch (Observe.World)
            {
                case "weather":
                    // five clouds in a row, one of each stage
                    world.WeatherOn = true;
                    var levels = new[] { WeatherLevel.Cloudy, WeatherLevel.LightRain, WeatherLevel.Raining,
                                         WeatherLevel.HeavyRain, WeatherLevel.Storm };
                    for (int k = 0; k < levels.Length; k++)
                    {
                        // The five fronts are placed at cell index offsets -18, -9, 0, 9 and 18
                        // from the capital, clamped into the map's cell range.
                        int c = Mathf.Clamp(cap + (k - 2) * 9, 0, map.Count - 1);
                        world.AddFront(c, levels[k], 4);
                    }
                    rig.focus = Pos(cap);
                    rig.distance = 26f;
                    rig.Place();
                    Say("Five clouds, one of each stage, west to east: cloudy, light rain, rain, heavy rain, storm. "
                        + "The weather card makes more.", UiTheme.You, null, "flag");
                    OpenSheet(SheetKind.Weather);
                    break;
                case "walls":
                    // The walls and eras tours run as nested coroutines, and the tour ends when
                    // they finish.
                    yield return WallsDemo(cap, r);
                    yield break;
                case "eras":
                    yield return EveryAge(r, cap);
                    yield break;
                case "lair":
                    // A monster lair near home, and the camera there: a big tile of seven plots,
                    // redrawn.
                    var lair = world.SpawnLair(Me);
                    if (lair == null) { Say("No room for a lair near home.", UiTheme.Warn); yield break; }
                    yield return new WaitForSeconds(0.5f);
                    // k = -1 stands for the lair cell itself and 0 to 5 for its neighbours.
                    // Neighbour results below zero are skipped, and each kept cell is marked dirty
                    // so the big tile is redrawn.
                    for (int k = -1; k < 6; k++)
                    {
                        int c = k < 0 ? lair.Cell : map.Neighbor(lair.Cell, k);
                        if (c >= 0) Dirty(c, true, true);
                    }
                    rig.focus = Pos(lair.Cell);
                    rig.distance = 10f;
                    rig.Place();
                    Say($"A monster lair: {lair.Band.Count} monsters, level {lair.Level}, on a big tile of seven plots. "
                        + "Tap it to attack; beat it for treasure.", UiTheme.You, null, "flag");
                    yield break;
                default:
                    // Reveal the land around home, then open the world map over it.
                    world.Reveal(Me, cap, 30);
                    // A threat is scheduled at the current world time.
                    world.ScheduleThreat(Me, world.TimeMs);
                    yield return new WaitForSeconds(1.5f);
                    // After the wait, every cell this player has seen is added to FogChanges, so
                    // the map redraws it before it opens.
                    for (int c = 0; c < map.Count; c++)
                        if (player.Seen[c] != 0) world.FogChanges.Add(c);
                    ToggleWorldMap();
                    Say("The world map: G or the Map button opens and closes it.", UiTheme.You, null, "flag");
                    break;
            }
        }

        /// <summary>A ring of walls near the capital, built plot by plot while you watch, and
        /// then an enemy army marching on it.</summary>
        IEnumerator WallsDemo(int cap, Realm r)
        {
            // Every stock is raised so that no build command in the demo is refused for cost.
            for (int i = 0; i < Res.Count; i++) r.Stock[i] = 1_000_000_000L;
            var near = new List<int>();
            map.Around(cap, 9, near);
            // The centre is the first cell within 9 of the capital that lies exactly 5 away, is
            // passable and is unowned.
            int centre = near.Find(c => map.Distance(c, cap) == 5 && map.Passable(c) && world.Owner[c] < 0);
            var ring = new List<int>();
            map.Around(centre, 4, ring);
            // Unowned cells within 4 of the centre are granted so the walls can be built there.
            foreach (int c in ring)
                if (world.Owner[c] < 0) world.Grant(Me, c); // a cleared space for the town
            WorldSession.Do(new Command { Kind = CommandKind.Build, A = centre, B = World.House });
            rig.focus = Pos(centre);
            rig.distance = 13f;
            rig.Place();
            Say("A ring of walls goes up piece by piece. Watch the gates appear when it closes.",
                UiTheme.You, null, "shield");
            // The shell is the cells exactly 3 from the centre, leaving out any capital.
            var shell = ring.FindAll(c => map.Distance(c, centre) == 3 && !world.IsCapital(c));
            // Sorting by the Atan2 angle in the x-z plane makes the walls go up in one sweep
            // around the centre.
            shell.Sort((a, b) =>
            {
                var pa = Pos(a) - Pos(centre);
                var pb = Pos(b) - Pos(centre);
                return Mathf.Atan2(pa.z, pa.x).CompareTo(Mathf.Atan2(pb.z, pb.x));
            });
            foreach (int c in shell)
            {
                // Wood and stone are topped up before every piece, so a later wall never runs
                // short.
                r.Stock[Res.Wood] = r.Stock[Res.Stone] = 500_000;
                // A wall is ordered only on an empty plot.
                if (world.Buildings[c].Type == 0)
                    WorldSession.Do(new Command { Kind = CommandKind.Build, A = c, B = World.CastleWall });
                yield return new WaitForSeconds(0.45f);
            }
            yield return new WaitForSeconds(1.5f);
            Say("The ring is closed: strong, with archers, and four gates made in it (flags). "
                + "Tap a piece to see its strength.", UiTheme.Good, null, "shield");
            yield return new WaitForSeconds(6f);
            // Then a test of the ring: lift the truces and march an army of the first bot
            // nation from outside it onto the centre.
            world.PvE = false;
            int enemy = -1;
            // The enemy is the first bot with a capital that is not wild, and the demo ends early
            // if there is none.
            foreach (var p in world.Players)
                if (p.Bot && p.Capital >= 0 && !world.IsWild(p.Id)) { enemy = p.Id; break; }
            if (enemy < 0) yield break;
            world.Players[enemy].TruceUntilMs = 0;
            world.Players[Me].TruceUntilMs = 0;
            world.CapitalTruceMs = 0;
            // A force of 40 is raised and placed on the first passable unowned cell exactly 7 from
            // the centre, outside the ring, then sent to the centre.
            var force = world.Raise(enemy, 40);
            force.Cell = near.Find(c => map.Distance(c, centre) == 7 && map.Passable(c) && world.Owner[c] < 0);
            world.Send(force, centre);
            Say("An enemy army marches for a gate: when the battle starts, tap the news to watch it.",
                UiTheme.Bad, null, "sword");
        }

        /// <summary>Whether the game was started with -plotcardtest.</summary>
        public static bool PlotCardTest => Array.IndexOf(Environment.GetCommandLineArgs(), "-plotcardtest") >= 0;
    }
}
