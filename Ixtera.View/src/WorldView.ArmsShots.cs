/*
 * A coroutine that drives a scripted screenshot pass through the arms features. It speeds up the
 * session, grants plots around the player's capital and places buildings on them. It then rebuilds
 * the capital's troop and opens each sheet, picker and card in turn, waiting before every Shot so
 * the view can settle. World and realm state are mostly edited directly, while player actions go
 * through WorldSession.Do, whose returned string is logged, with "ok" or "picked" text when it is
 * null. The near list filled at the start is reused by the later barracks, altar and blacksmith
 * lookups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;

namespace Ixtera.View {
    public sealed partial class WorldView : MonoBehaviour {
        /// <summary>The arms test path: walks through the arms-path features end to
        ///  end, screenshotting each.</summary>
        IEnumerator ArmsShots() {
            WorldSession.Speed = 2f;
            yield return new WaitForSeconds(2f);
            var r = world.RealmOf(Me);
            int cap = world.Players[Me].Capital;
            var near = new List<int>();
            // Around fills near with cells out to radius 3, but only unowned, holdable cells at
            // distance 2 or less are granted.
            map.Around(cap, 3, near);
            foreach (var c in near)
                if (world.Owner[c] < 0 && map.Holdable(c) && map.Distance(c, cap) <= 2)
                    world.Grant(Me, c);
            // The same stores value is passed by ref to every PlaceFree call, so each placement
            // sees changes left by the one before it.
            var stores = new StockedPlots { r = r, near = near };
            PlaceFree(World.Barracks, ref stores);
            PlaceFree(World.Blacksmith, ref stores);
            PlaceFree(World.Barn, ref stores);
            PlaceFree(World.Altar, ref stores);

            // the capital's own troop, for the captain and gear tests below
            var home = world.Armies.Find(a => a.Owner == Me);
            var fleshed = new List<PawnDef>();
            // The second argument to PawnTable.Get cycles through 1 to 3 from the code: 3201 % 3
            // is 0, giving 1; 3202 gives 2; 3101 gives 3.
            foreach (int c in new[] {
                3201, 3202, 3201, 3101, 3102, 3101, 3401, 3101,
                3301, 3301, 3302, 3201, 3401, 3101, 3301 })
                fleshed.Add(PawnTable.Get(c, c % 3 + 1));
            // The troop is cleared before AddUnits, so the list holds only the units above, in
            // that order. Slots 0 and 2 are then swapped for their mounted versions.
            home.Troops.Clear();
            world.AddUnits(home, fleshed);
            home.Troops[0] = SoldierLines.Mounted(home.Troops[0]);
            home.Troops[2] = SoldierLines.Mounted(home.Troops[2]);
            home.Health = new List<short>();
            // Health gets one entry per troop, cycling 350, 1000, 720 by index: 0 gives 350, 1
            // gives 1000, 2 gives 720, 3 gives 350 again.
            for (int i = 0; i < home.Troops.Count; i++)
                home.Health.Add((short)(i % 3 == 0 ? 350 : i % 3 == 1 ? 1000 : 720));
            // Realm stores are seeded so the forge, repair and horse views have content to show.
            r.Armoury[3102] = 3;
            r.Armoury[3202] = 2;
            r.Horses = 4;
            r.Blueprints.Add(3102); r.Blueprints.Add(3202);
            r.Damaged[3102] = 3; r.Damaged[3302] = 2;
            yield return new WaitForSeconds(1f);

            // FindIndex returns -1 when no unit has Type 4, and the move command is then skipped.
            int sapper = home.Troops.FindIndex(u => u.Type == 4);
            if (sapper >= 0) WorldSession.Do(new Command { Kind = CommandKind.MoveUnit, A = home.Id, B = sapper });
            OpenTile(cap);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("arms-tile-own");
            yield return null;

            CloseSheet();
            rig.focus = Pos(cap);
            rig.distance = 2.6f;
            // Place applies the focus and distance set just above to the camera rig.
            rig.Place();
            yield return new WaitForSeconds(1.5f);
            Shot("arms-captain");
            yield return null;

            // the captain model beside the plot its troop stands in
            int aside = near.Find(c => world.Buildings[c].Type == World.Barracks);
            if (aside >= 0) {
                int prior = home.Cell;
                home.Cell = aside;
                rig.focus = Pos(aside);
                rig.distance = 2.6f;
                rig.Place();
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("arms-captain-aside");
                // The log records the captain model's world and screen position, or notes that no
                // model exists for the troop.
                if (captains.TryGetValue(home.Id, out var captain) && captain.go != null)
                    Debug.Log($"[Ixtera] arms test: captain aside at {captain.go.transform.position}, active {captain.go.activeSelf}, "
                              + $"on screen {Camera.main.WorldToScreenPoint(captain.go.transform.position)}, building at {Pos(aside)}");
                else Debug.Log("[Ixtera] arms test: no captain model on the building's plot");
                yield return null;
                home.Cell = prior;
            }
            yield return null;

            // the empty-plot sheet, then a plot nobody has walked to, scouted
            // from the town
            int plot = near.FindIndex(c => world.Owner[c] < 0 && map.Holdable(c) && world.CampAt(c) == null && map.Distance(c, cap) <= 2);
            // FindIndex gives a position in near, which is turned into the cell itself, or -1 when
            // nothing matched.
            plot = plot >= 0 ? near[plot] : -1;
            if (plot >= 0) {
                OpenTile(plot);
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("arms-tile-empty");
                yield return null;
                // The march picker opens on the empty plot, then the first owned army is picked
                // and the picker rebuilt, so the shot shows a selection.
                OpenMarchPicker(plot);
                yield return new WaitForSeconds(0.5f);
                var picked = world.Armies.Find(a => a.Owner == Me);
                if (picked != null) { Pick(picked); BuildMarchPicker(); }
                yield return new WaitForSeconds(1f);
                Shot("arms-march");
                yield return null;
                CloseMarchPicker();
            }
            int unknown = -1;
            // The scan takes the lowest-index cell that is unowned, holdable, camp-free and 4 to 5
            // steps from the capital, and stops as soon as one is found.
            for (int i = 0; i < map.Count && unknown < 0; i++)
                if (world.Owner[i] < 0 && map.Holdable(i) && world.CampAt(i) == null && map.Distance(i, cap) >= 4 && map.Distance(i, cap) <= 5)
                    unknown = i;
            // A story garrison is set before the tile is opened, so the unscouted sheet has
            // something to hide and the scouted one something to report.
            world.StoryGarrisons[unknown] = Scenarios.Troops(9, 2, 3, 0);
            OpenTile(unknown);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("arms-tile-unknown");
            yield return null;
            string scouted = WorldSession.Do(new Command { Kind = CommandKind.Scout, A = unknown });
            Debug.Log("[Ixtera] arms test: scout sent (" + (scouted ?? "ok") + ")");
            // The tick count scales with the scout's path: ScoutSteps of 2 gives (2 * 15 + 2) =
            // 32, times 10 ticks, so the report is in before the tile is reopened.
            for (int t = 0; t < (world.ScoutSteps(Me, unknown) * World.ScoutSecondsPerStep + 2) * 10; t++)
                world.Tick();
            OpenTile(unknown);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("arms-tile-scouted");
            yield return null;

            // the armies switcher, with the troop picked
            CloseSheet();
            // Pick(home, 0) selects the troop's first unit in the switcher.
            AreaArmies.Open(cap, null);
            AreaArmies.Pick(home, 0);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("arms-area");
            yield return null;
            AreaArmies.Close();

            // a Ranger given an axe, then picked in the switcher
            int ranger = home.Troops.FindIndex(u => u.Type == PawnType.Archer);
            if (ranger >= 0) {
                // The Equip command targets the first Archer's index with gear 3101 and S "2"; its
                // result string is logged, or "ok" when null.
                Debug.Log("[Ixtera] arms test: a Ranger's axe ("
                          + (WorldSession.Do(new Command { Kind = CommandKind.Equip, A = home.Id, B = ranger,
                                                            C = 3101, S = "2" }) ?? "ok") + ")");
                AreaArmies.Open(cap, null);
                AreaArmies.Pick(home, ranger);
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("arms-second");
                yield return null;
                AreaArmies.Close();
            }

            // the altar's sheet with a fallen hero waiting
            int altar = near.Find(c => world.Buildings[c].Type == World.Altar);
            if (altar >= 0) {
                // A fallen hero is queued in the realm before the altar sheet opens, so the sheet
                // shows one waiting.
                r.FallenHeroes.Add(HeroLoadout.Default(9004));
                OpenTile(altar);
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("arms-altar");
                yield return null;
                CloseSheet();
            }

            // the hero choice and the restart choice
            HeroChoice.Show(h => { });
            yield return new WaitForSeconds(1.5f);
            Shot("arms-hero-choice");
            yield return null;
            HeroChoice.ShowRestart((h, pw) => { });
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("arms-restart");
            yield return null;
            HeroChoice.Close();
            int forge = near.Find(c => world.Buildings[c].Type == World.Blacksmith);
            if (forge >= 0) {
                var b = world.Buildings[forge];
                // The blacksmith entry is read, raised to level 12 and stored back into Buildings.
                b.Level = 12;
                world.Buildings[forge] = b;
                // Up to 14 passes, each after a 0.25 second wait; a negative NextSmithSlot ends
                // the loop early.
                for (int slot = 0; slot < 14; slot++) {
                    yield return new WaitForSeconds(0.25f);
                    int at = world.NextSmithSlot(Me);
                    if (at < 0) break;
                    if (at < r.SmithSlots.Count && r.SmithSlots[at].Offer.Length > 0) {
                        var pool = r.SmithSlots[at].Offer;
                        // Array.Find returns 0 when no offer is gear, which is why 0 falls back to
                        // pool[0]. Exclusive slots and odd passes also take pool[0], so pass 1
                        // picks the first offer whatever it is.
                        int want = Array.Find(pool, id => GearTable.IsGear(id));
                        if (World.IsExclusiveSlot(at) || want == 0 || slot % 2 == 1)
                            want = pool[0];
                        Debug.Log($"[Ixtera] arms test: slot {at + 1}: "
                                  + (WorldSession.Do(new Command { Kind = CommandKind.SmithSlot, A = at, B = want })
                                     ?? "picked " + want));
                    }
                }
                // The last slot open at level 12 has its pick cleared, so the sheet shows at least
                // that slot still unpicked.
                var last = World.SlotsOpenAt(12) - 1;
                if (last < r.SmithSlots.Count && r.SmithSlots[last].Picked != 0)
                    r.SmithSlots[last].Picked = 0;

                // Only the first gear in GearTable.All with a blueprint is stocked, with 2 in the
                // armoury.
                foreach (var g in GearTable.All) {
                    if (r.Blueprints.Contains(g.Id)) { r.Armoury[g.Id] = 2; break; }
                }
                r.ExclusiveStore.Add(new ExclusiveGear { Id = 3101, Tier = 1, Effects = Exclusives.RollEffects(1, 1, 7) });
                // Every resource is set to 500000 so the forge command has stock. Only the first
                // forgeable gear is forged, with B = 2.
                for (int i = 0; i < Res.Count; i++) r.Stock[i] = 500000;
                foreach (var g in world.ForgeableGear(Me)) {
                    WorldSession.Do(new Command { Kind = CommandKind.Forge, A = g, B = 2 });
                    break;
                }
            }

            // the forge card, each tab once
            foreach (int ti in new[] { 0, 1, 2 }) {
                // forgeTab is set before the card opens. Tabs 0, 1 and 2 map by index to the
                // blueprints, forge and inventory shot names.
                forgeTab = ti;
                OpenForgeCard();
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("arms-forge-" + new[] { "blueprints", "forge", "inventory" }[ti]);
                yield return null;
                CloseForgeCard();
                yield return new WaitForSeconds(0.5f);
            }

            yield return new WaitForSeconds(0.5f);
            // Logs the capital's heal rate beside the troop health set earlier, then LookInside
            // ends the pass at the capital.
            Debug.Log($"[Ixtera] arms test: heal rate at home {world.HealRate(Me, cap)}, troop health {string.Join(" ", home.Health)}");
            LookInside(cap);
        }
    }
}
