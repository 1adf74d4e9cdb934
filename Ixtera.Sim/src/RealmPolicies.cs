using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>What one of the five slots holds, and how often it has been redrawn.</summary>
public sealed class PolicySlot
{
	/// <summary>
	/// The same policy id in two slots makes Holds true once; nothing here stops it.
	/// </summary>
	public int Id;
	public int Resets;
	public int[] Picks = [];
}

/// <summary>What a policy needs before it can be taken.</summary>
public enum PolicyNeed : byte { None, DrillGround, Blacksmith, Barn, Ring, KingdomAge, Siegecraft, Clinic }

public sealed class RealmPolicies
{
	/// <summary>
	/// Always five slots; the array is fixed and never resized.
	/// </summary>
	public readonly PolicySlot[] Slots = [new(), new(), new(), new(), new()];

	/// <summary>The largest field the empire has held, ever.</summary>
	public int PeakTiles;

	/// <summary>Free levels taken so far.</summary>
	public int FreeLevels;

	/// <summary>
	/// Free level id -&gt; count used.
	/// </summary>
	public readonly Dictionary<int, int> FreeUsed = new();

	public bool Holds(int id) { foreach (var s in Slots) if (s.Id == id) return true; return false; }
}
