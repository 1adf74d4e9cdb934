/*
 * Exercises the sim's once-per-tick work on a seated world: hall upgrades, production against
 * upkeep and storage, starvation, story commands and drilling. Each test adjusts realm state
 * directly, applies commands, then advances time with Run and checks the figures that result.
 * Raise finishes a building at once, so tests need not wait out construction.
 */
using Ixtera.Sim;
using System.Linq;
using Xunit;

namespace Ixtera.Tests;

// The economy, the story's acts and the unit drill, on a world seated as WorldSession.Start seats it.
public class HeartbeatTests
{
    /// <summary>
    /// Advances by whole ticks: seconds * 1000 / World.TickMs, with integer division, so any
    /// remainder of a tick is dropped.
    /// </summary>
    static void Run(World w, int seconds) { for (int t = 0; t < seconds * 1000 / World.TickMs; t++) w.Tick(); }

    // Puts a building of a kind up on a free plot of the player's, done at once.
    static int Raise(World w, int player, int type)
    {
        int home = w.Players[player].Capital;
        // Takes the first owned cell, other than the capital, where CanBuild returns no refusal
        // text for this kind.
        int plot = w.OwnedCells(player).Find(c => c != home && w.CanBuild(player, c, type) == null);
        Assert.Null(w.Build(player, plot, type));
        // Setting ReadyMs to the current time makes the building count as finished now; the edited
        // value is then stored back into Buildings.
        Building b = w.Buildings[plot]; b.ReadyMs = w.TimeMs; w.Buildings[plot] = b;
        return plot;
    }

    [Fact]
    public void TheRealmStandsAtItsHallsLevelOnceTheUpgradeIsBuilt()
    {
        World w = WorldTickTests.Started();
        Realm r = w.RealmOf(0);
        // Huge stocks and the population of hall level 2 are set so that neither cost nor
        // population refuses the upgrade.
        for (int s = 0; s < Res.Count; s++) r.Stock[s] = 1_000_000_000L;
        r.Population = World.HallPopulation[2];
        Assert.Null(w.Apply(new Command { Kind = CommandKind.Upgrade, Player = 0, A = w.Players[0].Capital }));
        // After one second the upgrade is still under way, so the hall stays at level 1.
        Run(w, 1);
        Assert.Equal(1, r.HallLevel);
        // The extra second covers the truncation of the division: 90500 ms would give 90 + 1 = 91
        // seconds.
        Run(w, w.HallUpgradeMs(0, 2) / 1000 + 1);
        Assert.Equal(2, r.HallLevel);
    }

    [Fact]
    public void StoresGrowByWhatTheBuildingsMakeUpToStorage()
    {
        World w = WorldTickTests.Started();
        Realm r = w.RealmOf(0);
        int farm = Raise(w, 0, World.Farm);
        r.Population = r.Housing = 10;                      // a full village: nobody comes or goes
        Run(w, 2);
        World.PlotOutput o = w.OutputOf(farm);
        Assert.Equal(o.Need, w.Buildings[farm].Staff);
        Assert.Equal(2, r.Workers);
        Assert.Equal(o.Makes[0].Pct, r.Income[Res.Food]);
        int soldiers = w.Armies.FindAll(a => a.Owner == 0).Sum(a => a.Troops.Count);
        // Upkeep is the villagers' and soldiers' food summed in thousandths and then divided by
        // 1000 with integer division.
        Assert.Equal((10 * World.VillagerFood + soldiers * World.SoldierFood) / 1000, r.Upkeep[Res.Food]);
        Assert.True(r.Income[Res.Food] > r.Upkeep[Res.Food]);

        long before = r.Stock[Res.Food];
        Run(w, 60);
        // The rise over 60 seconds must equal the net rate times 1000, matching how the storage
        // cap below is also scaled by 1000.
        Assert.Equal((r.Income[Res.Food] - r.Upkeep[Res.Food]) * 1000L, r.Stock[Res.Food] - before);

        long cap = w.StorageOf(r) * 1000L;
        // The stock starts 1000 below the cap. Net income is positive, so a minute adds at least
        // 1000, and the stock must stop exactly at the cap without passing it.
        r.Stock[Res.Food] = cap - 1000;
        Run(w, 60);
        Assert.Equal(cap, r.Stock[Res.Food]);
    }

    [Fact]
    public void WithoutFoodTheyStarveAndLeave()
    {
        World w = WorldTickTests.Started();
        Realm r = w.RealmOf(0);
        r.Population = 8;
        r.Stock[Res.Food] = 0;
        Run(w, 2);
        Assert.True(r.Starving);
        Assert.Contains(r.HappinessWhy, h => h.Why == "Hungry");
        Assert.True(r.HappinessTarget < r.Happiness);
        Run(w, 2 * 60 + 5);
        // Two minutes of hunger take 8 villagers down to 6, and the food stock stays at zero
        // rather than going below it.
        Assert.Equal(6, r.Population);
        Assert.Equal(0, r.Stock[Res.Food]);
    }

    [Fact]
    public void StoryStepsSpawnCrownAndGiveAsTheChaptersNeed()
    {
        World w = WorldTickTests.Started();
        // Builds a Story command for player 0 whose S holds the act text, such as "spawn:robbers"
        // or "gift:gold:150".
        Command Step(string act) => new Command { Kind = CommandKind.Story, Player = 0, S = act };

        Assert.Null(w.Apply(Step("spawn:robbers")));
        int robbers = w.StoryPlaces["0:robbers"];
        Assert.Equal(ThreatCamp.Robbers, w.CampAt(robbers).Kind);
        Assert.Null(w.Apply(Step("spawn:pirates")));         // no shore on this map: robbers instead
        Assert.Equal(ThreatCamp.Robbers, w.CampAt(w.StoryPlaces["0:pirates"]).Kind);
        Assert.Null(w.Apply(Step("spawn:robbers")));
        // Spawning the same kind again reuses the camp already recorded under its key instead of
        // making a second one.
        Assert.Equal(robbers, w.StoryPlaces["0:robbers"]);

        Assert.Null(w.Apply(Step("lord:baron")));
        int baron = w.StoryPlaces["lord:baron"];
        Assert.True(w.Players[baron].Bot);
        Assert.Equal(LordNames.Baron, w.Players[baron].Name);
        Assert.Equal(w.Players[baron].Capital, w.StoryPlaces["0:baron"]);
        Assert.Null(w.Apply(Step("lord:warlord")));
        Assert.NotEqual(baron, w.StoryPlaces["lord:warlord"]);
        Assert.Null(w.Apply(Step("lord:baron")));
        // Asking for the baron again returns the seat made the first time, and the warlord must
        // get a different seat.
        Assert.Equal(baron, w.StoryPlaces["lord:baron"]);

        int gold = w.RealmOf(0).Amount(Res.Gold);
        Assert.Null(w.Apply(Step("gift:gold:150")));
        Assert.Equal(gold + 150, w.RealmOf(0).Amount(Res.Gold));
        // The same gift a second time is refused, an oversized gift is refused too, and gold stays
        // at the first gift's total.
        Assert.NotNull(w.Apply(Step("gift:gold:150")));
        Assert.NotNull(w.Apply(Step("gift:gold:99999")));
        Assert.Equal(gold + 150, w.RealmOf(0).Amount(Res.Gold));
    }

    [Fact]
    public void AUnitDrilledAtTheDrillGroundTakesItsJob()
    {
        World w = WorldTickTests.Started();
        Realm r = w.RealmOf(0);
        int ground = Raise(w, 0, World.DrillGround);
        WorldArmy troop = w.Armies.Find(a => a.Owner == 0);
        int basic = troop.Troops[0].Id, job = Jobs.JobsOf(basic)[0];
        r.Unlocked.Add(job);                                 // picked in a Barracks job slot

        long food = r.Stock[Res.Food];
        // Slot 0 is queued with DrillJob and slot 1 with Drill, both for the same job; each one
        // charges one level's food in thousandths.
        Assert.Null(w.Apply(new Command { Kind = CommandKind.DrillJob, Player = 0, A = troop.Id, B = 0, C = job }));
        Assert.Null(w.Apply(new Command { Kind = CommandKind.Drill, Player = 0, A = troop.Id, B = 1, C = job }));
        Assert.Equal(2, r.DrillQueue.Count);
        Assert.Equal(food - 2 * World.TrainLevelCost(1)[Res.Food] * 1000L, r.Stock[Res.Food]);
        // A march is refused while the troop has drilling queued.
        Assert.NotNull(w.Apply(new Command { Kind = CommandKind.March, Player = 0, A = troop.Id, B = ground }));
        // "stop" on slot 1 removes only that entry from the queue.
        Assert.Null(w.Apply(new Command { Kind = CommandKind.Drill, Player = 0, A = troop.Id, B = 1, S = "stop" }));
        Assert.Single(r.DrillQueue);

        Run(w, w.TrainLevelSeconds(0, 1) + 2);
        Assert.Empty(r.DrillQueue);
        // Once the training time has passed, slot 0 has taken the job at level 1, while slot 1
        // keeps its basic unit.
        Assert.Equal(job, troop.Troops[0].Id);
        Assert.Equal(1, troop.Troops[0].Level);
        Assert.Equal(basic, troop.Troops[1].Id);
    }
}
