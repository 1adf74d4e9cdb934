/*
 * Runs a GameServer on a free local port and points Player processes at it to test login, the
 * shop, starting a Mini Match, match rewards and a teacher watching a shared world. Serve creates
 * the accounts and starts the server; Online and the teacher test stop it in a finally block, so a
 * failed assertion does not leave it running.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixtera.Server;
using Xunit;

namespace Ixtera.Tests;

public class ServerTests
{
    /// <summary>
    /// {0} is filled with the password by string.Format, so one script serves both the wrong login
    /// and the right one.
    /// </summary>
    const string LogIn = "click Log in\nwait 1\nclick Username\ntype zed\nclick Border_Ivory\ntype {0}\nclick Log in\nwait 3\n";
    const string StartAMiniMatch = "click All modes\nwait 1\nclick Mini Match\nwait 1\nclick Start a server\nwait 1\nclick Start\nwait 4\nclick Start\n";

    // The stand-in on a free port, with the accounts zed and mira (a teacher); its address.
    static (GameServer Server, string Url) Serve(long matchMs = 0)
    {
        // Listening on port 0 lets the system pick a free port; the listener is stopped so the
        // server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A zero MatchLengthMs is used unless a test passes a shorter match.
        var server = new GameServer { MatchLengthMs = matchMs };
        Assert.Null(server.AddAccount("zed", "test"));
        Assert.Null(server.AddAccount("mira", "test"));
        server.Teachers.Add("mira");
        server.Start(port);
        return (server, "ws://127.0.0.1:" + port + "/a3d/");
    }

    /// <summary>
    /// Every run gets the server URL and -noupdate ahead of any extra flags, and "quit" after the
    /// commands so the process ends on its own.
    /// </summary>
    static string Play(string url, string commands, int seconds, params string[] flags) =>
        PlayerRun.Run("wait 3\n" + commands + "quit\n", seconds, ["-server", url, "-noupdate", .. flags]);

    // The Player against the stand-in, logged in as zed by its commands.
    static string Online(string commands, int seconds, long matchMs = 0)
    {
        var (server, url) = Serve(matchMs);
        try { return Play(url, commands, seconds); }
        finally { server.Stop(); }
    }

    [Fact]
    public void AWrongPasswordIsRefusedAndTheShopAnswersUnpaid()
    {
        string output = Online(string.Format(LogIn, "wrong") + "screen\n" + string.Format(LogIn, "test")
            + "click Shop\nwait 1\nclick 69 adcoins\nwait 1\nclick Buy\nwait 1\nscreen\n", 60);
        Assert.Contains("Wrong password.", output);
        Assert.Contains("[zed / Lv 1", output);
        Assert.Contains("nothing was bought and nothing was charged", output);
    }

    [Fact]
    public void ThePlayerStartsAServerEntersItAndTheWorldAdvances()
    {
        string output = Online(string.Format(LogIn, "test") + StartAMiniMatch + "wait 4\nscreen\nwait 3\nscreen\n", 60);
        Assert.Contains("seated in room 1 as player 0", output);
        // Converts each "[hh mm ss]" clock to seconds from its minutes and seconds only: "[00h 01m
        // 05s]" gives 65.
        var clocks = Regex.Matches(output, @"\[(\d\d)h (\d\d)m (\d\d)s\]").Select(m => int.Parse(m.Groups[2].Value) * 60 + int.Parse(m.Groups[3].Value)).ToList();
        Assert.Equal(2, clocks.Count);
        // The second dump comes three waited seconds after the first, so the world's clock must
        // have moved on by at least two seconds.
        Assert.True(clocks[1] >= clocks[0] + 2, "the world's clock: " + string.Join(", ", clocks));
    }

    [Fact]
    public void AMatchPlayedToItsEndGivesItsFragmentsAndTheCollectionHoldsThem()
    {
        // A 20-second match ends within the 24-second wait, so the result screen is up before OK
        // is clicked.
        string output = Online(string.Format(LogIn, "test") + StartAMiniMatch + "wait 24\nscreen\nclick OK\nwait 1\nclick Portraits\nwait 2\nscreen\n", 90, 20000);
        // A Mini Match's first place: 4 shards, as hero and as weapon fragments.
        var won = Regex.Match(output, @"4 hero fragments: ([^|]+) \| 4 exclusive weapon fragments: ([^|]+) \|");
        Assert.True(won.Success, output);
        Assert.Contains("zed   7 plots  ·  4 hero · 4 weapon", output);
        string collection = output.Substring(won.Index);
        foreach (string hero in won.Groups[1].Value.Trim().Split(", "))
        {
            // Splits an entry such as "Name x2" into its name and a count of 2; without the suffix
            // the count is taken as 1.
            var named = Regex.Match(hero, @"^(.+?)(?: x(\d))?$");
            // Each hero fragment won must show in the collection as a damaged portrait holding
            // that count out of 3.
            Assert.Contains("[" + named.Groups[1].Value + " | Damaged | " + (named.Groups[2].Success ? named.Groups[2].Value : "1") + "/3 fragments]", collection);
        }
    }

    [Fact]
    public async Task ATeacherWatchesTheSharedWorldOthersPlayIn()
    {
        var (server, url) = Serve();
        try
        {
            // zed is started in the background and given 20 seconds to be seated before mira joins
            // to watch.
            var zed = Task.Run(() => Play(url, "wait 45\n", 70, "-onlinetest", "zed"));
            await Task.Delay(20000);
            string output = Play(url, "wait 40\n", 60, "-lobbytest", "mira", "-watchtest");
            Assert.Contains("net: entered room 0 (Story Mode), seat -1, watching as its admin", output);
            Assert.Contains("watch test: observer True, god view True, me 0, commands refused: you are watching", output);
            // zed's run is awaited only at the end, after mira's watch output has been checked.
            Assert.Contains("seated in room 0 as player 0", await zed);
        }
        finally { server.Stop(); }
    }
}
