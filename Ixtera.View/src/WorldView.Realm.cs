/*
 * Draws the Realm card for the player Me. RealmHeader builds the fixed parts of the card: the
 * level label, the title line, the tab buttons and the shortcuts. RefreshRealm redraws the parts
 * that change with the world. It fills rLabel and rTitle, recolours the tabs, then clears and
 * rebuilds the upgrade strip and the page for the selected tab (realmTab), so RealmHeader must
 * have run before it. Tab taps, the upgrade and cancel buttons and the era button all end by
 * calling RefreshRealm; the upgrade and cancel buttons first send a Command through
 * WorldSession.Do. Small static helpers (At, Frame, Bar, Good, ClockMs) place labels, frames and
 * bars and format colours and durations.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Ixtera.View
{
    /// <summary>
    /// The Realm screen: a card over the village.
    /// </summary>
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>Builds the Realm card's header: the capital's level, its
        /// title line, the page tabs and the shortcuts to other screens.</summary>
        void RealmHeader()
        {
            // The level label starts empty; RefreshRealm writes "CAPITAL LV.n" into it.
            RectTransform lr = Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", realmCard), 590f, 30f, 460f, 62f);
            rLabel = Gui.SetText(lr, "");
            // fontSizeMax takes the prefab's own size, so auto-sizing can only shrink the text,
            // down to 18, and never enlarge it.
            if (rLabel != null) { rLabel.enableAutoSizing = true; rLabel.fontSizeMin = 18f; rLabel.fontSizeMax = rLabel.fontSize; }
            Tween.Bounce(lr, 0.4f, 0.12f);
            // The close button sits at a fixed spot in the top right of the card and calls
            // CloseRealm.
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", realmCard), 1504f, 26f, 103f, 105f),
                CloseRealm);

            // The capital's title line beside its portrait.
            Gui.TopLeft(Ui.Icon(realmCard, World.DefOf(World.Hall).Icon, 72f).rectTransform, PageX, 30f, 72f, 72f);
            // The title also starts empty and is filled by RefreshRealm. Auto-sizing between 16
            // and 24 keeps the long line inside its 1484-wide frame.
            rTitle = Gui.Text(realmCard, "", 24f, GuiPro.InkSoft, TextAlignmentOptions.Left);
            Gui.TopLeft(rTitle.rectTransform, PageX, 104f, 1484f, 40f);
            rTitle.enableAutoSizing = true; rTitle.fontSizeMin = 16f; rTitle.fontSizeMax = 24f;

            // The page tabs, then the shortcuts to the other screens.
            string[] names = { "Realm", "People", "Limits", "Buildings" };
            // The list is cleared before the buttons are added again, so its order always matches
            // names. RefreshRealm compares each list index with realmTab to colour the tabs.
            realmTabs.Clear();
            for (int ti = 0; ti < names.Length; ti++)
            {
                // The loop variable is copied because all lambdas in a C# for loop share one
                // variable. Without the copy, every tab would set realmTab to 4, the value the
                // loop ends on.
                int t = ti;
                UiButton tab = Gui.Button(realmCard, names[ti], ButtonStyle.Secondary, () => { realmTab = t; RefreshRealm(); }, 60f, 176f);
                // Tabs are 176 wide with a gap of 10, so tab 2 ("Limits") starts at PageX + 372.
                Gui.TopLeft((RectTransform)tab.transform, PageX + ti * (176f + 10f), 260f, 176f, 60f);
                realmTabs.Add(tab);
            }
            // The shortcuts are 180 wide and placed 190 apart, at x 842, 1032, 1222 and 1412. Only
            // the Research button is kept, because RefreshRealm hides it before era 2.
            float sx = 842f;
            // Each shortcut closes the Realm card before it opens the other screen.
            rResearch = Shortcut(sx, "Research", () => { CloseRealm(); OpenResearch(); });
            Shortcut(sx + 190f, "Castle Door", () => { CloseRealm(); OpenDoor(); });
            Shortcut(sx + 190f * 2, "Market", () => { CloseRealm(); OpenMarket(); });
            Shortcut(sx + 190f * 3, "Admin Duty", () => { CloseRealm(); OpenDuty(); });
        }

        /// <summary>A shortcut on the Realm card that opens another screen.</summary>
        UiButton Shortcut(float x, string text, Action tap)
        {
            // y 258 and height 64 line the yellow shortcut buttons up with the tabs, which sit at
            // y 260 with height 60.
            RectTransform tab = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", realmCard), x, 258f, 180f, 64f);
            TextMeshProUGUI label = Gui.SetText(tab, text);
            if (label != null) { label.enableAutoSizing = true; label.fontSizeMin = 16f; label.fontSizeMax = 24f; }
            return Gui.Pressable(tab, tap);
        }

        /// <summary>
        /// Rebuilds everything on the card that depends on the world for the player Me. It can run
        /// many times; each run destroys and rebuilds the strip and the page.
        /// </summary>
        void RefreshRealm()
        {
            // Nothing is drawn until the canvas exists.
            if (realmCanvas == null) return;
            // realmRefreshAt is set one second past now. Unscaled time is used, so the value does
            // not depend on Time.timeScale.
            realmRefreshAt = Time.unscaledTime + 1f;
            Realm r = world.RealmOf(Me);
            WorldPlayer p = world.Players[Me];
            // With no realm or no capital (a negative Capital index) there is nothing to show, so
            // the card closes instead.
            if (r == null || p.Capital < 0) { CloseRealm(); return; }
            Building hall = world.Buildings[p.Capital];
            rLabel.text = string.Format("CAPITAL LV.{0}", r.HallLevel);
            // Finds the level range of the current stage by widening both ends while the next
            // level has the same stage. For example, if levels 4 to 6 share a stage and HallLevel
            // is 5, stageFirst moves to 4 and stageLast to 6, which shows "Lv.4-6". The ends stop
            // at 1 and at World.HallTop.
            int stageFirst = r.HallLevel, stageLast = r.HallLevel;
            while (stageFirst > 1 && World.StageOf(stageFirst - 1) == World.StageOf(r.HallLevel)) stageFirst--;
            while (stageLast < World.HallTop && World.StageOf(stageLast + 1) == World.StageOf(r.HallLevel)) stageLast++;
            // The "never be demolished" text is a fixed string, not a value read from the world.
            rTitle.text = string.Format("{0}  ·  <b>{1}</b> (Lv.{2}-{3})  ·  {4}  ·  {5} plots  ·  the heart of your realm: it can never be demolished",
                Ui.Rich("Your capital", UiTheme.You),
                World.StageName(r.HallLevel), stageFirst, stageLast,
                World.EraNames[r.Era], p.Tiles);
            // The Research shortcut only shows from era 2 onward.
            rResearch.gameObject.SetActive(r.Era >= 2);
            // The selected tab gets an orange background and white text. The other tabs get a
            // white background and ink text. A tab with no background image only has its text
            // recoloured.
            for (int t = 0; t < realmTabs.Count; t++)
            {
                Image b = realmTabs[t].Background;
                if (b != null) b.color = t == realmTab ? UiTheme.Hex("E47A35") : Color.white;
                if (realmTabs[t].TmpText != null) realmTabs[t].TmpText.color = t == realmTab ? Color.white : GuiPro.Ink;
            }
            // The strip is emptied and then rebuilt by UpgradeStrip, which draws exactly one card
            // into it.
            Clear(realmStrip);
            UpgradeStrip(r, hall);
            Clear(realmPage);
            // Any realmTab value other than 0, 1 or 2 shows the Buildings tab.
            if (realmTab == 0) RealmTabPage(r);
            else if (realmTab == 1) PeopleTab(r);
            else if (realmTab == 2) LimitsTab(r);
            else BuildingsTab();
        }

        /// <summary>
        /// Destroys every child of rt, walking from the last index down to 0.
        /// </summary>
        static void Clear(RectTransform rt)
        {
            for (int i = rt.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(rt.GetChild(i).gameObject);
        }

        /// <summary>A label in a fixed frame, shrinking its text to fit.</summary>
        static TextMeshProUGUI At(Transform parent, string text, float x, float y, float w, float h, float size,
            Color colour, TextAlignmentOptions align = TextAlignmentOptions.Left, bool numbers = false)
        {
            // Draws one label at a fixed position and size with auto-sizing turned on.
            TextMeshProUGUI t = Gui.Text(parent, text, size, colour, align, numbers);
            Gui.TopLeft(t.rectTransform, x, y, w, h);
            t.enableAutoSizing = true;
            // The smallest size is 14, or the requested size if that is smaller. A 22 label can
            // shrink to 14, while a 12 label stays at 12.
            t.fontSizeMin = Mathf.Min(size, 14f);
            t.fontSizeMax = size;
            return t;
        }

        /// <summary>
        /// Spawns a prefab (by default the ivory bordered frame) and places it at a fixed
        /// rectangle. The strip, the resource cards and both lifeline cards are built on it.
        /// </summary>
        static RectTransform Frame(Transform parent, float x, float y, float w, float h, string prefab = "BasicFrame_Rectangle_04_Border_Ivory")
        {
            return Gui.TopLeft(Gui.Spawn(prefab, parent), x, y, w, h);
        }

        /// <summary>A bar as the art makes it, never interactable: fill and
        /// shown value.</summary>
        static void Bar(Transform parent, string prefab, float x, float y, float w, float value, string text)
        {
            // Every bar is 40 high; only its width varies.
            RectTransform bar = Gui.TopLeft(Gui.Spawn(prefab, parent), x, y, w, 40f);
            Slider s = bar.GetComponent<Slider>();
            // The value is clamped to 0..1, so 1.3 draws a full bar and a negative value an empty
            // one. interactable is false, so the player cannot drag the fill.
            if (s != null) { s.interactable = false; s.minValue = 0f; s.maxValue = 1f; s.value = Mathf.Clamp01(value); }
            // The search includes inactive children, so the value text is found even if the prefab
            // keeps its label disabled.
            TextMeshProUGUI shown = bar.GetComponentInChildren<TextMeshProUGUI>(true);
            if (shown != null) { shown.text = text; shown.enableAutoSizing = true; shown.fontSizeMin = 12f; shown.fontSizeMax = 22f; }
        }

        /// <summary>
        /// Wraps text in a green rich-text colour tag when ok is true and a red one when it is
        /// false. The need and requirement lines use it.
        /// </summary>
        static string Good(bool ok, string text) { return "<color=" + (ok ? "#2E9E52" : "#D04040") + ">" + text + "</color>"; }

        /// <summary>
        /// Formats a duration in milliseconds, rounding up to whole seconds and turning negative
        /// values into zero.
        /// </summary>
        static string ClockMs(long ms)
        {
            // Rounding up means 1 ms shows as "1s" and 59,001 ms as 60 s, which is "1m 00s".
            long s = Math.Max(0L, (ms + 999) / 1000);
            if (s < 3600) return s < 60 ? s + "s" : (s / 60) + "m " + (s % 60).ToString("00") + "s";
            // From one hour up the seconds are dropped: 3,725,000 ms is 3725 s, which shows as "1h
            // 02m".
            return (s / 3600) + "h " + ((s % 3600) / 60).ToString("00") + "m";
        }

        /// <summary>The capital's one card: the work of growing it (or the
        /// last-step/era line when there is nothing to build) and the table
        /// of what the next rank changes.</summary>
        void UpgradeStrip(Realm r, Building hall)
        {
            RectTransform box = Frame(realmStrip, 0f, 0f, PageW, 92f);
            // A ReadyMs later than world.TimeMs means an upgrade is running. The strip then shows
            // its progress and the Cancel button, and nothing else.
            if (hall.ReadyMs > world.TimeMs)
            {
                // hall.Level is shown as the level being reached. Its duration comes from the same
                // HallUpgradeMs call the idle strip uses for the next level.
                long total = world.HallUpgradeMs(Me, hall.Level);
                long left = hall.ReadyMs - world.TimeMs;
                At(box, string.Format("<b>Going up to Lv.{0}</b>  ·  one builder at work", hall.Level), 24f, 8f, 620f, 40f, 26f, GuiPro.Ink);
                At(box, "Cancel pays everything back", 24f, 48f, 620f, 34f, 21f, GuiPro.InkSoft);
                // Progress is 1 minus the time left divided by the total: 15,000 ms left of 60,000
                // fills 0.75 of the bar. A zero total shows a full bar instead of dividing by
                // zero.
                Bar(box, "Slider_01_Green", 660f, 26f, 560f, total > 0 ? 1f - (float)left / total : 1f, ClockMs(left));
                // Cancel sits off to the right.
                var cancel = Gui.Button(box, "Cancel", ButtonStyle.Secondary, () =>
                {
                    // A null result from WorldSession.Do means the command was accepted; any other
                    // value is shown as the reason.
                    string err = WorldSession.Do(new Command { Kind = CommandKind.CancelHall });
                    Say(err == null ? "Upgrade cancelled: everything paid back" : "Can't: " + err, err == null ? UiTheme.Good : UiTheme.Bad, null);
                    RefreshRealm();
                }, 64f, 240f);
                // 1484 - 204 puts the button at x 1280, the same spot used by the Upgrade and era
                // buttons.
                Gui.TopLeft((RectTransform)cancel.transform, 1484f - 204f, 14f, 240f, 64f);
                return;
            }
            // Once the capital is no longer growing, the strip shows the era line instead.
            if (!Growing(r))
            {
                EraStrip(r, box);
                return;
            }
            // next is at most World.HallTop here, because Growing requires HallLevel < HallTop.
            // That keeps the level-indexed tables below in range.
            int cur = r.HallLevel, next = cur + 1;
            List<string> changes = new List<string>();
            // A change is listed only when it is a stage change or a value that goes up. Storage
            // is always listed, even if it stays the same.
            if (World.StageOf(next) != World.StageOf(cur)) changes.Add("<b><color=#E47A35>becomes a " + World.StageName(next) + "</color></b>");
            if (World.TroopsByHall[next] > World.TroopsByHall[cur]) changes.Add(string.Format("troops {0}→<b>{1}</b>", World.TroopsByHall[cur], World.TroopsByHall[next]));
            if (World.HouseCap(next) > World.HouseCap(cur)) changes.Add(string.Format("houses {0}→<b>{1}</b>", World.HouseCap(cur), World.HouseCap(next)));
            if (World.FieldCap(next) > World.FieldCap(cur)) changes.Add(string.Format("farms, camps, quarries {0}→<b>{1}</b>", World.FieldCap(cur), World.FieldCap(next)));
            if (World.HallBuilders[next] > World.HallBuilders[cur]) changes.Add(string.Format("builders {0}→<b>{1}</b>", World.HallBuilders[cur], World.HallBuilders[next]));
            changes.Add(string.Format("storage <b>{0:N0}</b>", World.HallStorage[next]));
            // Reaching level World.CastleLevel turns the capital into a castle over its surrounding plots.
            if (next == World.CastleLevel) changes.Add("<b><color=#E47A35>a castle over 7 plots</color></b>");
            // Every change is joined onto one line after the "Next: Lv." heading.
            At(box, string.Format("<b>Next: Lv.{0}</b>  ·  {1}", next, string.Join("  ·  ", changes)), 24f, 6f, 1204f, 40f, 23f, GuiPro.Ink);

            // The villager need turns red through Good when the population is below the table
            // value for next. The current count is shown beside it.
            bool peopleOk = r.Population >= World.HallPopulation[next];
            RectTransform row = Gui.TopLeft(Ui.Rect(box, "Needs"), 24f, 46f, 1204f, 40f);
            Ui.HStack(row, 8f, 0, TextAnchor.MiddleLeft);
            // Each text in the row is set to no wrap and sized to its preferred width plus a small
            // margin, so the row's items sit at their natural widths.
            TextMeshProUGUI pl = Gui.Text(row, string.Format("needs {0} ({1})  ·", Good(peopleOk, "<b>" + World.HallPopulation[next] + " villagers</b>"), r.Population), 22f, GuiPro.InkSoft);
            pl.textWrappingMode = TextWrappingModes.NoWrap; Ui.Size(pl, pl.preferredWidth + 6f, 38f);
            // Only resources with a positive cost are drawn. A cost the realm cannot yet pay is
            // shown in the Bad colour.
            int[] cost = world.CostOf(World.Hall, next);
            for (int i = 0; i < Res.Count; i++)
            {
                if (cost[i] <= 0) continue;
                Ui.Size(Gui.Picture(row, ResIcons[i], 30f), 30f, 30f);
                TextMeshProUGUI t = Gui.Text(row, cost[i].ToString("N0"), 22f, r.Amount(i) < cost[i] ? UiTheme.Bad : GuiPro.Ink, TextAlignmentOptions.Left, true);
                t.textWrappingMode = TextWrappingModes.NoWrap; Ui.Size(t, t.preferredWidth + 8f, 38f);
            }
            // The clock shows how long the upgrade to next would take.
            Ui.Size(Gui.Picture(row, "Item_Clock_01_Gold", 30f), 30f, 30f);
            TextMeshProUGUI tm = Gui.Text(row, ClockMs(world.HallUpgradeMs(Me, next)), 22f, GuiPro.Ink, TextAlignmentOptions.Left, true);
            tm.textWrappingMode = TextWrappingModes.NoWrap; Ui.Size(tm, tm.preferredWidth + 8f, 38f);

            UiButton up = Gui.Button(box, "Upgrade", ButtonStyle.Go, () =>
            {
                // Only the step to World.CastleLevel can clear plots. If anything stands on them, the
                // player is asked first; otherwise the upgrade goes straight ahead.
                List<int> clears = next == World.CastleLevel ? world.CastleClears(Me) : new List<int>();
                // When castle plots need clearing, the upgrade waits for the player's choice in
                // the popup. Otherwise GrowHall runs at once.
                if (clears.Count > 0) { ConfirmCastle(clears); return; }
                GrowHall();
            }, 64f, 240f);
            Gui.TopLeft((RectTransform)up.transform, 1484f - 204f, 14f, 240f, 64f);
            // CanUpgrade returns null when the upgrade is allowed, or a reason otherwise. The
            // reason is passed to Enable along with the disabled state. The button is also given
            // the cost array.
            string why = world.CanUpgrade(Me, world.Players[Me].Capital);
            Enable(up, why == null, why);
            up.Cost = cost;
        }

        /// <summary>The strip once the capital has nothing left to grow: the
        /// colony ship has left, the top level is reached, or the realm is
        /// ready to move on to the next era.</summary>
        void EraStrip(Realm r, RectTransform box)
        {
            // The cases are checked in order: a launched ship first, then the top level while
            // advancing is still refused, then the era button.
            if (r.Launched)
            {
                At(box, "<b>The colony ship has left</b>  ·  your people sail for a new world.", 24f, 24f, 1484f, 44f, 26f, GuiPro.Ink);
                return;
            }
            // At the top level, while CanAdvance still gives a reason, the strip shows a summary
            // and points to the Realm tab for the era requirements.
            if (r.HallLevel >= World.HallTop && world.CanAdvance(Me) != null)
            {
                At(box, string.Format("<b>Top level</b>  ·  {0} troops  ·  {1} houses  ·  storage {2:N0}  ·  see the Realm tab for the next era",
                    World.TroopsByHall[r.HallLevel], World.HouseCap(r.HallLevel), world.StorageOf(r)),
                    24f, 24f, 1484f, 44f, 24f, GuiPro.Ink);
                return;
            }
            // Era 5 counts as the last one, so the button reads "Launch". Both labels call
            // AdvanceEra.
            bool last = r.Era >= 5;
            // EraNames[r.Era + 1] is only read when r.Era is below 5.
            At(box, last ? "<b>The last voyage</b>: the colony ship is ready"
                         : "<b>On to the " + World.EraNames[r.Era + 1] + "</b>: everything it needs is done",
                24f, 24f, 1204f, 44f, 26f, GuiPro.Ink);
            var go = Gui.Button(box, last ? "Launch" : "Move on", ButtonStyle.Go, AdvanceEra, 64f, 240f);
            Gui.TopLeft((RectTransform)go.transform, 1484f - 204f, 14f, 240f, 64f);
            string why = world.CanAdvance(Me);
            Enable(go, why == null, why);
        }

        /// <summary>
        /// True while the hall is below HallTop and either its stage is below 4 or advancing is
        /// still refused. Once stage 4 is reached and CanAdvance returns null, the strip switches
        /// to the era line even if higher levels remain.
        /// </summary>
        bool Growing(Realm r)
        {
            return r.HallLevel < World.HallTop
                && (World.StageOf(r.HallLevel) < 4 || world.CanAdvance(Me) != null);
        }

        void GrowHall()
        {
            // The target level is worked out before the command is sent, so the message names the
            // level being reached.
            int lvl = world.RealmOf(Me).HallLevel + 1;
            string err = WorldSession.Do(new Command { Kind = CommandKind.Upgrade, A = world.Players[Me].Capital });
            if (err == null) Say("Your Capital is going up to level " + lvl + " (" + World.StageName(lvl) + ")", UiTheme.Good); else Say("Can't yet: " + err, UiTheme.Bad);
            // The strip only gets its punch animation when the command succeeded.
            if (err == null && realmStrip != null) Tween.Punch(realmStrip, 0.05f, 0.45f);
            // The card is refreshed after success or failure, so the strip shows either the
            // running upgrade or the unchanged state.
            RefreshRealm();
        }

        /// <summary>The castle level demolishes what stands on the six plots
        /// round the capital, so ask first and list what would go.</summary>
        void ConfirmCastle(List<int> clears)
        {
            World w = world;
            List<string> lost = new List<string>();
            // Each line gives the building's name, level and column and row on the map. If DefOf
            // returns null, the ?. gives null and the name part is simply empty.
            foreach (int b in clears) lost.Add(World.DefOf(w.Buildings[b].Type)?.Name + " Lv." + w.Buildings[b].Level + " (" + map.Col(b) + ", " + map.Row(b) + ")");
            // The confirm choice calls GrowHall, the same Upgrade command a direct tap sends.
            AskPopup.Show("The castle needs its ground",
                string.Format("At level {0} your capital becomes a castle over the six plots round it. What stands on them is demolished, and nothing can be built there after:\n\n{1}\n\nThis can't be undone. Their workers go back to the free villagers; a demolished farm, house, camp or quarry no longer counts in your limits.",
                    World.CastleLevel, string.Join("\n", lost)),
                "Upgrade and demolish them", GrowHall, "Cancel");
        }

        /// <summary>The first tab: a minute's income for each resource, your
        /// realm in figures, and what the next era needs.</summary>
        void RealmTabPage(Realm r)
        {
            RectTransform page = realmPage;
            int e = r.Era;
            // One storage cap applies to every resource; it is shown in the heading and used for
            // each bar.
            int cap = world.StorageOf(r);
            At(page, string.Format("A minute's income  <color=#8B5C45>·  what comes in, what villagers and soldiers use  ·  storage {0:N0} each</color>", cap),
                8f, 0f, PageW, 38f, 26f, GuiPro.InkWarm);
            List<int> show = new List<int>();
            // Only resources that are available in the current era or earlier are listed.
            for (int i = 0; i < Res.Count; i++) if (Res.FromEra[i] <= e) show.Add(i);
            // cols is half the count rounded up, so the cards fill two rows. For example, 5
            // resources give 3 columns, with 3 cards on the first row and 2 on the second.
            int cols = Mathf.Max(1, (show.Count + 1) / 2);
            float cw = (PageW - (cols - 1) * 14f) / cols;
            bool full = false;
            for (int k = 0; k < show.Count; k++)
            {
                int i = show[k];
                // Card k goes in column k % cols and row k / cols, with rows 114 apart. The two
                // rows end at y 272, just above the lifeline cards at 278.
                float x = (k % cols) * (cw + 14f), y = 44f + (k / cols) * 114f;
                RectTransform card = Frame(page, x, y, cw, 104f);
                Gui.TopLeft(Gui.Picture(card, ResIcons[i], 48f).rectTransform, 10f, 8f, 48f, 48f);
                // Net income is income minus upkeep. It is green with a "+" when zero or more, red
                // otherwise.
                int net = r.Income[i] - r.Upkeep[i];
                At(card, (net >= 0 ? "+" : "") + net, 66f, 4f, cw - 76f, 34f, 30f,
                    net >= 0 ? UiTheme.Hex("2E9E52") : UiTheme.Hex("D04040"), TextAlignmentOptions.Left, true);
                At(card, "in " + r.Income[i] + (r.Upkeep[i] > 0 ? "  ·  out " + r.Upkeep[i] : ""), 66f, 36f, cw - 76f, 24f, 18f, GuiPro.InkSoft);
                int have = r.Amount(i);
                // full is set when any resource has reached the cap; it chooses the storage
                // warning below.
                if (have >= cap) full = true;
                // A full store gets the red bar. The number shown never goes above the cap. A zero
                // cap draws an empty bar.
                Bar(card, have >= cap ? "Slider_01_Red" : "Slider_01_Green", 10f, 62f, cw - 20f,
                    cap > 0 ? (float)have / cap : 0f, string.Format("{0:N0}", Mathf.Min(have, cap)));
            }

            // The lifelines: you and the realm, in two cards.
            float liveH = PageH - 278f, liveY = 278f;
            // The lifeline cards fill the rest of the page height below the resource cards.
            WorldPlayer p = world.Players[Me];
            RectTransform you = Frame(page, 0f, liveY, 760f, liveH, "BasicFrame_Rectangle_04_Border_Ivory");
            At(you, "Your realm", 20f, 10f, PageX + 352f, 34f, 24f, GuiPro.Orange);
            int armies = 0, troops = 0;
            // Counts the armies owned by Me and adds up the Troops entries across them.
            foreach (WorldArmy a in world.Armies) if (a.Owner == Me) { armies++; troops += a.Troops.Count; }
            // The ruling family is taken out of the villager count, which cannot go below 0.
            int royal = World.Royals(r.HallLevel);
            string[,] rows = {
                { "Plots held", string.Format("{0}", p.Tiles) },
                { "Villagers", string.Format("{0} + {1} ruling family", Mathf.Max(0, r.Population - royal), royal) },
                { "Happiness", string.Format("{0} / 100", r.Happiness) },
                { "Troops", string.Format("{0} / {1} ({2} units)", armies, world.MaxArmiesOf(Me), troops) },
                { "Taxes", string.Format("{0}%", r.TaxRate) },
                { "Builders", string.Format("{0} / {1} busy", world.BuildersAtWork(Me), world.Builders(Me)) }
            };
            // Each row is 36 below the one before, starting at 50: a label on the left and a bold
            // value at x 280.
            for (int i = 0; i < rows.GetLength(0); i++)
            {
                At(you, rows[i, 0], 20f, 50 + i * 36, 250f, 32f, 22f, GuiPro.Ink);
                At(you, "<b>" + rows[i, 1] + "</b>", 280f, 50 + i * 36, 460f, 32f, 22f, GuiPro.Ink);
            }
            // Only one problem is shown, in this order of priority: starving, then a full store,
            // then no housing.
            string trouble = r.Starving ? "Your people are starving! Build farms, or keep fewer soldiers."
                : full ? "A store is full: what comes in over the storage is lost. A higher Capital stores more."
                : r.Population >= r.Housing ? "No room for more villagers: build houses." : "";
            if (trouble != "") At(you, trouble, 20f, liveH - 42f, 720f, 32f, 20f, UiTheme.Bad);

            // The next era, or the end of the road.
            RectTransform road = Frame(page, PageX + 736f, liveY, 760f, liveH, "BasicFrame_Rectangle_04_Border_Ivory");
            // The era card sits at PageX + 736, beside the player card.
            float rw = 760f;
            if (r.Launched)
            {
                At(road, "The colony ship has left: your people sail for a new world.", 20f, 10f, rw - 40f, 34f, 24f, GuiPro.Orange);
                return;
            }
            // The per-era tables are read at the current era, since they hold what it takes to
            // leave that era.
            int next = e;
            BuildingDef great = World.DefOf(World.GreatWorkOf[next]);
            bool greatDone = world.GreatWorkStands(Me, next);
            // From era 5 on, the card only shows whether the great work for the last voyage
            // stands.
            if (next >= 5)
            {
                At(road, "The last voyage", 20f, 10f, rw - 40f, 34f, 24f, GuiPro.Orange);
                At(road, Good(greatDone, great.Name + " " + (greatDone ? "ready" : "not built")), 24f, 54f, rw - PageX, 32f, 22f, GuiPro.Ink);
                return;
            }
            At(road, "On to the " + World.EraNames[next + 1], 20f, 10f, rw - 40f, 34f, 24f, GuiPro.Orange);
            // Each need pairs its text with whether it is met.
            var needs = new List<(string text, bool ok)>();
            // Stage 4 is the castle stage reached at level World.CastleLevel, matching the label.
            needs.Add(($"A Capital (Lv.{World.CastleLevel}+)", World.StageOf(r.HallLevel) >= 4));
            needs.Add(("The " + great.Name + " built", greatDone));
            needs.Add(($"{World.EraPopulationOf[next]} villagers ({r.Population})", r.Population >= World.EraPopulationOf[next]));
            needs.Add(($"{World.EraPlotsOf[next]} plots ({p.Tiles})", p.Tiles >= World.EraPlotsOf[next]));
            // Each need is drawn as a green "done" or a red "not yet" followed by its text, 36
            // apart from y 54.
            for (int i = 0; i < needs.Count; i++)
                At(road, Good(needs[i].ok, (needs[i].ok ? "done" : "not yet")) + "   " + needs[i].text, 24f, 54 + i * 36, rw - PageX, 32f, 22f, GuiPro.Ink);
            At(road, "A new era opens new buildings, jobs and resources for the whole realm.", 24f, 54 + needs.Count * 36 + 6, rw - PageX, 30f, 19f, GuiPro.InkSoft);
            // The Move on button is shown even when not every need is met. CanAdvance's reason
            // disables it and is passed to Enable.
            var go = Gui.Button(road, "Move on", ButtonStyle.Go, AdvanceEra, 58f, 220f);
            Gui.TopLeft((RectTransform)go.transform, rw - 244f, liveH - 76f, 220f, 58f);
            string goWhy = world.CanAdvance(Me);
            Enable(go, goWhy == null, goWhy);
        }
    }
}
