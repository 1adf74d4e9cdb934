namespace Ixtera.Sim;

/// <summary>What a march will do, told before one is ordered.</summary>
public struct Prediction
{
    public string Refused;
    public int Wins, Runs, Survivors, Size, Enemies, Steps, MarchMs;
    public long EnemyPower;
    public bool NoFight;

    /// <summary>Share of runs won; with no fight at all, a sure win.</summary>
    public int WinPercent => Runs != 0 ? Wins * 100 / Runs : NoFight ? 100 : 0;
}
