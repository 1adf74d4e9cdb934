/*
 * Draws the battlefield's ground layer and its per-frame overlays: a vertex-coloured terrain mesh,
 * scenery around the wall, hex border, grid and cursor line meshes, and animated hero actors with
 * their rings and skill effects. Line work is gathered in a LineBuilder and built into the
 * persistent borderMesh, gridMesh and cursorMesh fields, while props and soldier pieces are added
 * to per-material batches through BatchIn and BatchFor. HandlePointer sets hoverCell and
 * selectedCell, and UpdateCursor compares them with its cached cursor fields to decide whether to
 * rebuild. Hero GameObjects are created lazily in DrawHero, kept in heroActors by fighter id, and
 * destroyed by ClearHeroes.
 */
using System;
using Ixtera.Sim;
using UnityEngine;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        /// <summary>
        /// Puts a castle at the mean of the wall points and scatters houses and trees around it in
        /// the door camp's colour. Each candidate spot is hashed from its grid coordinates with
        /// seed 9, so position, kind and yaw come out the same on every call.
        /// </summary>
        void DrawWallEstate()
        {
            if (wallHex == null || battle.Door == null) return;
            string colour = CampColour(Kit(battle.Door.Camp));
            Vector3 c = Vector3.zero;
            foreach (var p in wallHex) c += p;
            c /= wallHex.Length;
            // hexR equals the step AcrossEdge takes between neighbouring cell centres, so the
            // spacing and clearances below are measured in cell steps.
            float hexR = 0.5f * Sqrt3;
            c.y = GroundHeight(c);
            DrawProp(scenery, "building_castle_" + colour, c, 30f, 3f);
            float pitch = hexR * 2.5f;
            // n counts pitches from the centre to the first wall point, and the square from -n to
            // n covers the ring. For example, a distance of 10 with a pitch of 2.2 gives n = 5,
            // which is 11 × 11 candidate spots before filtering.
            int n = Mathf.CeilToInt(Vector3.Distance(c, wallHex[0]) / pitch);
            for (int i = -n; i <= n; i++)
                for (int j = -n; j <= n; j++)
                {
                    uint h = CellHash(new Hex(i, j), 9);
                    // Odd rows shift by half a pitch and rows sit 0.87 pitch apart, giving a
                    // staggered packing. Hash bits at offsets 2 and 12 add up to ±0.3 pitch of
                    // jitter on each axis.
                    Vector3 p = c
                        + new Vector3((i + (j & 1) * 0.5f + (Unit01(h, 2) - 0.5f) * 0.6f) * pitch, 0f,
                            (j * 0.87f + (Unit01(h, 12) - 0.5f) * 0.6f) * pitch);
                    if (!InWallRing(p, hexR * 2.5f)) continue;
                    // Spots that fail InWallRing are dropped, as are spots within four cell steps
                    // of the centre, which keeps a clear space around the castle.
                    if (Vector3.Distance(p, c) < hexR * 4f) continue;
                    p.y = GroundHeight(p);

                    // r chooses the kind by band. Below 0.50 it is one of two homes, picked by
                    // hash bit 5. Narrow bands up to 0.88 give the other buildings; for example, r
                    // = 0.72 gives the uncoloured grain model. From 0.88 up to 0.92 a tree is
                    // placed, and above that the spot stays empty.
                    float r = Unit01(h, 17);
                    // The yaw is 30° plus one of six 60° steps, taken from the hash bits above bit
                    // 22.
                    float yaw = 30f + (((h >> 22) % 6u) * 60f);
                    string which = r < 0.50f ? ((h >> 5 & 1) == 0 ? "building_home_A_" + colour : "building_home_B_" + colour)
                        : r < 0.54f ? "building_market_" + colour
                        : r < 0.57f ? "building_church_" + colour
                        : r < 0.60f ? "building_tavern_" + colour
                        : r < 0.63f ? "building_blacksmith_" + colour
                        : r < 0.69f ? "building_windmill_" + colour
                        : r < 0.75f ? "building_grain"
                        : r < 0.80f ? "building_lumbermill_" + colour
                        : r < 0.84f ? "building_mine_" + colour
                        : r < 0.88f ? "building_well_" + colour : null;
                    // Buildings are drawn at scale 1.6. A tree is chosen from Copse by the bits
                    // from 5 upward, with a full random turn and a scale between 0.7 and 0.9.
                    if (which != null) DrawProp(scenery, which, p, yaw, 1.6f);
                    else if (r < 0.92f)
                        DrawProp(scenery, Copse[(h >> 5) % (ulong)Copse.Length], p,
                            Unit01(h, 22) * 360f, 0.7f + Unit01(h, 7) * 0.2f);
                }
        }

        /// <summary>
        /// Adds each piece of the design's field to the scenery batches, one instance per mesh of
        /// its catalog prop. Pieces that Wildlife.AnimalOf recognises are skipped, and so are props
        /// or mesh slots with no material.
        /// </summary>
        void DrawDesign(TileDesign d)
        {
            if (catalog == null) return;
            foreach (var p in d.field)
            {
                if (Wildlife.AnimalOf(p.model) != null) continue;
                var pr = catalog.Get(p.model);
                if (pr == null || pr.materials == null) continue;
                // The piece matrix is multiplied by each mesh's local matrix, so every sub-mesh
                // keeps its offset inside the prop.
                var root = p.Matrix;
                for (int m = 0; m < pr.meshes.Length; m++)
                {
                    if (pr.materials[m] == null) continue;
                    BatchIn(scenery, pr.materials[m], pr.meshes[m], pr.submeshes[m]).Add(root * pr.local[m]);
                }
            }
        }

        /// <summary>
        /// Builds a square height-mapped grid of (n+1)² vertices with GroundHeight. It is coloured
        /// grass that darkens beyond the battle grid's edge and is mottled with Perlin noise.
        /// </summary>
        void BuildGroundMesh()
        {
            var grid = battle.Grid;
            // The half-extent spans the grid radius plus CountryRings plus 8 more rings, each one
            // cell step wide.
            float half = (grid.Radius + CountryRings + 8) * 0.5f * Sqrt3 * 2f;
            // It aims for 0.25-unit quads but clamps to 32–240 quads per side. A half-extent of 20
            // gives 160 quads of 0.25, while 50 would want 400 and is clamped to 240, making each
            // step about 0.42.
            int n = Mathf.Clamp(Mathf.CeilToInt(half * 2f / 0.25f), 32, 240);
            float step = half * 2f / n;
            var verts = new Vector3[(n + 1) * (n + 1)];
            var cols = new Color[verts.Length];
            Color g = grassColor.linear;
            Color dark = (grassColor * new Color(0.78f, 0.86f, 0.7f)).linear;
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    Vector3 p = new Vector3(-half + j * step, 0f, -half + i * step);
                    p.y = GroundHeight(p);
                    verts[i * (n + 1) + j] = p;
                    // rim stays at 0 until 0.6 rings past the grid radius, then rises to 1 over
                    // the next 3 rings; for example, 2.1 rings past the radius gives 0.5. Together
                    // with the noise term, the darkening weight can reach about 0.95.
                    float rim = Mathf.Clamp01((HexRing(p) - grid.Radius - 0.6f) / 3f);
                    float mottle = Mathf.PerlinNoise(p.x * 0.18f + 3.7f, p.z * 0.18f + 9.2f);
                    cols[i * (n + 1) + j] = Color.Lerp(g, dark, rim * 0.7f + mottle * 0.25f);
                }
            int[] tris = new int[n * n * 6];
            int t = 0;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // a and b lie on row i, while c and d lie on row i+1. The winding a,c,b then
                    // b,c,d decides which side faces up, so reversing it would flip the normals.
                    int a = i * (n + 1) + j, b = a + 1, c = a + n + 1, d = c + 1;
                    tris[t++] = a; tris[t++] = c; tris[t++] = b;
                    tris[t++] = b; tris[t++] = c; tris[t++] = d;
                }
            if (groundMesh == null)
                groundMesh = new Mesh { name = "Ground", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            // Clearing first keeps the old triangles from indexing past a new, shorter vertex
            // array while the fields are being reassigned.
            groundMesh.Clear();
            groundMesh.vertices = verts;
            groundMesh.colors = cols;
            groundMesh.triangles = tris;
            // Normals come from the heightened vertices, so the slopes shade. Bounds are refreshed
            // for culling.
            groundMesh.RecalculateNormals();
            groundMesh.RecalculateBounds();
        }

        /// <summary>
        /// Returns corner i of a cell with corner radius 0.5, at 60i+30 degrees; i = 1 gives 90°,
        /// straight along +z. The inset pulls the corner toward the centre, which Outline uses to
        /// keep thick lines inside the cell.
        /// </summary>
        static Vector3 Corner(Vector3 centre, int i, float inset = 0f)
        {
            float a = Mathf.Deg2Rad * (60f * i + 30f);
            float r = 0.5f - inset;
            return centre + new Vector3(r * Mathf.Cos(a), 0f, r * Mathf.Sin(a));
        }

        /// <summary>
        /// Finds the neighbour across edge i by stepping one cell spacing at 60i+60 degrees, midway
        /// between corners i and i+1, then snapping the point back with PointToHex.
        /// </summary>
        static Hex AcrossEdge(Hex h, int i)
        {
            float a = Mathf.Deg2Rad * (60f * i + 60f);
            return PointToHex(HexPos(h) + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.5f * Sqrt3);
        }

        /// <summary>
        /// Draws every edge of every grid cell whose neighbour across that edge is not in the grid.
        /// The result is the outline of the grid, including any holes.
        /// </summary>
        void BuildBorder()
        {
            var grid = battle.Grid;
            var lb = new LineBuilder();
            var col = new Color(1f, 0.97f, 0.85f, 0.75f);
            for (int i = 0; i < grid.Count; i++)
            {
                var c = CellPos(i) + Vector3.up * LineLift;
                for (int e = 0; e < 6; e++)
                    if (grid.IndexOf(AcrossEdge(grid.Cells[i], e)) < 0)
                        lb.Line(Corner(c, e), Corner(c, (e + 1) % 6), 0.045f, col);
            }
            lb.Build(ref borderMesh, "Border");
        }

        /// <summary>
        /// Each cell carries an opacity. An edge shared by two listed cells is drawn once, at the
        /// larger of their two opacities. An edge facing a cell that is not listed uses this cell's
        /// opacity alone.
        /// </summary>
        static void AddGridLines(LineBuilder lb, System.Collections.Generic.Dictionary<Hex, float> cells, Color col)
        {
            foreach (var kv in cells)
            {
                var c = HexPos(kv.Key) + Vector3.up * LineLift;
                for (int e = 0; e < 6; e++)
                {
                    var across = AcrossEdge(kv.Key, e);
                    float a = kv.Value;
                    if (cells.TryGetValue(across, out float a2))
                    {
                        // Of two listed neighbours, only the one with the smaller Q*4096+R key
                        // draws the shared edge. For keys 5 and 9, the cell keyed 5 draws it and
                        // the cell keyed 9 skips it. The keys stay distinct only while |R| stays
                        // under 2048.
                        if (across.Q * 4096 + across.R < kv.Key.Q * 4096 + kv.Key.R) continue;
                        a = Mathf.Max(a, a2);
                    }
                    // A cell given 0 shows only those edges where its neighbour has a higher
                    // weight.
                    if (a <= 0f) continue;
                    lb.Line(Corner(c, e), Corner(c, (e + 1) % 6), 0.02f,
                        new Color(col.r, col.g, col.b, col.a * a));
                }
            }
        }

        /// <summary>
        /// Draws every grid cell at full weight with white at 0.22 alpha, so each interior edge
        /// appears once.
        /// </summary>
        void BuildGridMesh()
        {
            var cur = new System.Collections.Generic.Dictionary<Hex, float>();
            foreach (var h in battle.Grid.Cells) cur[h] = 1f;
            var lb = new LineBuilder();
            AddGridLines(lb, cur, new Color(1f, 1f, 1f, 0.22f));
            lb.Build(ref gridMesh, "Grid");
        }

        // Mouse or touch: hovering outlines a cell and its surroundings, a click or tap pins the selection.
        void HandlePointer()
        {
            var cam = Camera.main;
            if (cam == null) return;
            // Hover is cleared each frame and is only set for a mouse pointer that is not over the
            // panel. Touch input never hovers.
            hoverCell = -1;
            bool touched = Input.touchCount > 0;
            Vector2 pos = touched ? Input.GetTouch(0).position : (Vector2)Input.mousePosition;
            // PanelRect uses GUI coordinates with y pointing down, so the screen y is flipped
            // before the test.
            bool overUi = PanelRect.Contains(new Vector2(pos.x, Screen.height - pos.y));
            if (!touched && !overUi) hoverCell = CellAt(cam, pos);

            bool press = touched ? Input.GetTouch(0).phase == TouchPhase.Began : Input.GetMouseButtonDown(0);
            bool release = touched
                ? Input.touchCount == 1 && Input.GetTouch(0).phase == TouchPhase.Ended
                : Input.GetMouseButtonUp(0);
            if (touched && Input.touchCount > 1) pressed = false; // pinch never picks
            // A press over the panel does not arm a pick. pressAt is kept so the release can tell
            // a tap from a drag.
            if (press) { pressAt = pos; pressed = !overUi; }
            if (release && pressed)
            {
                pressed = false;
                // A release less than 10·UiScale pixels from its press counts as a tap. Tapping
                // the selected cell again deselects it, and tapping off the grid gives -1, which
                // also clears the selection.
                if ((pos - pressAt).magnitude < 10f * UiScale)
                {
                    int c = CellAt(cam, pos);
                    selectedCell = c == selectedCell ? -1 : c;
                }
            }
        }

        /// <summary>
        /// Intersects the screen ray with the plane y = 0, ignoring terrain height. For example, an
        /// origin at y = 10 with direction y = -0.5 meets the plane at distance 20. Rays that are
        /// level or pointing up return -1.
        /// </summary>
        int CellAt(Camera cam, Vector2 screen)
        {
            var ray = cam.ScreenPointToRay(screen);
            if (ray.direction.y > -0.0001f) return -1;
            Vector3 ground = ray.origin + ray.direction * (-ray.origin.y / ray.direction.y);
            return battle.Grid.IndexOf(PointToHex(ground));
        }

        void UpdateCursor()
        {
            // backupEdge is shown only until edgeShownUntil in unscaled time. When it expires,
            // edge becomes -1, which differs from the cached value and triggers one rebuild.
            int edge = Time.unscaledTime < edgeShownUntil ? backupEdge : -1;
            // The rebuild is skipped unless hover, selection, shown edge or testOverlay differ
            // from the values cached in the last build.
            if (hoverCell == cursorFor && selectedCell == cursorSel && edge == cursorEdge
                && testOverlay == cursorOverlay) return;
            cursorFor = hoverCell;
            cursorSel = selectedCell;
            cursorEdge = edge;
            cursorOverlay = testOverlay;
            var grid = battle.Grid;
            var lb = new LineBuilder();
            if (hoverCell >= 0)
            {
                // The first ring of neighbours gets weight 0.55 and the second ring gets 0.25. The
                // second ring is found as neighbours of neighbours at distance exactly 2, and only
                // cells that are in the grid are kept.
                var dim = new System.Collections.Generic.Dictionary<Hex, float>();
                var o = grid.Cells[hoverCell];
                for (int i = 0; i < 6; i++)
                {
                    var n = o.Neighbor(i);
                    if (grid.IndexOf(n) >= 0) dim[n] = 0.55f;
                    for (int j = 0; j < 6; j++)
                    {
                        var k = n.Neighbor(j);
                        if (grid.IndexOf(k) >= 0 && Hex.Distance(k, o) == 2) dim[k] = 0.25f;
                    }
                }
                dim[o] = 0f; // the origin is filled, not outlined
                // Because AddGridLines takes the maximum, the edges around the origin and between
                // rings 1 and 2 draw at 0.55, and the outer edges of ring 2 at 0.25.
                AddGridLines(lb, dim, new Color(1f, 1f, 1f, 0.6f));
                Outline(lb, hoverCell, new Color(1f, 1f, 1f, 0.9f), .035f, new Color(1f, 1f, 1f, 0.12f));
            }
            if (edge >= 0)
                foreach (int n in grid.EdgeCells(edge, 3))
                    Outline(lb, n, new Color(1f, 0.85f, 0.3f, 0.7f), .025f, new Color(1f, 0.85f, 0.3f, 0.16f));
            // The selection is drawn after the hover and edge outlines in the same mesh.
            if (selectedCell >= 0)
                Outline(lb, selectedCell, new Color(1f, 0.85f, 0.25f, 1f), .05f, new Color(1f, 0.85f, 0.25f, 0.2f));
            DrawTestOverlay(lb);
            DrawLookOverlay(lb);
            DrawShapeOverlay(lb);
            lb.Build(ref cursorMesh, "Cursor");
        }

        /// <summary>
        /// Fills a hex of radius 0.48, then draws the six edges inset by half the line width so the
        /// stroke stays inside the cell.
        /// </summary>
        void Outline(LineBuilder lb, int cell, Color line, float width, Color fill)
        {
            var c = CellPos(cell) + Vector3.up * LineLift;
            lb.Fill(c, 0.48f, fill, 0.4f, null);
            for (int i = 0; i < 6; i++)
                lb.Line(Corner(c, i, width * 0.5f), Corner(c, (i + 1) % 6, width * 0.5f), width, line);
        }

        // Whether a fighter is a Toxic Ranger, whose hits poison.
        static bool IsToxic(Fighter f)
        {
            // Unit is preferred over Def. A null fighter, or one with neither, counts as not
            // toxic.
            var d = f?.Unit ?? f?.Def;
            return d != null && d.Id == ToxicRanger;
        }

        /// <summary>
        /// Returns 3 for any projectile whose attacker is a ToxicRanger, 2 for a fire arrow from a
        /// Pyromancer, 1 for other fire arrows and 0 otherwise. A missing attacker counts as id 0.
        /// </summary>
        int ArrowLook(Projectile p)
        {
            var a = battle.Get(p.AttackerId);
            int unitId = a?.Unit?.Id ?? a?.Def?.Id ?? 0;
            if (unitId == ToxicRanger) return 3; // the Toxic Ranger's
            if (p.BulletId == FireArrowBullet) return unitId == Pyromancer ? 2 : 1;
            return 0;
        }

        /// <summary>
        /// Camp 2 uses attackerHero and any other camp uses defenderHero. The loadout is cached per
        /// camp and recreated only when the hero id changes, and Xp is reset to the start level's
        /// value on every call.
        /// </summary>
        HeroLoadout Loadout(int camp) {
            int choice = camp == 2 ? attackerHero : defenderHero;
            if (choice <= 0) return null;                       // 0 = no hero
            int id = HeroId(choice);
            if (loadouts[camp] == null || loadouts[camp].HeroId != id)
                loadouts[camp] = HeroLoadout.Default(id);
            loadouts[camp].Xp = HeroKit.LevelXp[startLevel];
            return loadouts[camp];
        }
        // The choice is the hero's 1-based position in Heroes.All, 0 for none.
        static int HeroId(int choice) => choice > 0 ? Heroes.All[choice - 1] : 0;

        // Heroes are the KayKit Adventurers models. They only exist once the prefabs are wired in the scene.
        bool HasHeroes => heroPrefabs != null && heroPrefabs.Length == Heroes.All.Length;

        /// <summary>
        /// Destroys every actor's GameObject and empties the map, so the next DrawHero for each
        /// fighter instantiates a new one.
        /// </summary>
        void ClearHeroes()
        {
            foreach (var a in heroActors.Values) if (a.Go != null) Destroy(a.Go);
            heroActors.Clear();
        }

        /// <summary>
        /// The first call for a fighter id instantiates, dresses and registers the actor. Every
        /// call then picks an animation from the fighter's state, places the model, and, while the
        /// fighter is alive, draws its team and health rings.
        /// </summary>
        void DrawHero(Fighter f, Vector3 pos, float yaw, float t)
        {
            if (!heroActors.TryGetValue(f.Id, out var a))
            {
                // kind is the hero's index in Heroes.All, and the same index selects from
                // heroPrefabs, HeroCast and HeroAttack.
                int kind = Array.IndexOf(Ixtera.Sim.Heroes.All, f.Def.Id);
                if (kind < 0 || heroPrefabs[kind] == null) return;
                a = new HeroActor { Go = Instantiate(heroPrefabs[kind], transform), Kind = kind };
                a.Go.transform.localScale = Vector3.one * HeroScale;
                a.Anim = a.Go.GetComponent<Animator>();
                // A player skin record is looked up only in a live battle or while
                // PlayerSkins.Testing is set; otherwise pick stays null.
                SkinRecord pick = live != null || PlayerSkins.Testing
                    ? PlayerSkins.Of(World.PlayerOf(f.Camp), Skins.HeroTarget(Heroes.All[kind])) : null;
                // If LookDresser.DressHero returns false, Dress applies the portrait face material
                // instead.
                if (!LookDresser.DressHero(a.Go, kind, f.Hero?.Loadout?.PortraitId ?? 0, pick,
                        outfits, catalog, heroSkins)) Dress(a.Go, kind, f.Hero?.Loadout);
                // Clip lengths are read once from the first actor's controller. Length falls back
                // to 1 second for any name not found.
                if (clipLength.Count == 0)
                    foreach (var clip in a.Anim.runtimeAnimatorController.animationClips) clipLength[clip.name] = clip.length;
                heroActors[f.Id] = a;
            }
            // An actor hidden after death stays hidden and is no longer moved.
            if (!a.Go.activeSelf) return;
            if (f.Dead)
            {
                // A dead hero begins to sink 2000 ms after dying, up to 0.6 over the next 1500 ms,
                // and is hidden after 3500 ms. At 2750 ms the sink is 0.5 × 0.6 = 0.3.
                float sinceDeath = t - f.DiedAtMs;
                if (sinceDeath > 3500) { a.Go.SetActive(false); return; }
                Play(a, "Death_A", 1f);
                pos.y -= Mathf.Clamp01((sinceDeath - 2000) / 1500f) * .6f;  // settle the last foot into the floor
            }
            else if (f.Act == Act.Moving && f.FromCell != f.Cell)
            {
                // The walk speed makes one full clip span twice the move time. A 1 s clip over a
                // 0.5 s move plays at speed 1, and the 0.1 floor prevents division by zero.
                float arrival = (f.ActEndMs - f.ActStartMs) / 1000f;
                Play(a, "Walking_A", Length("Walking_A") / Mathf.Max(.1f, arrival * 2f));
            }
            else if (f.Act == Act.Casting)
            {
                string cast = HeroCast[a.Kind];
                // A new ActStartMs clears State, so Play crossfades into the clip again even if it
                // is already playing. The cast clip is sped up to last 0.7 s.
                if (a.SwingStart != f.ActStartMs) { a.SwingStart = f.ActStartMs; a.State = null; }
                Play(a, cast, Length(cast) / 0.7f);
            }
            else if (f.Act == Act.Swinging)                     // swing rate follows what the sim scheduled
            {
                string atk = HeroAttack[a.Kind];
                // Ranged heroes use twice HitMs and melee heroes use SwingMs, both passed through
                // Battle.Paced. The attack clip is stretched to last exactly one swing.
                float swing = Battle.Paced(f.Def.IsRanged ? f.Def.HitMs * 2 : f.Def.SwingMs) / 1000f;
                if (a.SwingStart != f.ActStartMs) { a.SwingStart = f.ActStartMs; a.State = null; }
                Play(a, atk, Length(atk) / Mathf.Max(.1f, swing));
            }
            else
            {
                // While flashUntil covers the current sim time, Hit_A starts once. It then runs
                // until normalizedTime reaches 1 before Idle_A takes over again.
                if (flashUntil.TryGetValue(f.Id, out var until) && battle.TimeMs <= until && a.State != "Hit_A")
                    Play(a, "Hit_A", 1.2f);
                else if (a.State != "Hit_A" || a.Anim.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f)
                    Play(a, "Idle_A", 1f);
            }
            a.Go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            if (f.Dead) return;
            // Two rings are drawn: a faint full ring in the camp tint and an arc for Hp/MaxHp. For
            // example, 30 of 120 gives a quarter arc, and MaxHp is floored at 1.
            Color c = KitTint[Kit(f.Camp)];
            var ring = new Vector3(pos.x, LineLift, pos.z);
            heroRings.Ring(ring, 0.36f, 0.035f, new Color(c.r, c.g, c.b, 0.35f));
            heroRings.Ring(ring, 0.36f, 0.05f, new Color(c.r, c.g, c.b, 0.95f),
                (float)f.Hp / Mathf.Max(1, f.MaxHp));
            // A chosen portrait shows its tier as an outer ring in the tier's colour; the top tiers pulse.
            int pTier = f.Hero?.Loadout.Tier ?? 0;
            if (f.Hero != null && f.Hero.Loadout.PortraitId != 0 && pTier > 0)
            {
                ColorUtility.TryParseHtmlString(Portraits.TierColour[pTier], out Color tint);
                // Tiers 5 and up pulse alpha between 0.2 and 0.9 and draw a thicker ring.
                float alpha = pTier >= 5 ? 0.55f + 0.35f * Mathf.Sin(Time.time * 4f) : 0.6f;
                heroRings.Ring(ring, 0.43f, pTier >= 5 ? 0.04f : 0.022f,
                    new Color(tint.r, tint.g, tint.b, alpha));
            }
        }

        /// <summary>
        /// Outside a live battle, camp 2 is the local side. In a live battle, the camp's player is
        /// compared with WorldSession.Me.
        /// </summary>
        bool IsMine(int camp) => live == null ? camp == 2 : World.PlayerOf(camp) == WorldSession.Me;

        /// <summary>
        /// heroSkins is read in groups of four per kind: kind*4 holds the body material and
        /// kind*4+Texture the face. Every renderer slot holding the body material is swapped for
        /// the face. Nothing changes without a portrait, when the table is too short, or when the
        /// face entry is null.
        /// </summary>
        void Dress(GameObject go, int kind, HeroLoadout l)
        {
            var p = l == null || l.PortraitId == 0 ? null : HeroKit.GetPortrait(l.PortraitId);
            if (p == null || heroSkins == null || heroSkins.Length < (kind + 1) * 4) return;
            var body = heroSkins[kind * 4];
            var face = heroSkins[kind * 4 + p.Texture];
            if (face == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] == body) { mats[i] = face; changed = true; }
                if (changed) r.sharedMaterials = mats;
            }
        }
        /// <summary>
        /// Classes 1 to 3 have their own colours, and any other value falls back to the last
        /// colour.
        /// </summary>
        static Color ClassColour(int cls) => cls switch
        {
            3 => new Color(0.5f, 1f, 0.45f),
            2 => new Color(1f, 0.45f, 0.2f),
            1 => new Color(0.55f, 0.75f, 1f),
            _ => new Color(0.85f, 0.55f, 1f),
        };

        void AddEffect(SkillEvent e)
        {
            if (e.Cell < 0 || e.Cell >= battle.Grid.Count) return;
            var caster = battle.Get(e.CasterId);
            // A negative SkillId marks a level-up, which shows a gold ring that follows the caster
            // with its new level as the label.
            if (e.SkillId < 0)
                effects.Add(new Effect { At = CellPos(e.Cell), Radius = 0.5f, Start = Time.time, Life = 1.2f,
                    Colour = new Color(1f, 0.85f, 0.3f),
                    Label = caster == null ? "Level up!" : $"Level {caster.Hero.Level}!", FollowId = e.CasterId });
            else {
                SkillFx(e);
                var skill = HeroKit.GetSkill(e.SkillId);
                if (skill == null)
                {
                    // For a job skill, the class comes from SkillId/100: 31 maps to 2, 32 to 1, 33
                    // to 3, and anything else to 4, the fallback colour. For example, 3303/100 =
                    // 33 gives class 3.
                    int cls = e.SkillId / 100;
                    if (JobSkills.Active(e.SkillId) == null) return;   // not a job skill after all
                    // The radius counts cell steps from the centre plus half a step, so Radius 0
                    // draws half a step and Radius 1 draws one and a half.
                    effects.Add(new Effect { At = CellPos(e.Cell), Radius = (e.Radius + .5f) * .5f * Sqrt3,
                        Start = Time.time, Life = 0.7f,
                        Colour = ClassColour(cls == 31 ? 2 : cls == 32 ? 1 : cls == 33 ? 3 : 4),
                        Label = JobSkills.Active(e.SkillId), FollowId = e.CasterId });
                }
                else effects.Add(new Effect { At = CellPos(e.Cell), Radius = (e.Radius + .5f) * .5f * Sqrt3,
                    Start = Time.time, Life = 0.7f, Colour = ClassColour(skill.Class),
                    Label = skill.Name, FollowId = e.CasterId });
            }
        }

        // Particles over the hex a skill hit: poison for the toxic skills, fire for the burning
        // ones, which spreads to the neighbours when the skill has a radius.
        void SkillFx(SkillEvent e)
        {
            // No particles are spawned while paused or for a cell outside the grid.
            if (fx == null || paused || e.Cell < 0 || e.Cell >= battle.Grid.Count) return;
            var at = CellPos(e.Cell) + Vector3.up * 0.3f;
            switch (e.SkillId)
            {
                case 3303: case 13071:
                    fx.ToxicBurst(at);
                    fx.PoisonedWord(at);
                    break;
                // This group bursts on the hit cell. When Radius > 0, it also bursts, with the
                // flag off, on each of the six neighbours that are in the grid, whatever the
                // radius value.
                case 3306: case 3404: case 3406: case 13081: case 13091: case 14011: case 14061:
                    fx.FireBurst(at, true);
                    if (e.Radius > 0)
                        foreach (var d in Hex.Directions)
                        {
                            int j = battle.Grid.IndexOf(battle.Grid.Cells[e.Cell] + d);
                            if (j >= 0) fx.FireBurst(CellPos(j) + Vector3.up * 0.3f, false);
                        }
                    break;
            }
        }

        void DrawEffects()
        {
            // The loop runs backwards so that RemoveAt does not shift the entries still to be
            // visited.
            for (int i = effects.Count - 1; i >= 0; i--)
            {
                var e = effects[i];
                float u = (Time.time - e.Start) / e.Life;
                if (u >= 1f) { effects.RemoveAt(i); continue; }
                // Growth eases out as 1-(1-u)², so at u = 0.5 the ring is already at 0.75 of its
                // radius. Alpha fades linearly with u.
                float r = 1f - (1f - u) * (1f - u);
                var c = new Vector3(e.At.x, LineLift, e.At.z);
                heroRings.Ring(c, Mathf.Max(0.1f, e.Radius * r), 0.06f, new Color(e.Colour.r, e.Colour.g, e.Colour.b, 0.9f * (1f - u)));
                heroRings.Ring(c, Mathf.Max(0.05f, e.Radius * r * 0.6f), 0.03f, new Color(1f, 1f, 1f, 0.5f * (1f - u)));
            }
        }

        // Status rings under a fighter; a running burn also drives the affliction particles.
        void DrawBuffs(Fighter f, Vector3 pos)
        {
            if (f.Buffs == null || f.Dead) return;
            var at = new Vector3(pos.x, LineLift, pos.z);
            // Only the first active burn drives particles this frame. A toxic burn also records
            // the fighter in poisonedNow, and shows the word only when the id was not in
            // poisonedLast.
            if (fx != null && !paused)
                foreach (var b in f.Buffs)
                {
                    if (b.Kind != BuffKind.Burn || battle.TimeMs >= b.UntilMs) continue;
                    bool toxic = IsToxic(battle.Get(b.SourceId));
                    fx.Afflicted(pos, toxic, Time.deltaTime);
                    if (!toxic) break;
                    poisonedNow.Add(f.Id);
                    if (!poisonedLast.Contains(f.Id)) fx.PoisonedWord(pos);
                    break;
                }
            float ts = Time.time * 3f;
            // The stun ring's fourth argument pulses between 0.1 and 0.9.
            if (battle.Stunned(f))
                heroRings.Ring(at, 0.24f, 0.03f, new Color(1f, 0.9f, 0.2f, 0.9f), .5f + .4f * Mathf.Sin(ts));
            // Only the first buff that is active, time-limited and of a listed kind draws a ring.
            // Permanent buffs (UntilMs == int.MaxValue), expired buffs and unlisted kinds are
            // skipped. For Attack and Velocity, a Value under 1000 picks the first colour.
            foreach (var b in f.Buffs)
            {
                if (battle.TimeMs >= b.UntilMs || b.UntilMs == int.MaxValue) continue;
                Color col;
                switch (b.Kind)
                {
                    case BuffKind.Attack: col = b.Value < 1000 ? new Color(0.5f, 0.75f, 1f, .7f) : new Color(1f, 0.3f, 0.3f, .8f); break;
                    case BuffKind.Burn: col = new Color(1f, 0.55f, 0.1f, .8f); break;
                    case BuffKind.Regen: col = new Color(0.6f, 0.95f, 1f, .7f); break;
                    case BuffKind.CheatDeath: col = new Color(1f, 0.75f, 0.2f, .7f); break;
                    case BuffKind.Velocity: col = b.Value < 1000 ? new Color(1f, 0.4f, 0.1f, .7f) : new Color(0.6f, 0.95f, 1f, .7f); break;
                    default: continue;
                }
                heroRings.Ring(at, 0.30f, 0.025f, col);
                return;
            }
        }

        /// <summary>
        /// Returns the cached clip length in seconds, or 1 for a clip that was not cached.
        /// </summary>
        float Length(string clip) => clipLength.TryGetValue(clip, out var l) ? l : 1f;

        /// <summary>
        /// The 0.12 s crossfade starts only when the state changes, but the speed is set on every
        /// call. It is zero while paused, and zero once the battle is over for every state except
        /// Death_A; otherwise it is animSpeed times the playback speed.
        /// </summary>
        void Play(HeroActor a, string state, float animSpeed)
        {
            if (a.State != state) { a.Anim.CrossFadeInFixedTime(state, 0.12f, 0, 0f); a.State = state; }
            a.Anim.speed = paused || (battle.Over || liveOver) && state != "Death_A" ? 0f : animSpeed * speed;
        }

        /// <summary>
        /// Builds kit from props, but only when HasUnits is true. DrawSoldier depends on kit and
        /// pieceSink being set here.
        /// </summary>
        void CacheUnitProps()
        {
            if (!HasUnits) return;
            kit = new SoldierKit(props);
            // The delegates are fields so they are built once, not per piece per frame.
            pieceSink = Piece;
            catalogSink = CatalogPiece;
        }

        // Batches one prop's meshes, in the override material when there is one.
        void Piece(PropLibrary.Prop p, in Matrix4x4 world, UnityEngine.Material over = null)
        {
            // A null prop adds nothing. Without an override, every mesh goes into the batch for
            // the shared default material.
            if (p == null) return;
            for (int m = 0; m < p.meshes.Length; m++)
            {
                var mat = over != null ? over : kaykitMaterial;
                BatchFor(mat, p.meshes[m], p.submeshes[m]).Add(world * p.local[m]);
            }
        }

        /// <summary>
        /// Hands the soldier to kit.Draw with pieceSink, so each piece reaches Piece and lands in
        /// the BatchFor batches.
        /// </summary>
        void DrawSoldier(int type, int camp, int beastLook, Matrix4x4 root, float strike, UnityEngine.Material over = null) =>
            kit.Draw(type, camp, beastLook, root, strike, over, pieceSink);
    }
}
