using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
#if OLD_TABLES // wallTop is built from its copy in BattleView.Fields.cs
        private float wallTop;                 // how far a fighter on the wall stands above the ground
#endif

        /// <summary>A flat ring on the ground, from the inner to the outer radius.</summary>
        private static UnityEngine.Mesh RingMesh(float inner, float outer)
        {
            // There are two vertices per step around the ring, inner at 2i and outer at 2i+1; j
            // wraps the last quad back to the first.
            var v = new List<Vector3>();
            var tris = new List<int>();
            int n = 24;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v.Add(dir * inner);
                v.Add(dir * outer);
                int j = (i + 1) % n;
                tris.Add(i * 2); tris.Add(j * 2); tris.Add(i * 2 + 1);
                tris.Add(i * 2 + 1); tris.Add(j * 2); tris.Add(j * 2 + 1);
            }
            var m = new Mesh { name = "Camp ring" };
            m.SetVertices(v);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Every troop type once, both camps, facing each other across the lineup.</summary>
        private void DrawLineup()
        {
            int[] types = { PawnType.Pikeman, PawnType.Peltast, PawnType.Archer, PawnType.Sowar, PawnType.Machine, PawnType.Cateran };
            for (int i = 0; i < types.Length; i++)
                for (int camp = 0; camp < 2; camp++)
                {
                    // Types sit 1 unit apart along x, starting 1.5 left of centre; camp 1 stands
                    // 1.2 behind camp 0.
                    var pos = new Vector3(((i) - 1.5f) * 1f, 0f, camp * -1.2f);
                    int color = camp == 0 ? 2 : 1; // who walks toward whom
                    // one model per type, its level 1 definition: its own look when it has one,
                    // else the parts kit
                    PawnDef pd = null;
                    foreach (var d in PawnTable.All)
                        if (d.Type == types[i] && d.Level == 1)
                        {
                            pd = d;
                            break;
                        }
                    SoldierLooks.Kit sk = null;
                    // Camp -1 is passed, so the lookup is not tied to either side.
                    var lk = pd != null ? LookOf(pd, out sk, -1) : null;
                    if (lk != null)
                    {
                        float row = camp == 0 ? SoldierLooks.IdleRow(lk, sk, 0.5f, 0)
                            : SoldierLooks.AttackRow(lk, sk, 0.45f, 1f);
                        DrawAnimated(sk, lk, color, pos, 90f, row, false, false, 0f);
                    }
                    else
                        DrawSoldier(types[i], color, 0, Matrix4x4.TRS(
                            pos, Quaternion.Euler(0f, 90f, 0f), Vector3.one * UnitScale), camp);
                }
            // the arrow piece on its own
            if (kit.Arrow != null)
            {
                var a = kit.Arrow;
                var m = Matrix4x4.TRS(new Vector3(0f, 0.6f, 0.8f),
                    Quaternion.LookRotation(Vector3.right), Vector3.one * 1.6887501f);
                Piece(a, m);
            }
        }

        /// <summary>A unit drawn from its crowd look: on its horse when mounted, with a camp ring under it while alive.</summary>
        private void DrawAnimated(SoldierLooks.Kit sk, CrowdLibrary.Look lk, int kitColour, Vector3 pos, float yaw,
            float row, bool flash, bool dead, float deadSince)
        {
            var rot = Quaternion.Euler(0f, yaw, 0f);
            // A null material leaves each piece its own; the flash one overrides it.
            var mat = flash ? flashMaterial : null; // a struck unit takes the flash tint
            // the robot stands a little higher while it is alive
            if (sk.Look == "Robot" && !dead) pos.y += 0.35f;
            Matrix4x4 slot;
            if (sk.Mounted)
            {
                var horsePos = pos;
                var horseRot = rot;
                // a dead horse goes down with its rider and stays down
                if (dead) SoldierKit.Fall(Mathf.Min(1f, deadSince / 900f), ref horsePos, ref horseRot);
                var h = kit.DrawHorse(kitColour, Matrix4x4.TRS(horsePos, horseRot, Vector3.one * UnitScale), mat, pieceSink);
                slot = SoldierLooks.Saddle(lk, h); // on the horse's back, the rider following its fall
            }
            else
                slot = Matrix4x4.TRS(pos, rot, Vector3.one * 0.25f);
            // A clear tint means no flash; a struck unit gets white at alpha 0.6.
            crowd.Add(lk, slot, row, flash ? new Color(1f, 1f, 1f, 0.6f) : Color.clear);
            // the hands carry the catalogue's pieces
            SoldierLooks.DrawHands(lk, sk, slot, row, catalog, mat, catalogSink);
            // and a coloured ring for the camp, so a unit's camp still reads as colour
            if (!dead) // a unit that has gone down has none
            {
                // The ring mesh is shared and made on first use.
                if (campRing == null) campRing = RingMesh(0.15f, 0.2f);
                var r = BatchFor(CampMaterial(kitColour), campRing);
                // The ring sits at LineLift on the ground, not at pos.y, so it stays flat under a
                // raised or mounted unit.
                r.Add(Matrix4x4.TRS(new Vector3(pos.x, LineLift, pos.z), Quaternion.identity, Vector3.one));
            }
        }

        /// <summary>
        /// Draws every fighter at its place between the last two sim frames, then the shots in
        /// flight, the ground, the batches and the overlays.
        /// </summary>
        private void Draw()
        {
            // Every batch is emptied but kept, so its material, mesh and instance array are
            // reused; only what is added this frame gets drawn.
            foreach (var g in batches.Values)
                g.Count = 0;
            // last frame's poisoned set becomes the one to compare against
            var was = poisonedLast;
            poisonedLast = poisonedNow;
            poisonedNow = was;
            poisonedNow.Clear();
            crowd.Clear(); // the crowd batch, drawn in one call at the end
            heroRings.Clear();
            DrawEffects();
            // a watched live fight runs on the world's clock, a plain battle on its own
            float timeMs = live != null
                ? battle.TimeMs - World.TickMs + (liveOver ? World.TickMs : WorldSession.AccMs)
                : battle.TimeMs - Battle.TickMs + accMs;
            bool haveUnits = HasUnits && kit != null;
            if (lineup && haveUnits)
            {
                DrawLineup();
            }

            DrawTown();
            DrawPlotBuilding();
            DrawObstacles();
            foreach (var f in battle.Fighters)
            {
                if (lineup) break; // the lineup drew instead
                bool hero = f.Def.Type == PawnType.Hero && HasHeroes;
                SoldierLooks.Kit sk = null;
                var look = haveUnits && !hero ? LookOf(f.Def, out sk, f.Camp) : null;
                bool animated = look != null;
                // Heroes are never dropped here. A breached gate with the KayKit pack stays as
                // rubble; any other dead fighter is skipped once its time on the ground has
                // passed, 900 ms for the plain models or the look's own span.
                if (f.Dead && !hero)
                {
                    if (f.IsDoor && HasKayKit)
                        ; // a breached gate stays, as rubble
                    else
                    {
                        float left = animated ? SoldierLooks.DeadForMs(look)
                            : 900f;
                        if (timeMs - f.DiedAtMs > left)
                            continue;
                    }
                }

                var pos = CellPos(f.Cell);
                // The last drawn facing carries over when a fighter is neither moving nor
                // striking; a fighter never seen before faces by camp, camp 2 toward 180 degrees
                // and the rest toward 0.
                float facing = this.facing.TryGetValue(f.Id, out var fa) ? fa : (f.Camp == 2 ? 180f : 0f);
                float strike = 0f, strikeAt = -1f, moveTime = 0f;
                if (f.Act == Act.Moving && f.FromCell != f.Cell)
                {
                    var from = CellPos(f.FromCell);
                    // Walk progress from 0 at the act's start to 1 at its end; the span is at
                    // least 1 ms, so a zero-length act snaps to the end instead of dividing by
                    // zero.
                    float t = Mathf.Clamp01((timeMs - f.ActStartMs) / Mathf.Max(1f, f.ActEndMs - f.ActStartMs));
                    moveTime = t;
                    pos = Vector3.Lerp(from, pos, t);
                    if (!hero && !animated) pos.y += SoldierKit.Hop(t);
                    facing = Yaw(CellPos(f.Cell) - from);
                }
                else if (f.Act == Act.Swinging && f.TargetCell >= 0)
                {
                    var to = CellPos(f.TargetCell) - pos;
                    facing = Yaw(to);
                    float dur = Mathf.Max(1f, f.HitAtMs - f.ActStartMs);
                    // Strike progress runs to 1 at the hit time, not the act's end, and is left
                    // unclamped, so it can go past 1 after the hit; SoldierKit.Strike gets the raw
                    // value.
                    float ct = (timeMs - f.ActStartMs) / dur;
                    strikeAt = ct;
                    strike = SoldierKit.Strike(ct);
                    if (!f.Def.IsRanged && !hero && !animated && to.sqrMagnitude > 0.001f)
                        pos += to.normalized * 0.22f * strike; // forward lunge at the target
                }

                // Stored every frame so a fighter that stops keeps the way it last faced.
                this.facing[f.Id] = facing;
                // a fighter on the wall stands on its top
                if (f.OnWall && wallBattle) pos.y += wallTop;
                DrawBuffs(f, pos);
                NoteHpBar(f, pos);
                if (hero)
                    DrawHero(f, pos, facing, timeMs);
                else if (animated)
                {
                    // The flash holds while the sim's own time has not passed the stored end, so
                    // it follows sim frames rather than the smoothed draw time.
                    bool flash = flashUntil.TryGetValue(f.Id, out int ft) && !(battle.TimeMs > ft);
                    float deadFor = f.Dead ? timeMs - f.DiedAtMs : 0f;
                    // a body sinks into the ground over its last 1.5 s
                    if (f.Dead) pos.y -= Mathf.Clamp01((deadFor - (SoldierLooks.DeadForMs(look) - 1500f)) / 1500f) * 0.3f;
                    DrawAnimated(sk, look, Kit(f.Camp), pos, facing, RowOf(f, sk, look, timeMs), flash, f.Dead,
                        deadFor);
                }
                else
                {
                    var rot = Quaternion.Euler(0f, facing, 0f);
                    if (f.Dead) SoldierKit.Fall((timeMs - f.DiedAtMs) / 900f, ref pos, ref rot);
                    bool flash = flashUntil.TryGetValue(f.Id, out var fr) && !(battle.TimeMs > fr);
                    var mat = flash ? flashMaterial : CampMaterial(f.Camp);
                    // the KayKit castle while it stands, the rubble once it is breached;
                    // without the pack the grey cube stays
                    if (f.IsDoor && HasKayKit && wallBattle)
                        DrawWallCorner(f, flash);
                    else if (f.IsDoor && HasKayKit)
                    {
                        string model = f.Dead ? "building_destroyed" : "building_castle_" + CampColour(Kit(f.Camp));
                        var prop = props.Get(model);
                        if (prop != null)
                        {
                            var bm = Matrix4x4.TRS(CellPos(f.Cell), Quaternion.Euler(0f, 30f,
                                0f), Vector3.one * ((townLayout != null ? 2.4f : 1.5f) * KayKitScale));
                            for (int pi = 0; pi < prop.meshes.Length; pi++)
                            {
                                var b = BatchFor(flash ? flashMaterial : kaykitMaterial, prop.meshes[pi],
                                    prop.submeshes[pi]);
                                var m = bm * prop.local[pi];
                                b.Add(m);
                            }
                        }
                    }
                    else if (f.IsDoor)
                    {
                        var b = BatchFor(flash ? flashMaterial : doorMaterial, cube);
                        var m = Matrix4x4.TRS(pos + Vector3.up * 0.5f, Quaternion.identity,
                            new Vector3(0.8f, 1.0f, 0.8f));
                        b.Add(m);
                    }
                    else if (!(f.IsTower && HasKayKit && wallBattle && DrawWallArcher(f, pos, facing, timeMs)))
                    {
                        // With the pack but no wall battle, a tower draws nothing here.
                        if (!f.IsTower || !HasKayKit)
                        {
                            // without the pack a tower is a grey cylinder
                            if (f.IsTower)
                            {
                                var b = BatchFor(mat, cylinder);
                                var m = Matrix4x4.TRS(pos + Vector3.up * 1.35f, Quaternion.identity,
                                    new Vector3(0.35f, 0.35f, 0.35f));
                                b.Add(m);
                            }
                            else
                            {
                                // a siege engine or the catapult when this side has a model for it,
                                // else the assembled soldier, else the grey shapes
                                if (haveUnits && DrawVehicle(f.Def.Id, Kit(f.Camp), pos, rot, strike,
                                        flash ? flashMaterial : null, strikeAt, moveTime))
                                    ;
                                else if (haveUnits && f.Def.Type == PawnType.Machine
                                    && DrawCatapult(Kit(f.Camp), pos, rot, flash ? flashMaterial : null,
                                        f.Dead ? -1f : strikeAt, moveTime))
                                    ;
                                else if (haveUnits)
                                    DrawSoldier(f.Def.Type, Kit(f.Camp), f.Def.Id, Matrix4x4.TRS(pos, rot,
                                        Vector3.one * UnitScale), strike, flash ? flashMaterial : null);
                                else
                                    switch (f.Def.Type)
                                    {
                                        case PawnType.Peltast:
                                            var kb = BatchFor(mat, cube);
                                            var km = Matrix4x4.TRS(pos + Vector3.up * 0.32f, rot,
                                                new Vector3(0.48f, 0.64f, 0.28f));
                                            kb.Add(km);
                                            break;
                                        case PawnType.Archer:
                                            var ab = BatchFor(mat, cylinder);
                                            var am = Matrix4x4.TRS(pos + Vector3.up * 0.36f, rot,
                                                new Vector3(0.26f, 0.36f, 0.26f));
                                            ab.Add(am);
                                            break;
                                        case PawnType.Sowar:
                                            var cb = BatchFor(mat, cube);
                                            var cm = Matrix4x4.TRS(pos + Vector3.up * 0.25f, rot,
                                                new Vector3(0.3f, 0.3f, 0.72f));
                                            cb.Add(cm);
                                            var hb = BatchFor(mat, capsule);
                                            var hm = Matrix4x4.TRS(pos + Vector3.up * 0.58f, rot,
                                                new Vector3(0.22f, 0.2f, 0.22f));
                                            hb.Add(hm);
                                            break;
                                        default:
                                            var pb = BatchFor(mat, capsule);
                                            var pm = Matrix4x4.TRS(pos + Vector3.up * 0.35f, rot,
                                                new Vector3(0.32f, 0.35f, 0.32f));
                                            pb.Add(pm);
                                            break;
                                    }
                            }
                        }
                    }
                }
            }

            // the fire and poison effects, made once on first use
            if (fx == null && !fxTried)
            {
                fxTried = true;
                fx = BattleFx.Make(transform);
            }

            flying.Clear();
            foreach (var p in battle.Projectiles)
            {
                var target = battle.Get(p.TargetId);
                if (target == null)
                    continue;
                // A shot whose target is gone, or whose launch time is still ahead of the drawn
                // time, is not shown.
                if (timeMs < p.LaunchMs) continue; // not launched yet
                var from = CellPos(p.FromCell) + Vector3.up * 0.6f;
                // a shot from a tower or the wall leaves from the wall's height
                if (wallBattle)
                {
                    var atk = battle.Get(p.AttackerId);
                    if (atk != null && (atk.IsTower || atk.OnWall)) from += Vector3.up * wallTop;
                }

                bool burn = p.BulletId == 5003 || p.BulletId == 5004;
                var aimPoint = CellPos(target.Cell) + Vector3.up *
                              (0.4f + (target.OnWall && wallBattle ? wallTop : 0f));
                // Progress along the flight, clamped to 0..1; the duration is at least 1 ms so a
                // shot landing the instant it launches does not divide by zero.
                float t = Mathf.Clamp01((timeMs - p.LaunchMs) / Mathf.Max(1f, p.LandMs - p.LaunchMs));
                // the flat shots keep low and straight, the rest arc
                float arc = (p.BulletId is 5111 or 5112 ? 0.03f : burn ? 0.45f : 0.25f) * Vector3.Distance(
                    from, aimPoint);
                var pos = Vector3.Lerp(from, aimPoint, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * arc);

                int look = ArrowLook(p);
                // Trails are not emitted while paused, so a paused shot is also not recorded in
                // flying and bursts on the next frame.
                if (fx != null && look != 0 && !paused)
                {
                    // This is the arc's direction at t: the straight run plus the derivative of
                    // sin(t·π)·arc, which is π·arc·cos(t·π). It points up at launch, level at the
                    // top and down at landing.
                    var fv = aimPoint - from + Vector3.up * (Mathf.Cos(t * Mathf.PI) * Mathf.PI * arc);
                    if (look == 3) fx.ToxicTrail(pos, fv);
                    else fx.FireTrail(pos, fv, look == 2);
                    flying[(p.AttackerId, p.LaunchMs)] = (aimPoint, look);
                }

                if (p.BulletId == MagicBolt)
                {
                    // magic is a soft glowing orb that pulses
                    float glow = 0.13f + 0.03f * Mathf.Sin(timeMs * 0.03f);
                    var b = BatchFor(projectileMaterial, sphere);
                    var m = Matrix4x4.TRS(pos, Quaternion.identity, Vector3.one * glow);
                    b.Add(m);
                }
                else if (p.BulletId == 5112)
                {
                    // a long thin bolt, nose first
                    var d = aimPoint - from;
                    if (d.sqrMagnitude > 0.000001f)
                    {
                        var b = BatchFor(projectileMaterial, cube);
                        var m = Matrix4x4.TRS(pos, Quaternion.LookRotation(d), new Vector3(0.04f, 0.04f, 0.32f));
                        b.Add(m);
                    }
                }
                else if (p.BulletId == 5111)
                {
                    var b = BatchFor(CampMaterial(0), sphere);
                    var m = Matrix4x4.TRS(pos, Quaternion.identity, Vector3.one * 0.05f);
                    b.Add(m);
                }
                else if (burn)
                {
                    // the catapult's rock spinning as it flies; a ball when the pack is missing
                    var rp = haveUnits ? props.Get("projectile_catapult") : null;
                    if (rp != null)
                    {
                        var spin = Quaternion.Euler(timeMs * 0.4f, timeMs * 0.3f, 0f);
                        var bm = Matrix4x4.TRS(pos, spin, Vector3.one * 1.1691347f);
                        for (int pi = 0; pi < rp.meshes.Length; pi++)
                        {
                            var b = BatchFor(kaykitMaterial, rp.meshes[pi], rp.submeshes[pi]);
                            var m = bm * rp.local[pi];
                            b.Add(m);
                        }
                    }
                    else
                    {
                        var b = BatchFor(CampMaterial(0), sphere);
                        var m = Matrix4x4.TRS(pos, Quaternion.identity, Vector3.one * 0.16f);
                        b.Add(m);
                    }
                }
                else if (haveUnits && kit.Arrow != null)
                {
                    // the arrow follows the arc's direction, nose first
                    var dir = aimPoint - from + Vector3.up *
                        (Mathf.Cos(t * Mathf.PI) * Mathf.PI * arc);
                    if (dir.sqrMagnitude > 0.000001f)
                    {
                        var a = kit.Arrow;
                        var m = Matrix4x4.TRS(pos, Quaternion.LookRotation(dir),
                            Vector3.one * 1.6887501f);
                        Piece(a, m);
                    }
                }
                else
                {
                    // with no arrow model a small ball stands for the shot
                    var b = BatchFor(projectileMaterial, sphere);
                    var m = Matrix4x4.TRS(pos, Quaternion.identity, Vector3.one * 0.1f);
                    b.Add(m);
                }
            }

            // a shot that flew last frame and is gone now bursts where it landed
            if (fx != null)
            {
                // A shot is keyed by attacker and launch time; a key present last frame but absent
                // now means the shot has gone, so its burst plays at the target point it had last
                // frame.
                foreach (var kv in flew)
                {
                    if (flying.ContainsKey(kv.Key)) continue;
                    var (tgt, look) = kv.Value;
                    if (look == 3) fx.ToxicBurst(tgt);
                    else fx.FireBurst(tgt, look == 2);
                }

                // flew is refilled from flying only while the effects exist, so without them no
                // burst is ever owed.
                flew.Clear();
                foreach (var kv in flying)
                    flew[kv.Key] = kv.Value;
            }

            if (terrainMaterial != null && groundMesh != null)
            {
                var rp = new RenderParams(terrainMaterial)
                {
                    shadowCastingMode = ShadowCastingMode.Off
                };
                Graphics.RenderMesh(rp, groundMesh, 0, Matrix4x4.identity);
            }

            // The scatter goes before the health bars and the fight batches, so the fight draws
            // over it.
            foreach (var b in scenery.Values) // the scatter first, the fight on top of it
                Render(b);
            DrawHpBars();
            foreach (var b in batches.Values)
                Render(b);

            // now and then a flock crosses the field when none is about
            if (wildlife != null && wildlife.Flocks == 0 && UnityEngine.Random.value < Time.deltaTime * 0.05f)
                wildlife.AddFlock(Vector3.zero, (battle.Grid.Radius + 6) * 0.5f * Sqrt3, 4.5f);
            wildlife?.Update(Time.deltaTime, Time.time);
            crowd.Render(); // one pass draws every crowd figure

            if (live != null) DrawSky(); // the sky over a live fight on the march
            if (overlayMaterial != null)
            {
                var rp = new RenderParams(overlayMaterial)
                {
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = false
                };
                if (borderMesh != null)
                    Graphics.RenderMesh(rp, borderMesh, 0, Matrix4x4.identity);
                if (showGrid)
                {
                    // The grid mesh is built lazily on the first frame the grid is shown.
                    if (gridMesh == null) BuildGridMesh();
                    Graphics.RenderMesh(rp, gridMesh, 0, Matrix4x4.identity);
                }

                UpdateCursor();
                if (cursorMesh != null)
                    Graphics.RenderMesh(rp, cursorMesh, 0, Matrix4x4.identity);
                // heroRings is refilled by DrawHero this frame; the mesh is rebuilt only when
                // there are rings to draw.
                if (heroRings.V.Count > 0)
                {
                    heroRings.Build(ref heroRingMesh, "Hero rings");
                    Graphics.RenderMesh(rp, heroRingMesh, 0, Matrix4x4.identity);
                }
            }
        }

        /// <summary>The yaw in degrees that faces along dir; 0 for no direction.</summary>
        private static float Yaw(Vector3 dir)
            => dir.sqrMagnitude < 0.000001f ? 0f : Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

        // Shared sprite colours for the camp-coded figures

        private static string CampColour(int camp)
        {
            return SoldierKit.CampColour(camp);
        }

        /// <summary>
        /// A camp outside the material array is clamped to the first or last entry instead of
        /// throwing.
        /// </summary>
        private Material CampMaterial(int camp) =>
            campMaterials[Mathf.Clamp(camp, 0, campMaterials.Length - 1)];

        private static void Render(Batch b)
        {
            if (b == null || b.Count == 0 || b.Mat == null) return;
            var rp = new RenderParams(b.Mat) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false };
            // RenderMeshInstanced takes at most 1023 instances per call, so a batch is sent in
            // slices of up to 1023 starting at offset i; 2500 instances go as 1023, 1023 and 454.
            for (int i = 0; i < b.Count; i += 1023)
                Graphics.RenderMeshInstanced(rp, b.Mesh, b.Submesh, b.Data,
                    Mathf.Min(1023, b.Count - i), i);
        }

        /// <summary>
        /// The shared mesh outlives the destroyed GameObject, so the returned mesh stays usable.
        /// </summary>
        private static Mesh PrimitiveMesh(PrimitiveType type)
        {
            // a temporary GameObject just to pull a primitive's built-in mesh
            var go = GameObject.CreatePrimitive(type);
            var m = go.GetComponent<MeshFilter>().sharedMesh;
            Destroy(go);
            return m;
        }

        /// <summary>A unit hexagonal prism, pointy-top, 0.2 high, centred on the origin.</summary>
        private static Mesh BuildHexPrism()
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            const float h = 0.1f;
            verts.Add(new Vector3(0f, h, 0f));
            norms.Add(Vector3.up);
            for (int i = 0; i < 6; i++)
            {
                // The +30° offset puts a corner on the z axis, which makes it pointy-top; the
                // corners are 0.5 from the centre.
                float ang = (60f * i + 30f) * Mathf.Deg2Rad;
                verts.Add(new Vector3(0.5f * Mathf.Cos(ang), h, 0.5f * Mathf.Sin(ang)));
                norms.Add(Vector3.up);
            }

            // Top triangles wind from the next corner to the current one, so they face up in
            // Unity's clockwise front face.
            for (int i = 0; i < 6; i++)
            {
                tris.Add(0);
                tris.Add(1 + (i + 1) % 6);
                tris.Add(1 + i);
            }

            for (int i = 0; i < 6; i++)
            {
                float a0 = (60f * i + 30f) * Mathf.Deg2Rad;
                float a1 = (60f * (i + 1) + 30f) * Mathf.Deg2Rad;
                var p0 = new Vector3(0.5f * Mathf.Cos(a0), 0f, 0.5f * Mathf.Sin(a0));
                var p1 = new Vector3(0.5f * Mathf.Cos(a1), 0f, 0.5f * Mathf.Sin(a1));
                var n = ((p0 + p1) * 0.5f).normalized;
                // Each side gets its own four vertices so its flat normal, pointing out through
                // the side's middle, does not blend with the top. The bottom stays open.
                int b = verts.Count;
                verts.Add(p0 + Vector3.up * h);
                verts.Add(p1 + Vector3.up * h);
                verts.Add(p0 - Vector3.up * h);
                verts.Add(p1 - Vector3.up * h);
                for (int k = 0; k < 4; k++) norms.Add(n);
                tris.Add(b);
                tris.Add(b + 1);
                tris.Add(b + 2);
                tris.Add(b + 1);
                tris.Add(b + 3);
                tris.Add(b + 2);
            }

            var m = new Mesh { name = "HexPrism" };
            m.SetVertices(verts);
            m.SetNormals(norms);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>How many fighters of a camp still stand, gates and towers not counted.</summary>
        private int Alive(int camp)
        {
            int n = 0;
            foreach (var f in battle.Fighters)
                if (!f.Dead && !f.IsDoor && !f.IsTower && f.Camp == camp)
                    n++;
            return n;
        }

        /// <summary>The panel on the left of the screen; none on a test page.</summary>
        public static Rect PanelRect => testPage ? Rect.zero : new Rect(0, 0, 340 * UiScale, Screen.height);
        /// <summary>
        /// Scales with the screen height against 720 but never shrinks: at 1080 it is 1.5, and
        /// below 720 it is 1.
        /// </summary>
        private static float UiScale => Mathf.Max(1f, Screen.height / 720f);
    }
}
