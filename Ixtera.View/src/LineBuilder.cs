using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixtera.View
{
    /// <summary>Builds one coloured mesh out of ribbons, streaks, rings and hexagonal fills,
    /// so ground markers render identically and depth-test the same.</summary>
    public sealed class LineBuilder
    {
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Color> C = new List<Color>();
        public readonly List<int> T = new List<int>();
        /// <summary>
        /// Four offsets across the width: the outer pair fades to clear, the inner pair at ±0.3
        /// holds the full colour.
        /// </summary>
        static readonly float[] Across = { -1f, -0.3f, 0.3f, 1f };

        /// <summary>Ribbon between two ground points: an opaque core with edges that fade to
        /// transparent.</summary>
        public void Line(Vector3 a, Vector3 b, float width, Color c)
        {
            // Flattening the direction keeps the ribbon's width horizontal even when the end
            // points differ in height; identical points give a zero side vector and a degenerate
            // ribbon.
            Vector3 d = b - a; d.y = 0f;
            Vector3 side = Vector3.Cross(Vector3.up, d.normalized);
            var clear = new Color(c.r, c.g, c.b, 0f);
            int start = V.Count;
            for (int e = 0; e < 2; e++)
                for (int i = 0; i < 4; i++)
                {
                    V.Add((e == 0 ? a : b) + side * (Across[i] * width));
                    C.Add(i == 0 || i == 3 ? clear : c);
                }
            for (int j = 0; j < 3; j++)
            {
                // Vertices 0-3 sit at end a and 4-7 at end b, so each of the three bands across
                // the width is two triangles.
                T.Add(start + j); T.Add(start + 4 + j); T.Add(start + j + 1);
                T.Add(start + j + 1); T.Add(start + 4 + j); T.Add(start + 5 + j);
            }
        }

        public void Clear()
        {
            V.Clear(); C.Clear(); T.Clear();
        }

        public void Streak(Vector3 top, Vector3 bottom, Vector3 side, float width, Color cTop, Color cBottom)
        {
            int start = V.Count;
            Vector3 s = side * (width * 0.5f);
            V.Add(top - s); V.Add(top + s); V.Add(bottom - s); V.Add(bottom + s);
            C.Add(cTop); C.Add(cTop); C.Add(cBottom); C.Add(cBottom);
            T.Add(start); T.Add(start + 1); T.Add(start + 2);
            T.Add(start + 1); T.Add(start + 3); T.Add(start + 2);
        }

        /// <summary>Ground ring covering <paramref name="fraction"/> × 360°, starting at 12 o'clock and
        /// sweeping clockwise.</summary>
        public void Ring(Vector3 centre, float radius, float width, Color c, float fraction = 1f)
        {
            // Segment count scales with the arc: a full ring uses 32 segments, a quarter ring 8;
            // at least one segment is kept so a zero fraction still emits a sliver.
            int n = Mathf.Max(1, Mathf.CeilToInt(32 * Mathf.Clamp01(fraction)));
            float step = Mathf.PI * 2f * Mathf.Clamp01(fraction) / n;
            for (int i = 0; i < n; i++)
            {
                // Angles start at π/2 (positive Z) and decrease, so segments run clockwise seen
                // from above; each segment is its own ribbon, so joints are not shared.
                float a0 = Mathf.PI / 2f - i * step, a1 = a0 - step;
                Line(centre + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * radius,
                     centre + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * radius, width, c);
            }
        }

        /// <summary>Corner <paramref name="i"/> of a hexagon on the XZ plane, at 60° × i + 30°.</summary>
        public static Vector3 Corner(Vector3 centre, float radius, int i)
        {
            float angle = Mathf.Deg2Rad * (60f * i + 30f);
            return centre + new Vector3(radius * Mathf.Cos(angle), 0f, radius * Mathf.Sin(angle));
        }

        /// <summary>Hexagon filled from the full colour at the centre to <paramref name="edgeAlpha"/> ×
        /// its alpha at the corners. <paramref name="onGround"/> drapes the corners; null keeps them
        /// at the centre's height.</summary>
        public void Fill(Vector3 centre, float radius, Color c, float edgeAlpha = 0.4f, System.Func<Vector3, Vector3> onGround = null)
        {
            int start = V.Count;
            V.Add(centre); C.Add(c);
            for (int i = 0; i < 6; i++)
            {
                Vector3 p = Corner(centre, radius, i);
                V.Add(onGround != null ? onGround(p) : p);
                C.Add(new Color(c.r, c.g, c.b, c.a * edgeAlpha));
            }
            for (int i = 0; i < 6; i++)
            {
                T.Add(start);
                // The next corner comes before the current one to keep the same winding as the
                // ribbons; % 6 closes the fan back to corner 0.
                T.Add(start + 1 + (i + 1) % 6);
                T.Add(start + 1 + i);
            }
        }

        public void Build(ref Mesh mesh, string name)
        {
            // 32-bit indices let the shared mesh grow past 65535 vertices.
            if (mesh == null) mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.Clear();
            mesh.SetVertices(V); mesh.SetColors(C); mesh.SetTriangles(T, 0);
            mesh.RecalculateBounds();
        }
    }
}
