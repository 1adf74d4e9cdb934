/*
 * Runs the World scene in two ways: as a separate Player process through PlayerRun, with a data
 * folder whose profile already has chapter 1 done, and inside this process through InRealm, which
 * loads the scene and clicks through the lobby and the tour. The in-process tests then act on
 * WorldSession's world and read the screen's text. They end by setting Lobby.Passed back to false
 * for the next test. The last two tests build a world with WorldTickTests.Started and drive it
 * with Apply and Tick alone. xUnit does not run tests of the same collection in parallel, so these
 * tests never share the engine at once.
 */
using System;
using System.IO;
using Ixtera.Sim;
using Ixtera.View;
using UnityEngine;
using Xunit;

namespace Ixtera.Tests;

// The World scene as the Player builds it, offline, for a commander past chapter 1; then the
// realm's rules its jobs rest on.
[Collection("Engine")]
public class WorldSceneTests
{
    /// <summary>
    /// The same values InGame.Load writes when pastChapter1 is true, written as a profile file for
    /// the out-of-process runs.
    /// </summary>
    const string PastChapter1 = "{\"chapter1\":1,\"chapter\":10,\"commander\":\"Zed\",\"banner\":1}";

    static string DataWithProfile()
    {
        // A new GUID folder for each call keeps one run's profile from being seen by another.
        string data = Path.Combine(Path.GetTempPath(), "ixtera-" + Guid.NewGuid().ToString("N"), "data");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "profile.json"), PastChapter1);
        return data;
    }

    // The World scene loaded in this process, past the lobby's Play and the mode's tour.
    static void InRealm()
    {
        InGame.Load("World", pastChapter1: true);
        // Throughout, an empty reply from Execute counts as a command that was carried out.
        Assert.Equal("", Engine.Execute("click Play"));
        Engine.RunFrames(60);
        // The reply is not checked, so a tour that does not show does not fail the test.
        Engine.Execute("click Skip");                        // the mode's tour
        Engine.RunFrames(30);
    }

    [Fact]
    public void OfflineTheLobbyOpensAndPlayGivesTheRealmWithItsHud()
    {
        // The script takes a screen at the lobby and another after Play, and quits, with 60
        // seconds allowed. Passing output as the assert message shows the whole log when the order
        // check fails.
        string output = PlayerRun.Run("wait 1\nscreen\nclick Play\nwait 2\nscreen\nquit\n", 60, "-offline", "-datapath", DataWithProfile());
        int lobby = output.IndexOf("== Lobby"), hud = output.IndexOf("== HUD");
        Assert.True(lobby >= 0 && hud > lobby, output);
        string realm = output.Substring(hud);
        foreach (string part in new[] { "[Help]", "[Marches]", "[Buildings 0/1]", "[Realm]", "[Armies]", "[Attack]", "[Home]", "[Map]", "[More]" })
            Assert.Contains(part, realm);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void AHouseBuiltThroughItsConfirmBoxSpendsWoodAndRisesAfterItsBuildTime()
    {
        InRealm();

        World w = WorldSession.World;
        int me = WorldSession.Me;
        Realm r = w.RealmOf(me);
        // CanBuild returns null when the house is allowed, so this takes the first owned cell that
        // allows one.
        int plot = w.OwnedCells(me).Find(c => w.CanBuild(me, c, World.House) == null);
        // The plot's world position becomes a screen point, so the tap goes through the camera the
        // way a player's would.
        Vector3 at = Camera.main.WorldToScreenPoint(UnityEngine.Object.FindFirstObjectByType<WorldView>().Pos(plot));
        Engine.Execute($"tap {at.x} {at.y}");
        Engine.RunFrames(10);
        Assert.Equal("", Engine.Execute("click House"));
        Engine.RunFrames(10);
        Assert.Contains("Build a House?", Engine.ScreenText());

        long wood = r.Stock[Res.Wood];
        int housing = r.Housing;
        Assert.Equal("", Engine.Execute("click Build"));
        Engine.RunFrames(2);
        // Cost is in whole units and stock is kept at 1000 times that. A cost of 50 wood lowers
        // the stock by 50000.
        Assert.Equal(wood - w.CostOf(World.House, 1)[Res.Wood] * 1000L, r.Stock[Res.Wood]);
        Assert.Equal(World.House, w.Buildings[plot].Type);
        Assert.False(w.Ready(plot));

        // Converts the remaining build time to frames at 60 per second and adds 90 spare. For
        // example, 12000 ms left gives 720 + 90 = 810 frames.
        Engine.RunFrames((int)((w.Buildings[plot].ReadyMs - w.TimeMs) * 60 / 1000) + 90);
        Assert.True(w.Ready(plot));
        Assert.True(r.Housing > housing);
        Assert.Contains("House  Lv.1", Engine.ScreenText());
        Lobby.Passed = false;
    }

    [Fact]
    public void TheGoodsPageOpensTheGuideOfItsLastRow()
    {
        InRealm();

        ResourceGuide.ShowGoods(WorldSession.World.RealmOf(WorldSession.Me));   // as the Goods chip does
        Engine.RunFrames(10);
        Assert.Equal("", Engine.Execute("click Planks"));     // the goods page's last row
        Engine.RunFrames(10);
        string page = Engine.ScreenText();
        Assert.Contains("PLANKS", page);
        Assert.Contains("How to get more", page);
        Lobby.Passed = false;
    }

    [Fact]
    public void AFightOnTheMapKeepsItsFiguresFromFrameToFrame()
    {
        InRealm();
        var dolls = StoryAssets.Load().characters.characters;              // a blank doll for each look, for the figures
        foreach (SoldierLooks.LookSpec look in SoldierLooks.Looks)
            dolls.Add(new CharacterLibrary.Character { pack = look.Pack, name = look.Character, prefab = new GameObject(look.Character) });

        World w = WorldSession.World;
        int me = WorldSession.Me;
        WorldArmy troop = w.Armies.Find(a => a.Owner == me);
        int plot = -1;
        // Neighbor gives a negative index where there is no cell, so those are skipped. The plot <
        // 0 test keeps the first unowned neighbour that can be attacked and has a garrison.
        foreach (int c in w.OwnedCells(me))
            for (int d = 0; d < 6; d++)
                if (w.Map.Neighbor(c, d) is int n && plot < 0 && n >= 0 && w.Owner[n] < 0 && w.CanAttack(me, n) == null && w.GarrisonOf(n).Count > 0) plot = n;
        Assert.Null(WorldSession.Do(new Command { Kind = CommandKind.March, A = troop.Id, B = plot }));
        // Runs up to 1000 frames, in steps of 10, until the troop's BattleId is set.
        for (int i = 0; i < 100 && troop.BattleId == 0; i++) Engine.RunFrames(10);
        Assert.NotEqual(0, troop.BattleId);
        Engine.RunFrames(2);
        CaptainActor[] shown = UnityEngine.Object.FindObjectsByType<CaptainActor>(FindObjectsSortMode.None);
        Assert.True(shown.Length >= 2);                                     // the troop's captain and the holding's
        Engine.RunFrames(5);
        // Unity's == reports a destroyed object as null, so this shows that each figure found
        // earlier still exists and is still active five frames later.
        Assert.All(shown, f => Assert.True(f != null && f.gameObject.activeSelf));
        dolls.Clear();
        Lobby.Passed = false;
    }

    [Fact]
    public void TheWindowsTestOpensEveryBuildingWindowAndIsDone()
    {
        // No commands are sent; the -windowstest run must print its done line within 120 seconds.
        string output = PlayerRun.Run("", 120, "-windowstest");
        Assert.Contains("[Ixtera] windows test done", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void ABookReadAtHomeGivesXpOnlyToAUnitThatCanLevel()
    {
        World w = WorldTickTests.Started();
        const int bot = 1;                                   // its era lets units train to level 2
        Realm r = w.RealmOf(bot);
        WorldArmy army = w.Armies.Find(a => a.Owner == bot);
        r.Stock[Res.Books] = 5000L;
        // Pawn 3201 at level 0 is put in slot 0, so the read below has a unit that can still
        // level.
        army.Troops[0] = PawnTable.Get(3201, 0);
        Command read = new Command { Kind = CommandKind.ReadBooks, Player = bot, A = 1, B = army.Id, C = 0 };

        // Reading one book (A = 1) gives 20 XP and takes 1000 from the stock, which holds 5000 for
        // five books.
        Assert.Null(w.Apply(read));
        Assert.Equal(20, World.XpOf(army, 0));
        Assert.Equal(4000L, r.Stock[Res.Books]);
        army.Troops[0] = PawnTable.Get(4201, 1);             // a raider in its place: off the level scale
        int xp = World.XpOf(army, 0);
        // The refused read leaves both the XP and the books as they were.
        Assert.Equal("it can't drill", w.Apply(read));
        Assert.Equal(xp, World.XpOf(army, 0));
        Assert.Equal(4000L, r.Stock[Res.Books]);
    }

    [Fact]
    public void ABarracksJobSlotIsDealtThreeJobsToPickFrom()
    {
        World w = WorldTickTests.Started();
        Realm r = w.RealmOf(0);
        int home = w.Players[0].Capital;
        int plot = w.OwnedCells(0).Find(c => c != home && w.CanBuild(0, c, World.Barracks) == null);
        Assert.Null(w.Build(0, plot, World.Barracks));
        // A tick after the order has still dealt no slot while the barracks is building; the slot
        // appears on the first tick after it is ready.
        w.Tick();
        Assert.Empty(r.JobSlots);
        while (!w.Ready(plot)) w.Tick();
        w.Tick();
        int[] offer = r.JobSlots[0].Offer;
        Assert.Equal(3, offer.Length);
        // The hundreds of each job id, 31 or 32, are the part checked here.
        Assert.All(offer, job => Assert.Contains(job / 100, new[] { 31, 32 }));   // the first slot deals melee jobs
        Assert.False(w.JobResetIsPaid(0, 0));

        Assert.Null(w.Apply(new Command { Kind = CommandKind.JobSlot, Player = 0, A = 0, B = offer[1] }));
        Assert.Contains(offer[1], r.Unlocked);
        // Picking a job from the offer unlocks it. NextJobSlot then returns -1, and the offer
        // stays the same after another tick.
        Assert.Equal(-1, w.NextJobSlot(0));
        w.Tick();
        Assert.Equal(offer, r.JobSlots[0].Offer);
    }
}
