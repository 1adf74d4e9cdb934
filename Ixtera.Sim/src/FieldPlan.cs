using System;
using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>The garrison given to the Enemy band for one field battle, and the terrain
/// painted over its pitch.</summary>
public sealed class FieldPlan
{
    public int Radius;
    /// <summary>Whether any of the painted cells is blocked.</summary>
    public bool HasBlocked => Cells.Exists(c => c.Terrain == Battle.Blocked);

    /// <summary>What they show up with, each a whole number; null means the offer's
    /// own wall-to-wall shape.</summary>
    public List<PawnDef>? Garrison()
    {
        // No defenders returns null, meaning the offer's own shape. Defenders whose kinds are all
        // unknown give an empty list instead.
        if (Defenders.Count == 0) return null;
        var r = new List<PawnDef>();
        foreach (var (group, kind, count) in Defenders)
        {
            // The old table is tried first, then the level 1 unit row; a kind found in neither is
            // skipped.
            var d = PawnTable.Old(group, kind) ?? PawnTable.Get(group, 1);
            if (d != null) for (int i = 0; i < count; i++) r.Add(d);
        }
        return r;
    }

    /// <summary>Paint the cells over the fresh pitch, one by one; cells off the grid are
    /// skipped.</summary>
    public readonly List<(Hex Cell, byte Terrain)> Cells = new();
    public void ApplyTo(Battle b)
    {
        foreach (var (cell, kind) in Cells)
        {
            int i = b.Grid.IndexOf(cell); if (i < 0) continue;
            // Cells off the grid and the centre cell are skipped. Later entries for the same cell
            // overwrite earlier ones.
            if (!cell.Equals(new Hex(0, 0))) b.SetTerrain(i, kind);  // the centre is never repainted
        }
    }


    /// <summary>The defenders, each a group, a kind and how many of them.  A kind the old
    /// table doesn't know falls back to the unit table.</summary>
    public readonly List<(int Group, int Kind, int Count)> Defenders = new();
}
