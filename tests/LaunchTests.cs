/*
 * Tests launching through a granted session, with the browser replaced by a shell script written
 * into a per-test temp folder. Scripts report back by writing files beside themselves. Written
 * polls those files until a final line break shows the write is complete, and Alive reads /proc to
 * tell whether a pid still runs. Launchable returns a session that is initialized on the given
 * executable and already holds a lease, which launch needs. The tests check the exact argument
 * list, switch refusals, and that the browser exiting or a stop ends the session.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Launching the browser inside the Job; the browser is a small script written here.
public class LaunchTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("guard-").FullName;

    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>
    /// Uses this test's own folder, so the script is removed by Dispose.
    /// </summary>
    string Script(string body) { return Script(folder, body); }

    // An executable shell script named browser, in the given folder.
    internal static string Script(string folder, string body)
    {
        // The name is fixed, so a second call in the same folder overwrites the earlier script.
        string path = Path.Combine(folder, "browser");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Owner read, write and execute let the guard run it directly through its shebang line.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    // The text of a file the script writes, once it is complete (ends with a line break).
    internal static string Written(string path)
    {
        // Polls up to 200 times with 50 ms sleeps, about ten seconds, before giving up.
        for (int i = 0; i < 200; i++, Thread.Sleep(50))
            if (File.Exists(path) && File.ReadAllText(path) is var text && text.EndsWith("\n")) return text;
        throw new TimeoutException(path);
    }

    // A process counts as alive until it has exited (a zombie has).
    static bool Alive(string pid)
    {
        // A stat line reads "pid (comm) state ...". Splitting on ") " puts the state letter first
        // in the second part, and Z marks a zombie. A vanished /proc entry throws an IOException
        // and counts as not alive.
        try { return !File.ReadAllText("/proc/" + pid.Trim() + "/stat").Split(") ")[1].StartsWith("Z"); }
        catch (IOException) { return false; }
    }

    internal static Session Launchable(string executable)
    {
        var session = new Session();
        session.Init(executable);
        // Grant fetches a fresh ticket first; without an ok grant, launch would be refused.
        Assert.True(session.Grant().GetProperty("ok").GetBoolean());
        return session;
    }

    [Fact]
    public void LaunchPassesArgumentsExactlyThenTheProxy()
    {
        using var session = Launchable(Script("printf '%s\\n' \"$@\" > \"$0.args\"; sleep 300"));
        // A space, quotes, backslashes and an empty string check that each argument reaches the
        // script as one unchanged argument.
        string[] arguments = { "--plain", "with space", "q\"uo\\\"te", "back\\slash\\", "" };
        Assert.True(session.Guard.Result("launch", new { arguments, cdpPipe = false }).GetProperty("pid").GetInt32() > 0);
        // The guard appends its proxy switches after the caller's arguments. The last "" comes
        // from the newline printf writes after the final argument, which Split keeps as an empty
        // entry.
        var expected = arguments.Concat(new[] { "--proxy-server=socks5://127.0.0.1:" + session.Port,
            "--proxy-bypass-list=<-loopback>", "" });
        Assert.Equal(expected, Written(Path.Combine(folder, "browser.args")).Split('\n'));
        Assert.True(session.Guard.Result("status").GetProperty("launched").GetBoolean());
        // A session launches once; a second launch is refused.
        session.Guard.Refused("cannot-launch", "launch", new { arguments = new string[0] });
    }

    [Fact]
    public void LaunchRefusesOverridesAndNeedsALease()
    {
        using var session = new Session();
        session.Init(Script("sleep 300"));
        // Before any grant, launch is refused for lack of a lease.
        session.Guard.Refused("cannot-launch", "launch", new { arguments = new string[0] });
        session.Grant();
        // Also in the browser's other switch styles, and what turns the appended proxy off.
        foreach (string argument in new[] { "--No-Sandbox", "--proxy-server=direct://", "-no-sandbox",
            "/proxy-pac-url=file:///x", "--no-proxy-server", "--" })
            session.Guard.Refused("argument", "launch", new { arguments = new[] { argument } });
        // None of the refused attempts counts as a launch.
        Assert.False(session.Guard.Result("status").GetProperty("launched").GetBoolean());
    }

    [Fact]
    public void BrowserExitEndsTheSession()
    {
        using var session = Launchable(Script("exit 0"));
        session.Guard.Result("launch", new { arguments = new string[0] });
        // The script exits at once, and the guard ends the session with this reason.
        Assert.Equal("browser-exited", session.Guard.Next("stopped").GetProperty("reason").GetString());
    }

    [Fact]
    public void StopEndsTheBrowserAndItsChildren()
    {
        // The script starts a background sleep, records its pid in browser.child and waits, so the
        // browser has a child of its own.
        using var session = Launchable(Script("sleep 300 & echo $! > \"$0.child\"; wait"));
        string browser = session.Guard.Result("launch", new { arguments = new string[0] }).GetProperty("pid").ToString();
        string child = Written(Path.Combine(folder, "browser.child"));
        Assert.True(Alive(browser) && Alive(child));
        session.Guard.Send("stop");
        // After stop reports processesExited, both the browser and its child must be gone.
        Assert.True(session.Guard.Next("stopped").GetProperty("processesExited").GetBoolean());
        Assert.False(Alive(browser) || Alive(child));
    }
}
