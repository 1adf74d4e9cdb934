using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>A defensive wall around one cell: the cells inside, the edges it runs along, its gates and its broken stretches.</summary>
public sealed class WallRing
{
    public int Owner;
    public int Level = 1;
    public readonly List<int> Inside = new();
    public readonly List<(int A, int B)> Edges = new();
    public readonly List<int> Gates = new();
    /// <summary>
    /// Sorted, so broken edges are visited in a fixed order; the wall is closed only when this is
    /// empty.
    /// </summary>
    public readonly SortedSet<int> Broken = new();
    public int Centre, Radius, GateOffset;
    public long ReadyMs;
    public bool Closed => Broken.Count == 0;

    public bool IsGate(int edge) => Gates.Contains(edge);
}
