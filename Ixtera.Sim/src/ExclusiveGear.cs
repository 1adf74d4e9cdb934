using System.IO;

namespace Ixtera.Sim;

/// <summary>The exclusive gear of the campaign: every soldier there has ever been
/// carries one weapon (a Bible kind), and its Forge record — which tier it is at,
/// what it can do, and how close it is to changing again — belongs to that weapon
/// and is the same for every soldier who holds it. Held, not owned:
/// losing the soldier is never losing the gear.</summary>
public sealed class ExclusiveGear
{
    public int Tier;     // 0 = Damaged ... 4 = Chosen
    public int Id;       // a Bible basic or skilled kind; the weapon's identity
    public int[] Effects = new int[0];  // rolled (kind,value) pairs

    public ExclusiveGear Copy() => new() { Tier = Tier, Id = Id, Effects = (int[])Effects.Clone() };

    /// <summary>
    /// The layout is a presence flag, then Id, Tier and Effects. Read must take them in this same
    /// order.
    /// </summary>
    public static void Write(BinaryWriter w, ExclusiveGear? g) { w.Write(g != null); if (g == null) return; w.Write(g.Id); w.Write(g.Tier); World.IntArray(w, g.Effects); }

    public static ExclusiveGear? Read(BinaryReader r)
    {
        if (!r.ReadBoolean()) return null;
        // A missing effects array reads back as empty, never null.
        return new ExclusiveGear { Id = r.ReadInt32(), Tier = r.ReadInt32(), Effects = World.ReadIntArray(r) ?? new int[0] };
    }
}
