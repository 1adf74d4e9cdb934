/*
 * Turns world state into drawn buildings and ring walls, and runs scripted screenshot tests.
 * WatchEras and WatchRings compare the world against cached values (shownEras, ringVersionSeen,
 * ringsReadySeen, ringEdges, ringCellsDrawn) and pass changed cells to Dirty. PlaceEraBuilding and
 * PlaceRingEdges then add instance matrices to a chunk's Big dictionary, keyed by render piece.
 * EraLook is a fixed table of models for eras 4 and 5. The test coroutines write world state
 * directly, open panels, take shots and quit. The building-window methods pick a panel section by
 * building type and send player choices through WorldSession.Do.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using PawnDef = Ixtera.Sim.PawnDef;
using WorldArmy = Ixtera.Sim.WorldArmy;
using Ixtera.Sim;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>Re-draws a realm's buildings when its era changes.</summary>
        void WatchEras()
        {
            // With no buildings array there is nothing era-dependent to redraw, so shownEras is
            // left as it is.
            if (world.Buildings == null) return;
            // The cache is resized whenever the realm count differs, whether realms were added or
            // removed.
            if (shownEras.Length != world.Realms.Count)
            {
                var grown = new int[world.Realms.Count];
                // Known realms keep their last shown era, so a pending change still triggers a
                // redraw. New realms start at their current era, so appearing alone does not
                // redraw them. Example: with 2 cached and 3 realms, entries 0 and 1 are copied and
                // entry 2 becomes EraOf(2).
                for (int r = 0; r < grown.Length; r++) grown[r] = r < shownEras.Length ? shownEras[r] : world.EraOf(r);
                shownEras = grown;
            }
            for (int r = 0; r < shownEras.Length; r++)
            {
                int era = world.EraOf(r);
                if (era == shownEras[r]) continue;
                // The cache is updated before dirtying, so the next call does not redraw the same
                // realm again.
                shownEras[r] = era;
                // Every cell is scanned for each realm whose era changed. Only cells that realm
                // owns and that hold a non-empty building (Type not 0) are dirtied.
                for (int c = 0; c < world.Owner.Length; c++)
                    if (world.Owner[c] == r && world.Buildings[c].Type != 0) Dirty(c, false, true);
            }
        }

        /// <summary>The era's building for one plot, and a flag of the owner's kit on a capital or a
        /// great building. Returns whether this plot is drawn.</summary>
        bool PlaceEraBuilding(Chunk ch, int cell, string kit)
        {
            // Without a prop catalog or buildings, the plot reports that it is not drawn here.
            if (catalog == null || world.Buildings == null) return false;
            Building b = world.Buildings[cell];
            // Type 0 is treated as an empty plot.
            if (b.Type == 0) return false;
            if (!world.Ready(cell))
                return false;
            // The look follows the era of the plot's owner. Types with no entry for that era get
            // null and return false.
            EraPart[] parts = EraLook(b.Type, b.Level, world.EraOf(world.Owner[cell]));
            if (parts == null) return false;
            // Picks one of six turns 60 degrees apart, offset by 30. For example, Hash(cell, 3) %
            // 6 == 4 gives 30 + 240 = 270 degrees. The turn depends only on the cell and the
            // constant 3.
            float yaw = 30f + (Hash(cell, 3) % 6) * 60f;
            // Parts are placed relative to the plot centre, raised to the terrain height.
            Vector3 at = Pos(cell) + Vector3.up * Height(cell);
            bool any = false;
            float top = 0f;
            foreach (EraPart part in parts)
            {
                PropLibrary.Prop prop = catalog.Get(part.Model);
                if (prop == null || prop.materials == null) continue;
                // The longest horizontal side of the model's bounds, floored at 0.01 so flat or
                // empty bounds can't divide by zero.
                float longest = Mathf.Max(0.01f, Mathf.Max(prop.bounds.size.x, prop.bounds.size.z));
                // Scales the model so its longest side spans Fit times half a plot. Example: Fit
                // 0.85, PlotWidth 2, longest 4 gives k = 0.85 * 2 / 4 * 0.5 = 0.2125, and the side
                // becomes 4 * 0.2125 = 0.85.
                float k = part.Fit * PlotWidth / longest * 0.5f;
                Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
                // Read right to left: the translate puts the bounds' x/z centre at the origin and
                // its bottom at y = 0. Then it scales by k, turns by plot yaw plus part yaw, and
                // moves to the part's offset. That offset is in plot widths and turned with the
                // plot, so multi-part looks keep their layout at every yaw.
                Matrix4x4 m = Matrix4x4.TRS(at + turn * part.At * PlotWidth, turn * Quaternion.Euler(0f, part.Yaw, 0f), Vector3.one * k)
                              * Matrix4x4.Translate(new Vector3(-prop.bounds.center.x, -prop.bounds.min.y, -prop.bounds.center.z));
                // meshes, submeshes, materials and local are read as parallel arrays with one
                // index j per mesh part.
                for (int j = 0; j < prop.meshes.Length; j++)
                {
                    int piece = PieceOf(prop.meshes[j], prop.submeshes[j], WorldMat(prop.materials[j]));
                    // The instance list for each render piece is created on first use and shared
                    // by every plot in the chunk.
                    if (!ch.Big.TryGetValue(piece, out var list)) ch.Big[piece] = list = new List<Matrix4x4>();
                    // prop.local[j] is applied first, so each mesh keeps its own placement inside
                    // the prop.
                    list.Add(m * prop.local[j]);
                }
                any = true;
                // Tracks the highest point over all parts. Example: a part at At.y 0.1 with
                // PlotWidth 2, bounds height 3 and k 0.2 reaches 0.2 + 0.6 = 0.8.
                top = Mathf.Max(top, part.At.y * PlotWidth + prop.bounds.size.y * k);
            }
            // If every part's model was missing from the catalog, the plot is not drawn and
            // buildingTop is left unchanged.
            if (!any) return false;
            buildingTop[cell] = top;        // how tall the era building stands
            // a capital or a great building flies the owner's flag
            var def = World.DefOf(b.Type);
            // The flag sits at a fixed offset from the plot centre with yaw 0, so it does not turn
            // with the building.
            if (b.Type == World.Hall || (def != null && def.Great))
                Place(ch.Big, "flag_" + kit, at + new Vector3(0.38f, 0f, 0.32f), 0f, 1.2f);
            return true;
        }

        /// <summary>What a building is made of in the two late eras: pack models, each with how much of
        /// the plot it fills, its place on the plot and its turn. Null where the era has no look for it.</summary>
        static EraPart[] EraLook(int type, int level, int era)
        {
            // Era 4 looks. Level picks the variant where the look depends on it: House level 2 and
            // up uses building_B, anything lower building_A.
            if (era == 4)
            {
                switch (type)
                {
                    case World.Hall: return new[] { new EraPart("City Builder/building_H", 0.85f, 0, 0, 0) };
                    case World.House: return new[] { new EraPart(level >= 2 ? "City Builder/building_B" : "City Builder/building_A", 0.62f, 0, 0, 0) };
                    // Apartment: level 3 and up uses G, exactly 2 uses F, and 1 or lower uses E.
                    case World.Apartment: return new[] { new EraPart(level >= 3 ? "City Builder/building_G" : level == 2 ? "City Builder/building_F" : "City Builder/building_E", 0.72f, 0, 0, 0) };
                    case World.Market: return new[] { new EraPart("City Builder/building_C", 0.66f, 0, 0, 0) };
                    case World.School: case World.University: case World.ResearchLab:
                        return new[] { new EraPart("City Builder/building_D", 0.66f, 0, 0, 0) };
                    // Multi-part looks give the extra part a smaller fit and an offset in plot
                    // widths, here 0.32 across and -0.28 along z.
                    case World.Factory: return new[] { new EraPart("Space Base/cargodepot_A", 0.75f, 0, 0, 0), new EraPart("City Builder/watertower", 0.3f, 0.32f, -0.28f, 0) };
                    case World.OilWell: return new[] { new EraPart("Space Base/drill_structure", 0.6f, 0, 0, 0) };
                    // The Railway look is the same in eras 4 and 5. The locomotive is turned 90
                    // degrees and nudged 0.05 plot widths along z.
                    case World.Railway: return new[] { new EraPart("Holiday/tracks_straight_station", 0.95f, 0, 0, 0), new EraPart("Holiday/train_locomotive", 0.5f, 0, 0.05f, 90f) };
                    case World.Farm: return new[] { new EraPart("City Builder/park_base_decorated_trees", 0.85f, 0, 0, 0) };
                }
            }
            // Era 5 looks. A type missing from a switch, such as Habitat or Barracks in era 4,
            // falls through to null.
            if (era == 5)
            {
                switch (type)
                {
                    case World.Hall: return new[] { new EraPart("Space Base/mobile_base_command", 0.85f, 0, 0, 0) };
                    case World.House: return new[] { new EraPart(level >= 2 ? "Space Base/basemodule_B" : "Space Base/basemodule_A", 0.6f, 0, 0, 0) };
                    case World.Apartment: return new[] { new EraPart("Space Base/structure_tall", 0.6f, 0, 0, 0) };
                    case World.Habitat: return new[] { new EraPart("Space Base/basemodule_C", 0.66f, 0, 0, 0), new EraPart("Space Base/roofmodule_solarpanels", 0.4f, 0.3f, 0.25f, 0) };
                    case World.Farm: return new[] { new EraPart("Space Base/space_farm_large", 0.8f, 0, 0, 0) };
                    case World.Market: return new[] { new EraPart("Space Base/cargo_A_stacked", 0.6f, 0, 0, 0) };
                    case World.Barracks: return new[] { new EraPart("Space Base/basemodule_garage", 0.7f, 0, 0, 0) };
                    case World.School: case World.University: case World.ResearchLab:
                        return new[] { new EraPart("Space Base/eco_module", 0.66f, 0, 0, 0) };
                    case World.Factory: return new[] { new EraPart("Space Base/cargodepot_B", 0.75f, 0, 0, 0) };
                    case World.OilWell: return new[] { new EraPart("Space Base/water_storage", 0.55f, 0, 0, 0) };
                    case World.CrystalMine: return new[] { new EraPart("Space Base/rocks_A", 0.6f, 0, 0, 0), new EraPart("Space Base/drill_structure", 0.45f, 0.1f, 0.1f, 0) };
                    case World.ColonyShip: return new[] { new EraPart("Space Base/landingpad_large", 0.95f, 0, 0, 0), new EraPart("Space Base/dropship", 0.6f, 0, 0, 0) };
                    case World.Railway: return new[] { new EraPart("Holiday/tracks_straight_station", 0.95f, 0, 0, 0), new EraPart("Holiday/train_locomotive", 0.5f, 0, 0.05f, 90f) };
                    case World.LumberCamp: return new[] { new EraPart("Space Base/windturbine_tall", 0.45f, 0, 0, 0) };
                    case World.Quarry: return new[] { new EraPart("Space Base/rocks_B", 0.6f, 0, 0, 0), new EraPart("Space Base/spacetruck", 0.3f, 0.3f, -0.2f, 0) };
                }
            }
            // Every other era, and any type not listed for eras 4 or 5, has no era look.
            return null;
        }

        /// <summary>The walls of every ring, by the cell each stands on. The lists are rebuilt, and the cells
        /// they cover re-drawn, only when the ring set changes or a ring finishes building.</summary>
        void WatchRings()
        {
            // Counts rings whose build time has passed. Along with RingVersion, this count is the
            // only change test, so a ring finishing raises it and forces a rebuild.
            int ready = 0;
            foreach (var ring in world.Rings) if (world.TimeMs >= ring.ReadyMs) ready++;
            if (world.RingVersion == ringVersionSeen && ready == ringsReadySeen) return;
            ringVersionSeen = world.RingVersion; ringsReadySeen = ready;
            ringEdges.Clear();
            // Cells drawn last time are dirtied before the set is cleared, so a cell that loses
            // all its walls is still redrawn.
            foreach (int c in ringCellsDrawn) Dirty(c, false, true);
            ringCellsDrawn.Clear();
            // Rebuilds the map from cell to each (ring, edge index, neighbour direction) standing
            // on it.
            foreach (var ring in world.Rings)
                for (int e = 0; e < ring.Edges.Count; e++)
                {
                    var (cell, target) = ring.Edges[e];
                    if (!ringEdges.TryGetValue(cell, out var list)) ringEdges[cell] = list = new List<(WallRing, int, int)>();
                    list.Add((ring, e, target));
                    // HashSet.Add is true only the first time, so a cell with several edges in
                    // this pass is dirtied once here.
                    if (ringCellsDrawn.Add(cell)) Dirty(cell, false, true);
                }
        }

        /// <summary>One cell's ring walls: a low fence while the ring is still being built, then the wall,
        /// or a gate with the owner's flag over it. A broken slot is left open.</summary>
        void PlaceRingEdges(Chunk ch, int cell, List<(WallRing ring, int slot, int target)> walls)
        {
            // Each wall runs from this cell toward the neighbour named by the edge's target.
            Vector3 here = Pos(cell) + Vector3.up * Height(cell);
            foreach (var (ring, slot, target) in walls)
            {
                // Broken holds edge indices, the same slot numbers WatchRings stores from
                // ring.Edges.
                if (ring.Broken.Contains(slot)) continue;              // broken: no wall here now
                int n = map.Neighbor(cell, target);
                // A negative result from map.Neighbor is taken as no neighbour, so that edge gets
                // no wall.
                if (n < 0) continue;
                // The span is flattened, so the piece stands at this cell's height even if the
                // neighbour is higher.
                Vector3 span = Pos(n) + Vector3.up * Height(n) - here; span.y = 0f;
                Vector3 mid = here + span * 0.5f;
                // Turns the piece across the span. A span along +x gives atan2(0, 1) = 0, so yaw
                // 90. A span along +z gives atan2(-1, 0) = -90, so yaw 0.
                float yaw = Mathf.Atan2(-span.z, span.x) * Mathf.Rad2Deg + 90f;
                // The modulo maps any player slot onto the colour palette.
                string kit = KitColour[WorldSession.Slot(ring.Owner) % KitColour.Length];
                // The build-time check comes first, so a gate slot on an unfinished ring still
                // shows as a fence.
                if (world.TimeMs < ring.ReadyMs)                        // still under construction: a low fence
                    Place(ch.Big, "fence_stone_straight", mid, yaw, 1f);
                else if (ring.IsGate(slot))                             // a gate, with the owner's flag over it
                {
                    Place(ch.Big, "wall_straight_gate", mid, yaw, 1.05f);
                    // The flag is raised 0.18 above the gate's base and not turned.
                    Place(ch.Big, "flag_" + kit, mid + Vector3.up * 0.18f, 0f, 1.1f);
                }
                else                                                    // a standing wall
                    Place(ch.Big, "wall_straight", mid, yaw, 1f);
            }
        }

        // ---- test shots (-helptest, -jobstest, -forgetest) ------------------------------

        /// <summary>A picture of the screen as it stands, shot-NAME.png, and a line in the log.</summary>
        void Shot(string name)
        {
            // Unity captures the screenshot at the end of the frame, which is why the coroutines
            // yield a frame after each Shot before changing the screen.
            ScreenCapture.CaptureScreenshot("shot-" + name + ".png");
            // The log line records the time since startup and the running fps average at the
            // moment of the shot.
            Debug.Log($"[Ixtera] shot shot-{name}.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
        }

        /// <summary>
        /// Each flag is true only when the exact argument appears among the process's command-line
        /// arguments, re-read on every access.
        /// </summary>
        public static bool EraTest => Array.IndexOf(Environment.GetCommandLineArgs(), "-eratest") >= 0;

        public static bool ForgeTest => Array.IndexOf(Environment.GetCommandLineArgs(), "-forgetest") >= 0;

        public static bool HelpTest => Array.IndexOf(Environment.GetCommandLineArgs(), "-helptest") >= 0;

        public static bool JobsTest => Array.IndexOf(Environment.GetCommandLineArgs(), "-jobstest") >= 0;

        public static bool LandTest => Array.IndexOf(Environment.GetCommandLineArgs(), "-landtest") >= 0;

        IEnumerator HelpShots()
        {
            // Every test coroutine waits two seconds before starting, then gives each panel 0.8 s
            // to settle before the shot.
            yield return new WaitForSeconds(2f);
            // The two Rules shots differ only by the extra (byte)1 argument.
            HelpBook.Open(HelpBook.Tab.Rules, (byte)1); yield return new WaitForSeconds(0.8f); Shot("help-rules-classic"); yield return null;
            HelpBook.Open(HelpBook.Tab.Rules);  yield return new WaitForSeconds(0.8f); Shot("help-rules-story"); yield return null;
            HelpBook.Open(HelpBook.Tab.Help);   yield return new WaitForSeconds(0.8f); Shot("help-topics"); yield return null;
            HelpBook.Open(HelpBook.Tab.Tutorials); yield return new WaitForSeconds(0.8f); Shot("help-tutorials"); yield return null;
            HelpBook.Close();
            ModeTour.Play(0);
            yield return new WaitForSeconds(FogLiftSeconds); Shot("help-tour-card"); yield return null;
            // If the button is not on screen, the log says "missing" and the null-conditional
            // calls skip the click; the run goes on.
            var start = ShownButton("Show me around");
            Debug.Log("[Ixtera] help test: tour start " + (start != null ? "found" : "missing"));
            start?.OnClick?.Invoke();
            // Each of seven steps waits 2.6 s, takes shot 1 to 7, then presses Next if it is
            // shown.
            for (int step = 0; step < 7; step++)      // the whole tour, seven steps
            {
                yield return new WaitForSeconds(2.6f);
                Shot($"help-tour-{step + 1}"); yield return null;
                ShownButton("Next")?.OnClick?.Invoke();
            }
            yield return new WaitForSeconds(1f); Shot("help-tour-rules"); yield return null;
            ShownButton("Got it")?.OnClick?.Invoke();
            yield return new WaitForSeconds(0.5f);
            // Logs whether tour 0 is now marked as seen.
            Debug.Log($"[Ixtera] help test: tour seen {ModeTour.Seen(0)}");
            // a piece in the armoury, for the reminder to show
            world.RealmOf(Me).Armoury[3102] = 2;
            var rem = GetComponent<Reminders>();
            // ShowFirstDue runs only when a Reminders component is on this object; its result
            // decides "shown" or "none".
            Debug.Log("[Ixtera] help test: reminder " + (rem != null && rem.ShowFirstDue() ? "shown" : "none"));
            yield return new WaitForSeconds(1f);
            rem?.TickForTest(); yield return new WaitForSeconds(0.4f); Shot("help-reminder"); yield return null;
            Debug.Log("[Ixtera] help test done");
            // Application.Quit ends a player build; the editor ignores it.
            Application.Quit();
        }

        IEnumerator JobsShots()
        {
            yield return new WaitForSeconds(2f);
            // full stores, the plots near the capital, and a finished Clinic with wounded waiting
            var r = world.RealmOf(Me);
            int cap = world.Players[Me].Capital;
            // map.Around fills nearby with cells within 3 of the capital, but only unowned,
            // holdable cells within distance 2 are granted.
            var nearby = new List<int>(); map.Around(cap, 3, nearby);
            // Sets every resource in the realm to 500000.
            for (int i = 0; i < Res.Count; i++) r.Stock[i] = 500000;
            foreach (int c in nearby)
                if (world.Owner[c] < 0 && map.Holdable(c) && map.Distance(c, cap) <= 2) world.Grant(Me, c);
            int clinic = -1;
            // Takes the first nearby plot that is yours, unprotected and empty, and where CanBuild
            // returns null, which this code treats as allowed.
            foreach (int c in nearby)
                if (world.Owner[c] == Me && !world.Protected(c) && world.Buildings[c].Type == 0
                    && world.CanBuild(Me, c, World.Clinic) == null)
                { world.Build(Me, c, World.Clinic);
                  // finished at once
                  var cb = world.Buildings[c]; cb.ReadyMs = world.TimeMs; world.Buildings[c] = cb;
                  // The building entry is read, its ReadyMs set to now, and stored back, so it
                  // counts as finished at once. The cell is then dirtied.
                  Dirty(c, true, true);
                  clinic = c; break; }
            // Without a usable plot the test logs, quits, and ends the coroutine with yield break.
            if (clinic < 0) { Debug.Log("[Ixtera] jobs test: no Clinic plot"); Application.Quit(); yield break; }
            // wounded of mixed ranks: basic units at rank 0, the others a few ranks up, every third one heavy
            int[] stock = { 3104, 3201, 3205, 3302, 3406, 3101, 3303, 3102, 3401 };
            for (int i = 0; i < stock.Length; i++)
            {
                // Rank and heaviness come from the index. For a non-basic unit at i = 4, rank is 1
                // + 4 % 6 = 5, and it is heavy since 4 % 3 == 1. XP is set 5 above the threshold
                // for its rank.
                int t = stock[i], rank = Jobs.IsBasic(t) ? 0 : 1 + i % 6;
                r.Wounded.Add(new WoundedUnit { Unit = PawnTable.Get(t, rank), Xp = Jobs.XpTo[rank] + 5, Heavy = i % 3 == 1 });
            }
            // heal the army at the capital, twice
            var arm = world.Armies.Find(a => a.Owner == Me && a.Cell == cap && a.Troops.Count < World.MaxUnits);
            // WorldSession.Do returns null on success, or an error string, shown as "ok"
            // otherwise. Heal is sent twice and both results logged; with no such army nothing is
            // sent.
            if (arm != null) Debug.Log("[Ixtera] jobs test: heal " + (WorldSession.Do(new Command { Kind = CommandKind.Heal, A = 0, B = arm.Id }) ?? "ok") + ", "
                + (WorldSession.Do(new Command { Kind = CommandKind.Heal, A = 0, B = arm.Id }) ?? "ok"));
            yield return new WaitForSeconds(1f);
            // Points the camera rig at the clinic 8 units away, applies it, and opens that tile.
            rig.focus = Pos(clinic); rig.distance = 8f; rig.Place(); OpenTile(clinic);
            yield return new WaitForSeconds(1.5f); Shot("jobs-clinic"); yield return null;
            // scroll the wounded list when it overflows
            var more = ShownButton("UP");
            Debug.Log("[Ixtera] jobs test: scroll buttons " + (more != null ? "shown" : "not needed"));
            if (more != null) { more.OnClick(); more.OnClick(); more.OnClick();
                yield return new WaitForSeconds(0.4f); Shot("jobs-clinic-scrolled"); yield return null; }
            // Setting clinicQuit and rebuilding the sheet shows the let-go card; with no wounded
            // it is null.
            clinicQuit = r.Wounded.Count > 0 ? r.Wounded[0] : null;     // the let-go card for the first wounded unit
            RebuildSheet();
            yield return new WaitForSeconds(0.6f); Shot("jobs-clinic-letgo");
            Debug.Log($"[Ixtera] jobs test: wounded {r.Wounded.Count}, queue {r.HealQueue.Count}, clinic level {world.ClinicLevel(Me)}");
            yield return null;
            Application.Quit();
        }

        IEnumerator ForgeShots()
        {
            yield return new WaitForSeconds(2f);
            // a running smithy: plots, full stores, a finished Forge, pieces studied and in the armoury
            var r = world.RealmOf(Me);
            int cap = world.Players[Me].Capital;
            // The capital's entry is read, set to level 12, and stored back.
            var capital = world.Buildings[cap]; capital.Level = 12; world.Buildings[cap] = capital;
            var nearby = new List<int>(); map.Around(cap, 3, nearby);
            // Unlike the jobs test, every unowned holdable cell returned by Around is granted,
            // with no distance limit.
            foreach (int c in nearby)
                if (world.Owner[c] < 0 && map.Holdable(c)) world.Grant(Me, c);
            for (int i = 0; i < Res.Count; i++) r.Stock[i] = 50000000;
            // FindIndex gives -1 when no nearby plot qualifies, which becomes forge = -1 and ends
            // the test.
            int found = nearby.FindIndex(c => world.Owner[c] == Me && !world.Protected(c)
                && world.Buildings[c].Type == 0 && world.CanBuild(Me, c, World.Blacksmith) == null);
            int forge = found < 0 ? -1 : nearby[found];
            if (forge < 0) { Debug.Log("[Ixtera] forge test: no plot"); Application.Quit(); yield break; }
            world.Build(Me, forge, World.Blacksmith);
            // The new Blacksmith is set to level 10 and made ready now, then its cell is dirtied.
            var built = world.Buildings[forge]; built.Level = 10; built.ReadyMs = world.TimeMs; world.Buildings[forge] = built;
            Dirty(forge, true, true);
            string[] nowStudying = { "sword", "cap", "handaxe", "chain" };
            // one smith slot per piece, each piece's blueprint known
            for (int i = 0; i < nowStudying.Length; i++)
            {
                while (r.SmithSlots.Count <= i) r.SmithSlots.Add(new SmithSlot());
                r.SmithSlots[i].Picked = BlueprintByKey(nowStudying[i]).Id;
                r.SmithSlots[i].Offer = new[] { BlueprintByKey(nowStudying[i]).Id };
                r.Blueprints.Add(BlueprintByKey(nowStudying[i]).Id);
            }
            // Slots 0 and 1 get study values of 8 and 3; slots 2 and 3 keep whatever a new
            // SmithSlot starts with.
            r.SmithSlots[0].Study = 8; r.SmithSlots[1].Study = 3;
            // the fifth slot: an exclusive piece, part studied
            while (r.SmithSlots.Count <= 4) r.SmithSlots.Add(new SmithSlot());
            r.SmithSlots[4].Picked = 3102; r.SmithSlots[4].Offer = new[] { 3102 }; r.SmithSlots[4].Study = 3;
            // Merge1 and the exclusive-store entry use the same PieceId arguments.
            r.SmithSlots[4].Extra = 4; r.SmithSlots[4].Merge1 = Items.PieceId(BlueprintByKey("sword").Id, 8, 0);
            r.ExclusiveStore.Add(SmithExclusives.Make(3102, 3, 4, Items.PieceId(BlueprintByKey("sword").Id, 8, 0), 0));
            r.Unlocked.Add(3102);
            world.GiveGem(Me, 1, 2); world.GiveGem(Me, 2, 3);
            // Armoury entries are keyed by piece id with a count. The first sword entry is the
            // piece equipped later.
            r.Armoury[Items.PieceId(BlueprintByKey("sword").Id, 8, 2)] = 4;
            r.Armoury[Items.PieceId(BlueprintByKey("sword").Id, 8, 0)] = 6;
            r.Armoury[Items.PieceId(BlueprintByKey("cap").Id, 3, 0)] = 5;
            r.Armoury[Items.PieceId(BlueprintByKey("handaxe").Id, 0, 0)] = 3;
            // Three commands run in order, Restudy, Forge, then Forge with C = 1, and each result
            // is logged as its error or "ok".
            Debug.Log($"[Ixtera] forge test: restudy {WorldSession.Do(new Command { Kind = CommandKind.Restudy, A = 1 }) ?? "ok"}"
                + $", forge {WorldSession.Do(new Command { Kind = CommandKind.Forge, A = 2, B = 3 }) ?? "ok"}"
                + $", gem {WorldSession.Do(new Command { Kind = CommandKind.Forge, A = 0, B = 1, C = 1 }) ?? "ok"}");
            yield return new WaitForSeconds(2.5f);
            for (int tab = 0; tab < 3; tab++)                      // each Forge tab in turn
            {
                // forgeTab is set before the card opens, and forgeKey is cleared before the
                // refresh. This gives shots forge-tab0 to forge-tab2, with the card closed between
                // them.
                forgeTab = tab; OpenForgeCard(); forgeKey = null; RefreshForgeCard();
                yield return new WaitForSeconds(1f); Shot("forge-tab" + tab); yield return null;
                CloseForgeCard(); yield return new WaitForSeconds(0.6f);
            }
            // one soldier's kit: a sword and a cap
            var army = world.Armies.Find(a => a.Owner == Me && a.Cell == cap && a.Troops.Count > 0);
            if (army != null)
            {
                // The first troop that is not a Machine is taken. When there is none, idx is -1 and
                // the commands are sent with it anyway.
                int idx = army.Troops.FindIndex(d => d.Type != PawnType.Machine);
                // Two Equip commands go to the same troop index, the sword under "w1" and the cap
                // under "w2", before that troop's card is opened.
                Debug.Log($"[Ixtera] forge test: w1 {WorldSession.Do(new Command { Kind = CommandKind.Equip, A = army.Id, B = idx, C = Items.PieceId(BlueprintByKey("sword").Id, 8, 2), S = "w1" }) ?? "ok"}"
                    + $", w2 {WorldSession.Do(new Command { Kind = CommandKind.Equip, A = army.Id, B = idx, C = Items.PieceId(BlueprintByKey("cap").Id, 3, 0), S = "w2" }) ?? "ok"}");
                OpenUnitCard(army, idx);
                yield return new WaitForSeconds(1f); Shot("forge-unit"); yield return null;
                CloseUnitCard(); yield return new WaitForSeconds(0.6f);
            }
            // armiesWeapons is set before OpenArmiesBox so the box opens on that tab.
            armiesWeapons = true; OpenArmiesBox();       // the Armies box on its Weapons tab
            yield return new WaitForSeconds(FogLiftSeconds); Shot("forge-armies"); yield return null;
            // armiesBulk is set, then the box is rebuilt in place rather than reopened.
            armiesBulk = true; BuildArmiesBox();         // with the bulk-equip band on every row
            yield return new WaitForSeconds(1f); Shot("forge-bulk"); yield return null;
            CloseArmiesBox();
            Debug.Log("[Ixtera] forge test: done");
            Application.Quit();
        }

        /// <summary>
        /// The land works are exactly the types World.TenLevels marks.
        /// </summary>
        static bool LandWindow(int type) => World.TenLevels(type);

        /// <summary>The kinds with a window of their own on the plot panel: the land works, and the buildings
        /// that keep a queue of their own there.</summary>
        static bool HasWindow(int type) => LandWindow(type) || type == World.DrillGround || type == World.Clinic || type == World.Barn || type == World.Altar;

        /// <summary>A plot of yours whose building has a window.</summary>
        bool WindowCell(int c) => world.Owner[c] == Me && world.Buildings != null && HasWindow(world.Buildings[c].Type);

        /// <summary>
        /// Both the sheet's cell and the selection are set before OpenSheet, so the building sheet
        /// draws for this plot.
        /// </summary>
        void OpenBuildingWindow(int c)
        {
            sheetCell = c;
            selectedCell = c;
            OpenSheet(SheetKind.Building);
        }

        /// <summary>A building's window: its name and level, then what it keeps: the drill, the wounded,
        /// the horses, the heroes, or the land's work.</summary>
        void BuildingWindow(int c)
        {
            Building b = world.Buildings[c];
            BuildingDef d = World.DefOf(b.Type);
            // The window closes once the plot is no longer yours or its building is gone.
            if (d == null || world.Owner[c] != Me) { CloseSheet(); return; }
            // The header shows the building's icon, its name with level, and the name of the land
            // type under it.
            Header(d.Icon, $"{d.Name}  Lv.{b.Level}", Land.Name(map.Type[c]));
            // At most one queue section is drawn. The land section is checked separately after it.
            if (b.Type == World.DrillGround) DrillSection();
            else if (b.Type == World.Clinic) ClinicSection();
            else if (b.Type == World.Altar) AltarSection();
            else if (b.Type == World.Barn) BarnSection();
            if (LandWindow(b.Type)) LandSection(c, b, d);
        }

        void LandSection(int c, Building b, BuildingDef d)
        {
            // House and Shrine have sections of their own. Other land works get WorkSection only
            // when World.PathBase is not 0.
            if (b.Type == World.House) { HouseSection(c, b, d); return; }
            if (b.Type == World.Shrine) { ShrineSection(c, b); return; }
            if (World.PathBase(b.Type) != 0) WorkSection(c, b, d);
        }

        /// <summary>A level-1 building that starts a path: its first upgrade may turn it, for good, into
        /// one of the path's other buildings.</summary>
        void PathChoice(int c, Building b, BuildingDef d)
        {
            // Runs only for a building that is its path's base and at level 1; any other building
            // shows nothing here.
            if (World.PathBase(b.Type) != b.Type || b.Level != 1) return;
            int[] paths = World.PathsOf(b.Type);
            Note("Its first upgrade chooses, for good: <b>Upgrade</b> keeps it " + Article(d.Name) + " " + d.Name
                + "; or make it one of these. Only demolishing it goes back.", UiTheme.InkSoft);
            RectTransform row = Row(14f);
            // Entry 0 of the paths gets no button; each later entry gets one.
            for (int p = 1; p < paths.Length; p++)
            {
                int k = paths[p];
                BuildingDef kd = World.DefOf(k);
                // CanChooseFarm returns null when the choice is allowed. Otherwise its text
                // disables the button and is shown as the reason.
                string why = world.CanChooseFarm(Me, c, k);
                // Clicking only opens a confirmation. The FarmChoice command with the plot and the
                // chosen type is sent only from its confirm action.
                UiButton button = SheetButton(row, "Make it " + Article(kd.Name) + " " + kd.Name, kd.Icon, ButtonStyle.Gold, () =>
                    AskPopup.Show("Choose for good?",
                        "This " + d.Name + " becomes " + Article(kd.Name) + " <b>" + kd.Name + "</b> <color=#D04040><b>for good</b></color>, at level 2:\n\n"
                        + kd.Help + "\n\nIt never goes back: only by demolishing it and building again.",
                        "Make it " + Article(kd.Name) + " " + kd.Name, () =>
                        {
                            string err = WorldSession.Do(new Command { Kind = CommandKind.FarmChoice, A = c, B = k });
                            Say(err == null ? "The " + d.Name + " becomes " + Article(kd.Name) + " " + kd.Name : "Can't: " + err,
                                err == null ? UiTheme.You : UiTheme.Bad);
                            // The sheet is rebuilt whether the command succeeded or failed, so the
                            // panel shows the plot's new state.
                            RebuildSheet();
                        }, "Cancel"), 104f);
                button.Interactable = why == null;
                button.Why = why;
            }
            // One cost row under all the buttons shows the level-2 cost of the first choice,
            // paths[1].
            CostRow(Row(14f), world.CostOf(paths[1], 2));
        }

        void DemolishButton(RectTransform row, int c, Building b, BuildingDef d)
        {
            if (b.Type == World.Hall) return;                 // the capital can't be demolished
            SheetButton(row, "Demolish", null, ButtonStyle.Danger, () =>
                AskPopup.Show("Demolish?",
                    $"The <b>{d.Name}</b> (level {b.Level}) is demolished and its levels are lost. The plot is left empty: you can build anything there again, from level 1."
                    + ((HasWindow(b.Type) && !LandWindow(b.Type)) || b.Type == World.Blacksmith ? "\n\nIts queue is called off and everything in it paid back." : "")
                    + "\n\n<color=#D04040><b>This can't be undone.</b></color>",
                    "Demolish", () =>
                    {
                        string err = WorldSession.Do(new Command { Kind = CommandKind.Demolish, A = c });
                        Say(err == null ? "The " + d.Name + " is demolished" : "Can't: " + err, err == null ? UiTheme.You : UiTheme.Bad);
                        // On success the plot is empty, so the sheet closes. On failure it is
                        // rebuilt to show the current state.
                        if (err == null) { CloseSheet(); return; }
                        RebuildSheet();
                    }, "Cancel"), 104f);
        }
    }
}
