/*
 * Builds everything drawn on the ground of the hex map, chunk by chunk: terrain meshes with steps,
 * ramps and cliffs, prop instances, ownership overlays and the fog texture, and it finds the cell
 * under a screen point. Heights start in StepOf, which caches a step per cell from Perlin noise,
 * terrain type, the shore and the levelling in flatTo; RampOf caches which cells slope up to a
 * higher neighbour. BaseHeight, Height and SurfaceAt turn those caches into heights that the
 * ground mesh, the props, the overlay and picking all read. LevelCapitals fills flatTo and drops
 * both caches, so it has to run before heights are read if capitals or rings have moved. Props are
 * collected per chunk as lists of matrices keyed by an index into pieces, which PieceOf hands out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Ixtera.Sim;
using Terrain = Ixtera.Sim.Terrain;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>Walks from the pixels we have to the ones we can afford to show this frame.</summary>
        private void FlushFog(bool now)
        {
            // With now set, the shown fog jumps straight to its target and any fade in progress is
            // dropped.
            if (now)
            {
                // fogShown is what the texture holds; fogPixels is the target that FogValue-style
                // values are written into.
                System.Array.Copy(fogPixels, fogShown, fogPixels.Length);
                fogFading = false;
            }
            else
            {
                // Nothing new to show and nothing still fading, so there is no upload at all.
                if (!fogDirty && !fogFading)
                    return;

                // Measured against real time rather than running one step per frame, so a hitch in
                // the frame rate is a slower fade and not a longer one. Clamped, so coming back from
                // the background does not skip the whole way.
                float elapsed = Time.unscaledTime - fogFlushedAt;
                // Less than 0.05 s since the last upload waits for a later frame, so the fade
                // uploads at most about twenty times a second.
                if (elapsed < 0.05f)
                    return;

                // The step is the share of the full 0..255 range that the elapsed time is of
                // FogLiftSeconds, so a full lift takes about FogLiftSeconds. With elapsed 0.1 and
                // FogLiftSeconds at 2 it is 255 × 0.1 / 2 = 12.75, rounded to 13. The step is at
                // least 1, so a fade always finishes.
                int step = Mathf.Max(1, Mathf.RoundToInt(255f * Mathf.Min(elapsed, 0.25f) / FogLiftSeconds));
                bool moving = false;

                // Each pixel moves at most step toward its target. From 0 toward 150 with a step
                // of 40 it shows 40, 80, 120 and then 150, and it stops there without
                // overshooting.
                for (int i = 0; i < fogPixels.Length; i++)
                {
                    int from = fogShown[i], to = fogPixels[i];
                    if (from == to) continue;

                    from += Mathf.Clamp(to - from, -step, step);
                    fogShown[i] = (byte)from;
                    if (from != to) moving = true;
                }

                // The fade keeps running on later calls until every pixel has reached its target.
                fogFading = moving;
            }

            // Both branches end here: the shown bytes go into mip 0 and are uploaded without
            // building mipmaps.
            fogTex.SetPixelData(fogShown, 0);
            fogTex.Apply(updateMipmaps: false);
            fogDirty = false;
            // Elapsed time is measured from this upload, whichever branch made it.
            fogFlushedAt = Time.unscaledTime;
        }

        /// <summary>Whether you see a cell now: in your sight, or everything in the god view.</summary>
        private bool SeesCell(int c) => WorldSession.GodView || world.Players[Me].Seeing[c] > 0;

        /// <summary>Whether you have ever seen a cell.</summary>
        private bool SeenCell(int c) => WorldSession.GodView || world.Players[Me].Seen[c] != 0;

        /// <summary>A cell's fog: clear in sight (and all of it while painting), half lifted where seen before, dark elsewhere.</summary>
        private byte FogValue(int c) => painting || SeesCell(c) ? (byte)255 : SeenCell(c) ? (byte)150 : (byte)0;

        /// <summary>
        /// A ramping cell's centre stands 0.25 above its base. This centre height is used for the
        /// mesh hub, props and picking, while SurfaceAt gives the true height across the slope.
        /// </summary>
        private float Height(int c)
        {
            return RampOf(c) < 0 ? BaseHeight(c) : BaseHeight(c) + 0.25f;
        }

        /// <summary>The drawn surface of a cell, whether or not there is a cliff under it.</summary>
        private float BaseHeight(int c)
        {
            // Water and beach sit at fixed heights around zero. All other land stands on its step.
            switch (map.Type[c])
            {
                case Terrain.DeepWater: return -0.22f;
                case Terrain.Shallows: return -0.16f;
                case Terrain.Beach: return -0.02f;
                // For example, step 2 gives 0.04 + 2 × StepHeight.
                default: return 0.04f + StepOf(c) * StepHeight;
            }
        }

        /// <summary>
        /// Only shallows and deep water count as water here. Beach is tested separately wherever it
        /// matters.
        /// </summary>
        private static bool Water(byte t) => t == Terrain.Shallows || t == Terrain.DeepWater;

        /// <summary>Which way this cell ramps up to a neighbour one step higher, or -1 for a flat shelf.</summary>
        private int RampOf(int c)
        {
            // The cache is made again whenever it is missing or the map's cell count has changed.
            // -2 means not worked out yet, -1 a flat shelf, and 0..5 the edge that rises.
            if (ramps == null || ramps.Length != map.Type.Length)
            {
                ramps = new sbyte[map.Type.Length];
                for (int i = 0; i < ramps.Length; i++)
                    ramps[i] = -2;
            }

            // A cell is worked out once, and its answer holds until LevelCapitals drops the cache.
            if (ramps[c] != -2)
                return ramps[c];

            // The cell is marked flat first, so every early return below leaves it as -1 rather
            // than unknown.
            ramps[c] = -1;
            byte t = map.Type[c];
            // Water, beach, mountain and levelled cells never ramp, and of the rest only those
            // whose hash is divisible by 3, about one in three, may try.
            if (Water(t) || t == Terrain.Beach || t == Terrain.Mountain || flatTo.ContainsKey(c)
                || Hash(c, 21u) % 3u != 0u)
                return -1;

            int step = StepOf(c);
            // The search starts at an edge picked by hash, so ramps do not all face the same way
            // when several edges qualify.
            int start = (int)(Hash(c, 22u) % 6u);
            for (int k = 0; k < 6; k++)
            {
                // e is the uphill side and the down side is straight across it, for example e = 1
                // with down at edge 4.
                int e = (start + k) % 6;
                int up = NeighbourAt(c, e);
                int down = NeighbourAt(c, (e + 3) % 6);
                // A ramp needs land on both sides, the uphill cell exactly one step higher, the
                // downhill cell on this cell's step, and the uphill cell not already known to
                // ramp. Only ramps already worked out are seen, so the result can depend on which
                // cells were asked first.
                if (up >= 0 && down >= 0
                    && !Water(map.Type[up]) && map.Type[up] != Terrain.Beach
                    && !Water(map.Type[down]) && map.Type[down] != Terrain.Beach
                    && StepOf(up) == step + 1 && StepOf(down) == step && RampOfQuiet(up) < 0)
                {
                    ramps[c] = (sbyte)e;
                    break;
                }
            }

            return ramps[c];
        }

        /// <summary>The ramp already worked out for a cell, without working it out.</summary>
        private int RampOfQuiet(int c)
        {
            // Unknown (-2) and flat (-1) both read as -1, and this never fills the cache.
            if (ramps == null || ramps[c] < 0)
                return -1;
            return ramps[c];
        }

        /// <summary>The centre of a cell on the ground plane: columns Sqrt3 apart, rows 1.5 apart, odd rows
        /// half a column further on.</summary>
        public Vector3 Pos(int cell)
        {
            // Cells are stored row by row. With Width 10, cell 23 is column 3, row 2 at (Sqrt3 ×
            // 3, 0, 3), and cell 13 is column 3, row 1 at (Sqrt3 × 3.5, 0, 1.5).
            int col = cell % map.Width, row = cell / map.Width;
            return new Vector3(Sqrt3 * (col + 0.5f * (row & 1)), 0f, 1.5f * row);
        }

        /// <summary>The cell whose hexagon holds a point on the ground, or -1 off the map.</summary>
        private int CellAtPoint(Vector3 p)
        {
            // The point in axial coordinates, rounded in cube space: the axis that rounded
            // furthest is rebuilt from the other two, so q + r + s stays 0.
            float q = Sqrt3 / 3f * p.x - p.z / 3f, r = 2f / 3f * p.z, s = -q - r;
            // Only x and z are used, so the point's height makes no difference to the cell found.
            int rq = Mathf.RoundToInt(q), rr = Mathf.RoundToInt(r), rs = Mathf.RoundToInt(s);
            float dq = Mathf.Abs(rq - q), dr = Mathf.Abs(rr - r), ds = Mathf.Abs(rs - s);
            // Example: q = 0.4, r = 0.4, s = -0.8 round to 0, 0, -1 with errors 0.4, 0.4 and 0.2.
            // q's error is not strictly the largest, r's beats s's, so r is rebuilt as 0 - (-1) =
            // 1, giving (0, 1).
            if (dq > dr && dq > ds) rq = -rr - rs;
            else if (dr > ds) rr = -rq - rs;
            // Off the map this is -1, which callers test as no cell.
            return map.IndexOf(new Hex(rq, rr));
        }

        /// <summary>The cell across edge <paramref name="e"/> of this one, or -1 off the map.</summary>
        private int NeighbourAt(int c, int e)
        {
            // Edges are numbered by angle from +x turning toward +z. Stepping Sqrt3, one centre
            // spacing, lands in the neighbour's hexagon, so edge 0 is the next cell along the same
            // row. This numbering can differ from map.Neighbor's.
            float angle = e * 60f * Mathf.Deg2Rad;
            return CellAtPoint(Pos(c) + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Sqrt3);
        }

        /// <summary>The height of a cell's ground at a point on it, rising across a ramp.</summary>
        private float SurfaceAt(int c, Vector3 p)
        {
            // Flat cells are level at their base height all across.
            int ramp = RampOf(c);
            float h = BaseHeight(c);
            if (ramp < 0)
                return h;

            float angle = ramp * 60f * Mathf.Deg2Rad;
            Vector3 d = p - Pos(c);
            // along is how far the point lies in the ramp's uphill direction from the centre,
            // running from -half at the low edge to +half at the high one.
            float along = d.x * Mathf.Cos(angle) + d.z * Mathf.Sin(angle);
            float half = Sqrt3 * 0.5f;
            // At the centre along is 0 and the height is h + StepHeight / 2. At the uphill edge it
            // is h + StepHeight, meeting the higher neighbour. Points beyond either edge are
            // clamped.
            return h + StepHeight * Mathf.Clamp01((along + half) / (2f * half));
        }

        /// <summary>Levels the ground around each capital and walled ring to its centre's step, and
        /// repaints the cells that changes.</summary>
        private void LevelCapitals()
        {
            // sign is a running fingerprint of every capital and ring. If it is unchanged, the
            // levelling from last time still stands.
            long sign = 17L;
            foreach (var player in world.Players)
                sign = sign * 31L + player.Capital;
            foreach (var ring in world.Rings)
                sign = sign * 31L + ring.Centre * 8 + ring.Radius;

            if (sign == flatSign)
                return;

            // A flatSign still at long.MinValue is taken as the first call, which levels but
            // repaints nothing.
            bool first = flatSign == long.MinValue;
            flatSign = sign;

            // The cells levelled last time are kept so that ones that stop being levelled are
            // repainted too.
            var before = new HashSet<int>(flatTo.Keys);
            flatTo.Clear();
            foreach (var ring in world.Rings)
                Level(ring.Centre, ring.Radius + 1);
            foreach (var player in world.Players)
                Level(player.Capital, 2);

            // Steps and ramps both read flatTo, so they are dropped and worked out again on
            // demand.
            steps = null;
            ramps = null;
            if (first)
                return;

            // After the symmetric difference, adding every levelled cell leaves the union of old
            // and new: every cell levelled before or now is repainted.
            before.SymmetricExceptWith(flatTo.Keys);
            foreach (int c in flatTo.Keys)
                before.Add(c);
            foreach (int c in before)
                Repaint(c);

            void Level(int centre, int radius)
            {
                // A negative centre, such as a player with no capital, levels nothing.
                if (centre < 0)
                    return;

                // flatCells is a shared scratch list, emptied before each use.
                flatCells.Clear();
                map.Around(centre, radius, flatCells);
                foreach (int c in flatCells)
                {
                    if (!flatTo.ContainsKey(c))
                        flatTo[c] = centre;
                }
            }
        }

        /// <summary>How many steps up a cell's ground stands.</summary>
        private int StepOf(int c)
        {
            if (steps == null || steps.Length != map.Type.Length)
            {
                steps = new sbyte[map.Type.Length];
                for (int i = 0; i < steps.Length; i++)
                    steps[i] = -1;
            }

            if (steps[c] >= 0)
                return steps[c];

            // Levelled ground takes the step of the centre it was levelled to.
            if (flatTo.TryGetValue(c, out int centre) && centre != c && !Water(map.Type[centre]))
                return steps[c] = (sbyte)StepOf(centre);

            Vector3 p = Pos(c);
            // Two octaves of Perlin noise, weighted 0.8 and 0.2, stay in about 0..1. The
            // thresholds split that into steps 0 to 4, so noise of 0.5 is step 2.
            float noise = Mathf.PerlinNoise(p.x * 0.075f + 5.3f, p.z * 0.075f + 1.7f) * 0.8f
                        + Mathf.PerlinNoise(p.x * 0.13f + 9.1f, p.z * 0.13f + 4.4f) * 0.2f;
            int step = noise < 0.32f ? 0 : noise < 0.43f ? 1 : noise < 0.53f ? 2 : noise < 0.63f ? 3 : 4;

            byte t = map.Type[c];
            // Mountains add two steps and hills one, so a mountain at noise 0.5 stands on step 4.
            if (t == Terrain.Mountain)
                step += 2;
            else if (t == Terrain.Hills)
                step++;

            // The shore stays low: nothing beside water or beach stands up, and nothing one cell
            // further in stands more than one step.
            for (int k = 0; k < 6 && step > 0; k++)
            {
                int n = map.Neighbor(c, k);
                if (n < 0)
                    continue;

                if (Water(map.Type[n]) || map.Type[n] == Terrain.Beach)
                {
                    step = 0;
                    continue;
                }

                for (int j = 0; j < 6 && step > 1; j++)
                {
                    int m = map.Neighbor(n, j);
                    if (m >= 0 && Water(map.Type[m]))
                        step = 1;
                }
            }

            // Beach and water always stand on step 0, whatever the noise gave.
            if (t == Terrain.Beach || Water(t))
                step = 0;

            // Noise gives at most 4 and terrain adds at most 2, so the cap of 6 is the highest
            // step this can reach.
            steps[c] = (sbyte)Mathf.Min(step, 6);
            return steps[c];
        }

        /// <summary>The ground colour of a cell, with a little noise across the map.</summary>
        private Color Colour(int c)
        {
            Vector3 p = Pos(c);
            float noise = Mathf.PerlinNoise(p.x * 0.07f + 11.3f, p.z * 0.07f + 2.9f);
            // For forest, stone and farmland, the cell's level pushes the colour further from
            // grass. For example, forest at level 3 blends 0.35 + 0.24 = 0.59 of the way.
            int level = map.Level[c];

            Color colour;
            switch (map.Type[c])
            {
                case Terrain.DeepWater:
                    colour = new Color(0.22f, 0.5f, 0.75f);
                    break;
                case Terrain.Shallows:
                    colour = new Color(0.3f, 0.62f, 0.8f);
                    break;
                case Terrain.Beach:
                    colour = new Color(0.93f, 0.83f, 0.58f);
                    break;
                case Terrain.Mountain:
                    colour = new Color(0.58f, 0.6f, 0.55f);
                    break;
                case Terrain.Hills:
                    colour = new Color(0.62f, 0.55f, 0.45f);
                    break;
                case Terrain.Forest:
                    colour = Color.Lerp(Grass, new Color(0.45f, 0.62f, 0.2f), 0.35f + level * 0.08f);
                    break;
                case Terrain.Stone:
                    colour = Color.Lerp(Grass, new Color(0.62f, 0.64f, 0.5f), 0.25f + level * 0.08f);
                    break;
                case Terrain.Farmland:
                    colour = Color.Lerp(Grass, new Color(0.88f, 0.84f, 0.38f), 0.15f + level * 0.07f);
                    break;
                default:
                    colour = Grass;
                    break;
            }

            // The noise shifts brightness between 0.92 and 1.06 of the base colour. Any alpha is
            // later replaced in Lin.
            return Color.Lerp(colour * 0.92f, colour * 1.06f, noise);
        }

        /// <summary>The chunk at this place, made and its ground built on first ask if <paramref name="build"/>.</summary>
        private Chunk GetChunk(int cx, int cy, bool build)
        {
            // Chunks are stored row by row, chunksX to a row. A chunk stays null until it is asked
            // for with build set.
            Chunk ch = chunks[cy * chunksX + cx];
            if (ch == null && build)
            {
                ch = chunks[cy * chunksX + cx] = new Chunk { Cx = cx, Cy = cy };
                BuildGround(ch);
                // built counts the chunks whose ground has been made.
                built++;
            }
            return ch;
        }

        /// <summary>The ground mesh of a chunk: a hexagon top for each cell, and a cliff down each edge
        /// that stands above its neighbour.</summary>
        private void BuildGround(Chunk ch)
        {
            int x0 = ch.Cx * ChunkSize, y0 = ch.Cy * ChunkSize;
            // Chunks at the right and top edges are clipped to the map, so they may hold fewer
            // cells.
            int x1 = Mathf.Min(map.Width, x0 + ChunkSize), y1 = Mathf.Min(map.Height, y0 + ChunkSize);

            var verts = new List<Vector3>();
            var colours = new List<Color>();
            var tris = new List<int>();
            var corners = new Vector3[6];
            var around = new int[6];

            for (int yy = y0; yy < y1; yy++)
            for (int xx = x0; xx < x1; xx++)
            {
                int c = yy * map.Width + xx;
                Vector3 centre = Pos(c);
                centre.y = Height(c);
                bool water = Water(map.Type[c]);
                Color colour = Colour(c);

                for (int k = 0; k < 6; k++)
                {
                    float toward = k * 60f * Mathf.Deg2Rad;
                    // around[k] is the cell across edge k, found the same way as NeighbourAt, from
                    // the centre at y = 0.
                    around[k] = CellAtPoint(new Vector3(centre.x, 0f, centre.z)
                        + new Vector3(Mathf.Cos(toward), 0f, Mathf.Sin(toward)) * Sqrt3);

                    float corner = (k * 60f + 30f) * Mathf.Deg2Rad;
                    // Corner k sits at k × 60 + 30 degrees, radius 1, between the cells across
                    // edges k and k + 1.
                    corners[k] = centre + new Vector3(Mathf.Cos(corner), 0f, Mathf.Sin(corner));
                    // Corner heights come from SurfaceAt, so a ramp cell's top tilts while the hub
                    // stays at Height.
                    corners[k].y = SurfaceAt(c, corners[k]);
                }

                // The top, as a fan. Each corner takes the mean colour of the cells that meet there at
                // the same height, so level ground blends and a cliff keeps its edge.
                int hub = verts.Count;
                verts.Add(centre);
                colours.Add(Lin(colour, water));

                for (int k = 0; k < 6; k++)
                {
                    Color sum = colour;
                    int count = 1;
                    float y = corners[k].y;
                    int a = around[k], b = around[(k + 1) % 6];

                    // Neighbours within 0.01 of the corner height count as the same ground and
                    // share their colour into the corner.
                    if (a >= 0 && Mathf.Abs(SurfaceAt(a, corners[k]) - y) < 0.01f)
                    {
                        sum += Colour(a);
                        count++;
                    }
                    if (b >= 0 && Mathf.Abs(SurfaceAt(b, corners[k]) - y) < 0.01f)
                    {
                        sum += Colour(b);
                        count++;
                    }

                    verts.Add(corners[k]);
                    colours.Add(Lin(sum / count, water));
                }

                // Each triangle runs hub, next corner, this corner, which is clockwise seen from
                // above, the winding Unity renders as the front face.
                for (int k = 0; k < 6; k++)
                {
                    tris.Add(hub);
                    tris.Add(hub + 1 + (k + 1) % 6);
                    tris.Add(hub + 1 + k);
                }

                // The sides, down to the neighbour's ground, or well under the sea at the map's edge.
                for (int k = 0; k < 6; k++)
                {
                    int n = around[k];
                    // Edge k runs between corners k - 1 and k, since its direction lies halfway
                    // between them.
                    Vector3 left = corners[(k + 5) % 6], right = corners[k];
                    // Past the map's edge, the side drops to -0.4, below the deep water.
                    float leftFoot = n >= 0 ? SurfaceAt(n, left) : -0.4f;
                    float rightFoot = n >= 0 ? SurfaceAt(n, right) : -0.4f;

                    // If the neighbour's ground is not lower at either end, there is no face to
                    // draw.
                    if (leftFoot >= left.y - 0.01f && rightFoot >= right.y - 0.01f)
                        continue;

                    // Clamping keeps an end where the neighbour is higher from rising above the
                    // lip.
                    leftFoot = Mathf.Min(leftFoot, left.y);
                    rightFoot = Mathf.Min(rightFoot, right.y);

                    // The lip takes the lighter face colour and the foot the darker, so the
                    // shading runs down the face.
                    Color lip = SideColour(c, true), foot = SideColour(c, false);
                    int v = verts.Count;
                    verts.Add(left);
                    verts.Add(right);
                    verts.Add(new Vector3(right.x, rightFoot, right.z));
                    verts.Add(new Vector3(left.x, leftFoot, left.z));
                    colours.Add(Lin(lip, false));
                    colours.Add(Lin(lip, false));
                    colours.Add(Lin(foot, false));
                    colours.Add(Lin(foot, false));

                    // Two triangles make the quad: lip-left, lip-right, foot-right and lip-left,
                    // foot-right, foot-left.
                    tris.Add(v);
                    tris.Add(v + 1);
                    tris.Add(v + 2);
                    tris.Add(v);
                    tris.Add(v + 2);
                    tris.Add(v + 3);
                }
            }

            // 32-bit indices lift the 65535-vertex limit of 16-bit meshes. A cell can add up to 31
            // vertices.
            ch.Ground = new Mesh { name = $"Ground {ch.Cx},{ch.Cy}", indexFormat = IndexFormat.UInt32 };
            ch.Ground.SetVertices(verts);
            ch.Ground.SetColors(colours);
            ch.Ground.SetTriangles(tris, 0);
            ch.Ground.RecalculateNormals();
            ch.Ground.RecalculateBounds();
        }

        /// <summary>A vertex colour in linear space, with water marked in its alpha.</summary>
        private static Color Lin(Color c, bool water)
        {
            // The colour is converted to linear space, and its alpha is replaced: 1 for water, 0
            // for land.
            Color lin = c.linear;
            lin.a = water ? 1f : 0f;
            return lin;
        }

        /// <summary>The colour of a cliff face, lighter at its <paramref name="lip"/> than at its foot.</summary>
        private Color SideColour(int cell, bool lip)
        {
            byte t = map.Type[cell];
            Color side = t == Terrain.Beach ? new Color(0.82f, 0.7f, 0.48f)
                : t == Terrain.Mountain || t == Terrain.Hills || t == Terrain.Stone ? new Color(0.5f, 0.5f, 0.48f)
                : new Color(0.6f, 0.45f, 0.3f);
            // The foot is the same hue at 0.72 of the lip's brightness.
            return lip ? side : side * 0.72f;
        }

        static uint Hash(int cell, uint salt)
        {
            // Integer mixing that wraps on overflow, so the same cell and salt always give the
            // same value and every rebuild makes the same choices.
            int h = cell * unchecked((int)0x9E3779B1) ^ (int)salt * 0x04F9FFB7;
            h = (int)((uint)h ^ ((uint)h >> 13)) * 1540483477;
            return (uint)h ^ ((uint)h >> 15);
        }

        /// <summary>
        /// Takes the 10 bits starting at shift and scales them to 0..1, with all ten bits set
        /// giving exactly 1.
        /// </summary>
        static float U(uint r, int shift) => ((r >> shift) & 1023u) / 1023f;

        /// <summary>The cell under <paramref name="screen"/>, and where the ray meets its ground.</summary>
        bool PickCell(Vector2 screen, out int cell, out Vector3 point)
        {
            cell = -1;
            point = default;

            // With no rig or camera, nothing can be picked.
            if (rig == null) return false;

            var cam = rig.GetComponent<Camera>();
            if (cam == null) return false;

            Ray ray = cam.ScreenPointToRay(screen);
            // A ray level or pointing up never comes down to the ground.
            if (ray.direction.y > -1e-4f) return false;

            // March down the ray from above the highest ground to below the sea, and take the first
            // cell whose ground it has reached, so a hill hides what lies behind it.
            float t0 = Mathf.Max(0f, (3.6f - ray.origin.y) / ray.direction.y);
            float t1 = (-0.3f - ray.origin.y) / ray.direction.y;
            const int samples = 96;

            for (int i = 0; i <= samples; i++)
            {
                Vector3 p = ray.GetPoint(Mathf.Lerp(t0, t1, i / (float)samples));
                int c = CellAtPoint(p);
                if (c < 0) continue;

                // The test uses Height, the centre height, so on a ramp the whole cell counts as
                // standing at its midpoint. The returned point sits at that height.
                float h = Height(c);
                if (p.y > h) continue;

                cell = c;
                point = new Vector3(p.x, h, p.z);
                return true;
            }

            return false;
        }

        /// <summary>The index of a mesh, submesh and material in <see cref="pieces"/>, added on first use.</summary>
        int PieceOf(Mesh mesh, int sub, Material mat = null)
        {
            // The key is built from instance IDs, and a missing material counts as 0, so the same
            // mesh with and without a material are two pieces.
            var key = (mesh.GetInstanceID(), sub, mat != null ? mat.GetInstanceID() : 0);
            if (!pieceIndex.TryGetValue(key, out int i))
            {
                i = pieces.Count;
                pieces.Add((mesh, sub, mat));
                pieceIndex[key] = i;
            }
            return i;
        }

        /// <summary>A catalogued material as <see cref="propMaterial"/> over its atlas, or null where
        /// that atlas is <see cref="propMaterial"/>'s own. Made once each.</summary>
        Material WorldMat(Material catalogMat)
        {
            if (catalogMat == null) return null;

            // A null result is cached too, so a catalog material whose atlas matches
            // propMaterial's never makes a copy. A null material is read as propMaterial's own.
            if (!worldMats.TryGetValue(catalogMat, out var mat))
            {
                var atlas = catalogMat.GetTexture("_BaseMap");
                mat = atlas == propMaterial.GetTexture("_BaseMap")
                    ? null
                    : new Material(propMaterial) { name = "World " + catalogMat.name };
                if (mat != null)
                    mat.SetTexture("_BaseMap", atlas);
                worldMats[catalogMat] = mat;
            }
            return mat;
        }

        /// <summary>Places a tile design's world props around a cell.</summary>
        void PlaceDesign(Chunk ch, TileDesign d, int cell, int turn)
        {
            // The design is placed at the cell's centre on its ground, turned in 60-degree steps
            // and scaled to KayKitScale.
            var src = Matrix4x4.TRS(Pos(cell) + Vector3.up * Height(cell),
                Quaternion.Euler(0f, turn * 60f, 0f), Vector3.one * KayKitScale);

            foreach (var p in d.world)
            {
                // Animals are left to Wildlife rather than baked in.
                if (Wildlife.AnimalOf(p.model) != null) continue;

                var prop = catalog.Get(p.model);
                if (prop == null || prop.materials == null) continue;

                var m = src * p.Matrix;
                // Props shorter than 0.35 after the design's own scale go to the Small set, the
                // rest to Big.
                var into = prop.bounds.size.y * p.scale < 0.35f ? ch.Small : ch.Big;

                for (int s = 0; s < prop.meshes.Length; s++)
                {
                    int i = PieceOf(prop.meshes[s], prop.submeshes[s], WorldMat(prop.materials[s]));
                    if (!into.TryGetValue(i, out var list))
                        into[i] = list = new List<Matrix4x4>();
                    // Each submesh's matrix is the design's placement, then the prop's own
                    // placement in the design, then the submesh's local transform.
                    list.Add(m * prop.local[s]);
                }
            }
        }

        /// <summary>
        /// How tall a prop's model is, from its own geometry. Read once and kept.
        /// </summary>
        float PropHeight(string name)
        {
            // Heights are cached by name, including the 0 kept for a name that props does not
            // know.
            if (propHeights.TryGetValue(name, out float h)) return h;

            var prop = props.Get(name);
            float top = 0f;
            if (prop != null)
            {
                for (int s = 0; s < prop.meshes.Length; s++)
                {
                    var bd = prop.meshes[s].bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        var p = new Vector3(
                            (i & 1) == 0 ? bd.min.x : bd.max.x,
                            (i & 2) == 0 ? bd.min.y : bd.max.y,
                            (i & 4) == 0 ? bd.min.z : bd.max.z);
                        // Each mesh's eight bounding-box corners are moved by its local transform,
                        // and the highest y is taken. It never goes below 0.
                        top = Mathf.Max(top, prop.local[s].MultiplyPoint3x4(p).y);
                    }
                }
            }
            return propHeights[name] = top;
        }

        void Place(Dictionary<int, List<Matrix4x4>> set, string name, Vector3 pos, float yaw, float scale)
        {
            var prop = props.Get(name);
            // Unknown names place nothing.
            if (prop == null) return;

            // The scale is KayKitScale times the asked scale, and the yaw is about the vertical
            // axis only.
            var m = Matrix4x4.TRS(pos, Quaternion.Euler(0f, yaw, 0f), Vector3.one * (KayKitScale * scale));
            for (int s = 0; s < prop.meshes.Length; s++)
            {
                int i = PieceOf(prop.meshes[s], prop.submeshes[s]);
                if (!set.TryGetValue(i, out var list))
                    set[i] = list = new List<Matrix4x4>();
                list.Add(m * prop.local[s]);
            }
        }

        /// <summary>Trees, rocks, hills and buildings for every cell of a chunk.</summary>
        void BuildProps(Chunk ch)
        {
            // Both sets are emptied, so a rebuild replaces every prop in the chunk.
            ch.Big.Clear();
            ch.Small.Clear();

            int x0 = ch.Cx * ChunkSize, y0 = ch.Cy * ChunkSize;
            int x1 = Mathf.Min(map.Width, x0 + ChunkSize), y1 = Mathf.Min(map.Height, y0 + ChunkSize);

            for (int yy = y0; yy < y1; yy++)
            for (int xx = x0; xx < x1; xx++)
            {
                int c = yy * map.Width + xx;
                // Cells never seen get no props, except while painting. propsSeen records which
                // cells have had their props drawn after being seen.
                if (!SeenCell(c) && !painting) continue;   // trees, camps and all: found out, not given away
                if (SeenCell(c)) propsSeen[c] = true;

                // One hash per cell drives every random choice below. Jitter moves the prop up to
                // ±0.25 in x and z, and scale runs from 0.85 to 1.2.
                uint r = Hash(c, 7u);
                Vector3 jitter = Pos(c) + new Vector3((U(r, 0) - 0.5f) * 0.5f, 0f,
                                                      (U(r, 10) - 0.5f) * 0.5f);
                // Props are sunk 0.02 into the ground.
                jitter.y = Height(c) - 0.02f;

                float yaw = U(r, 20) * 360f;
                float scale = 0.85f + U(r, 5) * 0.35f;
                int level = map.Level[c];
                int owner = world.Owner[c];
                // The owner's kit colour is picked by slot, wrapping around KitColour.
                string tint = owner < 0 ? null : KitColour[WorldSession.Slot(owner) % KitColour.Length];
                bool capital = owner >= 0 && world.Players[owner].Capital == c;

                // Precedence: a camp, then the edge of a lair, then a ship each take the cell
                // whole. Ring walls are added on top of whatever follows.
                var camp = world.CampAt(c);
                if (camp != null) { PlaceCamp(ch, camp, c); continue; }

                // A neutral cell around a big centre that a Viking camp holds is drawn as the edge of
                // its lair.
                int centre = owner < 0 ? world.BigCentre(c) : -1;
                if (centre >= 0 && centre != c && world.CampAt(centre) is { Kind: ThreatCamp.Lair })
                { PlaceLairEdge(ch, c); continue; }

                var ship = world.ShipAt(c);
                if (ship != null) { PlaceShip(ch, ship, c); continue; }

                if (ringEdges.TryGetValue(c, out var walls)) PlaceRingEdges(ch, c, walls);

                // For owned cells, PlaceEraBuilding is tried first, and only if it places nothing
                // does the rest run.
                if (tint == null || !PlaceEraBuilding(ch, c, tint))
                {
                    string model = tint == null ? null : BuildingModel(c, tint);
                    if (model != null)
                    {
                        bool done = (World.DefOf(world.Buildings[c].Type)?.Great ?? false) && world.Ready(c);
                        // Capitals are 1.7 with the big castle and 0.8 without. A finished great
                        // building is 0.55 for GreatWork and 0.8 otherwise, and anything else is
                        // 0.475.
                        float s = capital
                            ? (world.BigCastle(c) ? 1.7f : 0.8f)
                            : done ? (world.Buildings[c].Type == World.GreatWork ? 0.55f : 0.8f) : 0.475f;
                        Place(ch.Big, model, Pos(c) + Vector3.up * Height(c),
                              30f + (Hash(c, 3u) % 6u) * 60f, s);
                        // buildingTop keeps the building's height above its ground in world units.
                        buildingTop[c] = PropHeight(model) * KayKitScale * s;

                        if (done)
                            Place(ch.Big, "flag_" + tint, Pos(c) + new Vector3(0.35f, Height(c), 0.3f), 0f, 1.3f);
                    }
                    else if (!capital && world.FallenCapitals.Contains(c))
                    {
                        Place(ch.Big, "building_destroyed", Pos(c) + Vector3.up * Height(c), 30f, 1.15f);
                    }
                    else if (capital)
                    {
                        // Standing in the owner's colours, taller with the Castle.
                        Place(ch.Big, "building_castle_" + tint, Pos(c) + Vector3.up * Height(c),
                              30f, world.BigCastle(c) ? 1.7f : 0.8f);
                        buildingTop[c] = PropHeight("building_castle_" + tint)
                                       * KayKitScale * (world.BigCastle(c) ? 1.7f : 0.8f);
                    }
                    else
                    {
                        int turn = 0;
                        // Designs are used only below level 5 or on unowned land, where no owner's
                        // level-5 building takes the cell.
                        var design = catalog != null && (level < 5 || tint == null)
                            ? DesignStore.ForCell(map, c, out turn)
                            : null;

                        if (design != null && design.world.Count > 0)
                        {
                            PlaceDesign(ch, design, c, turn);
                        }
                        else
                        {
                            switch (map.Type[c])
                            {
                                case Terrain.Mountain:
                                    // Bits from 3 up choose the model, so the choice is
                                    // independent of the lowest bits tested elsewhere.
                                    Place(ch.Big, Mountains[(r >> 3) % (uint)Mountains.Length], jitter, yaw,
                                          0.9f + U(r, 15) * 0.5f);
                                    break;

                                case Terrain.Hills:
                                    Place(ch.Big, HillsBig[(r >> 3) % (uint)HillsBig.Length], jitter, yaw, 0.8f);
                                    break;

                                case Terrain.Bridge:
                                    Place(ch.Big, "building_bridge_A", Pos(c), 0f, 1f);
                                    break;

                                case Terrain.Forest:
                                    // Forest is a lumbermill at owned level 5 or more, large,
                                    // medium or small trees by level, and at level 1 or below only
                                    // one cell in four gets a tree.
                                    if (level >= 5 && tint != null)
                                        Place(ch.Big, "building_lumbermill_" + tint, jitter, yaw, 0.9f);
                                    else if (level >= 4)
                                        Place(ch.Big, TreesL[(r >> 3) & 1u], jitter, yaw, scale);
                                    else if (level == 3)
                                        Place(ch.Big, TreesM[(r >> 3) & 1u], jitter, yaw, scale);
                                    else if (level == 2)
                                        Place(ch.Small, TreesS[(r >> 3) & 1u], jitter, yaw, scale);
                                    else if ((r & 3u) == 0u)
                                        Place(ch.Small, SmallTrees[(r >> 3) & 1u], jitter, yaw, scale);
                                    break;

                                case Terrain.Stone:
                                    // Stone runs from a mine through big hills and hills down to
                                    // rocks. Rocks appear at level 2, and below that on about one
                                    // cell in four.
                                    if (level >= 5 && tint != null)
                                        Place(ch.Big, "building_mine_" + tint, jitter, yaw, 0.9f);
                                    else if (level >= 4)
                                        Place(ch.Big, HillsBig[(r >> 3) % (uint)HillsBig.Length], jitter, yaw, 0.7f);
                                    else if (level == 3)
                                        Place(ch.Big, Hills[(r >> 3) % (uint)Hills.Length], jitter, yaw, scale);
                                    else if (level == 2 || (r & 3u) == 0u)
                                        Place(ch.Small, Rocks[(r >> 3) % (uint)Rocks.Length], jitter, yaw, scale * 1.2f);
                                    break;

                                case Terrain.Farmland:
                                    // Farmland shows a windmill at owned level 5 or more, grain
                                    // from level 3, and small grain on about half of level-2
                                    // cells.
                                    if (level >= 5 && tint != null)
                                        Place(ch.Big, "building_windmill_" + tint, jitter, yaw, 0.9f);
                                    else if (level >= 3)
                                        Place(ch.Big, "building_grain", jitter, yaw, 1f);
                                    else if (level == 2 && (r & 1u) == 0u)
                                        Place(ch.Small, "building_grain", jitter, yaw, 0.8f);
                                    break;
                            }
                        }

                        // Now and then a cottage on owned land.
                        if (tint != null && map.Type[c] != Terrain.Bridge && r % 9u == 0u && level < 5)
                            Place(ch.Small,
                                  ((r >> 7) & 1u) == 0u ? "building_home_A_" + tint : "building_home_B_" + tint,
                                  Pos(c) + new Vector3(0.35f, Height(c), -0.3f), yaw, 0.7f);
                    }
                }
            }

            // The chunk's props now match the world, until something marks them dirty again.
            ch.PropsDirty = false;
        }

        /// <summary>The colour of land held by <paramref name="owner"/>, as <paramref name="me"/> sees it.</summary>
        public static Color LandOf(World w, int me, int owner)
        {
            if (owner == me) return OwnColour;
            // Anyone who is neither you nor an ally shows as an enemy.
            return owner >= 0 && w.Allies(me, owner) ? AllyColour : EnemyColour;
        }

        private void BuildOverlay(Chunk ch)
        {
            var lines = new LineBuilder();
            // Line widths in hundredths: 0.17 for borders and 0.04 for the inner ally line.
            const int edgeTube = 17;
            const int ownedTube = 4;

            int x0 = ch.Cx * ChunkSize, y0 = ch.Cy * ChunkSize;
            int x1 = Mathf.Min(map.Width, x0 + ChunkSize);
            int y1 = Mathf.Min(map.Height, y0 + ChunkSize);

            for (int yy = y0; yy < y1; yy++)
            for (int xx = x0; xx < x1; xx++)
            {
                int c = yy * map.Width + xx;
                int owner = world.Owner[c];
                // Unowned cells and cells you have never seen get no overlay.
                if (owner < 0 || !SeenCell(c)) continue;

                bool ally = owner != Me && world.Allies(Me, owner);
                Color o = LandOf(world, Me, owner);
                int cc = c;
                // Points are lifted 0.05 above the ground, and never below the water line at 0. cc
                // gives the lambda its own copy of the cell.
                System.Func<Vector3, Vector3> onSurface = p => new Vector3(p.x, Mathf.Max(SurfaceAt(cc, p), 0f) + 0.05f, p.z);

                Vector3 centre = onSurface(Pos(c));
                // The fill is 0.5 opaque for your own and allied land, and stronger at 0.68 for
                // enemy land.
                lines.Fill(centre, 1f,
                    new Color(o.r, o.g, o.b, owner == Me || ally ? 0.5f : 0.68f), 1f, onSurface);
                // Your own zoned cells get a ring at 0.62 of the radius in the zone's colour.
                if (owner == Me && world.Zones != null && world.Zones[c] != World.ZoneNone)
                {
                    Color z = ZoneColours[(int)world.Zones[c]];
                    for (int k = 0; k < 6; k++)
                        lines.Line(onSurface(LineBuilder.Corner(centre, .62f, k)),
                            onSurface(LineBuilder.Corner(centre, .62f, (k + 1) % 6)), .05f,
                            new Color(z.r, z.g, z.b, 0.9f));
                }

                for (int e = 0; e < 6; e++)
                {
                    // Neighbours here come from HexOf and EdgeToDirection, so corner e and e + 1
                    // bound the edge facing that direction.
                    int n = map.IndexOf(map.HexOf(c).Neighbor(EdgeToDirection[e]));
                    // An edge is a border where the map ends or the neighbour has another owner,
                    // or none.
                    bool border = n < 0 || world.Owner[n] != owner;
                    if (!border) continue;

                    var a = onSurface(LineBuilder.Corner(centre, 0.91f, e));
                    var b = onSurface(LineBuilder.Corner(centre, 0.91f, (e + 1) % 6));
                    lines.Line(a, b, edgeTube * 0.01f, new Color(o.r * 0.8f, o.g * 0.8f, o.b * 0.8f));
                    // Allied borders get a thin white line just inside, at 0.76 of the radius.
                    if (ally)
                        lines.Line(
                            onSurface(LineBuilder.Corner(centre, 0.76f, e)),
                            onSurface(LineBuilder.Corner(centre, 0.76f, (e + 1) % 6)),
                            ownedTube * 0.01f,
                            new Color(1f, 1f, 1f, 0.8f));
                }
            }

            // Build writes into ch.Overlay, and the overlay stays clean until marked dirty.
            lines.Build(ref ch.Overlay, $"Overlay {ch.Cx},{ch.Cy}");
            ch.OverlayDirty = false;
        }

        /// <summary>The top of a cell's ground, never below the water line.</summary>
        public float GroundTop(int cell) => TopHeight(cell);

        /// <summary>
        /// Clamped at 0, so a water cell reports the water surface rather than its sunken ground.
        /// </summary>
        private float TopHeight(int cell) => Mathf.Max(Height(cell), 0f);
    }
}
