/*
 * Describes one merchant trip, with progress measured as elapsed time against the time it needs.
 */
using System;

namespace Ixtera.Sim;

/// <summary>Merchants on the road, carrying a trade or a gift.</summary>
public sealed class Transit
{
    public const byte TradeKind = 0, GiftKind = 1;

    public int Id, Owner, To, FromCell, ToCell, Merchants;
    public byte Kind, Leg;
    public int GoodsType, GoodsCount, BackType, BackCount;
    public int ElapsedMs, NeedMs;
    public int RobShare;
    public bool Paused;
    public int RobAtMs = -1;
    public int RobCamp = -1;

    /// <summary>
    /// Caps the result at 1, and a zero or negative NeedMs counts as done; for example, 1500 of
    /// 3000 ms gives 0.5.
    /// </summary>
    public float Progress => NeedMs > 0 ? Math.Min(1f, (float)ElapsedMs / NeedMs) : 1f;
}
