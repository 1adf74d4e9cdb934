/*
 * Draws the realm window's People, Limits and Buildings tabs and a separate Research card for the
 * local player, reading the player's Realm and world queries and laying out fixed-position labels,
 * bars and frames. The tab methods draw onto realmPage. Their controls send Commands through
 * WorldSession.Do and then redraw: SetTax calls RefreshRealm, and each Study button calls
 * RefreshResearch. OpenResearch builds its own canvas and keeps handles to the card, texts,
 * buttons and shown techs in fields before its first RefreshResearch call. CloseResearch clears
 * researchCanvas before the closing animation, so ResearchOpen turns false at once.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Ixtera.Sim;
using AlignmentOptions = TMPro.TextAlignmentOptions;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        void PeopleTab(Realm r)
        {
            var page = realmPage;
            // The ruling family comes out of the population first and commoners are what remains,
            // floored at 0. For example, a population of 30 with 4 royals gives 26 commoners.
            int royals = World.Royals(r.HallLevel), commoners = Mathf.Max(0, r.Population - royals);
            // Working is capped by commoners, so more recorded workers than commoners cannot push
            // free below 0. With 26 commoners and 30 workers, working is 26 and free is 0.
            int working = Mathf.Min(commoners, r.Workers), free = Mathf.Max(0, commoners - working);
            Gui.TopLeft(Gui.Picture(page, "UI_Social_Friends_01", 84).rectTransform, 8, 4, 84, 84);
            At(page, $"{r.Population:N0}", 104, 0, 260, 66, 58, GuiPro.Ink, AlignmentOptions.Left, true);
            At(page, "people in your realm", 104, 64, 300, 28, 21, GuiPro.InkSoft, AlignmentOptions.Left);
            // Each row holds a label, a count and a colour. Jobs open is jobs minus workers,
            // floored at 0.
            var people = new (string, int, Color)[]{
                ("Working", working, UiTheme.Hex("2E9E52")), ("Free (no job)", free, UiTheme.You),
                ("Ruling family", royals, GuiPro.Orange), ("Jobs open", Mathf.Max(0, r.Jobs - r.Workers), GuiPro.Ink)};
            // The rows sit 30 px apart from y=2, so the fourth starts at y=92 and ends above the
            // room header at y=134.
            for (int i = 0; i < people.Length; ++i)
            {
                At(page, people[i].Item1, 400, 2 + i * 30, 220, 28, 20, GuiPro.Ink, AlignmentOptions.Left);
                At(page, $"<b>{people[i].Item2}</b>", 620, 2 + i * 30, 100, 28, 20,
                    people[i].Item3, AlignmentOptions.Right);
            }
            At(page, "Room  <color=#8B5C45>·  your houses and the Capital (the ruling family's)</color>",
                8, 134, 720, 32, 22, GuiPro.Ink, AlignmentOptions.Left);
            // The bar turns red once population reaches housing. With zero housing the fill is set
            // to 1 instead of dividing by zero.
            Bar(page, r.Population >= r.Housing ? "Slider_01_Red" : "Slider_01_Green", 8, 170, 720,
                r.Housing > 0 ? (float)r.Population / r.Housing : 1, $"{r.Population} / {r.Housing}");
            const int Across = 10, Box = 64;
            At(page, $"The ruling family  <color=#8B5C45>·  {royals} live in the Capital (4 at Lv.1, 20 at Lv.20)  ·  they don't work</color>",
                8, 228, 740, 32, 21, GuiPro.Ink, AlignmentOptions.Left);
            // One frame per royal, ten to a row, each cell 72 px wide and 82 px tall. For example,
            // i=13 lands at x=8+3*72=224 and y=272+1*82=354. The first two frames are yellow with
            // a crown.
            for (int i = 0; i < royals; ++i)
            {
                var home = Frame(page, 8 + i % Across * (Box + 8), 272 + i / Across * (Box + 18), Box, Box,
                    i < 2 ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Blue");
                Ui.At(Gui.Picture(home, i < 2 ? "Economy_Crown_01_Gold" : "UI_Social_Friends_01", 48f).rectTransform,
                    new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(48f, 48f));
            }
            // The next-level line goes under the last grid row, and (royals+9)/10 counts those
            // rows. With 4 royals that is 1 row and y=354; with 20 royals it is 2 rows and y=436.
            // The line is hidden at the top level.
            if (r.HallLevel < World.HallTop)
            {
                At(page, $"Lv.{r.HallLevel + 1}: {World.Royals(r.HallLevel + 1)} in the family",
                    8, 272 + (royals + Across - 1) / Across * (Box + 18), 700, 30, 19, GuiPro.InkSoft, AlignmentOptions.Left);
            }
            // Happiness, what moves it, and the taxes that bear on it
            const float Left = 754;
            // Left is used as the width of the right-hand column, which starts at x=790.
            int mood = r.Happiness;
            // The suffix says which way Happiness is heading toward HappinessTarget. It is empty
            // when the two are equal.
            string moving = r.HappinessTarget > mood ? $", rising to {r.HappinessTarget}"
                : r.HappinessTarget < mood ? $", falling to {r.HappinessTarget}" : "";
            // Colour bands: 60 and up is green, 40 to 59 is orange, below 40 is red. The bar below
            // uses the same thresholds.
            At(page, $"Happiness <b><color={(mood >= 60 ? "#2E9E52" : mood >= 40 ? "#E47A35" : "#D04040")}>{mood}</color></b> / 100{moving}", 790, 0, Left, 40, 28, GuiPro.Ink, AlignmentOptions.Left);
            Bar(page, mood >= 60 ? "Slider_01_Green" : mood >= 40 ? "Slider_01_Yellow" : "Slider_01_Red",
                790, 44, Left, mood / 100f, mood >= 60 ? "happy: families move in" : mood >= 40 ? "content" : "uneasy: people leave");
            var why = Frame(page, 790, 96, Left, 230, "BasicFrame_Rectangle_04_Border_Ivory");
            At(why, "What moves them", 18, 8, 400, 32, 22, GuiPro.Orange, AlignmentOptions.Left);
            int n = 0;
            // At most five reasons are listed, 36 px apart, in the order HappinessWhy yields them.
            foreach (var item in r.HappinessWhy)
            {
                if (n >= 5) break;
                At(why, item.Why, 18, 44 + n * 36, Left - 160, 32, 20, GuiPro.Ink, AlignmentOptions.Left);
                // Only positive rates get a "+" added, because negative ones already print their
                // "-". A zero rate shows as "0" in green.
                At(why, $"<b>{(item.Rate > 0 ? "+" : "")}{item.Rate}</b>", Left - 140, 44 + n * 36, 120, 32, 20,
                    item.Rate < 0 ? UiTheme.Hex("D04040") : UiTheme.Hex("2E9E52"), AlignmentOptions.Right);
                n++;
            }
            // n stays 0 only when HappinessWhy yielded nothing, so the neutral line takes the
            // first row's place.
            if (n == 0) At(why, "Content: nothing pleases or troubles them.", 18, 44, Left - 36, 32, 20, GuiPro.InkSoft, AlignmentOptions.Left);
            // Taxes: their rate and what they bring in
            var tax = Frame(page, 790, 340f, Left, 244, "BasicFrame_Rectangle_04_Border_Ivory");
            At(tax, "Taxes", 18, 8, 300, 36, 26, GuiPro.Orange, AlignmentOptions.Left);
            // The minus button lowers the rate by 5 and is dimmed, with its reason, once the rate
            // is 0 or less.
            Enable(Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Minus", tax), 18, 54, 76, 78), () => SetTax(-5)), r.TaxRate > 0, "taxes are already at nothing");
            At(tax, r.TaxRate + "%", 100, 54, 150, 78, 54, GuiPro.Ink, AlignmentOptions.Center, true);
            // The plus button is dimmed once the rate reaches 30.
            Enable(Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Plus", tax), 256, 54, 76, 78), () => SetTax(5)), r.TaxRate < 30, "30% is the most");
            At(tax, $"<b><color=#2E9E52>{r.Income[Res.Gold]} gold</color></b> a minute in all", 352, 60, Left - 370, 34, 24, GuiPro.Ink, AlignmentOptions.Left);
            At(tax, "villagers × the rate, more from happy ones", 352, 96, Left - 370, 30, 19, GuiPro.InkSoft, AlignmentOptions.Left);
            At(tax, "More gold, less happy villagers: each 1% above 10% costs 2 happiness. Below 40 people leave; above 50 families move in while there are houses.",
                18, 144, Left - 36, 70, 19, GuiPro.InkSoft, AlignmentOptions.Left);
        }

        // Taxes up or down by a step
        void SetTax(int step)
        {
            var realm = world.RealmOf(Me);
            if (realm == null) return;
            // The command carries the new absolute rate, current rate plus step, not the step
            // itself. If there is no realm, nothing is sent.
            WorldSession.Do(new Command { Kind = CommandKind.Tax, A = realm.TaxRate + step });
            // The tab is redrawn so the number shown follows whatever rate the world now holds.
            RefreshRealm();
        }

        void LimitsTab(Realm r)
        {
            var page = realmPage;
            // next is clamped to HallTop, so the lookups by next below stay inside the per-level
            // tables even at the top level.
            int hall = r.HallLevel, next = Mathf.Min(World.HallTop, hall + 1);
            // At the top level, mastered blanks the "At Lv." header and hides every value in that
            // column.
            bool mastered = hall >= World.HallTop;
            At(page, "What your Capital's level allows  <color=#8B5C45>·  a conquered capital's houses, farms, lumber camps and quarries add to these</color>",
                8, 0, PageW, 38, 24, GuiPro.InkWarm, AlignmentOptions.Left);
            // The x positions of the five columns; head supplies each column's title in the same
            // order.
            float[] col = { 10, 470, 680, 890, 1110 };
            string[] head = { "", "Yours", $"Lv.{hall} allows", mastered ? "" : $"At Lv.{next}", "" };
            for (int i = 0; i < col.Length; ++i)
                At(page, "<b>" + head[i] + "</b>", col[i], 44, 200, 32, 22, GuiPro.Orange, AlignmentOptions.Left);
            int armies = 0;
            foreach (var u in world.Armies) if (u.Owner == Me) armies++;
            // biggest is the largest single stock among all resources, compared against the
            // per-resource storage limit.
            int biggest = 0;
            for (int resource = 0; resource < Res.Count; ++resource) biggest = Mathf.Max(biggest, r.Amount(resource));
            // This is the realm's storage as a multiple of the hall's base storage, applied to the
            // next level's base to predict its storage. For example, 6000 / 2000 = 3, and a next
            // base of 2500 gives 7500. The divisor is floored at 1 to avoid dividing by zero, and
            // integer division drops any remainder.
            int unitStorage = world.StorageOf(r) / Mathf.Max(1, World.HallStorage[hall]);
            // how many of each thing the realm is allowed; -1 next means the limit stops here
            var rows = new List<(string Thing, int Have, int Now, int Next, string Hint)>
            {
                ("Troops (12 units each)", armies, world.MaxArmiesOf(Me), World.TroopsByHall[next], "soldiers are recruited at the Barracks"),
                ("Horses (stabled, ridden, ordered)", world.HorsesHeld(Me), world.HorseLimit(Me), World.TroopsByHall[next] * 6, "troops × 6"),
                ("Houses", world.GroupCount(Me, World.House), World.HouseCap(hall), World.HouseCap(next), (CountConquered(World.House) > 0 ? $"+{CountConquered(World.House)} conquered" : "")),
                ("People (room in houses)", r.Population, r.Housing, -1, "build houses for more"),
                ("Ruling family", World.Royals(hall), World.Royals(hall), World.Royals(next), "live in the Capital"),
                ("Farms (with Livestock Farms, Barns)", world.GroupCount(Me, World.Farm), World.FieldCap(hall), World.FieldCap(next), (CountConquered(World.Farm) > 0 ? $"+{CountConquered(World.Farm)} conquered" : "")),
                ("Lumber camps (with Saw Mills)", world.GroupCount(Me, World.LumberCamp), World.FieldCap(hall), World.FieldCap(next), (CountConquered(World.LumberCamp) > 0 ? $"+{CountConquered(World.LumberCamp)} conquered" : "")),
                ("Quarries (Stone, Iron, Steel Works)", world.GroupCount(Me, World.Quarry), World.FieldCap(hall), World.FieldCap(next), (CountConquered(World.Quarry) > 0 ? $"+{CountConquered(World.Quarry)} conquered" : "")),
                ("Storage (each resource)", biggest, world.StorageOf(r), World.HallStorage[next] * unitStorage, "more is lost"),
                ("Builders (upgrades at once)", world.BuildersAtWork(Me), world.Builders(Me), World.HallBuilders[next], ""),
            };
            for (int i = 0; i < rows.Count; ++i)
            {
                // next2 avoids clashing with the next level variable above.
                var (thing, have, now, next2, hint) = rows[i];
                // Rows sit 44 px apart from y=84, so the tenth row starts at 480, above the footer
                // at 550.
                float y = 84 + i * 44;
                // A faint band marks every other row, starting with the first.
                if (i % 2 == 0) Gui.TopLeft(Gui.Block(page, new Color(.69f, .48f, .31f, .12f), "Band").rectTransform, 0, y - 4, PageW, 44);
                At(page, thing, col[0], y, 450, 36, 22, GuiPro.Ink, AlignmentOptions.Left);
                // Have turns red when it meets or passes the limit. Row 4, the ruling family, is
                // excluded because its have and limit are the same value.
                At(page, $"<b>{have:N0}</b>", col[1], y, 200, 36, 22, have >= now && i != 4 ? UiTheme.Hex("D04040") : GuiPro.Ink, AlignmentOptions.Left, true);
                At(page, $"<b>{now:N0}</b>", col[2], y, 200, 36, 22, GuiPro.Ink, AlignmentOptions.Left, true);
                // A -1 next, as on the People row, leaves the cell empty. A rise prints in green
                // with the gain, e.g. "24 (+4)".
                if (!mastered && next2 >= 0) At(page, next2 > now ? $"<b><color=#2E9E52>{next2:N0} (+{next2 - now:N0})</color></b>" : $"<b>{next2:N0}</b>", col[3], y, 210, 36, 22, GuiPro.InkSoft, AlignmentOptions.Left, true);
                At(page, hint, col[4], y, PageW - col[4], 36, 18, GuiPro.InkSoft, AlignmentOptions.Left);
            }
            At(page, "<color=#D04040>Red</color>: full  ·  the Capital's stage opens buildings: Village (Lv.1-3), Town (4-6), City (7-9), Capital (10-20)",
                8, 550, PageW, 30, 19, GuiPro.InkSoft, AlignmentOptions.Left);
        }

        // The player's buildings: each kind once with how many there are and whether one is upgrading
        List<(int Type, int First, int Count, int Lo, int Hi, bool Upgrading)> RealmBuildings()
        {
            // Keyed by building type: the plot index to open, the plot count, the lowest and
            // highest level, and whether any plot is upgrading.
            var found = new Dictionary<int, (int First, int Count, int Lo, int Hi, bool Upgrading)>();
            int capital = world.Players[Me].Capital;
            for (int i = 0; i < map.Count; ++i)
            {
                // Only the player's plots count, and the Capital is left out.
                if (world.Owner[i] != Me || i == capital) continue;
                var b = world.Buildings[i];
                // Type 0 plots and wall pieces get no card.
                if (b.Type == 0 || World.IsWallPiece(b.Type)) continue;
                // A plot is busy while its ReadyMs is still ahead of the world clock.
                bool busy = b.ReadyMs > world.TimeMs;
                // First moves only to a plot with a strictly higher level. It ends on the earliest
                // plot in map order that holds the top level. Upgrading stays true once any plot
                // of the type is busy.
                if (found.TryGetValue(b.Type, out var old)) found[b.Type] = (b.Level > old.Hi ? i : old.First, old.Count + 1, Mathf.Min(old.Lo, b.Level), Mathf.Max(old.Hi, b.Level), old.Upgrading || busy);
                else found[b.Type] = (i, 1, b.Level, b.Level, busy);
            }
            var list = new List<(int, int, int, int, int, bool)>();
            foreach (var kv in found) list.Add((kv.Key, kv.Value.First, kv.Value.Count, kv.Value.Lo, kv.Value.Hi, kv.Value.Upgrading));
            // Cards are ordered by LimitGroup, and by type id within a group.
            list.Sort((a, b) => World.LimitGroup(a.Item1) == World.LimitGroup(b.Item1) ? a.Item1.CompareTo(b.Item1) : World.LimitGroup(a.Item1).CompareTo(World.LimitGroup(b.Item1)));
            return list;
        }

        // What a building is busy with, shown on its card
        string BusyWith(int type, Realm r)
        {
            // An empty string means the card shows no activity line. A Barn with no breeding
            // orders shows its horse count instead.
            switch (type)
            {
                case World.Barracks: return r.RecruitOrders.Count > 0 ? $"{r.RecruitOrders.Count} recruit orders" : "";
                case World.Blacksmith: return r.ForgeJobs.Count > 0 ? $"forging {r.ForgeJobs.Count}" : "";
                case World.Barn: return r.BreedOrders > 0 ? $"breeding {r.BreedOrders}" : $"{r.Horses} horses";
                // This counts every transit the player owns, not only those tied to this market.
                case World.Market: { int caravans = world.Transits.FindAll(t => t.Owner == Me).Count; return caravans > 0 ? $"{caravans} caravans out" : ""; }
                default: return "";
            }
        }

        // The realm's buildings, one card each; the card is the building's window
        void BuildingsTab()
        {
            var page = realmPage;
            var realm = world.RealmOf(Me);
            var list = RealmBuildings();
            At(page, $"Your buildings  <color=#8B5C45>·  tap one to open its window (the same as tapping it on the map)  ·  builders {world.BuildersAtWork(Me)} / {world.Builders(Me)} busy</color>",
                8, 0, PageW, 38, 24, GuiPro.InkWarm, AlignmentOptions.Left);
            if (list.Count == 0)
            {
                At(page, "Nothing built yet: tap one of your plots on the map to build.", 8, 60, PageW, 36, 24, GuiPro.InkSoft, AlignmentOptions.Left);
                return;
            }
            // perRow holds the number of rows at eight cards per row, rounded up. For example, 17
            // buildings need 3 rows.
            int perRow = (list.Count + 8 - 1) / 8;
            float w = 182.5f;
            // Card height splits 536 px among the rows with 12 px gaps, capped at 176. Three rows
            // give (536-24)/3 ≈ 170.7.
            float h = Mathf.Min(176, (536f - 12 * (perRow - 1)) / perRow);
            for (int i = 0; i < list.Count; ++i)
            {
                var (type, first, count, lo, hi, upgrading) = list[i];
                var def = World.DefOf(type);
                // Eight columns of 182.5 px cards with 12 px gaps, starting at y=46.
                float x = i % 8 * (w + 12), y = 46 + i / 8 * (h + 12);
                var card = Frame(page, x, y, w, h, upgrading ? "ItemFrame_01_Normal_Yellow" : "BasicFrame_Rectangle_04_Border_Ivory");
                // The icon shrinks so the name, level and busy lines keep 96 px below it. At
                // h≈170.7 it stays 72; at four rows (h=125) it drops to 29.
                float art = Mathf.Min(72, h - 96);
                Gui.TopLeft(Ui.Icon(card, def.Icon, art).rectTransform, (w - art) / 2, 8, art, art);
                At(card, $"<b>{(count > 1 ? Plural(def.Name) : def.Name)}</b>", 4, art + 10, w - 8, 30, 20, GuiPro.Ink, AlignmentOptions.Center);
                // A group shows its size and level span, e.g. "×3 · Lv.2-5", or a single level
                // when all match.
                At(card, count > 1 ? $"×{count}  ·  Lv.{(lo == hi ? $"{hi}" : $"{lo}-{hi}")}" : $"Lv.{hi}", 4, art + 40, w - 8, 28, 20, UiTheme.You, AlignmentOptions.Center, true);
                // An upgrade in progress outranks the type's own activity line.
                string busy = upgrading ? "<b><color=#E47A35>upgrading</color></b>" : BusyWith(type, realm);
                if (busy != "") At(card, busy, 4, art + 68, w - 8, 24, 17, GuiPro.InkSoft, AlignmentOptions.Center);
                // A per-iteration copy, so each card's press opens its own plot.
                int where = first;
                // Pressing closes the realm window, centres the camera on the plot, zooms in to a
                // distance of at most 22, and opens that tile's window.
                Gui.Pressable(card, () => { CloseRealm(); rig.focus = Pos(where); rig.distance = Mathf.Min(rig.distance, 22); OpenTile(where); });
            }
        }

        /// <summary>
        /// "Farm" becomes "Farms", "Quarry" becomes "Quarries", and "Barracks" stays as it is.
        /// </summary>
        static string Plural(string name) =>
            name.EndsWith("s") ? name : name.EndsWith("y") ? name.Substring(0, name.Length - 1) + "ies" : name + "s";

        // A control the player may not use yet is dimmed and says why
        static void Enable(UiButton b, bool on, string why)
        {
            // The button keeps its reason text alongside the interactable flag.
            b.Interactable = on; b.Why = why;
            var cg = b.GetComponent<CanvasGroup>();
            // A CanvasGroup is added only if missing, so repeated calls reuse one. Disabled
            // buttons fade to half opacity.
            if (cg == null) cg = b.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = on ? 1 : .5f;
            // The background keeps its colour, but its alpha becomes 0 when it has no sprite and 1
            // when it has one.
            if (b.Background != null) { var k = b.Background.color; b.Background.color = new Color(k.r, k.g, k.b, b.Background.sprite == null ? 0 : 1); }
        }

        // Research opens on its own card
        public bool ResearchOpen => researchCanvas != null;

        void OpenResearch()
        {
            // The card is laid out in a fixed 1500×960 space that is scaled down to fit the
            // screen.
            const float Width = 1500, Height = 960, Top = 158;
            var r = world.RealmOf(Me);
            // Before the era check passes, only a warning is shown and nothing is built. A second
            // call while the card is up does nothing.
            if (r == null || r.Era < 2) { Say("Research comes with the Kingdom Age.", UiTheme.Warn); return; }
            if (researchCanvas != null) return;
            // The realm window is closed first, and the bottom bar is hidden until CloseResearch
            // shows it again.
            CloseRealm();
            researchCanvas = Ui.Canvas("Research card", 44);
            var layer = (RectTransform)researchCanvas.transform;
            researchCanvas.gameObject.AddComponent<ResearchKeys>().View = this;
            bottomBar.gameObject.SetActive(false);
            var dim = Gui.Block(layer, new Color(.05f, .04f, .03f, .55f), "Dim").rectTransform;
            Ui.Fill(dim);
            // The dim layer catches taps so ResearchTapToClose can act on them. CloseResearch
            // finds it by the name "Dim".
            dim.GetComponent<Image>().raycastTarget = true;
            dim.gameObject.AddComponent<ResearchTapToClose>().View = this;
            Tween.Fade(dim, 1, .25f);
            var fit = Ui.At(Ui.Rect(layer, "Fit"), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(Width, Height));
            // Scale never goes above 1; width fits within the canvas width minus 32, and height
            // within 1080 minus 32. For example, a 1920-wide canvas gives min(1, 1.26, 1.09) = 1.
            float scale = Mathf.Min(1, (ScreenFit.CanvasWidth - 32) / Width, (1080f - 32) / Height);
            fit.localScale = new Vector3(scale, scale, 1);
            researchCard = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit);
            Ui.Fill(researchCard);
            // The invisible Image is a raycast target by default in Unity UI, so taps on the card
            // stop there instead of reaching the dim layer.
            researchCard.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            Tween.PopIn(researchCard, .38f, 0, .82f);
            tEra = r.Era;
            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", researchCard), (Width - 420) / 2, 30, 420, 62), "RESEARCH");
            Gui.TopLeft(Gui.Text(researchCard, World.EraNames[r.Era], 64, GuiPro.Ink, AlignmentOptions.Center, false).rectTransform, 0, 92f, Width, 76);
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", researchCard), Width - 136, 26, 68 + 35, 70 + 35), () => CloseResearch());
            Gui.TopLeft(Gui.Picture(researchCard, CostIcons[Res.Knowledge], 60).rectTransform, 60, Top + 18, 60, 60);
            tKnowledge = Gui.Text(researchCard, "", 34, GuiPro.InkWarm, AlignmentOptions.Left, false);
            Gui.TopLeft(tKnowledge.rectTransform, 132, Top + 24, 560, 48f);
            tStudying = Gui.Text(researchCard, "", 30, GuiPro.InkSoft, AlignmentOptions.Right, false);
            Gui.TopLeft(tStudying.rectTransform, 660, Top + 28, 530, 44);
            tStudying.enableAutoSizing = true; tStudying.fontSizeMin = 18; tStudying.fontSizeMax = 30;
            // A null result from WorldSession.Do means the command was accepted; otherwise the
            // text is shown as the reason.
            tBooks = Gui.Button(researchCard, "Read 5 books", ButtonStyle.Gold, () =>
            {
                string denied = WorldSession.Do(new Command { Kind = CommandKind.ReadBooks, A = 5 });
                Say(denied == null ? "Your scholars read: the research hurries on" : "Can't: " + denied,
                    denied == null ? UiTheme.You : UiTheme.Bad);
            }, 56, 230);
            Gui.TopLeft((RectTransform)tBooks.transform, Width - 296, Top + 22, 236, 56);
            // Only techs of the realm's current era are shown. tState and tStudy are sized to
            // match, index for index.
            tShown = Array.FindAll(World.TechDefs, t => t.Era == r.Era);
            tState = new TextMeshProUGUI[tShown.Length];
            tStudy = new UiButton[tShown.Length];
            for (int i = 0; i < tShown.Length; ++i)
            {
                var t = tShown[i];
                // Tech cards are 136 px apart from y=250. Five techs put the last card at 794,
                // ending at 918 within the 960 height.
                float y = 250 + i * 136;
                var card = Gui.TopLeft(Gui.Block(researchCard, GuiPro.Cream, "Tech " + t.Name).rectTransform, 60, y, 1380, 124);
                Gui.TopLeft(Gui.Picture(card, TechIcon(t), 84).rectTransform, 18, 20, 84, 84);
                Gui.TopLeft(Gui.Text(card, t.Name, 36, GuiPro.Ink, AlignmentOptions.Left, false).rectTransform, 122, 12, 700, 46);
                var help = Gui.Text(card, t.Help, 24, GuiPro.InkSoft, AlignmentOptions.Left, false);
                Gui.TopLeft(help.rectTransform, 122, 60, 760, 56); help.enableAutoSizing = true; help.fontSizeMin = 18; help.fontSizeMax = 24;
                var cost = Gui.TopLeft(Ui.Rect(card, "Cost"), 900, 38, 260, 48);
                Ui.HStack(cost, 6, 0, TextAnchor.MiddleLeft);
                Ui.Size(Gui.Picture(cost, CostIcons[Res.Knowledge], 36), 36, 36);
                var val = Gui.Text(cost, $"{t.Knowledge:N0}  ·  {Clock(t.Seconds)}", 28, GuiPro.Ink, AlignmentOptions.Left, true);
                val.textWrappingMode = TextWrappingModes.NoWrap;
                // The value text is sized to its preferred width so the horizontal stack keeps it
                // right after the icon.
                Ui.Size(val, val.preferredWidth + 8, 40);
                tState[i] = Gui.Text(card, "", 28, GuiPro.InkWarm, AlignmentOptions.Center, false);
                // The state label and the Study button share the same spot at the card's right.
                Gui.TopLeft(tState[i].rectTransform, 1150, 30, 210, 64);
                var btn = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", card), 1150, 14, 210, 96);
                var label = Gui.SetText(btn, "Study");
                if (label != null) { label.enableAutoSizing = true; label.fontSizeMin = 22; label.fontSizeMax = label.fontSize; }
                // A per-iteration copy, so each Study button sends its own tech id.
                int id = t.Id;
                tStudy[i] = Gui.Pressable(btn, () =>
                {
                    string denied = WorldSession.Do(new Command { Kind = CommandKind.Research, A = id });
                    Say(denied == null ? "Your scholars begin " + World.TechOf(id).Name : "Can't yet: " + denied,
                        denied == null ? UiTheme.Good : UiTheme.Bad, icon: "book");
                    RefreshResearch();
                });
                // Cards slide in one after another, each 0.06 s after the previous.
                Tween.SlideIn(card, new Vector2(0, -30), .35f, .12f + i * .06f);
            }
            RefreshResearch();
        }

        static string TechIcon(TechDef t)
        {
            // A tech that unlocks a Great building gets the crown icon, whatever its troops.
            foreach (var d in World.BuildingDefs) if (d.Tech == t.Id && d.Great) return "Economy_Crown_01_Gold";
            // A tech with no troops shows a book. Otherwise the icon depends on whether the first
            // troop value is 4.
            return t.Troops.Length == 0 ? "Item_Book_02_Blue" : t.Troops[0] == 4 ? "Consumable_Explosives_Bomb_01_Black" : "Gear_Weapons_Sword_01";
        }

        /// <summary>
        /// Under a minute shows seconds, e.g. "45 s"; otherwise minutes and zero-padded seconds,
        /// e.g. 125 gives "2:05".
        /// </summary>
        static string Clock(int seconds) => seconds < 60 ? $"{seconds} s" : $"{seconds / 60}:{seconds % 60:00}";

        void CloseResearch()
        {
            if (researchCanvas == null) return;
            var keep = researchCanvas;
            // The field is cleared before the animation, so ResearchOpen is false and OpenResearch
            // may build a new card at once. keep holds the old canvas for the callback.
            researchCanvas = null;
            bottomBar.gameObject.SetActive(true);
            // The old canvas is destroyed only after the pop-out finishes, while its dim layer
            // fades out alongside.
            Tween.PopOut(researchCard, () => { if (keep != null) Destroy(keep.gameObject); }, .16f);
            var dim = keep.transform.Find("Dim");
            if (dim != null) Tween.Fade(dim, 0, .18f);
        }
    }
}
