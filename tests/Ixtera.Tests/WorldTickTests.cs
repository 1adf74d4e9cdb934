/*
 * Builds a seated world the way the game's session does and checks that ticking lets bots build,
 * that commands change the world and that invalid commands return a reason. Started is shared with
 * the heartbeat tests, which rely on the same map and seating.
 */
using Ixtera.Sim;
using Xunit;

// The sim builds its unit tables on first use, from one thread (SoldierLines.Rows fills the
// list it has already published), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixtera.Tests;

public class WorldTickTests
{
    // A world as WorldSession.Start makes it: you and seven bots on a small map of farmland,
    // forest and quarries, seated by Seat(10, 10, 40).
    internal static World Started()
    {
        var map = new WorldMap(64, 64);
        // Land types cycle over three kinds starting at Land.Crop and levels run 1 to 3: cell 65
        // gets (455 + 3) % 3 = 2, so Crop + 2, at level 1 + 65 % 3 = 3.
        for (int i = 0; i < map.Count; i++) { map.Type[i] = (byte)(Land.Crop + (i * 7 + i / 64 * 3) % 3); map.Level[i] = (byte)(1 + i % 3); }
        var world = new World(map, 7u);
        world.AddPlayer("You", false);
        for (int i = 1; i <= 7; i++) world.AddPlayer("Bot " + i, true);
        world.Seat(10, 10, 40);
        return world;
    }

    static int BuildingsOf(World w, int player)
    {
        int n = 0;
        // Counts the player's cells that hold a building, leaving out the capital and any cell
        // whose type is 0.
        foreach (int c in w.OwnedCells(player)) if (c != w.Players[player].Capital && w.Buildings[c].Type != 0) n++;
        return n;
    }

    [Fact]
    public void BotsBuildAsTheWorldRuns()
    {
        World w = Started();
        foreach (WorldPlayer p in w.Players) Assert.True(p.Capital >= 0);
        for (int t = 0; t < 3 * 60 * 1000 / World.TickMs; t++) w.Tick();

        // Ticking must advance the clock by exactly World.TickMs each time, adding up to three
        // minutes.
        Assert.Equal(3 * 60 * 1000, w.TimeMs);
        for (int b = 1; b <= 7; b++) Assert.True(BuildingsOf(w, b) > 0, "bot " + b + " built nothing");
        // Player 0 is not a bot and gave no commands, so nothing should have been built on its
        // land.
        Assert.Equal(0, BuildingsOf(w, 0));
    }

    [Fact]
    public void CommandsChangeTheWorld()
    {
        World w = Started();
        int home = w.Players[0].Capital;
        int plot = w.OwnedCells(0).Find(c => c != home && w.CanBuild(0, c, World.House) == null);
        Assert.Null(w.Apply(new Command { Kind = CommandKind.Build, Player = 0, A = plot, B = World.House }));
        Assert.Equal(World.House, w.Buildings[plot].Type);

        WorldArmy troop = w.Armies.Find(a => a.Owner == 0);
        int to = w.OwnedCells(0).Find(c => c != home && c != plot);
        Assert.Null(w.Apply(new Command { Kind = CommandKind.March, Player = 0, A = troop.Id, B = to }));
        Assert.True(troop.Marching);
        // The loop is capped at 200 ticks so a march that never ends fails the assertion instead
        // of looping for ever.
        for (int t = 0; t < 200 && troop.Marching; t++) w.Tick();
        Assert.Equal(to, troop.Cell);

        int seats = w.Players.Count;
        // A Join for the seat index equal to the current player count adds a new player, who is
        // seated with a capital and a troop.
        Assert.Null(w.Apply(new Command { Kind = CommandKind.Join, Player = seats, S = "Newcomer", A = 9003, B = 2 }));
        Assert.Equal("Newcomer", w.Players[seats].Name);
        Assert.True(w.Players[seats].Capital >= 0);
        Assert.Contains(w.Armies, a => a.Owner == seats && a.Troops.Count > 0);
    }

    [Fact]
    public void AnInvalidCommandSaysWhy()
    {
        World w = Started();
        int theirs = w.Players[1].Capital;
        int near = w.OwnedCells(1).Find(c => c != theirs);
        // Each refusal comes back as a reason string, and the refused build leaves the cell empty.
        Assert.Equal("build only on your own land", w.Apply(new Command { Kind = CommandKind.Build, Player = 0, A = near, B = World.House }));
        Assert.Equal(0, w.Buildings[near].Type);
        Assert.Equal("not your troop", w.Apply(new Command { Kind = CommandKind.March, Player = 0, A = w.Armies.Find(a => a.Owner == 1).Id, B = near }));
        Assert.Equal("no such player", w.Apply(new Command { Kind = CommandKind.Tax, Player = 99, A = 5 }));
    }
}
