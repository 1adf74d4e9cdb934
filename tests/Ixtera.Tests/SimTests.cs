/*
 * Builds small worlds on a 16 by 16 map and checks the simulation directly, with no scene or
 * engine: a save-and-load round trip, a refused restart, how mounting changes march pace, and a
 * field battle run to its end. The first three tests seed every cell as Crop land, add players,
 * then call Grant, Found and SeatCamp in that order, so each player has a capital and a camp army
 * before the check.
 */
using Ixtera.Sim;
using Xunit;

namespace Ixtera.Tests;

public class SimTests
{
    [Fact]
    public void SavedWorldLoadsBackTheSame()
    {
        var map = new WorldMap(16, 16);
        for (int i = 0; i < map.Count; i++) { map.Type[i] = Land.Crop; map.Level[i] = 1; }
        var world = new World(map, 12345u);
        var you = world.AddPlayer("You", false);
        var bot = world.AddPlayer("Bot 1", true);
        int home = map.IndexOf(new Hex(3, 4)), far = map.IndexOf(new Hex(5, 11));
        world.Grant(you.Id, home);
        Assert.Null(world.Found(you.Id, home));
        world.Grant(bot.Id, far);
        Assert.Null(world.Found(bot.Id, far));
        world.SeatCamp(you, home, 9001, 6, 3201);

        byte[] saved = world.Save();
        World back = World.Load(saved);

        // Comparing Hash and then the re-saved bytes catches both a state that loads differently
        // and one that saves differently after loading.
        Assert.Equal(world.Hash(), back.Hash());
        Assert.Equal(saved, back.Save());
        Assert.Equal(home, back.Players[you.Id].Capital);
        Assert.Equal(7, back.Players[you.Id].Tiles);
    }

    [Fact]
    public void ARestartWithNoFreshLandIsRefusedAndLeavesTheCommanderAsTheyWere()
    {
        var map = new WorldMap(16, 16);
        var world = new World(map, 12345u);
        // A cell at distance 9 from Centre gets level 1 and one at distance 10 gets level 0, so
        // every outer cell is level 0.
        for (int i = 0; i < map.Count; i++) { map.Type[i] = Land.Crop; map.Level[i] = (byte)(map.Distance(i, world.Centre) < 10 ? 1 : 0); }   // none of it ten steps out
        var you = world.AddPlayer("You", false);
        int home = map.IndexOf(new Hex(3, 4));
        world.Grant(you.Id, home);
        Assert.Null(world.Found(you.Id, home));
        world.SeatCamp(you, home, 9001, 6, 3201);
        int hero = you.Hero;

        // A is the hero to restart with: 9002 if the current hero is 9003, otherwise 9003, so the
        // request always asks for a different hero, and the hero check further down shows that the
        // refusal kept the old one.
        Assert.Equal("no free land to start on", world.Apply(new Command { Kind = CommandKind.Restart, Player = you.Id, A = hero == 9003 ? 9002 : 9003 }));
        Assert.Equal(home, you.Capital);
        Assert.Equal(7, you.Tiles);
        Assert.Contains(world.Armies, a => a.Owner == you.Id);
        Assert.Equal(hero, you.Hero);
    }

    [Fact]
    public void ATroopAllOnHorsesMarchesFasterThanOneOnFoot()
    {
        var map = new WorldMap(16, 16);
        for (int i = 0; i < map.Count; i++) { map.Type[i] = Land.Crop; map.Level[i] = 1; }
        var world = new World(map, 7u);
        var you = world.AddPlayer("You", false);
        int home = map.IndexOf(new Hex(3, 4));
        world.Grant(you.Id, home);
        Assert.Null(world.Found(you.Id, home));
        world.SeatCamp(you, home, 9001, 6, 3201);
        WorldArmy a = world.Armies.Find(x => x.Owner == you.Id);

        int walk = world.MarchMsPerTile(a);
        // The loop starts at index 1, so troop 0 stays on foot. The test expects that one walker
        // to keep the pace at walk; only once troop 0 is mounted too must the time per tile drop.
        for (int i = 1; i < a.Troops.Count; i++) a.Troops[i] = SoldierLines.Mounted(a.Troops[i]);
        Assert.Equal(walk, world.MarchMsPerTile(a));
        a.Troops[0] = SoldierLines.Mounted(a.Troops[0]);
        Assert.True(world.MarchMsPerTile(a) < walk);
        Assert.True(world.StepCost(home, a) < walk);
    }

    [Fact]
    public void FieldBattleEndsWithOneSideStanding()
    {
        Battle b = Scenarios.Field(8, 6, 1, HeroLoadout.Default(9002), HeroLoadout.Default(9003));
        // The 20000-tick cap keeps a battle that never ends from hanging the run; the Over check
        // that follows then fails instead.
        for (int i = 0; i < 20000 && !b.Over; i++) b.Tick();

        Assert.True(b.Over);
        Assert.Contains(b.Winner, new[] { Scenarios.Defender, Scenarios.Attacker });
        // Doors and towers are left out; every other living fighter must belong to the winner's
        // camp.
        foreach (Fighter f in b.Fighters)
            if (!f.Dead && !f.IsDoor && !f.IsTower) Assert.Equal(b.Winner, f.Camp);
    }
}
