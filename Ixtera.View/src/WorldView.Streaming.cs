using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Ixtera.Sim;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        // ---------------------------------------------------------------- streaming

        void UpdateVisible()
        {
            // Each screen corner is cast onto the ground, and the chunk range covers the box
            // around all four hits; chunks outside it are not visited.
            Camera cam = Camera.main;
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            foreach (Vector2 c in new[] { new Vector2(0, 0), new Vector2(Screen.width, 0),
                                          new Vector2(0, Screen.height), new Vector2(Screen.width, Screen.height) })
            {
                if (!rig.Ground(c, out Vector3 p))
                {
                    // A corner that misses the ground looks straight ahead instead.
                    Vector3 dir = cam.transform.forward;
                    dir.y = 0;
                    // Three camera distances along the flattened view direction stands in for the
                    // horizon, so a tilted view still reaches some chunks past the visible ground.
                    p = rig.focus + dir.normalized * rig.distance * 3f;
                }
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
            }
            // A chunk spans 32 hex widths across (about 55.4 units when Sqrt3 is the square root
            // of three) and ChunkSize * 1.5 along z.
            float w = ChunkSize * Sqrt3, chunkDepth = ChunkSize * 1.5f;
            // One extra chunk on every side, so land just off screen is already built when the
            // camera pans onto it.
            const int margin = 1;
            // Clamping keeps the indices inside the chunk grid; a view wholly off the map still
            // yields a single edge chunk, never an empty range.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(minX / w) - margin, 0, chunksX - 1);
            int x1 = Mathf.Clamp(Mathf.FloorToInt(maxX / w) + margin, 0, chunksX - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(minZ / chunkDepth) - margin, 0, chunksY - 1);
            int y1 = Mathf.Clamp(Mathf.FloorToInt(maxZ / chunkDepth) + margin, 0, chunksY - 1);

            bool small = rig.distance < SmallPropsUntil;
            // Crossing the small-props distance changes what is batched even when the chunk range
            // stays the same.
            if (x0 != visX0 || x1 != visX1 || y0 != visY0 || y1 != visY1 || small != showSmall) visibleDirty = true;
            visX0 = x0; visX1 = x1; visY0 = y0; visY1 = y1; showSmall = small;

            visible.Clear();
            // At most four new chunks are built per frame (the test passes for 3, 2, 1 and 0); the
            // rest are skipped and the batch is marked dirty so the next frame tries again.
            int buildBudget = 3;
            for (int cy = y0; cy <= y1; cy++)
            for (int cx = x0; cx <= x1; cx++)
            {
                Chunk ch = chunks[cy * chunksX + cx];
                // A skipped chunk is left out of the visible list for this frame, so its land and
                // props are missing until it is built.
                if (ch == null) { if (buildBudget-- <= 0) { visibleDirty = true; continue; } ch = GetChunk(cx, cy, build: true); }
                // Chunks marked dirty are rebuilt here, while they are visible.
                if (ch.PropsDirty) { BuildProps(ch); visibleDirty = true; }
                // Overlays rebuild without forcing a rebatch, because they are drawn per chunk and
                // not through the instanced batches.
                if (ch.OverlayDirty) BuildOverlay(ch);
                // The frame stamp is what Unload measures idleness from; a chunk visible every
                // frame is never released.
                ch.UsedFrame = Time.frameCount;
                visible.Add(ch);
            }
            // A rebatch runs only after the visible list is complete, since it gathers from that
            // list.
            if (visibleDirty) Rebatch();
            Unload();
        }

        /// <summary>One instanced batch per (mesh, sub) for the frame, rebuilt only when what is on
        /// screen changes.</summary>
        void Rebatch()
        {
            // Cleared first, so a rebatch marked dirty during gathering would still be honoured
            // next frame.
            visibleDirty = false;
            while (batches.Count < pieces.Count) batches.Add(new Batch());
            // Counts are reset but the arrays are kept, so their capacity is reused from frame to
            // frame.
            foreach (Batch b in batches) b.Count = 0;
            foreach (Chunk ch in visible)
            {
                Gather(ch.Big);
                // Small props are only drawn when the camera is close.
                if (showSmall) Gather(ch.Small);
            }
        }

        /// <summary>
        /// Each key is a piece index into pieces, and batches has been grown to at least that
        /// count, so the index is valid only when keys stay below pieces.Count.
        /// </summary>
        void Gather(Dictionary<int, List<Matrix4x4>> set)
        {
            while (batches.Count < pieces.Count) batches.Add(new Batch());
            foreach (var kv in set)
            {
                Batch b = batches[kv.Key];
                int n = b.Count + kv.Value.Count;
                // Capacity grows to the next power of two that holds the total, e.g. 700 held plus
                // 500 new gives 1200 and an array of 2048.
                if (n > b.Data.Length) Array.Resize(ref b.Data, Mathf.NextPowerOfTwo(n));
                kv.Value.CopyTo(b.Data, b.Count);
                b.Count = n;
            }
        }

        // -------------------------------------------------------------- bookkeeping

        void Unload()
        {
            // Release is skipped until 160 chunks are loaded, so a small map never frees chunks it
            // will want again.
            if (built < 160) return; // nothing to release yet
            // A chunk unused for 300 frames goes; it streams straight back when needed.
            for (int i = 0; i < chunks.Length; i++)
            {
                Chunk ch = chunks[i];
                // 300 frames is about five seconds at 60 frames per second.
                if (ch == null || Time.frameCount - ch.UsedFrame < 300) continue;
                Destroy(ch.Ground); if (ch.Overlay != null) Destroy(ch.Overlay);
                // The slot is set to null so UpdateVisible rebuilds the chunk through GetChunk
                // when it comes back into view.
                chunks[i] = null; built--;
            }
        }

        /// <summary>Marks the chunks of a cell and of the cells round it (their borders and big buildings
        /// reach across) for their props, their overlay, or both to be built again.</summary>
        void Dirty(int cell, bool props = true, bool overlay = true)
        {
            for (int k = -1; k < 6; k++)
            {
                int c = k < 0 ? cell : map.Neighbor(cell, k);
                if (c < 0) continue;
                Chunk ch = chunks[c / map.Width / ChunkSize * chunksX + c % map.Width / ChunkSize];
                if (ch == null) continue;
                if (props) ch.PropsDirty = true;
                if (overlay) ch.OverlayDirty = true;
            }
        }

        void Draw()
        {
            // Streaming and rebatching come first so that every draw below uses this frame's
            // chunks.
            UpdateVisible();

            RenderParams ground = new RenderParams(groundMaterial) { shadowCastingMode = ShadowCastingMode.Off };
            foreach (Chunk ch in visible) Graphics.RenderMesh(ground, ch.Ground, 0, Matrix4x4.identity);

            RenderParams propRp = new RenderParams(propMaterial) { shadowCastingMode = ShadowCastingMode.Off };
            for (int i = 0; i < batches.Count && i < pieces.Count; i++)
            {
                Material m = pieces[i].mat;
                // A piece with its own material draws with it; otherwise it shares the common prop
                // material.
                RenderParams rp = m != null ? new RenderParams(m) { shadowCastingMode = ShadowCastingMode.Off } : propRp;
                Render(rp, pieces[i].mesh, pieces[i].sub, batches[i]);
            }
            DrawArmies(propRp);
            DrawWeather();
            UpdateWildlife();

            RenderParams over = new RenderParams(overlayMaterial) { shadowCastingMode = ShadowCastingMode.Off };
            // Overlays and the cursor come after the ground and props.
            foreach (Chunk ch in visible) if (ch.Overlay != null) Graphics.RenderMesh(over, ch.Overlay, 0, Matrix4x4.identity);
            BuildCursor();
            cursor.Build(ref cursorMesh, "Cursor");
            Graphics.RenderMesh(over, cursorMesh, 0, Matrix4x4.identity);
        }

        static void Render(RenderParams rp, Mesh mesh, int sub, Batch b)
        {
            if (b.Count == 0) return;
            // Each call is capped at 1023 instances, e.g. 2500 instances go out as 1023, 1023 and
            // 454 starting at 0, 1023 and 2046.
            for (int at = 0; at < b.Count; at += 1023)
                Graphics.RenderMeshInstanced(rp, mesh, sub, b.Data, Mathf.Min(1023, b.Count - at), at);
        }

        // ---------------------------------------------------------------- the men themselves
        /// <summary>Shows an army's captain (or hero) as a full figure, cached per army and look.
        /// False when the army has no look to show, so the caller draws its fallback.</summary>
        bool ShowCaptain(WorldArmy a, Vector3 pos, float yaw, CaptainActor.Pose pose, float phase = 0f)
        {
            int cap = World.CaptainOf(a);
            // A hero key is negative and sets the portrait apart from the hero id; a key of 0
            // means there is no look, and ShowCaptain then reports false.
            long key = cap < 0 ? (a.Hero != null ? -1000L * (a.Hero.PortraitId + 1) - a.Hero.HeroId : 0)
                               : UnitKey(a.Troops[cap]);
            return key != 0 && PlaceCaptain(a.Id, key,
                () => cap < 0 ? UnitShot.HeroModel(a.Hero, pos, yaw) : UnitShot.Model(a.Troops[cap], pos, yaw),
                pos, yaw, pose, phase);
        }

        // The key is the man's look, not his place in the order of battle.
        static long UnitKey(PawnDef d) => d.Id * 1000L + d.Level * 10 + (d.Mounted ? 1 : 0);

        bool PlaceCaptain(int id, long key, Func<GameObject> make, Vector3 pos, float yaw, CaptainActor.Pose pose, float phase)
        {
            // A figure is rebuilt when the army is new, its look key has changed, or its object
            // has been destroyed.
            if (!captains.TryGetValue(id, out var cap) || cap.key != key || cap.go == null)
            {
                // The default tuple for an unknown id has a null go, so nothing is destroyed then.
                if (cap.go != null) Destroy(cap.go);
                GameObject made = make();
                if (made != null)
                {
                    // The model is scaled down to fit the world map's scale.
                    made.transform.localScale *= 0.25980777f;
                    // A man's shadow is a handspan; none is cast.
                    foreach (Renderer r in made.GetComponentsInChildren<Renderer>())
                        r.shadowCastingMode = ShadowCastingMode.Off;
                }
                // A failed make is still cached with its key, so the same missing look is not
                // retried every frame.
                cap = (made, key, Time.frameCount);
            }
            // No figure: the caller draws what it always did.
            if (cap.go == null) { captains[id] = cap; return false; }
            cap.go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
            if (!cap.go.activeSelf) cap.go.SetActive(true);
            var actor = cap.go.GetComponent<CaptainActor>();
            if (actor != null) actor.Show(pose, phase);
            // The frame stamp marks the figure as shown; TidyCaptains hides every figure without
            // this frame's stamp.
            captains[id] = (cap.go, key, Time.frameCount);
            return true;
        }

        // One figure of an army out on the ground, queued for the crowd pipeline. Returns false
        // when there is no crowd pipeline or no look to draw it with.
        bool DrawRaider(WorldArmy a, Vector3 pos, float yaw)
        {
            if (crowdLibrary == null || worldCrowd == null) return false;
            int cap = World.CaptainOf(a);
            // The index is also bounded above, because CaptainOf may return a slot outside the
            // troop list.
            if (cap < 0 || cap >= a.Troops.Count) return false;
            SoldierLooks.Kit kit = SoldierLooks.For(a.Troops[cap]);
            CrowdLibrary.Look look = kit != null ? crowdLibrary.Get(kit.Look) : null;
            if (look == null) return false;

            CrowdLibrary.Clip clip = look.Get(a.Marching ? "Walk" : "Idle");
            // Each army gets its own phase offset so they do not all step alike.
            float row = look.Row(clip, Time.time + a.Id * 0.41f);
            // The look is scaled to a height of 0.62 whatever its own size, and its height is
            // taken as at least 0.1 so the division cannot blow up.
            Matrix4x4 m = Matrix4x4.TRS(pos, Quaternion.Euler(0, yaw - look.facing, 0), Vector3.one * (RaiderHeight / Mathf.Max(0.1f, look.height)));
            raidersToDraw.Add((look, kit, m, row));
            return true;
        }

        void DrawQueuedRaiders()
        {
            // The queue is filled in DrawArmies and emptied here, so a raider is sent to the crowd
            // once per draw.
            foreach (var (look, kit, m, row) in raidersToDraw)
            {
                worldCrowd.Add(look, m, row, Color.clear);
                SoldierLooks.DrawHands(look, kit, m, row, catalog, null, AddTintedProp);
            }
            raidersToDraw.Clear();
        }

        void TidyCaptains()
        {
            List<int> stale = null;
            foreach (var kv in captains)
            {
                // Only figures placed this frame are left untouched.
                if (kv.Value.frame == Time.frameCount) continue;
                // A man not shown this frame is hidden; one whose army is gone is freed.
                if (kv.Value.go != null && kv.Value.go.activeSelf) kv.Value.go.SetActive(false);
                // Ids are collected and removed after the loop, because the dictionary cannot
                // change while it is being iterated.
                if (!world.Armies.Exists(x => x.Id == kv.Key)) (stale ?? (stale = new List<int>())).Add(kv.Key);
            }
            if (stale != null) foreach (int id in stale) { if (captains[id].go != null) Destroy(captains[id].go); captains.Remove(id); }
        }

        void DrawArmies(RenderParams prop)
        {
            foreach (Batch b in armyBatches.Values) b.Count = 0;
            raidersToDraw.Clear();
            // Positions are drawn 100 ms behind world time, plus the time built up since the last
            // tick, so movement eases between ticks.
            float now = world.TimeMs - World.TickMs + WorldSession.AccMs;

            foreach (WorldArmy a in world.Armies)
            {
                // Armies in a battle are drawn only by the battle code below.
                if (a.BattleId != 0) continue;
                Vector3 p = Pos(a.Cell);
                float yaw = 0;
                if (a.Marching)
                {
                    // Only the next cell of the path is used; the figure slides from its cell
                    // toward it.
                    Vector3 to = Pos(a.Path[0]);
                    float u = Mathf.Clamp01((now - a.StepStartMs) / Mathf.Max(1, a.StepMs));
                    // A column makes no sense to draw for someone else's march across unseen ground.
                    if (a.Owner != Me && !SeesCell(a.Cell) && !SeesCell(a.Path[0])) continue;
                    p = Vector3.Lerp(p, to, u);
                    // The height blends between the two cells, with water floored at 0, and a
                    // small hop of up to 0.12 twice per step.
                    p.y = Mathf.Lerp(Mathf.Max(0, Height(a.Cell)), Mathf.Max(0, Height(a.Path[0])), u) + Mathf.Abs(Mathf.Sin(u * Mathf.PI * 2)) * 0.12f;
                    yaw = Mathf.Atan2(to.x - Pos(a.Cell).x, to.z - Pos(a.Cell).z) * Mathf.Rad2Deg;
                }
                else
                {
                    if (a.Owner != Me && !SeesCell(a.Cell)) continue; // a camp out of view shows nothing
                    p.y = Mathf.Max(0, Height(a.Cell));
                    // Armies camped on the same cell take seats in list order.
                    int seat = 0;
                    foreach (WorldArmy o in world.Armies)
                    {
                        // Seats count only the camped armies on this cell that come before this
                        // one in the list, so every army's seat stays stable while the list order
                        // holds.
                        if (o == a) break;
                        if (!o.Marching && o.Cell == a.Cell) seat++;
                    }
                    Building b = world.Buildings != null ? world.Buildings[a.Cell] : default;
                    if (b.Type != 0 && !world.IsWild(a.Owner))
                    {
                        if (world.IsCapital(a.Cell) || b.Type == World.Hall || World.DefOf(b.Type).Great)
                        {
                            // At a capital, hall or great building, only the first camped army
                            // plants a flag; the others draw nothing.
                            if (seat != 0) continue; // one banner per building
                            string col = KitColour[WorldSession.Slot(a.Owner) % KitColour.Length];
                            // The banner stands on the building's top, worked out when it was laid.
                            float h = buildingTop.TryGetValue(a.Cell, out float top) ? top : RoofFlagHeight;
                            ArmyPiece(prop, "flag_" + col, Matrix4x4.TRS(p + Vector3.up * h, Quaternion.identity, Vector3.one * 1.2990386f));
                            continue;
                        }
                        // Around other buildings, armies stand 0.8 out on a ring, 40 degrees
                        // apart, starting at 210 degrees.
                        p += Quaternion.Euler(0, 210 + seat * 40, 0) * new Vector3(0f, 0f, 0.8f);
                    }
                    else
                    {
                        // A lone army stands at the centre; with company, seats spread 0.45 out at
                        // 120-degree steps.
                        p += Quaternion.Euler(0, seat * 120 + 30, 0) * new Vector3(0f, 0f, seat == 0 && !Crowded(a) ? 0f : 0.45f);
                    }
                }
                bool wild = world.IsWild(a.Owner);
                string kit = KitColour[WorldSession.Slot(a.Owner) % KitColour.Length];
                string unit = wild ? "unit" : "unit_" + kit + "_full";
                Matrix4x4 place = Matrix4x4.TRS(p, Quaternion.Euler(0, yaw, 0), Vector3.one * 1.9052569f);
                // Wild armies go through the crowd pipeline; everyone else shows a captain.
                if (!wild || !DrawRaider(a, p, yaw))
                {
                    // Your own camped captain turns to face 180 degrees; a marching one faces
                    // along the route.
                    if (wild || !ShowCaptain(a, p, a.Marching ? yaw : 180f, a.Marching ? CaptainActor.Pose.Marching : CaptainActor.Pose.Idle))
                    {
                        ArmyPiece(prop, unit, place * Matrix4x4.Translate(new Vector3(0, 0, 0.13f)));
                        ArmyPiece(prop, unit, place * Matrix4x4.Translate(new Vector3(-0.12f, 0, -0.08f)));
                        ArmyPiece(prop, unit, place * Matrix4x4.Translate(new Vector3(0.12f, 0, -0.08f)));
                    }
                    // On the way, your own flag marks the destination.
                    if (a.Marching && !wild)
                    {
                        if (a.Owner == Me && a.Target >= 0)
                            ArmyPiece(prop, "flag_" + kit, Matrix4x4.TRS(Pos(a.Target) + Vector3.up * TopHeight(a.Target), Quaternion.identity, Vector3.one * 1.9052569f));
                    }
                    else ArmyPiece(prop, wild ? "banner" : "flag_" + kit, place * Matrix4x4.Translate(new Vector3(0, 0, -0.25f)));
                }
            }

            // Battles on the ground: two ranks, swords crossed above them.
            foreach (WorldBattle wb in world.Battles)
            {
                // A battle shows when its cell is visible or when you take part in it.
                if (!SeesCell(wb.Cell) && !wb.Players.Contains(Me)) continue;
                Vector3 c = Pos(wb.Cell) + Vector3.up * Mathf.Max(0, Height(wb.Cell));
                const float gap = 1.9052569f;
                var left = BattleFront(wb, false);
                var right = BattleFront(wb, true);
                // Fighters take turns attacking, alternating sides.
                var offense = new List<(bool, int)>();
                // Turns alternate between sides, left first: L0, R0, L1, R1, with missing fighters
                // left out.
                for (int i = 0; i < 2; i++) { if (i < left.Count) offense.Add((false, i)); if (i < right.Count) offense.Add((true, i)); }
                // The battle id shifts the timing, so battles nearby do not strike in step.
                float step = (UnityEngine.Time.time + wb.Id * 0.37f) / BattleTurnSeconds;
                // With four fighters and step 9.5, fighter 1 attacks and phaseT is 0.5.
                int phase = offense.Count > 0 ? (int)step % offense.Count : -1;
                float phaseT = step - Mathf.Floor(step);
                for (int i = 0; i < offense.Count; i++)
                {
                    var (defending, idx) = offense[i];
                    var group = defending ? right : left;
                    (int army, long key, Func<GameObject> make, int owner) u = group[idx];
                    float across = group.Count == 1 ? 0 : (idx == 0 ? -0.2f : 0.2f);
                    Vector3 pos = c + new Vector3((defending ? 0.3f : -0.3f) * gap, 0, across * gap);
                    float yaw = defending ? -90 : 90;
                    if (!PlaceCaptain(u.army, u.key, u.make, pos, yaw, i == phase ? CaptainActor.Pose.Attacking : CaptainActor.Pose.Idle, phaseT))
                    {
                        string name = u.owner < 0 || world.IsWild(u.owner) ? "unit" : "unit_" + KitColour[WorldSession.Slot(u.owner) % KitColour.Length] + "_full";
                        ArmyPiece(prop, name, Matrix4x4.TRS(pos, Quaternion.Euler(0, yaw, 0), Vector3.one * gap));
                    }
                }
                float swing = Mathf.Sin(UnityEngine.Time.time * 6f) * 15f;
                Matrix4x4 swords = Matrix4x4.TRS(c, Quaternion.identity, Vector3.one * gap);
                ArmyPiece(prop, "sword", swords * Matrix4x4.TRS(new Vector3(0, 0.45f, 0), Quaternion.Euler(0, 0, 35 + swing), Vector3.one * 1.1f));
                ArmyPiece(prop, "sword", swords * Matrix4x4.TRS(new Vector3(0, 0.45f, 0), Quaternion.Euler(0, 0, -35 - swing), Vector3.one * 1.1f));
            }

            // Figures not placed this frame, in the field or in a battle, are hidden or freed.
            TidyCaptains();

            DrawTraderCarts(prop);
            DrawBarnHorses(prop);

            // Batches are emptied at the start of this method, so these are drawn every frame and
            // not cached.
            foreach (var kv in armyBatches) Render(prop, pieces[kv.Key].mesh, pieces[kv.Key].sub, kv.Value);
            if (!loggedArmies)
            {
                loggedArmies = true;
                int n = 0; foreach (Batch b in armyBatches.Values) n += b.Count;
                Debug.Log($"[Ixtera] army pieces drawn {n} in {armyBatches.Count} batches; unit prop {props.Get("unit_blue_full") != null}");
            }
        }

        // The figures standing on one side of a battle, at most two.
        List<(int, long, Func<GameObject>, int)> BattleFront(WorldBattle w, bool defending)
        {
            var front = new List<(int, long, Func<GameObject>, int)>();
            // Only armies with fighters still standing take a place in the ranks.
            var holding = new HashSet<Army>();
            Fighter captain = null;
            foreach (Fighter f in w.Battle.Fighters)
            {
                if (f.Dead || f.IsDoor || f.IsTower || f.Army == null) continue;
                holding.Add(f.Army);
                // A fighter with camp 100 is the first picked as the holding's own captain.
                if (captain == null && f.Army.Camp == World.GarrisonCamp) captain = f;
            }
            // The holding's own captain stands with the defenders.
            if (defending && captain?.Def != null)
            {
                PawnDef d = captain.Def;
                Vector3 place = Pos(w.Cell);
                // This id, below minus a million, cannot clash with a real army's id in the
                // captain cache.
                front.Add((-1000000 - w.Id, UnitKey(d), () => UnitShot.Model(d, place, 0f), -1));
            }
            // Sorted by id, so the order does not depend on the dictionary's.
            var order = new List<Army>(w.Sides.Keys);
            order.Sort((x, y) => x.Id.CompareTo(y.Id));
            foreach (Army k in order)
            {
                if (front.Count >= 2) break;
                WorldArmy wa = w.Sides[k];
                // This reads as (wa.Owner == w.Defender) != defending, which keeps only armies on
                // the asked-for side.
                if (wa.Owner == w.Defender != defending || !holding.Contains(k)) continue;
                AddFront(front, wa);
            }
            // Queued armies fill the ranks that are left.
            foreach ((WorldArmy k, _) in w.Queue)
            {
                if (front.Count >= 2) break;
                if (k.Owner == w.Defender != defending) continue;
                AddFront(front, k);
            }
            return front;
        }

        void AddFront(List<(int, long, Func<GameObject>, int)> front, WorldArmy a)
        {
            int cap = World.CaptainOf(a);
            long key = cap < 0 ? (a.Hero != null ? -1000L * (a.Hero.PortraitId + 1) - a.Hero.HeroId : 0)
                               : UnitKey(a.Troops[cap]);
            Vector3 where = Pos(a.Cell);
            front.Add((a.Id, key, () => key == 0 ? null
                : cap < 0 ? UnitShot.HeroModel(a.Hero, where, 0f) : UnitShot.Model(a.Troops[cap], where, 0f), a.Owner));
        }

        // Who is standing in this battle, by how many, per camp.
        static string Standing(WorldBattle w)
        {
            var count = new SortedDictionary<int, int>();
            foreach (Fighter f in w.Battle.Fighters)
                if (!f.Dead && !f.IsDoor && !f.IsTower) count[f.Camp] = count.TryGetValue(f.Camp, out int n) ? n + 1 : 1;
            var names = new List<string>();
            foreach (var kv in count) names.Add($"{WorldSession.CampName(kv.Key)} {kv.Value}");
            return string.Join(" v ", names);
        }

        // Whether another army is camped on the same cell.
        bool Crowded(WorldArmy a)
        {
            foreach (WorldArmy o in world.Armies)
                if (o != a && !o.Marching && o.Cell == a.Cell) return true;
            return false;
        }

        void ArmyPiece(RenderParams rp, string name, Matrix4x4 m)
        {
            PropLibrary.Prop p = props.Get(name);
            if (p == null) return;
            for (int i = 0; i < p.meshes.Length; i++)
            {
                int piece = PieceOf(p.meshes[i], p.submeshes[i], null);
                if (!armyBatches.TryGetValue(piece, out Batch b)) armyBatches[piece] = b = new Batch();
                // This doubling relies on Data starting with a capacity above zero.
                if (b.Count == b.Data.Length) Array.Resize(ref b.Data, b.Count * 2);
                b.Data[b.Count++] = m * p.local[i];
            }
        }

        // ------------------------------------------------------------------- input

        void HandlePointer()
        {
            hoverCell = -1;
            // Hover only follows a mouse, not a touch.
            bool touch = Input.touchCount > 0;
            Vector2 p = touch ? Input.GetTouch(0).position : (Vector2)Input.mousePosition;
            if (!touch && !Ui.OverUi(p) && PickCell(p, out int c, out _)) hoverCell = c;

            if (painting) { hoverCellForPaint = !Ui.OverUi(p) && PickCell(p, out int c2, out _) ? c2 : -1; PaintPointer(Ui.OverUi(p)); return; }

            bool down = touch ? Input.GetTouch(0).phase == TouchPhase.Began : Input.GetMouseButtonDown(0);
            // A release counts only when a single touch ends; pinches never tap.
            bool up = touch ? Input.touchCount == 1 && Input.GetTouch(0).phase == TouchPhase.Ended : Input.GetMouseButtonUp(0);
            // A second finger cancels the press, so a pinch or pan does not end in a tap.
            if (touch && Input.touchCount > 1) pressed = false;
            if (down) { pressAt = p; pressed = !Ui.OverUi(p) && UiButton.ClickFrame != Time.frameCount; }
            // A tap on a control must not also read as a tap on the world standing under it.
            if (up && UiButton.ClickFrame == Time.frameCount) pressed = false;
            if (up && pressed)
            {
                pressed = false;
                // A press counts as a tap only when it moves less than 1.5% of the screen height,
                // e.g. 16 pixels on a 1080-pixel screen.
                if ((p - pressAt).magnitude < Screen.height * 0.015f && PickCell(p, out int cell, out _)) Tap(cell);
            }
        }

        void Tap(int cell)
        {
            if (cell < 0) return;
            if (StoryRunner.Waits("select"))
            {
                // Tapping one of your idle armies in the field opens it.
                WorldArmy mine = world.Armies.Find(a => a.Owner == Me && a.Cell == cell && !a.Marching && a.BattleId == 0);
                if (mine != null) { OpenArmy(mine); return; }
            }
            // While an army is selected and no sheet is open, tapping another cell marks that army
            // to be sent there.
            if (selectedArmy != null && sheetKind == SheetKind.None && selectedArmy.Cell != cell) sendArmy = selectedArmy;
            // A second tap on the tile whose sheet is open closes it.
            if (sheetKind == SheetKind.Tile && sheetCell == cell) { CloseSheet(); return; }
            OpenTile(cell);
        }
    }
}
