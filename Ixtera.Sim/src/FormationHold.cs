using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>
/// How a band holds its formation in battle: the mode, for how long, and
/// for how few.
/// </summary>
public sealed class FormationHold
{
    /// <summary>Hold for <see cref="Ms"/>, then carry on.</summary>
    public const int ForTime = 1;

    /// <summary>Hold for ever.</summary>
    public const int Always = 2;

    /// <summary>Hold until fewer than the given men are attacking.</summary>
    public const int UntilFewer = 3;

    /// <summary>Hold until somebody reaches the formation.</summary>
    public const int UntilContact = 4;

    /// <summary>A shaped arrival: it keeps its shape until it meets the enemy.</summary>
    public const int Shape = UntilContact;

    /// <summary>Names for each mode, by its number.</summary>
    public static readonly string[] ModeNames =
    {
        "Start in it, then fight freely",
        "Hold it for some seconds",
        "Hold it for ever",
        "Hold it until few are left",
        "Hold it until it meets the enemy",
    };
    /// <summary>
    /// Mode is one of the constants above, or 0, which ModeNames names too; ModeNames is read by
    /// that same number.
    /// </summary>
    public int Mode = Always;

    /// <summary>Where a fighter of the band should stand: the anchor plus his offset.</summary>
    public Hex PlaceOf(int fighterId) =>
        Offsets.TryGetValue(fighterId, out var o) ? Anchor + o : Anchor;

    /// <summary>How long to hold, in ms.</summary>
    public int Ms = 10_000;
    /// <summary>
    /// Used with UntilFewer as the head count below which the hold ends.
    /// </summary>
    public int MinUnits = 5;
    public bool Advance;
    public Hex Anchor;
    /// <summary>
    /// Keyed by fighter id; a fighter with no offset stands on the anchor itself.
    /// </summary>
    public readonly Dictionary<int, Hex> Offsets = new();
    public bool Broken;

    // How long the band has been at its place, and when to next try to put it back.
    public int MovedMs;
    /// <summary>
    /// Battle time in ms before which no new move back into place is tried.
    /// </summary>
    public int NextMoveMs;
}
