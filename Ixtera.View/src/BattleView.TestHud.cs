/*
 * Builds the battle-test screens and the HUD for watching a live world battle. These include the
 * per-soldier and exclusive-weapon editors, the running test's controls, readout and tally, and
 * the result card that both HUDs share. Edits made on the test page are queued through TestDo and
 * applied on a later TestUpdate. Applying them marks the ground and the page dirty: the ground is
 * rebuilt by BuildTest, at most every 0.2 s and only while no battle runs, and the page is redrawn
 * whole by RefreshTestPage. Both HUDs record the speed, pause, weather and ended state they were
 * built with in hud fields, and each update compares the current values against those to decide
 * whether to rebuild or to show the result.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        // ---- Soldier level and equipment on the test tile ----

        // Level, kind and mount for one soldier
        void UnitGear(RectTransform box, TestUnit u)
        {
            // k and d can be null; the level cap and the riding toggle guard k, and in the label
            // below a null d prints its stats as empty text.
            var k = BattleTest.KindOf(u.kind);
            var d = BattleTest.DefOf(u);
            var who = Row(box, 96f);
            UnitTile(who, u.kind, "Lv" + u.level, null, "ItemFrame_01_Normal_Blue", 92f, null);
            // The second line is smaller and in the soft ink; the special text is appended with a
            // separator only when SpecialText returns a string, because a null fails the pattern.
            Ui.Size(Ed.Label(who, string.Format("{0} x{1}\n<size=20><color=#{2}>HP {3} · atk {4} · reach {5}{6}</color></size>",
                BattleTest.NameOf(u.kind), u.count, ColorUtility.ToHtmlStringRGB(GuiPro.InkSoft),
                d?.Hp, d?.Attack, d?.Range, SoldierLines.SpecialText(u.kind) is string s ? " · " + s : ""), 26f), 560f, 96f);

            // Weapon tabs appear only when a kind has more than one weapon, and picking one
            // replaces u.kind itself.
            var weapons = BattleTest.WeaponsOf(u.kind);
            if (weapons.Count > 1)
            {
                var line = Wrap(box, 3, 60f);
                foreach (var w in weapons)
                {
                    var id = w;
                    // Like every edit here, the change goes through TestDo, so it runs later, not
                    // inside the click that reported it.
                    Ed.Tab(line, BattleTest.NameOf(w), u.kind == w, () => TestDo(() => { u.kind = id; }), 60f);
                }
            }
            var lv = Row(box, 72f);
            Ui.Size(Ed.Label(lv, "Level", 26f, GuiPro.InkSoft), 100f, 72f);
            // The level has a floor of 1.
            Gui.Button(lv, "-", ButtonStyle.Round, () => TestDo(() => { u.level = Mathf.Max(1, u.level - 1); }), 64f, 72f);
            Ui.Size(Gui.Text(lv, "Lv" + u.level, 30f, GuiPro.Ink, TextAlignmentOptions.Center, true, false), 100f, 72f);
            // The ceiling is the kind's MaxLevel, or 1 when the kind is unknown; with MaxLevel 5,
            // pressing + at Lv5 leaves 5.
            Gui.Button(lv, "+", ButtonStyle.Round, () => TestDo(() => { u.level = Mathf.Min(k?.MaxLevel ?? 1, u.level + 1); }), 64f, 72f);
            // The mount toggle is shown only for kinds that can ride.
            if (k != null && k.CanRide)
                Ed.Tab(lv, u.horse ? "On a horse" : "On foot", u.horse, () => TestDo(() => { u.horse = !u.horse; }), 64f, 220f);
        }

        // Damaged or working, which exclusive, its tier and its seeded effects
        void WeaponGear(RectTransform box, TestTroop t)
        {
            var kinds = BattleTest.ExclusiveKinds();
            // at is -1 for no weapon, and also for a weapon that is not in the list, so both step
            // as "none".
            int at = t.weapon == 0 ? -1 : kinds.IndexOf(t.weapon);
            // The stepper cycles through none followed by the kinds: with kinds [a,b,c], next goes
            // none→a→b→c→none and back goes none→c and a→none.
            Stepper(box, "Exclusive weapon", t.weapon == 0 ? "none" : BattleTest.NameOf(t.weapon),
                () => { var k = at <= -1 ? kinds[^1] : (at == 0 ? 0 : kinds[at - 1]); TestDo(() => { t.weapon = k; }); },
                () => { var k = at >= kinds.Count - 1 ? 0 : kinds[at + 1]; TestDo(() => { t.weapon = k; }); });
            // With no weapon there are no tiers or effects to show.
            if (t.weapon == 0) return;

            var tiers = Wrap(box, 5, 56f, 6f);
            // Five tiers, 0 to 4; tier 0 is the damaged one that the label below calls inert.
            for (int i = 0; i <= 4; i++)
            {
                int tier = i;
                Ed.Tab(tiers, Exclusives.TierName[i], t.weaponTier == tier, () => TestDo(() => { t.weaponTier = tier; }), 56f);
            }
            var gear = BattleTest.WeaponOf(t);
            var bits = new List<string>();
            if (gear.Tier > 0) bits.Add("+" + Exclusives.StatBonus[gear.Tier] + "% attack and HP");
            // Effects are stored as id/value pairs; with a length of 5 the pairs (0,1) and (2,3)
            // are read and the unpaired last item is skipped.
            for (int e = 0; e + 1 < gear.Effects.Length; e += 2) bits.Add(Exclusives.EffectText(gear.Effects[e], gear.Effects[e + 1]));
            string special = Exclusives.SpecialText(gear.Id, gear.Tier);
            if (special != null && special.Length > 0) bits.Add(special);
            // The red warning appears when no unit in the troop has the weapon's kind.
            bool matches = t.units.Exists(u => u.kind == t.weapon);
            Ed.Label(box, (gear.Tier == 0 ? "Damaged: does nothing until repaired. " : "") + string.Join("; ", bits)
                + (matches ? "" : "\n<color=#C0392B>It works only on " + BattleTest.NameOf(t.weapon) + " units: none in this troop.</color>"), 24f, GuiPro.InkSoft);
            // The seed cycles within 1..9973 for non-negative seeds: 5 becomes 6 and 9973 wraps to
            // 1.
            Gui.Button(box, "Roll other effects", ButtonStyle.Secondary, () => TestDo(() => { t.weaponSeed = t.weaponSeed % 9973 + 1; }), 60f, 300f);
        }

        // ==== The page around the ground: controls, readout, tally ====

        void BuildTestHud()
        {
            // Top-left strip with a fixed height of 84 whose width follows its buttons.
            var setup = Ui.At(Ui.Rect(testHudLayer, "Back"), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, -20f), new Vector2(0f, 84f));
            Ui.HStack(setup, 12f); Ui.FitContent(setup, true, false);
            // Setup stops the test and returns to the setup page; Again starts a new battle.
            Gui.Button(setup, "Setup", ButtonStyle.Primary, () => TestDo(StopTestBattle), 84f, 180f);
            Gui.Button(setup, "Again", ButtonStyle.Go, () => TestDo(StartTestBattle), 84f, 180f);

            var speeds = Ui.At(Ui.Rect(testHudLayer, "Speed"), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -20f), new Vector2(0f, 84f));
            Ui.HStack(speeds, 10f, childAlignment: TextAnchor.MiddleRight); Ui.FitContent(speeds, true, false);
            foreach (float mult in new[] { 0.5f, 1f, 2f, 4f })
            {
                float sp = mult;
                // A tab reads as selected only when unpaused at that speed; a click unpauses and
                // marks the page dirty so the tabs are redrawn.
                Ed.Tab(speeds, "x" + mult, !paused && Mathf.Approximately(speed, mult), () => { speed = sp; paused = false; testPageDirty = true; }, 84f, 100f);
            }
            Ed.Tab(speeds, "||", paused, () => { paused = !paused; testPageDirty = true; }, 84f, 84f);
            // These snapshots let UpdateTestHud notice a speed or pause change made elsewhere,
            // such as by a key.
            hudSpeed = speed; hudPaused = paused;

            // The readout card's fields are set inside HudInfo; here it only slides in.
            Tween.SlideIn(HudInfo(testHudLayer), new Vector2(0f, 140f));

            var weather = Gui.Card(testHudLayer, 720f, "BasicFrame_Rectangle_04_Border_Ivory", 26, 20, 8f);
            Ui.At(weather, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(24f, 24f), new Vector2(720f, 0f));
            Ed.Heading(weather, "Weather (changes at once)");
            // Weather is written straight onto the running battle, not through TestDo, so it does
            // not trigger a ground rebuild.
            WeatherButtons(weather, battle.Weather, lv => { battle.Weather = lv; testPageDirty = true; }, 660f);
            hudWeather = battle.Weather;
            var opts = Row(weather, 64f, 8f);
            // Turning damage numbers off also removes the ones already floating.
            Ed.Tab(opts, "Damage numbers", showDamage, () => { showDamage = !showDamage; if (!showDamage) ClearFloaters(); testPageDirty = true; }, 64f, 260f);
            Ed.Tab(opts, "Tally", showStats, () => { showStats = !showStats; testPageDirty = true; }, 64f, 160f);
            Ed.Tab(opts, "Hex grid", showGrid, () => { showGrid = !showGrid; testPageDirty = true; }, 64f, 200f);

            Ed.Label(weather, "<color=#E0A000>Big gold!</color> = critical   <color=#3A9A2A>green</color> = burn/poison   grey = miss", 22f, GuiPro.InkSoft);

            // statsBody stays null without the tally, and UpdateTestHud uses that to skip
            // FillStats; statsAt of 0 makes the first update fill it at once.
            if (showStats)
            {
                var tally = Gui.Card(testHudLayer, 820f, "BasicFrame_Rectangle_04_Border_Ivory", 24, 18, 4f);
                Ui.At(tally, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -230f), new Vector2(820f, 0f));
                Ed.Heading(tally, "What each kind of unit did");
                statsBody = Ui.Rect(tally, "Rows");
                Ui.VStack(statsBody, 2f); Ui.FitContent(statsBody, false, true);
                statsAt = 0f;
            }
            else statsBody = null;
            // Starting opposite to battle.Over makes the first update show the result if the
            // battle has already ended.
            hudOver = !battle.Over;
            UpdateTestHud();
        }

        void UpdateTestHud()
        {
            // hudTitle is null until HudInfo has built the readout.
            if (!testRunning || hudTitle == null) return;
            // A weather, speed or pause that differs from what the HUD was built with asks for a
            // full redraw; this frame's text is skipped, since the redraw rebuilds it.
            if (battle.Weather != hudWeather || !Mathf.Approximately(speed, hudSpeed) || paused != hudPaused) { testPageDirty = true; return; }

            // Camp 2 is the attacker and camp 1 the defender; any other Winner reads as no winner.
            string winner = battle.Over ? (battle.Winner == 2 ? "  ·  <color=#C0392B>Attacker wins</color>"
                : battle.Winner == 1 ? "  ·  <color=#2F6FE0>Defender holds</color>" : "  ·  No winner") : "";
            // TimeMs is shown as seconds with one decimal, so 12345 becomes "12.3 s".
            hudTitle.text = BattleTest.FieldNames[Setup.field] + "  ·  " + (battle.TimeMs / 1000f).ToString("0.0") + " s" + winner;

            var parts = new List<string> { "<color=#C0392B>Attacker " + Alive(2) + "</color>   VS   <color=#2F6FE0>Defender " + Alive(1) + "</color>" };
            if (battle.PendingArrivals > 0) parts.Add(battle.PendingArrivals + " still coming in");
            // With a wall side the door is labelled Gate on the gate field and Wall elsewhere;
            // without one it is Castle. N0 adds thousands separators.
            if (battle.Door != null) parts.Add((battle.WallSide != 0 ? (Setup.field == BattleTest.FieldGate ? "Gate" : "Wall") : "Castle") + " " + battle.Door.Hp.ToString("N0") + "/" + battle.Door.MaxHp.ToString("N0"));
            foreach (int camp in new[] { 2, 1 })
            {
                // Only the first army of each camp that has a hold is reported.
                var x = battle.Armies.Find(a => a.Camp == camp && a.Hold != null)?.Hold;
                if (x == null) continue;
                // For a timed hold the remaining time is clamped at zero: Ms 30000 at TimeMs 12000
                // shows "18 s left".
                string st = x.Broken ? "fighting freely"
                    : x.Mode == FormationHold.ForTime ? "in formation (" + Mathf.Max(0f, (x.Ms - battle.TimeMs) / 1000f).ToString("0") + " s left)"
                    : x.Mode == FormationHold.UntilFewer ? "in formation till fewer than " + x.MinUnits : "in formation";
                parts.Add((camp == 2 ? "attacker " : "defender ") + st);
            }
            hudInfo.text = string.Join("   ·   ", parts);

            // An ending shows the result over the field; hudOver starts opposite, so a HUD built
            // again over an ended battle shows it again.
            if (battle.Over != hudOver)
            {
                hudOver = battle.Over;
                if (battle.Over)
                    ShowResult(testHudLayer, camp => camp == 2, BattleTest.FieldNames[Setup.field],
                        battle.Winner == 2 ? "Attacker wins" : battle.Winner == 1 ? "Defender holds" : "No winner",
                        () => TestDo(StopTestBattle));
            }

            // The tally is redrawn at most twice a second of real time, so pausing or running at
            // x4 does not change how often it refreshes.
            if (statsBody != null && Time.unscaledTime >= statsAt) { statsAt = Time.unscaledTime + 0.5f; FillStats(); }
        }

        // The readout card at the top middle: the title and the line under it.
        RectTransform HudInfo(RectTransform parent)
        {
            // The card widens to fit its text, while the info line below is fixed at 720 wide.
            var info = Gui.Card(parent, 0f, "BasicFrame_Rectangle_04_Border_Ivory", 28, 16, 6f);
            info.GetComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            info.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.UpperCenter;
            Ui.At(info, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -16f), Vector2.zero);
            hudTitle = Gui.Text(info, "", 32f, GuiPro.InkWarm, TextAlignmentOptions.Center, false, false);
            // The title stays on one line however long the field name and result get.
            hudTitle.textWrappingMode = TextWrappingModes.NoWrap;
            hudInfo = Gui.Text(info, "", 24f, GuiPro.InkSoft, TextAlignmentOptions.Center, false, false);
            Ui.Size(hudInfo, 720f);
            // The test HUD uses the returned card for its slide-in; the live HUD ignores it.
            return info;
        }

        // ==== A watched battle of the world: back to the map, the readout, the world's speed ====

        void BuildLiveHud()
        {
            Ui.Theme = theme;
            // Any previous live HUD is destroyed first, so rebuilding for a speed change does not
            // stack canvases.
            if (liveHud != null) Destroy(liveHud.gameObject);
            var root = (RectTransform)(liveHud = Ui.Canvas("Battle HUD", 10)).transform;
            var back = Gui.Button(root, "Map", ButtonStyle.Primary, BackToMap, 84f, 180f);
            Ui.At((RectTransform)back.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, -20f), new Vector2(180f, 84f));

            // The speed is the world's: the whole world keeps running while you watch.
            var speeds = Ui.At(Ui.Rect(root, "Speed"), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -20f), new Vector2(0f, 84f));
            Ui.HStack(speeds, 10f, 0, TextAnchor.MiddleRight); Ui.FitContent(speeds, true, false);
            // Unlike the test HUD there is no x0.5, and the tabs change the whole world's speed.
            foreach (float mult in new[] { 1f, 2f, 4f })
            {
                float sp = mult;
                Ed.Tab(speeds, "x" + mult, !WorldSession.Paused && Mathf.Approximately(WorldSession.Speed, mult),
                    () => { WorldSession.Speed = sp; WorldSession.Paused = false; }, 84f, 100f);
            }
            Ed.Tab(speeds, "||", WorldSession.Paused, () => WorldSession.Paused = !WorldSession.Paused, 84f, 84f);
            // Snapshot for UpdateLiveHud to compare against.
            hudSpeed = WorldSession.Speed; hudPaused = WorldSession.Paused;

            HudInfo(root);
            // Opposite to the battle's state, as on the test's HUD, so the first update sees a change.
            hudOver = !liveOver;
            UpdateLiveHud();
        }

        void UpdateLiveHud()
        {
            // Nothing is drawn before BuildLiveHud has created the readout.
            if (hudTitle == null) return;
            // A speed or pause changed here or by a key builds the HUD again, so its buttons match.
            if (!Mathf.Approximately(WorldSession.Speed, hudSpeed) || WorldSession.Paused != hudPaused) { BuildLiveHud(); return; }
            hudTitle.text = (live.Siege ? "Siege of " : "Battle at ") + liveTitle + "  ·  " + (battle.TimeMs / 1000f).ToString("0.0") + " s";

            // The SortedDictionary lists camps in ascending number order; it counts living
            // fighters that are neither door nor tower, so a camp with none standing gets no
            // entry.
            var standing = new SortedDictionary<int, int>();
            foreach (var f in battle.Fighters)
                if (!f.Dead && !f.IsDoor && !f.IsTower) standing[f.Camp] = (standing.TryGetValue(f.Camp, out var n) ? n : 0) + 1;
            var parts = new List<string>();
            foreach (var side in standing)
                parts.Add("<color=#" + ColorUtility.ToHtmlStringRGB(KitTint[Kit(side.Key)]) + ">" + CampLabel(side.Key) + "</color> " + side.Value + " standing");
            // Once the door is dead the line reports the castle as fallen instead of its HP.
            if (battle.Door != null) parts.Add(battle.Door.Dead ? "the castle has fallen" : "castle door " + battle.Door.Hp + "/" + battle.Door.MaxHp);
            if (battle.PendingArrivals > 0) parts.Add(battle.PendingArrivals + " waiting at the edge");
            hudInfo.text = string.Join("   ·   ", parts);

            // This uses the same latch as the test HUD: the result appears once per change of
            // liveOver.
            if (liveOver != hudOver)
            {
                hudOver = liveOver;
                // A Winner of 100 is the plot's garrison, which held.
                if (liveOver)
                    ShowResult(liveHud.transform, IsMine, scenarioName,
                        battle.Winner == World.GarrisonCamp ? "The garrison held" : battle.Winner >= 0 ? CampLabel(battle.Winner) + " won" : "No winner",
                        BackToMap);
            }
        }

        // The result over an ended battle, counted for the camps that are ours: ours won, ours
        // lost, or, with none of ours in it, a battle that is simply over.
        void ShowResult(Transform parent, Func<int, bool> ours, string place, string line, Action toMap)
        {
            // Doors and towers are skipped. Dead foes count as beaten, while living foes are not
            // counted at all. Our fighters split into standing and fallen, and the first of ours
            // with a hero, living or dead, is kept.
            int standing = 0, fallen = 0, beaten = 0;
            Fighter hero = null;
            foreach (var f in battle.Fighters)
            {
                if (f.IsDoor || f.IsTower) continue;
                if (!ours(f.Camp)) { if (f.Dead) beaten++; continue; }
                if (f.Dead) fallen++; else standing++;
                if (hero == null && f.Hero != null) hero = f;
            }
            var tiles = new List<BattleResult.Tile>
            {
                new BattleResult.Tile("Gear_Helmet_04", "Standing", standing),
                new BattleResult.Tile("UI_Play_Skull_01", "Fallen", fallen),
                new BattleResult.Tile("Gear_Weapons_Sword_01", "Foes beaten", beaten),
            };
            // The hero tile shows the hero's level in its label and XP as its number.
            if (hero != null) tiles.Add(new BattleResult.Tile("Economy_Star_01_Yellow", "Hero Lv." + hero.Hero.Level, hero.Hero.Xp));
            // It is Victory when a winner exists and is ours. Otherwise it is Defeat if we had any
            // fighters, and simply Over if we had none; a negative Winner means no winner.
            var outcome = battle.Winner >= 0 && ours(battle.Winner) ? BattleResult.Outcome.Victory
                : standing + fallen > 0 ? BattleResult.Outcome.Defeat : BattleResult.Outcome.Over;
            // resultShown stays true until the card's close callback clears it.
            resultShown = true;
            BattleResult.Show(parent, outcome, place, line, tiles, toMap, () => resultShown = false);
        }

        void FillStats()
        {
            // Every fighter of camps 1 and 2 goes through StatOf before the rows below read
            // testStats.
            Clear(statsBody);
            foreach (var f in battle.Fighters) if (f.Camp == 2 || f.Camp == 1) StatOf(f);
            var head = Row(statsBody, 34f, 4f);
            FitLine(head, "unit", 300f, GuiPro.InkSoft, false, TextAlignmentOptions.MidlineLeft);
            foreach (var h in new[] { "alive", "dealt", "each", "taken", "kills", "crits", "missed" })
                FitLine(head, h, 64f, GuiPro.InkSoft, false, TextAlignmentOptions.MidlineRight);

            // Attacker rows come first, and each camp is sorted by damage dealt, highest first.
            foreach (int camp in new[] { 2, 1 })
            {
                var rows = new List<TestStat>();
                foreach (var r in testStats.Values) if (r.Camp == camp) rows.Add(r);
                rows.Sort((a, b) => b.Dealt.CompareTo(a.Dealt));
                var ink = camp == 2 ? AttackerInk : DefenderInk;
                foreach (var r in rows)
                {
                    int alive = 0;
                    // Living units are found by looking up each id, and an id that Get does not
                    // find counts as not alive.
                    foreach (int id in r.Ids) { var f = battle.Get(id); if (f != null && !f.Dead) alive++; }
                    var row = Row(statsBody, 34f, 4f);
                    FitLine(row, r.Name, 300f, ink, false, TextAlignmentOptions.MidlineLeft);
                    FitLine(row, alive + "/" + r.Units, 64f, GuiPro.Ink, true, TextAlignmentOptions.MidlineRight);
                    FitLine(row, r.Dealt.ToString(), 64f, GuiPro.Ink, true, TextAlignmentOptions.MidlineRight);
                    // Damage per unit avoids dividing by zero: 1200 dealt by 4 units shows "300",
                    // and 0 units shows "-".
                    FitLine(row, r.Units > 0 ? ((float)r.Dealt / r.Units).ToString("0") : "-", 64f, GuiPro.Ink, true, TextAlignmentOptions.MidlineRight);
                    FitLine(row, r.Taken.ToString(), 64f, GuiPro.Ink, true, TextAlignmentOptions.MidlineRight);
                    FitLine(row, r.Kills.ToString(), 64f, GuiPro.Ink, true, TextAlignmentOptions.MidlineRight);
                    // The crits column turns gold once there is at least one.
                    FitLine(row, r.Crits.ToString(), 64f, r.Crits > 0 ? UiTheme.Hex("E0A000") : GuiPro.Ink, true, TextAlignmentOptions.MidlineRight);
                    FitLine(row, r.Misses.ToString(), 64f, GuiPro.Ink, true, TextAlignmentOptions.MidlineRight);
                }
            }
        }

        // ---- Trying battles: soldiers straight on the ground ----

        TestSetup Setup { get { return BattleTest.Setup; } }

        // The battlefield page, wired to the ground; changing anything rebuilds the ground straight away
        void StartBattleTest()
        {
            // A test opens on the setup page, not running and paused at x1.
            testMode = true;
            testRunning = false;
            speed = 1f;
            paused = true;
            Ui.Theme = theme;
            // false frames the camera fresh for the first ground.
            BuildTest(false);
            BuildTestPage();
            // In showcase mode a coroutine captures the screens.
            if (BattleTest.Shots) StartCoroutine(CaptureShowcase());
        }

        // Every change waits to the end of the frame (a rebuild would otherwise destroy the control that reported it)
        void TestDo(Action a) { testDo.Add(a); }

        void TestUpdate()
        {
            if (testDo.Count > 0)
            {
                // The queue is copied and cleared before running, so actions that queue further
                // changes run on a later frame instead of altering the list mid-loop.
                var later = new List<Action>(testDo);
                testDo.Clear();
                foreach (var a in later) a();
                // Any applied change marks both the ground and the page dirty and bumps
                // testOverlay.
                testDirty = true;
                testPageDirty = true;
                testOverlay++;
            }
            // testDirty stays set until the throttle allows a rebuild, so the last change in a
            // burst still reaches the ground; no rebuild happens while a battle runs.
            if (testDirty && !testRunning && Time.unscaledTime >= testBuildAt)
            {
                testDirty = false;
                testBuildAt = Time.unscaledTime + 0.2f; // Rebuilding is not cheap, and some settings change every frame
                BuildTest(true);
            }
            if (testPageDirty)
            {
                testPageDirty = false;
                RefreshTestPage();
            }
            if (!testRunning)
            {
                // While setting up, backupEdge follows testEdge, and edgeShownUntil is kept one
                // second ahead of now, so it runs out a second after a battle starts; on step 2 it
                // is zero.
                backupEdge = testEdge;
                edgeShownUntil = testStep == 2 ? 0f : Time.unscaledTime + 1f;
            }
            // These three run every frame whether or not anything changed.
            TestPagePointer();
            UpdateTestHud();
            UpdateFloaters();
        }

        // The page over the ground: the setup's steps, or the running battle's controls, with a
        // popup above either
        void BuildTestPage()
        {
            testPage = true;
            // The zoom readout is turned off while the test page is up.
            ZoomReadout.Suppressed = true;
            testRig = FindFirstObjectByType<CameraRig>();
            // The three layers are created in this order, so the popup layer draws above the HUD
            // and the HUD above the setup page.
            var root = (RectTransform)Ui.Canvas("Battle test", 10).transform;
            testPageLayer = Ui.Rect(root, "Setup");
            testHudLayer = Ui.Rect(root, "Battle");
            testPopupLayer = Ui.Rect(root, "Popup");
            // Each layer stretches over the whole canvas.
            foreach (var layer in new[] { testPageLayer, testHudLayer, testPopupLayer }) Ui.Fill(layer, 0f);
            RefreshTestPage();
        }

        // Built again whole; the step's card keeps its scroll, so a change does not throw it back to the top
        void RefreshTestPage()
        {
            // The scroll position is read before clearing, because the builder below replaces
            // testScrollRect.
            Vector2? scrolled = testScrollRect != null ? testScrollRect.content.anchoredPosition : (Vector2?)null;
            Clear(testPageLayer);
            Clear(testHudLayer);
            Clear(testPopupLayer);
            testScrollRect = null;
            if (testRunning) BuildTestHud();
            else BuildSetupPage();
            if (testScrollRect != null && scrolled.HasValue) testScrollRect.content.anchoredPosition = scrolled.Value;
            // The saved popup takes precedence; the unit picker opens only when no saved popup is
            // shown and a troop or unit is being picked.
            if (showSaved) SavedPopup();
            else if (pickTroop != null || pickUnit != null) UnitPicker();
        }

        // Sets the ground and the armies up again; keepCamera keeps the frame as it is
        void BuildTest(bool keepCamera)
        {
            // Every view flag and the town layout are reset, so nothing from the previous field
            // carries over.
            var setup = Setup;
            fieldDesign = null;
            observeWall = observeGate = observeSiege = false;
            observeLand = 0;
            townLayout = null;
            bool wall = BattleTest.IsWall(setup.field), door = setup.field == BattleTest.FieldCapital, gate = setup.field == BattleTest.FieldGate;
            // lane is true for the ring wall and for the gate.
            bool lane = setup.field == BattleTest.FieldRingWall || gate;
            int edge = BattleTest.EdgeOf(setup);
            int radius = BattleTest.Radius(setup);
            testRadius = radius;
            testEdge = edge;

            // A designed ground, filled out the way the ground would be
            var design = setup.field == BattleTest.FieldDesign ? DesignStore.Get(setup.design) : null;
            var plan = design != null ? DesignStore.PlanOf(design) : null;

            // Walls and the capital use a Door plot, and other fields a Den plot; a seed of 0 or
            // below becomes 1.
            var battle = wall || door
                ? new Battle(radius, PlotKind.Door, 1, (uint)Mathf.Max(1, setup.seed))
                : new Battle(radius, PlotKind.Den, -1, (uint)Mathf.Max(1, setup.seed));
            if (plan != null) { plan.ApplyTo(battle); fieldDesign = design; }
            int land = BattleTest.LandOf(setup.field);
            // Obstacles get their own seed, derived from setup.seed as seed*7919+1, so they stay
            // stable for a given seed.
            if (land != 0) { observeLand = land; battle.Obstacles(land, (uint)(setup.seed * 7919 + 1)); }

            // The chosen wall or castle, with its archers and defenders
            int level = Mathf.Clamp(setup.wallLevel, 1, 3);
            if (wall)
            {
                int full = World.GateHp[level - 1];
                // With full = 3000, the gate gets 3000, the ring wall 15000, and other walls 1500
                // (full*5*10/100, at least 1).
                int maxHp = gate ? full : (setup.field == BattleTest.FieldRingWall ? full * 5 : Mathf.Max(1, full * 5 * 10 / 100));
                battle.SetupWall(maxHp, World.WallArcher(level), lane ? 5 : 0, Hex.Directions[edge].R);
                observeWall = true;
                observeGate = gate;
            }
            if (door)
            {
                // If there is no level-10 entry for the guard, level 1 is used instead.
                var guard = PawnTable.Get(7001, 10) ?? PawnTable.Get(7001, 1);
                // Door HP is the guard's HP raised by a percent bonus: Hp 2000 with a bonus of 50
                // gives 3000.
                battle.SetupDoor(guard, guard.Hp * (100 + World.DoorBonus[Mathf.Clamp(setup.doorLevel, 1, World.DoorMaxLevel)]) / 100);

                // A whole small town behind the door for the siege view to show
                townLayout = new List<(Hex, int, int)>
                {
                    (new Hex(5, 0), World.House, 1), (new Hex(-5, 5), World.Barracks, 1), (new Hex(0, -5), World.Market, 1),
                    (new Hex(10, -5), World.Farm, 1), (new Hex(-10, 5), World.House, 2), (new Hex(5, 5), World.Shrine, 1),
                    (new Hex(-5, -5), World.Walls, 2), (new Hex(-15, 10), World.LumberCamp, 1), (new Hex(10, 5), World.Blacksmith, 1),
                    (new Hex(0, 10), World.House, 1), (new Hex(-10, 0), World.Quarry, 1), (new Hex(15, -10), World.Farm, 2),
                };
                // Only the positions go into the battle; the kind and level are kept in townLayout
                // for the siege view.
                foreach (var (at, kind, lvl) in townLayout) battle.PlaceBuilding(at);
                observeSiege = true;
            }

            battle.Weather = (WeatherLevel)setup.weather;

            // The defender is placed first, then any garrison, then the attacker.
            PlaceSide(battle, setup.defender, 1, edge, false, lane, door, wall, radius);
            // A negative guards setting means the default: 6 per wall level at the gate (18 at
            // level 3), 10 at the capital, and 0 elsewhere.
            int guards = setup.guards >= 0 ? setup.guards : (gate ? 6 * level : door ? 10 : 0);
            if ((gate || door) && guards > 0)
            {
                // The garrison army is -2 at the capital and -3 at the gate, fighting for camp 1.
                var garrison = new Army(door ? -2 : -3, 1);
                foreach (var p in Scenarios.Troops(guards, 1, door ? 5 : 2)) StandRound(battle, garrison, p, door ? 1 : 0);
            }
            PlaceSide(battle, setup.attacker, 2, edge, true, lane, door, wall, radius);
            ApplyTestSkins();

            // The frame is kept only when asked and the radius is unchanged; keepFrame is reset
            // right after Use, so it affects only that call.
            keepFrame = keepCamera && scenarioRadius == radius;
            bool fresh = !keepFrame;
            Use(battle, BattleTest.FieldNames[setup.field], radius);
            keepFrame = false;

            // A fresh test starts where the placing is done, not from the pane looking down above the midline
            if (fresh && testStep == 2 && !testRunning) FrameForPlacing();

            foreach (var a in battle.Armies)
            {
                // Armies with Id 100 and above take their side's chosen priority, clamped into the
                // Priorities table, while army -4 gets a fixed order.
                if (a.Id >= 100) a.Priority = Priorities[Mathf.Clamp((a.Camp == 2 ? setup.attacker : setup.defender).priority, 0, Priorities.Length - 1)].order;
                if (a.Id == -4) a.Priority = new[] { 3, 5 };
            }
            // A new ground starts with an empty tally and no floating numbers.
            testStats.Clear();
            ClearFloaters();
            testOverlay++;
        }
    }
}
