/*
 * Draws the Market building's popup and turns its buttons into trade commands. Register hands Draw
 * to BuildingPopups, and each Draw runs Trim and then Header, DrawGoods, DrawRight, DrawBasket and
 * DrawRoads onto the same popup box. The basket is two static fields, basket and inBasket, so it
 * lives outside any one popup; Draw empties it on a popup's first draw, and Post, Gift and Clear
 * empty it again. Tabs, pages, the selected good, the view, scope, duration, pay good and price
 * live in p.State, where the buttons write them before a redraw. Every send is checked first by a
 * Why function, which is run again at click time before any command goes out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Ixtera.Sim;

namespace Ixtera.View
{
    // The Market. Left: your goods and the basket. Right: the union and world markets,
    //  your listings, and Give. Below: the merchants on the road.
    public static class MarketPopup
    {
        const float PX = 140f, PY = 92f, PW = 1640f, PH = 950f;

        public static void Register()
        {
            // Ties Draw to the World.Market building type along with the popup rectangle; Header
            // later reads the building at the cell Draw receives.
            BuildingPopups.Register(World.Market, Draw, PX, PY, PW, PH, 540);
        }

        /// <summary>
        /// The order of this array is the left-to-right order of the pay icons in DrawBasket.
        /// </summary>
        static readonly int[] PayWith = { Res.Gold, Res.Food, Res.Wood, Res.Stone, Res.Iron };

        /// <summary>
        /// The index is the tab number: 0 shows everything, and 1 to 3 are matched against KindOf
        /// in DrawGoods.
        /// </summary>
        static readonly string[] Tabs = { "All", "Resources", "Horses", "Weapons, gear" };
        /// <summary>
        /// Indices 0 to 2 are the boards Board understands; index 3 is the gift pane, which has no
        /// board.
        /// </summary>
        static readonly string[] Views = { "Union market", "World market", "My listings", "Gift" };
        const string HorsePic = "Item_Horseshoe_01_Silver";
        const int Horses = World.HorseGoods;
        /// <summary>
        /// Each basket good posts as its own listing, so WhyList and DrawBasket add the basket size
        /// to the listings already up before comparing with this cap.
        /// </summary>
        const int MaxListings = World.MaxOrdersEach;
        // A weapon or gear piece is shown with its blueprint's icon.
        static int KindOf(int g) { return g == Horses ? 2 : World.IsWeaponGoods(g) ? 3 : 1; }
        /// <summary>
        /// Picks the frame sprite for the same three kinds, in the same order as KindOf.
        /// </summary>
        static string Frame(int g) { return g == Horses ? "ItemFrame_01_Normal_Brown" : World.IsWeaponGoods(g) ? "ItemFrame_01_Normal_Blue" : "ItemFrame_01_Normal_Gray"; }
        /// <summary>
        /// A weapon good is turned back into its piece with World.WeaponOfGoods, and the piece's
        /// blueprint supplies the icon; resources use their cost icon.
        /// </summary>
        static string Pic(int g) { return g == Horses ? HorsePic : World.IsWeaponGoods(g) ? WorldView.BlueprintIcon(Items.BlueprintOfPiece(World.WeaponOfGoods(g))) : WorldView.CostIconOf(g); }
        static string Name(int g) { return World.GoodsName(g); }
        static void Picture(Transform parent, int g, float x, float y, float size)
        {
            // Insets the picture by 8% on each side and draws it at 84% of the size, so size 92
            // gives an offset of about 7.4 and a width of about 77.3.
            Pk.Img(parent, Pic(g), x + size * 0.08f, y + size * 0.08f, size * 0.84f, size * 0.84f, false);
        }

        // What can go on the market: the resources of your era, horses, and the pieces in your armoury.
        static List<int> Goods(World w, int me)
        {
            // Builds the list in a fixed order: resource ids ascending, then horses, then the
            // armoury pieces.
            List<int> g = new List<int>(); int era = w.EraOf(me);
            // A resource is offered only if World.Tradable allows it and its era is at or below
            // this player's era.
            for (int t = 0; t < Res.Count; t++) if (World.Tradable(t) && Res.FromEra[t] <= era) g.Add(t);
            // Horses are always added here; DrawGoods later drops any good with nothing held.
            g.Add(Horses);
            Realm r = w.RealmOf(me);
            // Without a realm, the list stops at resources and horses.
            if (r != null)
            {
                List<int> pieces = new List<int>();
                // Only pieces with a positive count are kept.
                foreach (var kv in r.Armoury) if (Items.IsPiece(kv.Key) && kv.Value > 0) pieces.Add(kv.Key);
                // Dictionary enumeration order is not guaranteed, so sorting by piece id keeps the
                // grid order the same from one redraw to the next.
                pieces.Sort();
                foreach (int p in pieces) g.Add(World.PieceGoods(p));
            }
            return g;
        }
        // What the basket has set aside of this already.
        static readonly List<int> basket = new List<int>();
        /// <summary>
        /// Maps each good to the amount set aside for it. The list above keeps the order in which
        /// goods were first added, and every good in the list has a key here, so both must always
        /// change together.
        /// </summary>
        static readonly Dictionary<int, int> inBasket = new Dictionary<int, int>();
        /// <summary>
        /// A good that is not in the basket counts as zero.
        /// </summary>
        static int InBasket(int g) { return inBasket.TryGetValue(g, out int n) ? n : 0; }
        /// <summary>
        /// What can still be added: holdings minus the basket's share. Trim runs at the start of
        /// each Draw, so this does not go negative on screen.
        /// </summary>
        static int Left(World w, int g) { return w.GoodsOf(Pk.Me, g) - InBasket(g); }

        // ---- the basket ---------------------------------------------------------------

        static void Put(Popup p, int g, int n)
        {
            // A negative n is the Max button's request for everything left; any other n is capped
            // at what is left. For example, with 30 held, 25 already in the basket and +10
            // pressed, only 5 are added.
            int left = Left(Pk.W, g);
            n = n < 0 ? left : Math.Min(n, left);
            // With nothing left, the basket stays unchanged and an error toast is shown.
            if (n <= 0) { p.Toast("No more " + Name(g), true); return; }
            // A new good goes to the end of the list, so the chips keep the order of first
            // addition.
            if (!inBasket.ContainsKey(g)) basket.Add(g);
            inBasket[g] = InBasket(g) + n;
            p.Redraw();
        }

        /// <summary>
        /// Removes the whole amount of the good, not a single unit.
        /// </summary>
        static void TakeOut(Popup p, int g) { basket.Remove(g); inBasket.Remove(g); p.Redraw(); }

        /// <summary>
        /// Also sets auto back to 1, so the price follows the fair value again.
        /// </summary>
        static void Clear(Popup p) { basket.Clear(); inBasket.Clear(); p.State["auto"] = 1; p.Redraw(); }

        // Goods can leave some other way while still in the basket.
        static void Trim(World w)
        {
            // Walks backwards so that RemoveAt does not skip the entry after a removed one.
            for (int i = basket.Count - 1; i >= 0; i--)
            {
                int g = basket[i], have = w.GoodsOf(Pk.Me, g);
                // A good that is no longer held is dropped, and one held in smaller numbers is cut
                // down to the holdings; for example, 50 in the basket with 20 held becomes 20.
                if (have <= 0) { inBasket.Remove(g); basket.RemoveAt(i); }
                else if (inBasket[g] > have) inBasket[g] = have;
            }
        }

        /// <summary>
        /// Total weight is the sum of each good's weight times its count.
        /// </summary>
        static int Weight()
        { int n = 0; foreach (int g in basket) n += World.WeightOf(g) * inBasket[g]; return n; }
        /// <summary>
        /// Summed as a long so that large counts times values do not overflow; the UI divides this
        /// by 10 and shows the result as food.
        /// </summary>
        static long Worth()
        { long n = 0; foreach (int g in basket) n += (long)World.FairValueOf(g) * inBasket[g]; return n; }
        /// <summary>
        /// WhyList and WhyGift compare this total with the idle merchants.
        /// </summary>
        static int Merchants(World w)
        {
            // Each good in the basket travels with its own merchants.
            int n = 0; foreach (int g in basket) n += w.MerchantsFor(Pk.Me, g, inBasket[g]);
            return n;
        }
        /// <summary>
        /// Basket worth divided by the pay good's value, rounded, with the divisor floored at 1.
        /// For example, a worth of 1200 paid in a good valued 40 gives 30; an empty basket gives 0.
        /// </summary>
        static int Fair(int pay) { return basket.Count == 0 ? 0 : (int)Math.Round((double)Worth() / Math.Max(1, World.FairValueOf(pay))); }

        /// <summary>
        /// Stamps Pk.Me on the command before WorldSession.Do; Post and Gift treat a non-null
        /// result as an error message.
        /// </summary>
        static string Send(Command c) { c.Player = Pk.Me; return WorldSession.Do(c); }

        // How a player stands to you, for the lists.
        static string RelWord(World w, int id)
        {
            // The alliance check comes first, so an allied bot reads "Union ally".
            if (w.Allies(id, Pk.Me)) return "Union ally";
            return w.Players[id].Bot ? "Bot lord" : "Player";
        }
        /// <summary>
        /// Uses the same alliance test as RelWord, so the colour and the word always agree.
        /// </summary>
        static string RelCol(World w, int id) { return w.Allies(id, Pk.Me) ? "#2E8B2E" : "#2F6FD0"; }
        /// <summary>
        /// Distance between the two capitals; if either capital is negative the result is 1, and it
        /// is never below 1. It is used to sort and label the gift list.
        /// </summary>
        static int Cells(World w, int a, int b)
        {
            int ca = w.Players[a].Capital, cb = w.Players[b].Capital;
            return ca < 0 || cb < 0 ? 1 : Math.Max(1, w.Map.Distance(ca, cb));
        }

        // The listings a view shows: 0 union, 1 world, 2 mine.
        static List<TradeOrder> Board(World w, int me, int view)
        {
            // View 2 shows all of this player's listings at any scope; view 0 shows scope-1
            // listings of allies; any other view shows scope-0 listings of everyone else. A
            // scope-1 listing from a non-ally is never shown.
            List<TradeOrder> l = view == 2 ? w.Orders.FindAll(o => o.Seller == me)
                : view == 0 ? w.Orders.FindAll(o => o.Scope == 1 && o.Seller != me && w.Allies(o.Seller, me))
                : w.Orders.FindAll(o => o.Scope == 0 && o.Seller != me);
            // Sorting by Id gives the cards a stable order across redraws.
            l.Sort((a, b) => a.Id.CompareTo(b.Id));
            return l;
        }

        // Robbers near the straight road between two capitals.
        static bool Robbers(World w, int from, int to)
        {
            int a = w.Players[from].Capital, b = w.Players[to].Capital;
            // A missing capital or an empty camp list means there are no robbers.
            if (a < 0 || b < 0 || w.Camps.Count == 0) return false;
            Hex ha = w.Map.HexOf(a), hb = w.Map.HexOf(b);
            // The loop runs i from 1 to steps minus 1, so only the cells between the two capitals
            // are tested; capitals one step apart test nothing.
            int steps = Math.Max(1, Hex.Distance(ha, hb));
            for (int i = 1; i < steps; i++)
            {
                // Hex.Lerp gives the i-th point of the straight line; a point off the map comes
                // back negative and is skipped.
                int c = w.Map.IndexOf(Hex.Lerp(ha, hb, i, steps));
                if (c < 0) continue;
                // Lair camps are ignored; any other camp within World.RobReach of a sampled cell
                // is enough.
                foreach (var camp in w.Camps) if (camp.Kind != ThreatCamp.Lair && w.Map.Distance(camp.Cell, c) <= World.RobReach) return true;
            }
            return false;
        }

        // Players you can send goods to, union first, then the nearest.
        static List<int> GiftPlayers(World w, int me)
        {
            List<int> ids = new List<int>();
            // Keeps players other than this one who have a capital and a realm and are not wild.
            foreach (var p in w.Players) if (p.Id != me && p.Capital >= 0 && !w.IsWild(p.Id) && w.RealmOf(p.Id) != null) ids.Add(p.Id);
            ids.Sort((a, b) =>
            {
                // Allies sort as 0 and everyone else as 1, so allies come first; ties go by
                // capital distance, nearest first.
                int al = w.Allies(a, me) ? 0 : 1, bl = w.Allies(b, me) ? 0 : 1;
                return al != bl ? al.CompareTo(bl) : Cells(w, me, a).CompareTo(Cells(w, me, b));
            });
            return ids;
        }

        static string TimeLeft(World w, TradeOrder o)
        {
            // Expiry times at or above this threshold are shown as lasting until the match ends;
            // anything else shows the remaining clock time.
            return o.ExpireMs >= 1073741823L ? "until the match ends" : (Pk.Clock(o.ExpireMs - w.TimeMs) + " left");
        }

        static string Each(TradeOrder o)
        {
            // Price per unit is BuyCount over SellCount, with SellCount floored at 1. An uneven
            // ratio shows up to two decimals, so 25 for 10 gives "2.5", while 30 for 10 gives "3".
            int sell = Math.Max(1, o.SellCount);
            if (o.BuyCount % sell != 0) return ((double)o.BuyCount / sell).ToString("0.##");
            return (o.BuyCount / sell).ToString("N0");
        }

        // ---- draw ------------------------------------------------------------------

        static void Draw(Popup p, int cell)
        {
            World w = Pk.W;
            int me = Pk.Me;
            // Without a realm, the popup draws nothing.
            if (w.RealmOf(me) == null) return;
            // The "init" flag is per popup, so the static basket left over from an earlier popup
            // is emptied only once and not on every redraw.
            if (!p.State.ContainsKey("init"))
            {
                p.State["init"] = 1;
                basket.Clear(); inBasket.Clear();
            }
            // Trimming before any drawing means every section sees basket amounts no larger than
            // the holdings.
            Trim(w);
            Header(p, cell);
            DrawGoods(p);
            DrawRight(p);
            DrawBasket(p);
            DrawRoads(p);
        }

        // ---- the story at the top, like the Barracks' ---------------------------------

        static void Header(Popup p, int cell)
        {
            // The layout is the icon and level, the guide and demolish buttons, a resource strip,
            // the merchant summary, and then a banner with three cases: upgrading, top level or
            // next level.
            World w = Pk.W; RectTransform box = p.Box; int me = Pk.Me;
            Building b = w.Buildings[cell];
            BuildingDef d = World.DefOf(b.Type);
            Realm r = w.RealmOf(me);

            Pk.Img(box, d.Icon, 44, 22, 90, 90);
            Pk.Text(box, "Lv." + b.Level, 150, 24, 140, 64, 44, Pk.Blue, TextAlignmentOptions.Left, false, false, true);
            Pk.IconButton(box, "Button_01_Blue", "info", 300, 28, 56, 56, () => BuildingPopups.Guide(p, d, b.Level), "Market guide: every level");
            Pk.DemolishButton(p, box, 1390, 80, cell, "Market", b.Level, "Lv.1 has fewer merchants; caravans on the road finish their trip first.", "Your listings and goods stay.", 200);

            RectTransform have = Gui.TopLeft(Ui.Rect(box, "Have"), 960, 30, 560, 56);
            // The strip is right-aligned, and turning off childForceExpandWidth lets each child
            // keep the width that Ui.Size gives it.
            Ui.HStack(have, 10, 0, TextAnchor.MiddleRight);
            have.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
            foreach (int t in new[] { Res.Food, Res.Wood, Res.Stone, Res.Gold })
            {
                Ui.Size(Gui.Picture(have, WorldView.CostIconOf(t), 36), 36, 36);
                TextMeshProUGUI amt = Gui.Text(have, r.Amount(t).ToString("N0"), 28, Pk.Ink, TextAlignmentOptions.Left, true, false);
                // No wrapping plus a width of preferredWidth + 10 keeps long amounts such as
                // 12,345 on one line.
                amt.textWrappingMode = TextWrappingModes.NoWrap;
                Ui.Size(amt, amt.preferredWidth + 10, 56);
            }

            // Load and cell time come from w.MarketLevel, while the gold rate below uses the
            // building's own level.
            int lvl = w.MarketLevel(me), held = w.MerchantsOf(me), idle = w.MerchantsIdle(me);
            Pk.Text(box, string.Format("{0}  ·  {1} merchants free  ·  each carries {2}  ·  a cell in {3}  ·  gold {4} a minute",
                    Pk.C("#2F6FD0", "Your building"),
                    Pk.B(Pk.C("#341B19", $"{idle}/{held}")),
                    Pk.B(Pk.C("#341B19", World.LoadAt(lvl).ToString())),
                    Pk.B(Pk.C("#341B19", string.Format("{0:0.#} s", World.CellMsAt(lvl) / 1000f))),
                    World.MarketGoldAt(b.Level)),
                150, 84, 1100, 34, 23, Pk.Soft);
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 40, 124, 1560, 72);
            // A ReadyMs later than the world time means the building is still being upgraded.
            if (b.ReadyMs > w.TimeMs)
            {
                // The total is floored at 1 ms so the division is safe; the bar fill is 1 -
                // left/total, so 15 s left of 60 s fills to 0.75.
                long total = Math.Max(1, World.UpgradeSeconds(b.Type, b.Level) * 1000L);
                long left = b.ReadyMs - w.TimeMs;
                // While upgrading, the figures are those of b.Level itself.
                Pk.Text(box, string.Format("<b>Going up to Lv.{0}</b>  ·  {1} merchants  ·  each carries {2}  ·  a cell in {3:0.#} s",
                    b.Level, World.MerchantsAt(b.Level), World.LoadAt(b.Level), World.CellMsAt(b.Level) / 1000f), 60, 128, 1000, 64, 24);
                Pk.Bar(box, "Slider_01_Green", 1080, 142, 480, 36, 1 - Mathf.Clamp01((float)left / total), Pk.Clock(left));
            }
            else if (b.Level >= d.MaxLevel)
                Pk.Text(box, string.Format("<b>Top level</b>  ·  {0} merchants, {1} each, a cell in {2:0.#} s",
                    World.MerchantsAt(b.Level), World.LoadAt(b.Level), World.CellMsAt(b.Level) / 1000f), 60, 128, 1000, 64, 24);
            else
            {
                int to = b.Level + 1;
                TextMeshProUGUI text = Pk.Text(box, string.Format("<b>Next: Lv.{0}</b>  ·  {1} merchants  ·  each carries {2}  ·  a cell in {3:0.#} s  · ",
                    to, World.MerchantsAt(to), World.LoadAt(to), World.CellMsAt(to) / 1000f), 60, 128, 900, 64, 24);
                // Measures the text and shrinks its rect to fit, capped at 900, so the cost row
                // can start 6 px after it.
                float w2 = Mathf.Min(900, text.preferredWidth + 6);
                Gui.TopLeft(text.rectTransform, 60, 128, w2, 64);
                Pk.Cost(box, w.CostFor(me, b.Type, to), 60 + w2 + 6, 128, 64, 24, r, World.UpgradeSeconds(b.Type, to) * 1000L);
                // While this cell is in the build queue, a notice replaces the Upgrade button.
                if (r.BuildQueue.Exists(j => j.Cell == cell))
                    Pk.Text(box, "waits for a free builder (paid)", 1120, 140, 460, 40, 22, Pk.Orange, TextAlignmentOptions.Right);
                else
                {
                    // The button is disabled only when there is a reason that neither starts with
                    // "all" nor contains "builder"; with those reasons it stays clickable and the
                    // command goes through p.Do.
                    string why = w.CanUpgrade(me, cell);
                    Pk.Button(box, "Button_02_Green", "Upgrade", 1380, 132, 200, 56,
                        () => p.Do(new Command { Kind = CommandKind.Upgrade, A = cell }, "Market going up to Lv." + to),
                        why != null && !why.StartsWith("all") && !why.Contains("builder"), why, null, 26);
                }
            }
        }

        // ---- what I can trade, and what's in the basket --------------------------------

        static void DrawGoods(Popup p)
        {
            // Both the tab and the page come from p.State.
            World w = Pk.W; RectTransform box = p.Box; int me = Pk.Me, tab = p.Get("tab"), page = p.Get("page");
            Pk.Text(box, "Your goods", 44, 206, 300, 40, 30);
            for (int i = 0; i < Tabs.Length; i++)
            {
                // k copies i so each lambda keeps its own index; changing the tab also sends the
                // page back to 0.
                int k = i; Pk.Button(box, tab == i ? "Button_02_Orange" : "Button_02_Brown", Tabs[i], 220 + i * 130, 208, 124, 42,
                    () => { p.State["page"] = 0; p.Set("tab", k); }, false, null, null, 17);
            }

            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 40, 256, 700, 320);
            // A 6 by 2 grid, so 12 goods per page.
            const int cols = 6, rows = 2, per = cols * rows; float gap = 12;
            // Filters by tab and by holdings above zero; a good that is wholly in the basket still
            // shows, with 0 left.
            List<int> all = Goods(w, me).FindAll(x => (tab == 0 || KindOf(x) == tab) && w.GoodsOf(me, x) > 0);
            // Ceiling division with at least one page, so 13 goods make 2 pages.
            int pages = Math.Max(1, (all.Count + per - 1) / per);
            // The stored page is clamped because the list may have shrunk since it was set.
            page = Mathf.Clamp(page, 0, pages - 1);
            int sel = p.Get("sel", -1);
            if (all.Count == 0) Pk.Text(box, "Nothing of this kind to trade", 50, 366, 680, 60, 24, Pk.Soft, TextAlignmentOptions.Center);
            for (int i = page * per; i < all.Count && i < (page + 1) * per; i++)
            {
                int good = all[i], slot = i - page * per;
                // Column is slot % 6 and row is slot / 6, 112 px across and 132 px down (the tile
                // plus the name line). For example, slot 7 lands at column 1, row 1, which is x
                // 162, y 404.
                float x = 50 + slot % cols * (100 + gap), y = 266 + slot / cols * (100 + 32) + 6;
                bool on = sel == good; int left = Left(w, good);
                RectTransform frame = Pk.Piece(box, Frame(good), x, y, 100, 100);
                // The selected one keeps its pale edge, drawn in front of it.
                if (on) Pk.Piece(box, "ItemFrame_01_Normal_Yellow", x - 5, y - 5, 110, 110).SetSiblingIndex(frame.GetSiblingIndex());
                Picture(box, good, x + 4, y + 4, 92);
                Pk.Text(box, left.ToString("N0"), x, y + 100 - 28, 92, 26, 19, Pk.White, TextAlignmentOptions.Right, false, true, true);
                // Shows the amount set aside in the basket, in the tile's top-left corner.
                if (InBasket(good) > 0) Pk.Text(box, $"-{InBasket(good)}", x + 4, y + 2, 92, 24, 17, Pk.White, TextAlignmentOptions.Left, false, true, true);
                // The name under the goods, like the trees' and the guide's.
                Pk.Text(box, Name(good), x - 10, y + 100 + 1, 120, 22, 15, on ? Pk.Orange : Pk.Ink, TextAlignmentOptions.Center);
                // Tapping the selected good clears the selection, and tapping any other good
                // selects it.
                Pk.Tap(frame, () => p.Set("sel", on ? -1 : good));
                // The fair value is divided by 10 here to read as food, as in the basket line.
                Pk.Tip(frame, string.Format("{0}  ·  {1}  ·  weight {2} each  ·  worth about {3:0.#} food each", Name(good), left, World.WeightOf(good), World.FairValueOf(good) / 10f));
            }
            if (pages > 1) Pager(p, box, "page", page, pages, 590, 532);

            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", 40, 586, 700, 72);
            // The panel needs the selection to still be held, because a stale sel can outlive the
            // goods.
            if (sel >= 0 && w.GoodsOf(me, sel) > 0)
            {
                int good = sel, left = Left(w, good);
                Pk.Img(box, Pic(good), 54, 603, 38, 38);
                Pk.Text(box, "<b>" + Name(good) + "</b> " + Pk.C("#8B5C45", $"·  {left} left"), 98, 590, 256, 64, 21);
                (int step, string label)[] steps = { (1, "+1"), (10, "+10"), (100, "+100"), (-1, "Max") };
                for (int i = 0; i < steps.Length; i++)
                {
                    if (steps[i].step == 100 && KindOf(good) != 1) continue;   // +100 only for resources
                    // n copies the step for the lambda; the -1 of Max tells Put to take everything
                    // left.
                    int n = steps[i].step;
                    // The fourth button, Max, is drawn green.
                    Pk.Button(box, i == 3 ? "Button_02_Green" : "Button_02_Blue", steps[i].label, 360 + i * 92, 598, 86, 50,
                        () => Put(p, good, n), false, null, "Into the basket", 22);
                }
            }
            else Pk.Text(box, Pk.C("#8B5C45", "Tap goods, then +1 / +10 / +100 / Max to put them in the basket  ·  exclusive weapons can't be sold or given"), 56, 590, 670, 64, 20, Pk.Ink, TextAlignmentOptions.MidlineLeft, true);
        }

        static void Pager(Popup p, Transform box, string key, int page, int pages, float x, float y)
        {
            // Wraps around, so going back from the first page lands on the last.
            Pk.Button(box, "ArrowButton_01_Prev", "", x, y, 36, 36, () => p.Set(key, (page - 1 + pages) % pages), false, null, "Back", 0);
            Pk.Text(box, (page + 1) + "/" + pages, x + 38, y, 60, 36, 20, Pk.Soft, TextAlignmentOptions.Center, false, false, true);
            // Wraps forward from the last page to the first.
            Pk.Button(box, "ArrowButton_01_Next", "", x + 100, y, 36, 36, () => p.Set(key, (page + 1) % pages), false, null, "More", 0);
        }

        // ---- the right pane: the boards you sell on, the cards, and Give --------------

        static void DrawRight(Popup p)
        {
            World w = Pk.W; RectTransform box = p.Box; int me = Pk.Me, view = p.Get("view");
            for (int i = 0; i < Views.Length; i++)
            {
                int k = i;
                // Counts are taken from Board on every draw so the labels stay current.
                int n = i == 3 ? 0 : Board(w, me, i).Count;   // a Give has no board to watch
                Pk.Button(box, view == i ? "Button_02_Orange" : "Button_02_Brown", n > 0 ? $"{Views[i]} ({n})" : Views[i], 770 + i * 208, 208, 200, 42,
                    () => { p.State["cards"] = 0; if (k == 0) p.State["scope"] = 1; else if (k == 1) p.State["scope"] = 0; p.Set("view", k); }, false, null, null, 18);
            }
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 770, 256, 830, 270);
            // The gift pane replaces the cards and ends this method.
            if (view == 3) { DrawGiftList(p, 780, 264, 810); return; }
            // Three cards per page, one row.
            const int col = 3, row = 1, per = col * row; int page = p.Get("cards");
            List<TradeOrder> board = Board(w, me, view);
            int pages = Math.Max(1, (board.Count + per - 1) / per);
            page = Mathf.Clamp(page, 0, pages - 1);
            if (board.Count == 0) Pk.Text(box, view == 2 ? "You have nothing on sale: fill the basket and List it below" : "Nothing on the " + (view == 0 ? "union" : "world") + " market right now", 790, 344, 790, 60, 24, Pk.Soft, TextAlignmentOptions.Center);
            for (int i = page * per; i < board.Count && i < (page + 1) * per; i++)
                Card(p, box, board[i], 780 + (i - page * per) * 262 + 2, 266, 252, 240);
            // Shares its spot with the gift pager; only one of the two panes is drawn at a time.
            if (pages > 1) Pager(p, box, "cards", page, pages, 1450, 506);
        }

        static void Card(Popup p, Transform box, TradeOrder o, float x, float y, float cw, float ch)
        {
            World w = Pk.W;
            int me = Pk.Me;
            bool mine = o.Seller == me;
            int good = o.SellType, pay = o.BuyType, id = o.Id;
            RectTransform card = Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", x, y, cw, ch);
            if (mine)
            {
                Image img = card.GetComponent<Image>();
                // The tint is applied only if the card piece carries an Image.
                if (img != null) img.color = new Color(0.93f, 1, 0.86f);
            }
            Pk.Piece(box, Frame(good), x + 10, y + 10, 84, 84);
            Picture(box, good, x + 12, y + 12, 80);
            // Names longer than 14 characters use a smaller font.
            Pk.Text(box, "<b>" + Name(good) + "</b>", x + 104, y + 10, cw - 112, 28, Name(good).Length > 14 ? 17 : 20);
            Pk.Text(box, $"x<b>{o.SellCount:N0}</b>", x + 104, y + 38, cw - 112, 28, 21, null, TextAlignmentOptions.Left, false, false, true);
            Pk.Img(box, Pic(pay), x + 104, y + 68, 26, 26);
            Pk.Text(box, "<b>" + Each(o) + "</b> each", x + 134, y + 66, cw - 142, 30, 20);
            Pk.Text(box, mine ? Pk.C("#2E8B2E", "Yours  ·  " + (o.Scope == 1 ? "union only" : "everyone")) :
                              Pk.C(RelCol(w, o.Seller), w.Players[o.Seller].Name) + " " + Pk.C("#8B5C45", "· " + RelWord(w, o.Seller)), x + 10, y + 100, cw - 20, 26, 17);
            long left = o.ExpireMs - w.TimeMs;
            // Under 15 minutes left, the time turns red; other players' listings also show their
            // travel time to this player.
            Pk.Text(box, Pk.C(left < 15 * 60000L ? "#C83A3A" : "#8B5C45", TimeLeft(w, o)) + (mine ? "" : Pk.C("#8B5C45", "  ·  " + Pk.Clock(w.TradeMs(o.Seller, me)) + " to you")),
                    x + 10, y + 126, cw - 20, 26, 16);
            if (mine)
            {
                // A listing comes down whole.
                Pk.Button(box, "Button_02_Brown", "Take down", x + 20, y + ch - 62, cw - 40, 48,
                    () => p.Do(new Command { Kind = CommandKind.TradeCancel, A = id }, string.Format("Listing taken down  ·  {0} {1} back", o.SellCount, Name(good))), false, null, "The rest comes back to your goods", 20);
                // Your own listings end here, with no quantity or buy controls.
                return;
            }
            // Each listing keeps its own quantity under "q" plus its id, and the key is removed
            // after a buy.
            string qk = "q" + id;
            // Clamped to the range 1 to SellCount on every draw, so a listing that shrank pulls
            // the quantity down with it.
            int qty = Mathf.Clamp(p.Get(qk, 1), 1, o.SellCount);
            // A click is one tenth of the listing, so ten of them take it whole.
            int step = Math.Max(1, (int)Math.Round(o.SellCount / 10.0));
            int have = w.GoodsOf(me, pay);
            // The cost of the chosen quantity comes from World.PartPrice, not from the unit price
            // on the card.
            int cost = World.PartPrice(o, qty);
            Pk.Button(box, "Button_02_Blue", "-", x + 10, y + 160, 38, 34, () => p.Set(qk, Math.Max(1, qty - step)), false, null, null, 18);
            Pk.Text(box, qty.ToString("N0"), x + 48, y + 157, 62, 40, 21, Pk.Ink, TextAlignmentOptions.Center, false, false, true);
            Pk.Button(box, "Button_02_Blue", "+", x + 110, y + 160, 38, 34, () => p.Set(qk, Math.Min(o.SellCount, qty + step)), false, null, null, 18);
            Pk.Button(box, "Button_02_Blue", "Max", x + 154, y + 160, 86, 34, () =>
            {
                // Starts from the proportional estimate have × SellCount / BuyCount, capped at
                // SellCount and computed in long; for example, 50 gold against 100 for 200 gold
                // gives 25. The loop then steps down while PartPrice's rounding still exceeds the
                // holdings.
                int top = (int)Math.Min((long)o.SellCount, (long)have * o.SellCount / Math.Max(1, o.BuyCount));
                while (top > 1 && World.PartPrice(o, top) > have) top--;
                p.Set(qk, Math.Max(1, top));
            }, false, null, "As many as you can pay for", 16);
            // CanBuyOrder and the TradeBuy command receive the same count.
            int count = qty >= o.SellCount ? 0 : qty;   // a full take needs no share count
            string why = w.CanBuyOrder(me, id, count);
            // Clickable only when CanBuyOrder returns null.
            UiButton buy = Pk.Button(box, why == null ? "Button_02_Green" : "Button_02_Gray",
                string.Format("Buy · {0:N0}", cost), x + 10, y + 200, cw - 20, 34,
                () => { p.State.Remove(qk); p.Do(new Command { Kind = CommandKind.TradeBuy, A = id, B = count }, string.Format("Bought {0} {1} from {2} for {3} {4}  ·  their merchants bring it", qty, Name(good), w.Players[o.Seller].Name, cost, Name(pay))); },
                why != null, why, null, 18);
            // The tooltip is added only when the buy is allowed.
            if (why == null) Pk.Tip((RectTransform)buy.transform, string.Format("{0} {1} for {2} {3}  ·  {4}'s merchants bring it", qty, Name(good), cost, Name(pay), w.Players[o.Seller].Name));
        }

        static void DrawGiftList(Popup p, float x, float y, float wdt)
        {
            World w = Pk.W;
            RectTransform box = p.Box; int me = Pk.Me;
            Pk.Text(box, "Send goods to any player: fill the basket, pick who, Send gift. Players trade with each other this way.", x + 8, y, wdt - 16, 30, 18, Pk.Soft);
            List<int> order = GiftPlayers(w, me);
            // With nobody eligible, the pane shows a message and stops.
            if (order.Count == 0) { Pk.Text(box, "Nobody to send to", x, y + 90, wdt, 60, 24, Pk.Soft, TextAlignmentOptions.Center); return; }
            int to = p.Get("to", -1);
            // If the stored target is no longer eligible, the first player in the order (allies
            // first, then the nearest) is chosen and saved.
            if (!order.Contains(to)) { to = order[0]; p.State["to"] = to; }
            // With no stored "gpage", the page defaults to the one holding the target; a target at
            // index 4 gives page 1.
            const int rows = 3; int pages = Math.Max(1, (order.Count + rows - 1) / rows), page = Mathf.Clamp(p.Get("gpage", order.IndexOf(to) / rows), 0, pages - 1);
            float rowH = 54f, gap = 6f;
            for (int i = page * rows; i < order.Count && i < (page + 1) * rows; i++)
            {
                int id = order[i];
                bool on = to == id;
                float ry = y + (i - page * rows) * (rowH + gap) + 34;
                // Two blocks make the row: an outer border and an inner fill inset by 3 px when
                // selected or 2 px otherwise.
                RectTransform btn = Gui.TopLeft(Gui.Block(box, UiTheme.Hex(on ? "E0A020" : "E2CBA7"), "Player").rectTransform, x, ry, wdt - 8, rowH); Gui.TopLeft(Gui.Block(box, UiTheme.Hex(on ? "FFD968" : "FBF3E4"), "Block").rectTransform, x + (on ? 3 : 2), ry + (on ? 3 : 2), wdt - 8 - (on ? 6 : 4), rowH - (on ? 6 : 4));
                int cells = Cells(w, me, id);
                string near = Robbers(w, me, id) ? "  ·  " + Pk.C("#C83A3A", "robbers near the road") : "";
                // Any level-gap reason is added in red after the distance and travel time.
                string levelGapWhy = w.LevelGapWhy(me, id);
                Pk.Text(box, "<b>" + w.Players[id].Name + "</b> " + Pk.C(RelCol(w, id), "· " + RelWord(w, id)) +
                    " <size=17>" + Pk.C("#8B5C45", string.Format("·  {0} cells  ·  {1}", cells, Pk.Clock(w.TradeMs(me, id)))) + near + (levelGapWhy != null ? Pk.C("#C83A3A", "  ·  " + levelGapWhy) : "") + "</size>", x + 14, ry, wdt - 30, rowH, 20);
                // Turning on raycastTarget lets the Tap on the block receive clicks.
                btn.GetComponent<Image>().raycastTarget = true;
                Pk.Tap(btn, () => p.Set("to", id));
            }
            // Same spot as the card pager in DrawRight.
            if (pages > 1) Pager(p, box, "gpage", page, pages, 1450, 506);
        }

        // ---- your basket and what it costs to carry ----------------------------------

        static void DrawBasket(Popup p)
        {
            World w = Pk.W;
            RectTransform box = p.Box;
            int me = Pk.Me, view = p.Get("view");
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", 770, 538, 830, 156);
            Pk.Text(box, basket.Count > 0 ? "Basket:" : Pk.C("#8B5C45", "The basket is empty"), 784, 544, basket.Count > 0 ? 120 : 400, 40, 22);
            for (int i = 0; i < basket.Count; i++)
            {
                // Chips sit 108 px apart from x 880, and any chip past x 1382 is replaced by a
                // "+n" count and the loop ends. Only five chips fit, so 7 goods show 5 chips and
                // "+2".
                float x = 880 + i * 108; if (x > 1382) { Pk.Text(box, "+" + (basket.Count - i), x, 546, 60, 38, 20, Pk.Soft, TextAlignmentOptions.Left, false, false, true); break; }
                int g = basket[i], n = inBasket[g];
                RectTransform chip = Gui.TopLeft(Gui.Block(box, UiTheme.Hex("B98F63"), "Chip").rectTransform, x, 546, 100, 38);
                Gui.TopLeft(Gui.Block(box, UiTheme.Hex("FFF3D6"), "Block").rectTransform, x + 2, 548, 96, 34);
                Pk.Img(box, Pic(g), x + 6, 552, 26, 26);
                Pk.Text(box, n.ToString("N0"), x + 34, 546, 62, 38, 17, null, TextAlignmentOptions.Left, false, false, true);
                // Tapping a chip takes that good out of the basket entirely.
                chip.GetComponent<Image>().raycastTarget = true; Pk.Tap(chip, () => TakeOut(p, g));
                Pk.Tip(chip, string.Format("{0} {1}  ·  tap to take out", n, Name(g)));
            }
            // The merchant count turns red when the basket needs more merchants than are idle.
            int merchants = Merchants(w), idle = w.MerchantsIdle(me);
            int mine = Board(w, me, 2).Count;
            // The listing-cap warning appears only on the listing views, not on the gift pane.
            bool many = view != 3 && mine + basket.Count > MaxListings;   // each good is one listing
            string carry = string.Format("Weight <b>{0}</b>  ·  worth about <b>{1}</b> food  ·  <b>{2}</b> merchant{3} ({4} free)",
                Weight(), Worth() / 10L, Pk.C(merchants > idle ? "#C83A3A" : "#341B19", merchants.ToString()), merchants == 1 ? "" : "s", idle);
            if (many) carry += "  ·  " + Pk.C("#C83A3A", string.Format("each good is one listing: {0} at most ({1} up now)", MaxListings, mine));
            Pk.Text(box, carry, 784, 586, 802, 30, 19);
            // Disabled while the basket is empty.
            Pk.Button(box, "Button_02_Brown", "Clear", 1480, 546, 106, 38, () => Clear(p), basket.Count == 0, "The basket is empty", null, 17);

            if (view == 3)   // gift
            {
                // DrawGiftList sets "to", and the range check comes before w.Players is indexed.
                int to = p.Get("to", -1);
                bool ok = to >= 0 && to < w.Players.Count && to != me;
                // WhyGift repeats the range check, so a bad target disables the button.
                string why = WhyGift(w, to);
                Pk.Text(box, ok ? "To <b>" + w.Players[to].Name + "</b> " + Pk.C(RelCol(w, to), "· " + RelWord(w, to)) + "  ·  " + Pk.Clock(w.TradeMs(me, to)) + " there" : "", 784, 624, 530, 56, 22);
                UiButton gift = Pk.Button(box, why != null ? "Button_02_Gray" : "Button_02_Green", "Send gift", 1350, 622, 236, 62, () => Gift(p, to), why != null, why, null, 28);
                if (why == null) Pk.Tip((RectTransform)gift.transform, "Your merchants carry it to " + w.Players[to].Name + (basket.Count > 1 ? $" ({basket.Count} loads, one a good)" : ""));
                return;
            }
            // Without a stored scope, the world view defaults to 0 (everyone) and other views to 1
            // (union); the view buttons in DrawRight store it explicitly.
            int scope = p.Get("scope", view == 1 ? 0 : 1);
            // dur indexes World.ListingNames, and the pay good defaults to gold.
            int dur = p.Get("dur", 1), pay = p.Get("pay", Res.Gold);
            Pk.Text(box, "Sell on", 784, 618, 90, 34, 19);
            // Union is scope 1 in the first slot, and Everyone is scope 0 in the second.
            foreach ((int s, string label, int slot) in new[] { (1, "Union", 0), (0, "Everyone", 1) })
            {
                int v = s; Pk.Button(box, scope == s ? "Button_02_Orange" : "Button_02_Brown", label, 866 + slot * 108, 618, 102, 34,
                    () => p.Set("scope", v), false, null, s == 1 ? "Only your union's members see it" : "Every player on the map sees it", 16);
            }
            Pk.Text(box, "for", 784, 656, 50, 34, 19);
            for (int i = 0; i < World.ListingNames.Length; i++)
            {
                int v = i; Pk.Button(box, dur == i ? "Button_02_Orange" : "Button_02_Brown", World.ListingNames[i], 830 + i * 82, 656, 76, 34,
                    () => p.Set("dur", v), false, null, "Unsold after " + World.ListingNames[i] + ", the goods come home", 16);
            }
            // For what
            int fp = Fair(pay);
            // While auto is 1, the price is overwritten with the fair value on every draw. The -/+
            // buttons set auto to 0 so a chosen price sticks, and choosing a pay good, Clear or a
            // post turns auto back on.
            if (p.Get("auto", 1) == 1) p.State["price"] = fp;
            int price = p.Get("price");
            Pk.Text(box, "Price", 1100, 618, 60, 34, 19);
            for (int i = 0; i < PayWith.Length; i++)
            {
                int res = PayWith[i]; bool on = pay == res;
                float px = 1158 + i * 40;
                RectTransform pb = Gui.TopLeft(Ui.Rect(box, "Pay"), px, 616, 38, 36);
                // Only the selected pay icon gets the two-block frame.
                if (on) { Ui.Fill(Gui.Block(pb, UiTheme.Hex("E0A020"), "Block").rectTransform); Ui.Fill(Gui.Block(pb, UiTheme.Hex("FFD968"), "Block").rectTransform, 2); }
                // A transparent Image gives the tap a target without a button look.
                pb.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);   // a tap target without the button's look
                Pk.Img(pb, WorldView.CostIconOf(res), 4, 3, 30, 30);
                Pk.Tap(pb, () => { p.State["auto"] = 1; p.Set("pay", res); });
                Pk.Tip(pb, "Ask for " + Name(res));
            }
            // The step is the fair price over 100, rounded and times 10, but at least 10. A fair
            // price of 340 gives 3.4, which rounds to 3, so the step is 30.
            int step = Math.Max(10, (int)Math.Round(fp / 10.0 / 10) * 10);
            // The minus button floors the price at 0; the plus button has no cap.
            Pk.Button(box, "Button_02_Blue", $"-{step}", 1100, 656, 60, 34, () => { p.State["auto"] = 0; p.Set("price", Math.Max(0, price - step)); }, false, null, null, 15);
            Pk.Text(box, price.ToString(), 1162, 654, 78, 38, 23, Pk.Ink, TextAlignmentOptions.Center, false, false, true);
            Pk.Button(box, "Button_02_Blue", $"+{step}", 1242, 656, 60, 34, () => { p.State["auto"] = 0; p.Set("price", price + step); }, false, null, null, 15);
            Pk.Text(box, basket.Count > 0 ? string.Format("fair ≈ {0}", fp) : "", 1306, 654, 100, 38, 16, Pk.Soft);

            // mine is the count of this player's listings, taken from Board view 2.
            string cant = WhyList(w, pay, price, mine);
            UiButton list = Pk.Button(box, cant != null ? "Button_02_Gray" : "Button_02_Green", "List", 1420, 622, 166, 62,
                () => Post(p, scope, dur, pay, price), cant != null, cant, null, 30);
            if (cant == null) Pk.Tip((RectTransform)list.transform, "Each good listed on the " + (scope == 1 ? "union" : "world") + " market (one listing each), the price shared by worth");
        }

        // Why the basket can't be listed, or null: each good is its own listing, with a cap per player.
        static string WhyList(World w, int pay, int price, int mine)
        {
            // The checks run in order and the first failure is returned.
            if (basket.Count == 0) return "The basket is empty: pick goods from your inventory";
            if (mine + basket.Count > MaxListings) return string.Format("At most {0} listings of yours ({1} now; each good is one)", MaxListings, mine);
            if (price <= 0) return "Set a price";
            // Asking for a good that is in the basket is refused.
            if (basket.Contains(pay)) return Name(pay) + " can't be sold for " + Name(pay) + ": ask for something else";
            int need = Merchants(w), free = w.MerchantsIdle(Pk.Me);
            // The merchant check reads the load at the current market level.
            if (need > free) return string.Format("Needs {0} merchants ({1} weight, {2} each); {3} are free", need, Weight(), World.LoadAt(w.MarketLevel(Pk.Me)), free);
            // Each share of the price is checked with CanPost as the listing it would become.
            foreach (var part in Split(price)) { string why = w.CanPost(Pk.Me, part.Good, part.Count, pay, part.Price); if (why != null) return Name(part.Good) + ": " + why; }
            return null;
        }

        // The price shared out over the goods by what each is worth; rounding moves the total a little.
        static List<(int Good, int Count, int Price)> Split(int price)
        {
            List<(int, int, int)> parts = new List<(int, int, int)>();
            // The basket worth is floored at 1 so the division is safe.
            long total = Math.Max(1, Worth());
            foreach (int g in basket)
            {
                int n = inBasket[g];
                // Each good's share is price × its worth / total, rounded and at least 1. With a
                // price of 100 and three goods of equal worth, each part is 33, so the posted
                // total is 99.
                parts.Add((g, n, Math.Max(1, (int)Math.Round((double)price * World.FairValueOf(g) * n / total))));
            }
            return parts;
        }

        static void Post(Popup p, int scope, int dur, int pay, int price)
        {
            World w = Pk.W;
            // Runs WhyList again with a fresh listing count before anything is sent.
            string why = WhyList(w, pay, price, Board(w, Pk.Me, 2).Count);
            if (why != null) { p.Toast(why, true); return; }
            int posted = 0; string err = null;
            foreach (var part in Split(price))
            {
                // A packs the good and the pay good as good × 65536 + pay, and S carries
                // "scope,dur"; each good becomes one TradePost.
                string bad = Send(new Command { Kind = CommandKind.TradePost, A = part.Good * 65536 + pay, B = part.Count, C = part.Price, S = scope + "," + dur });
                // The first failure stops the loop, and listings already posted stay up and are
                // counted in the toast.
                if (bad != null) { err = Name(part.Good) + ": " + bad; break; }
                posted++;
            }
            if (err != null) p.Toast("Can't: " + err + (posted > 0 ? $" ({posted} listed)" : ""), true);
            else p.Toast("Listed on the " + (scope == 1 ? "union" : "world") + " market for " + World.ListingNames[Mathf.Clamp(dur, 0, 2)] + (posted > 1 ? $" ({posted} listings)" : ""), false);
            // The basket is emptied even after a partial failure, and auto pricing comes back on.
            basket.Clear(); inBasket.Clear(); p.State["auto"] = 1; p.Redraw();
        }

        static string WhyGift(World w, int to)
        {
            // Same order of checks as WhyList, without the price and the listing cap.
            if (basket.Count == 0) return "The basket is empty: pick goods from your inventory";
            if (to < 0 || to >= w.Players.Count || to == Pk.Me) return "Pick a player";
            int need = Merchants(w), free = w.MerchantsIdle(Pk.Me);
            if (need > free) return string.Format("Needs {0} merchants ({1} weight, {2} each); {3} are free", need, Weight(), World.LoadAt(w.MarketLevel(Pk.Me)), free);
            // CanGift checks each good with its full basket amount.
            foreach (int g in basket) { string bad = w.CanGift(Pk.Me, to, g, inBasket[g]); if (bad != null) return Name(g) + ": " + bad; }
            return null;
        }

        static void Gift(Popup p, int to)
        {
            World w = Pk.W;
            string why = WhyGift(w, to);
            if (why != null) { p.Toast(why, true); return; }
            int sent = 0; string err = null;
            foreach (int g in new List<int>(basket))   // one gift at a time; a bad one stops the rest
            {
                // A is the receiver, B the good and C the basket amount.
                string bad = Send(new Command { Kind = CommandKind.TradeGift, A = to, B = g, C = inBasket[g] });
                if (bad != null) { err = Name(g) + ": " + bad; break; }
                sent++;
            }
            if (err != null) p.Toast("Can't: " + err + (sent > 0 ? $" ({sent} sent)" : ""), true);
            else p.Toast("A gift for " + w.Players[to].Name + "  ·  merchants on the road, " + Pk.Clock(w.TradeMs(Pk.Me, to)) + " there", false);
            // The basket is emptied whether or not every gift went out.
            basket.Clear(); inBasket.Clear(); p.Redraw();
        }

        // ---- the road: what's out and what's coming back -------------------------------

        static void DrawRoads(Popup p)
        {
            World w = Pk.W;
            RectTransform box = p.Box;
            int me = Pk.Me;
            // Keeps every transit this player owns, plus transits owned by others that come to
            // this player on leg 0.
            List<Transit> road = w.Transits.FindAll(t => t.Owner == me || (t.To == me && t.Leg == 0));
            int merchantsOut = 0, mine = 0;
            // Only owned transits count toward merchants out; merchants held by listings are
            // counted separately.
            foreach (Transit t in w.Transits) if (t.Owner == me) merchantsOut += t.Merchants;
            foreach (TradeOrder o in w.Orders) if (o.Seller == me) mine += o.Merchants;

            Pk.Text(box, "On the road " + Pk.C("#8B5C45", string.Format("·  {0}/{1} merchants out", merchantsOut, w.MerchantsOf(me)) + (mine > 0 ? string.Format("  ·  {0} with your listings", mine) : "")), 44, 664, 460, 40, 26);
            Pk.Button(box, "Button_02_Yellow", "Nature Exchange", 520, 662, 230, 42,
                () => Nature(p),
                false, null, string.Format("Food, wood and stone swapped at once, less a {0}% fee  ·  {1} of {2} left today", World.NatureFeePercent, w.NatureLeft(me), World.NaturePerDay), 20);
            // An empty road shows a message and draws no cards.
            if (road.Count == 0) { Pk.Text(box, "No merchants on the road", 50, 754, 600, 60, 26, Pk.Soft); return; }
            // Three cards per page, with the stored page clamped to the pages that exist.
            const int rows = 3; int page = Mathf.Clamp(p.Get("roads"), 0, Math.Max(1, (road.Count + rows - 1) / rows) - 1);
            float tall = 176;
            for (int i = page * rows; i < road.Count && i < (page + 1) * rows; i++)
            {
                Transit t = road[i];
                float x = 40 + (i - page * rows) * 400 + 4, y = 714;
                // back is true for this player's own transits, whether outbound or returning; kind
                // 1 is a gift, and other is the other party.
                bool back = t.Owner == me, gift = t.Kind == 1;
                int other = back ? t.To : t.Owner;
                Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", x, y, 380, tall);
                string title = !back ? (gift ? "Gift from " + w.Players[other].Name : "Bought from " + w.Players[other].Name) :
                    gift ? "Gift to " + w.Players[other].Name : "Sold to " + w.Players[other].Name;
                Pk.Text(box, "<b>" + title + "</b> " + Pk.C(RelCol(w, other), "· " + RelWord(w, other)), x + 14, y + 8, 352, 32, 21);

                Pk.Text(box, back ? string.Format("{0} merchant{1}  ·", t.Merchants, t.Merchants > 1 ? "s" : "") : "their merchants  ·", x + 14, y + 42, 170, 34, 18);
                // Goods are shown unless this is an owned transit on leg 1, where the goods have
                // already been delivered.
                if (t.Leg == 0 || !back) { Pk.Img(box, Pic(t.GoodsType), x + 186, y + 47, 24, 24); Pk.Text(box, string.Format("{0:N0} {1}", t.GoodsCount, Name(t.GoodsType)), x + 214, y + 42, 152, 34, 18); }
                else Pk.Text(box, "the goods delivered", x + 186, y + 42, 180, 34, 18, Pk.Soft);
                // A sale's merchants come home with the payment.
                bool bring = !gift && t.BackCount > 0;
                // Incoming transits read "a gift for you" or "you paid". An owned transit on leg 1
                // reads "bringing" when bring is set and "gift delivered" otherwise, and on leg 0
                // reads "a gift" or "for".
                string paid = !back ? (gift ? "a gift for you" : "you paid") : t.Leg == 1 ? (bring ? "bringing" : "gift delivered") : (gift ? "a gift" : "for");
                TextMeshProUGUI paidText = Pk.Text(box, paid, x + 14, y + 78, 352, 30, 18, Pk.Soft);
                if (bring)
                {
                    // The payment icon is placed just after the measured width of the label.
                    float pw = paidText.preferredWidth + 8;
                    Pk.Img(box, Pic(t.BackType), x + 14 + pw, y + 81, 22, 22);
                    Pk.Text(box, string.Format("{0:N0} {1}", t.BackCount, Name(t.BackType)), x + 40 + pw, y + 78, 326 - pw, 30, 18, Pk.Soft);
                }
                // Paused takes priority over every other state.
                string state = t.Paused ? Pk.C("#C83A3A", "waiting: the city is attacked") : !back ? Pk.C("#2E8B2E", "coming to you") : t.Leg == 1 ? Pk.C("#2E8B2E", "coming home") : Pk.C("#2F6FD0", "on the way");
                Pk.Text(box, state, x + 14, y + 110, 352, 26, 18);
                float prog = t.Progress;
                // The bar fills forward on leg 0 and runs backward on leg 1; the time shown is
                // NeedMs minus ElapsedMs, never below 0.
                Pk.Bar(box, "Slider_01_Green", x + 14, y + 138, 300, 26, t.Leg == 1 ? 1 - prog : prog, Pk.Clock(Math.Max(0, t.NeedMs - t.ElapsedMs)));
            }
            // The pager shows only when there are more than three transits.
            if (Math.Max(1, (road.Count + rows - 1) / rows) > 1) Pager(p, box, "roads", page, Math.Max(1, (road.Count + rows - 1) / rows), 1280, 784);
        }

        // Food, wood and stone swapped with nature at once, less a fee.
        static void Nature(Popup p)
        {
            p.Modal(940, 470, 300, "Nature Exchange", box =>
            {
                World w = Pk.W;
                int me = Pk.Me;
                Realm r = w.RealmOf(me);
                int[] basic = { Res.Food, Res.Wood, Res.Stone };
                int from = p.Get("nfrom");
                // The target defaults to stone, and the amount defaults to 100 but never drops
                // below World.NatureMin.
                int to = p.Get("nto", Res.Stone);
                int n = Math.Max(World.NatureMin, p.Get("nn", 100));

                Pk.Text(box, string.Format("Nature delivers at once, less a {0}% fee  ·  {1} at least  ·  {2} of {3} left today", World.NatureFeePercent, World.NatureMin, Pk.B(w.NatureLeft(me).ToString()), World.NaturePerDay), 44, 66, 852, 40, 22, Pk.Soft, TextAlignmentOptions.Center);
                // Draws one row of three resource buttons for a State key, highlights the current
                // one and shows how much of it is held.
                void Pick(string label, string key, int cur, float y)
                {
                    Pk.Text(box, label, 44, y, 120, 60, 26);
                    for (int c = 0; c < basic.Length; c++)
                    {
                        int res = basic[c];
                        UiButton b = Pk.Button(box, cur == res ? "Button_02_Orange" : "Button_02_Brown", "", 170 + c * 170, y, 160, 60, () => p.Set(key, res), false, null, null, 20);
                        Pk.Img(b.transform, WorldView.CostIconOf(res), 12, 10, 40, 40);
                        Pk.Text(b.transform, Name(res), 56, 0, 100, 60, 22, Pk.White, TextAlignmentOptions.Left, false, true);
                    }
                    Pk.Text(box, string.Format("have {0:N0}", r.Amount(cur)), 690, y, 210, 60, 22, Pk.Soft, TextAlignmentOptions.Right, false, false, true);
                }
                Pick("Give", "nfrom", from, 120);
                Pick("For", "nto", to, 196);

                // The step grows with the amount: 100 at 1000 or more, 50 at 100 or more,
                // otherwise 10.
                int step = n >= 1000 ? 100 : n >= 100 ? 50 : 10;
                Pk.Text(box, "How many", 44, 278, 140, 60, 26);
                // Minus floors at World.NatureMin, and plus caps at 100000.
                Pk.Button(box, "Button_02_Blue", $"-{step}", 190, 284, 80, 48, () => p.Set("nn", Math.Max(World.NatureMin, n - step)), false, null, null, 20);
                Pk.Text(box, n.ToString("N0"), 274, 278, 120, 60, 28, Pk.Ink, TextAlignmentOptions.Center, false, false, true);
                Pk.Button(box, "Button_02_Blue", $"+{step}", 398, 284, 80, 48, () => p.Set("nn", Math.Min(100000, n + step)), false, null, null, 20);
                // Max takes all of the source resource, but never less than World.NatureMin.
                Pk.Button(box, "Button_02_Blue", "Max", 486, 284, 90, 48, () => p.Set("nn", Math.Max(World.NatureMin, r.Amount(from))), false, null, null, 20);
                Pk.Text(box, "gives " + Pk.B(World.NatureGives(n).ToString("N0")) + " " + Name(to).ToLowerInvariant(), 590, 278, 310, 60, 26, Pk.Ink, TextAlignmentOptions.Right);

                // CanNature gates Exchange with the same source, target and amount that the
                // NatureTrade command sends.
                string why = w.CanNature(me, from, to, n);
                Pk.Button(box, "Button_02_Brown", "Close", 44, 370, 260, 70, p.CloseModal, false, null, null, 28);
                Pk.Button(box, why == null ? "Button_02_Green" : "Button_02_Gray", "Exchange", 536, 370, 360, 70,
                    () => p.Do(new Command { Kind = CommandKind.NatureTrade, A = from, B = to, C = n },
                        "Exchanged " + n + " " + Name(from).ToLowerInvariant() + " for " + World.NatureGives(n) + " " + Name(to).ToLowerInvariant()), why != null, why, null, 28);
            });
        }
    }
}
