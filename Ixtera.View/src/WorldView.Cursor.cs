using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Ixtera.View {
    public sealed partial class WorldView : MonoBehaviour {
        // The cursor overlay: hover rings, the optional grid, the selection,
        // truce and battle rings, and the routes of your marching armies.
        void BuildCursor() {
            cursor.Clear();
            if (hoverCell >= 0) {
                // The hovered hex and its neighbours out to two hexes, fading
                // with distance.
                var around = new List<int>();
                map.Around(hoverCell, 2, around);
                foreach (var c in around) {
                    var d = map.Distance(c, hoverCell);
                    var p = Pos(c) + Vector3.up * (TopHeight(c) + 0.06f);
                    // Alpha steps by hex distance: 0.9 on the hovered hex, 0.35 one out, 0.15 two
                    // out.
                    var alpha = d == 0 ? 0.9f : d == 1 ? 0.35f : 0.15f;
                    for (var k = 0; k < 6; k++) {
                        cursor.Line(LineBuilder.Corner(p, 1f, k), LineBuilder.Corner(p, 1f, (k + 1) % 6), d == 0 ? 0.05f : 0.03f, new Color(1, 1, 1, alpha));
                    }
                }
            }
            // The grid covers twelve hexes around the focus, and only when the rig is closer than
            // 40.
            if (showGrid && rig.distance < 40f) {
                var around = new List<int>();
                map.Around(CellAtPoint(rig.focus), 12, around);
                foreach (var c in around) {
                    var p = Pos(c) + Vector3.up * (TopHeight(c) + 0.06f);
                    // Only three of the six edges per hex, corners 0 to 3, so each edge shared
                    // with a neighbour is drawn once across the grid, not twice. k + 1 never
                    // exceeds 3, so no wrap is needed.
                    for (var k = 0; k < 3; k++) {
                        cursor.Line(LineBuilder.Corner(p, 1f, k), LineBuilder.Corner(p, 1f, k + 1), 0.025f, new Color(1, 1, 1, 0.2f));
                    }
                }
            }
            if (selectedCell >= 0) {
                var p = Pos(selectedCell) + Vector3.up * (TopHeight(selectedCell) + 0.07f);
                cursor.Fill(p, 0.95f, new Color(1f, 0.85f, 0.25f, 0.2f), 0.4f, null);
                for (var k = 0; k < 6; k++) {
                    cursor.Line(LineBuilder.Corner(p, 0.95f, k), LineBuilder.Corner(p, 0.95f, (k + 1) % 6), 0.07f, new Color(1f, 0.85f, 0.25f, 1));
                }
            }
            // A player under truce gets a pulsing amber ring around a capital
            // you have seen.
            foreach (var q in world.Players) {
                // Skipped when there is no capital (negative), it is unseen, or no truce time is
                // left.
                if (q.Capital < 0 || !SeenCell(q.Capital) || world.TruceLeftMs(q.Id) <= 0) {
                    continue;
                }
                // The alpha swings between 0.3 and 0.8 at two radians a second.
                var pulse = 0.55f + 0.25f * Mathf.Sin(Time.time * 2f);
                var p = Pos(q.Capital) + Vector3.up * (TopHeight(q.Capital) + 0.1f);
                // The radius 1.95 times Sqrt3 spans about two hexes of centre spacing around the
                // capital.
                cursor.Ring(p, 1.95f * Sqrt3, 0.09f, new Color(1f, 0.85f, 0.3f, pulse), 1f);
            }
            // Battles in your sight, or ones you take part in, show as a
            // pulsing red ring.
            foreach (var b in world.Battles) {
                // A battle you fight in is ringed even where you cannot see it.
                if (!SeesCell(b.Cell) && !b.Players.Contains(Me)) {
                    continue;
                }
                // pulse runs 0 to 1, so the ring grows from 0.7 to 0.85 and its alpha runs 0.6 to
                // 1.
                var pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 5f);
                var p = Pos(b.Cell) + Vector3.up * (TopHeight(b.Cell) + 0.07f);
                cursor.Ring(p, 0.7f + pulse * 0.15f, 0.07f, new Color(1f, 0.25f, 0.2f, 0.6f + 0.4f * pulse));
            }
            if (selectedArmy != null) {
                cursor.Ring(Pos(selectedArmy.Cell) + Vector3.up * (TopHeight(selectedArmy.Cell) + 0.07f), 0.75f, 0.06f, new Color(1f, 1f, 1f, 0.9f));
            }
            ThreatMarks();
            // March routes: a light line from where each of your marching
            // armies stands along its path, and a gold ring at its target.
            foreach (var a in world.Armies) {
                if (a.Owner != Me || !a.Marching) {
                    continue;
                }
                // The bar starts from where the army is drawn mid-step: t is the fraction of the
                // current step elapsed, with the clock taken 100 ms back and accMs added for time
                // not yet stepped. The divisor is held at 1 or more, so a zero StepMs cannot
                // divide by zero. Example: 300 ms into a 600 ms step gives t 0.5.
                var t = a.Path.Count > 0 ? Mathf.Clamp01((world.TimeMs - World.TickMs + WorldSession.AccMs - a.StepStartMs) / Mathf.Max(1f, a.StepMs)) : 0f;
                // With an empty path the line starts at the army's own cell, and the loop below
                // draws nothing.
                var prev = a.Path.Count > 0 ? Vector3.Lerp(Pos(a.Cell), Pos(a.Path[0]), t) : Pos(a.Cell);
                // The start is lifted a flat 0.25 rather than by the cell's top height, because it
                // sits between two cells.
                prev += Vector3.up * 0.25f;
                foreach (var c in a.Path) {
                    var q = Pos(c) + Vector3.up * (TopHeight(c) + 0.08f);
                    cursor.Line(prev, q, 0.07f, new Color(1f, 1f, 1f, 0.75f));
                    prev = q;
                }
                cursor.Ring(Pos(a.Target) + Vector3.up * (TopHeight(a.Target) + 0.08f), 0.55f, 0.06f, new Color(1f, 0.9f, 0.4f, 0.95f));
            }
        }

        // Opens the battle scene at a cell, remembering where the rig was.
        void LookInside(int c) {
            WorldSession.LookingCell = c;
            returnFocus = rig.focus;
            returnDistance = rig.distance;
            SceneManager.LoadScene("Battle");
        }

        // Opens the battle scene to watch a running battle.
        void Watch(WorldBattle wb) {
            WorldSession.WatchingBattleId = wb.Id;
            returnFocus = rig.focus;
            returnDistance = rig.distance;
            SceneManager.LoadScene("Battle");
        }

        IEnumerator AutoShot() {
            // Let the world settle before the first frame.
            yield return new WaitForSeconds(2.5f);
            ScreenCapture.CaptureScreenshot("shot-world-home.png"); // before any panel opens
            UnityEngine.Debug.Log($"[Ixtera] shot shot-world-home.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            ShowGoal(); // the goal modal, exactly as it first reads
            yield return new WaitForSeconds(FogLiftSeconds); // let it settle over the dimmed world
            ScreenCapture.CaptureScreenshot("shot-hud-tile.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-hud-tile.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return null;
            if (sendArmy != null) {
                OpenArmy(sendArmy); // the army sheet
            }
            yield return new WaitForSeconds(0.6f);
            ScreenCapture.CaptureScreenshot("shot-hud-army.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-hud-army.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return null;
            CloseSheet();

            // An empty plot of yours next to the capital, with its tile sheet
            // open.
            var plots = new List<int>();
            map.Around(world.Players[Me].Capital, 1, plots);
            // DefaultIfEmpty(-1) gives -1 when no owned empty plot touches the capital, and the
            // steps below check for it.
            var empty = plots.Where(c => world.Owner[c] == Me && world.Buildings[c].Type == 0).DefaultIfEmpty(-1).First();
            if (empty >= 0) {
                rig.focus = Pos(empty);
                OpenTile(empty);
            }
            yield return new WaitForSeconds(0.6f);
            ScreenCapture.CaptureScreenshot("shot-hud-build.png");
            yield return null;
            // An empty crop plot gets a type 3 building, otherwise the empty
            // plot a type 2.
            var cropPlot = plots.Where(c => world.Owner[c] == Me && world.Buildings[c].Type == 0 && map.Type[c] == Land.Crop).DefaultIfEmpty(-1).First();
            // If neither an empty crop plot nor an empty plot was found, the cell passed here is
            // -1.
            world.Build(Me, cropPlot >= 0 ? cropPlot : empty, cropPlot >= 0 ? World.Farm : World.House);
            OpenSheet(SheetKind.Realm);
            yield return new WaitForSeconds(0.8f);
            ScreenCapture.CaptureScreenshot("shot-hud-realm.png");
            yield return null;

            // Run the sim, building on one empty plot of the capital's ring
            // at three points along the way.
            yield return new WaitForSeconds(0.3f);
            var ring = new List<int>();
            map.Around(world.Players[Me].Capital, 1, ring);
            for (var i = 0; i < 1800; i++) {
                Step();
                // Builds happen only on steps 200, 400 and 700 of the 1800 stepped.
                if (i == 200 || i == 400 || i == 700) {
                    foreach (var c in ring) {
                        if (world.Owner[c] != Me || world.Buildings[c].Type != 0) {
                            continue;
                        }
                        // Forest gets type 4, crop type 3, anything else
                        // type 2, falling back to type 2; one build per pass.
                        var t = map.Type[c] == Land.Wood ? World.LumberCamp : map.Type[c] == Land.Crop ? World.Farm : World.House;
                        // Build returns null on success here: the type-specific build stops the
                        // pass once it lands. If it fails, a type 2 is tried, and success there
                        // also ends the pass. If both fail, the next cell is tried.
                        if (world.Build(Me, c, t) == null) {
                            break;
                        }
                        if (world.Build(Me, c, World.House) == null) {
                            break;
                        }
                    }
                }
            }
            FlushFog(true);

            // The new village, from ground height, then the territory.
            CloseSheet();
            rig.focus = Pos(world.Players[Me].Capital);
            rig.distance = 9f;
            yield return new WaitForSeconds(FogLiftSeconds);
            ScreenCapture.CaptureScreenshot("shot-world-village.png");
            yield return null;
            rig.distance = 55f;
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot("shot-world-territory.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-world-territory.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return new WaitForSeconds(0.3f);

            // An idle army sent to an unclaimed holdable hex five to seven
            // hexes away.
            var army = world.Armies.Find(a => a.Owner == Me && !a.Marching);
            var target = -1;
            var near = new List<int>();
            // Around keeps only cells within seven hexes, and the distance check keeps five and
            // over, so the target lies five to seven out. The first match in Around's order wins.
            map.Around(army.Cell, 7, near);
            foreach (var c in near) {
                if (map.Holdable(c) && world.Owner[c] < 0 && map.Distance(c, army.Cell) >= 5) {
                    target = c;
                    break;
                }
            }
            if (target >= 0) {
                world.Send(army, target);
            }
            rig.focus = Pos(army.Cell);
            rig.distance = 18f;
            WorldSession.Speed = 1.0f;
            yield return new WaitForSeconds(2.0f);
            ScreenCapture.CaptureScreenshot("shot-world-march.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-world-march.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return new WaitForSeconds(0.3f);
            // Close up on the army.
            rig.focus = Pos(army.Cell);
            rig.distance = 7f;
            yield return new WaitForSeconds(0.5f);
            ScreenCapture.CaptureScreenshot("shot-world-army.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-world-army.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return new WaitForSeconds(0.3f);
            // From far out.
            rig.distance = 170f;
            yield return new WaitForSeconds(3f);
            ScreenCapture.CaptureScreenshot("shot-world-far.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-world-far.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return new WaitForSeconds(0.3f);

            // Reveal the whole map and redraw every chunk against it.
            for (var i = 0; i < map.Count; i++) {
                // Every fog pixel is set to 255 and every cell is marked seen before the fog
                // flush, so the flush sees the whole map revealed.
                fogPixels[i] = 255;
                world.Players[Me].Seen[i] = 1;
            }
            FlushFog(true);
            foreach (var ch in chunks) {
                if (ch != null) {
                    // Props and overlays were built against the old fog, so each chunk is marked
                    // for a rebuild.
                    ch.PropsDirty = true; // the first ones were cast against the old fog
                    ch.OverlayDirty = true;
                }
            }
            visibleDirty = true;
            yield return new WaitForSeconds(2f);
            ScreenCapture.CaptureScreenshot("shot-world-revealed.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-world-revealed.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return new WaitForSeconds(0.3f);
            rig.distance = 40f;
            yield return new WaitForSeconds(2f);
            ScreenCapture.CaptureScreenshot("shot-world-revealed-near.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-world-revealed-near.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return new WaitForSeconds(0.5f);

            UnityEngine.Debug.Log($"[Ixtera] world autoshot fps={fpsAvg:F0} sim={simMsAvg:F2}ms chunks={built} tiles={world.Players[Me].Tiles} battles={world.BattlesFought}");

            // An idle army attacks a bordering hex held by at least three
            // defenders.
            var troops = world.Armies.Find(a => a.Owner == Me && !a.Marching && a.BattleId == 0);
            var plot = -1;
            // This reuses the near list. Around is called again to fill it with the cells within
            // three of the capital.
            map.Around(world.Players[Me].Capital, 3, near);
            foreach (var c in near) {
                if (world.Borders(0, c) && world.GarrisonOf(c).Count >= 3) {
                    plot = c;
                    break;
                }
            }
            // The camera and the wait run only when Send returns null.
            if (troops != null && plot >= 0 && world.Send(troops, plot) == null) {
                rig.focus = Pos(plot);
                rig.distance = 12f;
                WorldSession.Speed = 4f;
                // Waits at most 100 times 0.2 s, about 20 s of real time, at four times speed for
                // the battle to open, then goes on whether or not it did.
                for (var i = 0; i < 100 && world.BattleAt(plot) == null; i++) {
                    yield return new WaitForSeconds(0.2f);
                }
                WorldSession.Speed = 1f;
                yield return new WaitForSeconds(0.5f);
                selectedCell = plot;
                yield return new WaitForSeconds(0.3f);
                ScreenCapture.CaptureScreenshot("shot-world-battle.png");
                UnityEngine.Debug.Log($"[Ixtera] shot shot-world-battle.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
                yield return new WaitForSeconds(0.3f);
            }
            // A siege: Bot 1's truce is lifted, a hex two out from its capital
            // is granted to you, and a fresh army is sent at its capital.
            var rival = world.Players[1];
            // Setting TruceUntilMs to 0 ends Bot 1's truce so its capital can be attacked.
            rival.TruceUntilMs = 0;
            map.Around(rival.Capital, 2, near);
            // Only cells exactly two out, not held by player 1 and holdable, are kept; -1 when
            // none.
            var gate = near.Where(c => map.Distance(c, rival.Capital) == 2 && world.Owner[c] != 1 && map.Holdable(c)).DefaultIfEmpty(-1).First();
            if (gate >= 0) {
                world.Grant(Me, gate);
            }
            var siege = world.Raise(Me, 140, HeroLoadout.Default(9002));
            // Without a gate the raised army stays where Raise put it.
            siege.Cell = gate >= 0 ? gate : siege.Cell;
            var laid = world.Send(siege, rival.Capital);
            // A null result from Send is logged as marching.
            UnityEngine.Debug.Log($"[Ixtera] siege set-up: {laid ?? "marching"}");
            rig.focus = Pos(rival.Capital);
            rig.distance = 12f;
            // Sped up until the battle at the capital starts.
            WorldSession.Speed = 4f;
            for (var i = 0; i < 100 && world.BattleAt(rival.Capital) == null; i++) {
                yield return new WaitForSeconds(0.2f);
            }
            WorldSession.Speed = 1f;
            selectedCell = rival.Capital;
            yield return new WaitForSeconds(0.5f);
            ScreenCapture.CaptureScreenshot("shot-world-siege.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-world-siege.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return new WaitForSeconds(0.3f);
            var fought = world.BattleAt(rival.Capital);
            // AfterSiegeShots reads siegeCell when the world view comes back from the battle
            // scene.
            siegeCell = rival.Capital;
            if (fought != null) {
                // With a battle running, the battle scene opens watching it. Otherwise the scene
                // loads with no battle id set.
                Watch(fought); // straight through to phase two
                yield break;
            }
            SceneManager.LoadScene("Battle");
        }

        // Back from the siege's battle: the besieged capital, close and far.
        IEnumerator AfterSiegeShots() {
            yield return new WaitForSeconds(1f);
            if (siegeCell >= 0) {
                rig.focus = Pos(siegeCell);
                rig.distance = 10f;
                selectedCell = siegeCell;
            }
            yield return new WaitForSeconds(2f);
            ScreenCapture.CaptureScreenshot("shot-world-rubble.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-world-rubble.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return new WaitForSeconds(0.3f);
            rig.distance = 45f; // pulled back over the conquered ground
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot("shot-world-conquest.png");
            UnityEngine.Debug.Log($"[Ixtera] shot shot-world-conquest.png at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            yield return new WaitForSeconds(0.3f);
            UnityEngine.Debug.Log($"[Ixtera] after siege: capitals taken {world.CapitalsTaken}, you {world.Players[Me].Tiles} tiles, Bot 1 {world.Players[1].Tiles} tiles at {(world.Players[1].Capital >= 0 ? map.Distance(world.Players[1].Capital, siegeCell) : -1)} hexes away");
            // The next phase of the shots runs in the battle scene.
            WorldSession.ShotPhase = 2;
            SceneManager.LoadScene("Battle");
        }

        // The audience launch: four seconds for the opening roster and the
        // fight to arrive, then the frames — the battle at medium, then pulled
        // all the way back.
        IEnumerator WatchShots() {
            yield return new WaitForSeconds(4f);
            ScreenCapture.CaptureScreenshot("shot-watch.png");
            yield return null;
            // Setting maxDist alone does not move the camera; Place applies it at once instead of
            // waiting for the next update.
            rig.distance = rig.maxDist;
            rig.Place();
            yield return new WaitForSeconds(2f);
            ScreenCapture.CaptureScreenshot("shot-watch-far.png");
            yield return null;
            // A settle command is sent so the log shows what Do returns for a watcher.
            UnityEngine.Debug.Log($"[Ixtera] watch test: observer {WorldSession.Observer}, god view {WorldSession.GodView}, me {Me}, commands refused: {WorldSession.Do(new Command { Kind = CommandKind.Build, A = 1, B = 1 })}");
            Application.Quit();
        }

        // Remembers the cells that get village life: barns, drill yards and
        // homes.
        void NoteLife(int cell, int owner, int type) {
            // Types 30, 6, 29 and 2 are the ones the life drawing reads: 30 for horses, 6 and 29
            // for drill, 2 for chimney smoke and children.
            if (type == World.Barn || type == World.Barracks || type == World.DrillGround || type == World.House) { lifeCells.Add((cell, owner, type)); }
        }

        // A translucent copy of the prop material for chimney smoke, drawn
        // after the opaque pass. Made once and reused.
        Material SmokeMaterial() {
            if (smokeMaterial == null) {
                smokeMaterial = new Material(propMaterial) { name = "Chimney smoke" };
                smokeMaterial.SetColor("_Tint", new Color(0.86f, 0.86f, 0.88f, 0.55f));
                smokeMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                smokeMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                smokeMaterial.SetFloat("_ZWrite", 0f);
                // Queue 3000 with ZWrite off and alpha blending draws the smoke after opaque
                // geometry, without hiding what lies behind it.
                smokeMaterial.renderQueue = 3000;
            }
            return smokeMaterial;
        }

        // Up to three of the realm's horses graze around each barn, each a
        // breed picked by the cell's hash.
        void DrawBarnHorses(RenderParams rp) {
            foreach (var (cell, owner, type) in lifeCells) {
                if (type != World.Barn || !world.Ready(cell)) { continue; }
                var realm = world.RealmOf(owner);
                // The number of horses is the realm's horse count capped at three; none when the
                // realm is null.
                var many = Mathf.Min(3, realm != null ? realm.Horses : 0);
                for (var h = 0; h < many; h++) {
                    var r = Hash(cell, (uint)(51 + h));
                    // Each horse uses its own hash salt (51 + h), so horses at one farm differ,
                    // and the same farm always draws the same horses.
                    var spot = EdgeSpot(cell, (int)(r % 97) + h * 2, U(r, 4) - 0.5f);
                    // The heading sways by up to 40 degrees around a hashed base.
                    var heading = U(r, 8) * 360f + Mathf.Sin(Time.time * 0.15f + h * 2f) * 40f;
                    spot += Quaternion.Euler(0f, heading, 0f) * new Vector3(0f, 0f, Mathf.Sin(Time.time * 0.1f + h) * 0.08f);
                    spot.y = Ground(spot);
                    // The hash modulo 7 picks one of the seven letters A to G.
                    ArmyPiece(rp, "horse_" + "ABCDEFG"[(int)(r % 7)], Matrix4x4.TRS(spot, Quaternion.Euler(0f, heading, 0f), Vector3.one * 0.3117693f));
                }
            }
        }

        // Where a trader is on the road now, out from its town or on the way back, and which
        // way it faces.
        Vector3 TraderAt(Transit t, out float yaw) {
            var from = Pos(t.Leg == 0 ? t.FromCell : t.ToCell);
            var to = Pos(t.Leg == 0 ? t.ToCell : t.FromCell);
            var at = Vector3.Lerp(from, to, t.Progress);
            at.y = Ground(at);
            yaw = Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
            return at;
        }

        // The merchants' carts on the roads you can see, in their owners' colours.
        void DrawTraderCarts(RenderParams rp) {
            foreach (var t in world.Transits) {
                var at = TraderAt(t, out var yaw);
                var cell = CellAtPoint(at);
                if (cell < 0 || !SeesCell(cell)) { continue; }
                var kit = KitColour[WorldSession.Slot(t.Owner) % KitColour.Length];
                ArmyPiece(rp, "cart_merchant_" + kit + "_full", Matrix4x4.TRS(at, Quaternion.Euler(0f, yaw, 0f), Vector3.one * 1.9052569f));
            }
        }

        void DrawVillageLife() {
            // smokeBatches holds instance matrices grouped by mesh piece, and is cleared each
            // frame before refilling.
            smokeBatches.Clear();
            DrawChildren();
            // Homes of a peopled realm smoke: four puffs per chimney, each
            // rising, growing and thinning on its own staggered clock.
            var cloud = props.Get("cloud_small");
            foreach (var (cell, owner, type) in lifeCells) {
                if (!world.Ready(cell) || FolkHide(owner, cell)) { continue; }
                if (type == World.House && cloud != null) {
                    var realm = world.RealmOf(owner);
                    if (realm == null || realm.Population <= 0) { continue; } // no one home, no fire
                    var yaw = 30f + (Hash(cell, 3) % 6) * 60f; // a different side of the house each
                    var anchor = Pos(cell) + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0.16f, 0f, -0.12f);
                    anchor.y = Height(cell) + 0.62f;
                    for (var p = 0; p < 4; p++) {
                        // The four puffs are a quarter cycle apart, and each loops over about 4.5
                        // s (1 / 0.22).
                        var age = Mathf.Repeat(Time.time * 0.22f + p * 0.25f + U(Hash(cell, 5), 0), 1f);
                        var at = anchor + new Vector3(age * 0.12f, age * 0.7f, age * 0.05f);
                        // The size grows from 0.05 to 0.18 but shrinks late in the cycle; at age 1
                        // it is 0.18 times 0.4, which is 0.072.
                        var size = Mathf.Lerp(0.05f, 0.18f, age) * (1f - age * age * 0.6f);
                        var piece = Matrix4x4.TRS(at, Quaternion.Euler(0f, age * 90f + p * 70f, 0f), Vector3.one * size);
                        for (var s = 0; s < cloud.meshes.Length; s++) {
                            var index = PieceOf(cloud.meshes[s], cloud.submeshes[s], null);
                            if (!smokeBatches.TryGetValue(index, out var mats)) {
                                smokeBatches[index] = mats = new List<Matrix4x4>();
                            }
                            mats.Add(piece * cloud.local[s]);
                        }
                    }
                } else if (type == World.Barracks || type == World.DrillGround) {
                    DrawDrill(cell, owner);
                }
            }
            var rp = new RenderParams(SmokeMaterial()) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off };
            // Each batch is drawn in one instanced call with the shared smoke material.
            foreach (var kv in smokeBatches) {
                if (kv.Value.Count > 0) {
                    Graphics.RenderMeshInstanced(rp, pieces[kv.Key].mesh, pieces[kv.Key].sub, kv.Value);
                }
            }
        }

        // Two children run circles beside some homes of a fed, content realm.
        void DrawChildren() {
            kidsDrawn = 0; kidsAt = null;
            if (crowdLibrary == null) { return; }
            // A realm shows children at one home, at two once it has four or
            // more homes.
            var homes = new Dictionary<int, int>();
            foreach (var (cell, owner, type) in lifeCells) {
                if (type != World.House || !world.Ready(cell)) { continue; }
                var realm = world.RealmOf(owner);
                // Children show only where the realm is not starving, has happiness of 50 or more,
                // is not hidden, and the cell's weather is below light rain.
                if (realm == null || realm.Starving || realm.Happiness < 50 || FolkHide(owner, cell) || world.LevelAt(cell) >= WeatherLevel.LightRain) { continue; }
                homes.TryGetValue(owner, out var shown);
                var alive = 0;
                // Counts every home of the owner in lifeCells, ready or not, on each pass, so the
                // work grows with the square of the home count.
                foreach (var (c, o, t) in lifeCells) { if (o == owner && t == World.House) { alive++; } }
                if (shown >= (alive >= 4 ? 2 : 1)) { continue; } // the homes of a realm share its handful
                // Half the homes skip by hash bit, except when the realm has just one home.
                if ((Hash(cell, 71) & 1) == 1 && alive > 1) { continue; } // half the homes sit it out
                homes[owner] = shown + 1;
                var home = EdgeSpot(cell, (int)(Hash(cell, 73) % 7), 0f);
                // The y is zeroed so that the ground height is taken at each child's own position
                // below.
                home.y = 0f;
                var phase = U(Hash(cell, 75), 0) * 6f;
                const float Speed = 1.7f, Radius = 0.22f;
                for (var k = 0; k < 2; k++) {
                    // Helper leading, farmhand behind.
                    var look = crowdLibrary.Get(k == 0 ? "Folk Helper" : "Folk Farmhand");
                    if (look == null) { continue; }
                    // Each child trails the other by 0.7 radians on a 0.22 circle, at 1.7 radians
                    // a second.
                    var t = Time.time * Speed + phase - k * 0.7f;
                    var offset = new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t)) * Radius;
                    var at = home + offset;
                    at.y = Ground(at);
                    // The heading is the tangent of the circle, so the children face the way they
                    // move.
                    var heading = Mathf.Atan2(-Mathf.Sin(t), Mathf.Cos(t)) * (180f / Mathf.PI); // along travel
                    var clip = look.Get("Running_A");
                    var row = look.Row(clip, Time.time * 1.2f + k * 0.3f);
                    // Each look is scaled so its height comes to 0.186; the divisor is held at 0.1
                    // or more.
                    var scale = 0.186f / Mathf.Max(0.1f, look.height);
                    var m = Matrix4x4.TRS(at, Quaternion.Euler(0f, heading - look.facing, 0f), Vector3.one * scale);
                    worldCrowd.Add(look, m, row, Color.clear);
                    kidsDrawn++;
                    kidsAt ??= at;
                }
            }
        }

        // Two soldiers train at each drill yard, picked by the cell's hash
        // among the level-1 foot types.
        void DrawDrill(int cell, int owner) {
            if (crowdLibrary == null || catalog == null) { return; }
            var target = catalog.Get("Medieval Hexagon/decoration/props/target");
            for (var k = 0; k < 2; k++) {
                var r = Hash(cell, (uint)(61 + k));
                PawnDef kind = null;
                // Bits above the lowest three pick the foot type, so the choice differs from r %
                // 89 below.
                var type = DrillTypes[(int)((r >> 3) % (ulong)DrillTypes.Length)];
                foreach (var def in PawnTable.All) {
                    if (def.Type == type && def.Level == 1 && !def.Mounted) { kind = def; break; }
                }
                var kit = kind != null ? SoldierLooks.For(kind) : null;
                var look = kit != null ? crowdLibrary.Get(kit.Look) : null;
                // Skipped when no level-1 unmounted definition or look was found, or the kit is
                // mounted.
                if (look == null || kit.Mounted) { continue; }
                // Each stands at the plot's edge facing its centre; for 1.1 s
                // of every 1.8 s it attacks, otherwise it idles.
                var post = EdgeSpot(cell, (int)(r % 89) + k * 3, U(r, 6) - 0.5f);
                var toward = post - Pos(cell);
                toward.y = 0f;
                toward.Normalize();
                post.y = Ground(post);
                var yaw = Mathf.Atan2(toward.x, toward.z) * (180f / Mathf.PI);
                // Each soldier gets its own offset of up to 3 s, so the two do not swing together.
                var beat = Mathf.Repeat(Time.time + U(r, 12) * 3f, 1.8f);
                var row = beat < 1.1f ? SoldierLooks.AttackRow(look, kit, beat, 1.1f) : SoldierLooks.IdleRow(look, kit, Time.time, (int)r);
                var sc = 0.3f / Mathf.Max(0.1f, look.height);
                var m = Matrix4x4.TRS(post, Quaternion.Euler(0f, yaw - look.facing, 0f), Vector3.one * sc);
                worldCrowd.Add(look, m, row, Color.clear);
                // Weapons and shields in hand.
                SoldierLooks.DrawHands(look, kit, m, row, catalog, null, new SoldierLooks.CatalogSink(AddFadedProp));
                // A training target in front of each soldier, further out for
                // ranged attackers, hip high.
                if (target != null) {
                    var aim = post + toward * (kit.Attack != null && kit.Attack.StartsWith("Ranged") ? 0.55f : 0.16f);
                    aim.y = Ground(aim);
                    // The target's scale is set so its height is 0.18, whatever the mesh's size.
                    var ts = 0.18f / Mathf.Max(0.01f, target.bounds.size.y); // hip height, whatever the prop says
                    AddProp(target, Matrix4x4.TRS(aim, Quaternion.Euler(0f, yaw + 180f, 0f), Vector3.one * ts));
                }
            }
        }

        void FolkNews(BattleReport r) {
            if (r.Threat || r.WinnerPlayer < 0) { return; }
            // A win outside a threat gives the winner six seconds of cheering; a negative winner
            // is skipped.
            folkCheer[r.WinnerPlayer] = Time.time + 6f;
        }

        bool Cheering(int owner) {
            return folkCheer.TryGetValue(owner, out var until) && Time.time < until;
        }

        // The animation workers play at a building type and how many of them
        // show; null and none for other types.
        static string JobOf(int type, out int show) {
            show = 2;
            if (type == World.Farm) { return "Digging"; } // farm
            if (type == World.LumberCamp || type == World.SawMill) { return "Chopping"; } // lumberyard
            if (type == World.Quarry || type == World.IronMine || type == World.GoldMine || type == World.IronQuarry || type == World.SteelWorks) { return "Pickaxing"; } // mine, foundry
            if (type == World.Blacksmith) { show = 1; return "Hammering"; } // workshop
            if (type == World.Barn) { show = 1; return "Working_A"; } // barn
            if (type == World.Harbour) { show = 1; return "Fishing_Idle"; } // fisher's
            if (type == World.Market) { return "Idle"; } // market
            // Types 8, 11, 13, 14 and 17 show two seated workers.
            if (type == World.Shrine || type == World.School || type == World.Cathedral || type == World.University || type == World.GrandLibrary) { show = 2; return "Sit_Floor_Idle"; }
            // Other types return null and show 0.
            show = 0;
            return null;
        }

        CrowdLibrary.Look FolkLook(int i) {
            if (folkLooks == null) {
                var list = new List<CrowdLibrary.Look>();
                foreach (var name in FolkNames) {
                    var look = crowdLibrary.Get(name);
                    if (look != null) { list.Add(look); }
                }
                folkLooks = list.ToArray();
            }
            // The mask clears the sign bit, so a negative i still gives an index in range. The
            // looks are built once, and null is returned when none were found.
            return folkLooks.Length == 0 ? null : folkLooks[(i & int.MaxValue) % folkLooks.Length];
        }
    }
}
