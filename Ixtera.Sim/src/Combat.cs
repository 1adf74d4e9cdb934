namespace Ixtera.Sim;

/// <summary>What a pawn is doing in a fight.</summary>
public enum Act { Idle, Moving, Swinging, Casting }

public enum BuffKind
{
    /// <summary>
    /// The order gives each kind its number; new kinds go at the end.
    /// </summary>
    DamageTaken, Attack, AttackTime, Velocity, Stun, Burn, Regen, Lifesteal,
    HealCut, Charm, StunImmune, CheatDeath, MissMore, RageCut, RangedTaken,
}

/// <summary>An effect on a pawn, until a given time.</summary>
public struct Buff
{
    public BuffKind Kind;
    /// <summary>
    /// Times are int milliseconds in the fight clock; NextMs paces repeating effects such as burn
    /// or regen.
    /// </summary>
    public int Value, UntilMs, NextMs;
    public int SourceId, SourceCamp;
}

/// <summary>One hit landed in a fight.</summary>
public struct HitEvent
{
    public int AttackerId, TargetId, Damage;
    public bool Killed, Crit, Dot;
}

/// <summary>A shot in flight from its launch to its landing.</summary>
public struct Projectile
{
    public int AttackerId, AttackerCamp, TargetId, FromCell;
    /// <summary>
    /// LandMs minus LaunchMs is the flight time.
    /// </summary>
    public int Damage, LaunchMs, LandMs, BulletId;
    public bool Miss, Crit;
    public int Skill;
    public bool Jolt;
    public int Splash, Burn;
}

/// <summary>A skill cast in a fight.</summary>
public struct SkillEvent
{
    public int CasterId, SkillId, Cell, TargetId, Radius;
}
