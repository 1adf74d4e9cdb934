/*
 * Draws the siege wall, its hexagonal ring and towers, wall archers, siege machines and cannon
 * smoke by adding transform matrices to batches from BatchFor, and spawns the wildlife round the
 * field. It also holds screenshot test scenes run as coroutines. DrawWallCorner sets wallTop,
 * which DrawWallArcher then uses to lift archers onto the wall. The armCups and muzzles caches are
 * filled on first use for each prop, and ArmLocal reads only what ArmCup has already cached. RowOf
 * turns a fighter's state into an animation row for the crowd renderer.
 */
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        // The straight wall across the middle row, with the door cell as gate
        // or ruin, then the rest of the hexagonal ring around the field.
        void DrawWallCorner(Fighter door, bool flash)
        {
            var grid = battle.Grid;
            // A WallSide of 0 is treated as 1, so the ring always has a nonzero row to measure its
            // inward side from.
            int side = battle.WallSide == 0 ? 1 : battle.WallSide;
            string colour = CampColour(Kit(door.Camp));
            // With no catalog, straight stays null and the fallback span of 1.15 and height factor
            // of 1 are used.
            var straight = catalog != null
                ? catalog.Get("Medieval Hexagon/buildings/neutral/wall_straight") : null;
            int origin = grid.IndexOf(new Hex(0, 0));
            int next = grid.IndexOf(new Hex(1, 0));
            // The vector between two neighbouring cells of row 0 gives both the wall's direction
            // and the length one piece must cover.
            var along = CellPos(next) - CellPos(origin);
            // Unity's Y rotation turns clockwise seen from above, hence the negated z: along
            // (1,0,0) gives 0°, and along (0,0,1) gives -90°.
            float yaw = Mathf.Atan2(-along.z, along.x) * Mathf.Rad2Deg;
            float span = straight != null
                ? Mathf.Max(straight.bounds.size.x, straight.bounds.size.z) : 1.15f;
            // Scales the piece so its longest horizontal side spans one cell step plus 4% overlap.
            // For example, a step of 1 and a span of 1.15 give k ≈ 0.904. The Max guards against a
            // zero span.
            float k = along.magnitude * 1.04f / Mathf.Max(0.01f, span);
            float tall = straight != null
                ? WallHeight / Mathf.Max(0.01f, straight.bounds.max.y * k) : 1f;
            var size = new Vector3(k, k * tall, k * 1.8f);
            // Archers drawn later stand at this height.
            wallTop = straight != null ? WallHeight : 0.5f;
            var rot = Quaternion.Euler(0, yaw + 180f, 0);
            for (int i = 0; i < grid.Count; i++)
            {
                // Only cells in the middle row (R == 0) get wall pieces.
                if (grid.Cells[i].R != 0) continue;
                // Only the door cell varies: it is a ruin once the door fighter is dead, a gate in
                // a gate battle, and plain wall otherwise.
                string name = i != door.Cell ? "wall_straight"
                    : door.Dead ? "building_destroyed"
                    : gateBattle ? "wall_straight_gate" : "wall_straight";
                var piece = props.Get(name);
                if (piece == null) continue;
                var world = Matrix4x4.TRS(CellPos(i), rot, size);
                // The flash material replaces the normal one on the door cell only.
                var mat = flash && i == door.Cell ? flashMaterial : kaykitMaterial;
                for (int m = 0; m < piece.meshes.Length; m++)
                {
                    var b = BatchFor(mat, piece.meshes[m], piece.submeshes[m]);
                    b.Add(world * piece.local[m]);
                }
            }
            // The ring reuses along and size so its pieces match the straight row.
            DrawWallRing(grid, side, colour, along, size);
        }

        // The other five sides of the hexagon, a tower at every corner.
        void DrawWallRing(HexGrid grid, int side, string colour, Vector3 along, Vector3 wallSize)
        {
            // Without a wall prop nothing of the ring is drawn, not even towers.
            var wall = props.Get("wall_straight");
            var tower = props.Get("building_tower_B_" + colour);
            // A missing tower prop leaves the corners bare, but the walls are still drawn.
            void Tower(Vector3 at)
            {
                if (tower == null) return;
                var world = Matrix4x4.TRS(at, Quaternion.identity, Vector3.one * 0.8227245f);
                for (int i = 0; i < tower.meshes.Length; i++)
                {
                    var b = BatchFor(kaykitMaterial, tower.meshes[i], tower.submeshes[i]);
                    b.Add(world * tower.local[i]);
                }
            }
            if (wall == null) return;
            int west = grid.IndexOf(new Hex(-grid.Radius, 0));
            int east = grid.IndexOf(new Hex(grid.Radius, 0));
            // IndexOf gives a negative index for a hex outside the grid.
            if (west < 0 || east < 0) return;
            var dir = along.normalized;
            // Half a cell past the west and east centres, so the ring's corners meet the ends of
            // the straight row.
            var start = CellPos(west) - dir * (along.magnitude * 0.5f);
            var end = CellPos(east) + dir * (along.magnitude * 0.5f);
            float length = Vector3.Distance(start, end);
            // Points from the centre toward row -side, which marks the side of the straight row
            // the ring encloses.
            var inward = CellPos(grid.IndexOf(new Hex(0, -side))) - CellPos(grid.IndexOf(new Hex(0, 0)));
            var turn = Quaternion.Euler(0, 60f, 0);
            // A hexagon's turn at each corner is 60°; the sign is flipped if the first turned edge
            // would head away from the inward side.
            if (Vector3.Dot(turn * dir, inward) < 0f) turn = Quaternion.Euler(0, -60f, 0);
            float step = along.magnitude;
            // For example, radius 4 spans 8 steps between the end centres plus one step of margin,
            // a length of 9 steps, giving 9 pieces. The count is never below 1.
            int pieces = Mathf.Max(1, Mathf.RoundToInt(length / step));
            // The start corner gets its tower here. The loop puts one at end and at each later
            // corner, making six in all.
            Tower(start);
            var at = end;
            var heading = turn * dir;
            for (int edge = 0; edge < 5; edge++)
            {
                Tower(at);
                var rot = Quaternion.Euler(0, Mathf.Atan2(-heading.z, heading.x) * Mathf.Rad2Deg + 180f, 0);
                float piece = length / pieces;
                for (int p = 0; p < pieces; p++)
                {
                    // Each piece is centred in its slot and stretched along x by piece/step, so
                    // the rounded count fills the edge exactly.
                    var world = Matrix4x4.TRS(at + heading * (piece * (p + 0.5f)), rot,
                        Vector3.Scale(wallSize, new Vector3(piece / step, 1f, 1f)));
                    for (int i = 0; i < wall.meshes.Length; i++)
                    {
                        var b = BatchFor(kaykitMaterial, wall.meshes[i], wall.submeshes[i]);
                        b.Add(world * wall.local[i]);
                    }
                }
                // Walks to the next corner and turns. After five edges of equal length the walk
                // closes back at start.
                at += heading * length;
                heading = turn * heading;
            }
        }

        // Wall archers all share one look, standing on top of the wall.
        bool DrawWallArcher(Fighter f, Vector3 pos, float yaw, float t)
        {
            if (crowdLibrary == null) return false;
            // Resolved once from PawnTable.Get(3301, 1) and cached with its kit, so every wall
            // archer uses that look whatever its own definition.
            if (wallArcherLook == null)
                wallArcherLook = LookOf(PawnTable.Get(3301, 1), out wallArcherKit);
            if (wallArcherLook == null) return false;
            // The fighter flashes until battle time passes the end time stored for its id.
            bool flash = flashUntil.TryGetValue(f.Id, out int until) && battle.TimeMs <= until;
            // Raised by wallTop, the height the last DrawWallCorner call set.
            DrawAnimated(wallArcherKit, wallArcherLook, Kit(f.Camp), pos + Vector3.up * wallTop, yaw,
                RowOf(f, wallArcherKit, wallArcherLook, t), flash, false, 0f);
            return true;
        }

        /// <summary>
        /// Looks up a vehicle's model and size by id. A model name containing "{c}" becomes a
        /// camp-coloured prop drawn part by part. Any other model is a catalog piece, normalised by
        /// its bounds. A camp ring is drawn beneath either kind, and false means nothing was drawn.
        /// </summary>
        bool DrawVehicle(int id, int camp, Vector3 pos, Quaternion rot, float strike, Material over,
            float swingP = -1f, float roll = 0f)
        {
            var vehicle = SoldierLooks.Vehicle(id);
            if (!vehicle.HasValue) return false;
            var (model, size) = vehicle.Value;
            // Pushes the body back along its own back axis by 0.06 per unit of strike.
            var recoil = rot * Vector3.back * (0.06f * strike);
            if (model.Contains("{c}"))
            {
                var p = props.Get(model.Replace("{c}", CampColour(camp)));
                if (p == null) return false;
                var world = Matrix4x4.TRS(pos + recoil, rot, Vector3.one * (UnitScale * size));
                // Wheels turn a full circle per unit of roll, and a strike kicks them back by up
                // to 70°.
                DrawParts(p, in world, over, 0f, roll * 360f - strike * 70f);
                // The blast runs while swingP is in [1, 1.8), with k going from 0 to 1. For
                // example, swingP 1.4 gives k = 0.5.
                if (swingP >= 1f && swingP < 1.8f) MuzzleBlast(p, in world, (swingP - 1f) / 0.8f);
            }
            else
            {
                var p = catalog != null ? catalog.Get(model) : null;
                if (p == null) return false;
                // Sets the model's largest horizontal extent to size × 0.2 × UnitScale.
                float s = size * 0.2f * UnitScale
                    / Mathf.Max(0.01f, Mathf.Max(p.bounds.size.x, p.bounds.size.z));
                var world = Matrix4x4.TRS(pos + recoil, rot, Vector3.one * s)
                    * Matrix4x4.Translate(new Vector3(-p.bounds.center.x, -p.bounds.min.y, -p.bounds.center.z));
                CatalogPiece(p, in world, over);
            }
            // The ring mesh is built once and shared.
            if (campRing == null) campRing = RingMesh(0.15f, 0.2f);
            var ring = BatchFor(CampMaterial(camp), campRing, 0);
            // Placed at LineLift height under the vehicle, ignoring pos.y.
            ring.Add(Matrix4x4.TRS(new Vector3(pos.x, LineLift, pos.z), Quaternion.identity, Vector3.one * 1.4f));
            return true;
        }

        // A prop drawn part by part: arm meshes pitch by armDeg, axles roll by wheelDeg.
        void DrawParts(PropLibrary.Prop p, in Matrix4x4 world, Material over, float armDeg, float wheelDeg)
        {
            var arm = Matrix4x4.Rotate(Quaternion.Euler(armDeg, 0, 0));
            var wheel = Matrix4x4.Rotate(Quaternion.Euler(wheelDeg, 0, 0));
            for (int i = 0; i < p.meshes.Length; i++)
            {
                var local = p.local[i];
                string name = p.meshes[i] != null ? p.meshes[i].name : "";
                // Names containing "_arm" are checked first, so a mesh matching both patterns only
                // pitches. The rotation is applied after the mesh's local transform, turning it
                // about its own pivot.
                if (armDeg != 0f && name.Contains("_arm")) local *= arm;
                else if (wheelDeg != 0f && name.Contains("axle")) local *= wheel;
                // The over material replaces the default on every part.
                var b = BatchFor(over != null ? over : kaykitMaterial, p.meshes[i], p.submeshes[i]);
                b.Add(world * local);
            }
        }

        bool DrawCatapult(int camp, Vector3 pos, Quaternion rot, Material over, float swingP, float roll)
        {
            // Camp 0 uses the plain prop; other camps use a coloured accent variant.
            var p = camp == 0 ? props.Get("catapult") : props.Get("catapult_" + CampColour(camp) + "_accent");
            if (p == null) return false;
            // Shrinks the model to 0.7 of UnitScale.
            var world = Matrix4x4.TRS(pos, rot, Vector3.one * UnitScale) * Matrix4x4.Scale(Vector3.one * 0.7f);
            float arm = CatapultArm(swingP);
            DrawParts(p, in world, over, arm, roll * 360f);
            // The stone rides in the arm's cup until it is thrown.
            if (swingP >= 0f && swingP < 1f)
            {
                var stone = props.Get("projectile_catapult");
                // The && order matters: ArmCup fills the cache before ArmLocal reads it on the
                // next line.
                if (stone != null && ArmCup(p, out var cup))
                {
                    // Same chain as DrawParts applies to the arm (world, then arm local, then
                    // pitch), so the stone follows the cup.
                    var armWorld = world * ArmLocal(p) * Matrix4x4.Rotate(Quaternion.Euler(arm, 0, 0));
                    var at = armWorld.MultiplyPoint3x4(cup);
                    for (int i = 0; i < stone.meshes.Length; i++)
                    {
                        var b = BatchFor(kaykitMaterial, stone.meshes[i], stone.submeshes[i]);
                        b.Add(Matrix4x4.TRS(at, rot, Vector3.one * 0.77942324f) * stone.local[i]);
                    }
                }
            }
            return true;
        }

        // Arm angle over a swing: wind back, snap through the throw, settle.
        public static float CatapultArm(float p)
        {
            // A negative p means no swing, so the arm rests at 0.
            if (p < 0f) return 0f;
            // Winds back linearly. For example, p = 0.375 gives half of CatapultWind.
            if (p < 0.75f) return CatapultWind * (p / 0.75f);
            if (p < 1f)
            {
                float u = (p - 0.75f) / 0.25f;
                // Quadratic ease-in, so the arm speeds up through the throw. For example, p =
                // 0.875 gives u = 0.5 and Wind + 0.25 × (Throw − Wind).
                return CatapultWind + (CatapultThrow - CatapultWind) * u * u;
            }
            // Returns to rest linearly over 1.5: p = 1.75 gives half of CatapultThrow, and p ≥ 2.5
            // gives 0.
            return CatapultThrow * (1f - Mathf.Clamp01((p - 1f) / 1.5f));
        }

        // The cup at the far end of the arm mesh, cached per prop.
        bool ArmCup(PropLibrary.Prop p, out Vector3 cup)
        {
            // A not-found result is cached too, so each prop's meshes are scanned only once.
            if (!armCups.TryGetValue(p, out var arm))
            {
                arm = (false, Vector3.zero, Matrix4x4.identity);
                for (int i = 0; i < p.meshes.Length; i++)
                {
                    var mesh = p.meshes[i];
                    if (mesh == null || !mesh.name.Contains("_arm")) continue;
                    var b = mesh.bounds;
                    var e = b.extents;
                    // For an arm longer in z than in y, the tip is the top of the z end farther
                    // from the mesh origin. Otherwise it is the farther y end at the centre of x
                    // and z.
                    var tip = e.z >= e.y
                        ? new Vector3(b.center.x, b.max.y, Mathf.Abs(b.min.z) > Mathf.Abs(b.max.z) ? b.min.z : b.max.z)
                        : new Vector3(b.center.x, Mathf.Abs(b.min.y) > Mathf.Abs(b.max.y) ? b.min.y : b.max.y, b.center.z);
                    // Only the first mesh whose name contains "_arm" is used, and its local
                    // transform is kept for ArmLocal.
                    arm = (true, tip, p.local[i]);
                    break;
                }
                armCups[p] = arm;
            }
            cup = arm.cup;
            return arm.found;
        }

        Matrix4x4 ArmLocal(PropLibrary.Prop p)
        {
            // Returns identity when ArmCup has not yet run for this prop.
            return armCups.TryGetValue(p, out var arm) ? arm.local : Matrix4x4.identity;
        }

        // Cannon flash and a short puff of smoke from the barrel's mouth.
        void MuzzleBlast(PropLibrary.Prop p, in Matrix4x4 world, float k)
        {
            // The mouth point is computed once per prop from its meshes' bounds.
            if (!muzzles.TryGetValue(p, out var local))
            {
                var box = default(Bounds);
                bool first = true;
                for (int i = 0; i < p.meshes.Length; i++)
                {
                    if (p.meshes[i] == null) continue;
                    var b = p.meshes[i].bounds;
                    foreach (var corner in new[] { b.min, b.max })
                    {
                        // Each mesh contributes its min and max corners, mapped through its local
                        // transform into prop space.
                        var q = p.local[i].MultiplyPoint3x4(corner);
                        if (first) { box = new Bounds(q, Vector3.zero); first = false; }
                        else box.Encapsulate(q);
                    }
                }
                // The mouth sits on the front face (max z), centred in x, 40% of the half height
                // above the centre.
                local = new Vector3(box.center.x, box.center.y + box.extents.y * 0.4f, box.max.z);
                muzzles[p] = local;
            }
            var mouth = world.MultiplyPoint3x4(local);
            var ahead = world.MultiplyVector(Vector3.forward).normalized;
            // The flash shows for the first quarter, shrinking from 0.2 at k = 0 to 0.04 at k =
            // 0.25.
            if (k < 0.25f)
            {
                var b = BatchFor(projectileMaterial, sphere, 0);
                b.Add(Matrix4x4.TRS(mouth + ahead * 0.05f, Quaternion.identity,
                    Vector3.one * (0.16f * (1f - k * 4f) + 0.04f)));
            }
            // The smoke material is copied once from flashMaterial and tinted grey. Shaders that
            // read _BaseColor need that property set as well as color.
            if (smokeMaterial == null && flashMaterial != null)
            {
                smokeMaterial = new Material(flashMaterial) { name = "Smoke" };
                var grey = new Color(0.62f, 0.62f, 0.6f);
                smokeMaterial.color = grey;
                if (smokeMaterial.HasProperty("_BaseColor")) smokeMaterial.SetColor("_BaseColor", grey);
            }
            if (smokeMaterial != null)
                for (int i = 0; i < 3; i++)
                {
                    // Each later puff is smaller, farther ahead and higher. For puff 0, k = 0
                    // gives 0.08 and k = 1 gives 0.30 × 0.5 = 0.15.
                    float s = (0.08f + 0.22f * k) * (1f - 0.2f * i) * (1f - k * 0.5f);
                    var at = mouth + ahead * (0.12f + 0.18f * k + 0.06f * i)
                        + Vector3.up * (0.25f * k + 0.04f * i);
                    var b = BatchFor(smokeMaterial, sphere, 0);
                    b.Add(Matrix4x4.TRS(at, Quaternion.identity, Vector3.one * s));
                }
        }

        void SkinBattle()
        {
            StartSiege(8, 8, 16);
            // LookOf checks Testing to apply skins without a live session.
            PlayerSkins.Testing = true;
        }

        // Gives the attacking player a test skin for its first foot soldier look and its hero.
        void SkinTheAttacker()
        {
            string look = null;
            foreach (var f in battle.Fighters)
            {
                // Takes the first camp 2 non-hero whose kit is not mounted, and falls back to
                // "Infantry" if there is none.
                if (f.Camp != 2 || f.Def.Type == PawnType.Hero) continue;
                var sk = SoldierLooks.For(f.Def);
                if (sk != null && !sk.Mounted) { look = sk.Look; break; }
            }
            var soldier = new SkinRecord
            {
                Target = Skins.SoldierTarget(look ?? "Infantry"),
                Right = "Character Weapons/Ninja/Ninja_Katana",
                Head = 125,
                Legs = 120,
            };
            soldier.Slots[3] = "Mystery S4/Ninja/Body";
            soldier.Tints[3] = 2519872;
            var hero = new SkinRecord { Target = Skins.HeroTarget(9001), Head = 125 };
            hero.Slots[4] = "Mystery S4/Ninja/Arms";
            hero.Tints[3] = 14241101;
            // The skins are keyed by the player who owns camp 2.
            var room = new Dictionary<int, List<SkinRecord>>
            {
                [World.PlayerOf(2)] = new List<SkinRecord> { soldier, hero },
            };
            PlayerSkins.SetRoom(room);
            Debug.Log("[Ixtera] skin test: " + look + " skinned");
        }

        IEnumerator SkinShots()
        {
            var rig = FindFirstObjectByType<CameraRig>();
            // Waits up to 40 × 0.25 s = 10 s for a camp 2 foot soldier to appear.
            for (int i = 0; i < 40 && !battle.Fighters.Exists(x => x.Camp == 2 && x.Def.Type != PawnType.Hero); i++)
                yield return new WaitForSeconds(0.25f);
            SkinTheAttacker();
            yield return new WaitForSeconds(1.5f);
            Fighter ours = null;
            foreach (var f in battle.Fighters)
                if (!f.Dead && f.Def.Type != PawnType.Hero && f.Camp == 2 && ours == null) ours = f;
            if (ours != null && rig != null)
            {
                rig.minDist = WallHeight;
                rig.focus = CellPos(ours.Cell);
                rig.distance = 2.2f;
                rig.pitch = 20f;
            }
            yield return new WaitForSeconds(0.4f);
            ScreenCapture.CaptureScreenshot("shot-skin-soldier.png");
            // The screenshot is taken at the end of the frame, so one frame passes before the
            // camera moves again.
            yield return null;
            if (rig != null) { rig.distance = 6f; rig.pitch = 35f; }
            yield return new WaitForSeconds(0.4f);
            ScreenCapture.CaptureScreenshot("shot-skin-field.png");
            yield return null;
            Debug.Log("[Ixtera] skin test done");
            // Quits once both shots are taken.
            Application.Quit();
        }

        void MachineSiege()
        {
            // With no field design, SpawnWildlife adds no placed animals.
            fieldDesign = null;
            // This local battle hides the field of the same name and is handed to Use.
            var battle = Scenarios.Siege(9, 6, 0, 0, 1);
            var guns = new List<PawnDef>();
            for (int i = 0; i < 4; i++) guns.Add(PawnTable.Get(3501, 1));
            for (int i = 0; i < 3; i++) guns.Add(PawnTable.Get(5501, 1));
            // Four fighters of def 3501 and three of def 5501 join the battle.
            battle.Arrive(new Army(3, 2), guns, 0);
            Use(battle, "Siege machines", 9);
            // Logs each mesh's name and bounds. DrawParts, ArmCup and MuzzleBlast depend on these
            // names and extents.
            foreach (var n in new[] { "catapult", "catapult_red_accent", "cannon_blue_full", "cannon_red_full" })
            {
                var p = props.Get(n);
                if (p != null) Debug.Log($"[Ixtera] {n}: " + string.Join(", ",
                    System.Array.ConvertAll(p.meshes, m => m == null
                        ? "-" : $"{m.name} {m.bounds.center} {m.bounds.extents}")));
            }
        }

        IEnumerator MachineShots()
        {
            var rig = FindFirstObjectByType<CameraRig>();
            yield return new WaitForSeconds(1f);
            for (int cam = 0; cam < 16; cam++)
            {
                Fighter catapult = null, cannon = null;
                // Searched again before each shot, so the focus moves on if the first machine
                // dies.
                foreach (var f in battle.Fighters)
                    if (!f.Dead && f.Def.Type == PawnType.Machine)
                    {
                        if (f.Def.Id == 3501 && catapult == null) catapult = f;
                        if (f.Def.Id == 5501 && cannon == null) cannon = f;
                    }
                // Shots 0–7 follow the def 3501 fighter, and shots 8–15 follow the def 5501
                // fighter.
                var focus = cam < 8 ? catapult : cannon;
                if (focus != null && rig != null)
                {
                    rig.minDist = WallHeight;
                    rig.focus = CellPos(focus.Cell);
                    rig.distance = 1.8f;
                    rig.pitch = 18f;
                    // Adding 90° to the machine's facing gives a side view.
                    rig.yaw = (facing.TryGetValue(focus.Id, out float f) ? f : 0f) + 90f;
                }
                yield return new WaitForSeconds(0.3f);
                var name = $"shot-siege-{(cam < 8 ? "catapult" : "cannon")}-{cam % 8}.png";
                ScreenCapture.CaptureScreenshot(name);
                Debug.Log($"[Ixtera] shot {name} act {focus?.Act}");
                yield return null;
            }
            Application.Quit();
        }

        IEnumerator RuinShots()
        {
            // Runs the battle at double speed so the wall can fall within the shots.
            speed = 2f;
            var rig = FindFirstObjectByType<CameraRig>();
            yield return new WaitForSeconds(2f);
            rig.distance = 7f; rig.pitch = 40f;
            // Shots are taken 6 s and 12 s after start.
            yield return new WaitForSeconds(4f);
            ScreenCapture.CaptureScreenshot("shot-ruin-1.png");
            yield return new WaitForSeconds(6f);
            ScreenCapture.CaptureScreenshot("shot-ruin-2.png");
            Debug.Log($"[Ixtera] ruin test: t={battle.TimeMs / 1000}s, alive {battle.Fighters.FindAll(x => !x.Dead).Count}, winner {battle.Winner}");
            yield return null;
            Application.Quit();
        }


        // Eyes-on wildlife shots
        IEnumerator LifeShots()
        {
            yield return new WaitForSeconds(2f);
            var rig = FindFirstObjectByType<CameraRig>();
            var a = wildlife?.First;
            // The camera is aimed only when the wildlife has a first animal to show.
            if (a.HasValue) { rig.focus = a.Value; rig.distance = 4f; rig.pitch = 30f; }
            yield return new WaitForSeconds(1f);
            ScreenCapture.CaptureScreenshot("shot-life-battle.png");
            Debug.Log($"[Ixtera] shot shot-life-battle.png, {wildlife?.Count} animals, {wildlife?.Birds} birds");
            yield return null;
            Application.Quit();
        }

        Vector3? NearestFighter(Vector3 p, float range)
        {
            Vector3? best = null;
            // Compares squared distances. r shrinks to the best found so far, so only points
            // strictly within range count.
            float r = range * range;
            foreach (var f in battle.Fighters)
            {
                // Dead fighters and towers are ignored. The result is the cell's position, not the
                // fighter's.
                if (f.Dead || f.IsTower) continue;
                var c = CellPos(f.Cell);
                float d = (c - p).sqrMagnitude;
                if (d < r) { r = d; best = c; }
            }
            return best;
        }

        // What lies under a point of the scene: a cell of the field (given out), or the bank of
        // open country round it, where the animals roam.
        enum TerrainType { Field, Riverbank }

        TerrainType TerrainAt(Vector3 p, out int cell)
        {
            cell = battle.Grid.IndexOf(PointToHex(p));
            // A point is field if it lies on a grid cell or inside the wall ring with a 0.6
            // margin; anything else is riverbank.
            return cell >= 0 || InWallRing(p, -0.6f) ? TerrainType.Field : TerrainType.Riverbank;
        }

        void SpawnWildlife()
        {
            if (crowdLibrary == null) return;
            // Created once and reused. Animals may roam only on riverbank.
            if (wildlife == null) wildlife = new Wildlife(
                crowdLibrary, crowd, transform, 0.25f, 0.5f * Sqrt3,
                p => TerrainAt(p, out _) == TerrainType.Riverbank,
                p => false,
                GroundHeight, NearestFighter);
            // Each spawn starts from an empty set.
            wildlife.Clear();
            int r = battle.Grid.Radius;
            // One random angle, offset for each group, spreads them round the field.
            float seed = Random.Range(0f, 6.28f);
            wildlife.AddPack(Around(seed, 3f));
            wildlife.AddPlay(Around(seed + 2.1f, 2.5f));
            wildlife.AddProwl(Around(seed + 3.6f, 2f), "Cat");
            wildlife.AddProwl(Around(seed + 4.8f, 3f), "Cat");
            for (int i = 0; i < 2; i++)
                wildlife.AddBird(Around(seed + i * 3f, -r * 0.5f), 4f + i);
            wildlife.AddFlock(Vector3.zero, (r + 6) * 0.5f * Sqrt3, 4.5f);
            // Animals named by placed models in the field design are added where they stand.
            if (fieldDesign != null) foreach (var pl in fieldDesign.field)
            {
                string m = Wildlife.AnimalOf(pl.model);
                if (m != null) wildlife.AddPlaced(m, new Vector3(pl.x, 0, pl.z));
            }

            // A point at the given angle, the given number of rings beyond the field's edge.
            Vector3 Around(float angle, float beyond)
            {
                // For example, r = 4 and beyond = 3 give 7 × 0.866 ≈ 6.06.
                float rad = (r + beyond) * 0.5f * Sqrt3;
                return new Vector3(Mathf.Cos(angle) * rad, 0, Mathf.Sin(angle) * rad);
            }
        }

        void CatalogPiece(PropLibrary.Prop p, in Matrix4x4 world, Material over)
        {
            for (int i = 0; i < p.meshes.Length; i++)
            {
                var mat = over != null ? over
                    : p.materials != null && i < p.materials.Length ? p.materials[i] : null;
                // Without over, a mesh with no material of its own is skipped.
                if (mat == null) continue;
                var b = BatchFor(mat, p.meshes[i], p.submeshes[i]);
                b.Add(world * p.local[i]);
            }
        }

        CrowdLibrary.Look LookOf(PawnDef def, out SoldierLooks.Kit sk, int camp = -1)
        {
            // Gives a null kit and look when there is no crowd library.
            sk = crowdLibrary != null ? SoldierLooks.For(def) : null;
            var look = sk != null ? crowdLibrary.Get(sk.Look) : null;
            // Skins apply only for a known camp, and only with a live session or in testing. The
            // kit is replaced by the skinned one.
            if (look != null && (live != null || PlayerSkins.Testing) && camp >= 0)
                look = PlayerSkins.Soldier(World.PlayerOf(camp), sk, look, crowdLibrary, out sk);
            return look;
        }

        // Current clip row for a fighter's state: death fade, walk, attack
        // swing or idle pose.
        float RowOf(Fighter f, SoldierLooks.Kit sk, CrowdLibrary.Look lk, float t)
        {
            // The death row depends on the seconds since death.
            if (f.Dead) return SoldierLooks.DeathRow(lk, (t - f.DiedAtMs) / 1000f);
            // A fighter only walks if it is really changing cells, paced by the move's duration.
            if (f.Act == Act.Moving && f.FromCell != f.Cell)
                return SoldierLooks.WalkRow(lk, sk, t / 1000f,
                    (f.ActEndMs - f.ActStartMs) / 1000f, f.Id);
            if (f.Act == Act.Swinging) return SoldierLooks.AttackRow(lk, sk,
                (t - f.ActStartMs) / 1000f,
                Battle.Paced(f.Def.IsRanged ? f.Def.HitMs * 2 : f.Def.SwingMs) / 1000f);
            return SoldierLooks.IdleRow(lk, sk, t / 1000f, f.Id);
        }
    }
}
