/*
 * Two screenshot walk-throughs run as coroutines. MarketTest works through the market, and
 * TroopShots goes from troops to the battle. Both change the world directly (stocks, grants,
 * building levels) and send commands through WorldSession.Do, where a null result is logged as
 * success. Each stop sets a view field such as marketTab, buyPart, troopPick, troopKey or
 * unitSlot, then calls the matching Refresh, waits, takes a Shot and yields one frame before the
 * next change. MarketTest always ends in Application.Quit. TroopShots either loads the Battle
 * scene or quits when it finds no plot or no battle.
 */
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>Market walk-through: stocks the player and a bot lord, posts offers, opens
        ///  the market on each of its tabs, buys half of an offer, shows a shortage card and
        ///  looks at a trader on the road, taking a shot at every stop before quitting.</summary>
        IEnumerator MarketTest()
        {
            yield return new WaitForSeconds(1.5f);
            StockForMarket(Me);
            // lord stays -1 when no player qualifies. Every lord step below is then skipped, and
            // OfferToSplit and OfferToBuy can only match offers whose Seller is -1.
            int lord = -1;
            foreach (WorldPlayer p in world.Players)
            {
                // Takes the first bot in world.Players that has a capital, is not wild and is not
                // the player.
                if (p.Bot && p.Capital >= 0 && !world.IsWild(p.Id) && p.Id != Me)
                {
                    lord = p.Id;
                    break;
                }
            }
            if (lord >= 0) StockForMarket(lord);
            yield return new WaitForSeconds(0.5f);
            if (lord >= 0)
                Debug.Log("[Ixtera] market test: lord offer " + (world.PostOrder(lord, 1, 200, 3, 80, 0, 2) ?? "up"));
            WorldSession.Do(new Command { Kind = CommandKind.TradePost, Player = Me, A = 2, B = 100, C = 90, S = "1,0" });
            // Three of this piece go into the armoury so the listing posted next has stock to
            // sell.
            int piece = Items.PieceId(1, 3, 0);
            world.RealmOf(Me).Armoury[piece] = 3;
            Debug.Log("[Ixtera] market test: piece listing " + (WorldSession.Do(new Command
            {
                Kind = CommandKind.TradePost, Player = Me, A = World.PieceGoods(piece) * 65536 + 3, B = 2, C = 80, S = "0,1"
            }) ?? "up"));
            // These fields are set before OpenMarket, so the market opens on tab 1 with postSell
            // and postBuy already filled.
            postSell = World.PieceGoods(piece);
            postBuy = 50;
            marketTab = 1;
            OpenMarket();
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("market");
            // One frame passes after each Shot before the view is changed again.
            yield return null;
            // split is null when there is no lord or no lord offer with more than one piece; the
            // part shot is then skipped.
            TradeOrder split = world.Orders.Find(o => OfferToSplit(o, lord));
            if (split != null)
            {
                // buyPart is keyed by order id and the half rounds down, so a SellCount of 3 gives
                // 1.
                buyPart[split.Id] = split.SellCount / 2;
                RefreshMarket();
                yield return new WaitForSeconds(0.4f);
                Shot("market-part");
                yield return null;
            }
            // Tab 1 was shot above as "market".
            string[] tabs = { "market-union", null, "market-mine", "market-gift", "market-exchange" };
            // Tabs 0 to 4 are visited here, with index 1 skipped because it was shot as "market".
            // Tab 5 is set on its own further down.
            for (int tab = 0; tab < 5; tab++)
            {
                if (tabs[tab] == null) continue;
                marketTab = tab;
                RefreshMarket();
                yield return new WaitForSeconds(0.6f);
                Shot(tabs[tab]);
                yield return null;
            }
            // Unlike split, this offer must also pass CanBuyOrder for half its count.
            TradeOrder half = world.Orders.Find(o => OfferToBuy(o, lord));
            if (half != null)
            {
                Debug.Log("[Ixtera] market test: buy half "
                    + (WorldSession.Do(new Command { Kind = CommandKind.TradeBuy, Player = Me, A = half.Id, B = half.SellCount / 2 }) ?? "ok")
                    + string.Format(", {0} left listed", half.SellCount));
            }
            if (lord >= 0)
                WorldSession.Do(new Command { Kind = CommandKind.TradeGift, Player = Me, A = lord, B = 0, C = 150 });
            marketTab = 5;
            RefreshMarket();
            yield return new WaitForSeconds(0.8f);
            Shot("market-traders");
            yield return null;
            CloseMarket();
            yield return new WaitForSeconds(0.3f);
            // Every resource was stocked at 500000, so the first two amounts of 999999 exceed the
            // stock and give a shortage to show. ShowShortage's result is logged.
            bool shown = ResourceGuide.ShowShortage(world.RealmOf(Me), Res.Of(new[] { 999999, 999999, 0, 50 }), null);
            Debug.Log("[Ixtera] market test: shortage card " + shown);
            yield return new WaitForSeconds(0.8f);
            Shot("shortage");
            yield return null;
            ResourceGuide.Close();
            yield return new WaitForSeconds(4f);
            // Prefers a transit the player owns and otherwise takes the first in the list. With no
            // transits at all, the trader shots are skipped.
            Transit trader = world.Transits.Find(x => x.Owner == Me)
                ?? (world.Transits.Count > 0 ? world.Transits[0] : null);
            if (trader != null)
            {
                // minDist is lowered to 1 before the camera is placed at 2.2 and then at
                // WorldCamera.CloseDist.
                rig.minDist = 1f;
                for (int step = 0; step < 2; step++)
                {
                    // The trader's position is read again on each step, after the previous wait.
                    Vector3 at = TraderAt(trader, out _);
                    rig.focus = at;
                    rig.distance = step == 0 ? 2.2f : WorldCamera.CloseDist;
                    rig.Place();
                    yield return new WaitForSeconds(0.5f);
                    Shot(step == 0 ? "market-trader" : "market-road");
                    yield return null;
                }
            }
            Debug.Log(string.Format("[Ixtera] market test done: {0} offers, {1} traders", world.Orders.Count, world.Transits.Count));
            Application.Quit();
        }

        /// <summary>A realm made ready to trade for the market test: full stores, and a finished Market
        ///  on its own land by its capital.</summary>
        void StockForMarket(int player)
        {
            // Used for both the player and the lord. A realm that is null or has no capital is
            // left unchanged.
            Realm r = world.RealmOf(player);
            int cap = world.Players[player].Capital;
            if (r == null || cap < 0) return;
            // Stores are filled before the Market check, so a realm that already has a Market
            // still gets 500000 of every resource.
            for (int i = 0; i < Res.Count; i++) r.Stock[i] = 500000L;
            if (world.CountOf(player, World.Market) > 0) return;
            var near = new List<int>();
            // near collects the tiles within 2 of the capital, for both granting and building.
            map.Around(cap, 2, near);
            foreach (int c in near)
                if (world.Owner[c] < 0 && map.Holdable(c)) world.Grant(player, c);
            // The first granted or owned empty tile (Type 0) where CanBuild returns null gets the
            // Market, and the method returns after that one.
            foreach (int c in near)
                if (world.Owner[c] == player && world.Buildings[c].Type == 0 && world.CanBuild(player, c, World.Market) == null)
                {
                    world.Build(player, c, World.Market);
                    Building b = world.Buildings[c];
                    // Level and ReadyMs are set on b and b is stored back at c. ReadyMs set to the
                    // current world time makes the building count as finished.
                    b.Level = 5;
                    b.ReadyMs = world.TimeMs;
                    world.Buildings[c] = b;
                    return;
                }
        }

        /// <summary>An offer of the lord's that can be shown split: more than one piece.</summary>
        static bool OfferToSplit(TradeOrder o, int lord) => o.Seller == lord && o.SellCount > 1;

        /// <summary>An offer of the lord's that you can buy half of now.</summary>
        bool OfferToBuy(TradeOrder o, int lord) => OfferToSplit(o, lord) && world.CanBuyOrder(Me, o.Id, o.SellCount / 2) == null;

        /// <summary>Troop walk-through: grants land and buildings around the capital, fills the
        ///  player's army, drills, equips and arranges it, visits the forge and the drill
        ///  ground, then marches on a bordering plot and opens the battle that follows.</summary>
        IEnumerator TroopShots()
        {
            // Sets WorldSession.Speed to 2 for the rest of the walk-through.
            WorldSession.Speed = 2f;
            yield return new WaitForSeconds(2f);
            Realm realm = world.RealmOf(Me);
            int capital = world.Players[Me].Capital;
            var near = new List<int>();
            // The search covers radius 3 but only tiles within distance 2 are granted. near keeps
            // all radius-3 tiles for PlaceFree.
            map.Around(capital, 3, near);
            foreach (int tile in near)
            {
                if (world.Owner[tile] < 0 && map.Holdable(tile) && map.Distance(tile, capital) <= 2)
                    world.Grant(Me, tile);
            }
            var plots = new StockedPlots { r = realm, near = near };
            PlaceFree(World.Barracks, ref plots);
            PlaceFree(World.Blacksmith, ref plots);
            // A negative return from PlaceFree means no drill ground was placed, and the drill
            // steps are skipped.
            int drill = PlaceFree(World.DrillGround, ref plots);
            if (drill >= 0)
            {
                Building ground = world.Buildings[drill];
                ground.Level = 2;
                world.Buildings[drill] = ground;
            }
            WorldArmy army = world.Armies.Find(a => a.Owner == Me);
            var pawns = new List<PawnDef>();
            // Fifteen pawns. Ids that are not basic get id % 3 + 1 as the second argument, for
            // example 3202 % 3 + 1 = 2.
            foreach (int id in new[] { 3201, 3202, 3201, 3101, 3102, 3101, 3401, 3101, 3301, 3301, 3302, 3201, 3401, 3101, 3301 })
                pawns.Add(PawnTable.Get(id, Jobs.IsBasic(id) ? 0 : id % 3 + 1));
            foreach (int id in new[] { 3202, 3102, 3302, 3402 })
            {
                // The Contains check keeps each id from being added twice to Unlocked.
                if (!realm.Unlocked.Contains(id)) realm.Unlocked.Add(id);
            }
            // Troops are cleared first so the earlier troops do not stay beside the listed pawns.
            army.Troops.Clear();
            world.AddUnits(army, pawns);
            realm.Armoury[3102] = 3;
            realm.Armoury[3202] = 2;
            yield return new WaitForSeconds(1f);
            OpenTroopCard(army);
            yield return new WaitForSeconds(1.5f);
            Shot("troop-card");
            yield return null;
            // troopKey is set to null before every RefreshTroopCard in this coroutine.
            troopPick = 0;
            troopKey = null;
            RefreshTroopCard();
            yield return new WaitForSeconds(0.8f);
            Shot("troop-unit");
            yield return null;
            string result = WorldSession.Do(new Command { Kind = CommandKind.Drill, A = army.Id, B = 0, C = 3202 });
            Debug.Log("[Ixtera] troop test: a Knight to drill as a Guardian (" + (result ?? "ok") + ")");
            troopKey = null;
            RefreshTroopCard();
            yield return new WaitForSeconds(1.5f);
            Shot("troop-drill-unit");
            yield return null;
            // Picks the first troop whose id is a job, or -1 if there is none.
            troopPick = army.Troops.FindIndex(d => Jobs.IsJob(d.Id));
            troopKey = null;
            RefreshTroopCard();
            yield return new WaitForSeconds(0.8f);
            Shot("troop-drill-job");
            yield return null;
            troopPick = -1;
            troopKey = null;
            RefreshTroopCard();
            yield return new WaitForSeconds(0.8f);
            Shot("troop-drill-troop");
            yield return null;

            // The unit is looked up again after the drill. If no job troop is found, all the gear
            // and unit-card steps are skipped.
            int unit = army.Troops.FindIndex(d => Jobs.IsJob(d.Id));
            Realm own = world.RealmOf(Me);
            if (unit >= 0 && own != null)
            {
                int line = Jobs.BasicOf(army.Troops[unit].Id);
                foreach (GearDef gear in GearTable.All)
                {
                    if (gear.Line == 0 || gear.Line == line)
                        own.Armoury[gear.Id] = 2;
                }
                foreach (int job in Jobs.JobsOf(line))
                    own.Armoury[job] = 1;
                int forge = -1;
                // All map tiles are scanned, so the last Blacksmith the player owns is the one
                // raised to level 8.
                for (int t = 0; t < world.Map.Count; t++)
                {
                    if (world.Owner[t] == Me && world.Buildings[t].Type == World.Blacksmith)
                        forge = t;
                }
                if (forge >= 0)
                {
                    Building smithy = world.Buildings[forge];
                    smithy.Level = 8;
                    world.Buildings[forge] = smithy;
                }
                yield return new WaitForSeconds(FogLiftSeconds);
                // Body and cape come from tier-3 gear of the unit's line, and head from any tier-1
                // head gear. Each slot takes the last match in GearTable.All and stays 0 if
                // nothing matches.
                int head = 0, body = 0, cape = 0;
                foreach (GearDef gear in GearTable.All)
                {
                    if (gear.Line == line && gear.Tier == 3)
                    {
                        if (gear.Slot == GearTable.Body) body = gear.Id;
                        if (gear.Slot == GearTable.Cape) cape = gear.Id;
                    }
                }
                foreach (GearDef gear in GearTable.All)
                {
                    if (gear.Slot == GearTable.Head && gear.Tier == 1) head = gear.Id;
                }
                string onBody = WorldSession.Do(new Command { Kind = CommandKind.Equip, A = army.Id, B = unit, C = body, S = "body" }) ?? "ok";
                string onHead = WorldSession.Do(new Command { Kind = CommandKind.Equip, A = army.Id, B = unit, C = head, S = "head" }) ?? "ok";
                string onCape = WorldSession.Do(new Command { Kind = CommandKind.Equip, A = army.Id, B = unit, C = cape, S = "cape" }) ?? "ok";
                string onJob = WorldSession.Do(new Command
                {
                    Kind = CommandKind.Equip, A = army.Id, B = unit,
                    C = Jobs.JobsOf(line)[1] == army.Troops[unit].Id ? Jobs.JobsOf(line)[2] : Jobs.JobsOf(line)[1],
                    S = "2"
                }) ?? "ok";
                Debug.Log("[Ixtera] troop test: gear on (" + onBody + ", " + onHead + ", " + onCape + ", " + onJob + ")");
                own.ExclusiveStore.Add(new ExclusiveGear { Id = line, Tier = 2, Effects = Exclusives.RollEffects(2, 2, 5) });
                OpenUnitCard(army, unit);
                yield return new WaitForSeconds(1.5f);
                Shot("troop-unitcard");
                yield return null;
                // unitSlot 2 is set for the shot named "troop-unitcard-head".
                unitSlot = 2;
                unitKey = null;
                RefreshUnitCard();
                yield return new WaitForSeconds(0.8f);
                Shot("troop-unitcard-head");
                yield return null;
                CloseUnitCard();
                yield return new WaitForSeconds(0.6f);
            }

            // A wedge: one more troop on each row, the hero behind.
            var shape = new List<Hex>();
            // Row n holds n + 1 troops, centred by col - row / 2, starting at R = -3. Fifteen
            // troops fill rows 0 to 4 (1 + 2 + 3 + 4 + 5), and row 2 sits at Q = -1, 0, 1 with R =
            // -1.
            var taken = new HashSet<long>();
            int row = 0;
            int placed = 0;
            while (placed < army.Troops.Count)
            {
                for (int col = 0; col <= row && placed < army.Troops.Count; col++, placed++)
                {
                    // NearestFreeShape moves a cell already in taken to a free one, and taken is
                    // keyed by ZoneTable.Key.
                    Hex cell = World.NearestFreeShape(new Hex(col - row / 2, row - 3), taken);
                    taken.Add(ZoneTable.Key(cell.Q, cell.R));
                    shape.Add(cell);
                }
                row++;
            }
            // The hero cell is null when the army has no hero.
            Hex? hero = army.Hero == null ? (Hex?)null : World.NearestFreeShape(new Hex(0, 3), taken);
            result = WorldSession.Do(new Command { Kind = CommandKind.Formation, A = army.Id, B = 1, S = World.ShapeText(shape, hero) });
            Debug.Log("[Ixtera] troop test: a wedge on the 37 tiles (" + (result ?? "ok") + ")");
            troopKey = null;
            RefreshTroopCard();
            yield return new WaitForSeconds(1f);
            Shot("troop-own");
            yield return null;
            troopPick = -1;
            // The places are taken before the formation is switched with B = 2, and are sent back
            // below as a B = 1 formation.
            short[] places = army.Places;
            WorldSession.Do(new Command { Kind = CommandKind.Formation, A = army.Id, B = 2 });
            WorldSession.Do(new Command { Kind = CommandKind.Priority, A = army.Id, S = "3,4" });
            troopKey = null;
            RefreshTroopCard();
            yield return new WaitForSeconds(1f);
            Shot("troop-line");
            yield return null;
            WorldSession.Do(new Command { Kind = CommandKind.Formation, A = army.Id, B = 1, S = PlacesText(FieldPlacesOf(places)) });
            troopKey = null;
            RefreshTroopCard();
            OpenForgeCard();
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("troop-forge");
            yield return null;
            CloseForgeCard();
            CloseTroopCard();
            yield return new WaitForSeconds(0.5f);

            if (drill >= 0)
            {
                Realm mine = world.RealmOf(Me);
                // 3303 is unlocked before the drill ground's tile is opened.
                if (mine != null && !mine.Unlocked.Contains(3303)) mine.Unlocked.Add(3303);
                OpenTile(drill);
                yield return new WaitForSeconds(1.6f);
                Shot("troop-drill");
                yield return null;
                CloseSheet();
                yield return new WaitForSeconds(0.5f);
            }

            int plot = -1;
            var around = new List<int>();
            // Takes the first tile within 5 of the capital that is unowned, holdable, borders the
            // player's land and has no camp.
            map.Around(capital, 5, around);
            foreach (int tile in around)
            {
                if (world.Owner[tile] < 0 && map.Holdable(tile) && world.Borders(Me, tile) && world.CampAt(tile) == null)
                {
                    plot = tile;
                    break;
                }
            }
            if (plot < 0)
            {
                Debug.Log("[Ixtera] troop test: no plot");
                Application.Quit();
                yield break;
            }
            // A garrison is placed on the plot before the army is sent there.
            world.StoryGarrisons[plot] = Scenarios.Troops(14, 2, 3, 0);
            string sent = world.Send(army, plot);
            Debug.Log("[Ixtera] troop test: the troop sets off (" + (sent ?? "ok") + ")");
            // Time.unscaledTime does not follow Time.timeScale, so the 60-second limit is measured
            // in real time.
            float deadline = Time.unscaledTime + 60f;
            while (world.BattleAt(plot) == null && Time.unscaledTime < deadline)
                yield return null;
            WorldBattle battle = world.BattleAt(plot);
            if (battle == null)
            {
                Debug.Log("[Ixtera] troop test: no battle");
                Application.Quit();
                yield break;
            }
            // The battle id is stored before the Battle scene is loaded.
            WorldSession.WatchingBattleId = battle.Id;
            SceneManager.LoadScene("Battle");
        }
    }
}
