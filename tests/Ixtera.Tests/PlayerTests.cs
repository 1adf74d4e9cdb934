using Ixtera.View;
using UnityEngine;
using Xunit;

namespace Ixtera.Tests;

[Collection("Engine")]
public class PlayerTests
{
    [Fact]
    public void TheWorldSceneOpensOnTheLobby()
    {
        InGame.Load("World");
        Engine.RunFrames(20);

        string screen = Engine.ScreenText();
        Assert.Contains("== Lobby", screen);
        Assert.Contains("[Play]", screen);
        Assert.NotNull(Object.FindFirstObjectByType<WorldView>());
    }
}
