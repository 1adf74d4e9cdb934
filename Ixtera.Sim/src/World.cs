using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    /// <summary>
    /// One match: a world of realms, their buildings, armies and battles, run in real time.
    /// </summary>
    public sealed partial class World
    {
        // Building types.
        public const int Hall = 1, House = 2, Farm = 3, LumberCamp = 4, Quarry = 5;
        public const int Barracks = 6, Market = 7, Shrine = 8, Walls = 9, GreatWork = 10;
        public const int School = 11, IronMine = 12, Cathedral = 13, University = 14;
        public const int Harbour = 15, GoldMine = 16, GrandLibrary = 17, OilWell = 18;
        public const int Factory = 19, Apartment = 20, ResearchLab = 21, Railway = 22, CrystalMine = 23;
        public const int Habitat = 24;
        public const int ColonyShip = 25, CastleWall = 26, CastleGate = 27, Blacksmith = 28, DrillGround = 29;
        public const int Barn = 30, Altar = 31;
        public const int CharcoalKiln = 32, Smelter = 33, LivestockFarm = 34;
        public const int Scriptorium = 35;
        public const int WarAcademy = 36;
        public const int SawMill = 40, IronQuarry = 41, SteelWorks = 42;

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        /// <summary>
        /// Level arrays here may be shorter than the building's depth. PadDefs stretches them
        /// afterwards, so a short array such as Rate = new[] { 6 } means the same rate at every
        /// level.
        /// </summary>
        public static readonly BuildingDef[] BuildingDefs =
        {
            new BuildingDef { Id = Hall,      Name = "Village Hall",  Era = 0, HousingShare = true,
                Small = "Lobby", Large = "Great Hall", Role = Mech.MarksKind,
                Produces = new[] { Res.Knowledge }, MaxLevel = 20, Cost = new[] { 15, 12 }, BuildS = 10 },
            new BuildingDef { Id = House,     Name = "House",          Era = 0, Basic = true, Small = "Cottage",  Large = "Townhouse", Role = Mech.HousingKind, HousingShare = true, MaxCount = 20, Cost = new[] { 0, 8 }, BuildS = 30 },
            new BuildingDef { Id = Farm,      Name = "Farm",           Era = 0, Basic = true, Small = "Croft",    Large = "Farm", Produces = new[] { Res.Food },     Workers = new[] { 1 }, Rate = new[] { 8 }, Capacity = 8, MaxCount = 20, Cost = new[] { 0, 12 }, BuildS = 45 },
            new BuildingDef { Id = LumberCamp,Name = "Lumber Camp",    Era = 0, Basic = true, Small = "Clearing", Large = "Sawmill", Produces = new[] { Res.Timber },   Workers = new[] { 1 }, Rate = new[] { 6 }, Capacity = 8, MaxCount = 20, Land = Land.Forest,   Cost = new[] { 0, 12 }, BuildS = 25 },
            new BuildingDef { Id = Quarry,    Name = "Quarry",         Era = 0, Basic = true, Small = "Pit",      Large = "Stoneyard", Produces = new[] { Res.Stone },    Workers = new[] { 1 }, Rate = new[] { 6 }, Capacity = 8, MaxCount = 20, Land = Land.Mountain, Cost = new[] { 0, 12 }, BuildS = 30 },
            new BuildingDef { Id = Barracks,  Name = "Barracks",       Era = 0, Basic = true, Small = "Guardhouse", Large = "Barracks", Role = Mech.ProductionKind,
                Cost = new[] { 0, 25, 0, 0, 15 }, BuildS = 90 },
            new BuildingDef { Id = Market,    Name = "Market",         Era = 0, Basic = true, Small = "Stall",    Large = "Market Square", Role = Mech.TradeKind,
                Cost = new[] { 0, 30, 0, 0, 15 }, BuildS = 120 },
            new BuildingDef { Id = Shrine,    Name = "Shrine",         Era = 0, Basic = true, Small = "Roadside Shrine", Large = "Shrine", Role = Mech.ShrineKind, MaxCount = 1,
                Cost = new[] { 0, 40, 0, 0, 0, 15 }, BuildS = 180 },
            new BuildingDef { Id = Walls,     Name = "Walls",          Era = 0, Role = Mech.WallsKind, Cost = new[] { 10, 30 }, BuildS = 300 },
            new BuildingDef { Id = GreatWork, Name = "Great Work",     Era = 0, Great = true, Role = Mech.MarksKind, Produces = new[] { Res.Faith },
                Cost = new[] { 300, 300 }, BuildS = 600 },

            new BuildingDef { Id = School,    Name = "School",         Era = 0, Small = "Schoolroom", Large = "School", Special = true, Role = Mech.LongRunKind, Produces = new[] { Res.Knowledge }, AlsoMakes = TableFor(School),            AlsoUses = new (int Thing, int[] Rate)[] { (Res.Tools, Ramp(0, 2, 2, 2))},                                             Workers = Ramp(0, 2, 2, 3), Rate = Each(0), Housing = Ramp(0, 15, 15, 15, 15, 15, 16), Capacity = 0, Happiness = Ramp(4, 0), UseRate = Each(0), MaxCount = 2, Land = Land.Town, MaxLevel = 100, Cost = new[] { 30, 20, 20 }, BuildS = 120 },
            new BuildingDef { Id = IronMine,  Name = "Iron Quarry",    Era = 0 + 2, Small = "Iron Pit",  Large = "Iron Quarry", From = Quarry, Land = Land.IronVein, Produces = new[] { Res.Iron },   Workers = new[] { 1 }, Rate = new[] { 6 }, Capacity = 8, MaxCount = 16, Cost = new[] { 8, 28, 0 }, BuildS = 60 },
            new BuildingDef { Id = Cathedral, Name = "Cathedral",      Era = 0 + 2, Special = true, Role = Mech.ProductionKind, Produces = new[] { Res.Faith }, Workers = new[] { 0, 0, 6, 12 }, Rate = new[] { 0, 0, 2, 4 }, Housing = new[] { 0, 0, 0, 15 }, Capacity = 4, Happiness = Ramp(0, 4, 0), MaxCount = 2, Land = Land.Town, MaxLevel = 100, Cost = new[] { 80, 60, 0 }, BuildS = 300 },
            new BuildingDef { Id = University,Name = "University",     Era = 0 + 2, MaxCount = 2, Role = Mech.LongRunKind, Produces = new[] { Res.Knowledge }, AlsoMakes = TableFor(University), AlsoUses = new [] { (Res.Tools, new[] { 0, 5, 5, 5, 10 }) }, Workers = Ramp(0, 3, 3, 4, 4, 5), Rate = new[] { 0, 2, 2, 3, 3, 3 }, Housing = Ramp(0, 15, 15, 15, 15, 15, 16), Capacity = 15, Happiness = Ramp(5, 0), UseRate = new[] { 0, 1, 1, 1, 1, 2 }, Land = Land.Town, MaxLevel = 100, Cost = new[] { 60, 60, 60 }, BuildS = 200 },
            new BuildingDef { Id = Harbour,   Name = "Harbour",        Era = 0 + 2, Role = Mech.TransitKind, Coast = true, Cost = new[] { 0, 40, 50 }, BuildS = 240 },

            new BuildingDef { Id = GoldMine,  Name = "Gold Mine",      Era = 1, Role = Mech.ExtractionKind, Produces = new[] { Res.Gold }, Workers = new[] { 1, 2, 3 }, Rate = new[] { 4, 7, 11 }, Capacity = 8, MaxCount = 4, Cost = new[] { 20, 40, 60, 0, 20 }, BuildS = 90 },
            new BuildingDef { Id = GrandLibrary,Name = "Grand Library", Era = 1, Great = true, Role = Mech.LongRunKind, Produces = new[] { Res.Knowledge }, AlsoMakes = TableFor(GrandLibrary),   AlsoUses = new [] { (Res.Tools, new[] { 0, 10, 10, 10, 20, 20, 20 }), (Res.Faith, new[] { 0, 8, 8, 8, 15, 15, 15 }) }, Workers = new[] { 0, 6, 6, 8, 8, 10, 12 }, Rate = new[] { 0, 3, 3, 4, 4, 5, 5 }, Capacity = 15, UseRate = new[] { 0, 1, 1, 1, 1, 1, 2 }, Cost = new[] { 300, 500, 400 }, BuildS = 600 },

            new BuildingDef { Id = OilWell,   Name = "Oil Well",       Era = 2, Role = Mech.ExtractionKind, Produces = new[] { Res.Oil }, Workers = new[] { 1, 2, 3 }, Rate = new[] { 4, 7, 11 }, Capacity = 8, MaxCount = 6, Cost = new[] { 16, 40, 60, 0, 24 }, BuildS = 90 },
            new BuildingDef { Id = Factory,   Name = "Factory",        Era = 2, Role = Mech.ProductionKind, Workers = new[] { 0, 4, 8, 12 }, Rate = new[] { 0, 5, 10, 18 }, Housing = new[] { 0, 0, 0, 16 }, Produces = new[] { Res.Tools }, MaxLevel = 3, Cost = new[] { 30, 50, 80, 0, 20 }, BuildS = 150 },
            new BuildingDef { Id = Apartment, Name = "Apartment Block",Era = 2, Role = Mech.HousingKind, HousingShare = true, MaxCount = 15, Cost = new[] { 0, 40, 20 }, BuildS = 120 },

            new BuildingDef { Id = ResearchLab,Name = "Research Lab",   Era = 3, Special = true, Role = Mech.LongRunKind, Produces = new[] { Res.Knowledge }, AlsoMakes = TableFor(ResearchLab), AlsoUses = new [] { (Res.Tools, new[] { 0, 5, 8, 11 }) }, Workers = new[] { 0, 2, 4, 6 }, Rate = new[] { 0, 2, 4, 5 }, Housing = new[] { 0, 0, 0, 16 }, Capacity = 10, Happiness = Ramp(4, 0), UseRate = new[] { 0, 0, 0, 1 }, MaxLevel = 3, Cost = new[] { 80, 60, 60, 0, 40 }, BuildS = 240 },
            new BuildingDef { Id = Railway,   Name = "Railway",        Era = 3, Coast = false, Role = Mech.TransitKind, Requires = null, Requires2 = Harbour, Cost = new[] { 0, 400, 250 }, BuildS = 360 },

            new BuildingDef { Id = CrystalMine,Name = "Crystal Mine",   Era = 4, Role = Mech.ExtractionKind, Produces = new[] { Res.Crystal }, Workers = new[] { 1, 2, 3 }, Rate = new[] { 4, 7, 11 }, MaxCount = 4, Land = Land.Mountain, Cost = new[] { 30, 80, 90, 0, 80 }, BuildS = 150 },

            new BuildingDef { Id = Habitat,   Name = "Habitat",        Era = 3, Role = Mech.ExtractionKind, Produces = new[] { Res.Food }, Workers = new[] { 1, 2, 3 }, Rate = new[] { 5, 8, 12 }, Housing = new[] { 0, 6, 9, 12 }, Capacity = 18, Happiness = new[] { 4, 4, 7, 10 }, MaxCount = 3, Land = Land.Island, Cost = new[] { 30, 80, 60, 0, 40 }, BuildS = 180 },
            new BuildingDef { Id = ColonyShip,Name = "Colony Ship",    Era = 3, Produces = new[] { Res.Population }, UseRate = new[] { 8, 0 }, Rate = new[] { 1 }, Cost = new[] { 250, 90, 65, 0, 260, 200 }, BuildS = 540 },

            new BuildingDef { Id = CastleWall,  Name = "Castle Wall",  Era = 0, Role = Mech.WallsKind, OneOnly = true, Cost = new[] { 15, 50, 35, 0, 4, 130 }, BuildS = 600, WallRange = 3 },
            new BuildingDef { Id = CastleGate,  Name = "Castle Gate",  Era = 0, Special = true, Role = Mech.WallsKind, OneOnly = true, Cost = new[] { 0, 60, 0, 0, 5, 70 }, BuildS = 400 },

            new BuildingDef { Id = Blacksmith, Name = "Blacksmith",   Era = 0, Basic = true, Workers = new[] { 1 }, Rate = new[] { 1 }, MaxLevel = 20, BuildS = 120, MaxCount = 1, Special = true, Cost = new[] { 18, 24 }, Role = Mech.ExtractionKind, Produces = new[] { Res.Timber } },
            new BuildingDef { Id = DrillGround, Name = "Village Green", Era = 0, Small = "Common",  Large = "Drill Ground", Role = Mech.ProductionKind, Special = true, Workers = Twenty(n => n <= 4 ? n : 4 + (n - 4) / 5), Rate = Each(0), Capacity = 0, UseRate = Each(0), MaxLevel = 20, BuildS = 120, Cost = new[] { 8, 22 } },
            new BuildingDef { Id = Barn,        Name = "Barn",       Era = 1, Tech = Tech.DomesticAnimals, Role = Mech.FarmTypeKind, Produces = new[] { Res.Food }, Workers = new[] { 1, 2, 3 }, Rate = new[] { 10, 14, 20 }, MaxCount = 5, Cost = new[] { 30, 20 } },
            new BuildingDef { Id = Altar,       Name = "Altar",      Era = 0, Produces = new[] { Res.Faith }, Workers = new[] { 0, 0, 3, 6 }, Rate = new[] { 0, 0, 2, 3 }, Housing = new[] { 0, 0, 0, 10 }, Capacity = 4, MaxLevel = 20, MaxCount = 2, Land = Land.Town, Cost = new[] { 20, 12 } },

            new BuildingDef { Id = CharcoalKiln,Name = "Charcoal Kiln",Era = 0, Tech = Tech.Quarrying, From = LumberCamp, FromReq = Blacksmith, Basic = false, Role = Mech.ExtractionKind, Produces = new[] { Res.Charcoal }, Workers = new[] { 1 }, Rate = new[] { 6 }, Capacity = 8, MaxCount = 16, Cost = new[] { 8, 30 }, BuildS = 30 },
            new BuildingDef { Id = Smelter,    Name = "Smelter",      Era = 0, Tech = Tech.MetalCraft, From = Blacksmith, Basic = false, Small = "Furnace", Large = "Smelter", MaxLevel = 3, Upkeep = new[] { Res.Charcoal }, UpkeepAmount = new[] { 1, 0 }, Produces = new[] { Res.Iron },  Workers = new[] { 0, 2 }, Rate = new[] { 0, 4 }, Capacity = 16, MaxCount = 2, Cost = new[] { 8, 40 }, BuildS = 60 },
            new BuildingDef { Id = LivestockFarm,Name = "Livestock Farm",Era = 0, Tech = Tech.DomesticAnimals, From = Farm, FromReq = Barn, Role = Mech.FarmTypeKind, Produces = new[] { Res.Food }, Workers = new[] { 1 }, Rate = new[] { 16 }, Capacity = 8, MaxCount = 4, Cost = new[] { 30, 30 }, BuildS = 60 },

            new BuildingDef { Id = Scriptorium,Name = "Scriptorium",    Era = 0 + 2, Tech = Tech.Enlightenment, From = School, AlsoMakes = TableFor(Scriptorium), Produces = new[] { Res.Knowledge }, Workers = new[] { 0, 4, 4 }, Rate = new[] { 0, 3, 3 }, Cost = new[] { 20, 10 }, BuildS = 40 },
            new BuildingDef { Id = WarAcademy,Name = "War Academy",   Era = 3, MaxCount = 1, Tech = Tech.Logistics, Cost = new[] { 60, 45, 80 }, BuildS = 180, Special = true, MaxLevel = 3, Requires = Barracks, Requires2 = Harbour },
            // The Clinic heals the wounded between battles.
            new BuildingDef { Id = Clinic,    Name = "Clinic", Era = 3, MaxCount = 1, Tech = Tech.Logistics, Cost = new[] { 65, 40, 75 }, BuildS = 180, Special = true, MaxLevel = 20, Requires = Barracks, Requires2 = Harbour },

            new BuildingDef { Id = IronQuarry,  Name = "Iron Quarry",   Era = 2, Basic = false, UpgradeFromReq = Quarry, Small = "Iron Pit",  Large = "Iron Quarry", From = Quarry, Land = Land.IronVein, Requires = null,
                                 Produces = new[] { Res.Iron }, Workers = new[] { 1 }, Rate = new[] { 6 }, Capacity = 8, MaxCount = 16,
                                 Cost = new[] { 8, 28, 0 }, BuildS = 60 },
            new BuildingDef { Id = SawMill,    Name = "Saw Mill",     Era = 0, Small = "Timber yard", Large = "Saw Mill", Role = Mech.ExtractionKind,
                                 Land = Land.Forest, Produces = new[] { Res.Timber }, Workers = new[] { 1 }, Rate = new[] { 6 }, Capacity = 8, MaxCount = 20,
                                 Cost = new[] { 0, 12 }, BuildS = 30 },
            new BuildingDef { Id = SteelWorks,  Name = "Steel Works",  Era = 4, Basic = false, Small = "Steel forge", Large = "Steel Works",
                                 From = Quarry, FromReq = Blacksmith, Requires = null, Role = Mech.ExtractionKind,
                                 Produces = new[] { Res.Iron }, Workers = new[] { 1 }, Rate = new[] { 6 }, Capacity = 8, MaxCount = 16,
                                 Cost = new[] { 0, 10 }, BuildS = 27 },
        };

        // The catalogue is padded once, after the table exists.
        private static readonly bool defsPadded = PadDefs();

        public static readonly string[] Stage = { "Settlement", "Village", "Large village", "Town", "City", "Metropolis" };

        // What the Village Hall gives, by its level.
        public static readonly int[] HallHousing = Ramp( 10, 15, 20, 40, 50 );
        public static readonly int[] HallStorage = Ramp( 1000, 2000, 4000, 8000, 12000, 16000, 20000, 25000, 30000, 35000 );
        public static readonly int[] HallBuilders = { 1, 1, 2, 3, 4 };
        public static readonly int[] HallPopulation = { 0, 0, 40, 150, 250, 350, 450, 550, 650, 750 };

        // What each Village Hall level costs (none for level 0).
        public static readonly int[][] HallCost = new[] {
            null,
            new[] { 0, 350 }, new[] { 650, 150 }, new[] { 750, 450 }, new[] { 900, 900 }, new[] { 500, 2500 },
            new[] { 3200, 400 }, new[] { 2500, 1000 }, new[] { 3000, 1800 }, new[] { 3500, 900 }, new[] { 3250, 5000 },
            new[] { 17500, 3000 }, new[] { 6000, 3700 }, new[] { 6750, 11500 }, new[] { 21000, 15000 }, new[] { 12750, 22500 },
            new[] { 24400, 16600 }, new[] { 27000, 30000 }, new[] { 28800, 35700 }, new[] { 28100, 57000 }, new[] { 30000, 30000 },
        };

        // How long each Village Hall level takes to build, in seconds.
        public static readonly int[] HallBuildS = { 0, 10, 80, 87, 147, 255, 329, 767, 946, 1580, 1025, 1618, 5050, 1355, 2620, 2555, 2450, 5535, 6400, 4780, 5000 };

        // Other buildings' level costs, in thousandths of the base cost, and their times.
        private static readonly int[] LevelCost = { 0, 50, 100, 200, 300, 450, 625, 875, 1250, 1750, 2500 };
        private static readonly int[] LevelTime = { 0, 100, 800, 870, 1470, 2550, 3290, 7670, 9460, 15800, 10250 };
#endif

        // What a recruit costs from the Barracks: food and coin.
        public const int RecruitFood = 15;
        public const int RecruitGold = 8;

        // How long one recruit takes to train, and the kinds recruited when nothing else is unlocked.
        public const int RecruitMs = 3000;
#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly int[] RecruitKinds = { ExclusiveTable.Guardsman, ExclusiveTable.PurpleSpearman };
#endif

        public const int SoldierFood = 500, SoldierGold = 200;

        public const int VillagerFood = 1000;

        public Building[] Buildings;       // one per map cell
        public const int BarracksTop = 20;

        // Cells each player owns, cached.
        private Dictionary<int, List<int>> ownedCache;

        public const int TickMs = 100;
        public const int VisionLand = 4;
        public const int VisionArmy = 6;
        public const int VisionCapital = 8;
        public const int StartReach = 1;  // claimed plots around the start

        public readonly WorldMap Map;
        public readonly int[] Owner;           // the ruler of each cell, or -1
        public long TimeMs;
        public int Watcher;

        private uint rng;
        private int ownerSeen;
        private int fogSeen;
        private int buildingSeen;
        private int[] gScore;
        private int[] cameFrom;
        private int[] stampOf;
        private int stamp;

        // Who is in the world and what they hold.
        public readonly List<WorldPlayer> Players = new List<WorldPlayer>();
        public readonly List<WorldArmy> Armies = new List<WorldArmy>();
        public readonly List<Realm> Realms = new List<Realm>();     // by player; null for one without a realm
        public readonly List<WorldBattle> Battles = new List<WorldBattle>();
        public readonly List<ThreatCamp> Camps = new List<ThreatCamp>();
        public readonly List<WeatherFront> Fronts = new List<WeatherFront>();
        public readonly List<WallRing> Rings = new List<WallRing>();
        public readonly List<TradeOrder> Orders = new List<TradeOrder>();
        public readonly List<Transit> Transits = new List<Transit>();
        public readonly List<int> Decrees = new List<int>();
        public readonly List<int> FallenCapitals = new List<int>();
        public readonly List<(int, int, long)> Masons = new List<(int, int, long)>();   // (wall edge key, owner, when mended)
        public readonly Dictionary<int, List<PawnDef>> StoryGarrisons = new Dictionary<int, List<PawnDef>>();
        public readonly Dictionary<string, int> StoryPlaces = new Dictionary<string, int>();
        public ZoneTable FormationZones = new ZoneTable();

        // What happened, for the players to be told.
        public readonly List<BattleReport> Reports = new List<BattleReport>();
        public readonly List<XpGain> XpGains = new List<XpGain>();
        public readonly List<(int Player, int Cell, int Count)> Migrations = new List<(int, int, int)>();   // cell -1: drawn by happiness
        // Cells whose building, camp, fog (for the watcher) or ruler changed.
        public readonly List<int> BuildingChanges = new List<int>(), CampChanges = new List<int>(), FogChanges = new List<int>(), OwnerChanges = new List<int>();

        // The world's settings, saved with it.
        public int StepMs = 5000;                                  // a march step on open ground
        public int CapitalTruceMs = 30 * 60 * 1000;                // a new capital's truce
        public int TowerId = 7001, TowerLevel = 1, CityGuard;      // every capital's tower, and the guard all capitals have
        public bool PvE = true;                                    // nobody attacks a player's land
        public bool Threats = true, WeatherOn = true;
        public int ThreatFirstMs = 60 * 60 * 1000, ThreatEveryMs = 60 * 60 * 1000, MaxCamps = 2;
        public int FirstRaidMs = 5 * 60 * 1000, RaidEveryMs = 5 * 60 * 1000;
        public int WindDir, WindSpeed;                             // tenths of a degree; tiles a second (SetWind)

        private int nextArmyId = 1, nextBattleId = 1, nextCampId = 1, nextFrontId = 1, nextTradeId = 1;   // 0 means none
        private long nextEconomyMs, policyClockMs;
        private int ringsReadySeen;
        private int wilds = -1;                                    // the outlaws' player, once there is one
        private uint weatherRng;
        private int windX, windY, windDirTarget, windSpeedTarget;
        private readonly List<int> buildingCells = new List<int>();
        private readonly List<int> around = new List<int>();       // a shared buffer for Map.Around
        private readonly Dictionary<int, int> campsBeaten = new Dictionary<int, int>();
        private readonly Dictionary<int, long> nextThreatMs = new Dictionary<int, long>(), lastRaidMs = new Dictionary<int, long>();
        private readonly Dictionary<long, (WallRing, int)> wallEdges = new Dictionary<long, (WallRing, int)>();   // cell * 6 + side -> (ring, edge)

        /// <summary>A world on a map, with nobody in it yet; the seed starts its random streams.</summary>
        public World(WorldMap map, uint seed)
        {
            Map = map;
            Owner = new int[map.Count];
            for (int i = 0; i < Owner.Length; i++) Owner[i] = -1;
            // A zero state would keep xorshift at zero.
            rng = seed == 0 ? 1 : seed;
            weatherRng = rng;
        }

        /// <summary>A new player, with no land yet: they see nothing until they hold something.</summary>
        public WorldPlayer AddPlayer(string name, bool bot)
        {
            var p = new WorldPlayer { Id = Players.Count, Name = name, Bot = bot, Seeing = new short[Map.Count], Seen = new byte[Map.Count] };
            Players.Add(p);
            return p;
        }

        /// <summary>The world's own draw, 0 to n - 1, from the seeded stream (xorshift 13, 17, 5).</summary>
        private int Rand(int n)
        {
            rng ^= rng << 13;
            rng ^= rng >> 17;
            rng ^= rng << 5;
            return (int)(rng % (uint)Math.Max(1, n));
        }

        /// <summary>The middle cell of the map.</summary>
        public int Centre => Map.Height / 2 * Map.Width + Map.Width / 2;

        /// <summary>
        /// One step of the world, TickMs long. The clock moves first and every part runs at the
        /// new time: each realm's works, queues and (each second) economy, the policy clock and
        /// the decrees, the scouts, the threats (which start the tick's list of camp changes, so
        /// they come before anything that frees a camp), the bots, the walls, the marches and
        /// what they arrive at, the battles, the healing of armies at rest, the traders and the
        /// weather.
        /// </summary>
        public void Tick()
        {
            TimeMs += TickMs;
            // The changed cells shown to the readers after the last tick go; those since (from
            // commands or the view) stay, with this tick's, until after the next.
            BuildingChanges.RemoveRange(0, Math.Min(buildingSeen, BuildingChanges.Count));
            OwnerChanges.RemoveRange(0, Math.Min(ownerSeen, OwnerChanges.Count));
            FogChanges.RemoveRange(0, Math.Min(fogSeen, FogChanges.Count));
            bool economy = TimeMs >= nextEconomyMs;
            if (economy) nextEconomyMs = TimeMs + EconomyMs;
            for (int i = 0; i < Realms.Count; i++)
            {
                Realm r = Realms[i];
                if (r == null) continue;
                TickBuildQueue(i, r);
                TickHall(i, r);
                Research(i, r);
                TickTraining(i, r);
                TickHeal(i, r);
                TickDrill(i, r);
                TickHeroes(i, r);
                TickHire(i, r);
                TickUnlock(r);
                TickStudy(r);
                TickRepairs(r);
                TickForge(i, r);
                TickForgeJobs(i, r);
                TickSmith(i, r);
                TickJobs(i, r);
                TickBreed(i, r);
                TickPolicies(i, r);
                if (economy) TickEconomy(i, r);
                Migrate(i, r);
                TickRescue(i, r);
            }
            if (TimeMs - policyClockMs >= PolicyClockMs)
            {
                policyClockMs = TimeMs;
                for (int i = 0; i < Realms.Count; i++) if (Realms[i] != null) PolicyClock(i, Realms[i]);
            }
            TickDecrees();
            TickScouts();
            TickThreats();
            for (int i = 0; i < Players.Count; i++)
            {
                WorldPlayer p = Players[i];
                if (!p.Bot) continue;
                Muster(p);
                if (TimeMs >= p.NextThinkMs) BotThink(p);
            }
            TickBotDrill();
            TickRings();
            TickMasons();
            MarchArmies();
            TickBattles();
            TickHealing();
            TickTrade();
            TickWeather();
            buildingSeen = BuildingChanges.Count; ownerSeen = OwnerChanges.Count; fogSeen = FogChanges.Count;
        }

        /// <summary>
        /// Carries out one player's command: null when it is done, else why it isn't. Only the
        /// join request may come from the next seat, which it fills. A is mostly the troop, the
        /// cell, the slot or the index in a queue; B and C what is asked of it; S a list or a name.
        /// The paid flag of a reset (C) and an account weapon's tier and effects are set by the
        /// server, which takes the Coins and knows the account.
        /// </summary>
        public string Apply(Command c)
        {
            int p = c.Player;
            if (p < 0 || p > Players.Count || p == Players.Count && c.Kind != CommandKind.Join) return "no such player";
            switch (c.Kind)
            {
                case CommandKind.Join: return JoinWorld(p, c.S, c.A, c.B);
                case CommandKind.March: return March(p, c.A, c.B);
                case CommandKind.Build: return Build(p, c.A, c.B);
                case CommandKind.Upgrade: return Upgrade(p, c.A);
                case CommandKind.Demolish: return Demolish(p, c.A);
                case CommandKind.Tax: return SetTax(p, c.A);
                case CommandKind.Recruit: return Recruit(p, c.A, c.B, c.C);
                case CommandKind.Hire: return HireHero(p, c.A, c.C, c.S);
                case CommandKind.Zone: return SetZone(p, c.A, c.B);
                // S is the chapter's act: "spawn:NAME", "lord:NAME" or "gift:RESOURCE:AMOUNT".
                case CommandKind.Story: return StoryStep(p, c.S);
                case CommandKind.Research: return StartResearch(p, c.A);
                case CommandKind.Advance: return Advance(p);
                // A is a Blacksmith slot (pieces of its blueprint, C the gem) or a kind of gear.
                case CommandKind.Forge:
                    return c.A >= 0 && c.A < SmithSlotLevels.Length ? ForgePiece(p, c.A, c.B, c.C) : Forge(p, c.A, c.B);
                // S names the place: Weapon 1 or 2 ("w1", "w2"), the second or third weapon ("2", "3").
                case CommandKind.Equip:
                    switch (c.S)
                    {
                        case "w1": return EquipGear(p, c.A, c.B, 1, c.C);
                        case "w2": return EquipGear(p, c.A, c.B, 2, c.C);
                        case "2": return EquipSecond(p, c.A, c.B, c.C);
                        case "3": return EquipThird(p, c.A, c.B, c.C);
                        default: return Equip(p, c.A, c.B, c.C);
                    }
                case CommandKind.Formation: return SetFormation(p, c.A, c.B, c.S);
                case CommandKind.Priority: return SetPriority(p, c.A, c.S);
                case CommandKind.MoveUnit: return MoveUnit(p, c.A, c.B, c.C);
                case CommandKind.Saddle: return Saddle(p, c.A, c.B, c.C != 0, int.TryParse(c.S, out int q) ? q : -1);
                case CommandKind.Hero: return SetHero(p, c.A, c.B, c.C, c.S);
                case CommandKind.Exclusive: return SetExclusive(p, c.A, c.B, c.C, c.S);
                case CommandKind.Recast: return RecastExclusive(p, c.A, c.B);
                case CommandKind.Smelt: return SmeltExclusive(p, c.A, c.C, c.S);
                case CommandKind.Policy: return PolicyCommand(p, c.A, c.B, c.C);
                case CommandKind.FreeLevel: return FreeLevelUp(p, c.A, c.B, c.C);
                case CommandKind.UpgradeDoor: return UpgradeDoor(p);
                // A packs the good sold and the good asked for; S is "scope,life".
                case CommandKind.TradePost:
                {
                    string[] f = (c.S ?? "").Split(',');
                    int scope = f.Length > 0 && int.TryParse(f[0], out int s0) ? s0 : 0;
                    int life = f.Length > 1 && int.TryParse(f[1], out int s1) ? s1 : 2;
                    return PostOrder(p, c.A / TradePack, c.B, c.A % TradePack, c.C, scope, life);
                }
                case CommandKind.TradeCancel: return CancelOrder(p, c.A);
                case CommandKind.TradeBuy: return BuyOrder(p, c.A, c.B);
                case CommandKind.TradeGift: return Gift(p, c.A, c.B, c.C);
                case CommandKind.NatureTrade: return NatureExchange(p, c.A, c.B, c.C);
                case CommandKind.Blueprint: return StudyBlueprint(p, c.A);
                case CommandKind.Repair: return Repair(p, c.A, c.B);
                case CommandKind.Scout: return SendScout(p, c.A);
                case CommandKind.WallRing: return BuildRing(p, c.A, c.B, c.S);
                case CommandKind.WallRingUp: return UpgradeRing(p);
                case CommandKind.WallRingMend: return MendRing(p);
                case CommandKind.Captain: return SetCaptain(p, c.A, c.B);
                case CommandKind.Revive: return Revive(p, c.A);
                case CommandKind.TrainHero: return TrainHero(p, c.A);
                case CommandKind.Restart: return RestartPlayer(p, c.A);
                case CommandKind.Carrier: return SetCarrier(p, c.A, c.B);
                case CommandKind.FarmChoice: return ChooseFarm(p, c.A, c.B);
                // A Books; B the troop (C its unit, -1 all of it), or no troop for the research.
                case CommandKind.ReadBooks: return c.B != 0 ? ReadBooksTo(p, c.B, c.C, c.A) : ReadBooks(p, c.A);
                case CommandKind.UseScroll: return UseScroll(p, c.A, c.B, c.C);
                case CommandKind.Level: return SetLevel(p, c.A);
                case CommandKind.UnlockJob: return UnlockJob(p, c.A);
                case CommandKind.ForgetJob: return ForgetJob(p, c.A);
                case CommandKind.Heal: return Heal(p, c.A, c.B);
                case CommandKind.CancelHeal: return CancelHeal(p, c.A);
                case CommandKind.QuitWounded: return QuitWounded(p, c.A);
                case CommandKind.RenameTroop: return RenameTroop(p, c.A, c.S);
                case CommandKind.TroopMoves: return SetTroopMoves(p, c.A, c.B != 0);
                case CommandKind.CancelBuild: return CancelBuild(p, c.A);
                case CommandKind.CancelMarch: return CancelMarch(p, c.A);
                case CommandKind.Breed: return Breed(p, c.A);
                case CommandKind.CancelBreed: return CancelBreed(p);
                case CommandKind.CancelHire: return CancelHire(p, c.A);
                case CommandKind.SmithSlot: return SmithSlotCommand(p, c.A, c.B, c.C);
                case CommandKind.ForgeExclusive: return ForgeExclusive(p, c.A);
                case CommandKind.CancelDrill: return CancelDrill(p, c.A);
                // A the troop, B its unit (-1 all of them), C the job a level-0 unit takes; S "stop" calls orders off.
                case CommandKind.Drill: case CommandKind.DrillJob: return Drill(p, c.A, c.B, c.C, c.S);
                case CommandKind.JobSlot: return JobSlotCommand(p, c.A, c.B, c.C);
                case CommandKind.WearExclusive: return WearExclusive(p, c.A, c.B, c.C);
                case CommandKind.CancelRecruit: return CancelRecruit(p, c.A);
                case CommandKind.Restudy: return RestudyBlueprint(p, c.A);
                case CommandKind.CancelForge: return CancelForge(p, c.A);
                case CommandKind.Reroll: return RerollExtra(p, c.A);
                case CommandKind.Merge: return MergeInto(p, c.A, c.B, c.C);
                case CommandKind.CancelHall: return CancelHall(p);
                default: return "unknown command: " + c.Kind;
            }
        }

        public const int FullHealth = 1000;
        private long nextHealMs;

        public const int WeaponDropPct = 30;
        public const int WeaponBreakPct = 20;
        public const int ExclusiveDropPct = 10;
        public const int ExclusiveBreakPct = 20;
        public const int HorseLossPer1000 = 500;
        public const int HorseEscapePct = 70;
        public const int HorseLossHpPct = 40;
        public const int ExclusiveMendSeconds = 600;
        public const int ScoutSecondsPerStep = 15;
        public const int MaxScouts = 5;
        public const int GarrisonCamp = 100;
        public const int BattleTicksPerWorldTick = 2;   // 2 battle ticks per 100ms world tick
        public const int MusterEveryMs = 45000;            // each town raises a troop this often
        public const int MaxArmies = 3;                    // a realm raises at most this many troops
        public const int FreshArmySize = 24;

        private byte[] cleared;

        // Battle statistics, counted as the battles are fought.
        public int BattlesFought;
        public int GarrisonsHeld;
        public int PlotsTakenInBattle;

        /// <summary>Called after every battle tick, so the players it matters to can be sent
        /// the fight as it happens.</summary>
        public Action<WorldBattle> AfterBattleTick;

        /// <summary>The field plan for a party of a given size, when the host supplies one.</summary>
        public Func<int, FieldPlan> FieldFor;

        private long nextBotDrillMs;

        public const int QueueMax = 5;
        public const int HeroGold = 150, HeroFood = 50;

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly int[] WallGuards = { 0, 20, 40, 80, 120, 180 };
#endif

        // Zoning: each plot's zone makes those buildings a little quicker.
        public const int ZoneNone = 0, ZoneFarms = 1, ZoneHomes = 2, ZoneIndustry = 3, ZoneTrade = 4;
#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly string[] ZoneNames = { "Open", "Farmland", "Homes", "Workshops", "Market district" };
#endif
        public const int ZoneBonus = 10;    // 10% quicker
        public byte[] Zones;

        public const int EraPopulation = 150;
        public const int EraPlots = 60;
        public int CapitalsTaken;
        public const int TownReach = 3;
        public const int TownScale = 5;        // one townsman for every this many points of population
        public const int SiegeRadius = 20;

        public const int Clinic = 37;
        public const int BasicLight = 40;
        public const int JobLight = 50;
        public const int JobHeavy = 30;
        public const int ClinicTop = 20;

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly string[] StoryLords = { "dock", "monastery", "mill", "plain", "harbour" };
        public static readonly Dictionary<string, int> StoryGifts = new Dictionary<string, int> {
            { "dock", 10 }, { "monastery", 10 }, { "mill", 120 }, { "plain", 6000 }, { "harbour", 1000 },
        };
#endif

        private DesignTable designs = DesignTable.Default();
        public DesignTable Designs { get => designs; set => designs = value; }

        public const int DoorMaxLevel = 5;
#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly int[] DoorBonus = { 0, 8, 8, 8, 8, 8 };     // percent
        public static readonly int[][] DoorCost = { null,
            new[] { 100, 200 }, new[] { 200, 400 }, new[] { 350, 600 }, new[] { 500, 800 }, new[] { 750, 1000 } };
        public static readonly int[] DoorSeconds = { 0, 600, 900, 1200, 1800, 2700 };  // build time
#endif

        public const int DrillTop = 20;
#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly int[] JobSlotLevels = { 1, 4, 6, 8, 10, 13, 15, 16, 18, 20 };
#endif
        public const int JobResetCoins = 50;
        public const int DrillSecondsPerXp = 6;        // seconds of drill for 1 exercise point

        // Job groups.
        public const int AnyJobs = 0, MeleeJobs = 1, RangedJobs = 2;

        /// <summary>Eras of history, in order.</summary>
        public const int Eras = 5;
#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly string[] EraNames = { "Azoic", "Motte and Bailey", "Medieval", "Age of Exploration", "Industrial Revolution" };
        public static readonly int[] EraOutput = { 100, 112, 125, 140, 155 };           // % output bonus index (0..4)
        public static readonly int[] EraHallHousing = { 10, 15, 20, 30, 40 };
        private static readonly int[] EraStorage = { 1000, 2500, 5000, 10000, 20000 };
        public static readonly int[] EraPopulationOf = { 50, 150, 615, 1800, 2950 };
        public static readonly int[] EraPlotsOf = { 20, 60, 260, 720, 1160 };
        public static readonly int[] GreatWorkOf = { 0, 0, 0, 2000, 5000 };
#endif

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        // The techs, with what each level costs.
        public static readonly TechDef[] TechDefs = {
            new TechDef { Tech = Tech.ExportsCrate, Name = "Exports Crate", LevelCost = new[] { 0, 110, 200 }, MaxLevel = 3,
                Give = Tech.NavalDefences,
                Bonus = new[] { "Train wagon", "Cargo bays for the merchant train: the builder tracks the cargo shipped across the world" },
                Unlocks = new[] { new[] { CastleGate }, new[] { CastleWall }, new[] { LandingCraft } } },
            new TechDef { Tech = Tech.TrainWagon, Name = "Train Wagon", LevelCost = new[] { 0, 110, 200 }, MaxLevel = 3, Give = Tech.Logistics,
                Bonus = new[] { "Train wagon", "Cargo bays for the merchant train: the builder tracks the cargo shipped across the world" },
                Unlocks = new[] { new[] { CastleGate }, new[] { CastleWall }, new[] { FortClinic } },
                Before = new[] { Tech.ExportsCrate } },
            new TechDef { Tech = Tech.CognitiveTheory, Name = "Industrial Chemistry", LevelCost = new[] { 0, 70, 80, 90 }, MaxLevel = 4, MinGreatWork = 3,
                Bonus = new[] { "Palaces of power", "Long-run role: one anchor, growing buildings of glass and brick, a gold school of potash technique — each level's rule set its own milestone" },
                Unlocks = new[] { new[] { GlassworkFiring }, new[] { IndustrialDyes }, new[] { CastleWall } } },
            new TechDef { Tech = Tech.ReactionDynamics, Name = "Reaction Dynamics", LevelCost = new[] { 0, 15, 22, 28 }, MaxLevel = 3, Requires = new[] { new[] { Tech.ScriptType } }, Bonus = new[] { "Irregular industry", "The old eight-hour shift is dead: a Factory grows to twenty-two workers and class-two motor drive, each stage of growth its own milestone" } },
        };

        // Coins per re-roll, by number already spent.
        public static readonly int[] RerollCost = { 3, 6, 9, 12, 15, 18 };

        private static readonly int[] OldSmithSlotLevels = { 1, 4, 8, 12, 16, 20, 24 };
#endif

        // How long a book takes to write, in seconds.
        public const int BookSeconds = 60;

        public const int WoolHappiness = 5;   // points of happiness
        public const int WoolPer50 = 1;

        public const int HallTop = 20;                 // Village Hall levels
        public const int CastleLevel = 10;     // the Village Hall level that raises the castle

        public const int AltarTop = 20;

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly int[] AltarForHeroes = { 0, 1, 3, 4 };
#endif

        public const int HorseLow = 0;
        public const int HorseMid = 1;
        public const int HorseHigh = 2;

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly string[] HorseNames = { "War horse", "Warhorse", "Destrier" };
#endif

        public const int HorseMark = 99000;
        public const int TenTop = 10;

        public const int FarmChoiceLevel = 1;
        public const int ShrineReachMax = 6;

        // --- seasons ---

        public const long SeasonMs = 1800000L;        // half an hour

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly string[] SeasonNames = { "Spring", "Summer", "Autumn", "Winter" };
        public static readonly int[] SeasonFood = { 130, 100, 130, 80 };        // % rate on Food
#endif

        public bool RecordXp;                          // only a long match earns exercise points

        public byte Mode;
        public int MatchStartMs;
        public int MatchLengthMs;

        private int decreesDrawn;
        public const int MaxDecrees = 4;
        public const int DecreeEveryMs = 24 * 60 * 60 * 1000;              // a day

        public const int WeatherReader = 1401;
        /// <summary>
        /// 10 * 60 * 1000 = 600000 ms.
        /// </summary>
        public const int PolicyClockMs = 10 * 60 * 1000;             // ten minutes
        public const int PredictionRuns = 3;
        public const int PredictionMaxTicks = 12000;
        public const int WorkQueueMax = 10;
        public const int HireQueueMax = 3;
        public const int HireSeconds = 60;
        public const int RescueMs = 300000;

        // Per-thread state used while a save is read.
        [ThreadStatic] private static int readVersion;
        [ThreadStatic] private static List<(int Skill, int Level, int Slot)> oldDrillsT;
        [ThreadStatic] private static Dictionary<WorldArmy, int> oldMarksT;
        private const int SaveVersion = 32;

        public const int SecondBonus = 80, ShapeRadius = 3;
#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly Hex ShapeAnchor = new Hex(0, 0);
#endif
        public const int MaxTitle = 24;

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly Hex HeroFront = new Hex(1, 0);
#endif
        public const int SmithTop = 20;

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        // The Blacksmith's levels that open a slot.
        public static readonly int[] SmithSlotLevels = { 1, 5, 10, 15, 20 };

        public static readonly int[] ExclusiveSlotLevels = ExclusiveTable.SlotLevels;
        public static readonly int[] ExclusiveSlotTier = ExclusiveTable.SlotTiers;
        public static readonly int[] ExclusiveSlotEffects = ExclusiveTable.SlotEffects;
#endif
        public const int Tier2At = 5, Tier3At = 10;
        public const int AccountExclusiveAt = 8;
#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        private static readonly int[] RobberBand = { 0, 3, 9, 18, 35, 60 };
        private static readonly int[] PirateBand;
#endif
        public const int CampSeatGap = 4;
        public const int ExclusiveForge = 80000;
        public const int CampSight = 2;
        public const int RaidMemoryMs = 5 * 60 * 1000;         // five minutes

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        // Merchants by the Village Hall's level.
        public static readonly int[] MerchantsByLevel = {
            0, 0, 5, 12, 30, 48, 66, 84, 100, 125, 145,
        };
#endif

        // --- commerce ---

        public const int MarketTop = 20;

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        // How long one swap takes, by the Market's level.
        public static readonly int[] ListingMs = {
            1200000, 960000, 720000, 480000, 360000, 240000,
        };

        public static readonly string[] ListingNames = { "Wood", "Weapons", "Knowledge", "Faith" };
#endif

        public const int MerchantLoad = 200;

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        // What traded goods weigh, and what they are worth.
        public static readonly int[] TradeWeight = { 10, 25, 1, 1 };
        public static readonly int[] FairValue = { 20, 50, 1, 1 };
#endif

        // A trader takes this long per cell; an order lasts six hours.
        public const int TraderCellMs = 5000, OrderLifeMs = 21600000;

        public const int MaxOrdersEach = 5;
        public const int NatureFeePercent = 60;
        public const int NatureMin = 100;
        public const int NaturePerDay = 3;

        // --- the roads ---

        public const int RobReach = 2;                 // how close to a road a band waits
        public const int RobChance = 25;
        public const int RobSharePercent = 30;         // the bandit's cut, off the top
        public const int HorseGoods = 50, WeaponGoods = 1000;
        public const int TradePack = 65536;
        private const int HorseWeight = 4, HorseValue = 80;
        private const int WeaponWeight = 3, WeaponValue = 60;
        private const int KnowledgeWeight = 3, KnowledgeValue = 25;

        public const int MaxUnits = 12;
        public const int MachineWallTimes = 3;
        public const int HorseFood = 20;        // food per breeding order

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly int[] TroopsByHall = { 15, 15, 15, 15, 15, 14, 10, 9, 9, 8 };
#endif
        public const int PlotTroops = 8;
        public const int BigTroops = 16;

        // Battle formation: three rows of five.
        public const int FormRows = 3, FormCols = 5;
        public const int FormNone = 0, FormCustom = 1, FormLine = 2, FormWedge = 3, FormArchersAhead = 4;
#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly string[] FormNames = { "Village Hall default", "Custom", "line", "wedge", "archers_ahead" };
#endif

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly int[] BreedSeconds = { 0, 100000, 25000 };

        public static readonly int[] Stabling = { 0, 3, 6 };
#endif

        public const int CardRadius = 14;

        public const int LairFirstMs = 10 * 60 * 1000;          // first outlaw lair ten minutes in
        public const int LairEveryMs = 15 * 60 * 1000;         // then another every fifteen minutes

        // --- walls ---

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly int[] GateHp = { 1500, 2900, 4300, 13600, 20300 };
#endif
        public const int RingTop = 20;
        public const int WallTimes = 5;

        public const int OpenWallPct = WallTimes * 2;

        public const int RingSpeed = 4;
        public const int MaxRingRadius = 6;

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly int[] EdgeCost = { 1000, 500, 500 };      // stone, timber, gold
#endif
        public const int EdgeSeconds = 3;
#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        public static readonly int[] RingLevelTimes = { 1000, 1250, 1550, 1900, 2300, 2800 };
#endif

        private int[] enclosed;

        public const int WallOwnArchers = 5;

        // Weather: 5..15 minutes per stage.
        private long nextWeatherMs;

        // Wind: a direction and a speed on every sea cell, turned through random angles.
        private long nextWindMs;
        private long nextFormMs;               // storm formations: every 15 minutes

        public const int WindSpeedMin = 3, WindSpeedMax = 12;
        private const int WindTurnPerSecond = 1;              // degrees of turn, at most, per second

#if OLD_TABLES // older copy: World.Tables.cs holds the built one
        /// <summary>sin(a) a quarter-wave at a time; sin(a + 180) is -sin(a).</summary>
        private static readonly short[] Sin90 =
        {
            0, 17, 34, 50, 64, 77, 87, 95, 99, 100
        };
#endif

        // Storm formations.
        public const int FormEveryMs = 15 * 60 * 1000;
        public const int FormChance = 40, FormRegion = 40;
        public const int CrowdRadius = 8, CrowdMax = 2;
        public const int CloudyHoldMinMs = 25 * 60 * 1000, CloudyHoldMaxMs = 35 * 60 * 1000;
        public const int StageMinMs = 5 * 60 * 1000, StageMaxMs = 15 * 60 * 1000;

        // The weather tree: chance of going up, out of a hundred, by stage.
        public const int LightToRaining = 80, RainingToHeavy = 40, HeavyToStorm = 20;

        /// <summary>
        /// Pads the given values out to twenty levels by repeating the last one: Ramp(4, 0) gives 4
        /// and then nineteen zeros. At least one value must be passed, or the index is out of
        /// range.
        /// </summary>
        private static int[] Ramp(params int[] first)
        {
            var a = new int[20];
            for (int i = 0; i < 20; i++) a[i] = first[Math.Min(i, first.Length - 1)];
            return a;
        }

        /// <summary>
        /// Fills twenty levels from a rule that is handed the level, 1 to 20, not the index. For
        /// the Village Green's workers, n &lt;= 4 ? n : 4 + (n - 4) / 5 gives 4 at level 4, 5 at
        /// level 9 and 7 at level 20.
        /// </summary>
        private static int[] Twenty(Func<int, int> f)
        {
            var a = new int[20];
            for (int i = 0; i < 20; i++) a[i] = f(i + 1);
            return a;
        }

        private static int[] Each(int v)
        {
            var a = new int[20];
            for (int i = 0; i < 20; i++) a[i] = v;
            return a;
        }

        /// <summary>The catalogue entry for a building type, or null.</summary>
        public static BuildingDef DefOf(int id)
        {
            return Array.Find(BuildingDefs, d => d.Id == id);
        }

        /// <summary>Pads every level array to the building's depth by repeating its own last entry.</summary>
        private static bool PadDefs()
        {
            int[] Pad(int[] a, int n)
            {
                if (a.Length >= n) return a;
                var b = new int[n];
                for (int i = 0; i < n; i++) b[i] = i < a.Length ? a[i] : a.Length > 0 ? a[a.Length - 1] : 0;
                return b;
            }
            foreach (var d in BuildingDefs)
            {
                // Every building is padded to at least three levels, even one with a MaxLevel
                // below three.
                int levels = Math.Max(3, d.MaxLevel);
                d.Workers = Pad(d.Workers, levels);
                d.Rate = Pad(d.Rate, levels);
                d.Housing = Pad(d.Housing, levels);
                d.Happiness = Pad(d.Happiness, levels);
                d.UseRate = Pad(d.UseRate, levels);
                for (int i = 0; i < d.AlsoMakes.Length; i++) d.AlsoMakes[i].Rate = Pad(d.AlsoMakes[i].Rate, levels);
                for (int i = 0; i < d.AlsoUses.Length; i++) d.AlsoUses[i].Rate = Pad(d.AlsoUses[i].Rate, levels);
            }
            return true;
        }

        /// <summary>The settlement stage a Village Hall's level stands for, by name.</summary>
        public static string StageName(int hallLevel)
        {
            return Stage[StageOf(hallLevel)];
        }

        public Realm RealmOf(int player)
        {
            return player < 0 || player >= Realms.Count ? null : Realms[player];
        }

        public bool Human(int player)
        {
            return player >= 0 && player < Players.Count && !Players[player].Bot;
        }

        /// <summary>Makes a player's realm: the Village Hall standing, at the player's capital.</summary>
        private void FoundRealm(WorldPlayer p)
        {
            // The building grid is made when the first realm is founded, one entry per map cell.
            if (Buildings == null) Buildings = new Building[Map.Count];
            while (Realms.Count <= p.Id) Realms.Add(null);
            var realm = new Realm
            {
                Population = 4, Happiness = 60, TaxRate = 10, HallLevel = 1,
            };
            // Every realm begins with a stock of the first four resources.
            realm.Stock[Res.Food] = 150000; realm.Stock[Res.Wood] = 120000; realm.Stock[Res.Stone] = 60000; realm.Stock[Res.Gold] = 50000;
            Realms[p.Id] = realm;
            SetBuilding(p.Capital, new Building { Type = Hall, Level = 1, ReadyMs = TimeMs });
        }

        /// <summary>How a cell's building gets set: kept in step with the list of cells
        /// that hold one, and recorded as a change.</summary>
        internal void SetBuilding(int cell, Building b)
        {
            bool had = Buildings[cell].Type != 0;
            Buildings[cell] = b;
            if (b.Type != 0 && !had) buildingCells.Add(cell);
            if (b.Type == 0 && had) buildingCells.Remove(cell);
            BuildingChanges.Add(cell);
        }

        /// <summary>The cells a player holds, in cell order; kept until the next change of ruler.</summary>
        public List<int> OwnedCells(int player)
        {
            if (ownedCache == null) ownedCache = new Dictionary<int, List<int>>();
            if (!ownedCache.TryGetValue(player, out List<int> cells))
            {
                cells = new List<int>();
                for (int i = 0; i < Owner.Length; i++) if (Owner[i] == player) cells.Add(i);
                ownedCache[player] = cells;
            }
            return cells;
        }

        public int CountOf(int player, int type)
        {
            int n = 0;
            foreach (int i in buildingCells)
                if (Owner[i] == player && Buildings[i].Type == type) n++;
            return n;
        }

        public bool Ready(int cell)
        {
            return Buildings[cell].Type != 0 && TimeMs >= Buildings[cell].ReadyMs;
        }

        /// <summary>How many of a realm's builders are busy: the plots still being built, walls aside.</summary>
        private int BuildersBusy(int player)
        {
            int busy = 0;
            foreach (int i in buildingCells)
                if (Owner[i] == player && Buildings[i].ReadyMs > TimeMs && !IsWallPiece(Buildings[i].Type)) busy++;
            return busy;
        }

        // --- building: where, how many, what they need ---

        // The cost of going up to a level.
        private static int[] CostAt(BuildingDef d, int level)
        {
            // Ten-level buildings have their own cost rule and skip everything below.
            if (TenLevels(d.Id)) return TenCost(d, level);
            // The bill always has 16 slots, whatever the length of the base cost, so index 12 can
            // be set below.
            var cost = new int[Res.Count];
            for (int i = 0; i < Res.Count && i < d.Cost.Length; i++)
                cost[i] = TwentyLevels(d.Id) ? d.Cost[i] * level : d.Cost[i] * LevelCost[level] / 1000;
            // Buildings of the late eras that cost no gold get some, from their first two resources.
            if (d.Era >= 4 && !d.Great && cost[12] == 0) cost[12] = Math.Max(5, (cost[1] + cost[2]) / 25);
            return cost;
        }

        public int[] CostOf(int type, int level)
        {
            // Hall levels above HallTop are read as HallTop. A null entry, such as level 0, costs
            // nothing.
            return type == Hall ? Res.Of(HallCost[Math.Min(level, HallTop)] ?? new int[0]) : CostAt(DefOf(type), level);
        }

        private string Afford(Realm r, int[] cost)
        {
            // Reports only the first resource that falls short, in index order.
            for (int i = 0; i < Res.Count && i < cost.Length; i++)
                if (r.Amount(i) < cost[i])
                    return string.Format("needs {0} more {1}", cost[i] - r.Amount(i), Res.Names[i].ToLowerInvariant());
            return null;
        }

        /// <summary>
        /// Stock is kept in thousandths of a unit, so each cost is multiplied by 1000. The long
        /// cast keeps large costs from overflowing int.
        /// </summary>
        private void Pay(Realm r, int[] cost)
        {
            for (int i = 0; i < Res.Count && i < cost.Length; i++)
                r.Stock[i] -= (long)cost[i] * 1000;
        }

        public bool OnMap(int cell)
        {
            return cell >= 0 && cell < Owner.Length;
        }

        /// <summary>Whether a building can go up here, for this player: null if it can, else why not.</summary>
        public string CanBuild(int player, int cell, int type)
        {
            var r = RealmOf(player);
            var d = DefOf(type);
            // The Village Hall is placed only when a realm is founded, never through this path.
            if (r == null || d == null || type == Hall) return "can't be built";
            if (!OnMap(cell) || Owner[cell] != player) return "build only on your own land";
            if (Buildings[cell].Type != 0) return "something already stands here";
            if (QueuedAt(player, cell) != null) return "a building waits to go up here";
            if (BattleAt(cell) != null) return "there is a battle here";
            if (d.Land > 0 && Map.Type[cell] != d.Land) return "must stand on " + Land.Name(d.Land).ToLowerInvariant();
            if (type == Walls && !Protected(cell)) return "walls stand on your capital's ring";
            if (IsWallPiece(type)) return "walls are built as a whole ring round your capital: from the Village Hall's card";
            if (d.FromFarm)
                return "a " + d.Name + " is chosen at a " + DefOf(d.From).Name + "'s first upgrade: build a " + DefOf(d.From).Name;
            if (d.Retired)
                return d.Id == IronMine ? "no longer built: a Quarry's first upgrade can make it an Iron Quarry"
                                        : "no longer built: a Quarry's first upgrade can make it a Steel Works";
            if (d.Era > r.Era) return "it comes with the " + EraNames[d.Era];
            if (d.Tech != 0 && !HasTech(player, d.Tech)) return "research " + TechOf(d.Tech).Name + " first";
            if (d.Great && StageOf(r.HallLevel) < 4)
                return string.Format("the {0} needs a Capital (Village Hall level {1})", d.Name, CastleLevel);
            if (CastleGround(cell)) return "the castle covers this plot";
            string why = GroupWhy(player, type);
            if (why != null) return why;
            if (d.Coast && !ByWater(cell)) return "it must stand by the sea or a lake";
            int max = MaxCountOf(player, d);
            // Castle Wall and Castle Gate share one limit. Other kinds count queued buildings too,
            // so queuing cannot get past the maximum.
            int have = type == CastleWall
                ? CountOf(player, CastleWall) + CountOf(player, CastleGate)
                : CountOf(player, type) + QueuedCount(player, type);
            if (have >= max) return max == 1 ? "you have one already" : string.Format("at most {0}", max);
            // With every builder busy the build is queued instead, so only room in the queue is
            // checked here. The cost is still checked below.
            if (!IsWallPiece(type) && !BuildersFree(player))
            {
                string room = QueueRoom(player);
                if (room != null) return room;
            }
            // The cost is checked after any policy rebate, the same bill Build pays.
            return Afford(r, CostFor(player, type, 1));
        }

        /// <summary>Puts a building up, or queues it when every builder is busy.</summary>
        public string Build(int player, int cell, int type)
        {
            string why = CanBuild(player, cell, type);
            if (why != null) return why;
            var d = DefOf(type);
            // CanBuild has already allowed the queue. Here the cost goes along with the queued job
            // rather than being paid now.
            if (!IsWallPiece(type) && !BuildersFree(player))
            {
                Enqueue(player, cell, type, 1, CostFor(player, type, 1));
                return null;
            }
            Pay(RealmOf(player), CostFor(player, type, 1));
            // The building stands at level 1 at once but is not Ready until ReadyMs, and until
            // then it counts as a busy builder.
            SetBuilding(cell, new Building { Type = type, Level = 1, ReadyMs = TimeMs + BuildMs(player, type, d.BuildS * 1000, false) });
            return null;
        }

        /// <summary>Builds a kind on the first of the cells (else of the player's land, the capital
        /// aside) that takes it, standing at once when done: 1 when one went up, else 0.</summary>
        public int FindSpot(int player, int type, List<int> cells = null, bool done = false)
        {
            foreach (int c in cells ?? OwnedCells(player))
            {
                if (c == Players[player].Capital || Build(player, c, type) != null) continue;
                if (done && Buildings[c].Type == type) { var b = Buildings[c]; b.ReadyMs = TimeMs; SetBuilding(c, b); }
                return 1;
            }
            return 0;
        }

        /// <summary>Whether the building on a cell can go up a level: null if it can, else why not.</summary>
        public string CanUpgrade(int player, int cell)
        {
            var r = RealmOf(player);
            if (!OnMap(cell)) return "nothing of yours here";
            var b = Buildings[cell];
            if (r == null || Owner[cell] != player || b.Type == 0) return "nothing of yours here";
            if (!Ready(cell)) return "it is still being built";
            if (QueuedAt(player, cell) != null) return "its upgrade waits for a builder already";
            // The Village Hall cannot be queued, so with no builder free the upgrade is refused
            // rather than queued.
            if (b.Type == Hall)
            {
                if (b.Level >= HallTop) return "it is at its top level";
                if (b.ReadyMs > TimeMs) return "it is still going up";
                // The population needed is the one for the level being reached, not the current
                // level.
                if (r.Population < HallPopulation[b.Level + 1])
                    return string.Format("needs {0} villagers", HallPopulation[b.Level + 1]);
                if (b.Level + 1 == CastleLevel)
                {
                    string castle = CastleWhy(player);
                    if (castle != null) return castle;
                }
                string cost = Afford(r, HallCost[b.Level + 1]);
                if (cost != null) return cost;
                if (!BuildersFree(player))
                    return string.Format("all {0} builders are busy: wait, or a higher Capital has more", Builders(player));
                return null;
            }
            var d = DefOf(b.Type);
            if (b.Level >= d.MaxLevel) return "it is at its top level";
            if (TwentyLevels(b.Type))
            {
                if (b.Level >= AltarLevelCap(r.HallLevel))
                    return string.Format("upgrade the Village Hall to level {0} first", b.Level + 1 - 5);
            }
            else if (TenLevels(b.Type))
            {
                string ten = TenCapWhy(r, b);
                if (ten != null) return ten;
            }
            else if (b.Level >= StageOf(r.HallLevel))
                return string.Format("upgrade the Village Hall to level {0} first", FirstLevelOf(b.Level + 1));
            if (!IsWallPiece(b.Type) && !BuildersFree(player))
            {
                string room = QueueRoom(player);
                if (room != null) return room;
            }
            return Afford(r, CostFor(player, b.Type, b.Level + 1));
        }

        /// <summary>Takes a building up a level, or queues the upgrade when every builder is busy.
        /// The Village Hall is never queued, and raises the castle at its castle level.</summary>
        public string Upgrade(int player, int cell)
        {
            string why = CanUpgrade(player, cell);
            if (why != null) return why;
            var r = RealmOf(player);
            var b = Buildings[cell];
            int level = b.Level + 1;
            int seconds;
            if (b.Type == Hall)
            {
                Pay(r, HallCost[level]);
                seconds = HallBuildS[level];
                // The castle goes up when the castle level is ordered, not when it finishes
                // building.
                if (level == CastleLevel) RaiseCastle(player);
            }
            else
            {
                if (!IsWallPiece(b.Type) && !BuildersFree(player))
                {
                    Enqueue(player, cell, b.Type, level, CostFor(player, b.Type, level));
                    return null;
                }
                Pay(r, CostFor(player, b.Type, level));
                seconds = UpgradeSeconds(b.Type, level);
            }
            // The level is raised straight away. Until ReadyMs the building counts as under
            // construction, which is what CancelHall looks for.
            b.Level = level;
            b.ReadyMs = TimeMs + BuildMs(player, b.Type, seconds * 1000, true);
            SetBuilding(cell, b);
            return null;
        }

        /// <summary>How long the Village Hall takes to reach a level, for this realm.</summary>
        public int HallUpgradeMs(int player, int level)
        {
            // The level is held to 1..HallTop before the times table is read.
            return BuildMs(player, Hall, HallBuildS[Math.Max(1, Math.Min(HallTop, level))] * 1000, true);
        }

        public string CanCancelHall(int player)
        {
            var p = player >= 0 && player < Players.Count ? Players[player] : null;
            if (p == null || p.Capital < 0 || Buildings[p.Capital].Type != Hall) return "no capital";
            // A Hall whose ReadyMs has passed has no upgrade left to call off.
            if (Buildings[p.Capital].ReadyMs <= TimeMs) return "the Capital isn't going up";
            return null;
        }

        /// <summary>Calls off the Village Hall's upgrade in progress: its cost is paid back
        /// and it stands at its old level again.</summary>
        public string CancelHall(int player)
        {
            string why = CanCancelHall(player);
            if (why != null) return why;
            int cell = Players[player].Capital;
            var b = Buildings[cell];
            // Upgrade has already raised b.Level to the level in progress, so HallCost[b.Level] is
            // exactly what was paid for it. Refunding comes before the level is lowered for that
            // reason.
            Refund(RealmOf(player), HallCost[b.Level]);
            b.Level--;
            b.ReadyMs = TimeMs;
            SetBuilding(cell, b);
            return null;
        }

        /// <summary>The realm stands at its Village Hall's level once the hall's upgrade is built.</summary>
        private void TickHall(int player, Realm r)
        {
            int cell = Players[player].Capital;
            if (cell >= 0 && Buildings[cell].Type == Hall && Ready(cell)) r.HallLevel = Buildings[cell].Level;
        }

        /// <summary>How many builders a realm has: by its Village Hall's level, and what policies add.</summary>
        public int Builders(int player)
        {
            return HallBuilders[RealmOf(player)?.HallLevel ?? 1] + PolicyValue(player, Policies.HarmonizedSteps);
        }

        /// <summary>The buildings whose levels run to twenty, each level costing its base cost again.</summary>
        public static bool TwentyLevels(int type)
        {
            return type == Altar || type == Blacksmith || type == DrillGround || type == Barracks || type == Clinic || type == Market;
        }

        public static bool IsSpecialTwo(int type)
        {
            return type == Barracks || type == Blacksmith || type == DrillGround || type == Clinic || type == Barn || type == Altar;
        }

        public int MaxCountOf(int player, BuildingDef d)
        {
            // A policy adds to the count of buildings a realm may have more than one of.
            return d.MaxCount >= 2 && d.Id != Walls && !IsWallPiece(d.Id) && !IsSpecialTwo(d.Id) ? d.MaxCount + PolicyValue(player, Policies.ExquisiteArchitecture) : d.MaxCount;
        }

        /// <summary>
        /// This realm's bill for putting up, or taking a building to, a level: its
        /// materials less anything an adopted policy rebates.
        /// </summary>
        public int[] CostFor(int player, int type, int level)
        {
            // The walls policy's discount, given on the wall pieces.
            var cost = CostOf(type, level);
            // The rebate is a percentage and rounds down. With a 15% cut, 130 stone becomes 110.
            int cut = IsWallPiece(type) ? PolicyValue(player, Policies.ImminentVictory) : 0;
            if (cut > 0) for (int i = 0; i < cost.Length; i++) cost[i] = cost[i] * (100 - cut) / 100;
            return cost;
        }

        /// <summary>How long a building takes: the given time less what adopted policies take
        /// off it; wall upgrades get more off from the walls policy.</summary>
        private int BuildMs(int player, int type, int ms, bool upgrade)
        {
            // Times are reduced in whole percents. For example, 100 s with a 10% discount becomes
            // 90 s. A wall upgrade with a 15% walls discount loses another 15 * 4 / 3 = 20%,
            // giving 72 s.
            ms = ms * (100 - PolicyValue(player, Policies.IndustrialRevolution)) / 100;
            if (upgrade && IsWallPiece(type)) ms = ms * (100 - PolicyValue(player, Policies.ImminentVictory) * 4 / 3) / 100;
            return ms;
        }

        /// <summary>How long the Barracks takes over one recruit: a policy can speed it.</summary>
        public int RecruitMsOf(int player)
        {
            return RecruitMs * (100 - PolicyValue(player, Policies.WarriorsMindset)) / 100;
        }

        /// <summary>How many of a recruiting order a realm's free recruits pay for.</summary>
        public int FreeRecruits(int player, int count)
        {
            return Math.Min(count, FreeLeft(player, Policies.MercenaryLord));
        }

        /// <summary>
        /// Taking a building down: none but your own, and never the Capital.
        /// </summary>
        public string Demolish(int player, int cell)
        {
            if (!OnMap(cell) || Owner[cell] != player || Buildings[cell].Type == 0)
                return "nothing of yours here";
            // The Capital holds the realm's Village Hall and cannot be taken down.
            if (Buildings[cell].Type == Hall) return "the Capital can never be demolished";
            if (BattleAt(cell) != null) return "there is a battle here";
            int type = Buildings[cell].Type;
            // The cell is cleared first, so the count below no longer includes this building.
            SetBuilding(cell, default(Building));
            // A queue dies with its last building of that kind.
            if (CountOf(player, type) == 0) CallOffQueues(player, type);
            return null;
        }

        // Pulling the last building of a kind down calls back what its queue had booked, paid back.
        private void CallOffQueues(int player, int type)
        {
            var r = RealmOf(player); if (r == null) return;
            switch (type)
            {
                case Barracks:
                    foreach (int pawn in r.Training) Refund(r, RecruitCost(player, pawn, 1));
                    r.Training.Clear(); r.RecruitOrders.Clear(); r.RecruitTroops.Clear();
                    break;
                case DrillGround:
                    foreach (var j in r.DrillQueue) Refund(r, j.Paid);
                    r.DrillQueue.Clear(); r.DrillReadyMs = 0;
                    break;
                case Clinic:
                    foreach (var j in r.HealQueue)
                    {
                        // The unit goes back among the wounded.
                        Refund(r, j.Paid);
                        r.Wounded.Add(j.Unit);
                    }
                    r.HealQueue.Clear(); r.HealReadyMs = 0;
                    break;
                case Blacksmith:
                    while (r.ForgeJobs.Count > 0) CancelForge(player, r.ForgeJobs.Count - 1);
                    // Forge ids in ExclusiveForge..ExclusiveForge+99 are exclusive items, gear ids
                    // are priced by GearTable, and every other id by ForgeCost.
                    foreach (int id in r.Forging) Refund(r, id >= ExclusiveForge && id < ExclusiveForge + 100 ? ExclusiveForgeCost(id - ExclusiveForge) : GearTable.IsGear(id) ? GearTable.Cost(GearTable.Get(id)) : ForgeCost(id));
                    r.Forging.Clear(); r.ForgeReadyMs = 0;
                    break;
                case Barn:
                    // The food paid for the breeding orders is paid back.
                    r.Stock[Res.Food] += (long)HorseFood * r.BreedOrders * 1000;
                    r.BreedOrders = 0; r.BreedReadyMs = 0;
                    break;
                case Altar:
                    while (r.HireQueue.Count > 0) CancelHire(player, r.HireQueue.Count - 1);
                    r.HireReadyMs = 0;
                    break;
            }
        }

        public string SetTax(int player, int rate)
        {
            var r = RealmOf(player);
            if (r == null) return "no realm";
            // The tax rate is held between 0 and 30 whatever is asked.
            r.TaxRate = Math.Max(0, Math.Min(30, rate));
            return null;
        }

        public string CanRecruit(int player, int count)
        {
            // Without a kind named, the first kind the realm may recruit.
            return CanRecruit(player, FirstRecruit(player), count, 0);
        }

        /// <summary>The kind an unnamed recruit is: the first unlocked kind the realm may
        /// recruit, else the first of the basic kinds.</summary>
        public int FirstRecruit(int player)
        {
            var r = RealmOf(player);
            if (r != null) foreach (int p in r.Unlocked) if (Recruitable(player, p)) return p;
            return RecruitKinds[0];
        }

        /// <summary>The level of the realm's highest ready Barracks, or 0 without one.</summary>
        public int BarracksLevel(int player)
        {
            int level = 0;
            foreach (int i in buildingCells)
                if (Owner[i] == player && Buildings[i].Type == Barracks && Ready(i)) level = Math.Max(level, Buildings[i].Level);
            return level;
        }

        /// <summary>How many recruits still being trained are meant for one troop.</summary>
        public int RecruitsFor(int player, int armyId)
        {
            var r = RealmOf(player);
            int n = 0;
            if (r == null || armyId == 0) return 0;
            // Walks only as far as the shorter of the two lists, since the troop list can lag
            // behind the order list.
            for (int i = 0; i < r.RecruitOrders.Count && i < r.RecruitTroops.Count; i++)
                if (r.RecruitTroops[i] == armyId) n += r.RecruitOrders[i];
            return n;
        }

        /// <summary>
        /// Whether the order can be given: a Barracks built, the kind open to the realm, room
        /// in the queue and in the troop, a villager to spare (one must stay), and the cost paid.
        /// </summary>
        public string CanRecruit(int player, int pawnId, int count, int armyId = 0)
        {
            var r = RealmOf(player); if (r == null) return "no realm";
            if (BarracksLevel(player) == 0) return "build a Barracks first";
            if (!Recruitable(player, pawnId)) return Jobs.IsBasic(pawnId) || Jobs.IsJob(pawnId) ? "pick that job in a Barracks job slot first" : "research it first";
            // The Barracks holds at most this many orders.
            if (r.RecruitOrders.Count >= WorkQueueMax) return string.Format("the Barracks' queue is full ({0} orders)", WorkQueueMax);
            // Recruits join only a troop at home, and only as far as it has room.
            if (armyId != 0)
            {
                var a = ArmyOf(player, armyId); if (a == null) return "not your troop";
                if (!AtHome(a)) return "recruits join a troop at home";
                // Room counts recruits already ordered for this troop as well as the troops in it.
                // For example, 12 - 9 in the troop - 2 in training leaves room for 1.
                int room = MaxUnits - a.Troops.Count - RecruitsFor(player, armyId);
                if (room < count) return room > 0 ? string.Format("that troop has room for {0}", room) : "that troop is full";
            }
            // Recruits already in training are taken out of the population, and one villager must
            // be left. With 10 villagers and 3 training, at most 6 more can be ordered.
            if (r.Population - r.Training.Count < count + 1) return "not enough villagers (one must stay)";
            // Only the part of the order that free recruits don't cover is charged.
            return Afford(r, RecruitCost(player, pawnId, count - FreeRecruits(player, count)));
        }

        /// <summary>Pays for recruits and puts them at the back of the Barracks' queue;
        /// free recruits cost nothing.</summary>
        public string Recruit(int player, int pawnId, int count, int armyId = 0)
        {
            string ask = CanRecruit(player, pawnId, count, armyId);
            if (ask != null) return ask;
            var r = RealmOf(player);
            int free = FreeRecruits(player, count);
            Pay(r, RecruitCost(player, pawnId, count - free));
            for (int i = 0; i < free; i++) UseFree(player, Policies.MercenaryLord);
            // The timer starts only when the queue was empty. Otherwise the recruit in front keeps
            // its own timer.
            if (r.Training.Count == 0) r.TrainReadyMs = TimeMs + RecruitMsOf(player);
            for (int i = 0; i < count; i++) r.Training.Enqueue(pawnId);
            // The troop list may be shorter than the order list (an older save): it is padded
            // before this order is added.
            while (r.RecruitTroops.Count < r.RecruitOrders.Count) r.RecruitTroops.Add(0);
            r.RecruitOrders.Add(count); r.RecruitTroops.Add(armyId);
            return null;
        }

        /// <summary>Cancelling one of the barracks' recruiting orders: those villagers return,
        /// and what they cost is paid back.</summary>
        public string CancelRecruit(int player, int index)
        {
            var r = RealmOf(player);
            if (r == null || index < 0 || index >= r.RecruitOrders.Count) return "no such order";
            var kept = new List<int>(r.Training);
            // Training is one flat queue, so an order's recruits start after the sum of all
            // earlier orders.
            int start = 0; for (int i = 0; i < index; i++) start += r.RecruitOrders[i];
            // Held to the recruits actually left in the queue, so a partly trained order gives
            // back only what remains.
            int n = Math.Max(0, Math.Min(r.RecruitOrders[index], kept.Count - start));
            // Paid back at a recruit's present cost, free ones included.
            for (int i = 0; i < n; i++) Refund(r, RecruitCost(player, kept[start + i], 1));
            kept.RemoveRange(start, n);
            r.Training.Clear(); foreach (int p in kept) r.Training.Enqueue(p);
            r.RecruitOrders.RemoveAt(index);
            if (index < r.RecruitTroops.Count) r.RecruitTroops.RemoveAt(index);
            // Only cancelling the front order restarts the timer, because its recruit was the one
            // being trained.
            if (index == 0) r.TrainReadyMs = r.Training.Count > 0 ? TimeMs + RecruitMsOf(player) : 0;
            return null;
        }

        /// <summary>The Barracks' queue: a recruit whose time is up takes its villager into the
        /// troop its order named while that troop is at home, else into a troop at home (a new
        /// one if there is room for another). With nowhere to go it waits at the Barracks.</summary>
        private void TickTraining(int player, Realm r)
        {
            while (r.Training.Count > 0 && TimeMs >= r.TrainReadyMs)
            {
                WorldPlayer p = Players[player];
                if (p.Capital < 0) return;
                WorldArmy to = ArmyOf(player, r.RecruitTroops.Count > 0 ? r.RecruitTroops[0] : 0);
                if (to == null || !AtHome(to)) to = Armies.Find(a => a.Owner == player && AtHome(a));
                if (to == null)
                {
                    if (Armies.FindAll(a => a.Owner == player).Count >= MaxArmiesOf(player)) return;
                    to = NewArmy(p, 0, null);
                }
                if (AddUnits(to, new List<PawnDef> { FreshUnit(r.Training.Peek()) }) > 0) return;
                r.Training.Dequeue();
                // Each soldier takes a villager.
                r.Population = Math.Max(0, r.Population - 1);
                OrderDone(r);
                r.TrainReadyMs = TimeMs + RecruitMsOf(player);
            }
        }
    }
}
