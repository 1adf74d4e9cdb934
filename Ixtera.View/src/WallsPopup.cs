/*
 * Draws the popup where the player plans, builds, upgrades, rebuilds and mends the single wall
 * ring round their capital. Register ties one drawing routine to three building kinds, and
 * OpenRing opens it with cell -1. The planner's choices live in the popup's State: "rad" for the
 * radius, "turn" for the gate offset, and an "out<cell>" key set to 1 for each hill or pond the
 * player puts outside the ring. Init seeds these once from the standing ring. On each redraw, Draw
 * reads them, asks World.PlanRing for the planned ring, compares it with the standing one, and
 * sends the player's choice back as a Command through p.Do. DrawMap paints the hexes, edges and
 * gates with HexTile, Bar and one generated hex sprite, and a tap on a pinned hex flips its "out"
 * key and redraws.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Ixtera.Sim;

namespace Ixtera.View
{
    public static class WallsPopup
    {
        /// <summary>
        /// Width of the popup, passed to Popup.Open and used to place right-aligned pieces, such as
        /// the Upgrade button at W - 300.
        /// </summary>
        const float W = 1560f;
        const string WALL = "#5B4A3A";
        const string GATE = "#C99A00";
        /// <summary>
        /// Thin outline for every hex that is not pinned on the wall's line.
        /// </summary>
        static readonly Color Line = UiTheme.Hex("8B7356");

        /// <summary>
        /// Cache for HexSprite, built on the first call and kept for the life of the static class.
        /// </summary>
        static Sprite hexSprite;

        public static void Register()
        {
            // All three building kinds open the same drawing, each with the tapped cell.
            BuildingPopups.Register(World.Walls, Draw);
            BuildingPopups.Register(World.CastleWall, Draw);
            BuildingPopups.Register(World.CastleGate, Draw);
        }

        public static void OpenRing()
        {
            // With no world loaded there is nothing to show, so no popup opens.
            if (Pk.W == null) return;
            Popup.Open("Castle Walls", 180f, 92f, W, 940f, p => Draw(p, -1), -1, 640f);
        }

        /// <summary>
        /// Turns State keys such as "out27" with value 1 into the cell 27. Keys whose tail does not
        /// parse, and values other than 1, are ignored.
        /// </summary>
        static HashSet<int> Outs(Popup p)
        {
            var s = new HashSet<int>();
            foreach (var kv in p.State)
                if (kv.Value == 1 && kv.Key.StartsWith("out") && int.TryParse(kv.Key.Substring(3), out int c))
                    s.Add(c);
            return s;
        }

        /// <summary>
        /// Keys are copied into a list first, because removing from a dictionary while enumerating
        /// it throws. The radius buttons call this, since cells pinned on one radius's line do not
        /// lie on another's.
        /// </summary>
        static void ClearOuts(Popup p)
        {
            var keys = new List<string>();
            foreach (var key in p.State.Keys) if (key.StartsWith("out")) keys.Add(key);
            foreach (var k in keys) p.State.Remove(k);
        }

        /// <summary>
        /// The "rad" key marks that seeding is done, so this runs once per popup and later redraws
        /// keep the player's edits. Without a ring it falls back to radius 2, turn 0 and no pins.
        /// </summary>
        static void Init(Popup p, World w, WallRing ring)
        {
            if (p.State.ContainsKey("rad")) return;
            p.State["rad"] = ring != null ? ring.Radius : 2;
            p.State["turn"] = ring != null ? ring.GateOffset : 0;
            if (ring == null) return;
            var inside = new HashSet<int>(ring.Inside);
            // the ones the old ring cut off, so the rebuild remembers the player's keeps
            foreach (int c in w.PlanRing(Pk.Me, ring.Radius, null).Blocked)
                if (!inside.Contains(c)) p.State["out" + c] = 1;
        }

        /// <summary>
        /// An order-sensitive comparison: the same cells in another order count as different land.
        /// Two empty lists are equal.
        /// </summary>
        static bool SameLand(List<int> a, List<int> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Remainder that is never negative: Mod(-1, 12) = ((-1 % 12) + 12) % 12 = 11. It returns 0
        /// when n is 0 or less, so an empty edge list never divides by zero.
        /// </summary>
        static int Mod(int a, int n) => n <= 0 ? 0 : ((a % n) + n) % n;

        /// <summary>cell &lt; 0 opens the ring on its own, not from one of its buildings.</summary>
        static void Draw(Popup p, int cell)
        {
            // Every redraw rebuilds the whole view from the world and the popup's State, so
            // nothing drawn here carries over between redraws.
            var w = Pk.W;
            var box = p.Box;
            int pid = Pk.Me;
            var r = w.RealmOf(pid);
            // A player with no realm gets an empty popup.
            if (r == null) return;
            WallRing ring = w.RingOf(pid);
            // Init must run before the Get calls below. Otherwise the first draw would show the
            // default radius 2 rather than the standing ring.
            Init(p, w, ring);
            bool built = ring != null;
            // "going" means work on the ring is still running; it stays true until the world clock
            // passes ReadyMs.
            bool going = built && w.TimeMs < ring.ReadyMs;
            // With nothing built the level counts as 1, so the guide and the stats table show Lv.1
            // values.
            int level = built ? ring.Level : 1;
            p.SetTitle(built ? $"Castle Walls Lv.{ring.Level}" : "Castle Walls");

            // These defaults match the ones Init writes, so a missing key reads the same as a
            // fresh plan.
            int rad = p.Get("rad", 2);
            int turn = p.Get("turn", 0);
            var outs = Outs(p);
            var plan = w.PlanRing(pid, rad, outs);
            // pn is the planned edge count. The change test below compares gate turns modulo each
            // ring's own edge count, so turn 13 on a 12-edge plan equals a standing offset of 1.
            int pn = plan.Edges.Count;

            // the ring the screen shows: the planner moved a radius or a keep seat while the walls still stand
            bool change = !built || rad != ring.Radius || !SameLand(plan.Inside, ring.Inside)
                || Mod(turn, pn) != Mod(ring.GateOffset, ring.Edges.Count);

            // ---- head ----
            Pk.Img(box, "gen:shield", 44, 22, 96, 96);
            Pk.Text(box, built ? $"Lv.{ring.Level}" : "Not built", 160, 24, 200, 64, built ? 46 : 34,
                    Pk.Blue, TextAlignmentOptions.Left, bold: built);
            // the walls' rules, what every level costs and what it does, at hand
            Pk.IconButton(box, "Button_01_Blue", "info", 340, 28, 56, 56, () => Guide(p, level), "Walls guide: every level");
            // The stock row shows only wood and stone; Afford still checks every resource in a
            // cost.
            var stock = Gui.TopLeft(Ui.Rect(box, "Have"), 1040, 30, 340, 56);
            Ui.HStack(stock, 10, 0, TextAnchor.MiddleRight);
            stock.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;  // the two amounts read as one pair
            foreach (int res in new[] { Res.Wood, Res.Stone })
            {
                Ui.Size(Gui.Picture(stock, WorldView.CostIconOf(res), 40), 40, 40);
                var amt = Gui.Text(stock, r.Amount(res).ToString("N0"), 32, Pk.Ink);
                amt.textWrappingMode = TextWrappingModes.NoWrap;
                // With wrapping off, each amount gets its preferred width plus 12 of padding, so
                // large numbers are not cut or broken.
                Ui.Size(amt, amt.preferredWidth + 12f, 56);
            }
            // The status checks run in order: not built, then going up, then closed or open. A
            // ring under work shows "going up" whatever its breaks.
            string sub = !built ? "not built yet" : going ? Pk.B(Pk.C("#2F6FD0", "going up"))
                : ring.Closed ? Pk.B(Pk.C("#2E8B2E", "closed")) : Pk.B(Pk.C("#C83A3A", $"OPEN: {ring.Broken.Count} broken"));
            Pk.Text(box, Pk.C("#2F6FD0", "Your walls") + "  ·  one ring round the capital  ·  built whole, mended by the edge  ·  " + sub,
                    160, 84, W - 260, 36, 24, Pk.Soft);
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 40, 130, W - 80, 92);

            // the next level in words: what it gives, what it costs, what stands in the way
            if (!built)
                Pk.Text(box, "<b>Build a ring first</b>  ·  choose its size and gates on the right", 66, 156, W - 460, 40, 28);
            else if (ring.Level < World.RingTop)
            {
                // GateHp is indexed from zero for Lv.1, hence to - 1. Going from Lv.3 to Lv.4
                // reads GateHp[3], and the wall figure is that times WallTimes.
                int to = ring.Level + 1;
                int seeds = ring.Edges.Count;
                int gt = World.GateHp[to - 1];
                Pk.Text(box, $"<b>Next: Lv.{to}</b>  ·  gate {gt} blows  ·  wall {gt * World.WallTimes}  ·  {World.ArchersAt(to)} archers  ·  {World.GuardsAt(to)} guards a gate",
                        66, 140, W - 460, 38, 27);
                // The upgrade is priced over every edge of the standing ring at the target level.
                // RingSeconds gives seconds, so it is multiplied by 1000 for Pk.Cost.
                int[] full = w.RingCost(pid, seeds, to);
                Pk.Text(box, $"<b>All {seeds} edges:</b>", 66, 178, 170, 34, 23);
                Pk.Cost(box, full, 236, 178, 34, 23, r, w.RingSeconds(pid, seeds, to) * 1000L);
                // The first failing reason wins, in the order busy, broken, hall too low, then
                // short of a resource; null means the upgrade may go ahead. The hall message asks
                // for level to - 5, so Lv.8 asks for hall level 3.
                string bBlock = going ? "The builders are busy on the walls" : !ring.Closed ? "Mend the broken wall first"
                    : to > World.AltarLevelCap(r.HallLevel) ? $"Upgrade the Village Hall to level {to - 5} first" : Afford(r, full);
                // The button turns gray and disabled when blocked, and the reason is passed along
                // so the gray button can show it.
                Pk.Button(box, bBlock == null ? "Button_02_Green" : "Button_02_Gray", "Upgrade", W - 300, 142, 240, 70,
                          () => p.Do(new Command { Kind = CommandKind.WallRingUp }, $"The walls going up to Lv.{to}"), bBlock != null, bBlock, bBlock, 0f);
            }
            else Pk.Text(box, "<b>Top level</b>", 66, 156, W - 560, 40, 28);

            // ---- the map ----
            DrawMap(p, w, ring, plan, change, turn, 40, 236, 700, 680);

            // ---- the knobs ----
            float rx = 770, rw = W - rx - 40;
            // The right-hand column starts at x 770 and stretches to 40 short of the popup's edge.
            Pk.Text(box, built ? "Change the ring" : "Plan the ring", rx, 236, 400, 40, 30);

            // radius: one hex at a time, the pinned hills and ponds start over
            Pk.Text(box, "Radius", rx, 286, 120, 50, 26);
            // The minus button clears the pins before changing the radius and never goes below 1.
            Pk.Button(box, "Button_Minus", "", rx + 120, 288, 48, 48, () => { ClearOuts(p); p.Set("rad", Mathf.Max(1, rad - 1)); },
                      rad <= 1, "The smallest ring is radius 1");
            // The radius turns red when the planner's reason says some land isn't the player's.
            Pk.Text(box, rad.ToString(), rx + 172, 284, 60, 56, 36,
                    plan.Why != null && plan.Why.Contains("isn't yours") ? Pk.Red : Pk.Blue, TextAlignmentOptions.Center, bold: true);
            Pk.Button(box, "Button_Plus", "", rx + 236, 288, 48, 48, () => { ClearOuts(p); p.Set("rad", Mathf.Min(World.MaxRingRadius, rad + 1)); },
                      rad >= World.MaxRingRadius, "The widest ring is radius 6");
            // Counts holdable cells inside the plan that another player, or nobody, holds. These
            // are the plots that keep the ring from being built.
            int foreign = 0;
            foreach (int c in plan.Inside) if (w.Map.Holdable(c) && w.Owner[c] != pid) foreign++;
            Pk.Text(box, $"{pn} edges  ·  {plan.Inside.Count} plots inside"
                    + (foreign > 0 ? "  ·  " + Pk.C("#C83A3A", $"{foreign} not yours") : ""),
                    rx + 300, 286, rw - 300, 50, 21);

            // gates: the count is fixed, they only turn
            Pk.Text(box, "Gates", rx, 346, 120, 50, 26);
            // Turning wraps within the plan's edge count: from turn 0 on 18 edges, Prev gives 17.
            // The Max(1, pn) keeps Mod from returning 0 for every turn when there are no edges.
            Pk.Button(box, "ArrowButton_01_Prev", "", rx + 120, 348, 48, 48,
                      () => p.Set("turn", Mod(turn - 1, Mathf.Max(1, pn))), tip: "Turn the gates");
            Pk.Text(box, "turn", rx + 172, 344, 60, 56, 22, Pk.Ink, TextAlignmentOptions.Center);
            Pk.Button(box, "ArrowButton_01_Next", "", rx + 236, 348, 48, 48,
                      () => p.Set("turn", Mod(turn + 1, Mathf.Max(1, pn))), tip: "Turn the gates");
            // Splits the hills and ponds on the planned line into those kept inside and those
            // pinned outside.
            int nin = 0, nout = 0;
            foreach (int c in plan.Blocked) { if (outs.Contains(c)) nout++; else nin++; }
            Pk.Text(box, plan.Blocked.Count > 0
                    ? $"<b>{plan.Blocked.Count}</b> hill/pond on the line: {Pk.C("#2E8B2E", $"{nin} in")}, {Pk.C("#C25A1C", $"{nout} out")}  ·  tap on map"
                    : "4 gates, evenly spaced  ·  no hill or pond on this line",
                    rx + 300, 346, rw - 300, 50, 20, Pk.Soft);

            // rebuilding melts down the old ring: half its price back
            int[] cost = w.RingCost(pid, pn, 1);
            // A rebuild refunds half the old ring's price per resource, floored at 0. A new wood
            // cost of 600 against an old ring priced at 900 gives 600 - 450 = 150; integer halving
            // drops an odd unit.
            if (built)
            {
                int[] old = w.RingCost(pid, ring.Edges.Count, ring.Level);
                for (int i = 0; i < cost.Length && i < old.Length; i++) cost[i] = Mathf.Max(0, cost[i] - old[i] / 2);
            }
            // Reasons are checked in order: the planner's own reason capitalized, then no change
            // from the standing ring, then busy builders, then affordability.
            string block = plan.Why != null ? Cap(plan.Why)
                : !change ? "The ring is already like this"
                : going ? "The builders are busy on the walls"
                : Afford(r, cost);
            Pk.Text(box, (built ? "Rebuild" : "Build") + " at Lv.1:", rx, 406, 190, 50, 23);
            Pk.Cost(box, cost, rx + 180, 414, 34, 23, r, w.RingSeconds(pid, pn, 1) * 1000L);
            // the pinned hills and ponds travel as a list in the command's string
            int gateTurn = Mod(turn, pn);
            // Pinned cells are joined with commas, so cells 14 and 27 travel as "14,27". gateTurn
            // is normalized when the popup is drawn, so the command carries an offset inside the
            // edge count.
            string outsList = string.Join(",", outs);
            // The command's A carries the radius, B the gate offset and S the pinned cells.
            Pk.Button(box, block == null ? "Button_02_Green" : "Button_02_Gray", built ? "Rebuild" : "Build ring", rx + rw - 260, 400, 260, 64,
                      () => p.Do(new Command { Kind = CommandKind.WallRing, A = rad, B = gateTurn, S = outsList },
                                 built ? $"A new ring of radius {rad} going up: the old one came down, half its price back"
                                       : $"Building a ring of radius {rad}: {pn} edges"),
                      block != null, block, block, 28);
            if (built) Pk.Text(box, "the old ring comes down, half its price back", rx, 446, rw - 280, 30, 18, Pk.Soft);

            // ---- the walls themselves ----
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", rx, 482, rw, 236);
            // An open ring shows no archers or guards in the table below.
            bool open = built && !ring.Closed;
            // the first gate and the first edge that is no gate stand for all the others
            int gHp, wHp, arch, guard;
            // For a standing ring, the figures come from the world for its first gate and its
            // first edge that is not a gate.
            if (built)
            {
                int gateEdge = ring.Gates.Count > 0 ? ring.Gates[0] : 0;
                int wallEdge = 0;
                while (wallEdge < ring.Edges.Count && ring.IsGate(wallEdge)) wallEdge++;
                gHp = w.WallHp(ring, gateEdge);
                // If every edge were a gate, wallEdge would run past the end, so it is clamped to
                // the last edge, or to 0 when there are no edges.
                wHp = w.WallHp(ring, Mathf.Min(wallEdge, Mathf.Max(0, ring.Edges.Count - 1)));
                arch = w.WallArchers(ring);
                guard = w.GateGuards(ring, gateEdge);
            }
            else
            {
                // With no ring, the table shows the Lv.1 figures straight from World's tables.
                gHp = World.GateHp[0];
                wHp = gHp * World.WallTimes;
                arch = World.ArchersAt(1);
                guard = World.GuardsAt(1);
            }
            // the archers' own level, 1 to 3 across the twenty levels of the walls
            int archLv = 1 + (Mathf.Max(1, Mathf.Min(World.RingTop, level)) - 1) * 2 / 19;
            // Using archLv from the line above, integer division gives archer Lv.1 for walls 1 to
            // 10, Lv.2 for 11 to 19, and Lv.3 only at 20: 1 + 19 * 2 / 19 = 3.
            var rows = new[]
            {
                ("Gate", $"{gHp} blows", "a soldier's blow is 1, a machine's 3"),
                ("Wall (each edge)", $"{wHp} blows", open ? Pk.C("#C83A3A", "open ring: a tenth until mended") : "5 x a gate"),
                ("Archers on the wall", open ? Pk.C("#C83A3A", "none") : $"{arch} (Lv.{archLv})",
                 "they come back 3 minutes after falling"),
                ("Guards at each gate", open ? Pk.C("#C83A3A", "none") : $"{guard}", "of your era"),
                ("Your armies inside", "march 4 x as fast", "only on a closed ring"),
            };
            Pk.Text(box, built ? $"The walls at Lv.{level}" : "Once built (Lv.1)", rx + 20, 488, 400, 40, 24, Pk.Orange);
            // Each row is 37 apart from y 528, with three columns: label, bold value and a soft
            // note.
            for (int i = 0; i < rows.Length; i++)
            {
                Pk.Text(box, rows[i].Item1, rx + 20, 528 + i * 37, 260, 34, 21);
                Pk.Text(box, Pk.B(rows[i].Item2), rx + 280, 528 + i * 37, 200, 34, 21, Pk.Green);
                Pk.Text(box, rows[i].Item3, rx + 480, 528 + i * 37, rw - 500, 34, 18, Pk.Soft);
            }
            // Mending prices only the broken edges at the ring's current level, with a fixed 3000
            // ms shown as its time.
            if (open)
            {
                int nb = ring.Broken.Count;
                int[] fix = w.RingCost(pid, nb, ring.Level);
                string fblock = going ? "The builders are busy on the walls" : Afford(r, fix);
                // The plural "s" is added only for more than one broken edge.
                Pk.Text(box, Pk.C("#C83A3A", Pk.B(nb + " edge" + (nb > 1 ? "s" : "") + " broken")) + "  ·  mend:", rx, 734, 270, 50, 22);
                Pk.Cost(box, fix, rx + 262, 742, 34, 22, r, 3000L);
                Pk.Button(box, fblock == null ? "Button_02_Orange" : "Button_02_Gray", "Mend", rx + rw - 200, 734, 200, 56,
                          () => p.Do(new Command { Kind = CommandKind.WallRingMend }, "The walls are mended: the ring is closed again"),
                          fblock != null, fblock, fblock, 26);
            }
            else Pk.Text(box, built ? Pk.C("#2E8B2E", "Nothing broken: the ring is closed") : Pk.C("#8B5C45", "A broken edge opens the ring until it is mended"),
                         rx, 734, rw, 50, 22);

            // ---- work on it ----
            Pk.Text(box, "On the walls", rx, 800, 300, 40, 26);
            if (going)
            {
                // The total is at least the time left and at least 1 ms, so the fraction stays
                // within 0 to 1 and never divides by zero. With 30 s left of 60 s, the bar shows
                // 0.5.
                long left = ring.ReadyMs - w.TimeMs;
                long total = System.Math.Max(left, System.Math.Max(1L, w.RingSeconds(pid, ring.Edges.Count, ring.Level) * 1000L));
                // At Lv.1 or below the work is the first build or a rebuild; above it, the work is
                // an upgrade.
                string what = ring.Level <= 1 ? $"Building the ring (radius {ring.Radius}, {ring.Edges.Count} edges)"
                                              : $"Raising the walls to Lv.{ring.Level}";
                Pk.Text(box, what, rx, 840, rw - 80, 34, 22, Pk.Blue);
                Pk.Bar(box, "Slider_01_Green", rx, 878, 420, 32, 1f - Mathf.Clamp01((float)left / total), Pk.Clock(left));
            }
            else Pk.Text(box, "No work on the walls", rx, 840, rw, 34, 22, Pk.Soft);
        }

        /// <summary>
        /// Upper-cases only the first character and passes null or empty strings through.
        /// </summary>
        static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// Checks resources in index order and reports only the first one that is short. Having 200
        /// stone against a cost of 500 gives "Needs 300 more stone". It returns null when
        /// everything is covered, and indexes past the cost's length are skipped.
        /// </summary>
        static string Afford(Realm r, int[] cost)
        {
            for (int k = 0; k < Res.Count && k < cost.Length; k++)
                if (r.Amount(k) < cost[k]) return $"Needs {cost[k] - r.Amount(k):N0} more {Res.Names[k].ToLowerInvariant()}";
            return null;
        }

        /// <summary>The ring on its hexes: each wall edge a bar on its shared side, the gates lit, the hills and ponds
        /// on the line marked in or out, a tap turning them over.</summary>
        static void DrawMap(Popup p, World w, WallRing ring, World.RingPlan plan, bool showPlan, int turn,
                            float x0, float y0, float mw, float mh)
        {
            var box = p.Box;
            int pid = Pk.Me;
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", x0, y0, mw, mh);

            // A negative capital means there is no centre to draw round, so only a note appears.
            int home = w.Players[pid].Capital;
            if (home < 0) { Pk.Text(box, "No capital", x0 + 16, y0 + 8, mw - 32, 34, 22, Pk.Soft); return; }

            // When showPlan is false, a ring always exists, because Draw sets the flag to true
            // whenever nothing is built.
            int rad = showPlan ? plan.Radius : ring.Radius;
            var insideSet = new HashSet<int>(showPlan ? plan.Inside : ring.Inside);
            var listedEdges = showPlan ? plan.Edges : ring.Edges;
            // A plan's gates come from its edge count and the turn; a standing ring keeps its own
            // list. Both hold edge indexes into listedEdges.
            var gateSet = showPlan ? World.GatesFor(listedEdges.Count, turn) : ring.Gates;
            // Blocked cells always come from the plan, even while the map shows the standing ring.
            var blockedSet = new HashSet<int>(plan.Blocked);
            var outSet = Outs(p);

            // The view reaches one hex beyond the larger of the shown and standing radii, so both
            // rings fit.
            int span = Mathf.Max(rad, ring != null ? ring.Radius : rad) + 1;
            // A pointy-top hex is √3·s wide, and rows sit 1.5·s apart. The size is the smaller fit
            // of 2·span+1 hexes across and 3·span+2 half-sizes down. With span 3 in 700 by 680,
            // that gives min(660/12.12, 620/11), about 54.5.
            float s = Mathf.Min((mw - 40) / (Mathf.Sqrt(3f) * (2 * span + 1)), (mh - 60) / (3f * span + 2));
            var map = Gui.TopLeft(Ui.Rect(box, "Map"), x0, y0, mw, mh);
            // The centre is nudged 10 down to leave room for the title line.
            float cx = mw / 2, cy = mh / 2 + 10;
            Hex c0 = w.Map.HexOf(home);

            // Axial to pixel, relative to the capital: x = s√3(q + r/2), y = 1.5·s·r. y grows
            // downward, matching the top-left placement.
            System.Func<Hex, Vector2> at = c =>
            {
                Hex d = c - c0;
                return new Vector2(cx + s * Mathf.Sqrt(3f) * (d.Q + d.R * 0.5f), cy + s * 1.5f * d.R);
            };

            // the map's key: a swatch and its word, one after another along the bottom
            float kx = 16, ky = mh - 40;
            // Each key entry moves kx past its swatch, its text (capped at 140 wide) and a 16 gap.
            System.Action<string, string, bool> key = (hex, words, bar) =>
            {
                if (bar) Gui.TopLeft(Gui.Block(map, UiTheme.Hex(hex), "Key").rectTransform, kx, ky + 13, 24, 6);
                else Gui.TopLeft(Gui.Block(map, UiTheme.Hex(hex), "Key").rectTransform, kx, ky + 6, 20, 20);
                var t = Pk.Text(map, words, kx + 28, ky, 140, 32, 18, Pk.Soft);
                kx += 28 + Mathf.Min(140, t.preferredWidth) + 16;
            };

            // the ground: every hex near the capital, by who holds it and whether it lies inside
            var near = new List<int>();
            // Around fills near with every cell within span of the capital.
            w.Map.Around(home, span, near);
            foreach (int c in near)
            {
                int dist = w.Map.Distance(c, home);
                bool mine = w.Owner[c] == pid;
                bool inside = insideSet.Contains(c);
                bool land = w.Map.Holdable(c);
                // Colour choice: ground that cannot be held, other than the capital, is blue for
                // water and brown otherwise; the capital is gold; inside cells are green if held
                // by the player and pink if not; outside cells use paler versions of the same.
                int t = w.Map.Type[c];
                bool water = t == Land.Sea || t == Land.Lake;
                string hex = !land && dist > 0 ? (water ? "7FB8E6" : "B59A78")
                           : dist == 0 ? "E8B84A" : inside ? (mine ? "A9CF7A" : "E79A8A") : (mine ? "CFE0B0" : "D9CBB3");
                Vector2 pos = at(w.Map.HexOf(c));
                bool pinned = blockedSet.Contains(c);
                bool keep = outSet.Contains(c);
                // A pinned cell's outline is orange when it is out and green when it is in.
                Color edge = pinned ? (keep ? Pk.Orange : Pk.Green) : Line;

                // Pinned cells get a thick 4 outline. Holdable land outside the ring is faded to
                // 0.75.
                var hexTile = HexTile(map, pos.x, pos.y, s, UiTheme.Hex(hex), edge, pinned ? 4f : 1.2f, inside || !land ? 1f : 0.75f);
                string what = !land ? (water ? "Water" : Land.Name(t)) : dist == 0 ? "Your capital" : mine ? "Your plot" : w.Owner[c] >= 0 ? "Someone else's plot" : "A free plot";
                if (pinned)
                {
                    int cell = c;
                    Pk.Text(map, keep ? "OUT" : "IN", pos.x - s, pos.y + s * 0.15f, 2f * s, s * 0.6f, Mathf.Max(12, s * 0.42f),
                            Color.white, TextAlignmentOptions.Center, false, true);
                    // A tap removes or adds the cell's "out" key, then redraws so the plan is
                    // recomputed with the new pins.
                    void flip() { if (keep) p.State.Remove("out" + cell); else p.State["out" + cell] = 1; p.Redraw(); }
                    Pk.Tap(hexTile, flip);
                    Pk.Tip(hexTile, (water ? "Water" : "A hill") + " on the wall's line: " + (keep ? "outside (the wall goes round its inside)" : "inside (the wall goes round its outside)") + "  ·  tap to change");
                }
                else Pk.Tip(hexTile, what + (inside ? "  ·  inside the ring" : ""));
            }

            // the edges: one bar between the two hexes
            for (int i = 0; i < listedEdges.Count; i++)
            {
                // Each edge pairs a cell a with one of its six sides b. The bar runs between
                // corners b and b+1 of that cell.
                var (a, b) = listedEdges[i];
                Vector2 ca = at(w.Map.HexOf(a));
                Vector2 ha = Corner(ca, s, b), hb = Corner(ca, s, (b + 1) % 6);
                bool gate = gateSet.Contains(i);
                // Breaks are marked only on the standing ring; a plan has none.
                bool bad = !showPlan && ring.Broken.Contains(i);
                Color wallc = bad ? Pk.Red : gate ? UiTheme.Hex("F2B92A") : UiTheme.Hex("5B4A3A");
                // Gates are drawn thicker than walls, at 9 against 6.
                float th = gate ? 9 : 6;
                if (showPlan)
                {
                    // the proposed ring: dashed and a little see-through
                    wallc.a = 0.8f;
                    // The dashes are two segments, from 5% to 45% and from 55% to 95% of the side,
                    // leaving a gap in the middle and at both corners.
                    Bar(map, Vector2.Lerp(ha, hb, 0.05f), Vector2.Lerp(ha, hb, 0.45f), th, wallc);
                    Bar(map, Vector2.Lerp(ha, hb, 0.55f), Vector2.Lerp(ha, hb, 0.95f), th, wallc);
                }
                else
                {
                    Bar(map, ha, hb, th, wallc);
                    if (gate)
                    {
                        Vector2 gp = (ha + hb) / 2f;
                        // The gate marker is a small hex at the side's midpoint. Its raycast is
                        // off so taps reach the tile beneath.
                        HexTile(map, gp.x, gp.y, 7, UiTheme.Hex("FFF3D6"), UiTheme.Hex("C99A00"), 2, 1f).GetComponent<Image>().raycastTarget = false;
                    }
                    if (bad)
                    {
                        Vector2 gp = (ha + hb) / 2f;
                        Pk.Text(map, "X", gp.x - 12, gp.y - 12, 24, 24, 20, Pk.Red, TextAlignmentOptions.Center, false, true);
                    }
                }
            }

            Vector2 hp = at(c0);
            // The castle icon covers the capital's hex at 1.8 times the hex size.
            Pk.Img(map, "gen:castle", hp.x - s * 0.9f, hp.y - s * 0.9f, s * 1.8f, s * 1.8f);

            // The key entries are laid left to right in this order along the bottom of the map.
            key("5B4A3A", "wall", true); key("F2B92A", "gate", true); key("C83A3A", "broken", true);
            key("A9CF7A", "yours", false); key("E79A8A", "not yours", false); key("B59A78", "hill", false); key("7FB8E6", "water", false);

            // what the map shows, in words
            string rt = showPlan ? $"{(ring == null ? "Plan" : "New plan (dashed)")}: radius {rad}  ·  {listedEdges.Count} edges"
                : $"Radius {rad}  ·  {listedEdges.Count} edges  ·  4 gates" + (w.TimeMs < ring.ReadyMs ? "  ·  being built" : "");
            // The title reads "Plan" with no ring, "New plan (dashed)" for a change, and the
            // standing ring's figures otherwise.
            Pk.Text(map, rt, 16, 8, mw - 32, 34, 22);
        }

        static Vector2 Corner(Vector2 c, float s, int i)
        {
            // Corner i sits at 60i − 30 degrees, so corner 0 is at −30° and corner 1 at +30°; in
            // this downward y, that is upper right, then lower right.
            float a = Mathf.Deg2Rad * (60 * i - 30);
            return new Vector2(c.x + s * Mathf.Cos(a), c.y + s * Mathf.Sin(a));
        }

        /// <summary>A flat bar from a to b, thick across.</summary>
        internal static RectTransform Bar(Transform parent, Vector2 a, Vector2 b, float thick, Color col)
        {
            // The bar is anchored top-left, like the map, so y is negated when placed. It is
            // stretched 0.6 of its thickness past its length so neighbouring bars overlap at the
            // corners, and the rotation is negated to match the flipped y.
            var rt = Ui.Rect(parent, "Bar");
            Vector2 d = b - a;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(d.magnitude + thick * 0.6f, thick);
            Vector2 mid = (a + b) / 2;
            rt.anchoredPosition = new Vector2(mid.x, -mid.y);
            rt.localRotation = Quaternion.Euler(0, 0, -Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            var img = rt.gameObject.AddComponent<Image>();
            img.color = col;
            img.raycastTarget = false;
            return rt;
        }

        /// <summary>A white pointy-top hex with a soft edge, made once and shared by every tile.</summary>
        internal static Sprite HexSprite()
        {
            // The sprite is built on the first call; every later call returns the cached one.
            if (hexSprite != null) return hexSprite;
            const int n = 64;
            const float mid = 31.5f;
            const float half = 31f;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = Mathf.Abs(x - mid), dy = Mathf.Abs(y - mid);
                    // d is the pointy-top hex distance from the centre. On the vertical axis, dy
                    // 30 gives alpha 1, dy 31 gives 0.5 and dy 32 gives 0, a one-pixel soft rim.
                    float d = Mathf.Max(dx / (Mathf.Sqrt(3f) / 2f), dy + dx / Mathf.Sqrt(3f));
                    float a = Mathf.Clamp01(half - d + 0.5f);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            t.SetPixels32(px); t.Apply();
            hexSprite = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
            return hexSprite;
        }

        /// <summary>A pointy-top hex tile: the edge colour behind, the fill inset by edgeW, both faded by alpha.</summary>
        internal static RectTransform HexTile(Transform parent, float cx, float cy, float s, Color fill, Color edge, float edgeW, float alpha)
        {
            // The outer tile is a 2s square centred on (cx, cy). The hit threshold of 0.5 limits
            // taps to the hex's shape rather than its square.
            var outer = Gui.TopLeft(Ui.Rect(parent, "Plot"), cx - s, cy - s, 2 * s, 2 * s);
            var img = outer.gameObject.AddComponent<Image>();
            img.sprite = HexSprite();
            img.color = new Color(edge.r, edge.g, edge.b, edge.a * alpha);
            img.alphaHitTestMinimumThreshold = 0.5f;
            // The fill is inset by edgeW but never below 1: s 54 with an edge of 4 leaves an inner
            // size of 50.
            float inner = Mathf.Max(1, s - edgeW);
            var fillImg = Gui.TopLeft(Ui.Rect(outer, "Fill"), s - inner, s - inner, 2 * inner, 2 * inner).gameObject.AddComponent<Image>();
            fillImg.sprite = HexSprite();
            fillImg.color = new Color(fill.r, fill.g, fill.b, fill.a * alpha);
            fillImg.raycastTarget = false;
            return outer;
        }

        static void Guide(Popup p, int level)
        {
            // The guide quotes levels 1, 10 and 20, read from GateHp[0], [9] and [19] and from the
            // archer and guard tables.
            p.Modal(1100, 600, 220, "Castle Walls · Guide", box =>
            {
                Pk.Img(box, "gen:shield", 44, 50, 110, 110);
                Pk.Text(box, $"{Pk.C("#2F6FD0", "Levels 1 to 20")}  ·  yours Lv.{level}  ·  at most 5 above the Village Hall",
                        176, 56, 880, 40, 26, Pk.Soft);
                Pk.Text(box,
                    "One ring round your capital, radius 1 to 6, built whole once every plot inside is yours. Four evenly spaced gates you turn. " +
                    $"Each edge costs {World.EdgeCost[1]} wood and {World.EdgeCost[2]} stone times the level, and 3 s times the level.\n" +
                    "A closed ring's wall is 5 x a gate, with archers on top and guards at each gate, and your armies march 4 x as fast inside. " +
                    "A broken edge opens the ring (its walls at a tenth, no archers or guards) until it is mended.\n\n" +
                    $"Lv.1: gate {World.GateHp[0]}, {World.ArchersAt(1)} archers, {World.GuardsAt(1)} guards  ·  " +
                    $"Lv.10: gate {World.GateHp[9]}, {World.ArchersAt(10)} archers, {World.GuardsAt(10)} guards  ·  " +
                    $"Lv.20: gate {World.GateHp[19]}, {World.ArchersAt(20)} archers, {World.GuardsAt(20)} guards",
                    176, 104, 880, 440, 23, Pk.Ink, TextAlignmentOptions.TopLeft, true);
            });
        }
    }
}
