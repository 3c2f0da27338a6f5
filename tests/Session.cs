/*
 * Plays the guard's parent. It starts a guard watching this test process, holds the named pipe
 * server the guard connects to for data, and runs a loopback TCP listener that echoes each
 * connection as the upstream. Init sends init with a fresh random 32-byte token and checks that
 * the pipe's first 32 bytes are that token; afterwards Port holds the guard's listening port.
 * Grant sends a ticket and leaves judging the answer to the caller. Dispose stops the guard before
 * closing the pipe and the listener.
 */
using System;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

// A parent of a guard: its named pipe, and an upstream that echoes what it is sent.
sealed class Session : IDisposable
{
    public readonly Guard Guard = Guard.Started();
    /// <summary>
    /// A new random name each session; SessionTests shows init refusing a name other than this one.
    /// </summary>
    public readonly string PipeName = "lwfp-cdp-" + Guid.NewGuid().ToString("N");
    public readonly NamedPipeServerStream Pipe;
    public readonly TcpListener Upstream = new TcpListener(IPAddress.Loopback, 0);
    public int Port;

    public Session()
    {
        // Inbound only, a single instance, byte mode.
        Pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Upstream.Start();
        // The accept loop's task is discarded; it runs until Dispose stops the listener.
        _ = Echo();
    }

    async Task Echo()
    {
        while (true)
        {
            var client = await Upstream.AcceptTcpClientAsync();
            // Copying the stream onto itself echoes every byte; the client is disposed when the
            // copy ends.
            _ = client.GetStream().CopyToAsync(client.GetStream()).ContinueWith(done => client.Dispose());
        }
    }

    public object InitFields(string executable = "/bin/sh", int? port = null, string name = null,
        byte[] token = null)
    {
        // Each field can be overridden to test init's checks; a missing token becomes 32 zero
        // bytes.
        return new { executable, upstreamPort = port ?? ((IPEndPoint)Upstream.LocalEndpoint).Port,
            dataPipeName = name ?? PipeName, dataPipeToken = Convert.ToBase64String(token ?? new byte[32]) };
    }

    // init, as the parent sends it; the pipe must then receive the token first.
    public void Init(string executable = "/bin/sh")
    {
        var token = RandomNumberGenerator.GetBytes(32);
        // The wait starts before init is sent so the guard's connection is caught; it is only
        // checked after the answer.
        var connected = Pipe.WaitForConnectionAsync();
        Port = Guard.Result("init", InitFields(executable, token: token)).GetProperty("port").GetInt32();
        Assert.True(connected.Wait(10000));
        Assert.Equal(token, Read(32));
    }

    public byte[] Read(int count)
    {
        var data = new byte[count];
        // Fails the test if the pipe delivers fewer bytes within ten seconds.
        Assert.True(Pipe.ReadExactlyAsync(data).AsTask().Wait(10000), "the named pipe got too little");
        return data;
    }

    public string Ticket() { return Guard.Result("ticket").GetProperty("ticket").GetString(); }

    // A grant's answer, on a new ticket unless one is given.
    public JsonElement Grant(long remainingMs = 60000, long sequence = 1, string ticket = null)
    {
        // Fetches a new ticket unless one is given, so repeated calls do not reuse one.
        return Guard.Call("grant", new { ticket = ticket ?? Ticket(), sequence, remainingMs });
    }

    public void Dispose()
    {
        Guard.Dispose();
        Pipe.Dispose();
        Upstream.Stop();
    }
}
