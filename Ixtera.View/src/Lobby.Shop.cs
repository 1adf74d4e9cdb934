/*
 * Builds the lobby's leaderboard list, the wallet panel and the popups for the muster, the package
 * shop and the hero portrait collection. Each popup follows one pattern. A Show method checks for
 * a profile, opens a popup and stores its body rect in a field (musterBody, shopBody or
 * portraitBody). A Fill method then clears that body and rebuilds it from Net's current profile,
 * so it can be called again at any time. The refresh methods are the shared re-entry points: they
 * refill a body only while detail is set and otherwise null the field. Buttons only send requests
 * through Net (Draw, TradeIngots, Buy), so shown counts change only when a later Purse or Fill
 * call rebuilds them.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class Lobby : MonoBehaviour
    {
        // --- the leaderboard ---------------------------------------------------------------------

        private void FillLeaderboard()
        {
            // Clearing first makes every call a full rebuild rather than an append.
            Clear(boardBody);
            NetClient net = Net;
            Leaderboard board = net?.Board;
            // Records which board object is on screen, null while loading, before any early
            // return.
            boardShown = board;
            // No client or no board yet gives a single loading line and no list.
            if (board == null)
            {
                Gui.TopLeft(Gui.Text(boardBody, "Loading the leaderboard...", 30f, GuiPro.InkSoft, TextAlignmentOptions.Center, false, false).rectTransform, 0f, 40f, popupInner, 60f);
                return;
            }
            RectTransform list = Scroll(boardBody);
            float width = popupInner;
            for (int i = 0; i < board.Rows.Count; i++)
            {
                Leaderboard.Row row = board.Rows[i];
                // The Profile button's closure captures this per-row copy of the id.
                int uid = row.Uid;
                // The player's own row gets the darker fill and a "(you)" suffix on the name.
                bool you = row.Uid == net.Uid;
                RectTransform line = Ui.Panel(list, you ? GuiPro.SandDark : GuiPro.Cream, 16f, "Row " + (i + 1)).rectTransform;
                Ui.Size(line, -1f, 84f, -1f);
                // The rank is the list position plus one, so rows 0 to 2 show ranks 1 to 3 and
                // those three get orange.
                Gui.TopLeft(Gui.Text(line, (i + 1).ToString(), 34f, i < 3 ? GuiPro.Orange : GuiPro.InkWarm, TextAlignmentOptions.Center, true, false).rectTransform, 8f, 16f, 70f, 52f);
                RectTransform picture = Ui.Rect(line, "Picture");
                Gui.TopLeft(picture, 86f, 6f, 72f, 72f);
                Avatar(picture, row.Avatar, 0, 72f, null);
                TextMeshProUGUI name = Gui.Text(line, you ? row.Name + "  (you)" : row.Name, 30f, GuiPro.Ink, TextAlignmentOptions.Left, false, false);
                // The name column starts at 176 and leaves 330 on the right for level, XP and the
                // Profile button; with popupInner 1000 it is 494 wide.
                Gui.TopLeft(name.rectTransform, 176f, 10f, width - 176f - 330f, 40f);
                // Without wrapping, a long name shrinks between 18 and 30 points instead of
                // spilling onto the UID line below.
                name.textWrappingMode = TextWrappingModes.NoWrap;
                name.enableAutoSizing = true;
                name.fontSizeMin = 18f;
                name.fontSizeMax = 30f;
                Gui.TopLeft(Gui.Text(line, $"UID {row.Uid}", 20f, GuiPro.InkFaint, TextAlignmentOptions.Left, false, false).rectTransform, 176f, 48f, width - 176f - 330f, 28f);
                // Level and XP share a 150-wide right-aligned block at width - 320, which ends 20
                // before the button at width - 156.
                Gui.TopLeft(Gui.Text(line, $"Lv {row.Level}", 34f, GuiPro.Orange, TextAlignmentOptions.Right, true, false).rectTransform, width - 320f, 8f, 150f, 44f);
                Gui.TopLeft(Gui.Text(line, $"{row.Xp} XP", 22f, GuiPro.InkSoft, TextAlignmentOptions.Right, true, false).rectTransform, width - 320f, 50f, 150f, 28f);
                // The button is 140 wide at width - 156, so it ends 16 short of the right edge.
                Gui.TopLeft((RectTransform)Gui.Button(line, "Profile", ButtonStyle.Secondary, () => ShowProfile(uid), 60f, 140f).transform, width - 156f, 12f, 140f, 60f);
            }
            // An empty board still gets a list, holding only this message.
            if (board.Rows.Count == 0)
            {
                Ui.Size(Gui.Text(list, "Nobody is ranked yet.", 28f, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false), -1f, 60f, -1f);
            }
            // A rank at or inside Leaderboard.Size is already visible in the rows, so only a rank
            // beyond it adds this line under the list.
            if (board.MyRank > Leaderboard.Size)
            {
                Ui.Size(Gui.Text(list, "You are " + Place(board.MyRank) + ".", 26f, GuiPro.InkWarm, TextAlignmentOptions.Center, false, false), -1f, 50f, -1f);
            }
        }

        // --- the wallet --------------------------------------------------------------------------

        private void Purse()
        {
            // Adds one chip to the purse stack: a translucent dark 200 by 50 panel, the currency
            // icon and the amount with group separators (12345 shows as "12,345" in an English
            // culture), auto-sized between 16 and 28.
            void Amount(string icon, int n, string what)
            {
                RectTransform chip = Ui.Panel(purse, new Color(0.08f, 0.16f, 0.28f, 0.72f), 22f, what).rectTransform;
                Ui.Size(chip, 200f, 50f, -1f);
                Gui.TopLeft(Gui.Picture(chip, icon, 40f).rectTransform, 6f, 5f, 40f, 40f);
                TextMeshProUGUI count = Gui.Text(chip, n.ToString("N0"), 28f, Color.white, TextAlignmentOptions.Left, false, true);
                Gui.TopLeft(count.rectTransform, 54f, 6f, 140f, 38f);
                count.enableAutoSizing = true;
                count.fontSizeMin = 16f;
                count.fontSizeMax = 28f;
            }

            // The whole wallet is rebuilt each time, so the old panel is destroyed first.
            if (purse != null)
            {
                Destroy(purse.gameObject);
            }
            // A profile counts only while the client is in the Lobby state; otherwise the wallet
            // is hidden.
            PlayerProfile mine = Net != null && Net.Status == NetClient.State.Lobby ? Net.Mine : null;
            // purseShows is the signature RefreshPurse compares against, e.g. "5|0|1200|30"; it is
            // set before the early return so the hidden state is remembered as "". Both methods
            // must build it in the same order and format.
            purseShows = mine == null ? "" : $"{mine.Tallies}|{mine.Stones}|{mine.Coins}|{mine.Ingots}";
            if (mine == null)
            {
                purse = null;
                return;
            }
            purse = Ui.Rect(page, "Purse");
            // Anchored at the top-left corner of the page, 28 in and 136 down, 250 by 360.
            Ui.At(purse, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(28f, -136f), new Vector2(250f, 360f));
            Ui.VStack(purse, 6f, 0, TextAnchor.UpperLeft);
            Amount(TallyIcon, mine.Tallies, "Bronze Tallies");
            Amount(StoneIcon, mine.Stones, "Smithing Stones");
            Amount(CoinIcon, mine.Coins, "Coins");
            Amount(IngotIcon, mine.Ingots, "Ingots");
            RectTransform buttons = Ui.Rect(purse, "Buttons");
            Ui.Size(buttons, 250f, 60f, -1f);
            Ui.HStack(buttons, 8f, 0, TextAnchor.MiddleLeft);
            Gui.Button(buttons, "Muster", ButtonStyle.Gold, () => ShowMuster(), 58f, 132f);
            // The Shop button is added when Net is null or the login is a student; ShowShop itself
            // sends a missing profile to login and ignores non-students.
            if (Net == null || Net.Student)
            {
                Gui.Button(buttons, "Shop", ButtonStyle.Go, () => ShowShop(), 58f, 108f);
            }
            RectTransform collections = Ui.Rect(purse, "Collections");
            Ui.Size(collections, 250f, 60f, -1f);
            Ui.HStack(collections, 8f, 0, TextAnchor.MiddleLeft);
            // Page 0 opens the portrait overview grid rather than a single portrait.
            Gui.Button(collections, "Portraits", ButtonStyle.Primary, () => ShowPortraits(0), 58f, 132f);
            Gui.Button(collections, "Weapons", ButtonStyle.Primary, () => ShowWeapons(0), 58f, 108f);
        }

        private void RefreshPurse()
        {
            PlayerProfile mine = Net?.Mine;
            // Same signature as Purse; a null profile short-circuits before Net.Status is read,
            // and a non-lobby state gives "" so a visible wallet is torn down.
            string shows = mine == null || Net.Status != NetClient.State.Lobby ? "" : $"{mine.Tallies}|{mine.Stones}|{mine.Coins}|{mine.Ingots}";
            // The wallet is rebuilt only on a change of signature, and only when there is a page
            // to hang it on.
            if (page != null && shows != purseShows)
            {
                Purse();
            }
            // An open muster is refilled only while detail is set; otherwise the stale body is
            // dropped so later refreshes stop drawing into it.
            if (musterBody != null && detail != null)
            {
                FillMuster();
            }
            else
            {
                musterBody = null;
            }
            // The same rule holds for the shop; the return only skips nulling a body that is still
            // live.
            if (shopBody != null && detail != null)
            {
                FillShop();
                return;
            }
            shopBody = null;
        }

        // --- the muster --------------------------------------------------------------------------

        // The four currencies' pictures, on the wallet, the muster and the shop.
        private const string TallyIcon = "Economy_Coin_02_Bronze", StoneIcon = "Material_Ore_02_01",
            CoinIcon = "Economy_Coin_02_Gold", IngotIcon = "Economy_Goldbar_01";

        /// <summary>
        /// Without a profile the player is sent to login instead.
        /// </summary>
        private void ShowMuster()
        {
            if (Net?.Mine == null)
            {
                ShowLogin();
                return;
            }
            // Clearing the last draw makes the popup open on the trade rows rather than old
            // results.
            Net.LastDraw = null;
            RectTransform popup = this.Popup(1040f);
            // musterBody is the hook RefreshPurse uses to refill this popup later.
            musterBody = Ui.Rect(popup, "Muster");
            Ui.VStack(musterBody, 14f, 0, TextAnchor.UpperLeft);
            FillMuster();
        }

        private void FillMuster()
        {
            Clear(musterBody);
            PlayerProfile mine = Net?.Mine;
            if (mine == null)
            {
                // With no profile the body stays empty after Clear.
                return;
            }
            Ui.Size(Gui.Text(musterBody, "The Muster", 46f, GuiPro.Ink, TextAlignmentOptions.Center, false, false), -1f, 60f, -1f);
            Ui.Size(Gui.Text(musterBody, "Heroes are drawn with Bronze Tallies, weapons with Smithing Stones. Most draws give 1 fragment; some give a pile "
                + "(heroes 3, 9, 27 or 81; weapons 2, 4, 8 or 16). Ten draws always hold a pile, and every 50th draw without a big one gives one.",
                24f, GuiPro.InkSoft, TextAlignmentOptions.Center, false, false), -1f, -1f, -1f);
            // Each banner gets its own currency, pity counter and icon: Tallies for heroes, Stones
            // for weapons.
            MusterColumn(Muster.HeroBanner, "Heroes", "Item_Card_01_Color", $"Fragments of the {HeroKit.Portraits.Length} named heroes: repair and raise their portraits.", mine.Tallies, mine.HeroSinceBig, TallyIcon);
            MusterColumn(Muster.WeaponBanner, "Exclusive weapons", "Gear_Weapons_Sword_01", $"Fragments of the {Rewards.Weapons.Length} soldiers' own weapons.", mine.Stones, mine.WeaponSinceBig, StoneIcon);
            (byte banner, List<(byte, int, int)> awards)? draw = Net.LastDraw;
            // Results of the last draw take the place of the trade rows; trades show only when no
            // draw is held.
            if (draw.HasValue)
            {
                Ui.Size(Gui.Text(musterBody, "You drew", 30f, GuiPro.Orange, TextAlignmentOptions.Left, false, false), -1f, 40f, -1f);
                RectTransform drawn = Ui.Rect(musterBody, "Drawn");
                GridLayoutGroup grid = drawn.gameObject.AddComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(180f, 150f);
                grid.spacing = new Vector2(10f, 10f);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                // Cells are 180 wide with 10 spacing, so n columns need 190n - 10; with popupInner
                // 960 that gives floor(970 / 190) = 5 columns, and never fewer than 1.
                grid.constraintCount = Mathf.Max(1, Mathf.FloorToInt((popupInner + 10f) / 190f));
                grid.childAlignment = TextAnchor.UpperCenter;
                foreach ((byte kind, int id, int count) in draw.Value.awards)
                {
                    // The frame marks a big pile (Muster.Big, checked against the banner that
                    // matches the kind), then any other pile, then a single fragment.
                    RectTransform card = Gui.Spawn(Muster.Big(kind == Rewards.HeroKind ? Muster.HeroBanner : Muster.WeaponBanner, count) ? "ItemFrame_01_Normal_Yellow" : count > 1 ? "ItemFrame_01_Normal_Plum" : "ItemFrame_01_Normal_Gray", drawn);
                    if (kind == Rewards.HeroKind)
                    {
                        RectTransform bust = Ui.Rect(card, "Bust");
                        Gui.TopLeft(bust, 45f, 8f, 90f, 90f);
                        Avatar(bust, "portrait:" + id, 0, 90f, null);
                    }
                    else
                    {
                        Gui.TopLeft(Gui.Picture(card, "Gear_Weapons_Sword_01", 80f).rectTransform, 50f, 12f, 80f, 80f);
                    }
                    // Weapon names come from PawnTable at level 1 and fall back to the id digits;
                    // hero names come from Rewards.
                    string name = kind != Rewards.HeroKind ? PawnTable.Get(id, 1)?.Name ?? id.ToString() : Rewards.Name(kind, id);
                    // Piles get white text on their coloured frame, singles the ink colour on
                    // grey.
                    TextMeshProUGUI label = Gui.Text(card, $"{name}  <b>x{count}</b>", 20f, count > 1 ? Color.white : GuiPro.Ink, TextAlignmentOptions.Center, false, count > 1);
                    Gui.TopLeft(label.rectTransform, 4f, 104f, 172f, 40f);
                    label.enableAutoSizing = true;
                    label.fontSizeMin = 13f;
                    label.fontSizeMax = 20f;
                    // Every card gets the same pop-in, so a ten-draw appears together.
                    Tween.PopIn(card, 0.38f, 0f, 0.82f);
                }
            }
            else
            {
                Ui.Size(Gui.Text(musterBody, $"Trade Ingots: 10 for a Bronze Tally or a Smithing Stone. You have <b>{mine.Ingots}</b> Ingots.", 24f, GuiPro.InkWarm, TextAlignmentOptions.Left, false, false), -1f, 36f, -1f);
                // The sign picks the target currency: 1 trades into Tallies, -1 into Stones.
                TradeRow(TallyIcon, "Bronze Tallies", 1);
                TradeRow(StoneIcon, "Smithing Stones", -1);
            }
        }

        /// <summary>
        /// One banner: what it gives, what you hold to draw with, how many draws until a big pile
        /// is sure, and a draw of one or of ten.
        /// </summary>
        private void MusterColumn(byte banner, string title, string picture, string blurb, int have, int sinceBig, string icon)
        {
            // Title and blurb are popupInner - 530 wide, which keeps them clear of the two draw
            // buttons on the right.
            RectTransform row = Ui.Panel(musterBody, GuiPro.Cream, 20f, title).rectTransform;
            Ui.Size(row, -1f, 150f, -1f);
            Gui.TopLeft(Gui.Picture(row, picture, 110f).rectTransform, 20f, 20f, 110f, 110f);
            Gui.TopLeft(Gui.Text(row, title, 32f, GuiPro.Ink, TextAlignmentOptions.Left, false, false).rectTransform, 150f, 10f, popupInner - 530f, 42f);
            Gui.TopLeft(Gui.Text(row, blurb, 20f, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false).rectTransform, 150f, 54f, popupInner - 530f, 50f);
            Gui.TopLeft(Gui.Picture(row, icon, 34f).rectTransform, 150f, 108f, 34f, 34f);
            // The BigPityAt-th draw without a big pile is a big one.
            Gui.TopLeft(Gui.Text(row, $"<b>{have:N0}</b> {Muster.CurrencyNames(banner)}  ·  a big pile within {Muster.BigPityAt - sinceBig} draws",
                20f, GuiPro.InkWarm, TextAlignmentOptions.Left, false, false).rectTransform, 192f, 110f, popupInner - 572f, 32f);
            // The pity text above shows BigPityAt minus the draws since the last big pile; at
            // sinceBig 0 it shows the full BigPityAt.
            foreach (int times in new[] { 1, 10 })
            {
                // The button's closure captures this per-iteration copy of the count.
                int n = times;
                UiButton draw = Gui.Button(row, $"Draw {n}", n == 1 ? ButtonStyle.Primary : ButtonStyle.Gold, () => Net?.Draw(banner, n), 72f, 170f);
                // Draw 1 sits at popupInner - 370 and Draw 10 at popupInner - 190; each is 170
                // wide with a 10 gap between them.
                Gui.TopLeft((RectTransform)draw.transform, popupInner - (n == 1 ? 370f : 190f), 39f, 170f, 72f);
                // A draw of n needs n times DrawCost; the button is disabled below that.
                draw.Interactable = have >= n * Muster.DrawCost;
                // The singular currency name is used only when the total cost is exactly 1.
                draw.Why = $"needs {n * Muster.DrawCost} " + (n * Muster.DrawCost == 1 ? Muster.CurrencyName(banner) : Muster.CurrencyNames(banner));
            }
        }

        /// <summary>Ingots traded into one currency: sign 1 for Bronze Tallies, -1 for Smithing Stones.</summary>
        private void TradeRow(string icon, string what, int sign)
        {
            // A missing profile counts as 0 Ingots, which disables both trade buttons.
            int ingots = Net?.Mine?.Ingots ?? 0;
            RectTransform row = Ui.Rect(musterBody, what);
            Ui.HStack(row, 14f, 0, TextAnchor.MiddleLeft);
            Ui.Size(row, -1f, 80f, -1f);
            Ui.Size(Gui.Picture(row, icon, 48f), 48f, 48f);
            Ui.Size(Gui.Text(row, what, 26f, GuiPro.Ink, TextAlignmentOptions.Left, false, false), 240f, 80f);
            foreach (int times in new[] { 1, 10 })
            {
                int n = times;
                // The requested amount carries the sign: ten Stones sends -10, one Tally sends 1,
                // each costing n times IngotsPerTally.
                UiButton trade = Gui.Button(row, $"{n} for {n * Muster.IngotsPerTally} Ingots", ButtonStyle.Secondary, () => Net?.TradeIngots(sign * n), 72f, 280f);
                trade.Interactable = ingots >= n * Muster.IngotsPerTally;
                trade.Why = $"needs {n * Muster.IngotsPerTally} Ingots";
            }
        }

        // --- the shop ----------------------------------------------------------------------------

        /// <summary>One line of what a package holds: the currency's picture and the amount.</summary>
        private static void PackageLine(RectTransform box, string icon, int n, string what, float y)
        {
            // The 36-point icon sits 4 below the top of the 44-high text box, which centres it on
            // the text line.
            Gui.TopLeft(Gui.Picture(box, icon, 36f).rectTransform, 30f, y + 4f, 36f, 36f);
            Gui.TopLeft(Gui.Text(box, $"{n:N0} {what}", 24f, Color.white, TextAlignmentOptions.Left, true, true).rectTransform, 78f, y, 200f, 44f);
        }

        private void ShowShop()
        {
            if (Net?.Mine == null)
            {
                ShowLogin();
                return;
            }
            // Non-students get no shop popup at all; the call returns silently.
            if (!Net.Student)
            {
                return;
            }
            // The wallet is requested before the popup is built, so the first fill can show the
            // asking state.
            Net.AskWallet();
            RectTransform popup = this.Popup(1040f);
            // shopBody is the hook RefreshPurse uses to refill the shop when new wallet data
            // arrives.
            shopBody = Ui.Rect(popup, "Shop");
            Ui.VStack(shopBody, 16f, 0, TextAnchor.UpperLeft);
            FillShop();
        }

        private void FillShop()
        {
            Clear(shopBody);
            NetClient net = Net;
            if (net?.Mine == null)
            {
                return;
            }
            Ui.Size(Gui.Text(shopBody, "Shop", 46f, GuiPro.Ink, TextAlignmentOptions.Center, false, false), -1f, 60f, -1f);
            // Adcoins encodes three states: a non-negative balance, exactly -1 for a login without
            // adcoins, and any other negative value while the answer is pending.
            string wallet = net.Adcoins >= 0 ? $"You have <b>{net.Adcoins:N0}</b> adcoins."
                : net.Adcoins == -1 ? "This login has no adcoins to spend." : "Asking for your adcoins...";
            Ui.Size(Gui.Text(shopBody, "Packages are paid in portal.academy.example adcoins. " + wallet, 24f, GuiPro.InkSoft, TextAlignmentOptions.Center, false, false), -1f, -1f, -1f);
            string[] art = { "Item_Bag_02_Brown", "Item_Chest_01_Wood", "Item_Chest_01_Purple" };
            RectTransform packages = Ui.Rect(shopBody, "Packages");
            Ui.HStack(packages, 18f, 0, TextAnchor.MiddleCenter);
            Ui.Size(packages, -1f, 470f, -1f);
            for (int i = 0; i < Shop.Packages.Length; i++)
            {
                Shop.Package pack = Shop.Packages[i];
                // Package index 2 and index 1 get their own frames; every other index uses the
                // default frame.
                RectTransform box = Gui.Spawn(i == 2 ? "ItemFrame_01_Normal_Yellow" : i == 1 ? "ItemFrame_01_Normal_Plum" : "ItemFrame_01_Normal_Blue", packages);
                Ui.Size(box, 300f, 460f, -1f);
                Gui.TopLeft(Gui.Text(box, pack.Name, 32f, Color.white, TextAlignmentOptions.Center, false, true).rectTransform, 10f, 16f, 280f, 44f);
                Gui.TopLeft(Gui.Picture(box, art[i], 130f).rectTransform, 85f, 66f, 130f, 130f);
                PackageLine(box, TallyIcon, pack.Tallies, "Bronze Tallies", 210f);
                PackageLine(box, CoinIcon, pack.Coins, "Coins", 256f);
                PackageLine(box, IngotIcon, pack.Ingots, "Ingots", 302f);
                // The closure captures this iteration's package, so each button confirms its own
                // package.
                UiButton buy = Gui.Button(box, $"{pack.Adcoins} adcoins", ButtonStyle.Go, () => ConfirmBuy(pack), 80f, 240f);
                Gui.TopLeft((RectTransform)buy.transform, 30f, 360f, 240f, 80f);
                // A negative Adcoins (none or pending) leaves buying enabled; a known balance must
                // cover the price.
                buy.Interactable = net.Adcoins < 0 || net.Adcoins >= pack.Adcoins;
                buy.Why = "not enough adcoins";
            }
        }

        private void ConfirmBuy(Shop.Package p)
        {
            // The confirm dialog replaces the shop popup.
            RectTransform popup = this.Popup(760f);
            // Nulling shopBody stops RefreshPurse from refilling a body that no longer belongs to
            // an open shop.
            shopBody = null;
            Ui.Size(Gui.Text(popup, "Buy " + p.Name + "?", 42f, GuiPro.Ink, TextAlignmentOptions.Center, false, false), -1f, 60f, -1f);
            Ui.Size(Gui.Text(popup, $"{p.Tallies} Bronze Tallies, {p.Coins:N0} Coins and {p.Ingots} Ingots for <b>{p.Adcoins} adcoins</b> from your portal.academy.example wallet.", 28f, GuiPro.InkWarm, TextAlignmentOptions.Center, false, false), -1f, -1f, -1f);
            RectTransform row = Ui.Rect(popup, "Row");
            Ui.HStack(row, 16f, 0, TextAnchor.MiddleCenter);
            Ui.Size(row, -1f, 100f, -1f);
            Gui.Button(row, "Buy", ButtonStyle.Go, () =>
            {
                // The purchase is only requested here; the shop reopens, which asks for the wallet
                // again, and a toast covers the wait.
                Net?.Buy(p.Id);
                ShowShop();
                Toast("Paying...");
            }, 96f, 240f);
            // Cancel simply reopens the shop, rebuilding it from scratch.
            Gui.Button(row, "Cancel", ButtonStyle.Secondary, ShowShop, 96f, 220f);
        }

        // --- the portrait collection -------------------------------------------------------------

        private void ShowPortraits(int page = 0)
        {
            // The page parameter hides the page field inside this method.
            NetClient net = Net;
            if (net == null || net.Mine == null)
            {
                ShowLogin();
                return;
            }
            // Page 0 is the overview grid; any other value is a portrait id shown by PortraitPage.
            portraitPage = page;
            RectTransform popup = this.Popup(1560f);
            portraitBody = Ui.Rect(popup, "Portraits");
            Ui.VStack(portraitBody, 14f, 0, TextAnchor.UpperLeft);
            FillPortraits();
        }

        private void RefreshPortraits()
        {
            // A closed popup drops portraitBody, so refreshes stop drawing into it.
            if (portraitBody == null || detail == null)
            {
                portraitBody = null;
                return;
            }
            FillPortraits();
        }

        /// <summary>
        /// Returns the profile's record for the id, or a fresh one with only Id set that is not
        /// added to the profile. A null profile also gives a fresh record.
        /// </summary>
        private static PortraitRecord RecordOf(PlayerProfile p, int id)
        {
            PortraitRecord record = p?.Portraits.Find(x => x.Id == id);
            if (record == null)
            {
                record = new PortraitRecord();
                record.Id = id;
            }
            return record;
        }

        private void FillPortraits()
        {
            Clear(portraitBody);
            PlayerProfile mine = Net?.Mine;
            if (mine == null)
            {
                return;
            }
            // A tile tap stores a portrait id in portraitPage, so any non-zero value switches the
            // body to that portrait's page.
            if (portraitPage != 0)
            {
                PortraitPage(mine, portraitPage);
                return;
            }
            Ui.Size(Gui.Text(portraitBody, "Hero portraits", 46f, GuiPro.Ink, TextAlignmentOptions.Center, false, false), -1f, 60f, -1f);
            Ui.Size(Gui.Text(portraitBody, "Repair a portrait from its fragments, then redraw it for a higher tier: more HP and attack, and more Expertise.", 24f, GuiPro.InkSoft, TextAlignmentOptions.Center, false, false), -1f, -1f, -1f);
            // Each row spends 130 on the class label and 226 per tile (212 wide plus 14 spacing);
            // the -14 and +14 cancel out. With popupInner 1500 that gives floor(1370 / 226) = 6
            // tiles, and never fewer than 1.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((popupInner - 130f - 14f + 14f) / 226f));
            RectTransform classes = Ui.Rect(portraitBody, "Classes");
            Ui.Size(classes, -1f, 760f, -1f);
            RectTransform list = Scroll(classes);
            // Classes run 1 to 4 and index ClassNames at cls - 1, so ClassNames needs at least
            // four entries.
            for (int cls = 1; cls <= 4; cls++)
            {
                HeroKit.Portrait[] ofClass = Array.FindAll(HeroKit.Portraits, x => x.Class == cls);
                // A class with more portraits than perRow wraps onto extra rows; only the first
                // row shows the plural class label, and later rows get an empty label so the tiles
                // stay aligned.
                for (int first = 0; first < ofClass.Length; first += perRow)
                {
                    RectTransform row = Ui.Rect(list, ClassNames[cls - 1]);
                    Ui.HStack(row, 14f, 0, TextAnchor.MiddleLeft);
                    Ui.Size(row, -1f, 176f, -1f);
                    TextMeshProUGUI label = Gui.Text(row, first == 0 ? ClassNames[cls - 1] + "s" : "", 28f, GuiPro.Orange, TextAlignmentOptions.Left, false, false);
                    Ui.Size(label, 130f, 176f, -1f);
                    label.alignment = TextAlignmentOptions.MidlineLeft;
                    for (int i = first; i < ofClass.Length && i < first + perRow; i++)
                    {
                        PortraitTile(row, ofClass[i], RecordOf(mine, ofClass[i].Id));
                    }
                }
            }
        }

        private void PortraitTile(RectTransform row, HeroKit.Portrait p, PortraitRecord rec)
        {
            // Tier 0 means not yet repaired, which gives a plainer frame and a faded bust.
            RectTransform tile = Gui.Spawn(rec.Tier > 0 ? "BasicFrame_Rectangle_04_Border_Ivory" : "BasicFrame_Rectangle_04_Border_Beige", row);
            Ui.Size(tile, 212f, 176f, -1f);
            RectTransform bust = Ui.Rect(tile, "Bust");
            Gui.TopLeft(bust, 8f, 8f, 84f, 84f);
            Avatar(bust, "portrait:" + p.Id, rec.Tier, 84f, null);
            if (rec.Tier == 0)
            {
                foreach (Image image in bust.GetComponentsInChildren<Image>())
                {
                    // Multiplying by this colour keeps RGB and cuts each image's alpha to 45
                    // percent.
                    image.color *= new Color(1f, 1f, 1f, 0.45f);
                }
            }
            TextMeshProUGUI name = Gui.Text(tile, p.Name, 26f, GuiPro.Ink, TextAlignmentOptions.Left, false, false);
            Gui.TopLeft(name.rectTransform, 98f, 8f, 108f, 60f);
            name.enableAutoSizing = true;
            name.fontSizeMin = 14f;
            name.fontSizeMax = 24f;
            TextMeshProUGUI tier = Gui.Text(tile, TierWord(rec.Tier), 24f, GuiPro.Ink, TextAlignmentOptions.Left, false, false);
            Gui.TopLeft(tier.rectTransform, 98f, 66f, 108f, 30f);
            tier.enableAutoSizing = true;
            tier.fontSizeMin = 14f;
            tier.fontSizeMax = 22f;
            // The cost of the next tier is Cost indexed by the current tier; at MaxTier or above
            // there is none and only the fragment count shows.
            int cost = rec.Tier >= Portraits.MaxTier ? 0 : Portraits.Cost[rec.Tier];
            string fragments = rec.Tier >= Portraits.MaxTier ? $"{rec.Fragments} fragments" : $"{rec.Fragments}/{cost} fragments";
            // Green marks enough fragments for the next step: 12 against a cost of 10 shows
            // "12/10" in green. A cost of 0 at the top tier is never green.
            TextMeshProUGUI count = Gui.Text(tile, fragments, 22f, rec.Fragments >= cost && cost > 0 ? new Color(0.2f, 0.55f, 0.2f) : GuiPro.InkSoft, TextAlignmentOptions.Left, false, false);
            Gui.TopLeft(count.rectTransform, 8f, 130f, 196f, 36f);
            count.enableAutoSizing = true;
            count.fontSizeMin = 14f;
            count.fontSizeMax = 20f;
            int id = p.Id;
            // Tapping a tile turns the same body into that portrait's page, clearing keepExpertise
            // before the refill.
            Gui.Pressable(tile, () =>
            {
                portraitPage = id;
                keepExpertise.Clear();
                FillPortraits();
            });
        }

        public static string TierWord(int tier)
        {
            // The tier's colour is darkened toward black by 45 percent for tier 0 and 35 percent
            // otherwise, then wrapped in bold. The tier must be a valid index into TierName.
            return "<b><color=" + UiTheme.Html(Color.Lerp(TierColour(tier), Color.black, tier == 0 ? 0.45f : 0.35f)) + ">" + Portraits.TierName[tier] + "</color></b>";
        }
    }
}
