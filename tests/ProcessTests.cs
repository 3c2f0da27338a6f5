/*
 * Runs the guard's one-shot modes against a sleep started by the test. Given only a pid,
 * --inspect-process reports whether the process exists, plus its start time and image. Passing
 * those two back makes it also report owned, which is false when the start time differs.
 * --stop-owned-process ends the process only when the given start time and image match, and exits
 * with code 1 when they are absent. Answer asserts the exit code and that exactly one line was
 * printed, and returns that line.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

// The one-shot modes, --inspect-process and --stop-owned-process, on a sleep of the test's own.
public class ProcessTests
{
    static JsonElement Answer(int code, params object[] args)
    {
        var (exit, lines) = Guard.Once(args);
        Assert.Equal(code, exit);
        return Assert.Single(lines);
    }

    [Fact]
    public void InspectTellsExistenceAndOwnership()
    {
        using var sleep = Process.Start("sleep", "60");
        var seen = Answer(0, "--inspect-process", sleep.Id);
        Assert.True(seen.GetProperty("exists").GetBoolean());
        string start = seen.GetProperty("startTime").GetString(), image = seen.GetProperty("image").GetString();
        Assert.EndsWith("/sleep", image);
        // The start time is the same on a second call, so it can tell this process apart from a
        // later one reusing the pid.
        Assert.Equal(start, Answer(0, "--inspect-process", sleep.Id).GetProperty("startTime").GetString());
        Assert.True(Answer(0, "--inspect-process", sleep.Id, start, image).GetProperty("owned").GetBoolean());
        // Prefixing "1" changes the start time, so the process is no longer counted as owned.
        Assert.False(Answer(0, "--inspect-process", sleep.Id, "1" + start, image).GetProperty("owned").GetBoolean());
        sleep.Kill();
        sleep.WaitForExit();
        Assert.False(Answer(0, "--inspect-process", sleep.Id).GetProperty("exists").GetBoolean());
        // A non-numeric pid gives exit code 2.
        Assert.Equal(2, Guard.Once("--inspect-process", "x").Code);
    }

    [Fact]
    public void StopEndsOnlyTheSameProcess()
    {
        using var sleep = Process.Start("sleep", "60");
        var seen = Answer(0, "--inspect-process", sleep.Id);
        string start = seen.GetProperty("startTime").GetString(), image = seen.GetProperty("image").GetString();
        // A mismatched start time leaves the sleep running and reports owned false.
        Assert.False(Answer(0, "--stop-owned-process", sleep.Id, "1" + start, image).GetProperty("owned").GetBoolean());
        Assert.False(sleep.HasExited);
        Assert.Equal("PROCESS_STATE_UNCONFIRMED",
            Answer(1, "--stop-owned-process", sleep.Id).GetProperty("error").GetString());
        // With a matching start time and image the process is ended, and the answer reports it no
        // longer exists.
        Assert.False(Answer(0, "--stop-owned-process", sleep.Id, start, image).GetProperty("exists").GetBoolean());
        Assert.True(sleep.WaitForExit(2000));
    }
}
