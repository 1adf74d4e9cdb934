/*
 * Drives the Battle scene in this process until a result screen appears, then runs the Player as a
 * separate process with its battle-test flag and checks the screenshots it reports.
 */
using Ixtera.View;
using UnityEngine;
using Xunit;

namespace Ixtera.Tests;

[Collection("Engine")]
public class BattleSceneTests
{
    [Fact]
    public void ATestSetupRunsToTheResult()
    {
        BattleTest.Open = true;
        InGame.Load("Battle");
        Assert.Equal("", Engine.Execute("click Start battle"));
        Engine.Execute("click x4");
        // Polls in steps of 60 frames, at most 300 times, and stops as soon as the result screen
        // opens, so a long battle fails the assertions rather than hanging.
        for (int s = 0; s < 300 && !BattleResult.IsOpen; s++) Engine.RunFrames(60);

        string screen = Engine.ScreenText();
        Assert.True(BattleResult.IsOpen);
        Assert.Matches("VICTORY|DEFEAT", screen);
        Assert.Contains("[To the map]", screen);
        BattleTest.Open = false;
    }

    [Fact]
    public void TheBattleTestRunReachesItsEnd()
    {
        string output = PlayerRun.Run("", 120, "-battletest");
        Assert.Contains("shot shot-battletest-0-storm.png", output);
        Assert.Contains("shot shot-battletest-0-end.png", output);
        Assert.DoesNotContain("[exception]", output);
    }
}
