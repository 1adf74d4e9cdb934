using Ixtera.Sim;

namespace Ixtera.View
{
    /// <summary>
    /// The world map's names for the sim's building types, as it picks their models. The later
    /// kinds are the types BattleView.TownModel gives the same models.
    /// </summary>
    public enum BuildKind
    {
        None = 0,
        Capital = World.Hall, House = World.House, Windmill = World.Farm, Woodcutter = World.LumberCamp,
        Sawmill = World.SawMill, Quarry = World.Quarry, Mine = World.IronQuarry, Foundry = World.SteelWorks,
        Barracks = World.Barracks, Blacksmith = World.Blacksmith, DrillGround = World.DrillGround, Clinic = World.Clinic,
        Stable = World.Barn, Altar = World.Altar, Market = World.Market, Shrine = World.Shrine, Wall = World.Walls,
        Bulwark = World.GreatWork, Tavern = World.School, Armory = World.IronMine, Chapter = World.Cathedral,
        Bastion = World.University, Waymill = World.Harbour, Mine2 = World.GoldMine, Fortress = World.GrandLibrary,
        Weavery = World.OilWell, Fletcher = World.Factory, Tannery = World.Apartment, Tower = World.ResearchLab,
        Stone4 = World.Railway, Stone4b = World.CrystalMine, Cloth = World.Habitat, Stone5 = World.ColonyShip,
    }
}
