using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim
{
public sealed partial class World
{
    /// <summary>
    /// Reads what Save wrote; throws if the file is somebody else's, a saving from a
    /// newer build, or cut short.
    /// </summary>
    private static World Read(BinaryReader r)
    {
        // The stream must start with this exact header value. Any other value rejects it before
        // anything else is read.
        if (r.ReadInt32() != 1094931031) throw new InvalidDataException("not a saved world");
        // Every block below is gated on this number, so an older save skips the fields it never
        // wrote and those members keep their defaults or get converted later.
        int version = r.ReadInt32();
        if (version < 1 || version > SaveVersion)
            throw new InvalidDataException("saved world version " + version);
        // ReadArmy and its helpers take the version from this static field rather than from a
        // parameter, so it has to be set before the first army is read.
        readVersion = version;
        // Both lists are static, so whatever the previous read left in them is dropped. They fill
        // only from saves older than version 18 and are handed to ConvertTo18 after the end
        // marker.
        oldDrills.Clear();
        oldMarks.Clear();
        int width = r.ReadInt32();
        int height = r.ReadInt32();
        var map = new WorldMap(width, height);
        // Fills the map's Type array and then its Level array, Count entries each, in the order
        // they were written.
        r.Read(map.Type, 0, map.Count);
        r.Read(map.Level, 0, map.Count);
        // The seed given here is replaced at once by the saved generator state, so random draws
        // resume where the saved world stopped.
        var world = new World(map, 1u);
        world.rng = r.ReadUInt32();
        world.TimeMs = ReadTime(r);
        world.StepMs = r.ReadInt32();
        world.nextArmyId = r.ReadInt32();
        world.Watcher = r.ReadInt32();
        ReadInts(r, world.Owner);
        int players = r.ReadInt32();
        for (int i = 0; i < players; i++)
        {
            // Seeing is sized to the map before ReadShorts fills it, so the two must have the same
            // cell count as the map read above.
            var p = new WorldPlayer
            {
                Id = r.ReadInt32(), Name = r.ReadString(), Bot = r.ReadBoolean(),
                Hero = r.ReadInt32(), Capital = r.ReadInt32(), Tiles = r.ReadInt32(),
                NextThinkMs = ReadTime(r), NextMusterMs = ReadTime(r), TruceUntilMs = ReadTime(r),
                Guard = r.ReadInt32(), Banner = r.ReadInt32(), Seeing = new short[map.Count],
            };
            // Fields added in later versions are read only when present. Older saves leave
            // ExtraTroops and Team at their defaults.
            if (version >= 5) p.ExtraTroops = r.ReadInt32();
            if (version >= 8) p.Team = r.ReadInt32();
            // A stored level of 0 or below reads as 1.
            if (version >= 16) p.Level = Math.Max(1, r.ReadInt32());
            ReadShorts(r, p.Seeing);
            p.Seen = ReadBytes(r);
            world.Players.Add(p);
        }
        int armies = r.ReadInt32();
        // Armies are added in saved order, because battles, camp raids and the per-army blocks
        // further down refer to them by their position in this list.
        for (int i = 0; i < armies; i++) world.Armies.Add(ReadArmy(r));
        world.nextBattleId = r.ReadInt32();
        world.BattlesFought = r.ReadInt32();
        world.GarrisonsHeld = r.ReadInt32();
        world.PlotsTakenInBattle = r.ReadInt32();
        world.cleared = ReadBytes(r);
        int battles = r.ReadInt32();
        for (int i = 0; i < battles; i++)
        {
            var b = new WorldBattle
            {
                Id = r.ReadInt32(), Cell = r.ReadInt32(), StartMs = ReadTime(r),
                Garrison = r.ReadBoolean(), Siege = r.ReadBoolean(),
            };
            if (version >= 4) b.Wall = r.ReadBoolean();
            if (version >= 5) b.Defender = r.ReadInt32();
            int rosters = r.ReadInt32();
            for (int j = 0; j < rosters; j++) b.Players.Add(r.ReadInt32());
            // Battle.ReadFrom is given the version directly, unlike ReadArmy, which reads the
            // static field.
            b.Battle = Battle.ReadFrom(r, version);
            int linked = r.ReadInt32();
            for (int j = 0; j < linked; j++)
            {
                // Each pair is a position in the battle's own army list and a position in
                // world.Armies. This is why every army has to be read before any battle.
                int unit = r.ReadInt32(), army = r.ReadInt32();
                b.Sides[b.Battle.Armies[unit]] = world.Armies[army];
            }
            if (version >= 5)
                for (int j = r.ReadInt32(); j > 0; j--)
                {
                    int armyIndex = r.ReadInt32(), from = r.ReadInt32();
                    // From version 5, queued armies are stored as a world army position plus a
                    // from value, resolved here to the army object.
                    b.Queue.Add((world.Armies[armyIndex], from));
                }
            world.Battles.Add(b);
        }
        world.CapitalTruceMs = r.ReadInt32();
        world.TowerId = r.ReadInt32();
        world.TowerLevel = r.ReadInt32();
        world.CityGuard = r.ReadInt32();
        world.CapitalsTaken = r.ReadInt32();
        int fallenStill = r.ReadInt32();
        for (int i = 0; i < fallenStill; i++) world.FallenCapitals.Add(r.ReadInt32());
        world.PvE = r.ReadBoolean();
        world.nextEconomyMs = ReadTime(r);
        int realms = r.ReadInt32();
        for (int i = 0; i < realms; i++)
        {
            // A false flag keeps a null placeholder, so later realms stay at their saved
            // positions. The drill entries below record the position i.
            if (!r.ReadBoolean()) { world.Realms.Add(null); continue; }
            var realm = new Realm();
            // The number of goods slots grew over versions. For example, a version 3 save has 4
            // slots and a version 20 save has Res.CountBefore30. Slots beyond the stored count
            // keep their defaults, and the same count governs Income and Upkeep.
            int goodSlots = version >= 30 ? Res.Count
                : version >= 16 ? Res.CountBefore30
                : version >= 4 ? Res.CountBefore16 : 4;
            for (int g = 0; g < goodSlots; g++) realm.Stock[g] = r.ReadInt64();
            realm.Population = r.ReadInt32();
            realm.Happiness = r.ReadInt32();
            realm.TaxRate = r.ReadInt32();
            realm.HallLevel = r.ReadInt32();
            realm.HallReadyMs = ReadTime(r);
            for (int g = 0; g < goodSlots; g++) realm.Income[g] = r.ReadInt32();
            for (int g = 0; g < goodSlots; g++) realm.Upkeep[g] = r.ReadInt32();
            realm.Housing = r.ReadInt32();
            realm.Jobs = r.ReadInt32();
            realm.Workers = r.ReadInt32();
            realm.HappinessTarget = r.ReadInt32();
            // HappinessWhy is a count followed by that many text-and-amount pairs.
            int why = r.ReadInt32();
            for (int w = 0; w < why; w++)
                realm.HappinessWhy.Add((r.ReadString(), r.ReadInt32()));
            realm.GrowMs = r.ReadInt32();
            realm.LeaveMs = r.ReadInt32();
            int queued = r.ReadInt32();
            for (int q = 0; q < queued; q++) realm.Training.Enqueue(r.ReadInt32());
            realm.TrainReadyMs = ReadTime(r);
            realm.Starving = r.ReadBoolean();
            if (version >= 4)
            {
                realm.Era = r.ReadInt32();
                realm.Techs = r.ReadInt64();
                realm.Researching = r.ReadInt32();
                realm.ResearchReadyMs = ReadTime(r);
                realm.Launched = r.ReadBoolean();
            }
            if (version >= 5)
            {
                int arms = r.ReadInt32();
                for (int a = 0; a < arms; a++)
                {
                    int item = r.ReadInt32();
                    realm.Armoury[item] = r.ReadInt32();
                }
                int moulds = r.ReadInt32();
                for (int m = 0; m < moulds; m++) realm.Forging.Enqueue(r.ReadInt32());
                realm.ForgeReadyMs = ReadTime(r);
                // Each drill entry holds three integers. The realm position, cell and unit are
                // stored in oldDrills for ConvertTo18.
                int drilled = r.ReadInt32();
                for (int d = 0; d < drilled; d++)
                {
                    int cell = r.ReadInt32(), unit = r.ReadInt32(), days = r.ReadInt32();
                    oldDrills.Add((i, cell, unit));
                }
            }
            if (version >= 7)
            {
                realm.Horses = r.ReadInt32();
                realm.BreedReadyMs = ReadTime(r);
            }
            world.Realms.Add(realm);
        }
        // The building array is allocated only when this flag is set. Otherwise Buildings keeps
        // what the constructor gave it.
        bool guarded = r.ReadBoolean();
        if (guarded)
        {
            world.Buildings = new Building[map.Count];
            int placed = r.ReadInt32();
            for (int i = 0; i < placed; i++)
            {
                // c is a map cell index. buildingCells collects every cell that received a
                // building.
                int c = r.ReadInt32();
                world.Buildings[c] = new Building
                {
                    Type = r.ReadInt32(), Level = r.ReadInt32(),
                    ReadyMs = ReadTime(r), Staff = r.ReadInt32(),
                };
                world.buildingCells.Add(c);
            }
        }
        world.Zones = ReadBytes(r);
        int garrisoned = r.ReadInt32();
        for (int i = 0; i < garrisoned; i++)
        {
            int cell = r.ReadInt32();
            // Story garrisons are keyed by cell, each with its own list of defenders.
            world.StoryGarrisons[cell] = ReadDefs(r);
        }
        world.Threats = r.ReadBoolean();
        world.ThreatFirstMs = r.ReadInt32();
        world.ThreatEveryMs = r.ReadInt32();
        world.MaxCamps = r.ReadInt32();
        world.FirstRaidMs = r.ReadInt32();
        world.RaidEveryMs = r.ReadInt32();
        // Saves before version 17 stored a shorter raid interval. For example, 60000 read from
        // such a save becomes 300000.
        if (version < 17) world.RaidEveryMs *= 5;
        world.nextCampId = r.ReadInt32();
        world.wilds = r.ReadInt32();
        ReadIntMap(r, world.campsBeaten);
        ReadTimeMap(r, world.nextThreatMs);
        ReadTimeMap(r, world.lastRaidMs);
        int camps = r.ReadInt32();
        for (int i = 0; i < camps; i++)
        {
            var c = new ThreatCamp
            {
                Id = r.ReadInt32(), Cell = r.ReadInt32(), Kind = r.ReadInt32(),
                Target = r.ReadInt32(), Level = r.ReadInt32(), Ship = r.ReadInt32(),
            };
            c.Captives = r.ReadInt32();
            int lootGoods = version >= 30 ? Res.Count
                : version >= 16 ? Res.CountBefore30
                : version >= 4 ? Res.CountBefore16 : 4;
            for (int g = 0; g < lootGoods; g++) c.Loot[g] = r.ReadInt64();
            c.Band.AddRange(ReadDefs(r));
            c.NextRaidMs = ReadTime(r);
            int engaged = r.ReadInt32();
            // A negative value means the camp has no raiding army. Any other value is a position
            // in world.Armies.
            c.Raid = engaged >= 0 ? world.Armies[engaged] : null;
            c.RaidTarget = r.ReadInt32();
            world.Camps.Add(c);
        }
        // The design table is optional, and Designs is set only when the flag is true.
        if (r.ReadBoolean())
        {
            var table = new DesignTable();
            int made = r.ReadInt32();
            for (int i = 0; i < made; i++)
            {
                var design = new DesignTable.Entry
                {
                    Id = r.ReadString(), Land = r.ReadInt32(), Level = r.ReadInt32(),
                    Weight = r.ReadInt32(), Special = r.ReadBoolean(),
                };
                design.Plan.Radius = r.ReadInt32();
                int plots = r.ReadInt32();
                for (int j = 0; j < plots; j++)
                {
                    // C# evaluates arguments left to right, so Q is read before R, and both are
                    // read before the byte in the tuple below.
                    var h = new Hex(r.ReadInt32(), r.ReadInt32());
                    design.Plan.Cells.Add((h, r.ReadByte()));
                }
                int army = r.ReadInt32();
                for (int j = 0; j < army; j++)
                    design.Plan.Defenders.Add((r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
                table.Entries.Add(design);
            }
            ReadIntMap(r, table.Painted);
            world.Designs = table;
        }
        int stories = r.ReadInt32();
        for (int i = 0; i < stories; i++)
        {
            string key = r.ReadString();
            world.StoryPlaces[key] = r.ReadInt32();
        }
        // Weather was first saved in version 2, so version 1 worlds keep the constructor's weather
        // state.
        if (version >= 2)
        {
            world.WeatherOn = r.ReadBoolean();
            world.weatherRng = r.ReadUInt32();
            world.nextFrontId = r.ReadInt32();
            world.nextWeatherMs = ReadTime(r);
            world.windX = r.ReadInt32();
            world.windY = r.ReadInt32();
            world.nextWindMs = ReadTime(r);
            int fronts = r.ReadInt32();
            for (int i = 0; i < fronts; i++)
            {
                var f = new WeatherFront
                {
                    Id = r.ReadInt32(), Kind = (Sky)r.ReadByte(),
                    X = r.ReadInt32(), Y = r.ReadInt32(), Vx = r.ReadInt32(), Vy = r.ReadInt32(),
                    Radius = r.ReadInt32(), StartMs = ReadTime(r), EndMs = ReadTime(r),
                };
                // From version 3, fronts carry their own level, trend, next change time and drift.
                if (version >= 3)
                {
                    f.Level = (WeatherLevel)r.ReadByte();
                    f.Rising = r.ReadBoolean();
                    f.NextMs = ReadTime(r);
                    f.DriftX = r.ReadInt32();
                    f.DriftY = r.ReadInt32();
                }
                else
                {
                    // worlds saved before weather evolved: what was drawn is what it was
                    f.Level = f.Kind == Sky.Storm ? WeatherLevel.Storm
                        : f.Kind == Sky.Rain ? WeatherLevel.Raining
                        : WeatherLevel.Cloudy;
                    f.Rising = false;
                    // The first change comes 300000 ms after the loaded time. EndMs overwrites the
                    // end time read just above.
                    f.NextMs = world.TimeMs + 300_000;
                    f.EndMs = int.MaxValue;
                }
                world.Fronts.Add(f);
            }
            if (version >= 3)
            {
                world.nextFormMs = ReadTime(r);
                world.WindDir = r.ReadInt32();
                world.WindSpeed = r.ReadInt32();
                world.windDirTarget = r.ReadInt32();
                world.windSpeedTarget = r.ReadInt32();
            }
        }
        // From here on, each block is either read when the version has it or derived by a Convert,
        // Upgrade or Grant call from what has already been read. Writes must follow this same
        // order.
        if (version >= 10) world.ReadPolicies(r);
        if (version >= 11) world.ReadTrade(r);
        if (version >= 12) world.FormationZones = ZoneTable.Read(r);
        if (version >= 13) world.ReadArms(r);
        else world.GrantKnownBlueprints();
        if (version >= 14)
        {
            world.ReadRings(r);
            // Wall edge and gate are read per battle in the order the battles were added above.
            foreach (var wb in world.Battles)
            {
                wb.WallEdge = r.ReadInt32();
                wb.Gate = r.ReadBoolean();
            }
            world.ReadV14(r);
        }
        else world.UpgradeTo14();
        if (version >= 15)
        {
            world.ReadHeroes(r);
            // ReadSeconds walks Armies in list order, so it must follow the army block.
            world.ReadSeconds(r);
        }
        if (version >= 18) world.ReadJobs(r);
        if (version >= 19) world.ReadClinic(r);
        if (version >= 20) world.ReadShapes(r);
        else world.ConvertTo20();
        if (version >= 21) world.ReadBuildQueue(r);
        if (version >= 22)
            foreach (var p in world.Players) p.StartHero = r.ReadBoolean();
        else
            foreach (var p in world.Players) p.StartHero = !p.Bot && p.Capital >= 0;
        if (version >= 24) world.ReadQueues(r);
        else world.ConvertTo24();
        if (version >= 25) world.ReadSmith(r);
        else world.ConvertTo25();
        if (version >= 26) world.ReadDrill(r);
        else world.ConvertTo26();
        if (version >= 27) world.ReadGear(r);
        if (version >= 29) world.nextBotDrillMs = r.ReadInt64();
        if (version >= 30) world.ReadLand(r);
        else world.ConvertTo30();
        if (version >= 31) world.ReadRecruits(r);
        else world.ConvertTo31();
        if (version >= 32) world.ReadForge(r);
        else world.ConvertTo32();
        // The end marker checks that the blocks read line up with what was written. Any other
        // value rejects the stream.
        int end = r.ReadInt32();
        if (end != 1162757153) throw new InvalidDataException("saved world is cut short");
        // The conversions below run only after the end marker passes, so a rejected stream is
        // never converted.
        if (version < 2) world.RebuildVision();
        // the walls and their straight stretches come from the plots and buildings just read
        world.RecomputeWalls();
        if (version < 5) world.SplitBigTroops();
        if (version < 18) world.ConvertTo18(oldDrills, oldMarks);
        // The static lists are emptied after use, so they do not keep holding this world's armies
        // between reads.
        oldDrills.Clear();
        oldMarks.Clear();
        // Camps within one step of each capital are removed. A negative Capital means the player
        // has none.
        foreach (var p in world.Players)
            if (p.Capital >= 0) world.ClearCampsAround(p.Capital, 1);
        return world;
    }

    /// <summary>
    /// Reads one army's fields in saved order. The version gates use readVersion, which Read sets
    /// before calling here.
    /// </summary>
    private static WorldArmy ReadArmy(BinaryReader r)
    {
        var a = new WorldArmy
        {
            Id = r.ReadInt32(), Owner = r.ReadInt32(), Cell = r.ReadInt32(),
        };
        int steps = r.ReadInt32();
        for (int i = 0; i < steps; i++) a.Path.Add(r.ReadInt32());
        a.StepStartMs = ReadTime(r);
        a.StepMs = r.ReadInt32();
        a.Target = r.ReadInt32();
        a.Troops.AddRange(ReadDefs(r));
        a.Hero = ReadLoadout(r);
        a.Priority = ReadIntArray(r);
        a.BattleId = r.ReadInt32();
        a.Posted = r.ReadBoolean();
        // Goal was first saved in version 4.
        if (readVersion >= 4) a.Goal = r.ReadInt32();
        if (readVersion >= 5)
        {
            a.Formation = r.ReadByte();
            a.Slots = ReadBytes(r);
            int mark = r.ReadInt32();
            // Marks are remembered only for saves older than version 18, and only when positive, for
            // ConvertTo18 to use.
            if (readVersion < 18 && mark > 0) oldMarks[a] = mark;
        }
        if (readVersion >= 9) a.Exclusive = ExclusiveGear.Read(r);
        if (readVersion >= 12)
        {
            // A negative count leaves Places unset. Otherwise n shorts are read, which ShapeOf
            // uses as q,r pairs per unit.
            int n = r.ReadInt32();
            if (n >= 0)
            {
                a.Places = new short[n];
                for (int i = 0; i < n; i++) a.Places[i] = r.ReadInt16();
            }
        }
        if (readVersion >= 23)
        {
            // March fields exist only from version 23. Older armies keep their defaults.
            a.MarchFrom = r.ReadInt32();
            a.MarchStartMs = ReadTime(r);
            a.FixedStepMs = r.ReadInt32();
            a.Returning = r.ReadBoolean();
        }
        return a;
    }

    /// <summary>What kind a unit carries in its second hand; none for a unit that never carries one.</summary>
    public static int SecondOf(WorldArmy a, int unit)
    {
        // Zero means no second weapon. A missing list or an out-of-range unit also gives 0 rather
        // than throwing.
        if (a.Second == null || unit < 0 || unit >= a.Second.Count) return 0;
        return a.Second[unit];
    }

    /// <summary>The unit that carries the exclusive weapon, wherever it has been carried to.</summary>
    public static int CarrierOf(WorldArmy a)
    {
        // No exclusive weapon gives -1. FindIndex below also gives -1 when no unit fits.
        if (a.Exclusive == null) return -1;
        // Whoever held it last, while it still fits that unit; otherwise the first that fits.
        if (a.ExclusiveUnit >= 0 && a.ExclusiveUnit < a.Troops.Count
            && Exclusives.Fits(a.Exclusive.Id, a.Troops[a.ExclusiveUnit].Id))
            return a.ExclusiveUnit;
        return a.Troops.FindIndex(d => Exclusives.Fits(a.Exclusive.Id, d.Id));
    }

    /// <summary>Cuts <see cref="WorldArmy.Second"/> back to what the rules allow: only while a
    /// second weapon is being carried, one slot per unit, and a count that matches the troop.</summary>
    private static void FitSecond(WorldArmy a)
    {
        // Pads with zeros up to the troop count, trims any excess, and drops the list when no
        // entry is nonzero. For example, with 3 units, [0,5] becomes [0,5,0], and [0,0,0,0] is
        // trimmed to three entries and then set to null.
        if (a.Second == null) return;
        while (a.Second.Count < a.Troops.Count) a.Second.Add(0);
        if (a.Second.Count > a.Troops.Count)
            a.Second.RemoveRange(a.Troops.Count, a.Second.Count - a.Troops.Count);
        if (!a.Second.Exists(k => k != 0)) a.Second = null;
    }

    /// <summary>Whether a second weapon of the given kind could be carried by the unit.</summary>
    public static bool SecondFits(PawnDef unit, int kind)
    {
        // The kind is judged by its level 1 entry. Machines never carry or supply a second weapon.
        PawnDef top = PawnTable.Get(kind, 1);
        if (top == null || unit == null || top.Type == PawnType.Machine
            || unit.Type == PawnType.Machine) return false;
        // Matching unit types always fit. Beyond that, only a ranged unit may take a non-ranged
        // Pikeman or Peltast weapon.
        if (top.Type == unit.Type) return true;
        return unit.IsRanged && !top.IsRanged
            && (top.Type == PawnType.Pikeman || top.Type == PawnType.Peltast);
    }

    /// <summary>Arms a troop's unit with a second weapon from the kingdom's armoury.</summary>
    public string EquipSecond(int player, int armyId, int unit, int kind)
    {
        var army = ArmyOf(player, armyId);
        var realm = RealmOf(player);
        if (army == null || realm == null) return "not your troop";
        if (!OnOwnLand(army)) return "weapons are changed on your own land, out of battle";
        if (unit < 0 || unit >= army.Troops.Count) return "no such unit";
        // The exclusive weapon's carrier cannot take a second weapon.
        if (CarrierOf(army) == unit) return "it carries the exclusive weapon in both hands";
        int was = SecondOf(army, unit);
        if (kind == was) return kind == 0 ? "it carries no second weapon" : "it carries that already";
        if (kind != 0)
        {
            if (!SecondFits(army.Troops[unit], kind))
                return army.Troops[unit].IsRanged
                    ? "a second weapon of its line, or a Barbarian's or Knight's weapon"
                    : "a second weapon of its own line";
            // FreeWeapon kinds need no stock. Any other kind must have at least one in the
            // armoury, and that one is taken out below.
            if (!FreeWeapon(kind) && InStore(player, kind) <= 0)
                return "none in the armoury: forge one at the Blacksmith";
            if (!FreeWeapon(kind)) realm.Armoury[kind]--;
        }
        // the weapon in hand goes back home before anything fetched takes its place
        if (was != 0 && !FreeWeapon(was))
        {
            // TryGetValue leaves got at 0 when the kind has no entry, so the first returned weapon
            // makes the count 1.
            realm.Armoury.TryGetValue(was, out int got);
            realm.Armoury[was] = got + 1;
        }
        // The list is created if missing and padded so the unit's index exists. FitSecond then
        // trims it, and may drop it when this clears the only second weapon.
        army.Second ??= new List<int>();
        FitSecondTo(army);
        army.Second[unit] = kind;
        FitSecond(army);
        return null;
    }

    private static void FitSecondTo(WorldArmy a)
    {
        while (a.Second.Count < a.Troops.Count) a.Second.Add(0);
    }

    /// <summary>Hands the exclusive weapon to another unit of the same line.</summary>
    public string SetCarrier(int player, int armyId, int unit)
    {
        var a = ArmyOf(player, armyId);
        if (a == null) return "not your troop";
        if (a.Exclusive == null) return "the troop has no exclusive weapon";
        if (!OnOwnLand(a)) return "weapons are changed on your own land, out of battle";
        // The refusal names the level 1 unit when the exclusive id is not basic, and the line's
        // level 0 unit when it is.
        if (unit < 0 || unit >= a.Troops.Count || !Exclusives.Fits(a.Exclusive.Id, a.Troops[unit].Id))
            return !Jobs.IsBasic(a.Exclusive.Id)
                ? "only a " + PawnTable.Get(a.Exclusive.Id, 1)?.Name + " can carry it"
                : "only a unit of the " + PawnTable.Get(a.Exclusive.Id, 0)?.Name
                    + " line can carry it";
        // The new carrier gives up its second weapon, gear and third item. Each goes back to the
        // kingdom's stores when there is one.
        a.ExclusiveUnit = unit;
        ClearSecond(a, unit);
        ClearThird(a, unit);
        return null;
    }

    /// <summary>Takes a unit's gear and its third item off, back to the kingdom's stores
    /// when there is a kingdom to take them.</summary>
    private void ClearThird(WorldArmy a, int unit)
    {
        var realm = RealmOf(a.Owner);
        // Each unit has three consecutive Gear entries, and slots 1 and 2 map to the first two.
        // For example, unit 2 slot 2 is index 7.
        for (int slot = 1; slot <= 2; slot++)
        {
            int gear = GearOf(a, unit, slot);
            if (gear == 0) continue;
            // With no realm the item is cleared without being stored anywhere.
            if (realm != null) Give(realm, gear);
            a.Gear[unit * 3 + slot - 1] = 0;
        }
        FitGear(a);
        // The third item is handled separately from gear and trimmed by FitThird.
        int charm = ThirdOf(a, unit);
        if (charm == 0) return;
        if (realm != null) Give(realm, charm);
        a.Third[unit] = 0;
        FitThird(a);
    }

    private void ClearSecond(WorldArmy a, int unit)
    {
        int was = SecondOf(a, unit);
        if (was == 0) return;
        var realm = RealmOf(a.Owner);
        // Free weapons are not counted back into the armoury.
        if (realm != null && !FreeWeapon(was))
        {
            realm.Armoury.TryGetValue(was, out int kept);
            realm.Armoury[was] = kept + 1;
        }
        a.Second[unit] = 0;
        FitSecond(a);
    }

    /// <summary>
    /// Whether a second weapon of this kind leans to attack: its attack against its health
    /// is at least that of the basic unit of its line. Unknown kinds count as attack.
    /// </summary>
    public static bool SecondAddsAttack(int kind)
    {
        // Uses the kind's level 0 entry, or its top entry at level 1 when there is none, and
        // compares it against the line's basic unit at level 0.
        PawnDef standard = PawnTable.Get(kind, 0) ?? PawnTable.Top(kind, 1);
        PawnDef unit = standard == null ? null : PawnTable.Get(
            Jobs.BasicOf(kind) != 0 ? Jobs.BasicOf(kind) : kind, 0);
        if (standard == null || unit == null) return true;
        // Compares Attack/Hp ratios by cross-multiplying in long, avoiding division. For example,
        // 30/100 against 20/80 gives 2400 ≥ 2000, which counts as attack.
        return (long)standard.Attack * unit.Hp >= (long)standard.Hp * unit.Attack;
    }

    /// <summary>The stat line of a unit armed with a second weapon: eight percent more attack
    /// for a weapon that leans to attack, eight percent more health otherwise. A kind without
    /// a top tier, or a melee weapon in a ranged unit's hand, leaves the unit as it is.</summary>
    public static PawnDef WithSecond(PawnDef unit, int kind)
    {
        if (kind == 0 || unit == null) return unit;
        PawnDef top = PawnTable.Top(kind, unit.Level);
        if (top == null) return unit;
        if (unit.IsRanged && !top.IsRanged) return unit;
        bool adds = SecondAddsAttack(kind);
        // SecondBonus is applied per thousand and only one of health or attack grows. Math.Max
        // guarantees a gain of at least 1 even when the product rounds down to 0.
        int hp = adds ? 0 : Math.Max(1, unit.Hp * SecondBonus / 1000);
        int attack = adds ? Math.Max(1, unit.Attack * SecondBonus / 1000) : 0;
        return new PawnDef(unit.Id, unit.Level, unit.Name, unit.Type, unit.Velocity,
            unit.AttackSpeed, unit.Hp + hp, unit.Attack + attack, unit.Range, unit.SwingMs,
            unit.HitMs, unit.BulletSpeed, unit.BulletId, unit.AttackRestrain,
            unit.DefenseRestrain, unit.Mounted);
    }

    /// <summary>The melee fighter a ranged unit becomes with a melee weapon: the kind's top
    /// melee attack, the unit's own health kept. <c>null</c> when the unit is not ranged or
    /// the kind has no melee weapon at all.</summary>
    public static PawnDef MeleeOf(PawnDef unit, int kind)
    {
        if (kind == 0 || unit == null || !unit.IsRanged) return null;
        PawnDef melee = PawnTable.Top(kind, unit.Level);
        if (melee == null || melee.IsRanged) return null;
        // Range is kept at 1 or more, and bullet speed and bullet id are zeroed because the result
        // fights in melee.
        return new PawnDef(unit.Id, unit.Level, unit.Name, unit.Type, unit.Velocity,
            melee.AttackSpeed, unit.Hp, melee.Attack, Math.Max(1, melee.Range),
            melee.SwingMs, melee.HitMs, 0, 0, melee.AttackRestrain, unit.DefenseRestrain,
            unit.Mounted);
    }

    /// <summary>Copies a troop's arms onto the soldiers it becomes.</summary>
    private static void CarryArms(Army army, WorldArmy a)
    {
        // The loop stops at the shorter of the troop and second-weapon counts. The Seconds list is
        // created only when a nonzero entry exists.
        if (a.Second != null)
            for (int i = 0; i < a.Troops.Count && i < a.Second.Count; i++)
                if (a.Second[i] != 0)
                    (army.Seconds ??= new List<(PawnDef, int)>())
                        .Add((a.Troops[i], a.Second[i]));
        // CarrierDef is null when CarrierOf finds no carrier (-1).
        int carrier = CarrierOf(a);
        army.CarrierDef = carrier >= 0 ? a.Troops[carrier] : null;
    }

    private void WriteSeconds(BinaryWriter w)
    {
        foreach (var a in Armies)
        {
            // Per army, in list order: the carrier index, then the count (-1 for no list), then
            // the entries. ReadSeconds expects exactly this layout.
            w.Write(a.ExclusiveUnit);
            w.Write(a.Second == null ? -1 : a.Second.Count);
            if (a.Second != null) foreach (int k in a.Second) w.Write(k);
        }
    }

    private void ReadSeconds(BinaryReader r)
    {
        foreach (var a in Armies)
        {
            a.ExclusiveUnit = r.ReadInt32();
            int n = r.ReadInt32();
            // A negative count leaves Second as it was.
            if (n >= 0)
            {
                a.Second = new List<int>(n);
                for (int i = 0; i < n; i++) a.Second.Add(r.ReadInt32());
            }
        }
    }

    /// <summary>Whether a spot lies within three steps of the middle of the shape.</summary>
    public static bool InShape(Hex h) => Hex.Distance(h, new Hex(0, 0)) <= ShapeRadius;

    /// <summary>Names a troop; "" goes back to "Troop 5" and a long name is refused.</summary>
    public string RenameTroop(int player, int armyId, string name)
    {
        var a = ArmyOf(player, armyId);
        if (a == null) return "not your troop";
        // A null name is treated as empty. The length limit applies after trimming.
        name = (name ?? "").Trim();
        if (name.Length > 24)
            return "24 letters at most";
        // Control characters and angle brackets refuse the whole name.
        foreach (char c in name)
            if (char.IsControl(c) || c == '<' || c == '>') return "no such name";
        // An empty name clears Title, so TitleOf falls back to "Troop" and the id.
        a.Title = name.Length == 0 ? null : name;
        return null;
    }

    /// <summary>Whether a troop walks at the speed of its slowest man, so a column can stay
    /// together across lands it is not held for.</summary>
    public string SetTroopMoves(int player, int armyId, bool together)
    {
        var a = ArmyOf(player, armyId);
        if (a == null) return "not your troop";
        a.Together = together;
        return null;
    }

    /// <summary>The name a troop carries, with the number as the fallback.</summary>
    public static string TitleOf(WorldArmy a) => a.Title ?? "Troop " + a.Id;

    /// <summary>Where each unit stands, hero last, as axial points — whichever way each is kept.</summary>
    public static List<Hex> ShapeOf(WorldArmy a, out Hex hero)
    {
        // Spots go into the set as keys built from q and r.
        var key = new Func<Hex, long>(h => ZoneTable.Key(h.Q, h.R));
        var have = new List<Hex>();
        var taken = new HashSet<long>();
        // a troop drawn out as a shape of its own names every spot itself
        bool place = a.Formation == FormCustom && a.Places != null;
        hero = HeroFront;
        // HeroAt is used only when it has exactly two entries that lie inside the shape. Otherwise
        // the hero stands at HeroFront.
        if (a.Hero != null && a.HeroAt is { Length: 2 }
            && InShape(new Hex(a.HeroAt[0], a.HeroAt[1])))
            hero = new Hex(a.HeroAt[0], a.HeroAt[1]);
        // In a custom shape with a stored hero spot, that spot is reserved before any unit is
        // placed.
        if (a.Hero != null && place && a.HeroAt != null) taken.Add(key(hero));
        byte[] kept = SlotsOf(a);
        for (int i = 0; i < a.Troops.Count; i++)
        {
            Hex want;
            if (place && i * 2 + 1 < a.Places.Length
                && InShape(new Hex(a.Places[i * 2], a.Places[i * 2 + 1])))
                want = new Hex(a.Places[i * 2], a.Places[i * 2 + 1]);
            else
            {
                // no place of its own yet: its slot in the old wedge, or a place by kind
                int row = kept != null && i < kept.Length ? kept[i]
                    : DefaultRow(a.Troops[i]) * 5 + 2;
                int r = row / 5 - 1, c = row % 5 - 2;
                // Floor matters for negative rows. A Peltast's 2 gives r = -1, c = 0, and q = 0 -
                // floor(-0.5) = 1, so Hex(1,-1), where integer division would give q = 0.
                want = new Hex(c - (int)Math.Floor(r / 2.0), r);
            }
            // Units take spots in troop order, so when two want the same spot the earlier unit
            // keeps it.
            Hex put = NearestFreeShape(want, taken);
            taken.Add(key(put));
            have.Add(put);
        }
        // a hero whose spot a unit took moves to the nearest free one,
        // unless the shape itself placed him there
        if (a.Hero != null && taken.Contains(key(hero))
            && (!place || a.HeroAt == null))
            hero = NearestFreeShape(hero, taken);
        return have;
    }

    /// <summary>Where a kind of soldier stands, front to back, when no order says where.</summary>
    private static int DefaultRow(PawnDef d) =>
        d.Type == PawnType.Peltast ? 0
        : d.Type == PawnType.Archer || d.Type == PawnType.Sowar || d.Type == PawnType.Machine ? 2
        : 1;

    /// <summary>The free spot in the shape nearest to the one wanted; the middle when
    /// no spot is free.</summary>
    public static Hex NearestFreeShape(Hex want, HashSet<long> taken)
    {
        Hex best = new Hex(0, 0);
        int bestD = int.MaxValue;
        // Scans the square around the middle and skips points outside the shape. The strict
        // comparison keeps the first point found on a tie, so lower r and then lower q win.
        for (int r = -ShapeRadius; r <= ShapeRadius; r++)
            for (int q = -ShapeRadius; q <= ShapeRadius; q++)
            {
                Hex h = new Hex(q, r);
                if (!InShape(h) || taken.Contains(ZoneTable.Key(q, r))) continue;
                int d = Hex.Distance(h, want);
                if (d < bestD) { best = h; bestD = d; }
            }
        return best;
    }

    /// <summary>The shape of a troop, as the orders box writes it: every unit of the troop
    /// in order, then the hero last when there is one, each as the axial point of the
    /// place it stands in.</summary>
    public static string ShapeText(List<Hex> units, Hex? hero)
    {
        var parts = new List<string>();
        foreach (var h in units) parts.Add(h.Q + "," + h.R);
        if (hero is { } hr) parts.Add(hr.Q + "," + hr.R);
        // For example, two units and a hero give "s:0,0;1,-1;0,1".
        return "s:" + string.Join(";", parts);
    }

    private string SetShape(WorldArmy a, string text)
    {
        // Text of two characters or fewer yields no parts. Otherwise the first two characters are
        // dropped before splitting.
        var parts = text.Length <= 2 ? new string[0]
            : text.Substring(2).Split(';');
        int want = a.Troops.Count + (a.Hero == null ? 0 : 1);
        // The count must equal the units plus one for a hero, so the last part is the hero's when
        // he exists.
        if (parts.Length != want) return "every unit needs a place";
        var places = new short[a.Troops.Count * 2];
        short[] heroAt = null;
        var taken = new HashSet<long>();
        for (int i = 0; i < parts.Length; i++)
        {
            string[] f = parts[i].Split(',');
            if (f.Length != 2 || !int.TryParse(f[0], out int q) || !int.TryParse(f[1], out int r)
                || !InShape(new Hex(q, r))) return "no such place";
            // Any repeated spot is refused, including a unit on the hero's spot.
            if (!taken.Add(ZoneTable.Key(q, r))) return "two units can't share a place";
            if (i < a.Troops.Count) { places[i * 2] = (short)q; places[i * 2 + 1] = (short)r; }
            else heroAt = new[] { (short)q, (short)r };
        }
        // Nothing changes on the army until every part has passed, so a refused shape leaves it as
        // it was. Slots are cleared because Places now names every spot.
        a.Formation = FormCustom;
        a.Slots = null;
        a.Places = places;
        a.HeroAt = heroAt;
        return null;
    }
}
}
