/*
 * Builds the battle-test setup page and its unit-picker popup as part of BattleView.
 * BuildSetupPage draws the fixed chrome, then hands the card's scroll content to one step builder
 * chosen by testStep. GoToStep changes that step, clears any pending pick, marks the page dirty
 * and swaps the camera between placing and normal framing. Edits to the shared Setup happen inside
 * closures passed to TestDo, while view-only choices such as troopSide, showSaved and pickGroup
 * set testPageDirty directly. UnitPicker reads pickTroop and pickUnit; the troops step sets them,
 * and the popup's backdrop and Close button clear them.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class BattleView
    {
        /// A square unit art tile: the pawn's picture, a label at the top
        /// left and one at the foot, and the tap target.
        private RectTransform UnitTile(Transform parent, int kind, string top, string bottom,
                                       string frame, float size, Action onTap, string icon = null)
        {
            // The frame sprite is the tile itself, so the picture and both labels hang off it and
            // the press handler covers the whole square.
            var tile = Gui.Spawn(frame, parent);
            Ui.Size(tile, size, size);
            // def is only read through ?. so a kind with no table entry falls back to type 0. When
            // an icon is passed, the kind plays no part in the picture, which is how HeroChooser
            // shows portraits with kind -1.
            var def = PawnTable.Get(kind, 1);
            // A negative kind has no pawn: it shows the star instead.
            string picture = icon ?? (kind >= 0 ? WorldView.TroopIcon(def?.Type ?? 0) : "Economy_Star_01_Yellow");
            // The picture is half the tile and lifted by 6% of its size, leaving space for the
            // bottom label. At size 92 that is a 46px picture raised about 5.5px.
            Ui.At(Gui.Picture(tile, picture, size * 0.5f).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0, size * 0.06f), new Vector2(size * 0.5f, size * 0.5f));
            // A null or empty label is skipped entirely, so callers that pass null for one slot
            // get no empty text object there.
            if (!string.IsNullOrEmpty(top))
                Ui.At(Gui.Text(tile, top, size * 0.17f, Color.white, TextAlignmentOptions.TopLeft,
                    true, true).rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(8f, -4f), new Vector2(size - 12f, size * 0.25f));
            if (!string.IsNullOrEmpty(bottom))
            {
                // Long names shrink to fit: the font starts at 13% of the tile and auto-sizes down
                // to a floor of 10, so a 124px portrait tile starts near 16.
                var name = Gui.Text(tile, bottom, size * 0.13f, Color.white,
                    TextAlignmentOptions.Bottom, false, true);
                Ui.At(name.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0),
                    new Vector2(0, 4f), new Vector2(size - 12f, size * 0.3f));
                name.enableAutoSizing = true;
                name.fontSizeMin = 10;
                name.fontSizeMax = size * 0.13f;
            }
            // Every caller in this document passes an action, so every tile shown here responds to
            // a press.
            if (onTap != null) Gui.Pressable(tile, onTap);
            return tile;
        }

        /// ================================================================
        ///  Setup: steps
        /// ================================================================

        private void BuildSetupPage()
        {
            // Chrome: the editor's back button, a title, the saved list and start.
            Ui.At((RectTransform)Gui.Button(testPageLayer, "Editor", ButtonStyle.Primary, LeaveBattleTest, 84f, 200f).transform,
               new Vector2(0, 1), new Vector2(0, 1),
               new Vector2(24, -20), new Vector2(200, 84));

            var title = Gui.Spawn("Label_Tapered_01_Yellow", testPageLayer);
            Ui.At(title, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -16),
                new Vector2(520, 62));
            Gui.SetText(title, "BATTLE TEST");

            // The steps, as chunky tabs.
            var tabs = Ui.At(Ui.Rect(testPageLayer, "Steps"), new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                new Vector2(0, -90), new Vector2(0, 76));
            Ui.HStack(tabs, 10, alignment: TextAnchor.MiddleCenter);
            Ui.FitContent(tabs, true, false);
            // Each tab captures its own copy of the index in step; capturing i itself would leave
            // every closure holding the loop's final value.
            for (int i = 0; i < StepNames.Length; i++)
            {
                int step = i;
                Ed.Tab(tabs, StepNames[i], testStep == i, () => GoToStep(step), 76f);
            }

            // Top right: the saved list, then start.
            var foot = Ui.At(Ui.Rect(testPageLayer, "Go"), new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-24, -20), new Vector2(0, 84));
            Ui.HStack(foot, 12, alignment: TextAnchor.MiddleRight);
            Ui.FitContent(foot, true, false);
            // The count in the label is read once when the page is built; pressing only raises
            // showSaved and marks the page for a rebuild.
            Gui.Button(foot, $"Saved ({BattleTest.SavedTests.Count})", ButtonStyle.Secondary,
                () => { showSaved = true; testPageDirty = true; }, 84f);
            var start = Gui.Button(foot, "Start battle", ButtonStyle.Go, () =>
                TestDo(StartTestBattle), 84f, 300f);

            // A side with no units but a troop carrying a hero still counts as ready, so a
            // hero-only attacker can start; otherwise start is disabled and shows its reason.
            bool canStart = Setup.attacker.Units > 0 || Setup.attacker.troops.Exists(t => t.hero != 0);
            start.Interactable = canStart;
            if (!canStart) start.Why = "The attacker needs at least one unit.";

            // The step's card.
            var card = Ui.Rect(testPageLayer, "Card");
            // The card is pinned to the left and stretched vertically: 24px in from the left and
            // bottom, its right edge at 784px and its top 190px below the screen top, below the
            // title and step tabs. FrameForPlacing reuses 784 as the card's edge.
            card.anchorMin = new Vector2(0f, 0f); card.anchorMax = new Vector2(0f, 1f);
            card.pivot = new Vector2(0f, 0.5f);
            card.offsetMin = new Vector2(24, 24); card.offsetMax = new Vector2(784f, -190f);
            Ui.Fill(Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", card), 0f);
            card.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0f);

            var area = Ui.Rect(card, "Area");
            Ui.Fill(area, 30f);
            var content = Ed.Scroll(area, 12f);
            testScrollRect = area.GetComponentInChildren<ScrollRect>();
            // Step 2 also builds the placing tray outside the card; any step number from 3 upward
            // falls through to the gear step.
            switch (testStep)
            {
                case 0: FieldStep(content); break;
                case 1: TroopsStep(content); break;
                case 2: FormationStep(content); FormationTray(); break;
                default: GearStep(content); break;
            }
        }

        private void GoToStep(int step)
        {
            // wasPlacing is read before testStep changes, so the code below can tell entering the
            // placing step apart from staying on it or leaving it.
            bool wasPlacing = testStep == 2;
            testStep = step;
            // The placement choice, erase mode, unit picks and zone editing are all cleared on a
            // step change, so nothing chosen on one step carries into the next.
            placePick = null;
            placeErase = false;
            pickTroop = null;
            pickUnit = null;
            zoneEdit = false;
            testPageDirty = true;
            testOverlay++;
            // The grid setting is saved only on entry from another step. Choosing step 2 again
            // while already on it would otherwise save the forced true and lose the player's own
            // setting.
            if (step == 2 && !wasPlacing)
            {
                // Placing is filling in the grid: turn it on for the step
                // and back off when you leave it.
                gridBeforePlacing = showGrid;
                showGrid = true;
            }

            // The placing frame is reapplied each time step 2 is chosen, even from step 2 itself;
            // the normal frame and the saved grid setting come back only when leaving placing.
            if (step == 2) FrameForPlacing();
            else if (wasPlacing) { FrameNormal(); showGrid = gridBeforePlacing; }
        }

        /// The placing view: the camera steeper and fitted to the field, so
        /// every hex reads, with the field clear of the card and the tray.
        private void FrameForPlacing()
        {
            var cam = Camera.main;
            // Without a rig or a main camera the current framing is left untouched.
            if (testRig == null || cam == null) return;
            // Size to the field's radius: the distance at which the field
            // fits the screen's free width beside the card and its free
            // height.
            float fieldR = testRadius * 0.5f * Sqrt3 + 1.5f;
            // The aspect is clamped to at least 1, so a window taller than wide is framed as if it
            // were square.
            float ar = Mathf.Max(1f, cam.aspect);
            float tanH = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float cw = ScreenFit.CanvasWidth;
            // hx is the fraction of the canvas width right of the card's 784px edge, less a
            // further 48px; on a 1920-wide canvas that is (1920 - 832) / 1920 ≈ 0.567.
            float hx = (cw - 784f - 48f) / cw;
            float hy = 0.6074074f;
            // vis is the visible height needed: the larger of what the field's width needs to fit
            // in hx of the screen width and what 95% of its height needs to fit in hy of the
            // screen height, so the tighter of the two decides.
            float vis = Mathf.Max(2f * fieldR / (hx * ar), 2f * fieldR * 0.95f / hy);
            // This is the perspective relation distance = height / (2·tan(fov/2)); with a 60°
            // vertical field of view, tanH ≈ 0.577 and dist ≈ 0.866 × vis.
            float dist = vis / (2f * tanH);

            // Distance, pitch and yaw are set after Frame, so whatever Frame does to them, these
            // explicit values are what the rig keeps.
            testRig.Frame(dist * 1.5f / 2.2f, 24f * Sqrt3);
            testRig.distance = dist;
            testRig.pitch = 72f;
            testRig.yaw = 0f;

            // And the focus offset that puts the field in the free area:
            // width along the screen's right, depth along the screen's
            // down, projected through the pitch.
            float rx = vis * ar * 808f / 2f / cw;
            // rx and rz shift the focus by fractions of the visible width and height, so the
            // field's centre sits in the free area rather than at screen centre. Dividing by the
            // sine of the 72° pitch turns a drop on screen into depth on the ground.
            float rz = vis * 44f / 2f / 1080f;
            var yaw = Quaternion.Euler(0f, testRig.yaw, 0f);
            // With yaw 0 the rotation is the identity, so the focus moves by -rx along x and by
            // -rz / sin 72° along z.
            testRig.focus = -(yaw * Vector3.right) * rx
                            - yaw * Vector3.forward * rz / Mathf.Sin(72f * Mathf.Deg2Rad);
        }

        private void FrameNormal()
        {
            // Unlike FrameForPlacing this needs no camera. It frames at 0.75 × testRadius + 2,
            // which is 9.5 for radius 10, sets pitch back to 58 and puts the focus at the origin.
            // Distance and yaw are not set here.
            if (testRig == null) return;
            // Back to the quiet choice framing, whatever the last zoom did.
            testRig.Frame(testRadius * 0.5f * 1.5f + 2f, 24f * Sqrt3);
            testRig.pitch = 58f;
            testRig.focus = Vector3.zero;
        }

        private void FieldStep(RectTransform c)
        {
            var s = Setup;
            Ed.Heading(c, "Where the battle is fought");

            var fields = Wrap(c, 1, 64f, 8f, 680f);
            for (int i = 0; i < BattleTest.FieldNames.Length; i++)
            {
                int f = i;
                var choice = Ed.Tab(fields, BattleTest.FieldNames[i], s.field == i, () => TestDo(() =>
                {
                    s.field = f;   // the troop cap follows the ground
                    // Changing the ground can lower TroopCap, so each side's troop list is cut
                    // back to the new cap in the same action.
                    TrimTroops();
                }));
                if (choice.TmpText != null)
                {
                    choice.TmpText.alignment = TextAlignmentOptions.MidlineLeft;
                    choice.TmpText.margin = new Vector4(24f, 0f, 0f, 0f);  // a 24px gutter from the pill's edge
                }
            }

            if (BattleTest.IsWall(s.field))
            {
                // The wall level is clamped to 1-3 before indexing GateHp, so a stored level
                // outside that range still reads a valid entry.
                int blows = Ixtera.Sim.World.GateHp[Mathf.Clamp(s.wallLevel, 1, 3) - 1];
                // The gate uses the table value as it stands, the ring wall five times it, and any
                // other wall field half of it by integer division with a floor of 1. If the table
                // gave 8, that is gate 8, ring wall 40, others 4. A value of 1 gives 5 × 10 / 100
                // = 0 before the floor lifts it to 1.
                int strength = s.field == BattleTest.FieldGate ? blows
                    : s.field == BattleTest.FieldRingWall ? blows * 5
                    : Mathf.Max(1, blows * 5 * 10 / 100);
                // The buttons keep the level within 1 to 3, the same range as the clamp above.
                Stepper(c, "Wall level", "Lv" + s.wallLevel, () => TestDo(() => s.wallLevel = Mathf.Max(1, s.wallLevel - 1)),
                    () => TestDo(() => s.wallLevel = Mathf.Min(3, s.wallLevel + 1)), 280f);
                Ed.Label(c, $"Strength {strength} blows: a soldier's blow is 1, a machine's 3. Its archers on top fall first; only rangers, mages and machines reach them.",
                    24, GuiPro.InkSoft);
            }
            if (s.field == BattleTest.FieldGate || s.field == BattleTest.FieldCapital)
            {
                // The defenders on the gate or in the keep: auto is 6 per
                // wall level at a gate and 10 at the keep.
                string auto = s.field == BattleTest.FieldGate ? $"auto ({6 * Mathf.Clamp(s.wallLevel, 1, 3)})" : "auto (10)";
                // A guard count below zero means auto. Minus stops at -1 and plus at 60, so one
                // press up from auto gives 0. The auto figure follows the clamped wall level, for
                // example 18 at a level-3 gate.
                Stepper(c, s.field == BattleTest.FieldGate ? "Gate guards" : "City guard",
                    s.guards < 0 ? auto : s.guards.ToString(),
                    () => TestDo(() => s.guards = Mathf.Max(-1, s.guards - 1)),
                    () => TestDo(() => s.guards = Mathf.Min(60, s.guards + 1)), 280f);
            }
            if (s.field == BattleTest.FieldCapital)
            {
                Stepper(c, "Castle door", "Lv" + s.doorLevel,
                    () => TestDo(() => s.doorLevel = Mathf.Max(1, s.doorLevel - 1)),
                    () => TestDo(() => s.doorLevel = Mathf.Min(World.DoorMaxLevel, s.doorLevel + 1)), 280f);
            }
            if (s.field == BattleTest.FieldDesign)
            {
                var designs = DesignStore.All();
                // An id that is not found gives FindIndex -1, which Max turns into 0, so the
                // stepper then starts from the first design.
                int at = Mathf.Max(0, designs.FindIndex(x => x.id == s.design));
                // An empty design choice is filled with the first saved design while the page is
                // being built.
                if (designs.Count > 0 && string.IsNullOrEmpty(s.design)) s.design = designs[0].id;
                // Both buttons wrap around the list: with three designs at index 0, minus gives (0
                // - 1 + 3) % 3 = 2 and plus gives 1. With none saved, both do nothing.
                Stepper(c, "Design", designs.Count > 0 ? designs[at].name : "none saved",
                    () => { if (designs.Count > 0) TestDo(() => s.design = designs[(at - 1 + designs.Count) % designs.Count].id); },
                    () => { if (designs.Count > 0) TestDo(() => s.design = designs[(at + 1) % designs.Count].id); }, 280f);
            }
            // The garrison switch appears only on open fields; wall fields and the capital skip
            // it.
            if (!BattleTest.IsWall(s.field) && s.field != BattleTest.FieldCapital)
            {
                Ed.Tab(c, s.defender.garrison
                    ? "Defenders are the plot's garrison (HP x2)"
                    : "Defenders are a player's troops", s.defender.garrison,
                    () => TestDo(() => s.defender.garrison = !s.defender.garrison));
            }

            Ed.Heading(c, "The attacker marches in from");
            var from = Wrap(c, 3, 64f, 8f, 680f);
            for (int e = 0; e < 6; e++)
            {
                int edge = e;
                // On wall fields each direction whose R is 0 is disabled, leaving only the other
                // edges. The lit tab follows EdgeOf(s), not s.edge directly.
                bool closed = BattleTest.IsWall(s.field) && Ixtera.Sim.Hex.Directions[e].R == 0;
                var pick = Ed.Tab(from, BattleTest.EdgeNames[e], BattleTest.EdgeOf(s) == e, () =>
                    TestDo(() => s.edge = edge));
                if (closed)
                {
                    pick.Interactable = false;
                    pick.Why = "A wall is attacked from its open side.";
                }
            }

            Ed.Heading(c, "Weather at the start");
            // Weather is stored in the setup as a byte and cast back to WeatherLevel for the
            // buttons.
            WeatherButtons(c, (WeatherLevel)s.weather,
                lv => TestDo(() => s.weather = (byte)lv), 680f);

            // A radius of 0 or less means auto. Minus from auto starts one below the auto size,
            // and minus from 7 or less returns to auto. Plus starts from the current or auto size
            // and stops at 28. With an auto size of 10, repeated minus gives 9, 8, 7, then auto.
            Stepper(c, "Field size",
                s.radius > 0 ? $"radius {s.radius}" : $"auto ({BattleTest.Radius(s)})",
                () => TestDo(() => s.radius = s.radius <= 0 ? BattleTest.Radius(s) - 1
                    : s.radius <= 7 ? 0 : s.radius - 1),
                () => TestDo(() => s.radius = Mathf.Min(28, (s.radius <= 0 ? BattleTest.Radius(s) : s.radius) + 1)),
                280f);
            // The seed stays within 1 to 999.
            Stepper(c, "Dice (the battle's luck)", s.seed.ToString(),
                () => TestDo(() => s.seed = Mathf.Max(1, s.seed - 1)),
                () => TestDo(() => s.seed = Mathf.Min(999, s.seed + 1)), 280f);

            Ed.Label(c, $"A side brings at most {BattleTest.TroopCap(Setup)} troops here (8 on a plot, 16 on a big tile); a troop is 15 units and one hero.", 24, GuiPro.InkSoft);
        }

        /// The six weather levels as chunky buttons, the chosen one
        /// marked, with the fight's reading of the pull underneath.
        private void WeatherButtons(Transform parent, WeatherLevel now,
                                    Action<WeatherLevel> pick, float width = 680f)
        {
            WeatherLevel[] levels = { WeatherLevel.None, WeatherLevel.Cloudy, WeatherLevel.LightRain,
                                      WeatherLevel.Raining, WeatherLevel.HeavyRain, WeatherLevel.Storm };
            var row = Wrap(parent, 3, 64f, 8f, width);
            foreach (var lv in levels)
            {
                var l = lv;
                // The None level is labelled Clear; the other levels use their world name.
                Ed.Tab(row, lv == WeatherLevel.None ? "Clear" : World.LevelName(lv), now == lv,
                    () => pick(l));
            }
            // The note turns blue from Raining upward, which depends on the enum placing HeavyRain
            // and Storm above Raining; lighter weather keeps the soft ink.
            Ed.Label(parent, Battle.Effects(now), 24, now >= WeatherLevel.Raining ? UiTheme.Hex("2F6FE0") : GuiPro.InkSoft);
        }

        private void TrimTroops()
        {
            // Each side keeps its first cap troops, and the rest are removed from the end of the
            // list.
            int cap = BattleTest.TroopCap(Setup);
            foreach (var side in new[] { Setup.attacker, Setup.defender })
                if (side.troops.Count > cap) side.troops.RemoveRange(cap, side.troops.Count - cap);
        }

        /// The attacker/defender tabs.
        private void SideTabs(Transform parent, int now, Action<int> pick)
        {
            var tabs = Row(parent, 76f, 10f);
            Ed.Tab(tabs, $"Attacker  ({Setup.attacker.troops.Count} troops, {Setup.attacker.Units})", now == 0,
                () => pick(0), 76f, 335f);
            Ed.Tab(tabs, $"Defender  ({Setup.defender.troops.Count} troops, {Setup.defender.Units})", now == 1,
                () => pick(1), 76f, 335f);
        }

        private void TroopsStep(RectTransform c)
        {
            // The side tabs only switch troopSide and redraw; s then points every button in this
            // step at that side's troops and placements.
            SideTabs(c, troopSide, i => { troopSide = i; testPageDirty = true; });
            var s = troopSide == 0 ? Setup.attacker : Setup.defender;
            int cap = BattleTest.TroopCap(Setup);
            Ed.Label(c, $"{s.troops.Count} of {cap} troops. A troop holds 15 units and one hero. Pick any unit; its weapon, level and horse are in step 4.", 24, GuiPro.InkSoft);

            for (int i = 0; i < s.troops.Count; i++)
            {
                var t = s.troops[i];
                int index = i;
                var box = Gui.Card(c, 700f, "BasicFrame_Rectangle_04_Border_Ivory", 22, 18, 10f);
                var head = Row(box, 64f, 10f);
                Ui.Size(Gui.Text(head, $"TROOP {i + 1}", 32, troopSide == 0 ? AttackerInk : DefenderInk,
                    TextAlignmentOptions.MidlineLeft, false, false), 170f, 64f);
                Ui.Size(Gui.Text(head, $"{t.Units}/12 units", 26, GuiPro.InkSoft,
                    TextAlignmentOptions.MidlineLeft, true, false), 170f, 64f);
                // The copy goes in right after its source with its portrait reset. Every placement
                // pointing at a later troop has its index raised by one, so it still names the
                // same troop. The button is disabled once the side reaches its cap.
                Gui.Button(head, "Copy", ButtonStyle.Secondary, () => TestDo(() =>
                {
                    var copy = t.Copy();
                    copy.portrait = 0;
                    s.troops.Insert(index + 1, copy);
                    foreach (var p in s.placed) if (p.troop > index) p.troop++;
                }), 60f, 130f).Interactable = s.troops.Count < cap;
                // Removing drops this troop's placements and lowers the troop index of every
                // placement after it by one, keeping the others aligned with the shortened list.
                Gui.Button(head, "Remove", ButtonStyle.Danger, () => TestDo(() =>
                {
                    s.troops.Remove(t);
                    s.placed.RemoveAll(p => p.troop == index);
                    foreach (var p in s.placed) if (p.troop > index) p.troop--;
                }), 60f, 160f);

                // The hero, and its portraits under it.
                var heroes = Row(box, 64f, 8f);
                string[] heroNames = { "No hero", "Knight", "Barbarian", "Ranger", "Mage" };
                for (int h = 0; h < heroNames.Length; h++)
                {
                    // Index 0 is "No hero" with id 0; the other names map in order onto
                    // Heroes.All, so the two lists must stay in the same order.
                    int id = h == 0 ? 0 : Ixtera.Sim.Heroes.All[h - 1];
                    Ed.Tab(heroes, heroNames[h], t.hero == id, () =>
                        TestDo(() =>
                        {
                            // Choosing a different hero clears the portrait, since HeroChooser
                            // offers only portraits of the hero's class; tapping the current hero
                            // keeps the portrait.
                            if (t.hero != id) { t.hero = id; t.portrait = 0; }
                        }), 60f, 124f);
                }
                if (t.hero != 0) HeroChooser(box, s, t);

                // The troop's units.
                foreach (var u in t.units)
                {
                    var unit = u;
                    var row = Row(box, 96f, 8f);
                    // The unit as a square art tile.
                    var def = BattleTest.DefOf(u);
                    // Tapping the tile sets pickUnit and clears pickTroop, the picker's change
                    // mode. pickGroup jumps to the unit's group when its kind is known and
                    // otherwise stays as it was.
                    UnitTile(row, u.kind, "Lv" + u.level, null, "ItemFrame_01_Normal_Blue", 92f,
                        () => { pickUnit = unit; pickTroop = null; pickGroup = BattleTest.KindOf(unit.kind)?.Group ?? pickGroup; testPageDirty = true; });
                    // The unit's name and its HP, attack and reach.
                    Ui.Size(Ed.Label(row, $"{BattleTest.NameOf(u.kind)}\n<size=20><color=#{UnityEngine.ColorUtility.ToHtmlStringRGB(GuiPro.InkSoft)}>HP {def?.Hp} · atk {def?.Attack} · reach {def?.Range}</color></size>", 26), 220f, 96f);
                    // room is the largest count this unit can reach while the troop stays within
                    // MaxUnits: the free space plus its own count. With a MaxUnits of 15, a troop
                    // of 12 and this unit at 4, room is 15 - 12 + 4 = 7. Minus never goes below 1;
                    // only x removes the unit.
                    int room = World.MaxUnits - t.Units + u.count;
                    Gui.Button(row, "-", ButtonStyle.Round, () => TestDo(() => unit.count = Mathf.Max(1, unit.count - 1)), 64f, 64f);
                    Ui.Size(Gui.Text(row, u.count.ToString(), 32, GuiPro.Ink, TextAlignmentOptions.Center, true, false), 56f, 64f);
                    Gui.Button(row, "+", ButtonStyle.Round, () => TestDo(() => unit.count = Mathf.Min(room, unit.count + 1)), 64f, 64f);
                    Gui.Button(row, "x", ButtonStyle.Danger, () => TestDo(() =>
                    {
                        // The unit's index is read before removal so placements can be matched:
                        // those on this unit are dropped, and those on later units of the same
                        // troop move down by one.
                        int unitIndex = t.units.IndexOf(unit);
                        t.units.Remove(unit);
                        s.placed.RemoveAll(p => p.troop == index && p.unit == unitIndex);
                        foreach (var p in s.placed) if (p.troop == index && p.unit > unitIndex) p.unit--;
                    }), 64f, 64f);
                }
                // Adding stays open until the troop reaches MaxUnits; pressing sets pickTroop with
                // no pickUnit, the picker's add mode.
                var add = Gui.Button(box, t.Units < World.MaxUnits ? "+ Add units" : "Full: 15 units",
                    ButtonStyle.Gold, () => { pickTroop = t; pickUnit = null; testPageDirty = true; }, 64f, 660f);
                add.Interactable = t.Units < World.MaxUnits;
            }
            // New troops are appended empty, and the button is disabled at the field's cap.
            Gui.Button(c, s.troops.Count < cap ? "+ Add a troop" : $"No more troops here ({cap})",
                ButtonStyle.Go, () => TestDo(() => s.troops.Add(new TestTroop())), 76f, 700f)
                .Interactable = s.troops.Count < cap;
        }

        /// The troop's hero portraits: its class's own hero first, then
        /// each portrait of that class.
        private void HeroChooser(RectTransform box, TestSide side, TestTroop t)
        {
            // Portraits are filtered to the hero's class. "Class hero" uses id 0, which is also
            // the portrait a troop gets when its hero changes or it is copied.
            int cls = Ixtera.Sim.HeroKit.ClassOf(t.hero);
            // The portraits of the hero's class, as tiles.
            var portraits = new System.Collections.Generic.List<Ixtera.Sim.HeroKit.Portrait>();
            foreach (var p in Ixtera.Sim.HeroKit.Portraits) if (p.Class == cls) portraits.Add(p);
            var heroes = Ui.Rect(box, "Heroes");
            var g = heroes.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(124f, 150f);
            g.spacing = new Vector2(8f, 8f);
            Ui.FitContent(heroes, false, true);
            Pick(0, "Class hero");
            // Every tile shows the same HeroIcon of the troop's hero with kind -1; only the name
            // and frame differ. The worn portrait gets the yellow frame, and tapping stores that
            // id.
            foreach (var p in portraits) Pick(p.Id, p.Name);

            // One portrait as a tile with its name; the one the troop wears is lit.
            void Pick(int id, string name) => UnitTile(heroes, -1, null, name,
                t.portrait == id ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Plum", 124f,
                () => TestDo(() => t.portrait = id), HeroIcon(t.hero));
        }

        private void UnitPicker()
        {
            // The unit picker: the unit art boxed, its name under it,
            // gathered under the family's name.
            var dim = Gui.Block(testPopupLayer, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
            Ui.Fill(dim, 0f);
            // The backdrop takes raycasts, so a press anywhere outside the card lands on it and
            // clears both picks, the same as Close.
            dim.GetComponent<Image>().raycastTarget = true;
            Gui.Pressable(dim, () => { pickTroop = null; pickUnit = null; testPageDirty = true; });

            var card = Gui.Card(testPopupLayer, 1400f, "Popup_Box_02_DecoLine_Basic", 50, 40, 14f);
            Ui.At(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1400f, 0f));
            // The title depends on pickUnit: changing an existing unit when it is set, adding to
            // the troop when it is not.
            Ui.Size(Gui.Text(card, pickUnit != null ? $"Change {BattleTest.NameOf(pickUnit.kind)} to" : "Add units to the troop",
                40, GuiPro.Ink, TextAlignmentOptions.Center, false, false), -1f, 60f);

            var groups = Ui.Rect(card, "Groups");
            var g = groups.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(250f, 64f);
            g.spacing = new Vector2(8f, 8f);
            Ui.FitContent(groups, false, true);
            foreach (var gname in BattleTest.Groups)
            {
                if (!BattleTest.Kinds.Exists(k => k.Group == gname)) continue;  // never an empty tab
                string gn = gname;
                Ed.Tab(groups, gname, pickGroup == gname, () => { pickGroup = gn; testPageDirty = true; });
            }

            // The selected group's units, their portraits and names;
            // picking one adds it.
            var holder = Ui.Rect(card, "Area");
            Ui.Size(holder, -1f, 560f);
            var area = Ed.Scroll(holder, 10f);
            var units = Ui.Rect(area, "Units");
            var grid = units.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(150f, 190f);
            grid.spacing = new Vector2(12f, 12f);
            Ui.FitContent(units, false, true);
            foreach (var kind in BattleTest.Kinds)
            {
                // Only kinds in pickGroup are listed; if pickGroup names no group with kinds, the
                // grid stays empty.
                if (kind.Group != pickGroup) continue;
                var def = Ixtera.Sim.PawnTable.Get(kind.Id, 1);
                var cell = Ui.Rect(units, "Unit");
                Ui.VStack(cell, 2f, 0, TextAnchor.UpperCenter);
                var k = kind;
                // Each tile shows the kind's level range and its level-1 stats from PawnTable;
                // tapping passes that kind to PickKind.
                UnitTile(cell, kind.Id, $"Lv1-{kind.MaxLevel}", null, "ItemFrame_01_Normal_Blue", 130f, () => PickKind(k));
                Ui.Size(Gui.Text(cell, $"{kind.Name}\n<size=15>HP {def?.Hp} · atk {def?.Attack} · reach {def?.Range}</size>",
                    19, GuiPro.Ink, TextAlignmentOptions.Top, false, false), 150f, 56f);
            }
            var close = Row(card, 84f, 10f);
            // Close sits at the right of its row and clears both picks, like the backdrop.
            close.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
            Gui.Button(close, "Close", ButtonStyle.Primary, () =>
            { pickTroop = null; pickUnit = null; testPageDirty = true; }, 84f, 220f);
            Tween.PopIn(card, 0.38f, 0f, 0.82f);
        }
    }
}
