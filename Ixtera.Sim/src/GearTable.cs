using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>A piece of gear for one of a pawn's three slots, by tier and by the line it suits.</summary>
public sealed class GearDef
{
    public int Id, Slot, Tier, Line;
    public string Name;
    public int Value;
    public int Value2;
}

public static class GearTable
{
    /// <summary>
    /// Slot numbers start at one; index zero of the per-tier and name arrays is padding.
    /// </summary>
    public const int Head = 1, Body = 2, Cape = 3;
    public const int FirstId = 90000;
    public const int CapeSpeed = 50;

    /// <summary>Per tier, in tenths of a percent: head HP, body guard, cape dodge.</summary>
    public static readonly int[] HeadHp = [0, 60, 100, 140];
    public static readonly int[] BodyGuard = [0, 50, 80, 120];
    public static readonly int[] CapeDodge = [0, 30, 50, 80];

    /// <summary>Per slot: the bare one, then each line at tier two, then each line at tier three.</summary>
    static readonly string[,] Names =
    {
        { "Leather Cap", "Horned Helm", "Iron Helm", "Hunter's Hood", "Silk Hood", "Warlord's Helm", "Great Helm", "Shadow Hood", "Sage's Circlet" },
        { "Padded Jerkin", "Hide Vest", "Chain Mail", "Leather Armour", "Mage's Robe", "War Harness", "Knight's Plate", "Ranger's Brigandine", "Archmage's Robe" },
        { "Wool Cape", "Fur Cloak", "Knight's Cloak", "Forest Cloak", "Starlit Mantle", "Wolf-pelt Cloak", "Banner Cloak", "Cloak of Leaves", "Mantle of the Void" },
    };
    public static readonly string[] SlotNames = { "", "Head", "Body", "Cape" };

    /// <summary>The four lines gear can suit.</summary>
    static readonly int[] Lines = { 3101, 3201, 3301, 3401 };

    /// <summary>
    /// Nine pieces per slot: index 0 is tier one for any line, 1 to 4 the four lines at tier two, 5
    /// to 8 the same lines at tier three.
    /// </summary>
    static List<GearDef> Make()
    {
        var list = new List<GearDef>();
        for (int slot = Head; slot <= Cape; slot++)
            for (int i = 0; i < 9; i++)
            {
                int tier = i == 0 ? 1 : i <= 4 ? 2 : 3;
                int line = i == 0 ? 0 : Lines[(i - 1) % 4];
                // Id = 90000 + slot·100 + tier·10 + line position; Body tier three for the second
                // line is 90232. Tier-one ids end in 0.
                var g = new GearDef { Id = FirstId + slot * 100 + tier * 10 + (line == 0 ? 0 : 1 + (i - 1) % 4), Slot = slot, Tier = tier, Line = line, Name = Names[slot - 1, i] };
                if (slot == Head) g.Value = HeadHp[tier];
                else if (slot == Body) g.Value = BodyGuard[tier];
                else { g.Value = CapeSpeed; g.Value2 = CapeDodge[tier]; }
                list.Add(g);
            }
        return list;
    }

    public static readonly List<GearDef> All = Make();

    /// <summary>
    /// Exclusive bounds, so 90000 itself is not gear; real ids run 90110 to 90334.
    /// </summary>
    public static bool IsGear(int id) => id > FirstId && id < FirstId + 1000;

    /// <summary>
    /// A linear search over 27 entries.
    /// </summary>
    public static GearDef Get(int id) { foreach (var g in All) if (g.Id == id) return g; return null; }

    /// <summary>What it weighs, for the tip: the number that is the point, and what it suits.</summary>
    public static string Effect(GearDef g) => g == null ? "" : g.Slot switch
    {
        Head => $"+{g.Value / 10}% HP",
        Body => $"-{g.Value / 10}% damage taken",
        _ => $"+{g.Value / 10}% speed, {g.Value2 / 10}% dodge",
    };

    /// <summary>
    /// Uses the line's level-zero pawn name plus "s"; an unknown line reads "one lines".
    /// </summary>
    public static string Suits(GearDef g) => g == null || g.Line == 0 ? "any line" : (PawnTable.Get(g.Line, 0)?.Name ?? "one line") + "s";

    /// <summary>
    /// The first resource is always free; the rest scale with tier, so tier two costs 24, 12 and
    /// 20.
    /// </summary>
    public static int[] Cost(GearDef g) => Res.Of(new[] { 0, 12 * g.Tier, 6 * g.Tier, 10 * g.Tier });

    public static int Seconds(GearDef g) => 10 * g.Tier;
	}
