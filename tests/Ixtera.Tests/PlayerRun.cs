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
