/*
 * Static game data and helpers for kingdom policies and hero portraits. Policies.All holds the
 * policy definitions, each built by the P or B factory and tagged with chained extension calls;
 * Get indexes them by id on first use, and PolicyDef turns a rank into a value and display text.
 * PolicyMods gathers one kingdom's battle policy values from a World for a given land and puts
 * them on the wire in one fixed field order, which Write, Read, From and Hash all share. Portraits
 * spends fragments on repairs that redraw a portrait's tier from weighted tables with a pity
 * counter, and swaps fragments between heroes of one class. The remaining classes are plain
 * per-player records.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim {

    /// <summary>
    /// One policy. Its text carries {0}, filled with the drawn rank's value.
    /// </summary>
    public sealed class PolicyDef {
        /// <summary>
        /// Key that Policies.Get looks up; the entries in Policies.All take it from the id
        /// constants in Policies.
        /// </summary>
        public int Id;
        public string Name;
        public string Text;              // "+{0} food, wood and stone a minute"
        public int[] Values;             // Values[0] is rank I, Values[1] rank II, Values[2] rank III
        public int Weight;               // relative draw weight
        /// <summary>
        /// The requirement that Policies.NeedText describes; it is set through the Needs tag and
        /// otherwise stays at the enum's default value.
        /// </summary>
        public PolicyNeed Need;
        public bool Heroes;              // a hero-specific policy
        public bool Battle;              // changes a fight
        public int NormalWeight = -1;    // weight in normal play; -1 is unchanged

        /// <summary>
        /// Rank 0 or below gives 0, and a rank past the last entry uses the last one. With Values
        /// {10, 15, 20}, rank 5 reads Values[2], which is 20.
        /// </summary>
        public int Value(int rank) => rank <= 0 ? 0 : Values[Math.Min(rank, Values.Length) - 1];
        public string Describe(int rank) => string.Format(Text, Value(Math.Max(1, rank)));
        /// <summary>
        /// All ranks in order for display, such as "10 / 15 / 20".
        /// </summary>
        public string Ranks => string.Join(" / ", Values);
    }

    public static class Policies {

        public const int Slots = 5;
        public const int Candidates = 3;
        public const int ResetCoins = 30;
        public const int MaxRank = 3;

        /// <summary>
        /// The entries in All are keyed by these ids, and Get and World.PolicyValue are called with
        /// them; the numbers are not contiguous.
        /// </summary>
        public const int BountifulHarvest = 1001;
        public const int IndustrialRevolution = 1002;
        public const int WarriorsMindset = 1003;
        public const int HarmonizedSteps = 1004;
        public const int RapidMarch = 1005;
        public const int Perseverance = 1006;
        public const int HiddenProwess = 1007;
        public const int TalentAcquisition = 1008;
        public const int ExpansionProtocol = 1011;
        public const int EmergencyRelief = 1012;
        public const int ImminentVictory = 1013;
        public const int SuperBounty = 1014;
        public const int Rekindled = 1015;
        public const int IdleProfits = 1016;
        public const int AbundantResources = 1017;
        public const int TalentsGathering = 1018;
        public const int HeartOfProtection = 1019;
        public const int FarmMogul = 1020;
        public const int QuarryMogul = 1021;
        public const int SawmillMogul = 1022;
        public const int ProsperousHub = 1023;
        public const int ExquisiteArchitecture = 1024;
        public const int GuardianAura = 1026;
        public const int Warhorn = 1027;
        public const int ArmorMastery = 1028;
        public const int WeaponMastery = 1029;
        public const int PrimordialStrength = 1030;
        public const int Opportunist = 1031;
        public const int Plunderer = 1032;
        public const int HealersTouch = 1035;
        public const int SaintsMercy = 1036;
        public const int ThoroughlyTempered = 1037;
        public const int MercenaryLord = 1038;
        public const int CouncilOfSages = 1039;
        public const int GoldenOpportunity = 1040;
        public const int BedrockFoundation = 1041;
        public const int Beastbane = 1042;
        public const int SiegeExpert = 1043;
        public const int PerpetualCycle = 1044;
        public const int MightyPower = 1045;
        public const int DevastatingMove = 1046;
        public const int SiegeAndConquer = 1047;
        public const int FortressChain = 1048;
        public const int BarbarianMastery = 1049;
        public const int KnightMastery = 1050;
        public const int RangerMastery = 1051;
        public const int RiderMastery = 1052;
        public const int RainDrill = 1101;
        public const int MudRiders = 1102;
        public const int RainHarvest = 1103;
        public const int SwiftFeet = 1104;
        public const int MastersOfTheCraft = 1105;
        public const int KnowThyEnemy = 1106;
        public const int ArcaneWards = 1107;
        public const int StoutGates = 1108;
        public const int WallGarrison = 1109;
        public const int Gatekeepers = 1110;
        public const int MasonsGuild = 1111;
        public const int ScholarsPatronage = 1112;
        public const int TaxCollectors = 1113;
        public const int Festivals = 1114;
        public const int Watchmen = 1115;
        public const int WardensOfTheWild = 1116;
        public const int LegendsInTheMaking = 1117;
        public const int CaptainsOath = 1118;
        public const int IronBoundDoor = 1119;
        public const int MasterSmiths = 1120;
        public const int SteadfastSteeds = 1121;
        public const int FieldSurgeons = 1122;
        public const int QuickStudy = 1123;

        /// <summary>
        /// Built from All by the first call to Get and kept from then on; it is null until that
        /// first lookup.
        /// </summary>
        static Dictionary<int, PolicyDef> byId;

        /// <summary>
        /// A plain policy. The trailing numbers become Values, one per rank.
        /// </summary>
        static PolicyDef P(int id, string name, string text, int w, params int[] values)
            => new PolicyDef { Id = id, Name = name, Text = text, Weight = w, Values = values };

        /// <summary>
        /// Same as P, but it also sets Battle to true.
        /// </summary>
        static PolicyDef B(int id, string name, string text, int w, params int[] values)
            => new PolicyDef { Id = id, Name = name, Text = text, Weight = w, Values = values, Battle = true };

        /// <summary>
        /// These tags change the definition they are given and return that same instance. They can
        /// follow a factory call, as in .Needs(...), or wrap it, as in Hero(B(...)), because an
        /// extension method is also an ordinary static method.
        /// </summary>
        static PolicyDef Needs(this PolicyDef d, PolicyNeed n) {
            d.Need = n;
            return d;
        }
        static PolicyDef Hero(this PolicyDef d) {
            d.Heroes = true;
            return d;
        }
        // A policy that is never drawn in normal play.
        static PolicyDef NotInNormal(this PolicyDef d) {
            d.NormalWeight = 0;
            return d;
        }

        /// <summary>
        /// Most value lists rise with the rank. Masons' Guild (6, 4, 2 minutes) and Watchmen (10,
        /// 7, 4 percent) go down instead, because for them a smaller number is the stronger effect.
        /// </summary>
        public static readonly PolicyDef[] All = {
            P(BountifulHarvest, "Bountiful Harvest",
              "+{0} food, wood and stone a minute, times the era's output", 100, 10, 15, 20),
            P(IndustrialRevolution, "Industrial Revolution",
              "building and upgrading take {0}% less time", 100, 20, 40, 60),
            P(WarriorsMindset, "Warrior's Mindset",
              "recruiting takes {0}% less time", 100, 10, 20, 30),
            P(HarmonizedSteps, "Harmonized Steps",
              "+{0} builder", 40, 1, 1, 2),
            P(RapidMarch, "Rapid March",
              "armies march {0}% faster", 100, 10, 20, 30),
            P(Perseverance, "Perseverance",
              "training at the Drill Ground takes {0}% less time", 100, 30, 45, 60)
                .Needs(PolicyNeed.DrillGround),
            P(HiddenProwess, "Hidden Prowess",
              "storage +{0}%", 100, 20, 40, 60),
            P(TalentAcquisition, "Talent Acquisition",
              "a {0}% chance a recruit arrives with 30 XP more", 80, 20, 30, 40),
            P(ExpansionProtocol, "Expansion Protocol",
              "+{0} troops", 50, 2, 3, 4),
            P(EmergencyRelief, "Emergency Relief",
              "armies march {0}% faster on your own land", 80, 30, 45, 60),
            P(ImminentVictory, "Imminent Victory",
              "Castle Walls and Gates cost {0}% less, and upgrade faster", 100, 30, 45, 60),
            P(SuperBounty, "Super Bounty",
              "treasure from lairs, camps and garrisons +{0}%", 60, 20, 40, 60),
            P(Rekindled, "Rekindled",
              "a {0}% chance a forged weapon comes out as two", 60, 20, 30, 40)
                .Needs(PolicyNeed.Blacksmith),
            P(IdleProfits, "Idle Profits",
              "every 10 minutes, +{0}% of the gold in store", 100, 2, 4, 6),
            P(AbundantResources, "Abundant Resources",
              "every 10 minutes, with 100 or more: iron and knowledge +{0}%", 100, 3, 6, 9)
                .Needs(PolicyNeed.KingdomAge),
            P(TalentsGathering, "Talents Gathering",
              "+{0} places in the Drill Ground's queue", 100, 3, 6, 9)
                .Needs(PolicyNeed.DrillGround),
            P(HeartOfProtection, "Heart of Protection",
              "the castle's tower fights {0} levels higher", 60, 3, 6, 9).NotInNormal(),
            P(FarmMogul, "Farm Mogul",
              "every 10 minutes, each farm has a {0}% chance to bring a horse", 80, 10, 20, 30)
                .Needs(PolicyNeed.Barn),
            P(QuarryMogul, "Quarry Mogul",
              "every 10 minutes, each quarry has a {0}% chance of iron", 80, 10, 20, 30)
                .Needs(PolicyNeed.KingdomAge),
            P(SawmillMogul, "Sawmill Mogul",
              "every 10 minutes, each lumber camp has a {0}% chance of a weapon", 80, 10, 20, 30)
                .Needs(PolicyNeed.Blacksmith),
            P(ExquisiteArchitecture, "Exquisite Architecture",
              "+{0} to the most of each shared building (markets, shrines, schools...)", 100, 1, 2, 3),
            P(Opportunist, "Opportunist",
              "each capital you take: 100 x era gold and a weapon, times {0}", 80, 1, 2, 3),
            P(Plunderer, "Plunderer",
              "take {0}% of a fallen capital's stores", 100, 60, 80, 100),
            P(ThoroughlyTempered, "Thoroughly Tempered",
              "{0} free forgings at the Blacksmith", 80, 3, 6, 9).Needs(PolicyNeed.Blacksmith),
            P(MercenaryLord, "Mercenary Lord",
              "{0} free recruits (no food or gold)", 80, 10, 20, 30),
            P(CouncilOfSages, "Council of Sages",
              "{0} free levels at the Drill Ground (no food or Books)", 80, 3, 6, 9)
                .Needs(PolicyNeed.DrillGround),
            P(GoldenOpportunity, "Golden Opportunity",
              "3 EXP Scrolls now, +{0} each new era", 100, 3, 6, 9),
            P(BedrockFoundation, "Bedrock Foundation",
              "3 weapons now, +{0} each new era", 100, 3, 6, 9),
            Hero(B(GuardianAura, "Guardian Aura",
                "on your own land, soldiers and heroes have {0}% more HP", 60, 15, 20, 30)),
            Hero(B(Warhorn, "Warhorn",
                "on enemy land, soldiers and heroes deal {0}% more", 60, 10, 15, 20)),
            B(ArmorMastery, "Armor Mastery", "soldiers +{0} HP a tier (1 + level / 2)", 60, 10, 20, 30),
            B(WeaponMastery, "Weapon Mastery", "soldiers +{0} attack a tier (1 + level / 2)", 60, 1, 2, 3),
            B(PrimordialStrength, "Primordial Strength",
                "level-0 basic soldiers: HP and attack +{0}%", 50, 10, 15, 20),
            Hero(B(Beastbane, "Beastbane",
                "soldiers and heroes deal {0}% more to beasts, monsters and bandits", 60, 20, 30, 50)),
            B(SiegeExpert, "Siege Expert",
                "a {0}% chance a blow or a machine's stone on a door, wall or gate counts double",
                50, 30, 40, 50),
            B(PerpetualCycle, "Perpetual Cycle",
                "soldiers heal {0} x their tier (1 + level / 2) HP every 2 seconds", 80, 1, 2, 3),
            B(MightyPower, "Mighty Power",
                "soldiers at the era's top level deal {0}% more and take {0}% less", 50, 10, 15, 20),
            B(DevastatingMove, "Devastating Move",
                "+{0}% damage a tier (1 + level / 2) to lower-tier foes", 50, 10, 15, 20),
            B(SiegeAndConquer, "Siege and Conquer",
                "machines' blows on walls and doors count +{0}", 80, 1, 2, 3)
                    .Needs(PolicyNeed.Siegecraft),
            B(FortressChain, "Fortress Chain",
                "wall archers and the castle tower on one target: +{0}% a hit, 10 times", 50, 4, 8, 12)
                    .Needs(PolicyNeed.Ring),
            B(BarbarianMastery, "Barbarian Mastery",
                "Barbarians heal {0}% of the damage they deal", 50, 10, 20, 30),
            B(KnightMastery, "Knight Mastery",
                "Knights take {0}% less damage", 60, 15, 25, 35),
            B(RangerMastery, "Ranger Mastery",
                "Rangers deal {0}% more", 50, 10, 15, 20),
            B(RiderMastery, "Rider Mastery",
                "mounted units: HP and attack +{0}%", 50, 8, 12, 16)
                    .Needs(PolicyNeed.Barn),
            B(RainDrill, "Rain Drill",
                "Rangers, Mages and machines shed {0}% of the rain's penalties", 80, 30, 50, 70),
            B(MudRiders, "Mud Riders",
                "mounted units shed {0}% of the rain's penalties", 60, 40, 60, 80)
                    .Needs(PolicyNeed.Barn),
            P(RainHarvest, "Rain Harvest",
                "farms in the rain make {0}% more food", 80, 15, 25, 40),
            Hero(B(SwiftFeet, "Swift Feet",
                "soldiers and heroes move {0}% faster in battle", 80, 8, 12, 16)),
            B(MastersOfTheCraft, "Masters of the Craft",
                "soldiers' burns hurt {0}% more, and their stuns, slows and splash grow", 60, 25, 40, 60),
            B(KnowThyEnemy, "Know Thy Enemy",
                "+{0} points of damage to the line a unit counters", 60, 10, 15, 20),
            B(ArcaneWards, "Arcane Wards",
                "Mages take {0}% less damage", 50, 10, 15, 20),
            P(IronBoundDoor, "Iron-Bound Door",
                "the castle door {0}% stronger", 80, 20, 35, 50).NotInNormal(),
            P(MasterSmiths, "Master Smiths",
                "a fallen soldier's weapon (or exclusive weapon) breaks {0}% less often: it comes home to be repaired instead",
                70, 5, 10, 15).Needs(PolicyNeed.Blacksmith),
            B(SteadfastSteeds, "Steadfast Steeds",
                "a hurt rider is {0}% less likely to lose its horse, and a fallen rider's horse {0}% likelier to run home",
                70, 10, 20, 30).Needs(PolicyNeed.Barn),
            P(FieldSurgeons, "Field Surgeons",
                "troops heal {0}% faster on your and your allies' land", 70, 25, 50, 75),
            P(ProsperousHub, "Prosperous Hub",
              "+{0} heal places at the Clinic", 80, 1, 2, 3).Needs(PolicyNeed.Clinic),
            P(HealersTouch, "Healer's Touch",
                "healing at the Clinic takes {0}% less time", 80, 10, 20, 30).Needs(PolicyNeed.Clinic),
            P(SaintsMercy, "Saint's Mercy",
                "{0} free heals at the Clinic", 80, 3, 6, 9).Needs(PolicyNeed.Clinic),
            P(QuickStudy, "Swift Smiths",
                "the Blacksmith forges {0}% faster", 60, 20, 35, 50).Needs(PolicyNeed.Blacksmith),
            P(StoutGates, "Stout Gates",
                "gates and walls {0}% stronger", 80, 20, 35, 50),
            P(WallGarrison, "Wall Garrison",
                "+{0} archers on each wall piece, and they come back sooner", 60, 1, 2, 3).Needs(PolicyNeed.Ring),
            P(Gatekeepers, "Gatekeepers",
                "+{0} guards a gate", 60, 3, 6, 9).Needs(PolicyNeed.Ring),
            P(MasonsGuild, "Masons' Guild",
                "a broken wall piece rebuilds itself after {0} minutes", 60, 6, 4, 2),
            P(ScholarsPatronage, "Scholars' Patronage",
                "research {0}% faster, and more knowledge", 80, 20, 35, 50).Needs(PolicyNeed.KingdomAge),
            P(TaxCollectors, "Tax Collectors",
                "taxes bring {0}% more gold", 100, 15, 25, 40),
            P(Festivals, "Festivals",
                "happiness +{0}", 100, 5, 8, 12),
            P(Watchmen, "Watchmen",
                "raids take fewer villagers, and only {0}% of food and gold", 80, 10, 7, 4),
            Hero(B(WardensOfTheWild, "Wardens of the Wild",
                "soldiers and heroes take {0}% less from beasts, monsters and bandits",
                60, 10, 15, 20)),
            Hero(B(LegendsInTheMaking, "Legends in the Making",
                "heroes earn {0}% more XP", 80, 20, 35, 50)),
            Hero(B(CaptainsOath, "Captain's Oath",
                "heroes need {0}% less rage for their skills", 60, 10, 15, 20)),
        };

        /// <summary>
        /// Returns the definition with that id, or null if there is none. If two entries share an
        /// id, the later one in All wins the map.
        /// </summary>
        public static PolicyDef Get(int id) {
            if (byId == null) {
                byId = new Dictionary<int, PolicyDef>();
                foreach (var d in All) byId[d.Id] = d;
            }
            return byId.TryGetValue(id, out var p) ? p : null;
        }

        /// <summary>
        /// The plot counts that open each step, by game mode.
        /// </summary>
        public static int[] PlotsToOpen(byte mode) {
            // Each call builds a new array, so a caller may change the one it gets. Mini and Quick
            // have their own thresholds, and every other mode byte gets the default list.
            switch (mode) {
                case MatchModes.Mini: return new[] { 5, 12, 22, 35, 50 };
                case MatchModes.Quick: return new[] { 8, 18, 35, 55, 80 };
                default: return new[] { 10, 25, 50, 80, 120 };
            }
        }

        /// <summary>
        /// Any PolicyNeed value that is not listed maps to an empty string.
        /// </summary>
        public static string NeedText(PolicyNeed n) => n switch {
            PolicyNeed.DrillGround => "a Drill Ground",
            PolicyNeed.Clinic => "a Clinic",
            PolicyNeed.Blacksmith => "a Blacksmith",
            PolicyNeed.Barn => "a Barn",
            PolicyNeed.Ring => "a closed ring of walls",
            PolicyNeed.KingdomAge => "the Kingdom Age",
            PolicyNeed.Siegecraft => "Siegecraft",
            _ => ""
        };
    }

    /// <summary>
    /// Every ranked battle policy a kingdom holds, folded into its numbers, and put on the wire
    /// as one record.
    /// </summary>
    public sealed class PolicyMods {
        /// <summary>
        /// Land kinds that HomeHp and AwayAttack compare against Land. Wild turns on neither bonus.
        /// </summary>
        public const byte Wild = 0;   // no one's land
        public const byte Home = 1;   // the owner's own land
        public const byte Away = 2;   // someone else's land

        /// <summary>
        /// The kind of land the fight is on. It travels with the record and goes into Hash, but Any
        /// ignores it.
        /// </summary>
        public byte Land;
        /// <summary>
        /// Each field below holds what World.PolicyValue returns for that policy, with 0 meaning
        /// none. CraftRank reads MastersOfTheCraft as the rank's value (25, 40 or 60), not as the
        /// rank number.
        /// </summary>
        public int GuardianAura;
        public int Warhorn;
        public int ArmorMastery;
        public int WeaponMastery;
        public int PrimordialStrength;
        public int Beastbane;
        public int SiegeExpert;
        public int PerpetualCycle;
        public int MightyPower;
        public int DevastatingMove;
        public int SiegeAndConquer;
        public int FortressChain;
        public int BarbarianMastery;
        public int KnightMastery;
        public int RangerMastery;
        public int RiderMastery;
        public int RainDrill;
        public int MudRiders;
        public int SwiftFeet;
        public int MastersOfTheCraft;
        public int KnowThyEnemy;
        public int ArcaneWards;
        public int WardensOfTheWild;
        public int LegendsInTheMaking;
        public int CaptainsOath;
        public int WallGarrison;
        public int SteadfastSteeds;
        /// <summary>
        /// Not a policy. It is the owner's top unit level, which For fills in only while
        /// MightyPower is held.
        /// </summary>
        public int TopLevel;

        /// <summary>
        /// Guardian Aura counts only on Home land and Warhorn only on Away land. On Wild land both
        /// read 0.
        /// </summary>
        public int HomeHp => Land == Home ? GuardianAura : 0;
        public int AwayAttack => Land == Away ? Warhorn : 0;

        /// <summary>
        /// Turns the Masters of the Craft value back into its rank: 25 gives 1, 40 gives 2, and 60
        /// or more gives 3. A value in between gives the lower rank, so 30 gives 1.
        /// </summary>
        public int CraftRank => MastersOfTheCraft <= 0 ? 0 : MastersOfTheCraft < 40 ? 1
            : MastersOfTheCraft < 60 ? 2 : 3;
        /// <summary>
        /// Per-rank amounts indexed by CraftRank - 1. A value of 40 is rank 2, which gives a stun
        /// of 8 and a slow of 15. Splash reuses the slow numbers.
        /// </summary>
        public int CraftStun => CraftRank == 0 ? 0 : new[] { 5, 8, 12 }[CraftRank - 1];
        public int CraftSlow => CraftRank == 0 ? 0 : new[] { 10, 15, 20 }[CraftRank - 1];
        public int CraftSplash => CraftSlow;

        /// <summary>
        /// The milliseconds a wall's archers take to come back: shorter with the garrison,
        /// otherwise the standard three minutes.
        /// </summary>
        public int WallRespawnMs => WallGarrison > 0
            ? Math.Max(60, 150 - 30 * Math.Min(3, WallGarrison)) * 1000 : 180000;

        /// <summary>
        /// The single field order used on the wire and in the hash. Write sends this array, From
        /// reads it back in the same order, and Hash folds it, so Values and From have to list the
        /// same fields in the same order. TopLevel sits between WallGarrison and SteadfastSteeds.
        /// </summary>
        int[] Values() => new[] {
            GuardianAura, Warhorn, ArmorMastery, WeaponMastery, PrimordialStrength, Beastbane,
            SiegeExpert, PerpetualCycle, MightyPower, DevastatingMove, SiegeAndConquer,
            FortressChain, BarbarianMastery, KnightMastery, RangerMastery, RiderMastery, RainDrill,
            MudRiders, SwiftFeet, MastersOfTheCraft, KnowThyEnemy, ArcaneWards, WardensOfTheWild,
            LegendsInTheMaking, CaptainsOath, WallGarrison, TopLevel, SteadfastSteeds
        };

        /// <summary>
        /// Rebuilds a record from an array in Values order. N hands out the next entry, or 0 once
        /// the array runs out. A short array therefore leaves the trailing fields at 0, and extra
        /// entries are ignored.
        /// </summary>
        static PolicyMods From(byte land, int[] v) {
            int i = 0;
            int N() => i < v.Length ? v[i++] : 0;
            return new PolicyMods {
                Land = land,
                GuardianAura = N(), Warhorn = N(), ArmorMastery = N(), WeaponMastery = N(),
                PrimordialStrength = N(), Beastbane = N(), SiegeExpert = N(), PerpetualCycle = N(),
                MightyPower = N(), DevastatingMove = N(), SiegeAndConquer = N(), FortressChain = N(),
                BarbarianMastery = N(), KnightMastery = N(), RangerMastery = N(), RiderMastery = N(),
                RainDrill = N(), MudRiders = N(), SwiftFeet = N(), MastersOfTheCraft = N(),
                KnowThyEnemy = N(), ArcaneWards = N(), WardensOfTheWild = N(), LegendsInTheMaking = N(),
                CaptainsOath = N(), WallGarrison = N(), TopLevel = N(), SteadfastSteeds = N()
            };
        }

        /// <summary>
        /// True when any value, TopLevel included, is non-zero.
        /// </summary>
        public bool Any { get { foreach (int v in Values()) if (v != 0) return true; return false; } }

        /// <summary>
        /// A kingdom's battle policies on a given land, or null when it holds none.
        /// </summary>
        public static PolicyMods For(World w, int player, byte land) {
            // A null world or an out-of-range player gives null, which is the same result as a
            // kingdom with no battle policies.
            if (w == null || player < 0 || player >= w.Players.Count) return null;
            // Asks the world for this player's value of each policy in turn.
            int V(int id) => w.PolicyValue(player, id);
            var m = new PolicyMods {
                Land = land,
                GuardianAura = V(Policies.GuardianAura), Warhorn = V(Policies.Warhorn),
                ArmorMastery = V(Policies.ArmorMastery), WeaponMastery = V(Policies.WeaponMastery),
                PrimordialStrength = V(Policies.PrimordialStrength), Beastbane = V(Policies.Beastbane),
                SiegeExpert = V(Policies.SiegeExpert),
                PerpetualCycle = V(Policies.PerpetualCycle), MightyPower = V(Policies.MightyPower),
                DevastatingMove = V(Policies.DevastatingMove),
                SiegeAndConquer = V(Policies.SiegeAndConquer), FortressChain = V(Policies.FortressChain),
                BarbarianMastery = V(Policies.BarbarianMastery), KnightMastery = V(Policies.KnightMastery),
                RangerMastery = V(Policies.RangerMastery), RiderMastery = V(Policies.RiderMastery),
                RainDrill = V(Policies.RainDrill), MudRiders = V(Policies.MudRiders),
                SwiftFeet = V(Policies.SwiftFeet),
                MastersOfTheCraft = V(Policies.MastersOfTheCraft), KnowThyEnemy = V(Policies.KnowThyEnemy),
                ArcaneWards = V(Policies.ArcaneWards), WardensOfTheWild = V(Policies.WardensOfTheWild),
                LegendsInTheMaking = V(Policies.LegendsInTheMaking), CaptainsOath = V(Policies.CaptainsOath),
                WallGarrison = V(Policies.WallGarrison), SteadfastSteeds = V(Policies.SteadfastSteeds)
            };
            // TopLevel is looked up only while Mighty Power is held. MightyPower is then already
            // non-zero, so setting TopLevel never changes what Any decides.
            if (m.MightyPower > 0) m.TopLevel = w.MaxUnitLevel(player);
            // Callers get null instead of a record whose values are all zero.
            return m.Any ? m : null;
        }

        /// <summary>
        /// A presence flag, then the land and every value.
        /// </summary>
        public static void Write(BinaryWriter w, PolicyMods m) {
            // The flag is written even for a null record, so Read always finds a bool first.
            w.Write(m != null);
            if (m == null) return;
            w.Write(m.Land);
            // Land goes as one byte, followed by the value array in Values order.
            World.IntArray(w, m.Values());
        }

        /// <summary>
        /// Mirrors Write: a false flag means there is no record. If ReadIntArray gives null, an
        /// empty array is used instead, which From turns into all-zero values.
        /// </summary>
        public static PolicyMods Read(BinaryReader r) {
            if (!r.ReadBoolean()) return null;
            return From(r.ReadByte(), World.ReadIntArray(r) ?? new int[0]);
        }

        /// <summary>An int hash of the land and every value.</summary>
        public int Hash() {
            // Starts at 17 plus Land and folds each value as h * 31 + v, in Values order, so the
            // same numbers in another order give a different hash. For example, Land 1 gives 18,
            // and then GuardianAura 20 gives 578. Overflow wraps under C#'s default unchecked
            // arithmetic.
            int h = 17 + Land;
            foreach (int v in Values()) h = h * 31 + v;
            return h;
        }
    }

    /// <summary>One portrait a player owns.</summary>
    public sealed class PortraitRecord {
        public int Id;
        /// <summary>
        /// Repair and Exchange spend these. Exchange adds one when this portrait is its target.
        /// </summary>
        public int Fragments;
        public int Tier;      // 0 is Damaged; 8 is the top tier, Chosen
        public int Redraws;   // redraws spent past the first repair
        public int Pity;      // redraws since the last step up
        /// <summary>
        /// Any tier above Damaged counts as repaired. Repair's first call from tier 0 always lands
        /// on tier 1 or higher.
        /// </summary>
        public bool Repaired { get { return Tier > 0; } }
        /// <summary>
        /// Starts as an empty array, not null.
        /// </summary>
        public int[] Expertise = new int[0];
    }

    /// <summary>
    /// Portraits, fragments and their redraws.
    /// </summary>
    public static class Portraits {
        /// <summary>
        /// The Chosen tier. Repair refuses at or above it, and RollTier, UpChance and GuaranteedIn
        /// treat it as the end.
        /// </summary>
        public const int MaxTier = 8;

        // Fragments a repair costs, by current tier.
        public static readonly int[] Cost = { 3, 3, 3, 3, 5, 5, 7, 7, 9 };

        /// <summary>
        /// Redraws at each tier after which the next one is sure to step up; before that a
        /// streak without a step raises the chance of one.
        /// </summary>
        public static readonly int[] PityAt = { 1, 4, 8, 12, 20, 25, 35 };

        /// <summary>The name of each tier: damaged (0), then 7 through 1, then Chosen (8).</summary>
        public static readonly string[] TierName = {
            "Damaged", "Tier 7", "Tier 6", "Tier 5", "Tier 4", "Tier 3", "Tier 2", "Tier 1", "Chosen"
        };

        /// <summary>The colour each tier is shown in.</summary>
        public static readonly string[] TierColour = {
            "#B6A591", "#B6A591", "#89DB93", "#75CCDE", "#E585C0", "#F39F45", "#F1CB5C", "#F66B6B", "#F66B6B"
        };

        /// <summary>
        /// Adds up the current tier's weights as a running total and returns the first tier whose
        /// total passes roll. From tier 0, roll 5 gives tier 6 (the totals are 5, then 15), roll
        /// 24999 gives tier 2, and roll 30000 gives tier 1. The tables above tier 0 add up to less
        /// than 100000 (tier 1's to 80585), and a roll past the total returns the tier unchanged,
        /// which means no step.
        /// </summary>
        public static int RollTier(int tier, int roll) {
            // A tier with no table, such as Chosen, cannot move.
            if (!Weights.TryGetValue(tier, out var w)) return tier;
            int acc = 0;
            foreach (var (t, weight) in w) { acc += weight; if (roll < acc) return t; }
            // Reached only when roll is at or past a table's total. From Damaged this still
            // repairs to tier 1.
            return tier == 0 ? 1 : tier;
        }

        /// <summary>
        /// Spend the fragments a repair costs and draw the next tier. A null return is done; a
        /// return is the reason it was refused, and nothing was spent.
        /// </summary>
        public static string Repair(PortraitRecord p, Func<int, int> random) {
            // Both refusals happen before anything changes, so a refused call spends nothing.
            if (p.Tier >= MaxTier) return "already Chosen";
            int need = Cost[p.Tier];
            if (p.Fragments < need) return "needs " + need + " fragments";
            p.Fragments -= need;
            // The first repair from Damaged draws from tier 0's table, which never returns 0. It
            // sets Pity to 0 and does not count toward Redraws.
            if (p.Tier == 0) { p.Tier = RollTier(0, random(100000)); p.Pity = 0; return null; }
            // Every later repair is a redraw and is counted, whether or not it steps up.
            p.Redraws++;
            int rolled = RollTier(p.Tier, random(100000));
            // Hard pity: a miss on the redraw that brings Pity to the tier's PityAt becomes a step
            // of exactly one tier, and GuaranteedIn counts down to this redraw. Tier 1's PityAt is
            // 1, so every redraw there reaches at least tier 2. Soft pity: when Pity is above 0, a
            // second random draw below Pity * 100000 / (PityAt * 2) also forces one step. At tier
            // 4 (PityAt 12) with Pity 6, that limit is 25000, a 25% chance. So random is called
            // once or twice per redraw.
            if (rolled <= p.Tier && p.Pity + 1 >= PityAt[p.Tier - 1]) rolled = p.Tier + 1;
            else if (rolled <= p.Tier && p.Pity > 0
                && random(100000) < p.Pity * 100000 / (PityAt[p.Tier - 1] * 2)) rolled = p.Tier + 1;
            // Any step up resets Pity, whether it came from the roll or from pity. A miss adds one
            // to Pity.
            if (rolled > p.Tier) { p.Tier = rolled; p.Pity = 0; }
            else p.Pity++;
            return null;
        }

        /// <summary>
        /// The bonus a portrait adds at each tier: nothing up to 1, then 5 a tier, 35 at Chosen.
        /// </summary>
        public static int StatBonus(int tier) => tier <= 1 ? 0 : Math.Min(tier, MaxTier) * 5 - 5;

        /// <summary>
        /// The slots a tier opens: 2 below 6, 3 at 6 and 7, 4 at Chosen.
        /// </summary>
        public static int ExpertiseSlots(int tier) => tier >= MaxTier ? 4 : tier >= 6 ? 3 : 2;

        /// <summary>
        /// The chance out of 100000 that one redraw steps a portrait up: all of it from Damaged,
        /// none at Chosen.
        /// </summary>
        public static int UpChance(int tier) {
            // A portrait at Damaged always steps up, because a first repair cannot stay at 0.
            if (tier == 0) return 100000;
            if (!Weights.TryGetValue(tier, out var w)) return 0;
            int acc = 0;
            // Every entry in a table is above its tier, so the result is the table's total: 80585
            // at tier 1, 29170 at tier 2 and 1000 at tier 7. Pity is not counted.
            foreach (var (t, weight) in w) if (t > tier) acc += weight;
            return acc;
        }

        /// <summary>The redraws left until pity steps a portrait up; 0 for Damaged and Chosen.</summary>
        public static int GuaranteedIn(PortraitRecord p) =>
            p.Tier <= 0 || p.Tier >= MaxTier ? 0 : Math.Max(1, PityAt[p.Tier - 1] - p.Pity);

        /// <summary>
        /// The draw weights out of 100000, by current tier: each entry a tier and its weight.
        /// </summary>
        static readonly Dictionary<int, (int, int)[]> Weights = new() {
            [0] = new (int, int)[] { (7, 5), (6, 10), (5, 20), (4, 45), (3, 920), (2, 24000), (1, 75000) },
            [1] = new (int, int)[] { (8, 5), (7, 10), (6, 20), (5, 50), (4, 500), (3, 10000), (2, 70000) },
            [2] = new (int, int)[] { (8, 10), (7, 20), (6, 40), (5, 100), (4, 5000), (3, 24000) },
            [3] = new (int, int)[] { (8, 15), (7, 40), (6, 80), (5, 2000), (4, 10000) },
            [4] = new (int, int)[] { (8, 30), (7, 100), (6, 400), (5, 6000) },
            [5] = new (int, int)[] { (8, 50), (7, 400), (6, 4000) },
            [6] = new (int, int)[] { (8, 150), (7, 2000) },
            [7] = new (int, int)[] { (8, 1000) }
        };

        /// <summary>
        /// A muster: one draw from the regular pool.
        /// </summary>
        public static (int Id, int Fragments) Muster(Func<int, int> random) {
            // Inside this class the method's own name hides the Muster type, so the type needs its
            // full name. The draw's first element is dropped, and only the id and the fragment
            // count are returned.
            var (_, Id, Fragments) = Ixtera.Sim.Muster.Draw(Ixtera.Sim.Muster.HeroBanner, random, false);
            return (Id, Fragments);
        }

        /// <summary>
        /// Summon Hero, an exchange: three fragments of heroes of the target's class for one
        /// fragment of the target. Null on success, the reason on refusal.
        /// </summary>
        public static string Exchange(IDictionary<int, PortraitRecord> owned, int[] from, int to) {
            // The target must be a known portrait, and its Class decides which fragments may be
            // paid.
            var target = HeroKit.GetPortrait(to);
            if (target == null) return "no such hero";
            // Exactly three ids are needed, and repeats are allowed: the same id three times means
            // three fragments of that one hero.
            if (from == null || from.Length != 3) return "takes 3 fragments";
            // Counts fragments per id so the ownership check can compare totals. For example, {4,
            // 4, 9} needs two fragments of hero 4 and one of hero 9.
            var held = new Dictionary<int, int>();
            foreach (int id in from) {
                var p = HeroKit.GetPortrait(id);
                if (p == null || p.Class != target.Class) return "fragments must be of the same class";
                held[id] = held.TryGetValue(id, out var k) ? k + 1 : 1;
            }
            // All checks finish before anything is spent, so a refusal leaves owned unchanged.
            foreach (var kv in held)
                if (!owned.TryGetValue(kv.Key, out var p) || p.Fragments < kv.Value) return "not enough fragments";
            // Indexing cannot miss here, because the loop above found each key in owned.
            foreach (var kv in held) owned[kv.Key].Fragments -= kv.Value;
            // A target the player does not own gets a new record at tier 0 (Damaged) with 0
            // fragments, which the next line raises to 1.
            if (!owned.TryGetValue(to, out var made)) owned[to] = made = new PortraitRecord { Id = to };
            made.Fragments++;
            return null;
        }
    }

    /// <summary>
    /// One game mode's record for one player.
    /// </summary>
    public sealed class ModeRecord {
        public int Played;
        public int Wins;
        public int Top3;
        public int Best;
    }

    /// <summary>
    /// One Exclusive Weapon a kingdom owns, its draw state and its rolled effects.
    /// </summary>
    public sealed class ExclusiveRecord {
        /// <summary>
        /// Has the same id, fragment, tier, redraw and pity fields as PortraitRecord.
        /// </summary>
        public int Id;
        public int Fragments;
        public int Tier;
        public int Redraws;
        public int Pity;
        /// <summary>
        /// Starts as an empty array, not null.
        /// </summary>
        public int[] Effects = new int[0];
    }
}
