/*
 * Holds the hero's static data tables and the lookups over them: skills with per-rank values,
 * equipment ids and names, common and per-job expertises, and portraits with their signature
 * expertises. Every lookup is a linear scan over a readonly array. When nothing matches, a lookup
 * returns null, 0, an empty string or a generated name. Expertise ids above FieldSig are handled
 * by subtracting FieldSig and recursing, so the name and text of a field-wide form come from its
 * base id. ExpertiseText asks HeroSkills.SigById before its own switch, and GetSkill falls back to
 * HeroSkills.Named only for ids above FieldSig.
 */
using System;
using System.Collections.Generic;

// The hero's kit in one place: skills, equipment, troop expertises and portraits.
// Skill ids: 1xx Knight, 2xx Barbarian, 3xx Ranger, 4xx Mage.
namespace Ixtera.Sim {
  /// <summary>
  /// The tables are static readonly fields. The array references cannot be reassigned, but their
  /// elements stay writable, so each lookup sees whatever the arrays hold at the time of the call.
  /// </summary>
  public static class HeroKit {
    /// <summary>
    /// LevelFor reads LevelXp[level + 1] while level is below this cap, so LevelXp needs at least
    /// MaxLevel + 1 entries. It has 11, so 10 is the highest value that stays in range.
    /// </summary>
    public const int MaxLevel = 10;
    public const int HpPerLevel = 80;
    public const int AttackPerLevel = 60;
    public const int MasteryBonus = 100;
    public const int XpPerKill = 30;
    public const int XpArmyShare = 100;
    public const int CastMs = 700;
    public const int CastHitMs = 400;

    // Knight line
    public const int ShieldWall = 101;
    public const int Charge = 102;
    public const int Rally = 103;
    /// <summary>
    /// In Skills, ids in the teens of each hundred are built as passives (Active false) and ids
    /// below ten as actives. SkillsOf filters on the Active flag, not on the id.
    /// </summary>
    public const int PlateDiscipline = 111;
    public const int Commander = 112;
    public const int Riposte = 113;
    public const int Vanguard = 114;
    // Barbarian line
    public const int Whirlwind = 201;
    public const int Berserk = 202;
    public const int Leap = 203;
    public const int Bloodlust = 211;
    public const int WoundedFury = 212;
    public const int Cleave = 213;
    public const int ThickSkin = 214;
    // Ranger line
    public const int Volley = 301;
    public const int PiercingShot = 302;
    public const int HuntersMark = 303;
    public const int EagleEye = 311;
    public const int QuickDraw = 312;
    public const int Headhunter = 313;
    public const int Evasion = 314;
    // Mage line
    public const int Fireball = 401;
    public const int FrostNova = 402;
    public const int MendingLight = 403;
    public const int SwiftMind = 411;
    public const int ManaShield = 412;
    public const int BurningBolts = 413;
    public const int Inspire = 414;

    /// <summary>
    /// Weapons, armours and trinkets sit in separate decades (1–4, 11–15, 21–26), so one id never
    /// stands for two kinds of equipment.
    /// </summary>
    public const int Balanced = 1, Heavy = 2, Swift = 3, Keen = 4;           // weapons
    public const int Padded = 11, Plate = 12, Leather = 13, WardedRobe = 14, SpikedMail = 15;
    public const int NoTrinket = 21, HealingCharm = 22, Hourglass = 23, LuckyCoin = 24, BannerOfTheFallen = 25, WarHorn = 26;

    // Common expertises (apply to the whole troop).
    public const int SpearWall = 501, ShieldLine = 502, SteadyAim = 503, CavalryCharge = 504,
                     ForcedMarch = 505, FieldMedicine = 506, SiegeCraft = 507, Ambush = 508,
                     BattleFervour = 509, Vengeance = 510, ThickHides = 511, Bloodrage = 512,
                     TheHorde = 513, IronDiscipline = 514, Oathbound = 515, Phalanx = 516,
                     QuickQuivers = 517, EagleEyes = 518, ArcheryCorps = 519, ArcaneFocus = 520,
                     Wards = 521, ManaWells = 522, CircleOfMages = 523;

    // Portrait signatures.
    public const int GreenDragon = 601, HefeiRaid = 602, Changban = 603, TigerGuard = 604,
                     Bodyguard = 605, SouthernHorde = 606, OldGeneralsBow = 607, BowPrincess = 608,
                     Duel = 609, EightTrigrams = 610, Patience = 611, Beguile = 612,
                     Lionheart = 613, MaidOfOrleans = 614, GrandeArmee = 615, HoldThePass = 616,
                     Wrath = 617, Uprising = 618, AppleShot = 619, MerryMen = 620,
                     Sharpshooter = 621, Relativity = 622, KnowThyself = 623, Engineer = 624,
                     Companions = 625, VeniVidiVici = 626, ObliqueOrder = 627, Delaware = 628,
                     ThirdArmy = 629, DeepBattle = 630, HugTheEnemy = 631, Blitzkrieg = 632,
                     Cannae = 633, Overlord = 634, Bagration = 635, Gravity = 636,
                     GeneralStaff = 637;

    // Per-job expertises.
    public const int BloodFrenzy = 541, LongSpears = 542, HeavyHeads = 543, Feast = 544,
                     EchoingHorn = 545, TowerShields = 546, BracedSpears = 547, HallowedHammers = 548,
                     HealingHands = 549, SpikedShields = 550, HeavyDraw = 551, Virulence = 552,
                     ThePrey = 553, DeadeyeEx = 554, PitchArrows = 555, FourthMissile = 556,
                     Chaos = 557, Wildfire = 558, DeepFreeze = 559, TwinStars = 560;

    // An expertise id above FieldSig is the field-wide form of (id - FieldSig).
    public const int FieldSig = 10000;
    public const int FieldShare = 400;

    /// <summary>
    /// Climbs from level 1 while the next threshold has been reached. For xp 5000 it passes 600,
    /// 1500, 2800 and 4500, stops at 6600 and returns 5. Xp below 600, including negative xp, stays
    /// at 1, and 20800 or more gives MaxLevel.
    /// </summary>
    public static int LevelFor(int xp) {
      int level = 1;
      // The level < MaxLevel test runs first, so the array is never indexed past MaxLevel.
      while (level < MaxLevel && xp >= LevelXp[level + 1])
        level++;
      return level;
    }

    /// <summary>
    /// Skills is searched first for any id. HeroSkills.Named is searched only when the id is above
    /// FieldSig, and the first match wins. An id found in neither, such as 999, gives null, so
    /// callers must check for null.
    /// </summary>
    public static Skill GetSkill(int id) {
      foreach (Skill skill in Skills)
        if (skill.Id == id) return skill;
      if (id > FieldSig) {
        foreach (Skill skill in HeroSkills.Named)
          if (skill.Id == id) return skill;
      }
      return null;
    }

    /// <summary>
    /// Matches heroClass against Skill.Class, which for Skills entries is id / 100. SkillsOf(4,
    /// true) returns Fireball, Frost Nova and Mending Light in table order. Only Skills is scanned,
    /// and an unknown class gives an empty list, never null.
    /// </summary>
    public static List<Skill> SkillsOf(int heroClass, bool active) {
      var list = new List<Skill>();
      foreach (Skill skill in Skills)
        if (skill.Class == heroClass && skill.Active == active) list.Add(skill);
      return list;
    }

    /// <summary>
    /// True for just these four common expertise ids. It does not look at FieldSig, so an offset id
    /// such as 10513 gives false.
    /// </summary>
    public static bool FieldWide(int id) =>
      id == TheHorde || id == Phalanx || id == ArcheryCorps || id == CircleOfMages;

    /// <summary>
    /// Returns the Job of the matching JobExpertise entry. Common and portrait expertises, and any
    /// FieldSig-offset id such as 10541, give 0.
    /// </summary>
    public static int JobOfExpertise(int id) {
      foreach (var entry in JobExpertise)
        if (entry.Id == id) return entry.Job;
      return 0;
    }

    /// <summary>
    /// Matches the portrait's own Id (for example 1101), not its Signature. ExpertiseName is the
    /// method that scans by Signature. An unmatched id gives null.
    /// </summary>
    public static Portrait GetPortrait(int id) {
      foreach (Portrait portrait in Portraits)
        if (portrait.Id == id) return portrait;
      return null;
    }

    /// <summary>
    /// For an id above FieldSig, recurses on the base id and prefixes the field wording, so 10513
    /// yields that prefix followed by The Horde's text. An id with no Sig and no case yields an
    /// empty string; this includes the portrait signatures 638 to 672 and FieldSig itself.
    /// </summary>
    public static string ExpertiseText(int id) {
      if (id > FieldSig) {
        string text = ExpertiseText(id - FieldSig);
        // Checking for an empty base text keeps an unknown base id from producing a bare prefix.
        // The field form of an unknown id stays empty as well.
        return text == "" ? "" : "Field: every troop of yours, at 40%: " + text;
      }
      // The Sig is looked up before the switch, so a Sig's Text overrides any case below for the
      // same id.
      HeroSkills.Sig sig = HeroSkills.SigById(id);
      if (sig != null) return sig.Text;
      switch (id) {
        case BattleFervour: return "The troop's units start the battle with 30% of their rage.";
        case Vengeance: return "The troop's units gain 2 rage when one of the troop falls.";
        case ThickHides: return "Barbarians in the troop get +12% HP.";
        case Bloodrage: return "Barbarian jobs in the troop need 15% less rage.";
        case TheHorde: return "Field: all your Barbarians deal +4% damage.";
        case IronDiscipline: return "Knights in the troop get +8% attack.";
        case Oathbound: return "Knight jobs' actives in the troop are 20% stronger (damage, heal, shield).";
        case Phalanx: return "Field: all your Knights take 4% less damage.";
        case QuickQuivers: return "Rangers in the troop shoot 10% faster.";
        case EagleEyes: return "Ranger jobs' actives in the troop are 20% stronger.";
        case ArcheryCorps: return "Field: all your Rangers deal +4% damage.";
        case ArcaneFocus: return "Mages in the troop deal +10% damage.";
        case Wards: return "Mages in the troop take 15% less from arrows and bolts.";
        case ManaWells: return "Mage jobs in the troop need 15% less rage.";
        case CircleOfMages: return "Field: all your Mages deal +4% damage.";
        case BloodFrenzy: return "Berserkers' Frenzy lasts 2 s longer.";
        case LongSpears: return "Reavers' Impale hits the second enemy for 150% (from 120%).";
        case HeavyHeads: return "Skullcrushers stun 22% of the time (from 15%).";
        case Feast: return "Bloodreavers heal 8% more of the damage they deal.";
        case EchoingHorn: return "Warlords' Warhorn reaches 3 cells.";
        case TowerShields: return "Guardians cover those beside them from arrows by 18% (from 10%).";
        case BracedSpears: return "Hoplites' Brace cuts damage 35% (from 25%).";
        case HallowedHammers: return "Crusaders splash 40% (from 30%); Hammer Slam slows 1 s longer.";
        case HealingHands: return "Paladins' heals are 20% stronger.";
        case SpikedShields: return "Sentinels strike back 30% of the time (from 20%).";
        case HeavyDraw: return "Crossbow Rangers' Piercing Bolt +30%.";
        case Virulence: return "Toxic Rangers' poison lasts 2 s longer.";
        case ThePrey: return "Hunters' mark lasts 2 s longer and adds 5% more.";
        case DeadeyeEx: return "Snipers +9% a cell beyond 2 (from 7%).";
        case PitchArrows: return "Fire Rangers' burns are 50% stronger.";
        case FourthMissile: return "Wizards' Arcane Missiles shoots 4.";
        case Chaos: return "A Sorcerer's top roll stuns for 1 s (from 0.5 s).";
        case Wildfire: return "Pyromancers' Inferno burns 1 s longer.";
        case DeepFreeze: return "Cryomancers' Ice Prison holds 2.5 s (from 2).";
        case TwinStars: return "Archmages' Meteor splashes 180% (from 150%) and stuns 0.5 s longer.";
        case SpearWall: return "Barbarians in the hero's troop deal +10% damage.";
        case ShieldLine: return "Knights in the hero's troop take 10% less damage.";
        case SteadyAim: return "Rangers in the hero's troop deal +10% damage.";
        case CavalryCharge: return "Riders (any unit on a horse) in the hero's troop deal +15% damage for their first 10 seconds on the field.";
        case ForcedMarch: return "Soldiers in the hero's troop move 10% faster in battle.";
        case FieldMedicine: return "Soldiers in the hero's troop heal 0.5% of their health every second in battle.";
        case SiegeCraft: return "The troop's blows on walls and castle doors count double: 2 a soldier, 6 a machine's stone.";
        case Ambush: return "Everyone in the hero's troop deals +15% damage for their first 8 seconds on the field.";
        case GreenDragon: return "Crusaders in the troop get +10% HP and splash 10% more; the hero +10% attack.";
        case HefeiRaid: return "The troop moves 20% faster and deals +10% damage for 12 seconds after entering.";
        case Changban: return "The hero heals 5% of its health with every kill; Sentinels strike back 10% more often.";
        case TigerGuard: return "The hero takes 25% less damage below half health.";
        case Bodyguard: return "Allies next to the hero take 12% less damage.";
        case SouthernHorde: return "Barbarians in the troop get +10% HP; Warlords' Warhorn gives +10% more.";
        case OldGeneralsBow: return "The hero reaches 1 cell further, and so do the troop's Snipers.";
        case BowPrincess: return "Crossbow Rangers shoot 12% faster.";
        case Duel: return "The hero deals +25% damage to enemy heroes; Hunters' mark adds 10% more.";
        case EightTrigrams: return "Enemies move 20% slower for 6 seconds after entering.";
        case Patience: return "The hero needs 25% less rage for its skill.";
        case Beguile: return "The hero's blows have a 15% chance to stun for 1 second.";
        case Lionheart: return "Knights in the troop deal +12% damage.";
        case MaidOfOrleans: return "Paladins' heals are 15% stronger; soldiers in the troop take 5% less damage.";
        case GrandeArmee: return "Soldiers in the troop move 15% faster.";
        case HoldThePass: return "Barbarians in the troop take 12% less damage.";
        case Wrath: return "The hero deals +20% damage but takes 10% more.";
        case Uprising: return "Soldiers in the troop deal +20% damage below half health.";
        case AppleShot: return "The hero's blows have a 15% chance to hit for double.";
        case MerryMen: return "Rangers in the troop deal +8% damage and move 10% faster.";
        case Sharpshooter: return "The hero reaches 1 cell further and deals +10% damage.";
        case Relativity: return "The hero needs 15% less rage for its skill; the troop moves 10% faster.";
        case KnowThyself: return "The hero and the troop's soldiers gain 30% more battle XP.";
        case Engineer: return "Machines in the troop deal +25% damage.";
        case Companions: return "Riders in the troop deal +12% damage.";
        case VeniVidiVici: return "Soldiers in the troop deal +6% damage and move 8% faster.";
        case ObliqueOrder: return "Knights in the troop take 12% less damage.";
        case Delaware: return "Everyone in the hero's troop deals +20% damage for their first 6 seconds on the field.";
        case ThirdArmy: return "Soldiers in the troop move 12% faster and deal +5% damage.";
        case DeepBattle: return "Barbarians in the troop deal +8% damage; Skullcrushers stun 5% more often.";
        case HugTheEnemy: return "Soldiers in the troop take 15% less damage from arrows and shots.";
        case Blitzkrieg: return "Riders in the troop move 20% faster and deal +12% damage for their first 10 seconds on the field.";
        case Cannae: return "Rangers in the troop deal +6% damage; the troop deals +10% damage for its first 8 seconds.";
        case Overlord: return "Soldiers in the troop get +6% HP and heal 0.3% of their health every second.";
        case Bagration: return "Rangers in the troop shoot 8% faster and move 8% faster.";
        case Gravity: return "Enemies move 15% slower for 8 seconds after entering.";
        case GeneralStaff: return "The hero needs 20% less rage for its skill; the hero gains 15% more XP.";
        default: return "";
      }
    }

    /// <summary>
    /// Appends " (field)" to the base name for ids above FieldSig, so 10513 gives "The Horde
    /// (field)". The tables are searched in order: job expertises, then common expertises, then
    /// portrait signatures. Unlike ExpertiseText, this never returns empty: 999 gives "Expertise
    /// 999".
    /// </summary>
    public static string ExpertiseName(int id) {
      if (id > FieldSig) return ExpertiseName(id - FieldSig) + " (field)";
      foreach (var entry in JobExpertise)
        if (entry.Id == id) return entry.Name;
      foreach (var entry in CommonExpertise)
        if (entry.Id == id) return entry.Name;
      foreach (Portrait portrait in Portraits)
        if (portrait.Signature == id) return portrait.SignatureName;
      return "Expertise " + id.ToString();
    }

    /// <summary>
    /// Plain subtraction with no range check. 9003 gives 3, and an id below 9000 gives a negative
    /// class.
    /// </summary>
    public static int ClassOf(int heroId) => heroId - 9000;

    /// <summary>
    /// Entry n is the total xp needed for level n, so index 5 holds 4500 for level 5. LevelFor
    /// reads indices 2 through MaxLevel only, which leaves entries 0 and 1 unread.
    /// </summary>
    public static readonly int[] LevelXp = { 0, 0, 600, 1500, 2800, 4500, 6600, 9200, 12400, 16200, 20800 };

    /// <summary>
    /// Built with the seconds-based constructor, so Class comes from the id's hundreds and Rage
    /// stays 0. Each value array holds ranks 1 to 3, which At and At2 rely on. Passives pass a
    /// cooldown of 0. Only Shield Wall, Charge, Berserk, Hunter's Mark and Frost Nova supply a
    /// second value array.
    /// </summary>
    public static readonly Skill[] Skills = {
      new Skill(ShieldWall, "Shield Wall", true, 18, new[] { 300, 400, 500 }, new[] { 4000, 5000, 6000 }),
      new Skill(Charge, "Charge", true, 14, new[] { 1500, 2000, 2500 }, new[] { 1000, 1500, 2000 }),
      new Skill(Rally, "Rally", true, 20, new[] { 100, 150, 200 }),
      new Skill(PlateDiscipline, "Plate Discipline", false, 0, new[] { 100, 150, 200 }),
      new Skill(Commander, "Commander", false, 0, new[] { 50, 80, 120 }),
      new Skill(Riposte, "Riposte", false, 0, new[] { 150, 200, 250 }),
      new Skill(Vanguard, "Vanguard", false, 0, new[] { 15, 25, 35 }),
      new Skill(Whirlwind, "Whirlwind", true, 10, new[] { 1200, 1500, 1800 }),
      new Skill(Berserk, "Berserk", true, 20, new[] { 400, 550, 700 }, new[] { 6000, 6000, 6000 }),
      new Skill(Leap, "Leap", true, 16, new[] { 1000, 1300, 1600 }),
      new Skill(Bloodlust, "Bloodlust", false, 0, new[] { 100, 150, 200 }),
      new Skill(WoundedFury, "Wounded Fury", false, 0, new[] { 200, 300, 400 }),
      new Skill(Cleave, "Cleave", false, 0, new[] { 200, 300, 400 }),
      new Skill(ThickSkin, "Thick Skin", false, 0, new[] { 150, 250, 350 }),
      new Skill(Volley, "Volley", true, 12, new[] { 800, 1000, 1200 }),
      new Skill(PiercingShot, "Piercing Shot", true, 12, new[] { 1500, 1800, 2200 }),
      new Skill(HuntersMark, "Hunter's Mark", true, 14, new[] { 200, 300, 400 }, new[] { 8000, 8000, 8000 }),
      new Skill(EagleEye, "Eagle Eye", false, 0, new[] { 1, 1, 2 }),
      new Skill(QuickDraw, "Quick Draw", false, 0, new[] { 100, 150, 200 }),
      new Skill(Headhunter, "Headhunter", false, 0, new[] { 200, 300, 400 }),
      new Skill(Evasion, "Evasion", false, 0, new[] { 100, 150, 200 }),
      new Skill(Fireball, "Fireball", true, 10, new[] { 1400, 1700, 2000 }),
      new Skill(FrostNova, "Frost Nova", true, 16, new[] { 500, 500, 500 }, new[] { 3000, 4000, 5000 }),
      new Skill(MendingLight, "Mending Light", true, 12, new[] { 250, 350, 450 }),
      new Skill(SwiftMind, "Swift Mind", false, 0, new[] { 100, 200, 300 }),
      new Skill(ManaShield, "Mana Shield", false, 0, new[] { 150, 200, 250 }),
      new Skill(BurningBolts, "Burning Bolts", false, 0, new[] { 100, 150, 200 }),
      new Skill(Inspire, "Inspire", false, 0, new[] { 80, 120, 160 }),
    };

    /// <summary>
    /// Pairs each weapon id constant with its display name. The armour and trinket tables follow
    /// the same shape.
    /// </summary>
    public static readonly (int Id, string Name)[] Weapons = {
      (Balanced, "Balanced"), (Heavy, "Heavy"), (Swift, "Swift"), (Keen, "Keen"),
    };

    public static readonly (int Id, string Name)[] Armours = {
      (Padded, "Padded"), (Plate, "Plate"), (Leather, "Leather"), (WardedRobe, "Warded Robe"), (SpikedMail, "Spiked Mail"),
    };

    /// <summary>
    /// NoTrinket is a real entry with the name "None", so selecting no trinket still has an id.
    /// </summary>
    public static readonly (int Id, string Name)[] Trinkets = {
      (NoTrinket, "None"), (HealingCharm, "Healing Charm"), (Hourglass, "Hourglass"),
      (LuckyCoin, "Lucky Coin"), (BannerOfTheFallen, "Banner"), (WarHorn, "War Horn"),
    };

    /// <summary>
    /// ExpertiseName reads display names from here, and some differ from the constant names:
    /// SpearWall shows as "War Paint" and CavalryCharge as "Mounted Charge".
    /// </summary>
    public static readonly (int Id, string Name)[] CommonExpertise = {
      (SpearWall, "War Paint"), (ShieldLine, "Shield Line"), (SteadyAim, "Steady Aim"),
      (CavalryCharge, "Mounted Charge"), (ForcedMarch, "Forced March"), (FieldMedicine, "Field Medicine"),
      (SiegeCraft, "Siege Craft"), (Ambush, "Ambush"), (BattleFervour, "Battle Fervour"),
      (Vengeance, "Vengeance"), (ThickHides, "Thick Hides"), (Bloodrage, "Bloodrage"),
      (TheHorde, "The Horde"), (IronDiscipline, "Iron Discipline"), (Oathbound, "Oathbound"),
      (Phalanx, "Phalanx"), (QuickQuivers, "Quick Quivers"), (EagleEyes, "Eagle Eyes"),
      (ArcheryCorps, "Archery Corps"), (ArcaneFocus, "Arcane Focus"), (Wards, "Wards"),
      (ManaWells, "Mana Wells"), (CircleOfMages, "Circle of Mages"),
    };

    /// <summary>
    /// Read by JobOfExpertise and ExpertiseName, which match on Id. Since the ids are distinct, the
    /// order of the entries does not matter. The Job value is returned as it stands.
    /// </summary>
    public static readonly (int Id, string Name, int Job)[] JobExpertise = {
      (BloodFrenzy, "Blood Frenzy", 3102), (LongSpears, "Long Spears", 3103),
      (HeavyHeads, "Heavy Heads", 3104), (Feast, "Feast", 3106),
      (EchoingHorn, "Echoing Horn", 3105), (TowerShields, "Tower Shields", 3202),
      (BracedSpears, "Braced Spears", 3203), (HallowedHammers, "Hallowed Hammers", 3204),
      (HealingHands, "Healing Hands", 3205), (SpikedShields, "Spiked Shields", 3206),
      (HeavyDraw, "Heavy Draw", 3302), (Virulence, "Virulence", 3303),
      (ThePrey, "The Prey", 3304), (DeadeyeEx, "Deadeye", 3305),
      (PitchArrows, "Pitch Arrows", 3306), (FourthMissile, "Fourth Missile", 3402),
      (Chaos, "Chaos", 3403), (Wildfire, "Wildfire", 3406),
      (DeepFreeze, "Deep Freeze", 3405), (TwinStars, "Twin Stars", 3404),
    };

    /// <summary>
    /// GetPortrait matches the first number, and ExpertiseName matches the third to get the
    /// signature name. The ids here give a Class of 1 to 4. Signatures 638 to 672 are literals with
    /// no named constant and no case in ExpertiseText.
    /// </summary>
    public static readonly Portrait[] Portraits = {
      new Portrait(1101, "Guan Yu", GreenDragon, "Green Dragon", 1),
      new Portrait(1102, "Zhang Liao", HefeiRaid, "Hefei Raid", 2),
      new Portrait(1103, "Zhao Yun", Changban, "Changban", 3),
      new Portrait(1201, "Xu Chu", TigerGuard, "Tiger Guard", 1),
      new Portrait(1202, "Dian Wei", Bodyguard, "Bodyguard", 2),
      new Portrait(1203, "Meng Huo", SouthernHorde, "Southern Horde", 3),
      new Portrait(1301, "Huang Zhong", OldGeneralsBow, "Old General's Bow", 1),
      new Portrait(1302, "Sun Shangxiang", BowPrincess, "Bow Princess", 2),
      new Portrait(1303, "Taishi Ci", Duel, "Duel", 3),
      new Portrait(1401, "Zhuge Liang", EightTrigrams, "Eight Trigrams", 1),
      new Portrait(1402, "Sima Yi", Patience, "Patience", 2),
      new Portrait(1403, "Diao Chan", Beguile, "Beguile", 3),
      new Portrait(1104, "Richard the Lionheart", Lionheart, "Lionheart", 0),
      new Portrait(1105, "Joan of Arc", MaidOfOrleans, "Maid of Orleans", 2),
      new Portrait(1106, "Napoleon", GrandeArmee, "Grande Armee", 3),
      new Portrait(1204, "Leonidas", HoldThePass, "Hold the Pass", 0),
      new Portrait(1205, "Achilles", Wrath, "Wrath", 2),
      new Portrait(1206, "Spartacus", Uprising, "Uprising", 1),
      new Portrait(1304, "William Tell", AppleShot, "Apple Shot", 0),
      new Portrait(1305, "Robin Hood", MerryMen, "Merry Men", 1),
      new Portrait(1306, "Annie Oakley", Sharpshooter, "Sharpshooter", 3),
      new Portrait(1404, "Albert Einstein", Relativity, "Relativity", 0),
      new Portrait(1405, "Socrates", KnowThyself, "Know Thyself", 2),
      new Portrait(1406, "Leonardo da Vinci", Engineer, "Engineer", 1),
      new Portrait(1107, "Alexander the Great", Companions, "Companion Cavalry", 1),
      new Portrait(1108, "Julius Caesar", VeniVidiVici, "Veni, Vidi, Vici", 2),
      new Portrait(1109, "Frederick the Great", ObliqueOrder, "Oblique Order", 3),
      new Portrait(1110, "George Washington", Delaware, "Crossing the Delaware", 0),
      new Portrait(1207, "George S. Patton", ThirdArmy, "Third Army", 0),
      new Portrait(1208, "Georgy Zhukov", DeepBattle, "Deep Battle", 1),
      new Portrait(1209, "Vasily Chuikov", HugTheEnemy, "Hug the Enemy", 2),
      new Portrait(1210, "Adolf Hitler", Blitzkrieg, "Blitzkrieg", 3),
      new Portrait(1307, "Hannibal Barca", Cannae, "Cannae", 2),
      new Portrait(1308, "Dwight D. Eisenhower", Overlord, "Overlord", 0),
      new Portrait(1309, "Konstantin Rokossovsky", Bagration, "Bagration", 3),
      new Portrait(1407, "Isaac Newton", Gravity, "Gravity", 3),
      new Portrait(1408, "Aleksandr Vasilevsky", GeneralStaff, "General Staff", 1),
      new Portrait(1111, "Yue Fei", 638, "Yue Family Army", 0),
      new Portrait(1112, "Tokugawa Ieyasu", 639, "Edo Peace", 1),
      new Portrait(1113, "El Cid", 640, "Tizona", 2),
      new Portrait(1114, "Yi Sun-sin", 641, "Turtle Shell", 3),
      new Portrait(1115, "Scipio Africanus", 642, "Lanes of Zama", 0),
      new Portrait(1116, "Charlemagne", 643, "Twelve Peers", 1),
      new Portrait(1117, "Florence Nightingale", 644, "Field Hospital", 2),
      new Portrait(1118, "Ma Chao", 645, "Xiliang Cavalry", 3),
      new Portrait(1211, "Genghis Khan", 646, "Mongol Horde", 0),
      new Portrait(1212, "Attila the Hun", 647, "Scourge", 1),
      new Portrait(1213, "Ragnar Lothbrok", 648, "Longships", 2),
      new Portrait(1214, "Lü Bu", 649, "Red Hare", 3),
      new Portrait(1215, "Zhang Fei", 650, "Changban Roar", 0),
      new Portrait(1216, "Benkei", 651, "Thousand Swords", 1),
      new Portrait(1217, "Oda Nobunaga", 652, "Matchlock Volleys", 2),
      new Portrait(1218, "Xiang Yu", 653, "Overlord of Chu", 3),
      new Portrait(1310, "Jumong", 654, "Goguryeo Bows", 0),
      new Portrait(1311, "Nasu no Yoichi", 655, "Steady Breath", 1),
      new Portrait(1312, "Davy Crockett", 656, "Frontiersmen", 2),
      new Portrait(1313, "Hattori Hanzō", 657, "Iga Ninja", 3),
      new Portrait(1314, "Fūma Kotarō", 658, "Fūma Raiders", 0),
      new Portrait(1315, "Lucrezia Borgia", 659, "Borgia Court", 1),
      new Portrait(1316, "Theodore Roosevelt", 660, "Rough Riders", 2),
      new Portrait(1317, "Yang Youji", 661, "Hundred Paces", 3),
      new Portrait(1318, "Qi Jiguang", 662, "Qi Family Army", 0),
      new Portrait(1409, "Marie Curie", 663, "Radium", 1),
      new Portrait(1410, "Nikola Tesla", 664, "Wireless Power", 2),
      new Portrait(1411, "Sejong the Great", 665, "Hall of Worthies", 3),
      new Portrait(1412, "Steve Jobs", 666, "Think Different", 0),
      new Portrait(1413, "Abe no Seimei", 667, "Onmyō Wards", 1),
      new Portrait(1414, "Ada Lovelace", 668, "Analytical Engine", 2),
      new Portrait(1415, "Thomas Edison", 669, "Menlo Park", 3),
      new Portrait(1416, "Roald Amundsen", 670, "Polar Endurance", 0),
      new Portrait(1417, "Zhou Yu", 671, "Red Cliffs", 1),
      new Portrait(1418, "Alfred Nobel", 672, "Dynamite", 2),
    };

    /// <summary>
    /// One skill row. At and At2 turn a rank into a value by reading its per-rank arrays.
    /// </summary>
    public sealed class Skill {
      public readonly int Id;
      public readonly int Class;
      public readonly string Name;
      public readonly bool Active;
      /// <summary>
      /// In milliseconds. The first constructor converts seconds, and the second leaves this at 0.
      /// </summary>
      public readonly int CooldownMs;
      public readonly int[] Value;
      /// <summary>
      /// Null unless a second array is passed to the first constructor. At2 turns that null into 0.
      /// </summary>
      public readonly int[] Value2;
      /// <summary>
      /// Set only by the second constructor. Every entry in Skills leaves it at 0.
      /// </summary>
      public readonly int Rage;

      /// <summary>
      /// Class is derived from the id, so a skill numbered 213 gets class 2. The cooldown is given
      /// in seconds.
      /// </summary>
      public Skill(int id, string name, bool active, int cooldownS, int[] value, int[] value2 = null) {
        Id = id;
        Class = id / 100;
        Name = name;
        Active = active;
        // Converts seconds to milliseconds: Shield Wall's 18 becomes 18000, and a passive's 0
        // stays 0.
        CooldownMs = cooldownS * 1000;
        Value = value;
        Value2 = value2;
      }

      /// <summary>
      /// Takes the class explicitly and sets Rage instead of a cooldown. CooldownMs stays 0 and
      /// Value2 stays null, so At2 returns 0 for these skills.
      /// </summary>
      public Skill(int id, int cls, string name, bool active, int rage, int[] value) {
        Id = id;
        Class = cls;
        Name = name;
        Active = active;
        Rage = rage;
        Value = value;
      }

      /// <summary>
      /// A rank of 0 or below gives 0, and ranks above 3 are clamped. Charge.At(5) reads index 2
      /// and returns 2500. The value array must have at least min(rank, 3) entries.
      /// </summary>
      public int At(int rank) => rank > 0 ? Value[Math.Min(rank, 3) - 1] : 0;

      /// <summary>
      /// Follows At, and also returns 0 when there is no second array. Rally.At2(2) gives 0, while
      /// ShieldWall.At2(2) gives 5000.
      /// </summary>
      public int At2(int rank) => rank > 0 && Value2 != null ? Value2[Math.Min(rank, 3) - 1] : 0;
    }

    public sealed class Portrait {
      public readonly int Id;
      public readonly int Class;
      public readonly int Signature;
      public readonly string Name;
      public readonly string SignatureName;
      /// <summary>
      /// Stored as the last constructor argument, with values 0 to 3 in the Portraits table.
      /// Nothing shown derives or checks it.
      /// </summary>
      public readonly int Texture;

      public Portrait(int id, string name, int signature, string signatureName, int texture) {
        Id = id;
        // Takes the hundreds of the id and then the remainder by 10. For example, 1101 gives
        // 11 % 10 = 1 and 1417 gives 14 % 10 = 4.
        Class = id / 100 % 10;
        Name = name;
        Signature = signature;
        SignatureName = signatureName;
        Texture = texture;
      }
    }
  }
}
