using Ixtera.View;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Ixtera.Tests;

[Collection("Engine")]
public class PlayerTests
{
    [Fact]
    public void TheWorldSceneOpensOnTheLobby()
    {
        Application.persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixtera-" + System.Guid.NewGuid().ToString("N"));
        WorldSession.OfflineChosen = true;
        Engine.Paced = false;
        Ixtera.Player.Scenes.Register();
        SceneManager.LoadScene("World");
        Engine.RunFrames(30);

        string screen = Engine.ScreenText();
        Assert.Contains("== Lobby", screen);
        Assert.Contains("[Play]", screen);
        Assert.NotNull(Object.FindFirstObjectByType<WorldView>());
    }
}
