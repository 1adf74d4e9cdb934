namespace Ixtera.Sim;

/// <summary>One smithing slot: its offer, what was picked, and how often it has been reset.</summary>
public sealed class SmithSlot
{
    /// <summary>
    /// Extra starts at -1, meaning nothing chosen.
    /// </summary>
    public int Picked, Resets, Study, Merge1, Merge2;
    public int[] Offer = [];
    public int Extra = -1;
}
