/*
 * Runs the trade side of the world, along with two neighbouring chores: clearing raider camps and
 * packing troops into armies. Goods follow one path. CanPost and PostOrder take them out of the
 * seller's stock into an order. BuyOrder charges the buyer and calls Dispatch, which creates a
 * Transit. TickTrade advances each transit every tick, stores the goods at the far capital, then
 * brings the payment home on a second leg. Orders and Transits draw ids from the shared
 * nextTradeId, and merchants stay busy for as long as they sit in either list. WriteTrade and
 * ReadTrade must write and read the same fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim
{
    public sealed partial class World
    {
        /// <summary>Removes every camp within reach of the cell and frees its captives.</summary>
        public void ClearCampsAround(int cell, int reach)
        {
            // The loop walks backwards so that RemoveAt does not shift entries that are still to
            // be visited.
            for (int i = Camps.Count - 1; i >= 0; i--)
            {
                var c = Camps[i];
                if (Map.Distance(c.Cell, cell) > reach) continue;
                Camps.RemoveAt(i);
                CampChanges.Add(c.Cell);
                // Marks the camp cell, each of its six neighbours that exists (a negative index
                // means there is none) and its ship cell as changed.
                for (int d = 0; d < 6; d++) { int n = Map.Neighbor(c.Cell, d); if (n >= 0) CampChanges.Add(n); }
                if (c.Ship >= 0) CampChanges.Add(c.Ship);
                // Calls AddVision with -1 for the camp's target player, but only when the target
                // is a valid player index. Armies are given vision with +1.
                if (c.Target >= 0 && c.Target < Players.Count) AddVision(Players[c.Target], c.Cell, CampSight, -1);
                if (c.Raid != null) Armies.Remove(c.Raid);
                var tr = c.Target >= 0 ? RealmOf(c.Target) : null;
                // Captives go back to the target realm's population. Unlike Free, this pays no
                // loot or bounty and does not count the camp as beaten.
                if (tr != null) tr.Population += c.Captives;
            }
        }

        /// <summary>Whether no camp lies within four cells of the cell.</summary>
        public bool FarFromCamps(int cell)
        {
            // A camp exactly four cells away counts as near.
            foreach (var c in Camps) if (Map.Distance(c.Cell, cell) <= 4) return false;
            return true;
        }

        /// <summary>
        /// Removes a beaten camp, returns its captives, pays the winner and returns the report
        /// text. The clean-up matches ClearCampsAround, and the cell is also flagged in cleared. A
        /// Lair returns early with LairTreasure's text, so the bounty and loot below are skipped.
        /// </summary>
        string Free(ThreatCamp camp, int winner)
        {
            Camps.Remove(camp);
            CampChanges.Add(camp.Cell);
            for (int d = 0; d < 6; d++) { int n = Map.Neighbor(camp.Cell, d); if (n >= 0) CampChanges.Add(n); }
            if (camp.Ship >= 0) CampChanges.Add(camp.Ship);
            AddVision(Players[camp.Target], camp.Cell, CampSight, -1);
            // Created lazily, with one byte per map cell.
            if (cleared == null) cleared = new byte[Map.Count];
            cleared[camp.Cell] = 1;
            var lost = RealmOf(camp.Target);
            if (lost != null) lost.Population += camp.Captives;
            var to = RealmOf(winner);
            if (camp.Kind == ThreatCamp.Lair) { campsBeaten.TryGetValue(camp.Target, out int n); campsBeaten[camp.Target] = n + 1; return LairTreasure(camp, winner); }
            // Worked example of the bounty: level 3 with a policy value of 50 gives 20*3*150/100 =
            // 90 gold. food starts as the camp's food loot, so the report still shows it when the
            // winner has no realm.
            int cash = 20 * camp.Level * (100 + PolicyValue(winner, Policies.SuperBounty)) / 100; long food = camp.Loot[Res.Food]; var over = new List<string>();
            if (to != null)
            {
                // Loot and stock are kept in thousandths. Each resource goes through Gain, which
                // may cap it, and the whole-unit shortfall is listed. For example, 5000 wood of
                // loot of which 3000 fits reports "2 wood".
                for (int r = 0; r < Res.Count; r++) { long got = Gain(to, r, camp.Loot[r]); if (r == Res.Food) food = got; long left = camp.Loot[r] / 1000 - got / 1000; if (left > 0) over.Add(left + " " + Res.Names[r].ToLowerInvariant()); }
                // The bounty is added directly, scaled to thousandths and not capped by storage.
                to.Stock[Res.Gold] += cash * 1000L;
            }
            // The beaten count is kept per camp target, not per winner.
            campsBeaten.TryGetValue(camp.Target, out int b); campsBeaten[camp.Target] = b + 1;
            string home = camp.Captives > 0 ? camp.Captives + " villager" + (camp.Captives == 1 ? " is" : "s are") + " home again" : "nobody was held there";
            // The gold figure in the text adds the camp's gold loot to the bounty, whether or not
            // any of it was stored.
            return Players[winner].Name + " broke the " + camp.Place + " at (" + Map.Col(camp.Cell) + ", " + Map.Row(camp.Cell) + "): " + home + "; "
                + (food / 1000) + " food and " + (camp.Loot[Res.Gold] / 1000 + cash) + " gold won back" + (over.Count > 0 ? "; the store was full: " + string.Join(", ", over) + " left behind." : ".");
        }
        /// <summary>
        /// Returns how much of amount, in thousandths, was actually added. Capped resources only
        /// fill the room left in storage. With storage 100, stock 95000 and amount 10000, it adds
        /// 5000. A stock already above the cap adds 0.
        /// </summary>
        long Gain(Realm r, int res, long amount)
        {
            if (amount <= 0) return 0;
            // The outer Math.Max keeps the result from going negative when the stock already
            // exceeds the storage room.
            long u = Res.Capped(res) ? Math.Max(0, Math.Min(amount, StorageOf(r) * 1000 - r.Stock[res])) : amount;
            r.Stock[res] += u; return u;
        }

        /// <summary>A Market's bonus at this level, rising evenly from nothing at the first
        /// level to twice the span at the twentieth.</summary>
        static int MarketStep(int level, int span) { return ((Math.Max(1, Math.Min(MarketTop, level)) - 1) * span * 2 + 19) / 38; }
        /// <summary>How many merchants a Market of this level runs. Five at the first.</summary>
        public static int MerchantsAt(int level) { return level <= 0 ? 0 : 5 + MarketStep(level, 15); }
        /// <summary>How much one merchant carries.</summary>
        public static int LoadAt(int level) { return MerchantLoad + MarketStep(level, 300); }
        /// <summary>How long a merchant takes for one cell of road.</summary>
        public static int CellMsAt(int level) { return TraderCellMs - MarketStep(level, 2500); }
        /// <summary>
        /// Ten gold at the first level, plus MarketStep over a span of 50. For example, level 11,
        /// if MarketTop allows it, gives (10*50*2+19)/38 = 26, so 36 gold.
        /// </summary>
        public static int MarketGoldAt(int level) { return 10 + MarketStep(level, 50); }

        /// <summary>What a realm's Market is worth: its best, over every Market it owns.</summary>
        public int MarketLevel(int player) { return BestSpecial(player, Market); }

        /// <summary>How many merchants it takes to carry any amount of a good: capacity by
        /// total weight, not a slot per item.</summary>
        public int MerchantsFor(int player, int type, int count) { int cap = LoadAt(MarketLevel(player)); return Math.Max(1, (count * WeightOf(type) + cap - 1) / cap); }

        /// <summary>Weapon goods are numbered above 1000 and map onto item ids from 100000.</summary>
        public static bool IsWeaponGoods(int type) { return type > WeaponGoods; }
        /// <summary>
        /// Maps a goods code to an item id. PieceGoods is the inverse, so
        /// PieceGoods(WeaponOfGoods(t)) gives back t.
        /// </summary>
        public static int WeaponOfGoods(int type) { return type - WeaponGoods + Items.PieceBase; }
        public static int PieceGoods(int piece) { return piece - Items.PieceBase + WeaponGoods; }

        /// <summary>Goods: the resources with a trade weight, horses, and weapon pieces.</summary>
        public static bool Tradable(int type) { return (type >= 0 && type < Res.Count && (TradeWeight[type] > 0 || type == Res.Knowledge)) || type == HorseGoods || (IsWeaponGoods(type) && Items.IsPiece(WeaponOfGoods(type))); }

        /// <summary>
        /// Horses and weapons are tested before TradeWeight is indexed, because that table is only
        /// indexed by resource codes.
        /// </summary>
        public static int WeightOf(int type) { return type == HorseGoods ? HorseWeight : IsWeaponGoods(type) ? WeaponWeight : type == Res.Knowledge ? KnowledgeWeight : TradeWeight[type]; }
        /// <summary>
        /// Follows the same order of tests as WeightOf, using the value tables instead.
        /// </summary>
        public static int FairValueOf(int type) { return type == HorseGoods ? HorseValue : IsWeaponGoods(type) ? WeaponValue : type == Res.Knowledge ? KnowledgeValue : FairValue[type]; }
        /// <summary>
        /// A weapon's name is followed by its study progress out of eight. Anything unrecognised is
        /// called "goods".
        /// </summary>
        public static string GoodsName(int type) { return type == HorseGoods ? "Horses" : IsWeaponGoods(type) ? Items.Name(WeaponOfGoods(type)) + " (" + Items.StudyOf(WeaponOfGoods(type)) + "/8)" : type >= 0 && type < Res.Count ? Res.Names[type] : "goods"; }
        /// <summary>
        /// Returns whole units: the horse count, the armoury count for weapons, or the realm's
        /// Amount for resources. A player with no realm has 0.
        /// </summary>
        public int GoodsOf(int player, int type)
        {
            var r = RealmOf(player); if (r == null) return 0;
            if (type == HorseGoods) return r.Horses;
            if (IsWeaponGoods(type)) { return r.Armoury.TryGetValue(WeaponOfGoods(type), out int n) ? n : 0; }
            return r.Amount(type);
        }
        /// <summary>
        /// Does no checking of its own. Callers pass through the matching Can* method first.
        /// Resource stock is held in thousandths, so count is scaled by 1000. An armoury entry that
        /// drops to zero is removed, so GoodsOf falls back to 0.
        /// </summary>
        void TakeGoods(int player, int type, int count)
        {
            var r = RealmOf(player);
            if (type == HorseGoods) { TakeHorses(r, count); return; }
            if (IsWeaponGoods(type)) { int w = WeaponOfGoods(type); r.Armoury[w] = GoodsOf(player, type) - count; if (r.Armoury[w] <= 0) r.Armoury.Remove(w); }
            else r.Stock[type] -= count * 1000L;
        }

        /// <summary>
        /// Only Markets that are Ready count, and the merchants of every such Market are summed.
        /// MarketLevel, by contrast, takes only the best one. Two ready first-level Markets give 10
        /// merchants.
        /// </summary>
        public int MerchantsOf(int player)
        {
            int n = 0;
            foreach (int cell in buildingCells)
                if (Owner[cell] == player && Buildings[cell].Type == Market && Ready(cell)) n += MerchantsAt(Buildings[cell].Level);
            return n;
        }
        /// <summary>
        /// Merchants are busy both while their goods sit in a standing order and for both legs of a
        /// transit.
        /// </summary>
        public int MerchantsBusy(int player)
        {
            int n = 0;
            foreach (var o in Orders) if (o.Seller == player) n += o.Merchants;
            foreach (var t in Transits) if (t.Owner == player) n += t.Merchants;
            return n;
        }
        /// <summary>
        /// Posting and gifting compare this number with MerchantsFor before any goods are taken.
        /// </summary>
        public int MerchantsIdle(int player) { return MerchantsOf(player) - MerchantsBusy(player); }

        /// <summary>How long a shipment from one realm to another takes: the distance between
        /// the capitals at the sender's Market pace, or one cell where either has none.</summary>
        public int TradeMs(int from, int to)
        {
            // A negative capital means no castle; the shipment then takes a single cell's time. A
            // distance of at least 1 means shipments between capitals on the same cell still take
            // one cell's time.
            int ca = Players[from].Capital, cb = Players[to].Capital;
            int cellMs = CellMsAt(MarketLevel(from));
            return ca >= 0 && cb >= 0 ? Math.Max(1, Map.Distance(ca, cb)) * cellMs : cellMs;
        }

        /// <summary>
        /// Returns null when the player may trade, or else the reason they may not. Every Can*
        /// method checks this first.
        /// </summary>
        string MayTrade(int player)
        {
            if (!MatchModes.AllowsTrade(Mode)) return "this mode has no market";
            if (RealmOf(player) == null || Players[player].Capital < 0) return "no castle";
            if (MerchantsOf(player) == 0) return "build a Market first";
            return null;
        }

        public string CanPost(int player, int sellType, int sellCount, int buyType, int buyCount)
        {
            string why = MayTrade(player); if (why != null) return why;
            // An offer must sell and buy two different tradable goods.
            if (!Tradable(sellType) || !Tradable(buyType) || sellType == buyType) return "choose two different goods";
            if (sellCount < 1 || buyCount < 1 || sellCount > 1000000 || buyCount > 1000000) return "choose how much";
            // Counts the player's standing offers against MaxOrdersEach.
            int standing = 0; foreach (var o in Orders) if (o.Seller == player) standing++;
            if (standing >= MaxOrdersEach) return MaxOrdersEach + " offers at most";
            if (GoodsOf(player, sellType) < sellCount) return "not enough " + GoodsName(sellType).ToLowerInvariant();
            if (MerchantsIdle(player) < MerchantsFor(player, sellType, sellCount)) return "needs " + MerchantsFor(player, sellType, sellCount) + " idle merchants";
            return null;
        }
        /// <summary>
        /// The goods leave the seller at the moment of posting and are held by the order.
        /// Cancelling or expiry returns them through Store. The order also reserves its merchants.
        /// Any scope other than 1 becomes 0.
        /// </summary>
        public string PostOrder(int player, int sellType, int sellCount, int buyType, int buyCount, int scope = 0, int life = 2)
        {
            string why = CanPost(player, sellType, sellCount, buyType, buyCount); if (why != null) return why;
            TakeGoods(player, sellType, sellCount);
            // In Normal mode, or when the match has no positive length, the listing lasts
            // ListingMs[life], with life clamped to 0 to 2. In other cases it never expires.
            Orders.Add(new TradeOrder { Id = nextTradeId++, Seller = player, SellType = sellType, SellCount = sellCount,
                BuyType = buyType, BuyCount = buyCount, Merchants = MerchantsFor(player, sellType, sellCount), PostedMs = TimeMs,
                Scope = scope == 1 ? 1 : 0,
                ExpireMs = Mode == MatchModes.Normal || MatchLengthMs <= 0 ? TimeMs + ListingMs[Math.Max(0, Math.Min(2, life))] : int.MaxValue });
            return null;
        }
        public string CancelOrder(int player, int id)
        {
            var o = Orders.Find(x => x.Id == id);
            if (o == null || o.Seller != player) return "no such offer of yours";
            // Store caps food, wood and stone at warehouse room, so a cancelled offer returns only
            // what fits.
            Orders.Remove(o); Store(player, o.SellType, o.SellCount); return null;
        }
        public static int PartPrice(TradeOrder o, int count)
        {
            // Rounds the part price up, with a minimum of 1. For an offer of 100 for 30, buying 10
            // costs (30*10+99)/100 = 3. Buying the whole offer costs exactly BuyCount. The cast to
            // long keeps counts of up to a million from overflowing.
            return count < o.SellCount ? Math.Max(1, (int)(((long)o.BuyCount * count + o.SellCount - 1) / o.SellCount)) : o.BuyCount;
        }
        public string CanBuyOrder(int player, int id, int count = 0)
        {
            // A count of 0 means the whole offer. A Union listing (Scope 1) is limited to the
            // seller's allies.
            var o = Orders.Find(x => x.Id == id); if (o == null) return "that offer is gone";
            if (o.Seller == player) return "it is your own offer";
            if (o.Scope == 1 && !Allies(o.Seller, player)) return "a Union listing: only the seller's allies may buy it";
            if (count < 0 || count > o.SellCount) return "it has " + o.SellCount;
            string why = MayTrade(player); if (why != null) return why;
            why = LevelGapWhy(player, o.Seller); if (why != null) return why;
            // The buyer must hold the price for the amount asked, not the full BuyCount.
            int price = PartPrice(o, count <= 0 ? o.SellCount : count);
            if (GoodsOf(player, o.BuyType) < price) return "not enough " + GoodsName(o.BuyType).ToLowerInvariant();
            return null;
        }
        /// <summary>Buys an offer, all of it by default or count of it. The price is the
        /// seller's, by how much you buy (PartPrice).</summary>
        public string BuyOrder(int player, int id, int count = 0)
        {
            // The checks run before the offer is fetched again, so o is known to exist below.
            string why = CanBuyOrder(player, id, count); if (why != null) return why;
            var o = Orders.Find(x => x.Id == id); int got = count <= 0 ? o.SellCount : count;
            int price = PartPrice(o, got);
            // The buyer pays at once. The seller's goods were already taken when the offer was
            // posted.
            TakeGoods(player, o.BuyType, price);
            // A full purchase closes the offer and sends all of its merchants. The price travels
            // back as the transit's return load.
            if (got >= o.SellCount) { Orders.Remove(o); Dispatch(o.Seller, player, Transit.TradeKind, o.Merchants, o.SellType, o.SellCount, o.BuyType, price); }
            else
            {
                // A partial purchase sends only the merchants the bought part needs, never more
                // than the order holds, and the order keeps at least one. For example, an order
                // with 3 merchants whose part needs 1 sends 1 and keeps 2.
                int back = Math.Min(o.Merchants, MerchantsFor(o.Seller, o.SellType, got));
                // The remaining asking price is reduced by what was paid, but never below 1.
                o.SellCount -= got; o.BuyCount = Math.Max(1, o.BuyCount - price); o.Merchants = Math.Max(1, o.Merchants - back);
                Dispatch(o.Seller, player, Transit.TradeKind, back, o.SellType, got, o.BuyType, price);
            }
            return null;
        }
        public string CanGift(int player, int to, int type, int count)
        {
            string why = MayTrade(player); if (why != null) return why;
            // The recipient must be a different, existing player with both a realm and a capital.
            if (to < 0 || to >= Players.Count || to == player || RealmOf(to) == null || Players[to].Capital < 0) return "no such player";
            why = LevelGapWhy(player, to); if (why != null) return why;
            if (!Tradable(type) || count < 1) return "choose the goods";
            if (GoodsOf(player, type) < count) return "not enough " + GoodsName(type).ToLowerInvariant();
            if (MerchantsIdle(player) < MerchantsFor(player, type, count)) return "needs " + MerchantsFor(player, type, count) + " idle merchants";
            return null;
        }
        /// <summary>
        /// A gift's return load is type 0 with a count of 0. TickTrade stores a return load only
        /// when BackCount is positive, so the merchants come home empty.
        /// </summary>
        public string Gift(int player, int to, int type, int count)
        {
            string why = CanGift(player, to, type, count); if (why != null) return why;
            TakeGoods(player, type, count);
            Dispatch(player, to, Transit.GiftKind, MerchantsFor(player, type, count), type, count, 0, 0);
            return null;
        }

        /// <summary>How many resource exchanges a realm has left today, three a day. The
        /// counter keeps the day's number, so a new day resets it.</summary>
        public int NatureLeft(int player) { var r = RealmOf(player); if (r == null) return 0; int day = (int)(TimeMs / 86400000L); return r.NatureDay != day ? NaturePerDay : Math.Max(0, NaturePerDay - r.NatureUses); }
        /// <summary>An exchange gives 40% of what was paid.</summary>
        public static int NatureGives(int count) { return count * 40 / 100; }
        public string CanNature(int player, int from, int to, int count)
        {
            string why = MayTrade(player); if (why != null) return why;
            // from and to must be resource codes from 0 up to Res.Stone, and must differ.
            if (from == to || from > Res.Stone || to > Res.Stone || from < 0 || to < 0) return "food, wood and stone only";
            if (count < NatureMin) return NatureMin + " at least";
            if (NatureLeft(player) <= 0) return "three a day: come back tomorrow";
            // MayTrade has already ensured that the realm exists.
            if (RealmOf(player).Amount(from) < count) return "not enough " + Res.Names[from].ToLowerInvariant();
            return null;
        }
        public string NatureExchange(int player, int from, int to, int count)
        {
            string why = CanNature(player, from, to, count); if (why != null) return why;
            // day counts whole days of game time in milliseconds, matching NatureLeft.
            var r = RealmOf(player); int day = (int)(TimeMs / 86400000L);
            // The count is reset on a new day before this use is counted, so NatureLeft and the
            // stored count agree.
            if (r.NatureDay != day) { r.NatureDay = day; r.NatureUses = 0; }
            r.NatureUses++;
            // The whole payment is taken, but only 40% arrives, and Store may cap it further. For
            // example, 250 wood yields 100 stone.
            r.Stock[from] -= count * 1000L;
            Store(player, to, NatureGives(count));
            return null;
        }
        /// <summary>What arrives is stored; food, wood and stone only up to warehouse room.</summary>
        void Store(int player, int type, int count)
        {
            // count is in whole units. An absent realm or a count that is not positive stores
            // nothing.
            var r = RealmOf(player); if (r == null || count <= 0) return;
            if (type == HorseGoods) { r.Horses += count; return; }
            if (IsWeaponGoods(type)) { int w = WeaponOfGoods(type); r.Armoury[w] = GoodsOf(player, type) + count; return; }
            long cap = type == Res.Food || type == Res.Wood || type == Res.Stone ? StorageOf(r) * 1000L : long.MaxValue;
            // Math.Max keeps a stock that is already over the cap from being cut. Otherwise
            // arrivals fill only up to the cap. With a cap of 100 units, a stock of 90000 and 20
            // arriving, the stock becomes 100000.
            r.Stock[type] = Math.Max(r.Stock[type], Math.Min(cap, r.Stock[type] + count * 1000L));
        }

        /// <summary>
        /// Takes its id from nextTradeId, the same sequence orders use. The travel time comes from
        /// TradeMs at the sender's Market pace.
        /// </summary>
        void Dispatch(int owner, int to, byte kind, int merchants, int goods, int goodsCount, int back, int backCount)
        {
            var tr = new Transit { Id = nextTradeId++, Owner = owner, To = to, Kind = kind, Merchants = merchants,
                FromCell = Players[owner].Capital, ToCell = Players[to].Capital, GoodsType = goods, GoodsCount = goodsCount,
                BackType = back, BackCount = backCount, NeedMs = TradeMs(owner, to) };
            // Along the road, the first raider camp near a step gets one 25% roll to rob the
            // shipment; the robbery is decided here, once.
            Hex a = Map.HexOf(tr.FromCell), b = Map.HexOf(tr.ToCell); int whole = Math.Max(1, Hex.Distance(a, b));
            // The loop runs only while RobAtMs is negative, so it stops at the first robbery that
            // is set. Only interior steps of the straight line between capitals are checked.
            for (int s = 1; s < whole && tr.RobAtMs < 0; s++)
            {
                int at = Map.IndexOf(Hex.Lerp(a, b, s, whole));
                if (at < 0) continue;
                foreach (var c in Camps)
                    if (c.Kind != ThreatCamp.Lair && Map.Distance(c.Cell, at) <= RobReach)
                    {
                        // A failed roll ends the camp scan for this step only. A later step can
                        // roll again, even for the same camp.
                        if (Rand(100) >= RobChance) break;
                        // Places the robbery at the step's share of the travel time. For example,
                        // NeedMs 10000 at step 2 of 5 gives 4000.
                        tr.RobAtMs = tr.NeedMs * s / whole; tr.RobCamp = c.Id; tr.RobShare = RobSharePercent;
                        break;
                    }
            }
            Transits.Add(tr);
        }

        /// <summary>True while the player defends a battle, or a battle between several
        /// players stands on one of the player's cells: then the player's shipments pause.</summary>
        public bool CityAttacked(int player)
        {
            // A single matching battle is enough to pause all of the player's shipments.
            foreach (var b in Battles)
                if (b.Defender == player || (b.Cell >= 0 && Owner[b.Cell] == player && b.Players.Count > 1)) return true;
            return false;
        }

        void TickTrade()
        {
            // Walks backwards for safe removal. Offers that have expired, or whose seller has lost
            // their capital, return their goods through Store.
            for (int i = Orders.Count - 1; i >= 0; i--)
            {
                var o = Orders[i];
                if (TimeMs >= o.ExpireMs || Players[o.Seller].Capital < 0)
                { Orders.RemoveAt(i); Store(o.Seller, o.SellType, o.SellCount); }
            }
            for (int i = Transits.Count - 1; i >= 0; i--)
            {
                var t = Transits[i];
                // A paused transit keeps its elapsed time, so it resumes where it stopped.
                t.Paused = CityAttacked(t.Owner);
                if (t.Paused) continue;
                t.ElapsedMs += TickMs;
                // The robbing camp takes its share once, on the way out.
                if (t.Leg == 0 && t.RobAtMs >= 0 && t.ElapsedMs >= t.RobAtMs)
                {
                    // The share is a percentage of the current count. For example, 200 goods at a
                    // share of 25 loses 50.
                    int take = t.GoodsCount * t.RobShare / 100;
                    var c = Camps.Find(x => x.Id == t.RobCamp);
                    if (c != null && take > 0)
                    {
                        t.GoodsCount -= take;
                        // Only resource goods are added to the camp's loot. Horses and weapons
                        // that are taken come off the shipment without going anywhere.
                        if (t.GoodsType >= 0 && t.GoodsType < Res.Count) c.Loot[t.GoodsType] += take * 1000L;
                        Reports.Add(new BattleReport { Cell = c.Cell, Threat = true, Players = new[] { t.Owner, t.To }, WinnerPlayer = -1,
                            Text = c.Name + " robbed " + Players[t.Owner].Name + "'s traders of " + take + " " + GoodsName(t.GoodsType).ToLowerInvariant() });
                    }
                    // Cleared even when the camp no longer exists, so there is never a second
                    // attempt.
                    t.RobAtMs = -1;
                }
                if (t.ElapsedMs < t.NeedMs) continue;
                // On reaching the far end, the goods are stored and the same transit is reused for
                // the trip home.
                if (t.Leg == 0)
                {
                    Store(t.To, t.GoodsType, t.GoodsCount);
                    t.Leg = 1; t.ElapsedMs = 0;
                    // Each end of the return leg uses the current capital if there is one, or else
                    // the cell used on the way out.
                    int from = Players[t.To].Capital >= 0 ? Players[t.To].Capital : t.ToCell;
                    int home = Players[t.Owner].Capital >= 0 ? Players[t.Owner].Capital : t.FromCell;
                    t.FromCell = from;
                    t.ToCell = home;
                    int cellMs = CellMsAt(MarketLevel(t.Owner));
                    // The return time is paced by the owner's Market at that moment, and takes at
                    // least one cell.
                    t.NeedMs = Math.Max(cellMs, Map.Distance(t.FromCell, t.ToCell) * cellMs);
                }
                else
                {
                    // The payment arrives home. Removing the transit frees its merchants, since
                    // MerchantsBusy counts transits.
                    if (t.BackCount > 0) Store(t.Owner, t.BackType, t.BackCount);
                    Transits.RemoveAt(i);
                }
            }
            // Bots act after offers and transits have been settled for the tick.
            TickTradeBots();
        }

        /// <summary>Computer players trade once a minute, a third of them each time: each buys
        /// the fairly priced offer of what it holds least of, or else, holding no offer of its
        /// own, posts one of its largest surplus of food, wood or stone.</summary>
        void TickTradeBots()
        {
            // Acts only on ticks that fall in the first 100 ms of each game minute.
            if (!MatchModes.AllowsTrade(Mode) || TimeMs % 60000 >= 100) return;
            foreach (var p in Players)
            {
                // (Id + minute) % 3 picks about a third of the bots, rotating each minute.
                if (!p.Bot || p.Capital < 0 || IsWild(p.Id) || ((p.Id + TimeMs / 60000) % 3) != 0) continue;
                var r = RealmOf(p.Id); if (r == null || MerchantsIdle(p.Id) <= 0) continue;
                int cap = Math.Max(1, StorageOf(r));
                // share is a resource's stock as a percentage of storage. Types above Res.Stone
                // count as 50.
                int share(int type) { if (type > Res.Stone) return 50; return r.Amount(type) * 100 / cap; }
                TradeOrder bestOrder = null;
                foreach (var o in Orders)
                {
                    bool heavyGold = o.BuyType == Res.Gold && r.Amount(Res.Gold) > 20 * o.BuyCount;
                    // Skips offers priced in non-resources and the bot's own offers. It also skips
                    // goods the bot already holds at 95% or more, unless the price is in gold and
                    // the bot holds more than twenty times it.
                    if (o.BuyType < 0 || o.BuyType >= Res.Count || o.Seller == p.Id || (share(o.SellType) >= 95 && !heavyGold)) continue;
                    // The bot keeps at least double the price after buying.
                    if (r.Amount(o.BuyType) < o.BuyCount * 2) continue;
                    // Takes an offer only if its price is at most 120% of the fair value of what
                    // it sells. 12 gold at value 10 for 100 wood at value 1 is exactly at the
                    // limit and passes.
                    if ((long)o.BuyCount * FairValueOf(o.BuyType) * 100 > (long)o.SellCount * FairValueOf(o.SellType) * 120) continue;
                    // Prefers the offer whose goods the bot holds least of.
                    if (bestOrder == null || share(o.SellType) < share(bestOrder.SellType)) bestOrder = o;
                }
                if (bestOrder != null) { BuyOrder(p.Id, bestOrder.Id); continue; }
                if (Orders.Exists(o => o.Seller == p.Id)) continue;
                int haveI = -1, needI = Res.Gold;
                // haveI is the fullest of food, wood and stone above 60%. needI starts as gold and
                // moves to any of the three that is under 60% and below the current needI's share.
                for (int i = 0; i <= Res.Stone; i++) { if (share(i) > 60 && (haveI < 0 || share(i) > share(haveI))) haveI = i; if (share(i) < 60 && share(i) < share(needI)) needI = i; }
                if (haveI < 0 || haveI == needI) continue;
                // Sells down to half of storage, but no more than the idle merchants can carry.
                // For example, cap 1000 and stock 800 allow 300, while two idle merchants with a
                // load of 500 carrying weight 5 allow 200, so 200 is sold.
                int sellCount = Math.Min(r.Amount(haveI) - cap * 50 / 100, MerchantsIdle(p.Id) * LoadAt(MarketLevel(p.Id)) / TradeWeight[haveI]);
                // Capped at 1000 and rounded down to tens. Anything under 50 is not posted. The
                // asking price follows the ratio of fair values and is at least 1.
                sellCount = Math.Min(sellCount, 1000) / 10 * 10;
                if (sellCount >= 50)
                    PostOrder(p.Id, haveI, sellCount, needI, Math.Max(1, sellCount * FairValue[haveI] / FairValue[needI]), 0, 2);
            }
        }

        /// <summary>
        /// ReadTrade reads this exact field order back.
        /// </summary>
        void WriteTrade(BinaryWriter w)
        {
            w.Write(nextTradeId);
            w.Write(Orders.Count); foreach (var o in Orders) { w.Write(o.Id); w.Write(o.Seller); w.Write(o.SellType); w.Write(o.SellCount); w.Write(o.BuyType); w.Write(o.BuyCount); w.Write(o.Merchants); w.Write(o.PostedMs); w.Write(o.ExpireMs); }
            w.Write(Transits.Count); foreach (var t in Transits)
            {
                w.Write(t.Id); w.Write(t.Owner); w.Write(t.To); w.Write(t.FromCell); w.Write(t.ToCell);
                w.Write(t.Merchants); w.Write(t.Kind); w.Write(t.Leg);
                w.Write(t.GoodsType); w.Write(t.GoodsCount); w.Write(t.BackType); w.Write(t.BackCount);
                w.Write(t.ElapsedMs); w.Write(t.NeedMs); w.Write(t.RobAtMs); w.Write(t.RobCamp); w.Write(t.RobShare); w.Write(t.Paused);
            }
            w.Write(Realms.Count);
            // Null realms write zeros so that entries stay aligned by realm index.
            foreach (var r in Realms) { w.Write(r != null ? r.NatureDay : 0); w.Write(r != null ? r.NatureUses : 0); }
        }
        /// <summary>
        /// Appends to Orders and Transits rather than replacing them. Orders' times go through
        /// ReadTime.
        /// </summary>
        void ReadTrade(BinaryReader r)
        {
            nextTradeId = r.ReadInt32();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++) Orders.Add(new TradeOrder { Id = r.ReadInt32(), Seller = r.ReadInt32(), SellType = r.ReadInt32(), SellCount = r.ReadInt32(), BuyType = r.ReadInt32(), BuyCount = r.ReadInt32(), Merchants = r.ReadInt32(), PostedMs = ReadTime(r), ExpireMs = ReadTime(r) });
            n = r.ReadInt32();
            for (int i = 0; i < n; i++) Transits.Add(new Transit { Id = r.ReadInt32(), Owner = r.ReadInt32(), To = r.ReadInt32(), FromCell = r.ReadInt32(), ToCell = r.ReadInt32(),
                Merchants = r.ReadInt32(), Kind = r.ReadByte(), Leg = r.ReadByte(), GoodsType = r.ReadInt32(), GoodsCount = r.ReadInt32(),
                BackType = r.ReadInt32(), BackCount = r.ReadInt32(), ElapsedMs = r.ReadInt32(), NeedMs = r.ReadInt32(), RobAtMs = r.ReadInt32(), RobCamp = r.ReadInt32(), RobShare = r.ReadInt32(), Paused = r.ReadBoolean() });
            n = r.ReadInt32();
            // Entries with no matching realm are still read, so the stream position stays correct.
            for (int i = 0; i < n; i++) { int day = r.ReadInt32(); int uses = r.ReadInt32(); if (i < Realms.Count && Realms[i] != null) { Realms[i].NatureDay = day; Realms[i].NatureUses = uses; } }
        }
        /// <summary>
        /// Mixes ids and counts in list order, so the same orders or transits in a different order
        /// give a different value.
        /// </summary>
        internal int TradeHash()
        {
            int h = nextTradeId;
            foreach (var o in Orders) h = h * 31 + o.Id * 7 + o.Seller * 3 + o.SellCount + o.BuyCount;
            foreach (var t in Transits) h = h * 31 + t.Id * 7 + t.ElapsedMs + t.GoodsCount * 3 + t.Leg;
            return h;
        }

        int TroopCap(int player)
        {
            // The hall level is clamped to 1..HallTop, and a player without a realm counts as
            // level 1.
            var p = Players[player]; int level = Math.Max(1, Math.Min(HallTop, RealmOf(player)?.HallLevel ?? 1));
            return TroopsByHall[level] + p.ExtraTroops + PolicyValue(player, Policies.ExpansionProtocol);
        }

        /// <summary>Puts men under the realm's order, as many as there is room for; the count
        /// returned is what had to be turned away.</summary>
        public int AddUnits(WorldArmy a, List<PawnDef> units)
        {
            // Each man tries the given army first, then another idle army of the same owner on the
            // same cell, then a new army.
            int refused = 0;
            foreach (var u in units)
            {
                // The given army takes the man while short of twelve, then another idle army
                // on the same cell; a new one is opened only when every one of them is full.
                var target = a.Troops.Count < MaxUnits ? a : null;
                if (target == null)
                    foreach (var o in Armies)
                        if (o.Owner == a.Owner && o.Cell == a.Cell && !o.Marching && o.BattleId == 0 && o.Troops.Count < MaxUnits) { target = o; break; }
                // Bots never get a new army here, so their overflow is always refused.
                if (target == null && !Players[a.Owner].Bot)
                {
                    int owned = 0;
                    foreach (var o in Armies) if (o.Owner == a.Owner) owned++;
                    // A new army is opened only while the owner has fewer than MaxArmiesOf armies.
                    // It gets vision +1 like other new armies.
                    if (owned < MaxArmiesOf(a.Owner))
                    {
                        target = new WorldArmy { Id = nextArmyId++, Owner = a.Owner, Cell = a.Cell };
                        Armies.Add(target);
                        AddVision(Players[a.Owner], target.Cell, VisionArmy, +1);
                    }
                }
                // Filling a target clears its cached Slots.
                if (target == null) refused++;
                else { target.Troops.Add(u); target.Slots = null; }
            }
            return refused;
        }

        /// <summary>Splits every idle army of a human player that holds more than twelve
        /// troops into armies of at most twelve on the same cell.</summary>
        void SplitBigTroops()
        {
            // Iterates over a copy, because new armies are added to Armies inside the loop.
            foreach (var a in new List<WorldArmy>(Armies))
            {
                if (a.Owner < 0 || a.Owner >= Players.Count || Players[a.Owner].Bot || a.Troops.Count <= MaxUnits || a.BattleId != 0) continue;
                // The army keeps its first MaxUnits troops, and the rest are split off in order.
                // With a limit of twelve, 30 troops become armies of 12, 12 and 6.
                var over = a.Troops.GetRange(MaxUnits, a.Troops.Count - MaxUnits);
                a.Troops.RemoveRange(MaxUnits, over.Count);
                while (over.Count > 0)
                {
                    int n = Math.Min(MaxUnits, over.Count);
                    var b = new WorldArmy { Id = nextArmyId++, Owner = a.Owner, Cell = a.Cell, BattleId = 0 };
                    b.Troops.AddRange(over.GetRange(0, n));
                    over.RemoveRange(0, n);
                    Armies.Add(b);
                    AddVision(Players[a.Owner], b.Cell, VisionArmy, +1);
                }
            }
        }

        /// <summary>
        /// Returns null both for an unknown id and for an army owned by someone else.
        /// </summary>
        WorldArmy ArmyOf(int player, int id)
        {
            var a = Armies.Find(x => x.Id == id);
            return a == null || a.Owner != player ? null : a;
        }
        /// <summary>The army stands at its realm's capital, not marching and not in battle.</summary>
        public bool AtHome(WorldArmy a) { return a.Cell == Players[a.Owner].Capital && !a.Marching && a.BattleId == 0; }
        /// <summary>Keeps one health entry per troop; new entries start at full health.</summary>
        static void FitHealthTo(WorldArmy a, int count) { while (a.Health.Count < count) a.Health.Add(FullHealth); if (a.Health.Count > count) a.Health.RemoveRange(count, a.Health.Count - count); }
    }
}
