/*
 * Holds a village's mutable state as public fields: population and work counts, the stock of each
 * resource, income and upkeep, tech and policy, and the queues and timers for training, research,
 * forging, healing, drilling, repair, revival and building. Pending work sits in a list or queue
 * beside a ready time in milliseconds, either one shared field per queue or a ReadyMs carried by
 * each entry.
 */
using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>The village's people, workplaces, policies, tech and forge.</summary>
public sealed class Realm
{
    public int Population;
    /// <summary>
    /// Holds thousandths of a unit for each resource id, so 2500 is 2.5 units; Amount truncates
    /// toward zero, reading 2500 as 2 and -1500 as -1.
    /// </summary>
    public readonly long[] Stock = new long[Res.Count]; // fixed point, 1000 per unit
    public int Housing;
    public int Jobs;
    public int Workers;
    public int Happiness = 60, HappinessTarget;
    public int GrowMs, LeaveMs;
    /// <summary>
    /// Both arrays are indexed by resource id, with one slot for each of the Res.Count resources.
    /// </summary>
    public readonly int[] Income = new int[Res.Count], Upkeep = new int[Res.Count];
    public readonly List<(string Why, int Rate)> HappinessWhy = [];
    public int TaxRate = 10;
    public long TrainReadyMs;
    public readonly Queue<int> Training = [];
    public bool Starving;
    public int Era = 1;
    public long Techs;
    public int Researching;
    public long ResearchReadyMs;
    public bool Launched;
    public int HorsesMid, HorsesHigh;
    public readonly List<int> Unlocked = [];
    /// <summary>A blueprint found in play, recorded once.</summary>
    public readonly HashSet<int> Blueprints = [];
    public int HallLevel = 1, DoorLevel = 1;
    public readonly Dictionary<int, int> Armoury = [];
    public readonly Queue<int> Forging = [];
    public readonly List<ForgeJob> ForgeJobs = [];
    public long ForgeReadyMs;
    public readonly List<SmithSlot> JobSlots = [];
    public readonly List<int> HireQueue = [];
    public readonly List<HeroLoadout> HireRevived = [];
    public readonly List<int> HireWhat = [];
    public readonly List<SmithSlot> SmithSlots = [];
    public readonly List<int> RecruitOrders = [], RecruitTroops = [];
    public readonly int[] Gems = new int[3];
    public readonly List<WoundedUnit> Wounded = [];
    public readonly List<HealJob> HealQueue = [];
    public readonly List<DrillPlace> Drilling = [];
    public readonly List<DrillOrder> DrillQueue = [];
    public long HealReadyMs, DrillReadyMs;
    public readonly List<ExclusiveGear> ExclusiveStore = [];
    public readonly Dictionary<int, int> Damaged = [];
    public readonly Queue<int> Repairing = [];
    public readonly HashSet<int> ExclusivesLost = [];
    public readonly List<(int Kind, long ReadyMs)> ExclusiveMend = [];
    public readonly List<HeroLoadout> FallenHeroes = [];
    /// <summary>
    /// Each reviving hero carries its own ready time, unlike queues such as HealQueue that share
    /// one field like HealReadyMs.
    /// </summary>
    public readonly List<(HeroLoadout Hero, long ReadyMs)> Reviving = [];
    public readonly List<(int Hero, long ReadyMs)> HeroTraining = [];
    public int Unlocking;
    public long UnlockReadyMs;
    public int Horses, BreedOrders;
    public long BreedReadyMs, HireReadyMs;
    public int StudyKind;
    public long StudyReadyMs, RepairReadyMs, HallReadyMs;
    /// <summary>
    /// The constructor adds nothing beyond the field initialisers.
    /// </summary>
    public Realm() { }
    public RealmPolicies Policies;
    public int NatureDay, NatureUses;
    public long DoorReadyMs;
    public readonly List<BuildJob> BuildQueue = [];

    /// <summary>Whole resource from the fixed-point store.</summary>
    public int Amount(int res) => (int)(Stock[res] / 1000);
}
