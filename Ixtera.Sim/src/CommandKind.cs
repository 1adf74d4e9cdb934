/*
 * Names each kind of command a player can send, stored as a single byte and numbered from 1.
 */
namespace Ixtera.Sim;

/// <summary>What a player's command asks for.</summary>
public enum CommandKind : byte
{
    /// <summary>
    /// Join is 1 and each later member is one more than the one before it, so inserting or
    /// reordering members renumbers every member after it.
    /// </summary>
    Join = 1, March, Build, Upgrade, Demolish, Tax, Recruit, Hire, Zone, Story,
    Research, Advance, Forge, Equip, Drill, Formation, Priority, MoveUnit, Saddle, Hero,
    Exclusive, Recast, Smelt, Policy, FreeLevel, UpgradeDoor, TradePost, TradeCancel, TradeBuy, TradeGift,
    NatureTrade, Blueprint, Repair, Scout, WallRing, WallRingUp, WallRingMend, Captain, Revive, TrainHero,
    Restart, Carrier, FarmChoice, ReadBooks, UseScroll, Level, UnlockJob, ForgetJob, DrillJob, Heal,
    CancelHeal, QuitWounded, RenameTroop, TroopMoves, CancelBuild, CancelMarch, Breed, CancelBreed, CancelHire, SmithSlot,
    ForgeExclusive, CancelDrill, JobSlot, WearExclusive, CancelRecruit, Restudy, CancelForge, Reroll, Merge, CancelHall,
}
