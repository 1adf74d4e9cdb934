/*
 * Defines the resource ids with their lookup tables by id, a check for which resources stop at the
 * storage cap, and a plain data record for a building type's costs, needs and output by level.
 */
namespace Ixtera.Sim;

/// <summary>Resource ids.</summary>
public static class Res
{
    /// <summary>
    /// Ids run 0 to 15 and index FromEra, Names and Icons, each of which has one entry for each id,
    /// in this order.
    /// </summary>
    public const int Food = 0, Wood = 1, Stone = 2, Gold = 3, Iron = 4, Knowledge = 5, Oil = 6;
    public const int Crystal = 7, Charcoal = 8, Steel = 9, Leather = 10, Wool = 11, Nails = 12, Books = 13, Scrolls = 14, Planks = 15;
    /// <summary>
    /// Count sizes the array Of returns: values past it are dropped and ids not given stay 0, so
    /// Of(5, 3) gives 5 Food, 3 Wood and nothing else.
    /// </summary>
    public const int Count = 16, CountBefore30 = 15, CountBefore16 = 8;
    /// <summary>Gold and Knowledge do not stop at the storage cap.</summary>
    public static bool Capped(int res) => res is not Gold and not Knowledge;
    /// <summary>An array with only the listed resources set.</summary>
    public static int[] Of(params int[] v) { var r = new int[Count]; for (int i = 0; i < v.Length && i < Count; i++) r[i] = v[i]; return r; }
    /// <summary>The era each resource first appears in.</summary>
    public static readonly int[] FromEra = [
        1, 1, 1, 1, 1, 2, 4, 5,
        2, 1, 1, 1, 4, 2, 2, 1];
    /// <summary>
    /// Scrolls shows as "EXP Scrolls" while its icon key is just "scrolls".
    /// </summary>
    public static readonly string[] Names = ["Food", "Wood", "Stone", "Gold", "Iron", "Knowledge", "Oil",
        "Crystal", "Charcoal", "Steel", "Leather", "Wool", "Nails", "Books", "EXP Scrolls", "Planks"];
    public static readonly string[] Icons = ["food", "wood", "stone", "gold", "iron", "knowledge", "oil",
        "crystal", "charcoal", "steel", "leather", "wool", "nails", "books", "scrolls", "planks"];
}

/// <summary>A building type: what it costs, needs and makes at each level.</summary>
public sealed class BuildingDef
{
    public int Id;
    public string Name;
    public string Icon;
    public string Help;
    public int Land;
    public int[] Cost;
    public int BuildS;
    public int Tech;
    public int From;
    public bool Retired;
    public bool Coast;
    public bool Great;
    /// <summary>
    /// FromFarm is true for any nonzero From.
    /// </summary>
    public bool FromFarm => From != 0;
    /// <summary>
    /// Per-level arrays hold three entries, one for each level up to the default MaxLevel of 3.
    /// </summary>
    public int[] Workers = new int[3];
    /// <summary>
    /// Makes and Uses default to -1, which matches no resource id (0-15).
    /// </summary>
    public int Makes = -1;
    public int[] Rate = new int[3];
    public int[] Housing = new int[3];
    public int[] Happiness = new int[3];
    public int MaxCount = 99;
    public int MaxLevel = 3;
    public int Era = 1;
    public int Uses = -1;
    public int[] UseRate = new int[3];
    /// <summary>
    /// Each entry pairs a resource id with its own per-level rate array, beside Makes and Uses;
    /// both lists start empty.
    /// </summary>
    public (int Good, int[] Rate)[] AlsoMakes = [];
    public (int Good, int[] Rate)[] AlsoUses = [];
}
