namespace Ixtera.Sim;

/// <summary>A building on a field: its type, level, staff, and when work on it is done.</summary>
public struct Building
{
    public int Type, Level;
    public long ReadyMs;
    public int Staff;
    /// <summary>
    /// Conquered marks a building taken from another owner.
    /// </summary>
    public bool Conquered;
}

public enum PlotKind { Den, Door }
