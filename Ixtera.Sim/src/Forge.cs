using System;

namespace Ixtera.Sim;

/// <summary>One forge job: a piece, a restudy, an exclusive, a reroll or a merge, and what has been paid for it.</summary>
public sealed class ForgeJob
{
    /// <summary>
    /// Kind picks how Slot, Gem and Extra are read; the numbers are stored, so keep them fixed.
    /// </summary>
    public const int Piece = 0, Restudy = 1, Exclusive = 2, Reroll = 3, Merge = 4;
    public int Kind = Piece;
    public int Slot;
    public int Gem;
    public int Extra;
    /// <summary>
    /// What has been spent so far, kept so a cancel can give it back.
    /// </summary>
    public int[] Paid = [];
}

/// <summary>Where a unit drills, and when its next step falls due.</summary>
public sealed class DrillPlace
{
    /// <summary>
    /// NextMs is an int of milliseconds, so it cannot hold a full epoch time.
    /// </summary>
    public int Army, Unit, Job, NextMs;
    public bool On;
}

/// <summary>Player levels and the xp that earns them.</summary>
public static class PlayerLevels
{
    /// <summary>
    /// LevelGap is a level spread in xp rules kept elsewhere; Max is the last rung, where xp is
    /// pinned at zero.
    /// </summary>
    public const int Max = 50,
        LevelGap = 5;

    /// <summary>Xp for victories and defeats, for plots, for a capital taken and for a story chapter.</summary>
    public const int BattleWon = 20, BattleWonPerLevel = 2, BattleLost = 5, PlotPerLevel = 10, CapitalTaken = 300, StoryChapter = 200;

    /// <summary>Xp to the next level, 100·L^1.5 rounded, from rung 1 up: 100, 283, 520, 800, 1118, 1470, 1852, 2263, ... At or past the last rung there is nothing.</summary>
    public static int ToNext(int level) => level >= 1 && level < Max ? (int)Math.Round(100.0 * Math.Pow(level, 1.5), MidpointRounding.AwayFromZero) : 0;

    /// <summary>Gains xp, climbing where it runs out. Returns the levels passed.</summary>
    public static int Add(ref int level, ref int xp, int amount)
    {
        if (level < 1) level = 1;
        // Levels above Max are clamped down and their xp dropped.
        if (level >= Max) { level = Max; xp = 0; return 0; }
        if (amount <= 0) return 0;
        var up = 0;
        // Summed in long so a large gain cannot overflow before the climb; a leftover too large is
        // capped at int.MaxValue.
        var x = (long)xp + amount;
        // ToNext is zero at Max, so the guard on level stops the loop rather than the xp.
        while (level < Max && x >= ToNext(level)) { x -= ToNext(level); level++; up++; }
        xp = level >= Max ? 0 : (int)Math.Min(int.MaxValue, x);
        return up;
    }
}
