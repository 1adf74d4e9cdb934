using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>A camp in the wilds: robbers, pirates off the water, or monsters in a lair.</summary>
public sealed class ThreatCamp
{
    public const int Robbers = 1, Pirates = 2, Lair = 3;

    public int Id;
    public int Cell, Kind, Target;
    public int Level;
    /// <summary>Men the camp took and keeps.</summary>
    public int Captives;
    /// <summary>
    /// Absolute milliseconds, hence long.
    /// </summary>
    public long NextRaidMs;
    public WorldArmy Raid;
    public string Name => Kind == Lair ? "Monsters" : Kind == Pirates ? "Pirates" : "Robbers";
    public string Place => Kind == Lair ? "monster lair" : Kind == Pirates ? "pirate landing" : "robbers' camp";
    /// <summary>
    /// Sixteen slots, one per resource type index.
    /// </summary>
    public readonly long[] Loot = new long[16];

    public readonly List<PawnDef> Band = new();
    /// <summary>What a raid marches on, or -1.</summary>
    public int RaidTarget = -1;
    /// <summary>A ship for a pirate landing, or -1.</summary>
    public int Ship = -1;
}
