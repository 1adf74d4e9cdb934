namespace Ixtera.Sim;

/// <summary>How a battle on the world map ended, and who took part.</summary>
public struct BattleReport
{
    public int Cell, WinnerPlayer;
    /// <summary>
    /// Threat marks a fight with a wild camp rather than another player.
    /// </summary>
    public bool Garrison, Taken, Capital, Threat;
    public int[] Players;
    public string Text;
}

/// <summary>Xp given to a player, and why.</summary>
public struct XpGain
{
    public int Player, Amount;
    public string Why;
}
