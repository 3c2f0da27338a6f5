/*
 * Drives a guard session through its control commands via Session. The tests check that init
 * validates each field and runs once, and that the guard's TCP port reaches the echo upstream only
 * while a lease is held and the network is on. They also cover the rules a grant must meet, lease
 * expiry, phase progress that never goes back, and stop ending the guard with exit code 0. Answers
 * are checked by their detail string or by fields of the result.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// A guarded session: init, the lease, the network bridge, phase, status and stop.
public class SessionTests
{
    static string Detail(System.Text.Json.JsonElement answer) { return answer.GetProperty("detail").GetString(); }

    [Fact]
    public void InitChecksItsFieldsAndRunsOnce()
    {
        using var session = new Session();
        // Each bad field is refused with its own detail, and init can still succeed afterwards.
        session.Guard.Refused("missing-executable", "init", session.InitFields("/no/such/file"));
        // 65536 is one above the largest TCP port.
        session.Guard.Refused("upstream-port", "init", session.InitFields(port: 65536));
        // The name keeps the lwfp-cdp- prefix but differs from the session's pipe, and is refused.
        session.Guard.Refused("data-pipe-name", "init", session.InitFields(name: "lwfp-cdp-xyz"));
        // The token must be 32 bytes; 31 is refused.
        session.Guard.Refused("data-pipe-token", "init", session.InitFields(token: new byte[31]));
        session.Init();
        Assert.InRange(session.Port, 1, 65535);
        session.Guard.Refused("already-initialized", "init", session.InitFields());
    }

    // Sends text through the guard's port and returns what comes back ("" when the guard cut it).
    static string RoundTrip(TcpClient client, string text)
    {
        var stream = client.GetStream();
        // A read timing out after five seconds throws IOException, which counts as a cut
        // connection.
        stream.ReadTimeout = 5000;
        var buffer = new byte[64];
        try
        {
            stream.Write(Encoding.ASCII.GetBytes(text));
            // One read of at most 64 bytes is enough for these short messages; a closed connection
            // reads 0 bytes and gives "".
            return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer));
        }
        catch (System.IO.IOException) { return ""; }
    }

    [Fact]
    public void BridgesOnlyUnderALeaseWithTheNetworkOn()
    {
        using var session = new Session();
        session.Init();
        // Before any grant the port accepts the connection but passes nothing on.
        using (var early = new TcpClient("127.0.0.1", session.Port))
            Assert.Equal("", RoundTrip(early, "early"));
        session.Guard.Refused("network-without-lease", "network", new { enabled = true });
        Assert.True(session.Grant().GetProperty("ok").GetBoolean());
        using var open = new TcpClient("127.0.0.1", session.Port);
        Assert.Equal("hello", RoundTrip(open, "hello"));
        // Status reports 2 sockets while this one client is bridged.
        Assert.Equal(2, session.Guard.Result("status").GetProperty("sockets").GetInt32());
        Assert.False(session.Guard.Result("network", new { enabled = false }).GetProperty("enabled").GetBoolean());
        // Turning the network off cuts a connection that was already bridged.
        Assert.Equal("", RoundTrip(open, "after"));
        using (var late = new TcpClient("127.0.0.1", session.Port))
            Assert.Equal("", RoundTrip(late, "late"));
        session.Guard.Result("network", new { enabled = true });
        using var again = new TcpClient("127.0.0.1", session.Port);
        // Turning the network back on bridges new connections again.
        Assert.Equal("again", RoundTrip(again, "again"));
    }

    [Fact]
    public void GrantRules()
    {
        using var session = new Session();
        session.Init();
        string ticket = session.Ticket();
        Assert.True(session.Grant(60000, 1, ticket).GetProperty("ok").GetBoolean());
        // A ticket works once; reusing it is refused.
        Assert.Equal("invalid-ticket", Detail(session.Grant(60000, 1, ticket)));
        // Sequence 2 on a fresh ticket is refused as a changed lease generation.
        Assert.Equal("lease-generation-changed", Detail(session.Grant(60000, 2)));
        Assert.Equal("invalid-grant", Detail(session.Grant(0)));
        // A remainingMs of 0 or 300001 is refused, while 5000 and 60000 are accepted.
        Assert.Equal("invalid-grant", Detail(session.Grant(300001)));
        Assert.True(session.Grant(5000).GetProperty("ok").GetBoolean());
        // After the 5000 ms grant the lease still has 50000 to 60000 ms left, so the shorter grant
        // did not cut the earlier one.
        Assert.InRange(session.Guard.Result("status").GetProperty("remainingMs").GetInt64(), 50000, 60000);
    }

    [Fact]
    public void ShortLeaseExpires()
    {
        using var session = new Session();
        session.Init();
        Assert.True(session.Grant(2000).GetProperty("ok").GetBoolean());
        // A 2000 ms lease must end the session within the five-second wait.
        Assert.Equal("lease-expired", session.Guard.Next("stopped", 5000).GetProperty("reason").GetString());
    }

    [Fact]
    public void PhaseMovesOnlyForward()
    {
        using var session = new Session();
        session.Init();
        // An unknown phase name is refused with detail "phase".
        session.Guard.Refused("phase", "phase", new { phase = "sleeping", stage = 0, units = 0 });
        session.Guard.Result("phase", new { phase = "restoring", stage = 1, units = 5 });
        // Stage 1 with 4 units is behind the recorded stage 1 with 5 units.
        session.Guard.Refused("progress-regressed", "phase", new { phase = "running", stage = 1, units = 4 });
        // Stage 0 is behind stage 1 even with more units, so stage is compared before units.
        session.Guard.Refused("progress-regressed", "phase", new { phase = "running", stage = 0, units = 9 });
        // A higher stage is accepted with units starting again at 0.
        session.Guard.Result("phase", new { phase = "running", stage = 2, units = 0 });
        Assert.Equal("running", session.Guard.Result("status").GetProperty("phase").GetString());
    }

    [Fact]
    public void StopEndsTheSession()
    {
        using var session = new Session();
        session.Init();
        string id = session.Guard.Send("stop");
        var stopped = session.Guard.Next("stopped");
        Assert.Equal("requested", stopped.GetProperty("reason").GetString());
        Assert.True(stopped.GetProperty("processesExited").GetBoolean());
        // Next drops every line it skips, so this passes only because the stopped event comes
        // before the answer to stop.
        Assert.True(session.Guard.Next(id).GetProperty("result").GetProperty("stopped").GetBoolean());
        Assert.Equal(0, session.Guard.ExitCode());
    }
}
