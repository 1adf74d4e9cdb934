/*
 * Builds and refreshes the in-game HUD: the goal card, bottom-bar tabs, clock buttons, the
 * observer bar and the toast column. UpdateHud drives everything once per frame. It hides the
 * player bars for observers and refreshes counters at most every quarter second. It also rebuilds
 * an open sheet every half second, turns the wind arrow and retires expired toasts. UpdateGoal
 * walks the goal ladder and feeds SetGoal, while ShowGoal and FindTarget turn the current goal
 * into a camera focus and an opened plot. OpenTile, OpenSheet, CloseSheet and RebuildSheet share
 * sheetKind, sheetCell, sheetArmy and selectedCell, so the cell or army must be set before
 * OpenSheet runs, because RebuildSheet fills the body from that state.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>A persistent objective on the left: title, text, progress bar and a "Show me" button.</summary>
        void BuildGoalCard(RectTransform root)
        {
            // The card hangs from the top-left corner, 24 units in and 116 down, all scaled by
            // UiScale. It is given no height here; the vertical content fit below supplies it.
            RectTransform gc = goalCard = Ui.At(Ui.Rect(root, "Goal"),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f * UiScale, -116f * UiScale),
                new Vector2(440f * UiScale, 0f));
            VerticalLayoutGroup col = Ui.VStack(gc, 8f * UiScale);
            col.padding = new RectOffset((int)(26f * UiScale), (int)(26f * UiScale),
                (int)(24f * UiScale), (int)(26f * UiScale));
            Ui.FitContent(gc, false, true);
            // Pack cards are paper with a rope border; the sim's dark Panel reads wrong on tan.
            Image bg = gc.gameObject.AddComponent<Image>();
            // The image is fully transparent, so it draws nothing, but it still takes raycasts and
            // serves as the Background of the UiButton added below, which makes the whole card
            // tappable.
            bg.color = new Color(1f, 1f, 1f, 0f);
            RectTransform packBorder = Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", gc);
            // ignoreLayout keeps the border out of the vertical stack, so Ui.Fill can stretch it
            // over the whole card instead of it taking a row of its own.
            packBorder.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Ui.Fill(packBorder);
            RectTransform head = Ui.Rect(gc, "Head");
            Ui.HStack(head, 10f * UiScale);
            RectTransform tag = Gui.Spawn("Label_Tapered_01_Yellow", head);
            Ui.Size(tag, 150f, 46f * UiScale);
            Gui.SetText(tag, "GOAL");
            goalTitle = Gui.Text(gc, "", 34f * UiScale, GuiPro.Ink, TextAlignmentOptions.Left, false);
            goalText = Gui.Text(gc, "", 24f * UiScale, GuiPro.InkSoft, TextAlignmentOptions.Left, false);
            RectTransform barRow = Gui.Spawn("Slider_01_Green", gc);
            Ui.Size(barRow, -1f, 40f * UiScale);
            goalBar = barRow.GetComponent<Slider>();
            // The Slider is only a display: it is not interactable, and its 0..1 range matches the
            // clamped value that SetGoal feeds it. The null check covers a prefab that has no
            // Slider.
            if (goalBar != null) { goalBar.interactable = false; goalBar.minValue = 0; goalBar.maxValue = 1; goalBar.value = 0; }
            RectTransform showBtn = Gui.Spawn("Button_02_Yellow", gc);
            Ui.Size(showBtn, -1f, 76f * UiScale);
            var show = Gui.SetText(showBtn, "Show me");
            if (show != null) show.fontSize = 34f * UiScale;
            // The button and the card's own UiButton below both call ShowGoal, so a tap anywhere
            // on the card does what "Show me" does.
            Gui.Pressable(showBtn, ShowGoal);
            var details = gc.gameObject.AddComponent<UiButton>();
            details.Background = bg;
            details.OnClick = ShowGoal;
            // The card starts offset 480 units to the left, which is more than its 440 width plus
            // its 24 margin, so it enters from off the screen edge.
            Tween.SlideIn(gc, new Vector2(-480f * UiScale, 0f), 0.45f, 0.25f);
        }

        /// <summary>
        /// UpdateGoal calls this four times a second with the same title most of the time. Only a
        /// change of title counts as a new goal; otherwise the bar just follows the progress.
        /// </summary>
        void SetGoal(string title, string text, float progress)
        {
            progress = Mathf.Clamp01(progress);
            // goalShown still holds the previous title here; it is overwritten only at the end, so
            // both this test and the punch test below compare against the old goal.
            bool fresh = title != goalShown;
            goalTitle.text = title;
            goalText.text = text;
            if (goalBar != null)
            {
                var pct = goalBar.GetComponentInChildren<TextMeshProUGUI>(true);
                // The percentage is rounded from the clamped value, so 0.467 shows "47%" and a raw
                // 1.3 shows "100%".
                if (pct != null) pct.text = Mathf.RoundToInt(progress * 100f) + "%";
                // A new goal restarts the bar from zero and fills it up. An unchanged goal tweens
                // only when the bar is more than 0.001 away from the target, so repeated refreshes
                // do not restart the fill tween every time.
                if (fresh)
                { goalBar.value = 0f; Tween.Fill(goalBar, progress, 0.8f, 0.3f); }
                else if (Mathf.Abs(goalBar.value - progress) > 0.001f)
                    Tween.Fill(goalBar, progress, 0.4f);
            }
            // There is no punch on the very first goal, while goalShown is still null; only a
            // switch from one goal to another draws attention.
            if (fresh && goalShown != null) Tween.Punch(goalCard, 0.08f);
            goalShown = title;
        }

        /// <summary>Match time as "1d 02h 03m 04s"; the day part only shows once a day has passed.</summary>
        public static string MatchClock(long ms)
        {
            // Whole seconds only. 93,784,000 ms gives 93,784 s, which is 1 day, 2 h, 3 m and 4 s,
            // so the result is "1d 02h 03m 04s". 3,723,000 ms gives "01h 02m 03s". Hours wrap at
            // 24, so the form without days never goes past 23h.
            long total = ms / 1000;
            long days = total / 86400, hours = total / 3600 % 24, minutes = total / 60 % 60, seconds = total % 60;
            return days > 0 ? days + "d " + hours.ToString("00") + "h " + minutes.ToString("00") + "m " + seconds.ToString("00") + "s"
                            : hours.ToString("00") + "h " + minutes.ToString("00") + "m " + seconds.ToString("00") + "s";
        }

        /// <summary>Eight-way compass heading for a direction in tenths of a degree.</summary>
        static string Compass(int dirTenths)
        {
            // Sectors are 450 tenths (45°) wide, and adding half a sector rounds to the nearest
            // one. The list starts at east and turns counter-clockwise: 1300 (130°) gives 1525 /
            // 450 = 3, which is "NW"; 3500 gives 3725 / 450 = 8, and 8 % 8 = 0, which is "E". The
            // index stays in range only for directions from 0 upward.
            return new[] { "E", "NE", "N", "NW", "W", "SW", "S", "SE" }[((dirTenths + 225) / 450) % 8];
        }

        /// <summary>A tab on the bottom bar: icon above, label below.</summary>
        void BarButton(string label, string icon, Action onClick)
        {
            // Only the "Normal" state of the tab prefab is kept. When that child is missing, the
            // icon and label go straight onto the tab itself.
            RectTransform tab = Gui.Spawn("Tab_01", bottomBar);
            Ui.Size(tab, 196f * UiScale, Slot);
            Gui.OnlyStates(tab, new[] { "Normal" });
            RectTransform normal = Gui.Child(tab, "Normal");
            RectTransform tabBody = normal ?? tab;
            RectTransform glyph = Gui.Child(tabBody, "Icon");
            if (glyph != null)
            {
                // The icon is hidden when there is no Gui.Pro or no sprite has the given name, so
                // a missing sprite leaves a blank space instead of a white square.
                Image g = glyph.GetComponent<Image>(); g.sprite = Gui.Pro?.Sprite(icon);
                g.enabled = g.sprite != null; g.preserveAspect = true;
                Ui.At(glyph, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -8f * UiScale), new Vector2(84f * UiScale, 84f * UiScale));
            }
            var txt = Gui.Text(tabBody, label, 30f * UiScale, Color.white, TextAlignmentOptions.Center, false, true);
            Ui.At(txt.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 8f * UiScale), new Vector2(190f * UiScale, 40f * UiScale));
            txt.textWrappingMode = TextWrappingModes.NoWrap;
            Gui.Pressable(tab, onClick);
            // The new tab is already counted in childCount, so each later tab gets a value 0.05
            // higher and the tabs bounce in one after another. The first tab gets 0.35.
            Tween.Bounce(tab, 0.4f, 0.3f + bottomBar.childCount * 0.05f);
        }

        /// <summary>
        /// Clock words must fit a fixed width on one line: auto sizing shrinks the text from 32
        /// down to 20 (scaled) before it would overflow. The UiButton from Gui.Pressable is
        /// returned so that the caller can change its label later.
        /// </summary>
        UiButton ClockButton(RectTransform parent, string prefab, string word, float width, Action onClick)
        {
            RectTransform b = Gui.Spawn(prefab, parent);
            Ui.Size(b, width, 72f * UiScale);
            var t = Gui.SetText(b, word);
            if (t != null)
            {
                t.fontSize = 32f * UiScale;
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.enableAutoSizing = true;
                t.fontSizeMin = 20f * UiScale; t.fontSizeMax = 32f * UiScale;
            }
            Tween.Bounce(b, 0.4f, 0.5f);
            return Gui.Pressable(b, onClick);
        }

        /// <summary>The observer bar: which room is watched, a map toggle and a way back to the lobby.</summary>
        void BuildObserverBar(RectTransform root)
        {
            // The bar sits centred at the top, 84 units tall, and its width follows its contents.
            // The room name is empty when no NetClient instance exists.
            observerBar = Ed.Panel(root, Ed.Paper, "Observer", true).rectTransform;
            Ui.At(observerBar, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -14f * UiScale), new Vector2(0f, 84f * UiScale));
            Ui.FitContent(observerBar, true, false);
            HorizontalLayoutGroup row = Ui.HStack(observerBar, 12f * UiScale, 0, TextAnchor.MiddleCenter);
            row.padding = new RectOffset((int)(18f * UiScale), (int)(18f * UiScale),
                (int)(10f * UiScale), (int)(10f * UiScale));
            string room = NetClient.Instance != null ? NetClient.Instance.RoomName : "";
            Ui.Size(Gui.Text(observerBar,
                "Watching <b>" + room + "</b> as its admin  ·  the whole map  ·  " +
                "nothing can be changed", 26f, GuiPro.Ink, TextAlignmentOptions.Left, false),
                -1f, 60f * UiScale);
            Gui.Button(observerBar, "Map", ButtonStyle.Secondary, () => ToggleWorldMap(), 64f, 140f);
            Gui.Button(observerBar, "Leave", ButtonStyle.Danger,
                () => { Lobby.BackToLobby(); }, 64f, 160f);
        }

        /// <summary>
        /// Nothing runs before the HUD exists. For observers, each player bar is switched off only
        /// while it is still active, so the bars stay hidden without calling SetActive every frame.
        /// </summary>
        void UpdateHud()
        {
            if (hud == null) return;
            if (WorldSession.Observer)
            {
                if (topBar != null && topBar.gameObject.activeSelf) topBar.gameObject.SetActive(false);
                if (bottomBar != null && bottomBar.gameObject.activeSelf) bottomBar.gameObject.SetActive(false);
                if (clockBar != null && clockBar.gameObject.activeSelf) clockBar.gameObject.SetActive(false);
                if (goalCard != null && goalCard.gameObject.activeSelf) goalCard.gameObject.SetActive(false);
            }

            // Unscaled time keeps the quarter-second refresh going while the game is paused or
            // sped up.
            if (Time.unscaledTime >= hudRefreshAt)
            {
                hudRefreshAt = Time.unscaledTime + 0.25f;
                WorldPlayer me = world.Players[Me];
                int soldiers = 0, armies = 0, bestHeroLevel = 0;
                // The soldier count is the number of troops summed over every army this player
                // owns.
                foreach (WorldArmy a in world.Armies)
                    if (a.Owner == Me)
                    {
                        armies++;
                        soldiers += a.Troops.Count;
                        if (a.Hero != null) bestHeroLevel = Mathf.Max(bestHeroLevel, HeroKit.LevelFor(a.Hero.Xp));
                    }

                landText.text = me.Tiles.ToString();
                soldiersText.text = soldiers.ToString();
                UpdateResourceChips();
                // The truce text is set even while the chip is hidden. For example, 125,000 ms
                // reads "Truce 2:05".
                int truce = world.TruceLeftMs(Me); truceChip.gameObject.SetActive(truce > 0);
                truceText.text = $"Truce {truce / 60000}:{truce / 1000 % 60:00}";

                timeText.text = MatchClock(world.TimeMs);
                RefreshRightBar();
                windText.text = world.WeatherOn
                    ? $"{Compass(world.WindDir)} {world.WindSpeed * 60 / 1000f:0.0}/min" : "Calm";
                windText.transform.parent.gameObject.SetActive(SeesWeather);
                // Online play always shows "Live", whatever the pause or speed setting. Offline it
                // shows "||" when paused and otherwise the speed, such as "x4".
                speedButton.SetLabel(WorldSession.Online ? "Live" : WorldSession.Paused ? "||" : "x" + WorldSession.Speed);
                windowButton?.SetLabel(ScreenFit.Fullscreen ? "Window" : "Full screen");
                UpdateGoal();
                UpdateMarchesButton();
                UpdateBuildingButton();
                Arrange(ScreenFit.Portrait);

                // The whole notice queue is drained in each refresh, with one warning toast per
                // notice.
                while (WorldSession.Notices.Count > 0)
                    Say(WorldSession.Notices.Dequeue(), UiTheme.Warn);
            }

            // RebuildSheet destroys and recreates the sheet rows, so it waits while a finger or
            // mouse button is down, or a popup is open, to avoid removing a row in the middle of a
            // press.
            bool touching = Input.touchCount > 0 || Input.GetMouseButton(0);
            if ((sheet.gameObject.activeSelf || plotCanvas != null) && Time.unscaledTime >= sheetRefreshAt && !touching
                && !Popup.IsOpen)
                RebuildSheet();

            if (windArrow != null)
            {
                // The arrow's target angle converts tenths to degrees and subtracts 90.
                // MoveTowardsAngle turns the arrow the short way round, at no more than 90° per
                // second.
                float want = world.WindDir / 10f - 90f;
                windArrow.localRotation = Quaternion.Euler(0f, 0f,
                    Mathf.MoveTowardsAngle(windArrow.localEulerAngles.z, want, 90f * Time.unscaledDeltaTime));
            }

            if (armyCanvas != null && Time.unscaledTime >= armyRefreshAt) RefreshArmyPanel();
            RectTransform shown = StoryUi.Shown;
            if (shown != null) KeepBelowGoal(shown);
            // A larger y is higher on screen, so Min keeps the toasts at their usual height unless
            // a story card reaches lower. In that case they sit 16 units under its bottom: a card
            // at y -300 that is 200 tall puts them at -516.
            float above = ScreenFit.Portrait ? -224f : -124f;
            if (shown != null) above = Mathf.Min(above, shown.anchoredPosition.y - shown.rect.height - 16f);
            if (!Mathf.Approximately(toasts.anchoredPosition.y, above))
                toasts.anchoredPosition = new Vector2(toasts.anchoredPosition.x, above);

            // The loop runs backwards because cards are destroyed inside it. Until is set to
            // MaxValue so a card that is already popping out does not start another PopOut. The
            // callback checks for null because the card may already be gone through a tap or the
            // five-card trim in Say.
            for (int i = toasts.childCount - 1; i >= 0; i--)
            {
                var t = toasts.GetChild(i).GetComponent<Toast>();
                if (t != null && Time.unscaledTime > t.Until)
                {
                    t.Until = float.MaxValue;
                    var card = t.gameObject;
                    if (card.activeSelf) Tween.PopOut((RectTransform)t.transform, () =>
                    {
                        if (card != null) Destroy(card);
                    }, 0.25f);
                    else Destroy(card);
                }
            }
            FitNewsAboveBar();
        }

        /// <summary>Pushes a story card down so it does not overlap the goal card.</summary>
        void KeepBelowGoal(RectTransform said)
        {
            if (goalCard == null || !goalCard.gameObject.activeInHierarchy) return;
            goalCard.GetWorldCorners(goalCorners);
            said.GetWorldCorners(saidCorners);
            bool side = saidCorners[0].x < goalCorners[2].x && saidCorners[2].x > goalCorners[0].x;
            float tuck = 12f * said.lossyScale.y;            // screen px under the card's lower edge
            float overlap = saidCorners[1].y - (goalCorners[0].y - tuck);
            if (!side || overlap <= 0f || saidCorners[0].y > goalCorners[1].y) return;
            // The world distance is divided by the scale to turn it back into anchored units, and
            // Max guards against a zero scale. Example: goal bottom at 600, tuck 12, story top at
            // 620, so the overlap is 32; at a scale of 2 the card moves down 16 units.
            said.anchoredPosition -= new Vector2(0f, overlap / Mathf.Max(0.0001f, said.lossyScale.y));
        }

        /// <summary>
        /// Online speed cannot change. A paused game resumes at 1x. Otherwise the speed runs 1 → 4
        /// → 16 → 1, since any speed of 16 or more returns to 1.
        /// </summary>
        void CycleSpeed()
        {
            if (WorldSession.Online)
            {
                Say("The shared world runs in real time, the same for everybody.", UiTheme.InkSoft);
                return;
            }
            if (WorldSession.Paused) { WorldSession.Paused = false; WorldSession.Speed = 1f; return; }
            WorldSession.Speed = WorldSession.Speed >= 16f ? 1f : WorldSession.Speed * 4f;
        }

        /// <summary>The goal ladder shown on the left; its last rung grows with the town.</summary>
        void UpdateGoal()
        {
            // Stage 0 is complete above 7 tiles, stages 1 and 2 at one Farm or House, stage 3 at
            // Population / 15, and stage 5 at Tiles / 40. Stage 4 needs a hall stage of at least
            // 2. The default rung shows the hall stage over 4, with SetGoal clamping any value
            // above 1.
            if (StoryGoal != null)        // Story mode: the chapter supplies the goal
            { SetGoal(StoryTitle ?? "Chapter 1", StoryGoal, StoryProgress); return; }
            WorldPlayer me = world.Players[Me];
            Realm r = world.RealmOf(Me);
            string title, text;
            float progress;
            switch (goalStage)
            {
                case 0: title = "Take your first plot"; text = "Send your army to a plot next to your land. Tap \"Show me\".";
                        progress = me.Tiles > 7 ? 1 : 0; break;
                case 1: title = "Build a Farm"; text = "Tap one of your farmland plots and build a Farm: villagers and soldiers eat.";
                        // World.Farm and World.House below are the building types passed to CountOf.
                        progress = world.CountOf(Me, World.Farm) > 0 ? 1 : 0; break;
                case 2: title = "Build a House"; text = "Villagers need room to move in. Tap any plot of yours.";
                        progress = world.CountOf(Me, World.House) > 0 ? 1 : 0; break;
                case 3: title = "Reach 15 villagers"; text = "Keep them fed, housed and happy (taxes low). Build a Lumber Camp for wood.";
                        progress = r != null ? r.Population / 15f : 0f; break;
                case 4: title = "Grow into a Town"; text = "Upgrade the Village Hall: open Realm.";
                        progress = r != null && World.StageOf(r.HallLevel) >= 2 ? 1 : 0; break;
                case 5: title = "Hold 40 plots"; text = "Build a Barracks and recruit soldiers from your villagers."; progress = me.Tiles / 40f; break;
                default: title = "Grow your realm"; text = "A City needs 50 villagers, a Capital 130.";
                         progress = r != null ? World.StageOf(r.HallLevel) / 4f : 1f; break;
            }
            // Completed goals actually advance, so the ladder walks instead of sitting on
            // "Take your first plot" forever; the rung that is the whole city still never ends.
            if (progress >= 1f && goalStage < 6 && !WorldSession.Observer)
            { goalStage++; Say("Goal done: " + title + "!", UiTheme.Good, null, "flag"); }
            // The goal that was just completed is still shown here at full progress. On the next
            // refresh the following rung arrives with a new title, so SetGoal treats it as fresh
            // and refills the bar from zero. Stage 6 and later use the default rung, which never
            // advances, and observers never advance the ladder.
            SetGoal(title, text, progress);
        }

        /// <summary>
        /// The wanted terrain is farmland at stage 1, any terrain (0) at stage 2, and none (-1)
        /// otherwise. Stage 4 opens the realm instead. Every other stage, and any case without
        /// buildings, falls back to finding an army target.
        /// </summary>
        void ShowGoal()
        {
            if (StoryGoal != null && StoryRunner.ShowMe()) return;   // the story chapter shows the way itself
            int want = goalStage == 1 ? Terrain.Farmland
                     : goalStage == 2 ? 0 : -1;
            if (goalStage == 4) { OpenSheet(SheetKind.Realm); return; }
            if (want < 0 || world.Buildings == null) { FindTarget(null); return; }

            List<int> near = new List<int>();
            map.Around(HomeCell, 6, near);
            // This takes the first cell within 6 of home that is owned, has building type 0 and,
            // when want is not 0, has the wanted terrain. The camera focuses on it and its tile
            // card opens.
            foreach (int index in near)
                if (world.Owner[index] == Me && world.Buildings[index].Type == 0
                    && (want == 0 || map.Type[index] == want))
                { rig.focus = Pos(index); OpenTile(index); return; }

            Say(want == Terrain.Farmland ? "You hold no free farmland yet: take a farmland plot first."
                                               : "No free plot of yours: take more land.", UiTheme.Warn);
            FindTarget(null);
        }

        /// <summary>
        /// Without an army argument, the largest idle army is used. In a chapter level only the
        /// tutorial target counts, and a negative target means the goal has not led there yet.
        /// </summary>
        void FindTarget(WorldArmy army = null)
        {
            army = army ?? BestArmy();
            if (army == null) { Say("All your armies are busy. Your capital sends a new one soon.", UiTheme.Warn); return; }
            if (WorldSession.Chapter.HasValue)         // guided level: only its target counts
            {
                int guided = StoryRunner.TutorialTarget();
                if (guided < 0) { Say("Follow the goal on the left first", UiTheme.Warn); return; }
                sendArmy = army;
                rig.focus = Pos(guided);
                rig.distance = Mathf.Min(rig.distance, 22f);
                OpenTile(guided);
                return;
            }

            List<int> near = new List<int>();
            map.Around(army.Cell, 8, near);
            int best = -1, bestCost = int.MaxValue;
            foreach (int index in near)
            {
                // A rival plot only reads as a target when this army can take it: with no capital
                // yet any free plot that can be held, otherwise whatever an attack allows.
                bool attainable = world.Players[Me].Capital < 0
                    ? world.Owner[index] < 0 && map.Holdable(index)
                    : world.CanAttack(Me, index) == null;
                if (world.Owner[index] == Me || !attainable) continue;
                if (world.BattleAt(index) != null) continue;          // a fight already underway
                if (!SeesCell(index)) continue;                    // not visible to this player
                // A capital is weighed by its owner's capital strength, and any other plot by its
                // garrison.
                long power = world.IsCapital(index) ? world.CapitalStrength(world.CapitalOwner(index))
                                                    : Garrisons.GarrisonPower(world.GarrisonOf(index));
                // The defence may be at most half the army's power. An army of 100 passes a
                // garrison of 50, since 100 is not over 100, but not one of 51.
                if (power * 2 > army.Power) continue;        // only the sure wins get a card
                // Each step of distance weighs 10 against the plot level: distance 3 at level 2
                // costs 32 and beats distance 4 at level 0, which costs 40. On equal cost the
                // first plot found is kept.
                int cost = map.Distance(army.Cell, index) * 10 + map.Level[index];
                if (cost < bestCost) { bestCost = cost; best = index; }
            }
            if (best < 0) { Say("No easy target near this army. Try a stronger army, or take land to reach new plots.", UiTheme.Warn); return; }

            sendArmy = army;
            rig.focus = Pos(best);
            // Min only ever zooms the camera in to 22, never out. sendArmy is set before the tile
            // opens.
            rig.distance = Mathf.Min(rig.distance, 22f);
            OpenTile(best);
        }

        /// <summary>Home: your capital, else where your first troop stands, else the middle of the map.</summary>
        int HomeCell
        {
            get
            {
                // A negative Capital means this player has none yet. In that case the first army
                // found in list order stands in for home.
                int cap = world.Players[Me].Capital;
                if (cap >= 0) return cap;
                WorldArmy first = world.Armies.Find(a => a.Owner == Me);
                return first != null ? first.Cell : world.Centre;
            }
        }

        /// <summary>
        /// Only idle armies count, meaning not marching and not in a battle (BattleId 0). The
        /// largest Size wins, and on equal size the earliest in the list stays.
        /// </summary>
        WorldArmy BestArmy()
        {
            WorldArmy best = null;
            foreach (WorldArmy a in world.Armies)
                if (a.Owner == Me && !a.Marching && a.BattleId == 0 && (best == null || a.Size > best.Size)) best = a;
            return best;
        }

        /// <summary>A short note pops into the toast column, big enough for folk to read,
        /// and takes itself off the screen when its time is up. Newer ones sit on top.</summary>
        void Say(string text, Color colour, Action onTap = null, string icon = null)
        {
            // A shortage note also opens the resource guide for what is short.
            if (colour == UiTheme.Bad && text != null && text.Contains(" more "))
                ResourceGuide.ShowShortage(world?.RealmOf(Me), null, text);
            // Toasts are ordered by sibling index: index 0 is the newest and sits on top.
            if (toasts == null) return;    // no toasts before the HUD is built
            RectTransform card = Ui.Rect(toasts, "Toast");
            Image bg = card.gameObject.AddComponent<Image>();
            bg.sprite = Gui.Pro != null ? Gui.Pro.Sprite("ResourceBar_Bg") : null;
            // The sliced pack background is used when there is one, and otherwise the rounded
            // sprite.
            if (bg.sprite == null) bg.sprite = Ui.Rounded;
            bg.type = Image.Type.Sliced;
            bg.color = new Color(0.118f, 0.118f, 0.122f, 0.86f);
            card.SetSiblingIndex(0);
            HorizontalLayoutGroup row = Ui.HStack(card, 12f * UiScale);
            row.padding = new RectOffset((int)(14f * UiScale), (int)(22f * UiScale), (int)(12f * UiScale), (int)(12f * UiScale));
            Ui.Size(card, 540f * UiScale, -1f);
            Ui.Size(Ui.Panel(card, colour, 6f * UiScale, "Stripe"), 10f * UiScale, 56f * UiScale);
            if (icon != null) Ui.Icon(card, icon, 56f * UiScale);
            Ui.Size(Gui.Text(card, text + (onTap != null ? "  <color=#FFD84A>Tap</color>" : ""),
                26f * UiScale, Color.white, TextAlignmentOptions.Left, false), -1f, -1f, 1f);
            Tween.PopIn(card, 0.3f, 0f, 0.85f);
            Toast t = card.gameObject.AddComponent<Toast>();
            // A tappable toast stays for 9 seconds and carries a yellow "Tap" hint; a plain one
            // stays for 6. A tap runs the action and removes the card at once.
            t.Until = Time.unscaledTime + (onTap != null ? 9f : 6f);
            UiButton b = card.gameObject.AddComponent<UiButton>();
            b.Background = card.GetComponent<Image>();
            b.OnClick = () => { onTap?.Invoke(); Destroy(card.gameObject); };
            // Newest on top; at most five stay, the oldest at the end goes first.
            while (toasts.childCount > 5)
                DestroyImmediate(toasts.GetChild(toasts.childCount - 1).gameObject);
        }

        /// <summary>
        /// A plain note uses the gold colour, just as News does.
        /// </summary>
        void Say(string text) { Say(text, UiTheme.Gold); }

        /// <summary>Whether the player sees the weather; observers, god view and tests always do.</summary>
        public static bool SeesWeather
        {
            get
            {
                // Without a world there is nothing to hide, so the answer is also true.
                World w = WorldSession.World;
                if (w == null || WorldSession.Observer || WorldSession.GodView
                    || StoryRunner.AnyTest) return true;
                return w.SeesWeather(WorldSession.Me);
            }
        }

        /// <summary>One line into the toast column.</summary>
        public void News(string text) { Say(text, UiTheme.Gold); }

        /// <summary>Opens the card for a plot; a building of yours opens its own popup.</summary>
        void OpenTile(int cell)
        {
            // Taps go through the building-popup route first; the plot flag of the other overload
            // skips it.
            OpenTile(cell, false);
        }
        void OpenTile(int cell, bool plot)
        {
            // An owned building with its own popup closes the sheet and realm and opens that
            // popup. If the popup does not open, the tap falls through to the building window
            // check and then to the plot card.
            if (!plot && world.Owner[cell] == Me && world.Buildings != null
                && BuildingPopups.Has(world.Buildings[cell].Type))
            {
                CloseSheet(); CloseRealm();
                if (BuildingPopups.Open(cell)) { selectedCell = cell; return; }
            }
            if (!plot && WindowCell(cell))
            { OpenBuildingWindow(cell); return; }
            // A part of a grown building is redirected to its centre only when the plot is not
            // this player's and the centre is special or holds a camp.
            int root = world.BigCentre(cell);  // tap a part of a grown building, everything is on the centre
            if (root >= 0 && root != cell && (world.IsSpecial(root) || world.CampAt(root) != null)
                && world.Owner[cell] != Me) cell = root;
            // sheetCell must be set before OpenSheet, because RebuildSheet reads it to fill the
            // card.
            sheetCell = cell;
            selectedCell = cell;
            OpenSheet(SheetKind.Tile);
        }

        /// <summary>
        /// The army is stored before OpenSheet, which hands sheetArmy to the army panel.
        /// </summary>
        void OpenArmy(WorldArmy a)
        {
            sheetArmy = a;
            selectedArmy = a;
            selectedCell = a.Cell;
            OpenSheet(SheetKind.Army);
        }

        /// <summary>One sheet at a time. The realm opens its capital's popup, an army its own panel,
        /// plots and lists the side plot panel.</summary>
        void OpenSheet(SheetKind kind)
        {
            // With a capital, every other window closes and the capital's popup opens. The realm
            // panel opens when there is no capital or when the popup does not open.
            if (kind == SheetKind.Realm)
            {
                int cap = world.Players[Me].Capital;
                if (cap >= 0)
                {
                    CloseSheet(); CloseResearch(); CloseDuty(); CloseDoor(); CloseMarket();
                    if (BuildingPopups.Open(cap)) { selectedCell = cap; return; }
                }
                OpenRealm();
                return;
            }
            CloseRealm();
            sheetKind = kind;
            if (kind == SheetKind.Army)
            {
                ClosePlotPanel();
                sheet.gameObject.SetActive(false);
                bottomBar.gameObject.SetActive(false);
                OpenArmyPanel(sheetArmy);
                return;
            }
            CloseArmyPanel();
            if (kind == SheetKind.Tile || kind == SheetKind.Armies || kind == SheetKind.More
                || kind == SheetKind.Weather || kind == SheetKind.Building)
            {
                sheet.gameObject.SetActive(false);
                bottomBar.gameObject.SetActive(false);
                // The plot panel gets one id per content: the cell itself for a tile, -1000 minus
                // the cell for a building window, and -100 minus the kind for the lists. Cell 57
                // gives 57 as a tile and -1057 as a building.
                OpenPlotPanel(kind == SheetKind.Building ? -1000 - sheetCell
                             : kind == SheetKind.Tile ? sheetCell
                             : -100 - (int)kind);
                RebuildSheet();
                return;
            }
            // The remaining kinds use the full sheet. The bottom bar is hidden while any sheet or
            // panel is open, and CloseSheet is what brings it back.
            ClosePlotPanel();
            sheet.gameObject.SetActive(true);
            bottomBar.gameObject.SetActive(false);
            RebuildSheet();
        }

        /// <summary>
        /// This also clears the selection, so no cell or army stays highlighted after the card
        /// closes.
        /// </summary>
        void CloseSheet()
        {
            sheetKind = SheetKind.None;
            CloseArmyPanel();
            ClosePlotPanel();
            sheet.gameObject.SetActive(false);
            bottomBar.gameObject.SetActive(true);
            selectedCell = -1;
            selectedArmy = null;
        }

        /// <summary>Rebuilds the open card from the game as it is now.</summary>
        void RebuildSheet()
        {
            // The next automatic rebuild from UpdateHud comes half a second later. Children are
            // removed backwards, and the pack frame is kept. A kind without a case, such as None
            // or Army, leaves the body empty.
            sheetRefreshAt = Time.unscaledTime + 0.5f;
            for (int i = sheetBody.childCount - 1; i >= 0; i--)
                if (sheetBody.GetChild(i).name != PlotFrame)  // the pack frame stays
                    Destroy(sheetBody.GetChild(i).gameObject);
            switch (sheetKind)
            {
                case SheetKind.Tile: TileCard(sheetCell); break;
                case SheetKind.Armies: ArmiesCard(); break;
                case SheetKind.More: MoreCard(); break;
                case SheetKind.Weather: WeatherCard(); break;
                case SheetKind.Building: BuildingWindow(sheetCell); break;
            }
            if (Pack) AnimatePlotRows();
        }

        /// <summary>
        /// Each row is added to the end of sheetBody, so rows appear in the order a card creates
        /// them during one rebuild.
        /// </summary>
        RectTransform Row(float spacing = 14f)
        {
            RectTransform r = Ui.Rect(sheetBody, "Row");
            Ui.HStack(r, spacing * UiScale);
            return r;
        }

        /// <summary>
        /// Pack cards draw their own header. Otherwise the title column takes the free width
        /// between the 96 icon and the 80 square close button, and the subtitle appears only when
        /// it is not empty.
        /// </summary>
        void Header(string icon, string title, string subtitle)
        {
            if (Pack) { PackHeader(icon, title, subtitle); return; }

            RectTransform r = Row(18f);
            Ui.Icon(r, icon, 96f * UiScale);
            RectTransform titles = Ui.Rect(r, "Titles");
            Ui.VStack(titles, 2f * UiScale);
            Ui.Size(titles, -1f, -1f, 1f);
            Ui.Label(titles, title, 44f * UiScale, UiTheme.Ink, TextAnchor.MiddleLeft, true);
            if (!string.IsNullOrEmpty(subtitle)) Ui.Label(titles, subtitle, 26f * UiScale, UiTheme.InkSoft, TextAnchor.MiddleLeft, false);
            Ui.Size(Ui.Button(r, "X", null, ButtonStyle.Secondary, CloseSheet, 80f * UiScale), 80f * UiScale, 80f * UiScale);
        }

        static string LandIcon(int type)
        {
            // Mountain and Hills share an icon, and any unlisted terrain shows the flag.
            switch (type)
            {
                case Terrain.Mountain:
                case Terrain.Hills: return "mountain";
                case Terrain.Forest: return "tree";
                case Terrain.Stone: return "stone";
                case Terrain.Farmland: return "farm";
                default: return "flag";
            }
        }

        /// <summary>The picture for a unit type, as the hero tray draws the classes.</summary>
        public static string TroopIcon(int type)
        {
            // Beast and Monster share a picture, and any unlisted type gets the helmet.
            switch (type)
            {
                case PawnType.Pikeman: return "Gear_Weapons_Axe_01";
                case PawnType.Peltast: return "Gear_Shield_03_Blue";
                case PawnType.Archer: return "Gear_Bow_01";
                case PawnType.Sowar: return "Item_Book_02_Purple";
                case PawnType.Machine: return "Gear_Weapons_Hammer_01";
                case PawnType.Cateran: return "Gear_Weapons_Sickle_01";
                case PawnType.Hero: return "Economy_Crown_01_Gold";
                case PawnType.Beast:
                case PawnType.Monster: return "UI_Play_Skull_01";
                default: return "Gear_Helmet_04";
            }
        }

        /// <summary>Icon for a pawn's unit type.</summary>
        static string KindIcon(PawnDef d)
        {
            // Monster and any unlisted type, Hero included, both get "enemy".
            switch (d.Type)
            {
                case PawnType.Pikeman: return "axe";
                case PawnType.Peltast: return "shield";
                case PawnType.Archer: return "bow";
                case PawnType.Sowar: return "staff";
                case PawnType.Machine: return "catapult";
                case PawnType.Beast: return "beast";
                case PawnType.Cateran: return "helmet";
                case PawnType.Monster: return "enemy";
                default: return "enemy";
            }
        }
    }
}
