/*
 * Builds the wall-ring planner card and the offline weather test sheet, plus two scripted
 * screenshot runs that exit the app when done. RefreshRingCard turns the planner state
 * (ringRadius, ringGateTurn, the ringLeftOut cell set) into a key string and rebuilds the card's
 * children only when that key changes or a caller forces it. RingMap draws the plan as hexes
 * around the capital. Every button changes that shared state, or sends a command through RingDo,
 * and then forces a refresh. WeatherCard, NearestFront and FrontLine read and edit the world's
 * weather fronts for the sheet and for the zoom readout.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Res = Ixtera.Sim.Res;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// True only when one command-line argument equals "-walltest" exactly; the argument list
        /// is scanned again on every read.
        /// </summary>
        public static bool WallTest => System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-walltest") >= 0;

        // === Ring: a drawn plan =============================================

        /// <summary>The ring card: the plan on the map, on one radius slider; building is a door press that pays once.</summary>
        private void RefreshRingCard(bool force = false)
        {
            // Without the card's canvas there is nowhere to draw, so the card is not built at all.
            if (ringCanvas == null)
            {
                return;
            }
            // ringRefreshAt is moved half a second past the current unscaled time on every call,
            // even when the key check below skips the rebuild.
            ringRefreshAt = Time.unscaledTime + 0.5f;
            var ring = world.RingOf(Me);
            var realm = world.RealmOf(Me);
            // The key holds everything shown on the card. The seconds left until the ring is ready
            // use integer division, so a wait of 2500 ms gives 2 and the card changes at most once
            // a second as the countdown runs. A missing ring gives empty level and broken fields.
            var key = $"{ringRadius}|{ringGateTurn}|{string.Join(",", ringLeftOut)}|{ring?.Level}|{ring?.Broken.Count}|{(ring != null ? (ring.ReadyMs - world.TimeMs) / 1000 : 0)}|{world.Players[Me].Tiles}";
            if (realm != null)
            {
                // Only resources 1 to 3 go into the key, each in steps of 50, so stock of 120 and
                // 149 both add "|2" and don't trigger a rebuild.
                for (var i = 0; i < 3; i++)
                {
                    key += "|" + (realm.Amount(i + 1) / 50);
                }
            }
            // force skips the key check. Buttons that change the planner state pass true so the
            // card always redraws.
            if (!force && key == ringKey)
            {
                return;
            }
            ringKey = key;
            // Every old child is destroyed before the card is drawn again from nothing, going
            // backwards from the last child index.
            for (var i = ringBody.childCount - 1; i >= 0; i--)
            {
                Destroy(ringBody.GetChild(i).gameObject);
            }
            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", ringBody), 590, 26f, 460, 62), "WALL RING");
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", ringBody), 1504, 26f, 103, 105), CloseRingCard);
            // The plan is worked out again for the slider's radius and the hills or ponds left
            // out, whether or not a ring already stands.
            var plan = world.PlanRing(Me, ringRadius, ringLeftOut);
            RingMap(60, 120, 860f, 790, plan);
            // The text column starts at X = 960 and is W = 1640 − 960 − 60 = 620 wide. y is a
            // running cursor moved down by Note and by the fixed row steps.
            float X = 960, W = 1640f - X - 60, y = 120;
            string need = null;
            // Note ignores null text. Otherwise it puts one text row at the cursor with height h
            // and moves y down by h, so the order of calls sets the order on screen.
            void Note(string s, float size = 24f, UnityEngine.Color? c = null, float h = 34f)
            {
                if (s == null)
                {
                    return;
                }
                Ui.Size(Gui.Text(Gui.TopLeft(Ui.Rect(ringBody, "Status"), X, y, W, h), s, size, c ?? GuiPro.InkSoft), -1f, h);
                y += h;
            }
            if (ring != null)
            {
                Note(RingLine(ring), 22, ring.Closed ? UiTheme.Good : UiTheme.Warn, 90);
                var row = Gui.TopLeft(Ui.Rect(ringBody, "Standing"), X, y, W, 70);
                Ui.HStack(row, 10);
                // A broken ring offers a mend priced by its broken edges at its current level. A
                // closed ring below RingTop offers a raise priced by all its edges at the next
                // level. A closed ring at the top gets no button, but the row still takes 80
                // pixels.
                if (!ring.Closed)
                {
                    Gui.Button(row, $"Mend ({Price(world.RingCost(Me, ring.Broken.Count, ring.Level))})", ButtonStyle.Go,
                        () => RingDo(new Command { Kind = CommandKind.WallRingMend, A = Me }), 66, W);
                }
                else if (ring.Level < World.RingTop)
                {
                    var next = ring.Level + 1;
                    var raise = Gui.Button(row, $"Raise to level {next} ({Price(world.RingCost(Me, ring.Edges.Count, next))})",
                        ButtonStyle.Go, () => RingDo(new Command { Kind = CommandKind.WallRingUp, A = World.Walls }), 66, W);
                    // The raise stays visible but can't be pressed until the world clock reaches
                    // the ring's ReadyMs.
                    if (world.TimeMs < ring.ReadyMs)
                    {
                        raise.Interactable = false;
                    }
                    // GateHp is indexed from zero, so raising to level 2 reads GateHp[1]. The wall
                    // figure is that gate value times WallTimes.
                    need = $"Level {next}: gate {World.GateHp[next - 1]} blows (wall {World.GateHp[next - 1] * World.WallTimes}), {World.ArchersAt(next)} archers, {World.GuardsAt(next)} guards at each gate";
                }
                y += 80;
                if (need != null)
                {
                    Note(need, 20, UiTheme.You, 30);
                }
                // The wording depends on whether the slider still matches the standing ring's
                // radius.
                Note(ring.Radius == ringRadius
                    ? "Plan a bigger ring below: the old one comes down, half its price back."
                    : $"A new ring of radius {ringRadius} replaces this one (half its price back).", 22, GuiPro.InkSoft, 60);
            }
            var radiusRow = Gui.TopLeft(Ui.Rect(ringBody, "Radius"), X, y, W, 80);
            Ui.HStack(radiusRow, 12);
            Ui.Size(Gui.Text(radiusRow, "Radius", 30, GuiPro.InkWarm), 140, 70);
            // The minus button clamps the radius at 1, then forces a redraw.
            Gui.Button(radiusRow, "-", ButtonStyle.Secondary, () => { ringRadius = Mathf.Max(1, ringRadius - 1); RefreshRingCard(true); }, 70, 80);
            Ui.Size(Gui.Text(radiusRow, ringRadius.ToString(), 40, GuiPro.Ink, TMPro.TextAlignmentOptions.Center, true), 80, 70);
            // Radius never exceeds 10.
            Gui.Button(radiusRow, "+", ButtonStyle.Secondary, () => { ringRadius = Mathf.Min(10, ringRadius + 1); RefreshRingCard(true); }, 70, 80);
            y += 90;
            int edges = plan.Edges.Count;
            // These figures come from the plan, not the standing ring. The 4 gates are fixed text
            // here.
            Note($"{plan.Inside.Count} plots inside, {edges} edges of wall, 4 gates.");
            // The price of a new ring is always taken at level 1, using the plan's edge count.
            var cost = world.RingCost(Me, edges, 1);
            Note($"Costs {Price(cost)}, built in {world.RingSeconds(Me, edges, 1)} s, all at once.");
            if (plan.Blocked.Count > 0)
            {
                // One blocked cell reads "1 hill or pond", and any other count uses the plural of
                // both words.
                Note($"{plan.Blocked.Count} hill{(plan.Blocked.Count == 1 ? "" : "s")} or pond{(plan.Blocked.Count == 1 ? "" : "s")} on its line (brown): tap one on the map to wall round its inside instead of its outside (grey: left out).",
                    22, UiTheme.Warn, 90);
            }
            if (plan.Why != null)
            {
                Note(plan.Why, 24f, UiTheme.Bad, 60);
            }
            var gateRow = Gui.TopLeft(Ui.Rect(ringBody, "Gates"), X, y, W, 80);
            Ui.HStack(gateRow, 12);
            Ui.Size(Gui.Text(gateRow, "Gates", 30, GuiPro.InkWarm), 140, 70);
            // Adding 5 modulo 6 steps the gate turn back by one without going negative: 0 becomes
            // 5. Turn right steps forward, so 5 becomes 0.
            Gui.Button(gateRow, "Turn left", ButtonStyle.Secondary, () => { ringGateTurn = (ringGateTurn + 5) % 6; RefreshRingCard(true); }, 70, 200);
            Gui.Button(gateRow, "Turn right", ButtonStyle.Secondary, () => { ringGateTurn = (ringGateTurn + 1) % 6; RefreshRingCard(true); }, 70, 200);
            y += 90;
            Note("The four gold marks are the gates: the ways in for friend and foe, with guards. Turn them to face your roads.", 22, GuiPro.InkSoft, 60);
            // The reason shown first is the plan's own Why, then "no realm". Only then are the
            // resources checked, in index order, and the first shortfall ends the check: a cost of
            // 300 against 120 in stock gives "needs 180 more …".
            var missing = plan.Why ?? (realm != null ? null : "no realm");
            if (missing == null)
            {
                for (var i = 0; i < Res.Count; i++)
                {
                    if (realm.Amount(i) < cost[i])
                    {
                        missing = $"needs {cost[i] - realm.Amount(i)} more {Res.Names[i].ToLowerInvariant()}";
                        break;
                    }
                }
            }
            // The build command carries the radius as A, the gate turn as B, and the left-out
            // cells joined by commas as S.
            var build = Gui.Button(ringBody, ring == null ? "Build the ring" : "Build this ring instead", ButtonStyle.Gold,
                () => RingDo(new Command { Kind = CommandKind.WallRing, A = ringRadius, B = ringGateTurn, S = string.Join(",", ringLeftOut) }), 96, W);
            // The build button is placed at y = 790 on its own, outside the text cursor, so long
            // notes can run under it.
            Gui.TopLeft(build.transform.GetComponent<RectTransform>(), X, 790, W, 96);
            // With any reason found, the button can't be pressed and carries that reason as its
            // Why.
            build.Interactable = missing == null;
            build.Why = missing;
        }

        private void RingDo(Command c)
        {
            // WorldSession.Do returns null on success and a reason string otherwise. Either way
            // the card is rebuilt with force, because the ring and the stock may have changed.
            var note = WorldSession.Do(c);
            Say(note == null ? "The wall ring: done" : "Can't: " + note, note == null ? UiTheme.Good : UiTheme.Bad);
            RefreshRingCard(true);
        }

        /// <summary>
        /// Price lists only non-zero costs, with thousands separators and lowercased resource
        /// names. A cost of {0, 1500, 20} gives "1,500" and "20" with the names of resources 1 and
        /// 2. An all-zero or empty cost gives "nothing". Entries past Res.Count or past the array's
        /// length are ignored.
        /// </summary>
        private static string Price(int[] cost)
        {
            var parts = new List<string>();
            for (var i = 0; i < Res.Count && i < cost.Length; i++)
            {
                if (cost[i] > 0)
                {
                    parts.Add($"{cost[i]:N0} {Res.Names[i].ToLowerInvariant()}");
                }
            }
            return parts.Count == 0 ? "nothing" : string.Join(", ", parts);
        }

        /// <summary>The blueprint: the plots around home, top-down: inside green (red where not yours), hills and ponds
        /// on the line brown (grey when left out), the wall's edges dark and its gates gold.</summary>
        private void RingMap(float x0, float y0, float w, float h, World.RingPlan plan)
        {
            // The sand block is drawn before the capital check, so a player without a capital
            // (Capital below 0) sees an empty map.
            var blueprint = Gui.TopLeft(Gui.Block(ringBody, GuiPro.SandDark, "Map").rectTransform, x0, y0, w, h);
            var home = world.Players[Me].Capital;
            if (home < 0)
            {
                return;
            }
            // The hex size fits 2(r+1)+1 cells across and down, plus one size of margin. Across, a
            // hex step is Sqrt3·size wide; down, a row is 1.5·size tall. With radius 2 that is 7
            // cells: 860 / (7·1.732 + 1) ≈ 65.5 and 790 / (7·1.5 + 1) ≈ 68.7, so size ≈ 65.5.
            var size = Mathf.Min(w / (((2 * (ringRadius + 1) + 1) * Sqrt3) + 1), h / (((2 * (ringRadius + 1) + 1) * 1.5f) + 1));
            var c0 = map.HexOf(home);
            // Pixel turns axial hex coordinates, relative to home, into pointy-top offsets with
            // home at the map's centre. y grows downwards, matching the top-left placement used
            // below.
            Vector2 Pixel(int cell, float s)
            {
                var hex = map.HexOf(cell);
                return new Vector2(w * 0.5f + s * Sqrt3 * ((hex.Q - c0.Q) + (hex.R - c0.R) * 0.5f), h * 0.5f + s * 1.5f * (hex.R - c0.R));
            }
            // Inside cells go into a hash set because each plot on the map looks one up.
            var inside = new HashSet<int>(plan.Inside);
            var cells = new List<int>();
            // One ring of cells beyond the radius is drawn so that wall edges on the outer line
            // have plots on both sides.
            map.Around(home, ringRadius + 1, cells);
            foreach (var c in cells)
            {
                var p = Pixel(c, size);
                // The rectangle is the bounding box of a pointy-top hex, Sqrt3·size wide and
                // 2·size tall, with its top-left corner placed relative to the centre p.
                var t = Gui.TopLeft(Ui.Rect(blueprint, "Plot"), p.x - size * 0.866f, p.y - size, size * 1.732f, size * 2);
                var img = t.gameObject.AddComponent<UnityEngine.UI.Image>();
                img.sprite = HexSprite();
                var blocked = plan.Blocked.Contains(c);
                var owner = world.Owner[c];
                // Colour order: a blocked cell is grey if left out and brown otherwise. An inside
                // cell is green if owned by this player and red if not. Anything else is pale
                // sand.
                img.color = blocked ? (ringLeftOut.Contains(c) ? new UnityEngine.Color(0.6f, 0.6f, 0.6f, 0.9f) : new UnityEngine.Color(0.55f, 0.4f, 0.25f, 0.95f))
                    : inside.Contains(c) ? (owner == Me ? new UnityEngine.Color(0.45f, 0.78f, 0.4f, 0.95f) : new UnityEngine.Color(0.9f, 0.3f, 0.25f, 0.95f))
                    : new UnityEngine.Color(0.85f, 0.8f, 0.68f, 0.7f);
                if (c == home)
                {
                    Ui.At(Gui.Picture(t, "UI_Common_Home_01_Red", size * 1.1f).rectTransform,
                        new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size * 1.1f, size * 1.1f));
                }
                // Only blocked cells can be pressed. SymmetricExceptWith with one cell toggles
                // that cell in or out of ringLeftOut. The loop variable is copied so each closure
                // keeps its own cell.
                if (blocked)
                {
                    int cell = c;
                    Gui.Pressable(t, () => { ringLeftOut.SymmetricExceptWith(new[] { cell }); RefreshRingCard(true); });
                }
            }
            var n = plan.Edges.Count;
            // Gate positions are edge indices chosen by GatesFor from the edge count and the turn.
            // A plan with no edges gets an empty list.
            var gates = n > 0 ? World.GatesFor(n, ringGateTurn) : new List<int>();
            for (var e = 0; e < n; e++)
            {
                // Each edge is a cell and a side. B is the neighbouring cell's centre. When there
                // is no neighbour (below 0), B is stepped one hex spacing (Sqrt3·size) along that
                // side's direction, so the midpoint still falls on the shared border.
                var (a, side) = plan.Edges[e];
                var A = Pixel(a, size);
                var b = map.Neighbor(a, side);
                var B = b >= 0 ? Pixel(b, size) : A + new UnityEngine.Vector2(Hex.Directions[side].Q + (Hex.Directions[side].R * 0.5f), Hex.Directions[side].R * 0.866f).normalized * size * 1.732f;
                var mid = (A + B) * 0.5f;
                var toward = B - A;
                var isGate = gates.Contains(e);
                var stub = Ui.Rect(blueprint, isGate ? "Gate" : "Wall");
                stub.anchorMax = stub.anchorMin = new Vector2(0, 1);
                stub.pivot = new Vector2(0.5f, 0.5f);
                // Gates are drawn thicker (14 against 8) and slightly longer than plain wall
                // stubs.
                stub.sizeDelta = new Vector2(size * (isGate ? 1.05f : 1f), isGate ? 14f : 8f);
                // The stub is anchored at the block's top-left, so the y-down pixel position is
                // negated.
                stub.anchoredPosition = new Vector2(mid.x, -mid.y);
                // The stub's long axis is turned 90 degrees from the line A→B, so it lies along
                // the border between the two cells. The atan2 angle is negated because the pixel
                // frame points y down.
                stub.localRotation = UnityEngine.Quaternion.Euler(0, 0, -Mathf.Atan2(toward.y, toward.x) * Mathf.Rad2Deg + 90);
                stub.gameObject.AddComponent<UnityEngine.UI.Image>().color = isGate ? new UnityEngine.Color(1, 0.8f, 0.15f) : new UnityEngine.Color(0.3f, 0.27f, 0.25f);
            }
        }

        /// <summary>Shots of the ring card and a ring round home, then a bot army sent inside it, into
        /// one wall battle.</summary>
        private IEnumerator WallShots()
        {
            // The session runs at double speed for the whole wall test.
            WorldSession.Speed = 2f;
            yield return new WaitForSeconds(2f);
            var realm = world.RealmOf(Me)!;
            for (var i = 0; i < Res.Count; i++)
            {
                // Every resource is set to a huge stock here and again after the ticks below,
                // since the ticks may change it.
                realm.Stock[i] = 1000000000;
            }
            var cap = world.Players[Me].Capital;
            var near = new List<int>();
            map.Around(cap, 9, near);
            // Unowned cells that can be held, within 3 steps of the capital, are granted. The
            // wider radius-9 list is kept for placing the enemy later.
            foreach (var c in near)
            {
                if (map.Distance(c, cap) <= 3 && world.Owner[c] < 0 && map.Holdable(c))
                {
                    world.Grant(Me, c);
                }
            }
            // The capital gets a level 7 Hall that is ready at once.
            world.Buildings[cap] = new Building { Type = World.Hall, Level = 7, ReadyMs = 0 };
            for (var i = 0; i < 20; i++)
            {
                world.Tick();
            }
            for (var i = 0; i < Res.Count; i++)
            {
                realm.Stock[i] = 1000000000;
            }
            OpenRingCard();
            ringRadius = 2;
            ringGateTurn = 2;
            // The planner is set to radius 2 and gate turn 2 before the screenshot, matching the
            // command sent next.
            RefreshRingCard(true);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("wall-card");
            yield return null;
            CloseRingCard();

            var err = WorldSession.Do(new Command { Kind = CommandKind.WallRing, A = 2, B = 2 });
            var ring = world.RingOf(Me);
            Debug.Log($"[Ixtera] wall test: ring of radius 2 ({err ?? "ok"}), {ring?.Edges.Count} edges, gates {string.Join(" ", ring?.Gates ?? new List<int>())}");
            // The world is ticked (RingSeconds + 2) × 10 times, so a 30-second build runs 320
            // ticks before the next screenshot.
            for (var i = 0; i < ((world.RingSeconds(Me, ring?.Edges.Count ?? 0, 1) + 2) * 10); i++)
            {
                world.Tick();
            }
            OpenRingCard();
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("wall-next-level");
            yield return null;
            CloseRingCard();

            yield return new WaitForSeconds(1.5f);
            rig.focus = Pos(cap);
            rig.distance = 14;
            rig.Place();
            yield return new WaitForSeconds(2f);
            Shot("wall-ring");
            yield return null;
            rig.distance = 7;
            rig.Place();
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("wall-close");
            yield return null;
            if (ring != null)
            {
                // The close-up is aimed at the cell of the first gate's edge.
                var (a, _) = ring.Edges[ring.Gates[0]];
                rig.focus = Pos(a);
                rig.distance = 5;
                rig.Place();
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("wall-gate");
                yield return null;
            }
            OpenTile(cap);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("wall-hall-card");
            yield return null;
            CloseSheet();
            ToggleWorldMap();
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("wall-map");
            yield return null;
            CloseWorldMap();

            // PvE is turned off, then the first bot that has a capital and isn't wild becomes the
            // raider. Without one, or without a ring, the test logs and quits.
            world.PvE = false;
            var raider = -1;
            foreach (var p in world.Players)
            {
                if (p.Bot && p.Capital >= 0 && !world.IsWild(p.Id))
                {
                    raider = p.Id;
                    break;
                }
            }
            if (raider < 0 || ring == null)
            {
                Debug.Log("[Ixtera] wall test: no bot to attack");
                Application.Quit();
                yield break;
            }
            // Both truces and the capital truce are cleared so the attack is allowed.
            world.Players[raider].TruceUntilMs = 0;
            world.Players[Me].TruceUntilMs = 0;
            world.CapitalTruceMs = 0;
            var army = world.Raise(raider, 60);
            // Near home, then toward a cell inside the ring.
            army.Cell = near.Find(c => map.Distance(c, cap) == 6 && map.Passable(c) && world.Owner[c] < 0);
            // List.Find returns 0 when no cell matches, both here and in the army's start cell
            // above.
            var through = ring.Inside.Find(c => map.Distance(c, cap) == 2 && map.Passable(c));
            err = world.Send(army, through);
            Debug.Log($"[Ixtera] wall test: the enemy sets off ({err ?? "ok"}), stops at {army.Target}");
            // The army's Target after Send is the cell watched for the wall battle.
            wallTestGate = army.Target;
            // The battle is polled once a frame for up to 60 unscaled seconds.
            var deadline = Time.unscaledTime + 60f;
            while (world.BattleAt(wallTestGate) == null && Time.unscaledTime < deadline)
            {
                yield return null;
            }
            var b = world.BattleAt(wallTestGate);
            if (b == null)
            {
                Debug.Log("[Ixtera] wall test: no battle at the wall");
                Application.Quit();
                yield break;
            }
            Debug.Log("[Ixtera] wall test: a wall battle at " + (b.Gate ? "a gate" : "a wall"));
            WorldSession.WatchingBattleId = b.Id;
            // The battle's id is stored before the Battle scene loads, so that scene can show this
            // fight.
            SceneManager.LoadScene("Battle");
        }

        // === The weather card: drop clouds on purpose ========================

        private void WeatherCard()
        {
            // When online, only the header is shown and the method returns before building any
            // controls.
            Header("flag", "Weather test", WorldSession.Online
                ? "Only in an offline world: the shared world's sky is the server's."
                : "Clouds are set down where you are looking.");
            if (WorldSession.Online)
            {
                return;
            }
            // The nearest front is found once per rebuild. It sets whether the next-stage button
            // can be pressed and fills the last line.
            var near = NearestFront(rig.focus, out var cells);
            var sizes = Row(10);
            foreach (var (label, radius) in new[] { ("Size small (4)", 4), ("Size medium (7)", 7), ("Size large (10)", 10) })
            {
                // The radius is copied per iteration so each button sets its own size. The current
                // size is shown gold.
                var r = radius;
                SheetButton(sizes, label, null, testRadius == r ? ButtonStyle.Gold : ButtonStyle.Secondary, () => { testRadius = r; RebuildSheet(); });
            }
            var clouds = Row(10);
            foreach (var lv in new[] { WeatherLevel.Cloudy, WeatherLevel.LightRain, WeatherLevel.Raining, WeatherLevel.HeavyRain, WeatherLevel.Storm })
            {
                // Storm is styled as danger, Raining and above as gold, and lighter levels as
                // secondary. This relies on the levels' declared order.
                SheetButton(clouds, World.LevelName(lv), null,
                    lv == WeatherLevel.Storm ? ButtonStyle.Danger : lv >= WeatherLevel.Raining ? ButtonStyle.Gold : ButtonStyle.Secondary,
                    () =>
                    {
                        // The front is dropped on the cell under the camera focus. A negative cell
                        // (no cell there) does nothing.
                        var cell = CellAtPoint(rig.focus);
                        if (cell < 0)
                        {
                            return;
                        }
                        world.AddFront(cell, lv, testRadius);
                        Say($"{World.LevelName(lv)} set down here, {testRadius} cells across the radius", UiTheme.You, null, "flag");
                        RebuildSheet();
                    });
            }
            var plan = Row(10);
            var next = SheetButton(plan, "Next stage now", null, ButtonStyle.Go, () =>
            {
                // The press looks up the nearest front again instead of using the one found when
                // the sheet was built.
                var f = NearestFront(rig.focus, out _);
                if (f == null)
                {
                    return;
                }
                var before = f.Level;
                world.StepFront(f);
                Say($"{World.LevelName(before)} -> {World.LevelName(f.Level)}" + (f.Rising ? " (still growing)" : " (waning)"), UiTheme.You, null, "flag");
                RebuildSheet();
            });
            next.Interactable = near != null && near.Level != WeatherLevel.None;
            next.Why = "no cloud near the view";
            SheetButton(plan, "Clear the sky here", null, ButtonStyle.Danger, () =>
            {
                var at = rig.focus;
                // Fronts are removed when their centre, on the ground plane, is closer than
                // (Radius + 4)·Sqrt3 to the focus. A front of radius 4 is removed within about
                // 13.9 units.
                world.Fronts.RemoveAll(f => (FrontPos(f) - new Vector3(at.x, 0, at.z)).magnitude < (f.Radius + 4) * Sqrt3);
                RebuildSheet();
            });
            var wind = Row(10);
            // Left adds 450 to the wind direction and right subtracts 450. Weaker and stronger
            // change the speed by 2.
            SheetButton(wind, "Wind turn left", null, ButtonStyle.Secondary, () => { world.SetWind(world.WindDir + 450, world.WindSpeed); RebuildSheet(); });
            SheetButton(wind, "Wind turn right", null, ButtonStyle.Secondary, () => { world.SetWind(world.WindDir - 450, world.WindSpeed); RebuildSheet(); });
            SheetButton(wind, "Wind weaker", null, ButtonStyle.Secondary, () => { world.SetWind(world.WindDir, world.WindSpeed - 2); RebuildSheet(); });
            SheetButton(wind, "Wind stronger", null, ButtonStyle.Secondary, () => { world.SetWind(world.WindDir, world.WindSpeed + 2); RebuildSheet(); });
            var clouds2 = Row(10);
            SheetButton(clouds2, "Clouds lower", null, ButtonStyle.Secondary, () => { CloudLift -= 0.5f; RebuildSheet(); });
            SheetButton(clouds2, "Clouds higher", null, ButtonStyle.Secondary, () => { CloudLift += 0.5f; RebuildSheet(); });
            // Cloud size is kept at 0.2 or more. Height has no limit either way.
            SheetButton(clouds2, "Clouds smaller", null, ButtonStyle.Secondary, () => { CloudScale = Mathf.Max(0.2f, CloudScale - 0.1f); RebuildSheet(); });
            SheetButton(clouds2, "Clouds bigger", null, ButtonStyle.Secondary, () => { CloudScale += 0.1f; RebuildSheet(); });
            // The wind figure is WindSpeed × 60 / 1000, so a speed of 50 shows 3.0 cells a minute.
            Note($"Wind {Compass(world.WindDir)} at {world.WindSpeed * 60 / 1000f:0.0} cells a minute  ·  clouds: height {(CloudLift >= 0 ? "+" : "")}{CloudLift:0.0}, size {CloudScale:0.0}x (they thin out at the closest zoom).");
            Note(near == null ? "No cloud near the view." : FrontLine(near, cells));
        }

        /// <summary>
        /// NearestFront is a linear scan over all fronts. Distance on the ground plane is divided
        /// by Sqrt3 to give cells. Ties keep the earlier front. With no fronts it returns null and
        /// leaves cells at float.MaxValue.
        /// </summary>
        private Ixtera.Sim.WeatherFront NearestFront(UnityEngine.Vector3 at, out float cells)
        {
            Ixtera.Sim.WeatherFront front = null;
            cells = float.MaxValue;
            foreach (var f in world.Fronts)
            {
                var d = (FrontPos(f) - new UnityEngine.Vector3(at.x, 0, at.z)).magnitude / Sqrt3;
                if (d < cells)
                {
                    cells = d;
                    front = f;
                }
            }
            return front;
        }

        private string FrontLine(Ixtera.Sim.WeatherFront f, float cells)
        {
            // The remaining time is clamped at zero and shown as minutes and seconds: 125000 ms
            // gives 125 s, shown as "2:05".
            var seconds = (int)System.Math.Max(0L, f.NextMs - world.TimeMs) / 1000;
            var stage = f.Level == Ixtera.Sim.WeatherLevel.None ? "fading out" : $"next change in {seconds / 60}:{seconds % 60:00} ({(f.Rising ? "growing" : "waning")})";
            return $"Nearest: {World.LevelName(f.Level)}  ·  radius {f.Radius}  ·  {cells:0} cells away  ·  {stage}";
        }

        /// <summary>The ground stats: what the weather's doing, while you're at the map, card shut.</summary>
        private void WeatherReadout()
        {
            // When weather isn't visible, the readout is cleared and nothing else runs.
            if (!SeesWeather)
            {
                ZoomReadout.Show(null, 1);
                return;
            }
            // The readout is hidden whenever any sheet, panel or card named here is open, the ring
            // card included.
            ZoomReadout.Suppressed = sheetKind != SheetKind.None || RealmPanelOpen || ResearchOpen || WorldMapOpen || DutyOpen || DoorOpen || MarketOpen || armyCanvas != null || plotCanvas != null || troopCanvas != null || forgeCanvas != null || exCanvas != null || ringCanvas != null || marchCanvas != null || AreaArmies.IsOpen || BattleResult.IsOpen;
            var near = NearestFront(rig.focus, out var cells);
            // A front more than 40 cells away is treated as no cloud near.
            ZoomReadout.Show(near == null || cells > 40 ? $"Weather: no cloud near  ·  {world.Fronts.Count} fronts on the map" : FrontLine(near, cells), 1);
        }

        /// <summary>Shots of the sky: one cloud of each level around home, near and far views, then the weather card.</summary>
        private IEnumerator CloudShots()
        {
            yield return new WaitForSeconds(2f);
            var home = Pos(HomeCell);
            var levels = new[] { WeatherLevel.Cloudy, WeatherLevel.LightRain, WeatherLevel.Raining, WeatherLevel.HeavyRain, WeatherLevel.Storm };
            var placed = new Ixtera.Sim.WeatherFront[levels.Length];
            for (var i = 0; i < levels.Length; i++)
            {
                // The five levels are spaced 72 degrees apart, 11 cells (11·Sqrt3 units) from
                // home. placed keeps the order of levels, so index 4 is the storm and index 1 is
                // the light rain. A slot stays null if its point has no cell.
                var angle = i * Mathf.PI * 2 / levels.Length;
                var cell = CellAtPoint(home + new UnityEngine.Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 11 * Sqrt3);
                if (cell >= 0)
                {
                    placed[i] = world.AddFront(cell, levels[i], 4);
                }
            }
            // The fog lifted around home, so the clouds show over ground you can read.
            var near = new List<int>();
            // Every cell within 22 of home is marked seen, its fog pixel is set fully clear, and
            // it is marked dirty. The fog is then flushed once.
            map.Around(HomeCell, 22, near);
            foreach (var c in near)
            {
                world.Players[Me].Seen[c] = 1;
                fogPixels[c] = 255;
                Dirty(c, true, true);
            }
            FlushFog(true);
            rig.focus = home;
            rig.distance = 60;
            rig.Place();
            yield return new WaitForSeconds(2.5f);
            Shot("cloud-all");
            rig.distance = 32;
            rig.Place();
            yield return new WaitForSeconds(2f);
            Shot("cloud-near");
            if (placed[4] != null)
            {
                rig.focus = FrontPos(placed[4]);
                rig.distance = 22;
                rig.Place();
                yield return new WaitForSeconds(2f);
                Shot("cloud-storm");
            }
            if (placed[1] != null)
            {
                rig.focus = FrontPos(placed[1]);
                rig.distance = 22;
                rig.Place();
                yield return new WaitForSeconds(2f);
                Shot("cloud-light");
            }
            rig.focus = home;
            rig.distance = 40;
            rig.Place();
            // The weather sheet opens with the camera back over home, so the nearest-front line
            // describes the clouds placed around it.
            OpenSheet(SheetKind.Weather);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("cloud-card");
            yield return null;
            Debug.Log("[Ixtera] cloud test done");
            Application.Quit();
        }

        // === The screens' own button maps (-windowstest) =====================
        public static bool WindowsTest => System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-windowstest") >= 0;

        /// <summary>
        /// Work labels are updated in LateUpdate, after every Update of the frame.
        /// </summary>
        private void LateUpdate()
        {
            UpdateWorkLabels();
        }
    }
}
