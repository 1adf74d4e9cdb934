namespace Ixtera.Sim;

/// <summary>An offer on the market: goods sold, goods wanted, and when it lapses.</summary>
public sealed class TradeOrder
{
    public int Id, Seller;

    public int SellType, SellCount, BuyType, BuyCount;

    /// <summary>
    /// Merchants tie up the seller's carriers while the offer stands.
    /// </summary>
    public int Merchants;

    public long PostedMs, ExpireMs;

    public int Scope;
}
