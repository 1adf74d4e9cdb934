/*
 * Runs scripted tours of the world scene that grant land around the capital, fill the stores,
 * raise works and then move the camera and sheets to take shots or make announcements. All three
 * coroutines share the partial class's world, map, camera rig and Me. A plot cursor is handed by
 * ref to every RaiseAtHome or PlaceFree call, so whatever a call changes in it carries over to the
 * next call. Each shot follows the same pattern: set rig.focus and rig.distance, call Place, wait,
 * call Shot, yield one frame, then close any sheet that was opened. Era ends by loading the Battle
 * scene, GrowWorld quits the application, and EveryAge ends with a message.
 */
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ixtera.View
{
    public sealed partial class WorldView
    {
        /// <summary>
        /// One world grown through the five ages. The capital takes its halls and
        /// the first works. Each later age then fills out its plots, moves on,
        /// takes its techs and raises its buildings and its Great Work. Every age
        /// is shot from two distances and with the realm's sheets. The first age
        /// also gets a levelled Farm; the later ones get the research bench. The
        /// battle runs after.
        /// </summary>
        private IEnumerator Era()
        {
            // The session runs at speed 4 for the whole test, and the realm is only read after a
            // two-second wait.
            WorldSession.Speed = 4f;
            yield return new WaitForSeconds(2f);
            Realm realm = world.RealmOf(Me);
            int cap = world.Players[Me].Capital;
            List<int> land = new List<int>();
            // The cells within 6 of the capital are sorted nearest first, so a cell at distance 1
            // is granted and searched before one at distance 5.
            map.Around(cap, 6, land);
            land.Sort((a, b) => map.Distance(a, cap) - map.Distance(b, cap));
            foreach (int cell in land)
            {
                // A negative Owner marks an unheld cell, and the capital itself is skipped.
                if (cell != cap && map.Holdable(cell) && world.Owner[cell] < 0) world.Grant(Me, cell);
            }
            // The stores are filled before each step, so no raise or upgrade is refused for cost.
            void refill() { for (int i = 0; i < Res.Count; i++) realm.Stock[i] = 1000000000L; }
            // The same land list is used later to find the Farm, so the Farm found is the one
            // nearest the capital.
            var home = new HomePlots { r = realm, near = land };
            // There is one Upgrade for each level from 2 up to CastleLevel, and the population is
            // raised to that hall's need before each one. Max never lowers a population that is
            // already larger.
            for (int hall = 2; hall <= World.CastleLevel; hall++)
            {
                refill();
                realm.Population = Mathf.Max(realm.Population, World.HallPopulation[hall]);
                world.Upgrade(Me, cap);
                // The building is read, changed and written back, so the cleared wait is stored in
                // world.Buildings.
                Building m = world.Buildings[cap];
                m.ReadyMs = world.TimeMs; // the test means to look, not to watch
                world.Buildings[cap] = m;
            }
            Dirty(cap, true, true);
            yield return new WaitForSeconds(1.5f);
            // House appears twice in the list, so two separate Houses are raised before the first
            // age's shots.
            foreach (int def in new int[] { World.House, World.House, World.Farm, World.LumberCamp, World.Quarry, World.Barracks, World.Market, World.GreatWork })
                RaiseAtHome(def, ref home);
            // Age 1 is only shot. Ages 2 to 5 grow first, and the per-age tables are read at era -
            // 1, so age 2 uses EraPlotsOf[1].
            for (int era = 1; era <= 5; era++)
            {
                if (era >= 2)
                {
                    refill();
                    realm.Population = Mathf.Max(realm.Population, World.EraPopulationOf[era - 1]);
                    // Each pass scans the cells within 48 of the capital and grants free, holdable
                    // plots that have no camp until the age's plot count is met. The break stops
                    // the loop when a whole pass grants nothing, so it cannot spin once no free
                    // cell is left.
                    while (world.Players[Me].Tiles < World.EraPlotsOf[era - 1])
                    {
                        int had = world.Players[Me].Tiles;
                        List<int> far = new List<int>();
                        map.Around(cap, 48, far);
                        foreach (int cell in far)
                            if (world.Players[Me].Tiles < World.EraPlotsOf[era - 1] && map.Holdable(cell)
                                && world.Owner[cell] < 0 && world.CampAt(cell) == null)
                                world.Grant(Me, cell);
                        if (world.Players[Me].Tiles == had) break;
                    }
                    yield return new WaitForSeconds(FogLiftSeconds);
                    // The workplaces take the people their works call for, so every
                    // one of the age's works is on its feet when the shots go.
                    realm.Population = Mathf.Max(realm.Population, World.EraPopulationOf[era - 1]);
                    // A non-null result is taken as the reason the realm could not move on. It is
                    // only logged, and the age's techs and works are still granted.
                    string left = world.Advance(Me);
                    if (left != null) Debug.Log($"[Ixtera] era test: can't move on to era {era}: {left}");
                    // Techs are bits in a long, so tech Id 5 sets 1L << 5 = 32. The tech of the
                    // age's Great Work is held back here so that the research bench can be shown
                    // starting it.
                    foreach (TechDef tech in World.TechDefs)
                        if (tech.Era == era && tech.Id != World.DefOf(World.GreatWorkOf[era]).Tech)
                            realm.Techs |= 1L << tech.Id;
                    // Every non-great building of the age is raised once, and then the age's Great
                    // Work is raised.
                    foreach (BuildingDef def in World.BuildingDefs)
                        if (def.Era == era && !def.Great) RaiseAtHome(def.Id, ref home);
                    RaiseAtHome(World.GreatWorkOf[era], ref home);
                }
                yield return new WaitForSeconds(FogLiftSeconds);
                // Each age gets three shots: a wide home view at distance 11, a close view at 6.5,
                // and the open realm sheet.
                rig.focus = Pos(cap); rig.distance = 11f; rig.Place();
                yield return new WaitForSeconds(1.5f);
                Shot($"era-{era}-home");
                yield return null;
                rig.distance = 6.5f; rig.Place();
                yield return new WaitForSeconds(1f);
                Shot($"era-{era}-close");
                yield return null;
                OpenRealm();
                yield return new WaitForSeconds(2.4f);
                Shot($"era-{era}-realm");
                yield return null;
                CloseRealm();
                if (era == 1)
                {
                    // Level the Farm and shoot its sheet.
                    yield return new WaitForSeconds(0.5f);
                    int farm = -1;
                    // The Farm is found by walking the nearest-first land list for the first held
                    // plot built as a Farm.
                    foreach (int cell in land)
                        if (world.Owner[cell] == Me && world.Buildings[cell].Type == World.Farm)
                        { farm = cell; break; }
                    if (farm < 0) Debug.Log("[Ixtera] era test: no Farm for the choice shot");
                    else
                    {
                        // The Farm's level is set straight to 1 and the cell is flagged so the
                        // change is drawn before the sheet opens.
                        Building farmBuilding = world.Buildings[farm]; farmBuilding.Level = 1; world.Buildings[farm] = farmBuilding;
                        Dirty(farm, true, true);
                        rig.focus = Pos(farm); rig.distance = 8f; rig.Place();
                        OpenTile(farm);
                        yield return new WaitForSeconds(1.5f);
                        Shot("era-1-farm");
                        yield return null;
                        CloseSheet();
                    }
                }
                if (era >= 2)
                {
                    yield return new WaitForSeconds(0.5f);
                    // Research begins, and the bench shows it in progress.
                    realm.Techs &= ~(1L << World.DefOf(World.GreatWorkOf[era]).Tech);
                    realm.Researching = 0;
                    world.StartResearch(Me, World.DefOf(World.GreatWorkOf[era]).Tech);
                    OpenResearch();
                    yield return new WaitForSeconds(2f);
                    Shot($"era-{era}-research");
                    yield return null;
                    CloseResearch();
                    // After the shot the tech is granted and research is cleared, so the next age
                    // starts with this Great Work's tech already held.
                    realm.Techs |= 1L << World.DefOf(World.GreatWorkOf[era]).Tech;
                    realm.Researching = 0;
                }
                yield return new WaitForSeconds(0.5f);
            }
            Debug.Log($"[Ixtera] era test: world done, era {realm.Era}, launched {realm.Launched}; on to the battle");
            // The battle scene takes over once all five ages are done.
            SceneManager.LoadScene("Battle");
        }

        /// <summary>
        /// Stocks the realm, takes the land around the capital and raises its hall
        /// and first works. It then goes through the five ages, each after the
        /// first with one new building, announcing each one.
        /// </summary>
        private IEnumerator EveryAge(Realm r, int cap)
        {
            // Every resource is set to one billion once. The hall loop below does not refill, so
            // its upgrades draw on this stock.
            for (int i = 0; i < Res.Count; i++) r.Stock[i] = 1000000000L;
            List<int> near = new List<int>();
            // Here the land list is unsorted and limited to radius 3, and every free holdable cell
            // in it is granted.
            map.Around(cap, 3, near);
            foreach (int c in near)
                if (world.Owner[c] < 0 && map.Holdable(c)) world.Grant(Me, c);
            var home = new HomePlots { r = r, near = near };
            // Only up to hall 4 here, unlike the era test, which goes up to the castle level.
            for (int hall = 2; hall <= 4; hall++)
            {
                r.Population = Mathf.Max(r.Population, World.HallPopulation[hall]);
                world.Upgrade(Me, cap);
                Building m = world.Buildings[cap];
                m.ReadyMs = world.TimeMs;
                world.Buildings[cap] = m;
            }
            yield return new WaitForSeconds(1.5f);
            // The list has no Barracks and no Great Work, unlike the era test's list.
            foreach (int def in new int[] { World.House, World.House, World.Farm, World.LumberCamp, World.Quarry, World.Market })
                RaiseAtHome(def, ref home);
            rig.focus = Pos(cap); rig.distance = 9f; rig.Place();
            for (int era = 1; era <= 5; era++)
            {
                if (era > 1)
                {
                    // Era is set directly on the realm, with no Advance call and no plot or
                    // population checks.
                    r.Era = era;
                    foreach (BuildingDef def in World.BuildingDefs)
                        if (def.Era == era && !def.Great) { RaiseAtHome(def.Id, ref home); break; }
                    // Every held cell with a building (a Type other than 0) is flagged with the
                    // second option off, so existing works are redrawn for the new age.
                    for (int c = 0; c < world.Owner.Length; c++)
                        if (world.Owner[c] == Me && world.Buildings[c].Type != 0) Dirty(c, false, true);
                }
                Say("The " + World.EraNames[era], UiTheme.Gold, null, "castle");
                // Each age stays on screen for nine seconds, so the tour runs about 45 seconds
                // after the first works go up.
                yield return new WaitForSeconds(9f);
            }
            Say("That is every age. Back to the editor when you are done.", UiTheme.You, null, null);
        }

        /// <summary>
        /// The land test. The capital's ring is taken and its works put up, and
        /// each work's sheet is shot with its output logged. The Farm's plot comes
        /// next, then an ally's and a rival's land around the capital. After that
        /// come the hovered right bar and a sloped held plot, and then the game quits.
        /// </summary>
        private IEnumerator GrowWorld()
        {
            yield return new WaitForSeconds(2f);
            Realm r = world.RealmOf(Me);
            int cap = world.Players[Me].Capital;
            Building capital = world.Buildings[cap];
            // The capital is set straight to the castle level without going through upgrades.
            capital.Level = World.CastleLevel;
            world.Buildings[cap] = capital;
            List<int> near = new List<int>();
            map.Around(cap, 4, near);
            // The radius-4 list is kept, but only cells within 3 are taken, which leaves the cells
            // at distance 4 free for the other players later.
            foreach (int c in near) if (world.Owner[c] < 0 && map.Holdable(c) && map.Distance(c, cap) <= 3) world.Grant(Me, c);
            for (int i = 0; i < Res.Count; i++) r.Stock[i] = 500000L;
            // Iron starts at zero while every other good gets 500000.
            r.Stock[Res.Iron] = 0;
            List<(int Plot, string What)> after = new List<(int, string)>();
            var plots = new StockedPlots { r = r, near = near };
            int shrine = PlaceFree(World.Shrine, 4, World.Shrine, ref plots);
            // These four Houses are placed but never shot.
            for (int s = 0; s < 4; s++) PlaceFree(World.House, 2 + s, World.House, ref plots);
            after.Add((PlaceFree(World.House, 3, World.House, ref plots), "house"));
            after.Add((PlaceFree(World.Farm, 1, World.Farm, ref plots), "farm"));
            after.Add((PlaceFree(World.LivestockFarm, 4, World.Farm, ref plots), "livestock"));
            after.Add((PlaceFree(World.SawMill, 3, World.LumberCamp, ref plots), "sawmill"));
            after.Add((PlaceFree(World.SteelWorks, 2, World.Quarry, ref plots), "steelworks"));
            after.Add((shrine, "shrine"));
            after.Add((PlaceFree(World.Barn, 6, World.Farm, ref plots), "barn"));
            r.Horses = 14;
            r.HorsesMid = 4;
            r.HorsesHigh = 2;
            r.Population = Mathf.Max(r.Population, 40);
            yield return new WaitForSeconds(2.5f);
            // Iron is cleared again after the wait, because the running session may have added
            // some.
            r.Stock[Res.Iron] = 0;
            foreach ((int plot, string what) in after)
            {
                // A negative plot means PlaceFree put nothing down, so that work is skipped.
                if (plot < 0) continue;
                rig.focus = Pos(plot); rig.distance = 8f; rig.Place();
                OpenTile(plot);
                yield return new WaitForSeconds(FogLiftSeconds);
                World.PlotOutput output = world.OutputOf(plot);
                // A null output is logged as "no output". Otherwise the line reads, for example,
                // "staff 2/3, makes 12 food, idle …".
                string made = output != null
                    ? $"staff {output.Staff}/{output.Need}, makes {string.Join(", ", output.Makes.ConvertAll(MakeText))}, idle {output.Idle}"
                    : "no output";
                Debug.Log($"[Ixtera] land test: {what} at {plot} opens {sheetKind}; {made}");
                Shot("land-" + what);
                yield return null;
                CloseSheet();
            }
            if (after[1].Plot >= 0)
            {
                OpenTile(after[1].Plot, true);
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("land-farm-plot");
                yield return null;
                CloseSheet();
            }
            // Others are players that are neither me nor wild, and at least two are needed for the
            // friend and rival.
            bool isOther(WorldPlayer p) => p.Id != Me && !world.IsWild(p.Id);
            List<WorldPlayer> others = world.Players.FindAll(isOther);
            if (others.Count >= 2)
            {
                int friend = others[0].Id;
                int rival = others[1].Id;
                // Giving me and the first other player the same team number marks them as sharing
                // a side.
                world.Players[Me].Team = 7;
                world.Players[friend].Team = 7;
                List<int> ring = new List<int>();
                map.Around(cap, 6, ring);
                int given = 0;
                foreach (int c in ring)
                {
                    // Free holdable cells at distance 4 to 6 are dealt out alternately: the first
                    // goes to the friend, the second to the rival, the third to the friend, and so
                    // on.
                    if (world.Owner[c] < 0 && map.Holdable(c) && map.Distance(c, cap) >= 4)
                    {
                        world.Grant(given++ % 2 == 0 ? friend : rival, c);
                        Dirty(c, true, true);
                    }
                }
                // Every ring cell is flagged with the second option off, so the borders redraw
                // around the new owners.
                foreach (int c in ring) Dirty(c, true, false);
                rig.focus = Pos(cap); rig.distance = 22f; rig.Place();
                yield return new WaitForSeconds(1.5f);
                Shot("land-colours");
                yield return null;
                // The first right-bar entry is hovered on its open button if that button is
                // active, and otherwise on its build button.
                UiButton button = rightButtons[0].open.gameObject.activeInHierarchy ? rightButtons[0].open : rightButtons[0].buildFirst;
                HoverName hover = button != null ? button.GetComponent<HoverName>() : null;
                if (hover != null) hover.OnPointerEnter(null);
                yield return new WaitForSeconds(0.5f);
                Transform label = button != null ? button.transform.Find("Name") : null;
                string where = label != null
                    ? ((RectTransform)label).position + " " + ((RectTransform)label).rect.size + " active " + label.gameObject.activeInHierarchy
                    : "none";
                Debug.Log($"[Ixtera] land test: hover on {button?.name} active {button?.gameObject.activeInHierarchy}, label {where}");
                Shot("land-rightbar");
                yield return null;
                if (hover != null) hover.OnPointerExit(null);
                int slope = -1;
                foreach (int c in ring)
                    if (world.Owner[c] >= 0 && RampOf(c) >= 0) { slope = c; break; }
                Debug.Log($"[Ixtera] land test: a sloped held plot {slope}");
                if (slope >= 0)
                {
                    // Setting selectedCell shows the sloped plot as selected in the close shot.
                    selectedCell = slope;
                    rig.focus = Pos(slope); rig.distance = 4.5f; rig.Place();
                    yield return new WaitForSeconds(FogLiftSeconds);
                    Shot("land-slope");
                    yield return null;
                }
            }
            Debug.Log("[Ixtera] land test: done");
            Application.Quit();
        }

        /// <summary>A good a plot makes, as the land test logs it: "12 food".</summary>
        private static string MakeText((int Good, int Amount) made) => made.Amount + " " + Res.Names[made.Good].ToLowerInvariant();
    }
}
