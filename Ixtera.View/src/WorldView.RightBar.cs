/*
 * Builds and refreshes the right-hand bar of square building buttons, the full-screen building
 * list, and the castle door card, plus a command-line test run that fills the capital with
 * buildings. BuildRightBar makes a blue "open" button and a grey "build it first" button for each
 * queue-keeping building kind, and IconButton records each button's badge text and hover name in
 * rightBadges. RefreshRightBar later shows one of each pair and sets its badge from the realm's
 * queues through SetRightBadge. FitNewsAboveBar moves the toast stack and the bar so they do not
 * overlap. The list and the door card each live on their own canvas, which is rebuilt or refreshed
 * from the world while it is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class WorldView
    {
        /// <summary>
        /// A square right-bar button: an icon, a count badge kept hidden until
        /// there is something to show, and a name shown on hover.
        /// </summary>
        private UiButton IconButton(RectTransform parent, string prefab, string icon, string word,
            Action open)
        {
            // Clears the prefab's own label, because the icon and badge carry the meaning.
            var b = Gui.Spawn(prefab, parent);
            Ui.Size(b, RightIcon, RightIcon);
            Gui.SetText(b, "");

            // The icon is centred at 66 by 66. It is switched off when no sprite is found, either
            // because Gui.Pro is null or because the icon name gives nothing. Without that, a
            // sprite-less Image would draw a plain white square.
            var pic = Ui.Rect(b, "Icon");
            pic.anchorMax = pic.anchorMin = new Vector2(0.5f, 0.5f);
            pic.sizeDelta = new Vector2(66f, 66f);
            var img = pic.gameObject.AddComponent<Image>();
            img.sprite = Gui.Pro?.Sprite(icon);
            img.enabled = img.sprite != null;
            img.preserveAspect = true;
            img.raycastTarget = false;

            // Rounded, because "!" on a plain square reads as a browser dialogue box.
            var badge = Ui.Rect(b, "Badge");
            // The badge hangs off the top-right corner. With a pivot of 0.7 on a 40 px square, it
            // runs from 28 px inside the corner to 12 px outside it on both axes.
            badge.anchorMax = badge.anchorMin = new Vector2(1f, 1f);
            badge.pivot = new Vector2(0.7f, 0.7f);
            badge.sizeDelta = new Vector2(40f, 40f);
            var bg = badge.gameObject.AddComponent<Image>();
            bg.sprite = Ui.Rounded;
            // Sliced drawing keeps the rounded corners in shape at this size.
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.86f, 0.18f, 0.16f);
            bg.raycastTarget = false;
            // The count text stretches over the whole badge, and raycasts are off so taps on the
            // badge still reach the button.
            var count = Gui.Text(badge, "", 24f, Color.white, TextAlignmentOptions.Center, false, false);
            count.rectTransform.anchorMin = Vector2.zero;
            count.rectTransform.anchorMax = Vector2.one;
            count.rectTransform.offsetMax = count.rectTransform.offsetMin = Vector2.zero;
            count.raycastTarget = false;
            // With no wrapping, a two-digit count stays on one line.
            count.textWrappingMode = TextWrappingModes.NoWrap;
            // The badge stays hidden until SetRightBadge is given a non-empty string.
            badge.gameObject.SetActive(false);

            var name = b.gameObject.AddComponent<HoverName>();
            name.Text = word;
            name.Left = true;
            Tween.Bounce(b);
            var button = Gui.Pressable(b, open);
            // The entry is keyed by the returned button. SetRightBadge finds the count text and
            // hover name only through this map, so only buttons made here can carry a badge.
            rightBadges[button] = (count, name);
            return button;
        }

        /// <summary>
        /// Puts a count (or "!") on a right-bar button's badge, and says the same
        /// in its hover name, so the colour is not the only sign.
        /// </summary>
        private void SetRightBadge(UiButton b, string word, string badge)
        {
            // Null buttons, and buttons not made by IconButton, are ignored.
            if (b == null || !rightBadges.TryGetValue(b, out var badges)) return;
            bool show = !string.IsNullOrEmpty(badge);
            // The count text's parent is the "Badge" rect, so switching it switches the whole red
            // disc.
            var on = badges.count.transform.parent.gameObject;
            // The active flag and the text are only written when they differ, so refreshing with
            // the same value leaves them untouched.
            if (on.activeSelf != show) on.SetActive(show);
            if (badges.count.text != (badge ?? "")) badges.count.text = badge ?? "";
            // With word "Clinic": badge "3" gives "Clinic (3 in the queue)", "!" gives "Clinic:
            // something to pick", and null or "" gives "Clinic".
            badges.name.Text = show
                ? (badge == "!" ? word + ": something to pick" : word + " (" + badge + " in the queue)")
                : word;
        }

        /// <summary>
        /// Where a rect's top is, in the space of the given root.
        /// </summary>
        private float TopIn(RectTransform root, RectTransform rt)
        {
            // GetWorldCorners fills the shared fitCorners array as bottom-left, top-left,
            // top-right, bottom-right. Index 1 is a top corner, mapped into root space.
            rt.GetWorldCorners(fitCorners);
            return root.InverseTransformPoint(fitCorners[1]).y;
        }

        /// <summary>
        /// Stacks the news beside or above the bar: if the first toast would reach
        /// down into the bar, the news moves left of it; otherwise toasts that no
        /// longer fit are hidden and the bar slides down under the news, never
        /// below the bottom bar.
        /// </summary>
        private void FitNewsAboveBar()
        {
            if (rightBar == null || toasts == null) return;
            var root = (RectTransform)rightBar.parent;
            bool barOn = rightBar.gameObject.activeSelf;
            float barH = rightBar.rect.height;
            // This is where the bar's top would be at its rest position: its current top plus the
            // gap from its current y back to RightBarRestY. Example: a top at 40, current y 60 and
            // rest y 100 give 80.
            float topLimit = TopIn(root, rightBar) + (RightBarRestY - rightBar.anchoredPosition.y);
            // This is the lowest the bar's top may go. It is 12 px above the bottom bar's top, or
            // above half the root's height below its origin when the bottom bar is hidden, plus
            // the bar's own height so its foot clears that line.
            float bottomLimit = (bottomBar != null && bottomBar.gameObject.activeInHierarchy
                ? TopIn(root, bottomBar) : -root.rect.height / 2f) + 12f + barH;
            float topIn = TopIn(root, toasts);
            // The news moves beside the bar only if the bar is showing and the first toast's
            // bottom, less a 12 px gap, would already pass below the lowest allowed bar top.
            bool under = barOn && toasts.childCount > 0
                && (topIn - ((RectTransform)toasts.GetChild(0)).rect.height - 12f) < bottomLimit;
            // Beside the bar, the stack shifts left by the bar's width plus a 16 px gap from its
            // usual 24 px inset.
            float x = under ? -24f - rightBar.rect.width - 16f : -24f;
            if (!Mathf.Approximately(toasts.anchoredPosition.x, x))
                toasts.anchoredPosition = new Vector2(x, toasts.anchoredPosition.y);
            // The loop walks the toasts top-down. y is the top of the next toast, and barTop
            // follows the bottom of the last one shown.
            float y = topIn;
            float barTop = topLimit + 12f;
            bool dropped = false;
            for (int i = 0; i < toasts.childCount; i++)
            {
                var child = (RectTransform)toasts.GetChild(i);
                float childY = y - child.rect.height;
                // Hiding only happens while the bar shows and the news sits above it. The first
                // toast is always kept, and once one toast is dropped every later one is dropped
                // too.
                if (barOn && !under && i > 0 && (dropped || (childY - 12f) < bottomLimit))
                    dropped = true;
                bool on = !dropped;
                if (child.gameObject.activeSelf != on) child.gameObject.SetActive(on);
                if (!on)
                {
                    // A hidden toast's life is held until it can be shown.
                    var t = child.GetComponent<Toast>();
                    // Adding this frame's unscaled time to Until pauses the hidden toast's
                    // countdown. A toast with Until at float.MaxValue is left as it is.
                    if (t != null && t.Until < float.MaxValue) t.Until += Time.unscaledDeltaTime;
                    continue;
                }
                // When the news sits beside the bar, barTop stays at topLimit + 12, so the bar
                // goes back to rest.
                if (!under) barTop = childY;
                // Leaves a 10 px gap between toasts.
                y = childY - 10f;
            }
            // The bar's top goes 12 px below the last shown toast, never higher than its rest top
            // and never lower than bottomLimit, and bottomLimit wins any clash. Example: topLimit
            // 80 and a toast bottom at 50 give min(80, 38) = 38.
            float guarded = Mathf.Max(bottomLimit, Mathf.Min(topLimit, barTop - 12f));
            // The top position is turned back into an anchored y by offsetting from rest. In the
            // example, the bar's y becomes RightBarRestY - 42.
            float newY = RightBarRestY + (guarded - topLimit);
            if (!Mathf.Approximately(rightBar.anchoredPosition.y, newY))
                rightBar.anchoredPosition = new Vector2(rightBar.anchoredPosition.x, newY);
        }

        /// <summary>
        /// The right bar: one square button for each building that keeps a queue, which opens
        /// it, and in its place, until it is built, a grey one that points at where it can go.
        /// </summary>
        private void BuildRightBar(RectTransform root)
        {
            // The bar is anchored at the right-middle edge, 24 px in, one icon wide. Its top-right
            // pivot makes anchoredPosition.y the bar's top, and the vertical stack grows down from
            // it.
            rightBar = Ui.At(Ui.Rect(root, "Right bar"), new Vector2(1, 0.5f), new Vector2(1, 0.5f),
                new Vector2(-24, RightBarRestY), new Vector2(RightIcon, 0));
            rightBar.pivot = new Vector2(1, 1);
            Ui.VStack(rightBar, 12, 0, TextAnchor.UpperRight);
            // The bar's height follows its buttons.
            Ui.FitContent(rightBar, false, true);
            // Each kind is paired with its icon sprite. The order here is the order of the buttons
            // down the bar.
            foreach (var (kind, icon) in new[] { (World.Barracks, "Gear_Helmet_04"), (World.DrillGround, "UI_ETC_Target_01"), (World.Clinic, "Consumable_Potion_01_Red"),
                                                 (World.Blacksmith, "Item_Anvil_01_Dark"), (World.Altar, "Economy_Crown_01_Gold"), (World.Barn, "Item_Horseshoe_01_Silver") })
            {
                string word = World.DefOf(kind).Name;
                // The two buttons for a kind sit next to each other. RefreshRightBar shows only
                // one of them, so each kind takes a single slot.
                var open = IconButton(rightBar, "Button_01_Blue", icon, word, () => ShowBuilding(kind));
                var buildFirst = IconButton(rightBar, "Button_02_Gray", icon, word, () => StoryBuildPlot(kind));
                // RefreshRightBar reads this tuple list on each refresh.
                rightButtons.Add((open, buildFirst, word, kind));
            }
            // The bar starts hidden until RefreshRightBar decides to show it.
            rightBar.gameObject.SetActive(false);
        }

        /// <summary>Your first building of a kind, by cell, or -1.</summary>
        private int MyBuilding(int type)
        {
            // Cells are scanned in the order OwnedCells gives, and the first match wins.
            // RefreshRightBar calls this once per kind on every refresh.
            foreach (int c in world.OwnedCells(Me))
                if (world.Buildings[c].Type == type) return c;
            return -1;
        }

        private void RefreshRightBar()
        {
            if (rightBar == null) return;
            // The bar only shows in the build sheet with no realm, forge, troop or unit card open,
            // and once the player has a capital (index 0 or above).
            bool show = sheetKind == SheetKind.Build && !RealmPanelOpen && !ForgeCardOpen
                && !TroopCardOpen && !UnitCardOpen && world.Players[Me].Capital >= 0;
            if (rightBar.gameObject.activeSelf != show) rightBar.gameObject.SetActive(show);
            if (!show) return;
            var realm = world.RealmOf(Me);
            foreach (var (open, buildFirst, word, kind) in rightButtons)
            {
                // A kind of 0 is passed over, and its buttons are left as they are.
                if (kind == 0) continue;
                bool built = MyBuilding(kind) >= 0;
                // This picks the kind's pending-work count. The barn gives BreedOrders as a plain
                // number, not a list, and with no realm every kind counts 0.
                int steps = realm == null ? 0 : kind switch
                {
                    World.DrillGround => realm.DrillQueue.Count,
                    World.Barracks => realm.RecruitOrders.Count,
                    World.Clinic => realm.HealQueue.Count,
                    World.Blacksmith => realm.ForgeJobs.Count,
                    World.Altar => realm.HireQueue.Count,
                    World.Barn => realm.BreedOrders,
                    _ => 0,
                };
                // Only the blacksmith and the drill ground report a free slot, which earns "!"
                // when nothing is queued.
                bool slotFree = (kind == World.Blacksmith && world.NextSmithSlot(Me) >= 0)
                    || (kind == World.DrillGround && world.NextJobSlot(Me) >= 0);
                // The queue count comes first, then "!", then null, which hides the badge.
                // Example: two forge jobs give "2", and none with a free smith slot gives "!".
                SetRightBadge(open, word, steps > 0 ? steps.ToString() : slotFree ? "!" : null);
                // The blue button shows exactly when the building exists.
                if (open.gameObject.activeSelf != built)
                    open.gameObject.SetActive(built);
                if (buildFirst != null)
                {
                    // The grey button never carries a badge. Its hover name becomes the word plus
                    // "(build it first)".
                    SetRightBadge(buildFirst, word + " (build it first)", null);
                    // The grey button shows exactly when the blue one is hidden.
                    if (buildFirst.gameObject.activeSelf == built) buildFirst.gameObject.SetActive(!built);
                }
            }
        }
    }

    public sealed partial class WorldView
    {
        // ----- What the manor is up to, and the whole of its list ------------

        public bool BuildListOpen => buildListCanvas != null;

        private void UpdateBuildingButton()
        {
            var me = world.RealmOf(Me);
            if (buildingButton == null) return;
            // With no realm the button is hidden rather than showing stale counts.
            if (me == null) { buildingButton.gameObject.SetActive(false); return; }
            buildingButton.gameObject.SetActive(true);
            // Builders at work out of all builders, plus how many jobs wait.
            string now = $"Buildings {world.BuildersAtWork(Me)}/{world.Builders(Me)}"
                + (me.BuildQueue.Count > 0 ? $" +{me.BuildQueue.Count}" : "");
            // buildingShown keeps the last label, so SetLabel only runs when the text changes.
            if (now == buildingShown) return;
            buildingShown = now;
            buildingButton.SetLabel(now);
        }

        /// <summary>
        /// The command line is read on every access.
        /// </summary>
        public static bool CapitalFieldTest => Array.IndexOf(Environment.GetCommandLineArgs(), "-capitalfieldtest") >= 0;

        /// <summary>
        /// The coroutine works in two passes keyed on capitalFieldStage. At stage 0 it fills the
        /// stock, takes nearby cells, puts up finished buildings, sets stage 1 and opens the
        /// capital. When started again at stage 1, it waits, takes a shot, logs and quits.
        /// </summary>
        private IEnumerator CapitalFieldShots()
        {
            yield return new WaitForSeconds(2f);
            if (capitalFieldStage == 1)
            {
                yield return new WaitForSeconds(1.5f);
                Shot("capitalfield-open");
                Debug.Log($"[Ixtera] capital field test: back on the map, window {sheetKind}, cell {sheetCell}");
                yield return null;
                Application.Quit();
                yield break;
            }
            var realm = world.RealmOf(Me);
            int cap = world.Players[Me].Capital;
            var around = new List<int>();
            map.Around(cap, 3, around);
            // Every resource is set to 500000.
            for (int r = 0; r < Res.Count; r++)
                realm.Stock[r] = 500000L;
            foreach (int t in around)
                if (world.Owner[t] < 0 && map.Holdable(t)) world.Grant(Me, t);
            int[] kinds = { World.Barracks, World.Market, World.House, World.House, World.Farm, World.LumberCamp, World.Blacksmith, World.Quarry };
            int made = 0;
            foreach (int t in around)
            {
                if (made >= kinds.Length) break;
                // A cell is skipped if it is not ours, already built on, protected, or refused by
                // CanBuild, where a non-null result is the refusal. The same kind is then tried on
                // the next cell.
                if (world.Owner[t] != Me || world.Buildings[t].Type != 0
                    || world.Protected(t) || world.CanBuild(Me, t, kinds[made]) != null) continue;
                world.Build(Me, t, kinds[made]);
                var b = world.Buildings[t];
                // Setting ReadyMs to the current time marks the building finished. The levels run
                // 1, 2, 3 and so on in build order, and the edited entry is stored back into
                // world.Buildings.
                b.ReadyMs = world.TimeMs; b.Level = made + 1;
                world.Buildings[t] = b;
                made++;
            }
            Debug.Log($"[Ixtera] capital field test: {made} buildings, town {world.TownCells(cap).Count}");
            capitalFieldStage = 1;
            yield return new WaitForSeconds(0.5f);
            LookInside(cap);
        }

        private void OpenBuildList()
        {
            // Without a realm the list does not open. An open list is closed first, so only one
            // list canvas exists.
            if (world.RealmOf(Me) == null) return;
            CloseBuildList();
            buildListCanvas = Ui.Canvas("Building", 47);
            var overlay = (RectTransform)buildListCanvas.transform;
            // Outside dims and closes.
            var dim = Gui.Block(overlay, new Color(0.05f, 0.04f, 0.03f, 0.50f), "Dim").rectTransform;
            Ui.Fill(dim);
            Gui.Pressable(dim, CloseBuildList);
            var layer = Ui.Rect(overlay, "Fit");
            var card = Ui.At(layer, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(1320f, 900f));
            const float margin = 16f; // the phone fit: scale down, never past the edge
            // The scale never goes above 1 and keeps the 1320 by 900 card 16 px inside the canvas,
            // above the bar. Example: a 1080-wide canvas gives (1080 - 32) / 1320 ≈ 0.79 if the
            // height allows it.
            float fit = Mathf.Min(1f, (ScreenFit.CanvasWidth - margin * 2) / 1320f,
                (ScreenFit.CanvasHeight - ScreenFit.BarHeight - margin * 2) / 900f);
            card.localScale = new Vector3(fit, fit, 1f);
            var box = Gui.Spawn("Popup_Box_02_DecoLine_Basic", card);
            Ui.Fill(box);
            // An invisible Image makes the whole box a raycast target, so taps on the card land
            // there and not on the dim layer behind it.
            box.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
            buildListBody = Ui.Rect(box, "Body");
            Ui.Fill(buildListBody);
            buildListCanvas.gameObject.AddComponent<BuildListKeys>().View = this;
            Tween.PopIn(box);
            BuildBuildList();
        }

        private void CloseBuildList()
        {
            if (buildListCanvas != null) Destroy(buildListCanvas.gameObject);
            buildListCanvas = null;
        }

        private void BuildBuildList()
        {
            var realm = world.RealmOf(Me);
            // If the realm is gone, the list closes instead of drawing.
            if (buildListCanvas == null || realm == null) { CloseBuildList(); return; }
            buildListAt = Time.unscaledTime + 1f;

            var rowScroll = buildListBody.Find("List/Rows") as RectTransform;
            // The scroll offset carries over only when the tab is unchanged since the last build.
            // Switching tabs starts from the top.
            float previousY = rowScroll != null && keptTab == buildTab ? rowScroll.anchoredPosition.y : 0f;
            keptTab = buildTab;
            // Every child of the body is destroyed, and the whole card is drawn again from scratch
            // below.
            for (int i = buildListBody.childCount - 1; i >= 0; i--)
                Destroy(buildListBody.GetChild(i).gameObject);

            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", buildListBody), 460f, 26f, 400f, 62f), "BUILDINGS");
            // Just the mark, not a box with an X in a colour.
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", buildListBody), 1184f,
                26f, 103f, 105f), CloseBuildList);

            float tabX = 60f;
            // tab is copied into a local, so each button's lambda keeps its own value. Pressing a
            // tab stores it and rebuilds the list.
            foreach (var (t, name) in new (int, string)[] { (0, "Construction"), (1, "All my buildings") })
            {
                int tab = t;
                Gui.TopLeft((RectTransform)Gui.Button(buildListBody, name, buildTab == tab ? ButtonStyle.Primary : ButtonStyle.Secondary,
                        () => { buildTab = tab; BuildBuildList(); }, 64f, 300f).transform,
                    tabX, 96f, 300f, 64f);
                // Each step is 316 px: a 300 px tab plus a 16 px gap. After both tabs tabX is 692,
                // where the info text starts.
                tabX += 316f;
            }
            Gui.TopLeft(Gui.Text(buildListBody, buildTab == 0
                    ? $"Builders at work: {world.BuildersAtWork(Me)} of {world.Builders(Me)}  ·  the next job waits (5 at most) and starts by itself"
                    : "Tap a place to go to the building.", 20f, GuiPro.InkSoft,
                    TextAlignmentOptions.Right, false, false).rectTransform,
                tabX + 10f, 108f, 1320f - tabX - 170f, 40f);

            var list = Ui.Rect(buildListBody, "List");
            Gui.TopLeft(list, 50f, 172f, 1220f, 678f);
            // RectMask2D clips the rows to the list area, and the clear Image gives the scroll
            // view a surface to drag on.
            list.gameObject.AddComponent<RectMask2D>();
            list.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
            var rows = Ui.Rect(list, "Rows");
            // The rows are pinned to the top and stretched across. The stack fits its height to
            // its content, so it grows downward.
            rows.anchorMin = new Vector2(0f, 1f);
            rows.anchorMax = new Vector2(1f, 1f);
            rows.pivot = new Vector2(0.5f, 1f);
            rows.offsetMin = rows.offsetMax = Vector2.zero;
            Ui.VStack(rows, 8f);
            Ui.FitContent(rows, false);
            var scroll = list.gameObject.AddComponent<ScrollRect>();
            scroll.content = rows;
            scroll.viewport = list;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 60f;
            // This restores the scroll offset kept above, which is 0 on a new tab.
            rows.anchoredPosition = new Vector2(0f, previousY);

            const float inner = 1200f;
            // The second tab is drawn by AllBuildings, and the rest of this method is only for the
            // construction tab.
            if (buildTab == 1) { AllBuildings(rows, inner); return; }

            void Header(string text, Color c)
                => Ui.Size(Gui.Text(rows, text, 28f, c, TextAlignmentOptions.Left, false, false), inner, 44f);

            const float textWidth = inner * 0.34f;

            // The whole map is scanned for our cells with a building that is not yet ready. They
            // are sorted by ReadyMs, so the next one to finish comes first.
            var raising = new List<int>();
            for (int t = 0; t < map.Count; t++)
                if (world.Owner[t] == Me && world.Buildings[t].Type != 0 && !world.Ready(t))
                    raising.Add(t);
            raising.Sort((a, b) => world.Buildings[a].ReadyMs.CompareTo(world.Buildings[b].ReadyMs));
            Header($"<b>Building now</b>  ({raising.Count})", UiTheme.You);
            if (raising.Count == 0)
                Ui.Size(Gui.Text(rows, "Nothing is going up.", 22f, GuiPro.InkSoft,
                    TextAlignmentOptions.Left, false, false), inner, 34f);
            foreach (int t in raising)
            {
                var b = world.Buildings[t];
                var row = Gui.Block(rows, GuiPro.Cream, "Now").rectTransform;
                Ui.Size(row, inner, 76f);
                string what = (World.DefOf(b.Type)?.Name ?? "Building")
                    + (b.Level > 1 ? $"  to level {b.Level}" : "");
                Gui.TopLeft(Gui.Text(row, $"<b>{what}</b>", 24f, GuiPro.Ink,
                    TextAlignmentOptions.Left, false, false).rectTransform,
                    16f, 6f, textWidth, 64f);
                ListCoord(row, t, 16f + textWidth);
                // Whole seconds left, floored at 0. Example: 125400 ms gives 125, shown as "2:05
                // left".
                int left = (int)Math.Max(0L, b.ReadyMs - world.TimeMs) / 1000;
                // The total time uses a level of at least 1 and a floor of 1 second, so the
                // division below never divides by zero.
                float total = Mathf.Max(1f, World.UpgradeSeconds(b.Type, Mathf.Max(1, b.Level)));
                // The bar starts after the text column and the 190 px coordinate button, with 20
                // px to spare.
                float stripLeft = 16f + textWidth + 210f, stripW = inner * 0.28f;
                var track = Gui.TopLeft(Gui.Block(row, new Color(0f, 0f, 0f, 0.15f), "Track").rectTransform, stripLeft, 30f, stripW, 16f);
                var fill = Gui.Block(track, UiTheme.Good, "Fill").rectTransform;
                fill.anchorMin = Vector2.zero;
                // The filled part is the share already done. Example: 30 s left of 120 fills 0.75
                // of the track.
                fill.anchorMax = new Vector2(Mathf.Clamp01(1f - left / total), 1f);
                fill.offsetMin = fill.offsetMax = Vector2.zero;
                Gui.TopLeft(Gui.Text(row, left >= 60 ? $"{left / 60}:{left % 60:00} left" : $"{left} s left",
                    24f, GuiPro.InkWarm, TextAlignmentOptions.Right, false, false).rectTransform,
                    inner - 200f, 20f, 184f, 36f);
            }

            bool someQueued = realm.BuildQueue.Count > 0;
            // The header shows the queue against its cap of 5.
            Header($"<b>Waiting for a builder</b>  ({realm.BuildQueue.Count} of 5)",
                GuiPro.InkWarm);
            if (!someQueued)
                Ui.Size(Gui.Text(rows, "Nothing waits.", 22f, GuiPro.InkSoft,
                    TextAlignmentOptions.Left, false, false), inner, 34f);
            for (int i = 0; i < realm.BuildQueue.Count; i++)
            {
                var job = realm.BuildQueue[i];
                // at keeps this row's queue index for the cancel button's lambda.
                int at = i;
                var row = Gui.Block(rows, GuiPro.Sand, "Waiting").rectTransform;
                Ui.Size(row, inner, 76f);
                // A job at level 1 or below is a new building, so it reads "(new)".
                string what = $"{i + 1}.  {World.DefOf(job.Type)?.Name ?? "Building"}"
                    + (job.Level > 1 ? $"  to level {job.Level}" : "  (new)");
                Gui.TopLeft(Gui.Text(row, $"<b>{what}</b>", 24f, GuiPro.Ink,
                    TextAlignmentOptions.Left, false, false).rectTransform,
                    16f, 6f, textWidth, 64f);
                ListCoord(row, job.Cell, 16f + textWidth);
                Gui.TopLeft((RectTransform)Gui.Button(row, "Cancel (refund)", ButtonStyle.Secondary, () =>
                {
                    // The cancel command carries the queue index. A null reply means it went
                    // through, and anything else is the reason for refusal.
                    string cancelled = WorldSession.Do(new Command { Kind = CommandKind.CancelBuild, A = at });
                    Say(cancelled == null ? "Taken out of the queue: refunded" : "Can't: " + cancelled,
                        cancelled == null ? UiTheme.You : UiTheme.Bad);
                    // Offline the mark is set to the current time. Online it is set half a second
                    // later.
                    buildListAt = Time.unscaledTime + (WorldSession.Online ? 0.5f : 0f);
                }, 56f, 240f).transform,
                    inner - 256f, 10f, 240f, 56f);
            }
        }

        private void ListCoord(RectTransform row, int cell, float x)
            => Gui.TopLeft((RectTransform)Gui.Button(row, $"({map.Col(cell)}, {map.Row(cell)})", ButtonStyle.Primary, () =>
            {
                CloseBuildList();
                rig.focus = Pos(cell);
                rig.distance = Mathf.Min(rig.distance, 22f);
                OpenTile(cell);
            }, 56f, 190f).transform,
                x, 10f, 190f, 56f);

        // ----- The door card: level, cost, raise — as the other realm cards -----

        public bool DoorOpen => doorCanvas != null;

        private void OpenDoor()
        {
            // The card does not open without a realm or when it is already open. Any open realm
            // card is closed first.
            if (world.RealmOf(Me) == null || doorCanvas != null) return;
            CloseRealm();
            doorCanvas = Ui.Canvas("Castle door card", 44);
            var overlay = (RectTransform)doorCanvas.transform;
            doorCanvas.gameObject.AddComponent<DoorKeys>().View = this;
            // The bottom bar is hidden while the door card is open, and CloseDoor shows it again.
            bottomBar.gameObject.SetActive(false);
            var dim = Gui.Block(overlay, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
            Ui.Fill(dim);
            // The dim layer is made a raycast target explicitly, so taps outside the card close
            // it.
            dim.GetComponent<Image>().raycastTarget = true;
            Gui.Pressable(dim, CloseDoor);
            Tween.Fade(dim, 1f, 0.25f);
            var layer = Ui.Rect(overlay, "Fit");
            var card = Ui.At(layer, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(DoorW, DoorH));
            const float margin = 16f;
            // The same fit as the building list: at most full size, and 16 px inside the canvas
            // above the bar.
            float fit = Mathf.Min(1f, (ScreenFit.CanvasWidth - margin * 2) / DoorW,
                (ScreenFit.CanvasHeight - ScreenFit.BarHeight - margin * 2) / DoorH);
            card.localScale = new Vector3(fit, fit, 1f);
            doorCard = Gui.Spawn("Popup_Box_02_DecoLine_Basic", card);
            Ui.Fill(doorCard);
            doorCard.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
            Tween.PopIn(doorCard);
            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", doorCard), 290f, 30f, 420f, 62f), "CASTLE DOOR");
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", doorCard), DoorW - 136f, 26f, 103f, 105f), CloseDoor);
            Gui.TopLeft(Gui.Picture(doorCard, "UI_Common_Home_01_Blue", 120f).rectTransform, 60f, 130f, 120f, 120f);
            doorText = Gui.Text(doorCard, "", 30f, GuiPro.Ink, TextAlignmentOptions.Left, false, false);
            Gui.TopLeft(doorText.rectTransform, 210f, 120f, 730f, 330f);
            var btn = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", doorCard), (DoorW - 340f) / 2, 470f, 340f, 100f);
            var lbl = Gui.SetText(btn, "Raise");
            // The label may shrink to 22 pt, down from its own size, instead of overflowing the
            // button.
            if (lbl != null) { lbl.enableAutoSizing = true; lbl.fontSizeMin = 22f; lbl.fontSizeMax = lbl.fontSize; }
            doorRaise = Gui.Pressable(btn, () =>
            {
                // A null reply means the upgrade started. The card refreshes at once either way.
                string rejected = WorldSession.Do(new Command { Kind = CommandKind.UpgradeDoor });
                Say(rejected == null ? "Masons start on the castle door" : "Can't: " + rejected,
                    rejected == null ? UiTheme.Good : UiTheme.Bad, null, "castle");
                RefreshDoor();
            });
            RefreshDoor();
        }

        private void CloseDoor()
        {
            if (doorCanvas == null) return;
            // doorCanvas is cleared before the closing animation, so DoorOpen turns false at once.
            // The captured canvas is destroyed when the pop-out ends.
            var closing = doorCanvas;
            doorCanvas = null;
            bottomBar.gameObject.SetActive(true);
            Tween.PopOut(doorCard, () => { if (closing != null) Destroy(closing.gameObject); }, 0.16f);
        }

        private void RefreshDoor()
        {
            if (doorCanvas == null) return;
            // Each refresh stamps doorRefreshAt half a second ahead.
            doorRefreshAt = Time.unscaledTime + 0.5f;
            var realm = world.RealmOf(Me);
            if (realm == null) { CloseDoor(); return; }
            // The Iron-Bound Door policy value is added straight onto the percentage.
            int level = world.DoorLevel(Me), worked = world.PolicyValue(Me, Policies.IronBoundDoor);
            var body = new System.Text.StringBuilder();
            // Strength is 100 + DoorBonus[level] + the policy value. Example: a bonus of 20 and a
            // policy of 10 give 130%.
            body.Append(
                $"<b>Level {level}</b> of 5: {100 + World.DoorBonus[level] + worked}% strength");
            if (worked > 0)
                body.Append($" <size=24><color=#2E9E52>(Iron-Bound Door +{worked}%)</color></size>");
            body.Append("\n<size=24>The door must be broken before a castle falls; its blows are counted as a wall's. Heart of Protection raises the tower, not the door.</size>\n\n");
            if (world.DoorBusy(Me))
                body.Append($"Being raised to level {realm.DoorLevel}: "
                    + $"{Mathf.Max(0f, (realm.DoorReadyMs - world.TimeMs + 999) / 1000)} s left");
            else if (level < World.DoorMaxLevel)
            {
                // DoorCost, DoorBonus and DoorSeconds are all indexed by the level being raised
                // to.
                var need = World.DoorCost[level + 1];
                body.Append($"<b>Level {level + 1}</b>: {100 + World.DoorBonus[level + 1] + worked}% strength\n"
                    + $"<size=26>{need[Res.Wood]} wood, {need[Res.Stone]} stone, {need[Res.Gold]} gold  ·  {World.DoorSeconds[level + 1]} s</size>");
            }
            else body.Append("The door is at its top level.");
            doorText.text = body.ToString();
            string note = world.CanUpgradeDoor(Me);
            // The raise button is hidden at the top level or while work is under way. Otherwise it
            // is enabled only when CanUpgradeDoor returns null, and a non-null note is passed on
            // as the reason.
            doorRaise.gameObject.SetActive(level < World.DoorMaxLevel && !world.DoorBusy(Me));
            Enable(doorRaise, note == null, note);
        }

        private static float PlotWidth => 1f * Sqrt3;
    }
}
