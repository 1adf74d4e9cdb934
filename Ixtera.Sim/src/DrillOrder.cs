namespace Ixtera.Sim;

/// <summary>A drill in progress: the level being reached and what has been paid so far.</summary>
public sealed class DrillOrder
{
    /// <summary>
    /// Paid runs alongside the level's cost, so a cancel can return what was spent.
    /// </summary>
    public int Army, Unit, Kind, Level, Job;
    public int[] Paid = [];
}
