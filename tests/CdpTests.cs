/*
 * Tests the guard's CDP bridge using a fake browser script that records its arguments and then
 * copies whatever arrives on fd 3 out to fd 4. Each test gets its own temp folder holding the
 * script, and Dispose deletes it. A cdp-write sent before a grant and launch fails. After launch,
 * bytes passed base64-encoded through cdp-write come back on the session's named pipe, so the test
 * reads their total length and compares. Killing the browser's process group makes the guard
 * report cdp-closed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The browser's debugging pipe: the browser is a script that echoes fd 3 to fd 4.
public class CdpTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("guard-").FullName;
    readonly string browser;

    /// <summary>
    /// The script writes each argument on its own line to browser.args beside itself, then blocks
    /// copying fd 3 to fd 4 until fd 3 closes.
    /// </summary>
    public CdpTests() { browser = LaunchTests.Script(folder, "printf '%s\\n' \"$@\" > \"$0.args\"\ncat <&3 >&4"); }

    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>
    /// Builds the cdp-write fields: the text's UTF-8 bytes in base64, so "early" is sent as data
    /// "ZWFybHk=".
    /// </summary>
    static object Write(string text) { return new { data = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) }; }

    [Fact]
    public void LaunchGivesTheBrowserItsPipes()
    {
        using var session = new Session();
        session.Init(browser);
        // With no lease and no browser yet, the write is answered with an error code instead of an
        // ok result.
        Assert.Equal("CDP_WRITE_FAILED", session.Guard.Call("cdp-write", Write("early")).GetProperty("error").GetString());
        session.Grant();
        // With cdpPipe set, a remote-debugging-port switch from the caller is refused as an
        // argument.
        session.Guard.Refused("argument", "launch", new { arguments = new[] { "--remote-debugging-port=9222" }, cdpPipe = true });
        session.Guard.Result("launch", new { arguments = new string[0], cdpPipe = true });
        var arguments = LaunchTests.Written(browser + ".args").Split('\n');
        Assert.Contains("--remote-debugging-pipe", arguments);
        // The guard adds this switch itself, with two descriptor numbers separated by a comma.
        Assert.Matches("^--remote-debugging-io-pipes=[0-9]+,[0-9]+$", arguments.Single(a => a.StartsWith("--remote-debugging-io")));
    }

    [Fact]
    public void WritesComeBackThroughTheNamedPipeUntilTheBrowserEnds()
    {
        using var session = LaunchTests.Launchable(browser);
        int pid = session.Guard.Result("launch", new { arguments = new string[0], cdpPipe = true }).GetProperty("pid").GetInt32();
        string first = "{\"id\":1,\"method\":\"Browser.getVersion\"}\0", second = "{\"id\":2}\0";
        // The reported length matches the string length because both messages are ASCII; the
        // trailing NUL counts as part of each message.
        Assert.Equal(first.Length, session.Guard.Result("cdp-write", Write(first)).GetProperty("length").GetInt32());
        Assert.Equal(second.Length, session.Guard.Result("cdp-write", Write(second)).GetProperty("length").GetInt32());
        // Both messages arrive on the named pipe in send order, so one read of their combined
        // length sees them joined.
        Assert.Equal(first + second, Encoding.UTF8.GetString(session.Read(first.Length + second.Length)));
        // Chunks of one message sent back to back reach the browser whole and in order.
        var chunks = Enumerable.Range(0, 64).Select(i => i.ToString("D4") + new string('x', 32000)).ToArray();
        // Send does not wait for answers, so the 64 writes queue back to back; each chunk is four
        // digits plus 32000 x's, 32004 bytes.
        foreach (string chunk in chunks) session.Guard.Send("cdp-write", Write(chunk));
        Assert.Equal(string.Concat(chunks), Encoding.UTF8.GetString(session.Read(chunks.Sum(c => c.Length))));
        // A single write of 32769 bytes fails, while the 32004-byte chunks above went through.
        Assert.Equal("CDP_WRITE_FAILED", session.Guard.Call("cdp-write", Write(new string('x', 32 * 1024 + 1))).GetProperty("error").GetString());
        // A negative pid makes kill signal the whole process group; "--" keeps "-pid" from being
        // read as an option.
        Process.Start("kill", "-TERM -- -" + pid).WaitForExit();
        session.Guard.Next("cdp-closed");
    }
}
