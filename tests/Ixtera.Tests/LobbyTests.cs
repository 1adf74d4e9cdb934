/*
 * Checks the World scene's lobby offline: that every mode card shows, that playing Story Mode
 * passes into the world, that a disabled button explains itself, and that a mode marked as coming
 * soon cannot be started. ModeGrid loads the scene and opens the full card list, returning the
 * screen text for the assertions.
 */
using Ixtera.View;
using UnityEngine;
using Xunit;

namespace Ixtera.Tests;

[Collection("Engine")]
public class LobbyTests
{
    // The World scene offline, its lobby turned to every mode's card.
    static string ModeGrid()
    {
        InGame.Load("World");
        Engine.RunFrames(20);
        // An empty reply is asserted here, so any text sent back by the click fails the test.
        Assert.Equal("", Engine.Execute("click All modes"));
        Engine.RunFrames(5);
        return Engine.ScreenText();
    }

    [Fact]
    public void TheModeCardsShowAndPlayPassesIntoTheWorld()
    {
        string grid = ModeGrid();
        // Each card is rendered as "[Name | ...", so matching the opening bracket and bar ties the
        // name to a card and not to other text.
        foreach (string mode in new[] { "Story Mode", "Classic Match", "Quick Match", "Mini Match" })
            Assert.Contains("[" + mode + " |", grid);

        Engine.Execute("click Story Mode");
        Engine.RunFrames(5);
        Assert.Equal("", Engine.Execute("click Play"));
        Engine.RunFrames(30);
        Assert.True(Lobby.Passed);
        Assert.False(Lobby.IsOpen);
        Assert.NotNull(WorldSession.World);
        Assert.DoesNotContain("== Lobby", Engine.ScreenText());
        // Lobby.Passed is static, so it is reset here to keep later tests in the collection from
        // seeing it already set.
        Lobby.Passed = false;
    }

    [Fact]
    public void AGreyedButtonSaysWhyItCantBePressed()
    {
        InGame.Load("World");
        Engine.RunFrames(20);
        Engine.Execute("click Classic Match");
        Engine.RunFrames(5);
        Assert.Contains("[Start a server] (disabled)", Engine.ScreenText());
        // The disabled button still accepts the click, and the reason it is greyed shows up on the
        // next frames.
        Assert.Equal("", Engine.Execute("click Start a server"));
        Engine.RunFrames(2);
        Assert.Contains("log in first", Engine.ScreenText());
    }

    [Fact]
    public void AModeNotReadyIsComingSoonAndCantBePlayed()
    {
        Assert.Contains("A faster Classic Match, over in a day. | Coming soon]", ModeGrid());

        Engine.Execute("click Brawl Match");
        Engine.RunFrames(5);
        string page = Engine.ScreenText();
        Assert.Contains("Coming soon", page);
        Assert.DoesNotContain("[Play]", page);
        // With no Play button shown, the click changes nothing: the lobby stays open and is not
        // passed.
        Engine.Execute("click Play");
        Engine.RunFrames(10);
        Assert.True(Lobby.IsOpen);
        Assert.False(Lobby.Passed);
    }
}
