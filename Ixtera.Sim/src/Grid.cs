using System;
using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>Tile kinds. Some are passable or holdable; the rest only block.</summary>
public static class Land
{
    /// <summary>
    /// Type values come from the map file's upper five bits.
    /// </summary>
    public const int Cliff = 1;
    public const int Pass = 2;
    public const int Crop = 3;
    public const int Wood = 4;
    public const int Stone = 5;
    public const int Mountain = 6;
    public const int Sea = 7;
    public const int Lake = 8;
    public const int Beach = 9;

    /// <summary>Armies march along these.</summary>
    public static bool Passable(int type) =>
        type == Pass || type == Crop || type == Wood || type == Stone || type == Beach;

    /// <summary>Farmland, forest and quarry with a level above 0 can be held.</summary>
    public static bool Holdable(int type, int level) =>
        level > 0 && type is Crop or Wood or Stone;

    /// <summary>
    /// Unknown codes are named by their number instead of throwing.
    /// </summary>
    public static string Name(int type) => type switch
    {
        Cliff => "Cliff", Pass => "Pass", Crop => "Farmland", Wood => "Forest",
        Stone => "Quarry", Mountain => "Mountain", Sea => "Sea", Lake => "Lake",
        Beach => "Beach", _ => $"Land {type}",
    };
}

/// <summary>
/// The map's land types under the names the view draws them by, as WorldMap.Type holds them;
/// Open and Wall are a battle cell's ground.
/// </summary>
public static class Terrain
{
    public const byte Open = 0, Wall = Battle.Blocked;
    public const byte Hills = Land.Cliff, Bridge = Land.Pass, Farmland = Land.Crop, Forest = Land.Wood, Stone = Land.Stone;
    public const byte Mountain = Land.Mountain, DeepWater = Land.Sea, Shallows = Land.Lake, Beach = Land.Beach;
}

/// <summary>
/// The full world: every hex with land type and level, stored row by
/// row. Odd rows are offset when turned into axial hex coordinates.
/// </summary>
public sealed class WorldMap
{
    public readonly int Width, Height;
    /// <summary>
    /// One byte per cell, indexed row * Width + col.
    /// </summary>
    public readonly byte[] Type, Level;
    /// <summary>
    /// A map built this way starts with every cell at type 0, which is in neither list above.
    /// </summary>
    public WorldMap(int width, int height)
    {
        Width = width;
        Height = height;
        Type = new byte[width * height];
        Level = new byte[width * height];
    }

    /// <summary>Decode an ACREMAP1 file.</summary>
    public static WorldMap FromBytes(byte[] data)
    {
        // Checks only the first and eighth bytes of the tag, then needs the 16-byte header to be
        // complete.
        if (data.Length < 16 || data[0] != 'A' || data[7] != '1')
            throw new ArgumentException("not an ACREMAP1 file");
        var width = BitConverter.ToInt32(data, 8);
        var height = BitConverter.ToInt32(data, 12);
        // Compared as long so a large width * height cannot overflow past the check. Extra
        // trailing bytes are allowed.
        if (width < 0 || height < 0 || (long)width * height > data.Length - 16L)
            throw new ArgumentException("ACREMAP1 size does not match its data");
        var map = new WorldMap(width, height);
        for (var i = 0; i < width * height; i++)
        {
            var b = data[16 + i];
            // Each byte holds both values: the top five bits are the type and the low three the
            // level, so levels run 0..7.
            map.Type[i] = (byte)(b >> 3);
            map.Level[i] = (byte)(b & 7);
        }
        return map;
    }

    /// <summary>
    /// A row-major cell index can be split with Col and Row.
    /// </summary>
    public int Count => Width * Height;
    public int Col(int i) => i % Width;
    public int Row(int i) => i / Width;

    /// <summary>
    /// Odd-r offset to axial: row 3, col 4 gives q = 4 - 1 = 3.
    /// </summary>
    public Hex HexOf(int i)
    {
        var col = i % Width;
        var row = i / Width;
        // row & 1 makes the offset floor correctly for odd rows without relying on rounding of
        // negatives.
        return new Hex(col - (row - (row & 1)) / 2, row);
    }

    /// <summary>Index for a hex, -1 when off the map.</summary>
    public int IndexOf(Hex h)
    {
        var row = h.R;
        if (row < 0 || row >= Height) return -1;
        // The reverse of HexOf; rows must be range-checked first, since row is used in the offset.
        var col = h.Q + (row - (row & 1)) / 2;
        if (col < 0 || col >= Width) return -1;
        return row * Width + col;
    }

    /// <summary>Same-direction neighbour index, -1 off the map.</summary>
    public int Neighbor(int i, int dir) => IndexOf(HexOf(i).Neighbor(dir));

    /// <summary>
    /// Works in axial coordinates, because offset columns do not give hex distance directly.
    /// </summary>
    public int Distance(int a, int b) => Hex.Distance(HexOf(a), HexOf(b));

    public bool Passable(int i) => Land.Passable(Type[i]);
    public bool Holdable(int i) => Land.Holdable(Type[i], Level[i]);

    /// <summary>Cells within the radius, including the centre.</summary>
    public void Around(int centre, int radius, List<int> into)
    {
        // Clears the list so the caller can reuse it. Cells off the map are skipped, so edges give
        // fewer cells.
        into.Clear();
        var c = HexOf(centre);
        for (var dq = -radius; dq <= radius; dq++)
            for (var dr = Math.Max(-radius, -dq - radius);
                 dr <= Math.Min(radius, -dq + radius); dr++)
            {
                // The inner range keeps |dq + dr| within the radius, so exactly the hex disc is
                // walked.
                var i = IndexOf(new Hex(c.Q + dq, c.R + dr));
                if (i >= 0) into.Add(i);
            }
    }
}
