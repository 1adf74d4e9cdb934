using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Ixtera.Server;
using Xunit;

namespace Ixtera.Tests;

public class ServerTests
{
    const string LogIn = "click Log in\nwait 1\nclick Username\ntype zed\nclick Border_Ivory\ntype {0}\nclick Log in\nwait 3\n";

    // The Player against the stand-in on a free port, logged in as zed.
    static string Online(string commands, int seconds)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new GameServer();
        Assert.Null(server.AddAccount("zed", "test"));
        server.Start(port);
        try { return PlayerRun.Run("wait 3\n" + commands + "quit\n", seconds, "-server", "ws://127.0.0.1:" + port + "/a3d/", "-noupdate"); }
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
        string output = Online(string.Format(LogIn, "test") + "click All modes\nwait 1\nclick Mini Match\nwait 1\n"
            + "click Start a server\nwait 1\nclick Start\nwait 4\nclick Start\nwait 4\nscreen\nwait 3\nscreen\n", 60);
        Assert.Contains("seated in room 1 as player 0", output);
        var clocks = Regex.Matches(output, @"\[(\d\d)h (\d\d)m (\d\d)s\]").Select(m => int.Parse(m.Groups[2].Value) * 60 + int.Parse(m.Groups[3].Value)).ToList();
        Assert.Equal(2, clocks.Count);
        Assert.True(clocks[1] >= clocks[0] + 2, "the world's clock: " + string.Join(", ", clocks));
    }
}
