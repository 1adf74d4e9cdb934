using System;
using System.Diagnostics;
using System.IO;

namespace Ixtera.Tests;

/// <summary>The Player as its own process: the game's flags, the stand-in's commands on its
/// standard input, and what it printed. Each run has a fresh folder for its profile and shots.</summary>
static class PlayerRun
{
    public static string Run(string commands, int seconds, params string[] flags)
    {
        string dir = Path.Combine(Path.GetTempPath(), "ixtera-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(typeof(Ixtera.Player.Program).Assembly.Location);
        foreach (var f in flags) start.ArgumentList.Add(f);
        start.ArgumentList.Add("-datapath");
        start.ArgumentList.Add(Path.Combine(dir, "data"));
        using var p = Process.Start(start);
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(commands ?? "");
        p.StandardInput.Flush();
        if (!p.WaitForExit(seconds * 1000)) { p.Kill(true); p.WaitForExit(); }
        return output.Result + err.Result;
    }
}

/// <summary>The game in this process, for the tests of the "Engine" collection: a scene of the
/// Player's loaded offline on a fresh data folder, with what earlier tests left behind cleared.</summary>
static class InGame
{
    public static void Load(string scene, bool pastChapter1 = false)
    {
        UnityEngine.Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "ixtera-" + Guid.NewGuid().ToString("N"));
        if (Ixtera.View.StoryRunner.Instance != null) UnityEngine.Object.DestroyImmediate(Ixtera.View.StoryRunner.Instance.gameObject);
        Ixtera.View.StoryRunner.Instance = null;
        Ixtera.View.WorldSession.World = null;
        Ixtera.View.WorldSession.Chapter = null;
        Ixtera.View.WorldSession.OfflineChosen = true;
        Ixtera.View.Lobby.Passed = false;
        if (pastChapter1) { Ixtera.View.Profile.Current.chapter1 = 1; Ixtera.View.Profile.Current.chapter = Ixtera.View.StoryRunner.LastChapter + 1; }
        UnityEngine.Engine.Paced = false;
        Ixtera.Player.Scenes.Register();
        UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
        UnityEngine.Engine.RunFrames(10);
    }
}
