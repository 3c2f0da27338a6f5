/*
 * Tests the guard before any session: requests refused before init, and shutdown when the watched
 * parent exits, when stdin closes, or on SIGUSR1 or SIGUSR2. They also check the exit codes of
 * one-shot runs with bad arguments. The imported libc kill sends a chosen signal straight to the
 * guard's mono process.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

// Starting the guard, its watch on the parent, and the system's suspend and resume.
public class StartTests
{
    [DllImport("libc", SetLastError = true)]
    static extern int kill(int pid, int signal);

    [Fact]
    public void AnswersByIdAndRefusesBeforeInit()
    {
        using var guard = Guard.Started();
        guard.Refused("not-initialized", "status");
        // A refused answer carries the error code GUARD_REJECTED as well as a detail.
        Assert.Equal("GUARD_REJECTED", guard.Call("status").GetProperty("error").GetString());
    }

    [Fact]
    public void StopsWhenTheParentExits()
    {
        using var parent = Process.Start("sleep", "60");
        // This guard watches the sleep instead of the test process, so killing the sleep stands in
        // for the parent exiting.
        using var guard = new Guard(parent.Id);
        guard.Next("ready");
        parent.Kill();
        Assert.Equal("parent-exited", guard.Next("stopped").GetProperty("reason").GetString());
    }

    [Fact]
    public void StopsWhenTheControlPipeCloses()
    {
        using var guard = Guard.Started();
        guard.Process.StandardInput.Close();
        Assert.Equal("control-pipe-closed", guard.Next("stopped").GetProperty("reason").GetString());
        Assert.Equal(0, guard.ExitCode());
    }

    [Fact]
    public void ExitCodesForAGonePidAndWrongArguments()
    {
        // int.MaxValue is above any Linux pid, so no such process exists, and the exit code is 3.
        Assert.Equal(3, Guard.Once(int.MaxValue).Code);
        // No arguments, or a pid that is not a number, gives exit code 2.
        Assert.Equal(2, Guard.Once().Code);
        Assert.Equal(2, Guard.Once("not-a-pid").Code);
    }

    [Theory]
    [InlineData(10, "system-suspending")] // SIGUSR1
    [InlineData(12, "system-resumed")]    // SIGUSR2
    public void StopsOnSuspendAndResume(int signal, string reason)
    {
        using var guard = Guard.Started();
        // A return of 0 means the signal was delivered.
        Assert.Equal(0, kill(guard.Process.Id, signal));
        Assert.Equal(reason, guard.Next("stopped").GetProperty("reason").GetString());
    }
}
