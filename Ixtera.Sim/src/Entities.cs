using System.Collections.Generic;

namespace Ixtera.Sim {
  public sealed class Army {
    public readonly int Id;
    public readonly int Camp;
    public int[] Priority;             // level preference order; null = index order
    public HeroLoadout Hero;           // null = no hero for this army
    public ExclusiveGear Exclusive;    // the army's exclusive weapon + its mods
    WeaponMods mods;
    /// <summary>
    /// Lazily built from Exclusive on first read and then kept, so changing Exclusive after that
    /// first read has no effect on Mods.
    /// </summary>
    public WeaponMods Mods => mods ?? (mods = Exclusives.Mods(Exclusive)); // built once, shared with all its fighters
    public PolicyMods Policy;          // the AI's battle-wide tactics + its value mods
    public bool Wild;
    public FormationHold Hold;         // the held-land formation
    // The persisted force: `Wounded`/`Seconds`/`Thirds` are (def, level) pairs, `Gears` are per-piece loadouts.
    public List<(PawnDef Def, int Health)> Wounded;
    public List<(PawnDef Base, int Kind)> Seconds, Thirds;
    public List<(PawnDef Base, int[] Slots)> Gears;
    public PawnDef CarrierDef;
    public bool CarrierGiven;
    public List<(PawnDef Base, int Xp)> Xps;   // piece -> xp to start at
    public int HpPct = 100;            // the hero's current HP at battle start, as a % of max
    /// <summary>
    /// A null priority falls back to index order.
    /// </summary>
    public Army(int id, int camp, int[] priority = null, HeroLoadout hero = null) {
      Id = id; Camp = camp; Priority = priority; Hero = hero;
    }
  }

  public sealed class Fighter {
    public int Id;
    public int Camp;
    public Army Army;
    public PawnDef Def;          // current class
    public PawnDef Unit;
    WeaponMods itemMods;         // a non-carrier fighter's own mods, cached on first read
    /// <summary>
    /// A carrier reads the army's shared mods and is null when Army is null. Others cache
    /// PieceMods(Gear) on first read, so later edits to Gear are not seen.
    /// </summary>
    public WeaponMods Mods => Carries ? Army?.Mods : (itemMods ?? (itemMods = World.PieceMods(Gear, false)));
    public bool Carries;         // equipment follows the army
    public int SecondKind;
    public int ThirdKind;
    public int GearGuard, GearDodge;
    public int[] Gear;           // weapon-mod tiers, read through `World.PieceMods(Gear)`
    public int Xp;
    public int Kills;
    public int Rage;
    public bool SkillSwing;
    public PawnDef Alt;
    public int Hp;
    public int MaxHp;
    public int Cell;
    public int FromCell;
    public Act Act;
    public int ActStartMs;
    public int ActEndMs;
    /// <summary>
    /// HitRageAtMs starts far in the past so the first rage check never counts as recent.
    /// </summary>
    public int HitAtMs, HitRageAtMs = -1000000;
    /// <summary>
    /// -1 means no target; the same sentinel is used for TargetCell, UnreachableId and ChainTarget.
    /// </summary>
    public int TargetId = -1;
    public int TargetCell = -1;
    public bool HitDone;
    public int EnterIndex;
    public int NextThinkMs;
    public bool Dead;
    public bool HorseRolled;
    public int DiedAtMs;
    public bool IsDoor;
    public bool IsTower;          // fixed cell, does not occupy the cell grid
    public HeroState Hero;        // null for non-heroes
    public List<Buff> Buffs;
    public int UnreachableId = -1;
    public int UnreachableUntilMs;
    public int ChainTarget = -1;
    public int ChainStacks;
    public int EnterMs;             // when this fighter stepped in
    public bool OnWall;             // a wall spawn: off the cell grid
    public bool Respawns;
    /// <summary>
    /// Towers and wall spawns stay off the cell grid, so pathing and occupancy code should skip
    /// them.
    /// </summary>
    public bool OccupiesCells => !IsTower && !OnWall;
    /// <summary>
    /// Doors and classes with zero attack never act.
    /// </summary>
    public bool CanAct => !IsDoor && Def.Attack > 0;
  }
}
