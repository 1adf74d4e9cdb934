/*
 * Holds the World class's fixed game tables: building rows, Village Hall figures by level, era and
 * research rows, and small lookup arrays for doors, the smith, horses, seasons, the market, bands
 * and angles. Most arrays are indexed directly by a level, era, slot or resource number, and slot
 * 0 (sometimes slot 1 too) is a zero or null placeholder so that numbers counted from 1 land on
 * the right entry. The tables point at each other: a building's Tech names a TechDefs Id, From
 * names another building's Id, and Makes, Uses and AlsoMakes name resource indices that
 * TradeWeight and FairValue cover. Two fields, defsPadded and GateHp, are filled by calls during
 * type initialization. Those calls run in the order the fields appear in this file, so each one
 * sees the fields above it already set. The fields are readonly, which fixes each array reference
 * but not the elements inside the array.
 */
using System.Collections.Generic;

namespace Ixtera.Sim;

public sealed partial class World {
    /// Every kind of building, with its costs, builder time, workers and work.
    public static readonly BuildingDef[] BuildingDefs = [
        new BuildingDef {
            // The Village Hall row has a Cost of four zeros and a BuildS of 0; its per-level
            // figures are in the Hall arrays below. Each row that sets From names building 3, 4 or
            // 5 and keeps that building's Land. Barn and Livestock Farm share Farm's 3, Saw Mill
            // shares Lumber Camp's 4, and Iron Quarry and Steel Works share Quarry's 5. The level
            // lambdas work like this: Farm workers l + 1 gives 2 at level 1 and 11 at level 10.
            // Shrine workers 1 + (l - 1) / 3 uses integer division, giving 1 at levels 1-3, 2 at
            // 4-6, 3 at 7-9 and 4 at 10.
            Id = 1, Name = "Village Hall", Icon = "castle", Land = -1,
            Cost = new int[4], BuildS = 0, MaxCount = 1, MaxLevel = 20,
            Help = "The heart of your realm: 20 levels, Village (1-3), Town (4-6), City (7-9) and Capital (10-20). Its level sets housing, storage, builders and troops; its stage what you can build. From level 10 the castle covers the six plots round it.",
        },
        new BuildingDef {
            Id = 2, Name = "House", Icon = "house", Land = 0,
            Cost = [0, 40, 0, 0], BuildS = 15, MaxLevel = 10,
            Housing = Ten(l => 2 * l),
            Help = "Room for villagers: 2 a level, from 2 at level 1 to 20 at level 10. More villagers pay more taxes and work more buildings. How many houses you may have is set by the Capital (5 to 50).",
        },
        new BuildingDef {
            Id = 3, Name = "Farm", Icon = "farm", Land = 3,
            Cost = [0, 30, 0, 0], BuildS = 15, MaxLevel = 10,
            Workers = Ten(l => l + 1), Makes = 0, Rate = PlotShare(1000),
            Help = "Grows food on farmland; villagers and soldiers eat. More in summer and autumn, half in winter. Its first upgrade chooses, for good: stay a Farm, or become a Livestock Farm or a Barn.",
        },
        new BuildingDef {
            Id = 4, Name = "Lumber Camp", Icon = "wood", Land = 4,
            Cost = [30, 10, 0, 0], BuildS = 15, MaxLevel = 10,
            Workers = Ten(l => l + 1), Makes = 1, Rate = PlotShare(1000),
            Help = "Cuts wood in a forest: most buildings need it. Its first upgrade chooses, for good: stay a Lumber Camp, or become a Saw Mill (planks).",
        },
        new BuildingDef {
            Id = 5, Name = "Quarry", Icon = "stone", Land = 5,
            Cost = [20, 40, 0, 0], BuildS = 20, MaxLevel = 10,
            Workers = Ten(l => l + 1), Makes = 2, Rate = PlotShare(1000),
            Help = "Cuts stone on a quarry plot, for walls and bigger buildings. Its first upgrade chooses, for good: stay a Stone Quarry, or become an Iron Quarry or a Steel Works.",
        },
        new BuildingDef {
            Id = 6, Name = "Barracks", Icon = "barracks", Land = 0,
            Cost = Res.Of([0, 80, 40, 20]), BuildS = 30, MaxCount = 1, MaxLevel = 20,
            Workers = Ramp([2]), Rate = Each(0), Housing = Each(0), Happiness = Each(0), UseRate = Each(0),
            Help = "Levels 1-20. Recruits the jobs you picked, at level 1, into a troop at home (a queue of 10 orders; each soldier takes a villager). Job slots open at levels 1, 4, 8, 12, 16 and 20: each deals three jobs and you pick one for good. Slots 1 and 3 deal melee jobs, slots 2 and 4 ranged jobs, the rest any job.",
        },
        new BuildingDef {
            Id = 7, Name = "Market", Icon = "market", Land = 0,
            Cost = [0, 100, 60, 30], BuildS = 40, MaxCount = 2, MaxLevel = 20,
            Workers = Ramp([3, 4, 5]), Makes = 3, Rate = Twenty(MarketGoldAt),
            Happiness = Ramp([5, 8, 12]), Housing = Each(0), UseRate = Each(0),
            Help = "Levels 1-20. Traders bring gold (10 a minute at level 1 to 60 at 20), and villagers like a market. Its merchants (5 to 20 by level) carry what you sell on the Union or World market, and gifts; each carries 200 (level 1) to 500 (level 20) and walks 5 s to 2.5 s a cell.",
        },
        new BuildingDef {
            Id = 8, Name = "Shrine", Icon = "tower", Land = 0,
            Cost = [0, 40, 80, 20], BuildS = 40, MaxCount = 3, MaxLevel = 10,
            Workers = Ten(l => 1 + (l - 1) / 3), Happiness = Ten(ShrineHappiness),
            Help = "Villagers are happier and work better near it: it reaches 2 plots round itself at level 1 and one ring more every second level (6 at level 10). Houses in reach: happiness +3 (level 1) to +15 (level 10); farms, camps, quarries and other work buildings in reach: +5% to +15%. Where shrines overlap the best counts. 3 at most.",
        },
        new BuildingDef {
            Id = 9, Name = "Walls", Icon = "shield", Land = 0,
            Cost = [0, 60, 80, 0], BuildS = 30, MaxCount = 6,
            Workers = [1, 1, 2],
            Help = "Walls and a tower on your capital's ring: more guards when it is besieged, and raiders can't plunder the plot.",
        },
        new BuildingDef {
            Id = 10, Name = "Crown Tower", Icon = "castle", Land = 0,
            Cost = [500, 1500, 1500, 800], BuildS = 300, MaxCount = 1, MaxLevel = 1, Great = true,
            Workers = [4, 4, 4], Happiness = [15, 15, 15],
            Help = "The Village Age's great work. With it, a Capital of 150 villagers on 60 plots completes the era.",
        },
        new BuildingDef {
            Id = School, Name = "School", Icon = "book", Land = 0,
            Cost = Res.Of([0, 120, 80, 40]), BuildS = 40, MaxCount = 4, Era = 2,
            Workers = [2, 3, 4], Makes = 5, Rate = [6, 12, 20],
            Help = "Scholars make knowledge, which pays for research.",
        },
        new BuildingDef {
            Id = 12, Name = "Iron Mine", Icon = "iron", Land = 5,
            Cost = Res.Of([0, 80, 40, 20]), BuildS = 30, Era = 2, Tech = 1, Retired = true,
            Workers = [2, 3, 4], Makes = 4, Rate = [8, 16, 28],
            Help = "Digs iron out of a quarry plot, for the Kingdom Age's soldiers and buildings.",
        },
        new BuildingDef {
            Id = Cathedral, Name = "Great Cathedral", Icon = "tower", Land = 0,
            Cost = Res.Of([1000, 3000, 4000, 2000, 500]), BuildS = 400, MaxCount = 1, MaxLevel = 1, Great = true,
            Era = 2, Tech = 5, Workers = [6, 6, 6], Happiness = [20, 20, 20],
            Help = "The Kingdom Age's great work. With it, 400 villagers on 150 plots complete the era.",
        },
        new BuildingDef {
            Id = 14, Name = "University", Icon = "book", Land = 0,
            Cost = Res.Of([0, 300, 300, 200, 100]), BuildS = 60, MaxCount = 4, Era = 3,
            Workers = [3, 4, 5], Makes = 5, Rate = [15, 30, 50],
            Help = "Learned men and women make far more knowledge than a school.",
        },
        new BuildingDef {
            Id = 15, Name = "Harbour", Icon = "gold", Land = 0, Coast = true,
            Cost = Res.Of([0, 400, 200, 100, 50]), BuildS = 60, MaxCount = 4, Era = 3, Tech = 6,
            Workers = [3, 4, 5], Makes = 3, Rate = [25, 50, 80], Happiness = [4, 6, 8],
            Help = "Ships trade from its quay: gold, and a livelier town. It stands by the water.",
        },
        new BuildingDef {
            Id = 16, Name = "Gold Mine", Icon = "gold", Land = 5,
            Cost = Res.Of([0, 200, 100, 0, 80]), BuildS = 50, Era = 3, Tech = 7,
            Workers = [3, 4, 5], Makes = 3, Rate = [20, 40, 70],
            Help = "Gold from the rock of a quarry plot.",
        },
        new BuildingDef {
            Id = GrandLibrary, Name = "Grand Library", Icon = "book", Land = 0,
            Cost = Res.Of([2000, 6000, 8000, 5000, 2000, 2000]), BuildS = 500, MaxCount = 1, MaxLevel = 1, Great = true,
            Era = 3, Tech = 10, Workers = [8, 8, 8], Happiness = [20, 20, 20],
            Makes = 5, Rate = [60, 60, 60],
            Help = "The Empire Age's great work. With it, 1000 villagers on 300 plots complete the era.",
        },
        new BuildingDef {
            Id = ResearchLab, Name = "Research Lab", Icon = "book", Land = 0,
            Cost = Res.Of([0, 400, 600, 400, 300]), BuildS = 80, MaxCount = 5, Era = 4,
            Workers = [4, 5, 6], Makes = 5, Rate = [30, 60, 100],
            Help = "Engineers and chemists: knowledge for the modern age's research.",
        },
        new BuildingDef {
            Id = OilWell, Name = "Oil Well", Icon = "oil", Land = 0,
            Cost = Res.Of([0, 200, 300, 200, 200]), BuildS = 60, Era = 4, Tech = 11,
            Workers = [2, 3, 4], Makes = 6, Rate = [12, 24, 40],
            Help = "Pumps oil, which factories burn and armoured cars run on.",
        },
        new BuildingDef {
            Id = Factory, Name = "Factory", Icon = "hammer", Land = 0,
            Cost = Res.Of([0, 400, 800, 400, 400]), BuildS = 90, Era = 4, Tech = 12,
            Workers = [6, 8, 10], Makes = 12, Rate = [10, 20, 35],
            Uses = 9, UseRate = [4, 8, 14], AlsoUses = [(6, [3, 6, 10])],
            Help = "Nails by the barrel from steel, as long as there is oil to burn: the Industrial Age builds with them.",
        },
        new BuildingDef {
            Id = 20, Name = "Apartments", Icon = "house", Land = 0,
            Cost = Res.Of([0, 300, 600, 200, 150]), BuildS = 60, Era = 4, Tech = 12,
            Housing = [60, 100, 150],
            Help = "Blocks of flats: room for many villagers on one plot.",
        },
        new BuildingDef {
            Id = Railway, Name = "Railway", Icon = "castle", Land = 0,
            Cost = Res.Of([5000, 10000, 20000, 15000, 10000, 5000, 3000]), BuildS = 600, MaxCount = 1, MaxLevel = 1, Great = true,
            Era = 4, Tech = 15, Workers = [12, 12, 12], Happiness = [20, 20, 20],
            Help = "The Industrial Age's great work. With it, 3000 villagers on 600 plots complete the era.",
        },
        new BuildingDef {
            Id = CrystalMine, Name = "Crystal Extractor", Icon = "crystal", Land = 5,
            Cost = Res.Of([0, 0, 1000, 1000, 1000, 0, 500]), BuildS = 90, Era = 5, Tech = 16,
            Workers = [4, 5, 6], Makes = 7, Rate = [8, 16, 28],
            Help = "Drills the glowing crystal out of a quarry plot: the Space Age runs on it.",
        },
        new BuildingDef {
            Id = 24, Name = "Habitat Dome", Icon = "house", Land = 0,
            Cost = Res.Of([0, 0, 1000, 600, 600, 0, 200, 50]), BuildS = 90, Era = 5, Tech = 16,
            Housing = [150, 250, 400], Happiness = [2, 3, 4],
            Help = "A sealed dome of gardens and homes.",
        },
        new BuildingDef {
            Id = 25, Name = "Colony Ship", Icon = "castle", Land = 0,
            Cost = Res.Of([10000, 0, 30000, 30000, 30000, 20000, 10000, 5000]), BuildS = 900, MaxCount = 1, MaxLevel = 1, Great = true,
            Era = 5, Tech = 19, Workers = [20, 20, 20], Happiness = [25, 25, 25],
            Help = "The last great work: a ship to carry your people to a new world. Once it is built, launch it from the Realm card.",
        },
        new BuildingDef {
            Id = CastleWall, Name = "Castle Wall", Icon = "shield", Land = 0,
            Cost = Res.Of([0, 20, 40]), BuildS = 5, MaxCount = 400,
            Help = "A piece of wall. Close a ring of at least 8 round your land and it is strong, with archers on top and four gates made in it; a wall that closes no ring is weak.",
        },
        new BuildingDef {
            Id = Blacksmith, Name = "Blacksmith", Icon = "hammer", Land = 0,
            Cost = Res.Of([0, 80, 60, 20]), BuildS = 30, MaxCount = 1, MaxLevel = 20,
            Workers = Ramp([2, 3, 4]), Rate = Each(0), Housing = Each(0), Happiness = Each(0), UseRate = Each(0),
            Help = "Levels 1-20. Each blueprint slot (levels 1, 2, 3, 5, 7, 9, 10, 11, 13, 14, 15, 17, 18, 19) deals three blueprints - weapons and gear (head, body, cape) - and you pick one for good; at 8, 12, 16 and 20 an exclusive weapon. Forge what you know into the inventory (a queue of 10). A unit carries 1 weapon, 2 from level 8; a job's own weapon is free.",
        },
        new BuildingDef {
            Id = DrillGround, Name = "Drill Ground", Icon = "soldier", Land = 0,
            Cost = Res.Of([0, 100, 40, 30]), BuildS = 30, MaxCount = 1, MaxLevel = 20,
            Workers = Ramp([1, 2, 3]), Rate = Each(0), Housing = Each(0), Happiness = Each(0), UseRate = Each(0),
            Help = "Levels 1-20. Units and heroes train here one level at a time (a queue of 10; their troop stays home), up to half its level. A level costs food and time, and Books from level 4; a hero's food and gold. Its level takes 0% (level 1) to 40% (level 20) off the time. Jobs are picked at the Barracks.",
        },
        new BuildingDef {
            Id = Clinic, Name = "Clinic", Icon = "helmet", Land = 0,
            Cost = Res.Of([0, 50, 50]), BuildS = 30, MaxCount = 1, MaxLevel = 20,
            Workers = Ramp([1, 2, 3]), Rate = Each(0), Housing = Each(0), Happiness = Each(0), UseRate = Each(0),
            Help = "Levels 1-20. Units of yours who fall in battle may come back wounded: 40% of recruits; job units heavily (a level less) 30% of the time at Clinic level 1 down to 10% at 20, die 20% of the time at unit level 1 down to 5% at 10, and are lightly wounded otherwise. It holds 50 (level 1) to 300 (level 20) and heals them one after another (a queue of 10), for food, gold and time, 0% to 40% quicker by its level; a heal called off is paid back in full. Troops resting on it heal as at a camp.",
        },
        new BuildingDef {
            Id = 30, Name = "Barn", Icon = "farm", Land = 3,
            Cost = Res.Of([0, 120, 40, 30]), BuildS = 40, MaxCount = 1, From = 3, MaxLevel = 10,
            Workers = Ten(l => l + 1), Makes = 0, Rate = PlotShare(250),
            Help = "A Farm's first upgrade can make it a Barn, for good: a quarter of a farm's food, and it breeds the horses you order (a queue of 10; one each 120 s at level 1 to 60 s at 10, 20 food each) and stables them (10 a level). Each horse is low, medium or high: 95/5/0% at level 1 to 45/35/20% at 10; better ones run faster and spare their riders' penalties. Horses are limited to your troops x 6. Saddle units from the troop card: Knights ride best.",
        },
        new BuildingDef {
            Id = Altar, Name = "Altar of Heroes", Icon = "helmet", Land = 0,
            Cost = Res.Of([50, 150, 200, 100]), BuildS = 60, MaxCount = 1, MaxLevel = 20,
            Workers = Each(2), Rate = Each(0), Housing = Each(0), Happiness = Each(0), UseRate = Each(0),
            Help = "Heroes are recruited (a queue of 3, a minute each) and brought back here; they train at the Drill Ground. Its level sets how many heroes you keep: 1, then 2 at level 8, 3 at 14, 4 at 20. It can be at most five levels above the Village Hall.",
        },
        new BuildingDef {
            Id = CastleGate, Name = "Gate", Icon = "shield", Land = 0,
            Cost = Res.Of([0, 20, 40]), BuildS = 5, MaxCount = 0,
            Help = "A gate in a closed ring: the way in for friend and foe. Its guards fight anyone who attacks it.",
        },
        new BuildingDef {
            Id = 32, Name = "Charcoal Kiln", Icon = "wood", Land = 4,
            Cost = Res.Of([0, 60, 40, 10]), BuildS = 30, Era = 2, Tech = 1, Retired = true,
            Workers = [2, 3, 4], Makes = 8, Rate = [8, 16, 28],
            Uses = 1, UseRate = [10, 20, 34],
            Help = "Burns a forest's wood slowly into charcoal, the fuel that melts iron into steel.",
        },
        new BuildingDef {
            Id = Smelter, Name = "Smelter", Icon = "iron", Land = 0,
            Cost = Res.Of([0, 100, 120, 40, 20]), BuildS = 40, MaxCount = 4, Era = 2, Tech = 1, Retired = true,
            Workers = [3, 4, 5], Makes = 9, Rate = [4, 8, 14],
            Uses = 4, UseRate = [6, 12, 20], AlsoUses = [(8, [6, 12, 20])],
            Help = "Melts iron with charcoal into steel, for the Kingdom Age's weapons and later the Factory's nails.",
        },
        new BuildingDef {
            Id = LivestockFarm, Name = "Livestock Farm", Icon = "farm", Land = 3,
            Cost = Res.Of([0, 60, 20, 30]), BuildS = 30, From = 3, MaxLevel = 10,
            Workers = Ten(l => l + 1), Makes = 0, Rate = PlotShare(500),
            AlsoMakes = [(10, PlotShare(150)), (11, PlotShare(100))],
            Help = "Cattle and sheep instead of fields: half a farm's food, and leather (saddles, caps, armour, some weapons) and a little wool. A Farm's first upgrade can make it one, for good.",
        },
        new BuildingDef {
            Id = 40, Name = "Saw Mill", Icon = "wood", Land = 4,
            Cost = Res.Of([0, 30, 10]), BuildS = 15, From = 4, MaxLevel = 10,
            Workers = Ten(l => l + 1), Makes = 15, Rate = PlotShare(350),
            AlsoMakes = [(1, PlotShare(200))],
            Help = "Saws logs into planks, for bows, staffs, shields and the bigger buildings, and keeps a little wood. A Lumber Camp's first upgrade can make it one, for good.",
        },
        new BuildingDef {
            Id = IronQuarry, Name = "Iron Quarry", Icon = "iron", Land = 5,
            Cost = Res.Of([0, 20, 40]), BuildS = 20, From = 5, MaxLevel = 10,
            Workers = Ten(l => l + 1), Makes = 4, Rate = PlotShare(400),
            AlsoMakes = [(2, PlotShare(200))],
            Help = "Digs iron ore, for weapons and the bigger buildings, and a little stone. A Quarry's first upgrade can make it one, for good.",
        },
        new BuildingDef {
            Id = SteelWorks, Name = "Steel Works", Icon = "iron", Land = 5,
            Cost = Res.Of([0, 20, 40]), BuildS = 20, From = 5, MaxLevel = 10,
            Workers = Ten(l => l + 1), Makes = 9, Rate = PlotShare(150),
            Uses = 4, UseRate = PlotShare(300),
            Help = "Smelts your iron into steel, for higher-star weapons and the top buildings: idle with no iron in store. A Quarry's first upgrade can make it one, for good.",
        },
        new BuildingDef {
            Id = Scriptorium, Name = "Scriptorium", Icon = "book", Land = 0,
            Cost = Res.Of([0, 120, 100, 60]), BuildS = 40, MaxCount = 3, Era = 2,
            Workers = [2, 3, 4], Makes = 13, Rate = [2, 4, 7],
            Uses = 5, UseRate = [6, 12, 20], AlsoUses = [(10, [2, 4, 7])],
            Help = "Scribes bind what your scholars know into books, in leather covers. Books speed up research.",
        },
        new BuildingDef {
            Id = WarAcademy, Name = "War Academy", Icon = "barracks", Land = 0,
            Cost = Res.Of([60, 150, 150, 100]), BuildS = 50, MaxCount = 2, Era = 2,
            Workers = [2, 3, 4], Makes = 14, Rate = [1, 2, 4],
            Uses = 13, UseRate = [2, 4, 6], AlsoUses = [(3, [10, 20, 35])],
            Help = "Officers write the lessons of war into EXP Scrolls: one raises a unit a level at once, with no wait at the Drill Ground.",
        },
    ];
    /// <summary>
    /// C# runs the static field initializers of one file in textual order. PadDefs therefore runs
    /// once during type initialization, after BuildingDefs already holds every row above. The bool
    /// exists only to give that call a place to run.
    /// </summary>
    static readonly bool defsPadded = PadDefs();

    /// <summary>
    /// Slot 0 is a placeholder, so stage numbers 1 to 4 index their names directly.
    /// </summary>
    public static readonly string[] Stage = ["", "Village", "Town", "City", "Capital"];

    /// [hall level] What the Village Hall gives and costs at each level.
    public static readonly int[] HallHousing = [
        0, 10, 14, 18, 25, 32, 40, 60, 75, 90, 150, 175, 200, 230, 260, 300, 340, 385, 430, 480, 540];
    /// <summary>
    /// Like HallHousing, this array has 21 entries, for hall levels 0 to 20 against the Hall's
    /// MaxLevel of 20. Storage rises from 600 at level 1 to 42500 at level 20.
    /// </summary>
    public static readonly int[] HallStorage = [
        0, 600, 800, 1100, 1500, 2100, 2900, 4000, 5200, 6600, 10000, 12000, 14000, 16500, 19000, 22000, 25500, 29000, 33000, 37500, 42500];
    /// <summary>
    /// Builder counts by hall level: 1 at levels 1-6, 2 at 7-9, 3 at 10-13, 4 at 14-17 and 5 at
    /// 18-20.
    /// </summary>
    public static readonly int[] HallBuilders = [0, 1, 1, 1, 1, 1, 1, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5];
    /// <summary>
    /// The figure is 0 at level 1, 6 at level 2 and 850 at level 20. Like the other Hall arrays, it
    /// is indexed by hall level.
    /// </summary>
    public static readonly int[] HallPopulation = [
        0, 0, 6, 10, 15, 25, 35, 50, 70, 95, 130, 170, 220, 280, 350, 430, 520, 600, 680, 760, 850];
    /// <summary>
    /// Rows 0 and 1 are null, so only levels 2 to 20 carry a cost, and indexing with 0 or 1 yields
    /// null rather than a zero cost. Every row has four values: the first is always 0, and the
    /// third always equals the fourth. For example, level 3 costs 140, 70 and 70 in the last three
    /// places.
    /// </summary>
    public static readonly int[][] HallCost = [
        null, null, [0, 80, 40, 40], [0, 140, 70, 70], [0, 200, 100, 100], [0, 300, 180, 180],
        [0, 420, 280, 280], [0, 600, 400, 400], [0, 800, 600, 600], [0, 1100, 850, 850],
        [0, 1500, 1200, 1200], [0, 2000, 1600, 1600], [0, 2600, 2100, 2100], [0, 3300, 2700, 2700],
        [0, 4100, 3400, 3400], [0, 5000, 4200, 4200], [0, 6000, 5100, 5100], [0, 7200, 6100, 6100],
        [0, 8500, 7300, 7300], [0, 10000, 8600, 8600], [0, 12000, 10200, 10200]];
    /// <summary>
    /// Hall levels 0 and 1 take no build time. Time then rises from 30 at level 2 to 1200 at level
    /// 20, in the same unit as each building's BuildS.
    /// </summary>
    public static readonly int[] HallBuildS = [
        0, 0, 30, 45, 60, 75, 90, 120, 150, 180, 240, 300, 360, 420, 480, 600, 720, 840, 960, 1080, 1200];

    /// <summary>
    /// LevelCost and LevelTime are paired by index, with slot 0 at zero in both; slot 3, for
    /// example, holds 6000 and 4.
    /// </summary>
    public static readonly int[] LevelCost = [0, 1000, 2500, 6000];
    public static readonly int[] LevelTime = [0, 1, 2, 4];
    /// <summary>
    /// These are four kind numbers in the same numbering as the Troops lists in TechDefs below.
    /// </summary>
    public static readonly int[] RecruitKinds = [3101, 3201, 3301, 3401];
    /// <summary>
    /// Three rising values, 6, 10 and 15, so an index of 3 or more is out of range.
    /// </summary>
    public static readonly int[] WallGuards = [6, 10, 15];
    /// <summary>
    /// Index 0 reads "None", so a zero zone number still has a name to show.
    /// </summary>
    public static readonly string[] ZoneNames = ["None", "Farms", "Homes", "Industry", "Trade"];
    /// <summary>
    /// Six names, read by index.
    /// </summary>
    public static readonly string[] StoryLords = ["baron", "warlord", "duke", "admiral", "magnate", "overseer"];
    /// <summary>
    /// Each key is a resource name and an amount joined by a colon, mapped to a small count. The
    /// index-initializer form assigns entries, so a repeated key would replace the earlier value
    /// rather than throw. Looking up an unlisted key through the indexer throws
    /// KeyNotFoundException, while TryGetValue returns false.
    /// </summary>
    public static readonly Dictionary<string, int> StoryGifts = new() {
        ["gold:150"] = 1,
        ["gold:300"] = 2,
        ["stone:300"] = 1,
        ["gold:1000"] = 4,
        ["iron:1000"] = 1,
        ["knowledge:1000"] = 1,
        ["oil:1000"] = 1,
    };

    /// <summary>
    /// DoorBonus, DoorCost and DoorSeconds are paired by index, and only indices 2 to 5 carry
    /// values. Indices 0 and 1 hold zero bonus, zero seconds and a null cost.
    /// </summary>
    public static readonly int[] DoorBonus = [0, 0, 25, 50, 80, 120];
    /// <summary>
    /// From index 2 to 5 every cost figure doubles: 150, 300, 600 and 1200 in the second place; 300
    /// up to 2400 in the third; 80 up to 640 in the fourth.
    /// </summary>
    public static readonly int[][] DoorCost = [
        null, null, Res.Of([0, 150, 300, 80]), Res.Of([0, 300, 600, 160]),
        Res.Of([0, 600, 1200, 320]), Res.Of([0, 1200, 2400, 640])];
    /// <summary>
    /// These also double from step to step: 60, 120, 240 and then 480.
    /// </summary>
    public static readonly int[] DoorSeconds = [0, 0, 60, 120, 240, 480];
    /// <summary>
    /// There are six levels, ascending. The last is 20, the Barracks' MaxLevel, so the final slot
    /// opens only at full level.
    /// </summary>
    public static readonly int[] JobSlotLevels = [1, 4, 8, 12, 16, 20];

    /// <summary>
    /// Slot 0 is a placeholder; the building rows use Era values 2 to 5 against these names.
    /// </summary>
    public static readonly string[] EraNames = ["", "Village Age", "Kingdom Age", "Empire Age", "Industrial Age", "Space Age"];
    /// <summary>
    /// All six arrays are indexed by era number 1 to 5. EraPopulationOf and EraPlotsOf give 150 and
    /// 60 for era 1, 400 and 150 for era 2, 1000 and 300 for era 3, and 3000 and 600 for era 4, the
    /// same pairs the great-work help texts quote. Era 5 holds 0 in both. EraStorage doubles each
    /// era, from 1 to 16.
    /// </summary>
    public static readonly int[]
        EraOutput = [0, 100, 150, 220, 320, 450],
        EraHallHousing = [0, 0, 100, 300, 800, 1600],
        EraStorage = [0, 1, 2, 4, 8, 16],
        EraPopulationOf = [0, 150, 400, 1000, 3000, 0],
        EraPlotsOf = [0, 60, 150, 300, 600, 0],
        /// The great work that completes each era.
        GreatWorkOf = [0, GreatWork, Cathedral, GrandLibrary, Railway, ColonyShip];

    /// <summary>
    /// The Ids run 1 to 19 in order, five to an era for eras 2 to 4 and four for era 5. Each era's
    /// last tech (5, 10, 15, 19) is the Tech value on that era's great-work row in BuildingDefs.
    /// Other building rows point at 1, 6, 7, 11, 12 and 16. Troops holds pairs of numbers, two or
    /// four values in this table, each a small number from 0 to 4 followed by a larger kind number.
    /// </summary>
    public static readonly TechDef[] TechDefs =
        [
            new TechDef { Id = 1, Era = 2, Name = "Iron Working", Knowledge = 80, Seconds = 60, Help = "Iron Mines on quarry plots." },
            new TechDef { Id = 2, Era = 2, Name = "Orders of War", Knowledge = 150, Seconds = 90, Help = "Archmages and warlords.", Troops = [3, 3404, 0, 3105] },
            new TechDef { Id = 3, Era = 2, Name = "Crossbows", Knowledge = 150, Seconds = 90, Help = "Crossbow rangers and guardians.", Troops = [2, 3302, 1, 3202] },
            new TechDef { Id = 4, Era = 2, Name = "Siegecraft", Knowledge = 200, Seconds = 120, Help = "Catapults, which smash castle doors.", Troops = [4, 3501] },
            new TechDef { Id = 5, Era = 2, Name = "Cathedral Builders", Knowledge = 400, Seconds = 180, Help = "The Great Cathedral, the Kingdom Age's great work." },
            new TechDef { Id = 6, Era = 3, Name = "Navigation", Knowledge = 300, Seconds = 90, Help = "Harbours by the water: trade and gold." },
            new TechDef { Id = 7, Era = 3, Name = "Banking", Knowledge = 300, Seconds = 90, Help = "Gold Mines on quarry plots." },
            new TechDef { Id = 8, Era = 3, Name = "Gunpowder", Knowledge = 500, Seconds = 150, Help = "Musketeers and cannons.", Troops = [2, 5301, 4, 5501] },
            new TechDef { Id = 9, Era = 3, Name = "Pike and Shot", Knowledge = 400, Seconds = 120, Help = "Royal guards and grenadiers.", Troops = [1, 5201, 3, 5401] },
            new TechDef { Id = 10, Era = 3, Name = "Printing Press", Knowledge = 800, Seconds = 240, Help = "The Grand Library, the Empire Age's great work." },
            new TechDef { Id = 11, Era = 4, Name = "Oil Drilling", Knowledge = 1000, Seconds = 120, Help = "Oil Wells." },
            new TechDef { Id = 12, Era = 4, Name = "Mass Production", Knowledge = 1200, Seconds = 150, Help = "Factories (steel from oil) and Apartments." },
            new TechDef { Id = 13, Era = 4, Name = "Rifling", Knowledge = 1500, Seconds = 180, Help = "Riflemen and trench raiders.", Troops = [2, 6301, 0, 6101] },
            new TechDef { Id = 14, Era = 4, Name = "Engines", Knowledge = 2000, Seconds = 210, Help = "Flamethrowers and field guns.", Troops = [3, 6401, 4, 6501] },
            new TechDef { Id = 15, Era = 4, Name = "Railways", Knowledge = 3000, Seconds = 300, Help = "The Railway, the Industrial Age's great work." },
            new TechDef { Id = 16, Era = 5, Name = "Crystal Mining", Knowledge = 4000, Seconds = 180, Help = "Crystal Extractors and Habitat Domes." },
            new TechDef { Id = 17, Era = 5, Name = "Robotics", Knowledge = 6000, Seconds = 240, Help = "Mechs and drones.", Troops = [1, 8201, 3, 8401] },
            new TechDef { Id = 18, Era = 5, Name = "Lasers", Knowledge = 6000, Seconds = 240, Help = "Space rangers and exo-troopers.", Troops = [2, 8301, 0, 8101] },
            new TechDef { Id = 19, Era = 5, Name = "Starship", Knowledge = 10000, Seconds = 420, Help = "The Colony Ship: the last great work." },
        ];

    /// <summary>
    /// Built through Res.Of from four figures, like the building costs.
    /// </summary>
    public static readonly int[] RerollCost = Res.Of([0, 100, 80, 150]);

    /// <summary>
    /// Eighteen ascending levels, which include 8, 12, 16 and 20.
    /// </summary>
    public static readonly int[] OldSmithSlotLevels = [
        1, 2, 3, 5, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20];
    /// <summary>
    /// The levels are ascending. Counting the entries at or below an Altar level gives 1 at levels
    /// 1-7, 2 at 8-13, 3 at 14-19 and 4 at 20.
    /// </summary>
    public static readonly int[] AltarForHeroes = [1, 8, 14, 20];

    /// <summary>
    /// Three grades indexed 0 to 2, the same length as BreedSeconds and Stabling below.
    /// </summary>
    public static readonly string[] HorseNames = ["low", "medium", "high"];
    public static readonly string[] SeasonNames = ["Spring", "Summer", "Autumn", "Winter"];
    /// <summary>
    /// Indexed like SeasonNames: Spring 100, Summer 120, Autumn 130, Winter 50. The four values sum
    /// to 400, so the average over a year is 100, and winter's value is half of spring's.
    /// </summary>
    public static readonly int[] SeasonFood = [100, 120, 130, 50];

    /// <summary>
    /// Fixed hex coordinates, built once when the type initializes.
    /// </summary>
    public static readonly Hex ShapeAnchor = new(2, -4);
    public static readonly Hex HeroFront = new(1, -3);

    /// <summary>
    /// Ten ascending levels, which include 8 and 16 from ExclusiveSlotLevels.
    /// </summary>
    public static readonly int[] SmithSlotLevels = [1, 3, 5, 7, 8, 10, 12, 15, 16, 18];
    /// <summary>
    /// ExclusiveSlotLevels, ExclusiveSlotTier and ExclusiveSlotEffects are paired by index. Level 8
    /// goes with 1 and 1, and level 16 with 2 and 2.
    /// </summary>
    public static readonly int[] ExclusiveSlotLevels = [8, 16];
    public static readonly int[] ExclusiveSlotTier = [1, 2];
    public static readonly int[] ExclusiveSlotEffects = [1, 2];

    /// <summary>
    /// Eight kind numbers, with repeats. RobberBand holds 4201 three times, 4202 and 4204 twice
    /// each, and 4203 once.
    /// </summary>
    public static readonly int[] RobberBand = [4201, 4202, 4201, 4204, 4202, 4203, 4201, 4204];
    /// <summary>
    /// The same four numbers as RobberBand, but weighted differently: 4202 three times, 4204 and
    /// 4203 twice each, and 4201 once.
    /// </summary>
    public static readonly int[] PirateBand = [4202, 4204, 4202, 4203, 4202, 4204, 4201, 4203];

    /// <summary>
    /// Slot 0 is 0, and the rest double: 5, 10, 20.
    /// </summary>
    public static readonly int[] MerchantsByLevel = [0, 5, 10, 20];

    /// How long a listing stays on the market.
    public static readonly int[] ListingMs = [1_800_000, 7_200_000, 21_600_000];
    /// <summary>
    /// Paired by index with ListingMs above: 1,800,000 ms is 30 minutes, 7,200,000 is 2 hours and
    /// 21,600,000 is 6 hours.
    /// </summary>
    public static readonly string[] ListingNames = ["30 min", "2 h", "6 h"];

    /// <summary>
    /// TradeWeight and FairValue each hold 16 entries, indexed by resource, which covers every
    /// Makes value in the building rows (0 to 15). Entry 5, the value School, University and
    /// Research Lab use as Makes, is 0 in both arrays.
    /// </summary>
    public static readonly int[] TradeWeight = [1, 1, 1, 2, 3, 0, 4, 6, 2, 3, 2, 2, 3, 4, 6, 2];
    /// <summary>
    /// This array is paired with TradeWeight by resource index.
    /// </summary>
    public static readonly int[] FairValue = [10, 10, 12, 20, 30, 0, 40, 60, 15, 45, 20, 15, 50, 60, 120, 25];

    /// <summary>
    /// This array has 21 entries, indexed by hall level like the Hall arrays: 3 at level 1, rising
    /// to 15 at level 20.
    /// </summary>
    public static readonly int[] TroopsByHall = [
        0, 3, 4, 4, 5, 6, 6, 7, 7, 8, 9, 9, 10, 11, 11, 12, 12, 13, 14, 14, 15];
    /// <summary>
    /// There are five names; index 0 is the no-formation choice.
    /// </summary>
    public static readonly string[] FormNames = ["No formation", "Your own", "Battle line", "Wedge", "Rangers ahead"];
    /// <summary>
    /// BreedSeconds and Stabling each have three entries, so they line up by index with HorseNames.
    /// </summary>
    public static readonly int[] BreedSeconds = [120, 90, 60];
    public static readonly int[] Stabling = [10, 25, 50];
    /// <summary>
    /// MakeGates runs during type initialization, after every field above it in this file is set. A
    /// field declared below it would still be null or zero at that point.
    /// </summary>
    public static readonly int[] GateHp = MakeGates();
    /// <summary>
    /// Three figures passed through Res.Of, like the short wall and gate costs.
    /// </summary>
    public static readonly int[] EdgeCost = Res.Of([0, 15, 30]);
    /// <summary>
    /// Three entries, doubling as the non-zero part of LevelTime does: 1, 2, 4.
    /// </summary>
    public static readonly int[] RingLevelTimes = [1, 2, 4];

    /// Sine of 0 to 90 degrees, times 1000.
    public static readonly short[] Sin90 = [
        0, 17, 35, 52, 70, 87, 105, 122, 139, 156, 174, 191, 208, 225, 242, 259, 276, 292, 309, 326,
        342, 358, 375, 391, 407, 423, 438, 454, 469, 485, 500, 515, 530, 545, 559, 574, 588, 602, 616, 629,
        643, 656, 669, 682, 695, 707, 719, 731, 743, 755, 766, 777, 788, 799, 809, 819, 829, 839, 848, 857,
        866, 875, 883, 891, 899, 906, 914, 921, 927, 934, 940, 946, 951, 956, 961, 966, 970, 974, 978, 982,
        985, 988, 990, 993, 995, 996, 998, 999, 999, 1000, 1000];
}
