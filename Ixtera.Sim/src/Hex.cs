using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    /// <summary>
    /// Axial hex coords.
    /// </summary>
    public readonly struct Hex : IEquatable<Hex>
    {
        public readonly int Q, R;
        public Hex(int q, int r) { Q = q; R = r; }

        /// <summary>
        /// Third cube coordinate, chosen so that Q + R + S is always 0.
        /// </summary>
        public int S { get { return -Q - R; } }

        /// <summary>
        /// dir must be 0..5; any other value throws from the array index.
        /// </summary>
        public Hex Neighbor(int dir) { return this + Directions[dir]; }

        public static Hex operator +(Hex a, Hex b) { return new Hex(a.Q + b.Q, a.R + b.R); }
        public static Hex operator -(Hex a, Hex b) { return new Hex(a.Q - b.Q, a.R - b.R); }
        public static Hex operator *(Hex a, int k) { return new Hex(a.Q * k, a.R * k); }

        /// <summary>
        /// The six neighbour offsets, in direction order.
        /// </summary>
        public static readonly Hex[] Directions = {
            new Hex(1, 0), new Hex(0, 1), new Hex(-1, 1),
            new Hex(-1, 0), new Hex(0, -1), new Hex(1, -1),
        };

        public static int Distance(Hex a, Hex b)
        {
            var v = a - b;
            // Half the cube Manhattan distance: (2,-1) to (0,0) is (2+1+1)/2 = 2.
            return (Math.Abs(v.Q) + Math.Abs(v.R) + Math.Abs(v.S)) / 2;
        }

        /// <summary>
        /// Cube lerp: the hex a fraction i/steps from a to b. Integer
        /// arithmetic throughout.
        /// </summary>
        public static Hex Lerp(Hex a, Hex b, int i, int steps)
        {
            // A non-positive step count has no fraction to take, so the start hex comes back
            // unchanged.
            if (steps <= 0) return a;
            // Everything is scaled by steps so the interpolation stays in integers; the long casts
            // keep large coordinates times steps from overflowing int.
            long x = a.Q * (long)steps + (long)(b.Q - a.Q) * i;
            long y = a.R * (long)steps + (long)(b.R - a.R) * i;
            // Cube coordinates always sum to zero, so z is derived rather than interpolated.
            long z = (-x) - y;
            long rx = RoundDiv(x, steps), ry = RoundDiv(y, steps), rz = RoundDiv(z, steps);
            long dx = Math.Abs(rx * steps - x), dy = Math.Abs(ry * steps - y), dz = Math.Abs(rz * steps - z);
            // Rounding each axis separately can break q+r+s=0; the axis with the largest rounding
            // error is rebuilt from the other two. When z has the largest error nothing is needed,
            // since only q and r are kept.
            if (dx > dz && dx > dy) rx = -rz - ry;
            else if (dy > dz) ry = -rx - rz;
            return new Hex((int)rx, (int)ry);
        }

        static long RoundDiv(long v, long d)
        {
            // Rounds half away from zero, symmetrically for negatives: 5/2 gives 3 and -5/2 gives
            // -3. d must be positive.
            if (v < 0) return -((-v * 2 + d) / (2 * d));
            return (v * 2 + d) / (2 * d);
        }

        public bool Equals(Hex o) { return Q == o.Q && R == o.R; }
        public override bool Equals(object obj) { return obj is Hex h && Equals(h); }
        public override int GetHashCode() { return Q * 7919 + R; }
        public override string ToString() { return "(" + Q + "," + R + ")"; }
    }

    /// <summary>
    /// The board as an index space: cells enumerated once, a lookup array, and
    /// the six neighbours of every cell, precomputed. Index 0.. follows
    /// q from -R to R, then r within the disc.
    /// </summary>
    public sealed class HexGrid
    {
        public readonly int Radius;
        public readonly Hex[] Cells;
        readonly int[] index;
        readonly int side;
        public readonly int[] Neighbors;

        public HexGrid(int radius)
        {
            Radius = radius;
            side = radius * 2 + 1;
            // A square of side 2R+1 covers every |q|,|r| <= R; slots outside the disc stay -1.
            index = new int[side * side];
            for (int i = 0; i < index.Length; i++) index[i] = -1;
            var cells = new List<Hex>();
            for (int q = -radius; q <= radius; q++)
                for (int r = Math.Max(-radius, -q - radius); r <= Math.Min(radius, -q + radius); r++)
                {
                    index[(q + radius) * side + (r + radius)] = cells.Count;
                    cells.Add(new Hex(q, r));
                }
            Cells = cells.ToArray();
            // Six entries per cell at i*6+d, in Directions order; -1 where the neighbour is off
            // the board.
            Neighbors = new int[Cells.Length * 6];
            for (int i = 0; i < Cells.Length; i++)
                for (int d = 0; d < 6; d++)
                    Neighbors[i * 6 + d] = IndexOf(Cells[i].Neighbor(d));
        }

        public int Count { get { return Cells.Length; } }

        public int IndexOf(Hex h)
        {
            // The range check must come before the array read, since an off-board hex would index
            // outside the square or land in another row.
            if (Math.Abs(h.Q) > Radius || Math.Abs(h.R) > Radius || Math.Abs(h.S) > Radius) return -1;
            return index[(h.Q + Radius) * side + (h.R + Radius)];
        }

        public int Distance(int a, int b) { return Hex.Distance(Cells[a], Cells[b]); }

        /// <summary>
        /// The cells of the side between corners `edge` and `edge + 1` on the
        /// outermost `depth` rings, outermost ring first; within a ring the
        /// cells nearest the middle of that side come first.
        /// </summary>
        public List<int> EdgeCells(int edge, int depth)
        {
            var list = new List<int>();
            // offset < Radius keeps the centre ring out, since at d = 0 both corners collapse onto
            // the centre.
            for (int offset = 0; offset < depth && offset < Radius; offset++)
            {
                int d = Radius - offset;
                Hex a = Hex.Directions[edge] * d, b = Hex.Directions[(edge + 1) % 6] * d;
                var col = new List<int>();
                for (int i = 0; i < Cells.Length; i++)
                {
                    var h = Cells[i];
                    // On ring d, a cell lies on the straight side between the two corners exactly
                    // when its distances to them sum to d. Both corners are included, so
                    // neighbouring edges share their corner cell.
                    if (Hex.Distance(h, a) + Hex.Distance(h, b) == d && Hex.Distance(h, new Hex(0, 0)) == d)
                        col.Add(i);
                }
                // Cells whose distances to the two corners are most equal sort first; ties fall
                // back to the index so the order is stable. With radius 2 and edge 0 the outer
                // ring gives (1,1), then (2,0) and (0,2).
                col.Sort((x, y) =>
                {
                    int dx = Math.Abs(Hex.Distance(Cells[x], a) - Hex.Distance(Cells[x], b));
                    int dy = Math.Abs(Hex.Distance(Cells[y], a) - Hex.Distance(Cells[y], b));
                    return dx == dy ? x.CompareTo(y) : dx.CompareTo(dy);
                });
                list.AddRange(col);
            }
            return list;
        }

    }
}
