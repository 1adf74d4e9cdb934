/*
 * Holds the mutable state of the shared world, mostly as plain public fields. It covers players
 * with their scouting and timers, armies on the map, scout reports, battles over cells, and build
 * and heal jobs. WorldArmy derives its size, muster and power from its hero and troops. Command
 * carries one player order and writes and reads it in a fixed binary layout, so Write and Read
 * must keep the same field order.
 */
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim;

/// <summary>A player in the shared world: a person or a bot.</summary>
public sealed class WorldPlayer
{
    public int Id;
    public string Name;
    public bool Bot;
    public int Tiles;
    public int ExtraTroops;
    public readonly List<(int Cell, long DoneMs)> Scouts = [];
    public readonly Dictionary<int, ScoutReport> Scouted = [];
    public short[] Seeing;
    public byte[] Seen;
    public long NextThinkMs;
    public long NextMusterMs;
    public long TruceUntilMs;
    public long RescueAtMs;
    public bool StartHero;
    public int Guard;
    public int Team;
    public int Hero = 9001;
    public int Capital = -1;
    public int Banner = -1;
    public int Level = 1;
}

/// <summary>An army on the world map.</summary>
public sealed class WorldArmy
{
    public int Id;
    public int Owner;
    public int Cell;
    public readonly List<int> Path = [];
    public long StepStartMs;
    public int StepMs;
    public int FixedStepMs;
    public int MarchFrom = -1;
    public long MarchStartMs;
    public bool Returning;
    public HeroLoadout Hero;
    public int[] Priority;
    public int BattleId;
    public bool Posted;
    public byte Formation;
    public byte[] Slots;
    public short[] Places;
    public List<short> Health;
    public List<int> Second;
    public List<int> Third;
    public List<int> Gear;
    public bool ExclusiveForged;
    public short[] DefendPlaces;
    public string Title;
    public bool Together;
    public short[] HeroAt;
    public int Goal = -1;
    public int Captain = -1;
    public int Target = -1;
    public List<int> Xp;
    public ExclusiveGear Exclusive;
    public int ExclusiveUnit = -1;
    public readonly List<PawnDef> Troops = [];

    /// <summary>
    /// An army counts as marching while any step is left in Path.
    /// </summary>
    public bool Marching => Path.Count > 0;
    /// <summary>
    /// The hero, when present, counts as one member beside the troops.
    /// </summary>
    public int Size => Troops.Count + (Hero is not null ? 1 : 0);

    /// <summary>The muster, hero first.</summary>
    public List<PawnDef> Muster()
    {
        var m = new List<PawnDef>(Size);
        // The hero's row comes from Heroes.Get by its id and stands ahead of the troops, which
        // keep their stored order.
        if (Hero is not null) m.Add(Heroes.Get(Hero.HeroId));
        m.AddRange(Troops);
        return m;
    }

    /// <summary>
    /// The hero's power comes from wrapping its row in a one-element collection for
    /// Garrisons.Power, added to the troops' power.
    /// </summary>
    public long Power =>
        Garrisons.Power(Troops) + (Hero is not null ? Garrisons.Power([Heroes.Get(Hero.HeroId)]) : 0);
}

/// <summary>What a scout's eye brought back from a cell: the ground, the building and who holds it.</summary>
public sealed class ScoutReport
{
    public int Cell;
    public int Owner = -1;
    public int Land;
    public int Level;
    public int Building;
    public int BuildingLevel;
    public long AtMs;
    public readonly List<PawnDef> Garrison = [];
    public readonly List<(int Owner, int Size)> Armies = [];
}

/// <summary>A battle over one cell.</summary>
public sealed class WorldBattle
{
    public int Id;
    public int Cell;
    public long StartMs;
    public Battle Battle;
    public bool Garrison;
    public bool Siege;
    public bool Wall;
    public bool Gate;
    public int WallEdge = -1;
    public int Defender = -1;
    public int Dropped, Broken;
    public readonly List<(WorldArmy Host, int From)> Queue = [];
    public readonly HashSet<int> Players = [];
    public int SentHome, HorsesHome, HorsesDied;
    /// <summary>
    /// Maps each army inside the battle back to the world army it stands for.
    /// </summary>
    public readonly Dictionary<Army, WorldArmy> Sides = [];
}

public sealed class BuildJob
{
    public int Cell, Type, Level;
    public int[] Paid;
}

public sealed class WoundedUnit
{
    public PawnDef Unit;
    public int Xp;
    public bool Heavy;
}

public sealed class HealJob
{
    public WoundedUnit Unit;
    public int Army;
    public int[] Paid;
}

/// <summary>A player's order, as written to and read from a stream.</summary>
public struct Command
{
    public CommandKind Kind;
    public int Player, A, B, C;
    public string S;

    public void Write(BinaryWriter w)
    {
        // Layout: the kind as one byte, then Player, A, B and C as 32-bit ints, then S as a
        // length-prefixed string; Read takes them back in exactly this order.
        w.Write((byte)Kind);
        w.Write(Player);
        w.Write(A);
        w.Write(B);
        w.Write(C);
        // A null S is written as an empty string, so it reads back as empty rather than null.
        w.Write(S ?? "");
    }

    /// <summary>
    /// A kind byte with no matching CommandKind member still casts without error, so Kind may hold
    /// an unnamed value.
    /// </summary>
    public static Command Read(BinaryReader r) => new()
    {
        Kind = (CommandKind)r.ReadByte(),
        Player = r.ReadInt32(),
        A = r.ReadInt32(),
        B = r.ReadInt32(),
        C = r.ReadInt32(),
        S = r.ReadString(),
    };

    public override string ToString() =>
        $"{Kind} p{Player} {A} {B} {C} {S}";
}
