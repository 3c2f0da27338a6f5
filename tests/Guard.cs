using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

// Runs the built guard under mono the way its parent does: JSON requests a line on its stdin,
// JSON lines read back from its stdout.
sealed class Guard : IDisposable
{
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name,
        "net48/EnvironmentGuard.exe"));
    readonly BlockingCollection<JsonElement> lines = new BlockingCollection<JsonElement>();
    int nextId;
    public readonly Process Process;

    public Guard(params object[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Exe);
        foreach (var arg in args) start.ArgumentList.Add(arg.ToString());
        Process = Process.Start(start);
        Process.OutputDataReceived += (sender, line) =>
        {
            if (line.Data == null) lines.CompleteAdding();
            else lines.Add(JsonDocument.Parse(line.Data).RootElement);
        };
        Process.BeginOutputReadLine();
    }

    // A parent's guard: watching this test process, and already past its ready line.
    public static Guard Started()
    {
        var guard = new Guard(Environment.ProcessId);
        Assert.Equal(2, guard.Next("ready").GetProperty("protocol").GetInt32());
        return guard;
    }

    // The next line whose type is the given one, or that answers the given id.
    public JsonElement Next(string typeOrId, int milliseconds = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if ((line.TryGetProperty("type", out var type) ? type : line.GetProperty("id")).GetString() == typeOrId)
                return line;
        throw new TimeoutException("no line for " + typeOrId);
    }

    public string Send(string command, object fields = null)
    {
        var request = fields == null ? new JsonObject() : JsonSerializer.SerializeToNode(fields).AsObject();
        request["id"] = (++nextId).ToString();
        request["command"] = command;
        Process.StandardInput.WriteLine(request.ToJsonString());
        return request["id"].GetValue<string>();
    }

    // Sends a request and returns its answer.
    public JsonElement Call(string command, object fields = null) { return Next(Send(command, fields)); }

    public JsonElement Result(string command, object fields = null)
    {
        var answer = Call(command, fields);
        Assert.True(answer.GetProperty("ok").GetBoolean(), answer.ToString());
        return answer.GetProperty("result");
    }

    public void Refused(string detail, string command, object fields = null)
    {
        var answer = Call(command, fields);
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal(detail, answer.GetProperty("detail").GetString());
    }

    public int ExitCode(int milliseconds = 10000)
    {
        Assert.True(Process.WaitForExit(milliseconds), "the guard did not exit");
        return Process.ExitCode;
    }

    // A one-shot run: its exit code and the lines it printed.
    public static (int Code, JsonElement[] Lines) Once(params object[] args)
    {
        using var guard = new Guard(args);
        int code = guard.ExitCode();
        guard.Process.WaitForExit();
        return (code, guard.lines.ToArray());
    }

    // Closing the control pipe stops the guard and its Job, as a parent's exit would; a guard
    // that does not exit then is killed.
    public void Dispose()
    {
        try { Process.StandardInput.Close(); } catch (IOException) { }
        if (!Process.WaitForExit(5000)) Process.Kill(true);
        Process.WaitForExit();
        Process.Dispose();
    }
}
