namespace Ixtera.Sim;

/// <summary>A research topic: its era, its cost in knowledge and time, and the troops it opens.</summary>
public sealed class TechDef
{
    public int Id;
    public int Era;
    public string Name;
    public string Help;
    public int Knowledge;
    public int Seconds;
    public int[] Troops = [];
}

/// <summary>Research ids.</summary>
public static class Tech
{
    /// <summary>
    /// These ids are the values stored and exchanged, so existing numbers must not be renumbered;
    /// new topics go after Starship.
    /// </summary>
    public const int IronWorking = 1, Chivalry = 2, Crossbows = 3, Siegecraft = 4, Cathedrals = 5,
        Navigation = 6, Banking = 7, Gunpowder = 8, PikeAndShot = 9, PrintingPress = 10,
        OilDrilling = 11, MassProduction = 12, Rifling = 13, Engines = 14, Railways = 15,
        CrystalMining = 16, Robotics = 17, Lasers = 18, Starship = 19;
}
