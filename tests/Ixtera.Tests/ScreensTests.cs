/*
 * Runs the Player as a separate process with scripted input to check the editor gate, the
 * gallery's Grips page and saving and reloading a design in the editor. Screen dumps in the
 * printed output are split at their "==" headings so that each assertion reads only the part it
 * concerns.
 */
using System;
using System.IO;
using Xunit;

namespace Ixtera.Tests;

public class ScreensTests
{
    // The editor gate's local admin login, typed in as a player would.
    const string SignIn = "wait 1\nclick Username\ntype game-admin\nclick Password\ntype game-admin\nclick Sign in\nwait 1\n";

    [Fact]
    public void TheGalleryOpensBehindTheGateOnItsGripsPage()
    {
        string output = PlayerRun.Run("wait 2\nscreen\n" + SignIn + "click Grips\nwait 1\nscreen\nquit\n", 60, "-gallery");

        // Finds the second "== Gallery UI" dump, the one printed after signing in; the gate must
        // appear before it and never after it.
        int signedIn = output.IndexOf("== Gallery UI", output.IndexOf("== Gallery UI") + 1);
        Assert.Contains("== Editor gate", output.Substring(0, signedIn));
        Assert.True(signedIn > 0, output);
        string grips = output.Substring(signedIn);
        Assert.DoesNotContain("== Editor gate", grips);
        Assert.Contains("4GTN Katana", grips);
        Assert.Contains("Turn X", grips);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void TheEditorPlacesAModelAndItsSavedDesignLoadsAgain()
    {
        // The data folder is chosen here so both editor runs below read and write the same profile
        // and designs.
        string data = Path.Combine(Path.GetTempPath(), "ixtera-" + Guid.NewGuid().ToString("N"));
        string saved = PlayerRun.Run(SignIn + "click New\nwait 1\nclick tree single A\ntap 960 600\nwait 1\n"
            + "click Battlefield\nclick Blocked\ntap 900 700\nwait 1\nclick Save\nwait 1\nscreen\nquit\n", 60, "-editor", "-datapath", data);
        Assert.Contains("Saved \"New design\"", saved);
        // Tapping with Blocked selected must leave a flag of 1 in the saved design's JSON.
        Assert.Contains("\"flag\": 1", File.ReadAllText(Path.Combine(data, "Designs", "new-design.json")));

        // A second start: the local admin is remembered, and the design comes back from its file.
        string loaded = PlayerRun.Run("wait 2\nscreen\nquit\n", 60, "-editor", "-datapath", data);
        Assert.DoesNotContain("== Editor gate", loaded);
        Assert.Contains("[input: New design]", loaded);
        // The model placed and the design saved in the first run must both be counted on the
        // second start.
        Assert.Contains("1 models · 2 designs", loaded);
    }

    [Fact]
    public void ChapterOnePlayedFromTheLobbyTakesItsFirstSteps()
    {
        // Repeats one key command n times, so "W" with 30 gives thirty "key W" lines.
        string Presses(string key, int n) => string.Concat(System.Linq.Enumerable.Repeat("key " + key + "\n", n));
        // Drag there and back (the keys pan), zoom in, then tap the troop the camera came back to.
        string output = PlayerRun.Run("wait 2\nclick Play\nwait 3\nclick Your name\ntype Ada\nclick Begin\nwait 2\nclick Begin\nwait 2\n"
            + Presses("W", 30) + Presses("S", 30) + "wait 1\n" + Presses("E", 40) + "wait 1\ntap 960 540\nwait 2\nscreen\nquit\n", 90, "-offline");

        Assert.Contains("== Army card", output);
        // The goal banner must name Chapter 1's first step once the intro and naming screens are
        // passed.
        Assert.Contains("[GOAL | Chapter 1 | Tap the meadow", output);
        Assert.DoesNotContain("Exception", output);
    }
}
