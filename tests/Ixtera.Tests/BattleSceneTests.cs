using Ixtera.View;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Ixtera.Tests;

[Collection("Engine")]
public class BattleSceneTests
{
    [Fact]
    public void ATestSetupRunsToTheResult()
    {
        Application.persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixtera-" + System.Guid.NewGuid().ToString("N"));
        Engine.Paced = false;
        Ixtera.Player.Scenes.Register();
        BattleTest.Open = true;
        SceneManager.LoadScene("Battle");
        Engine.RunFrames(10);
        Assert.Equal("", Engine.Execute("click Start battle"));
        Engine.Execute("click x4");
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
