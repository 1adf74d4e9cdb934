using System;
using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>The empire's patterns, by land and power, weighted among the equals.</summary>
public sealed class DesignTable
{
    public const int AnyLevel = -1;
    public readonly List<Entry> Entries = [];
    /// <summary>Cells pinned to one entry, cell -> entry index.</summary>
    public readonly Dictionary<int, int> Painted = new();

    public sealed class Entry
    {
        public string Id = "";
        public int Land;
        public int Level = AnyLevel;
        public bool Special;
        public int Weight = 1;
        public FieldPlan Plan = new();
    }

    /// <summary>A fixed scramble of the cell index: the same cell always picks the same pattern.</summary>
    public static uint CellHash(int cell)
    {
        unchecked
        {
            var h = (uint)cell * 0x9E3779B1u;
            h = (h ^ (h >> 15)) * 0x2C1B3C6Du;
            h = (h ^ (h >> 12)) * 0x297A2D39u;
            return h ^ (h >> 15);
        }
    }

    /// <summary>Which pattern stands here, if any.</summary>
    public Entry EntryFor(int cell, int land, int level)
    {
        // A painted index outside the list is ignored and the cell falls back to the weighted
        // draw, so stale paint never throws.
        if (Painted.TryGetValue(cell, out var i) && i >= 0 && i < Entries.Count) return Entries[i];
        var h = CellHash(cell);
        int total = 0, pick;
        // Weights below one count as one, so every matching non-special entry can be drawn;
        // special entries are reached only by painting.
        foreach (var e in Entries) if (!e.Special && e.Land == land && (e.Level == AnyLevel || e.Level == level)) total += Math.Max(1, e.Weight);
        if (total == 0) return null;
        // The low three bits of the hash are dropped before the modulo; with a total of 3 and h>>3
        // = 7, pick is 1 and lands on the second matching unit of weight.
        pick = (int)((h >> 3) % (uint)total);
        foreach (var e in Entries)
        {
            if (e.Special || e.Land != land || (e.Level != AnyLevel && e.Level != level)) continue;
            pick -= Math.Max(1, e.Weight);
            if (pick < 0) return e;
        }
        // Reached only if the entries change between the two passes.
        return null;
    }

    /// <summary>A table with no patterns yet.</summary>
    public static DesignTable Default() => new();

    /// <summary>The Map holds its terrain; its plan belongs here.</summary>
    public FieldPlan For(WorldMap map, int cell) => EntryFor(cell, map.Type[cell], map.Level[cell])?.Plan;
}
