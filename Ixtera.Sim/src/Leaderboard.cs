using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim;

/// <summary>The standings: the top rows, best first, and your own rank.</summary>
public sealed class Leaderboard
{
    public const int Size = 50;
    public readonly List<Row> Rows = [];

    public sealed class Row { public int Uid, Level, Xp; public string Name, Avatar; }

    /// <summary>Who ranks above whom: by level, then by the xp into it, then by uid so the order stays put.</summary>
    public static int Compare(int levelA, int xpA, int uidA, int levelB, int xpB, int uidB)
    {
        // Higher level first: comparing B against A sorts descending.
        if (levelA != levelB) return levelB.CompareTo(levelA);
        // Lower uid wins a full tie, keeping the order stable between refreshes.
        return xpA == xpB ? uidA.CompareTo(uidB) : xpB.CompareTo(xpA);
    }

    public int MyRank;
    /// <summary>
    /// Field order here must match Read exactly; a null name or avatar is written as empty.
    /// </summary>
    public void Write(BinaryWriter w)
    {
        w.Write(Rows.Count);
        foreach (var r in Rows) { w.Write(r.Uid); w.Write(r.Name ?? ""); w.Write(r.Avatar ?? ""); w.Write(r.Level); w.Write(r.Xp); }
        w.Write(MyRank);
    }
    public static Leaderboard Read(BinaryReader r)
    {
        var b = new Leaderboard();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++)
            b.Rows.Add(new Row { Uid = r.ReadInt32(), Name = r.ReadString(), Avatar = r.ReadString(), Level = r.ReadInt32(), Xp = r.ReadInt32() });
        b.MyRank = r.ReadInt32();
        return b;
    }
}
