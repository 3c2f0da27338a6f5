/*
 * Runs as a guardian child process that a parent drives with one JSON object per line on stdin and
 * stdout, and launches at most one browser process inside a kill-on-close Windows job. The parent
 * must send init first, then turn a ticket into a lease with grant before launch or networking is
 * allowed; later operations recheck the lease deadline and that the parent process is still
 * running. Browser traffic reaches the upstream port only through a loopback listener that the
 * browser is given as its SOCKS proxy, and each accepted connection is relayed by two pump tasks.
 * A 100 ms timer, power suspend/resume notifications, lease expiry and the end of stdin all funnel
 * into Stop, whose body runs only once. Two command-line modes instead inspect or stop a single
 * process identified by pid, start time and image path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

// The parent owns only an anonymous control pipe; the Job itself closes when
// this small process exits, so no durable cleanup state is required.
internal static class EnvironmentGuard
{
    /// <summary>
    /// Win32 FILETIME layout: the low and high 32-bit halves of a 100-nanosecond count, joined into
    /// one 64-bit value in InspectProcess.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime { public uint Low, High; }
    /// <summary>
    /// IO_COUNTERS layout; it is never read and exists so JobLimits has the native size and field
    /// offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOperations, WriteOperations, OtherOperations;
        public ulong ReadBytes, WriteBytes, OtherBytes;
    }

    /// <summary>
    /// JOBOBJECT_BASIC_LIMIT_INFORMATION layout; the UIntPtr members keep pointer-sized fields
    /// correct in both 32-bit and 64-bit processes. Only Flags is ever set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicLimits
    {
        public long ProcessTime, JobTime;
        public uint Flags;
        public UIntPtr MinWorking, MaxWorking;
        public uint ActiveLimit;
        public UIntPtr Affinity;
        public uint Priority, Scheduling;
    }

    /// <summary>
    /// JOBOBJECT_EXTENDED_LIMIT_INFORMATION, information class 9 in SetInformationJobObject; the
    /// memory limits stay zero, so kill-on-close is the only limit applied.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JobLimits
    {
        public BasicLimits Basic;
        public IoCounters Io;
        public UIntPtr ProcessMemory, JobMemory, PeakProcess, PeakJob;
    }

    /// <summary>
    /// JOBOBJECT_BASIC_ACCOUNTING_INFORMATION, information class 1; Stop and Check read only
    /// ActiveProcesses, to tell whether every process in the job has ended.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JobAccounting
    {
        public long UserTime, KernelTime, PeriodUser, PeriodKernel;
        public uint PageFaults, TotalProcesses, ActiveProcesses, TerminatedProcesses;
    }

    /// <summary>
    /// Synchronize lets a process handle be waited on; QueryLimited allows the time and image-name
    /// queries in InspectProcess.
    /// </summary>
    private const uint Synchronize = 0x00100000;
    private const uint QueryLimited = 0x1000;
    /// <summary>
    /// With this flag, closing the last handle to the job terminates every process still in it.
    /// </summary>
    private const uint KillOnJobClose = 0x2000;
    /// <summary>
    /// The browser starts suspended so it can be placed in the job before any of its code runs or
    /// it starts children of its own.
    /// </summary>
    private const uint CreateSuspended = 0x00000004;
    /// <summary>
    /// Largest remainingMs one grant accepts, in milliseconds (300000 ms is five minutes).
    /// </summary>
    private const long LeaseMaximum = 300000;
    /// <summary>
    /// Compared in Check with the time since the last phase progress: 120000 ms raises a one-time
    /// stalled event, 300000 ms stops the guardian.
    /// </summary>
    private const long StallWarning = 120000;
    private const long StallFailure = 300000;
    /// <summary>
    /// Taken off every grant, so the local deadline falls one second before ticket issue time plus
    /// remainingMs.
    /// </summary>
    private const long StopReserve = 1000;
    /// <summary>
    /// STARTUPINFOW layout; Size is set to either this struct's size or the extended one, which
    /// tells CreateProcess whether Attributes follows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public uint Size; public string Reserved, Desktop, Title;
        public uint X, Y, XSize, YSize, XCount, YCount, Fill, Flags;
        public ushort Show, ReservedSize; public IntPtr ReservedBytes, Input, Output, Error;
    }
    /// <summary>
    /// STARTUPINFOEXW layout; Attributes points to the proc-thread attribute list, which is built
    /// only for a pipe launch.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx { public StartupInfo Startup; public IntPtr Attributes; }

    /// <summary>
    /// PROCESS_INFORMATION layout; both returned handles are closed at the end of launch, and
    /// control afterwards goes through the job handle.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInfo
    {
        public IntPtr Process, Thread;
        public uint Pid, Tid;
    }

    /// <summary>
    /// SECURITY_ATTRIBUTES layout; Inherit is marshalled as a 4-byte BOOL and, when true, makes the
    /// created pipe handles inheritable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public uint Size;
        public IntPtr Descriptor;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Inherit;
    }

    /// <summary>
    /// Milliseconds since boot, unaffected by wall-clock changes; every deadline, ticket time and
    /// progress time is kept in these units.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();
    /// <summary>
    /// Native callback signature for suspend/resume notifications; it must return 0.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint PowerCallback(IntPtr context, uint type, IntPtr setting);
    /// <summary>
    /// DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS layout holding the callback and its context pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerParameters { public PowerCallback Callback; public IntPtr Context; }
    /// <summary>
    /// Called with flag 2 (DEVICE_NOTIFY_CALLBACK) so notifications arrive through the delegate
    /// rather than a window message.
    /// </summary>
    [DllImport("PowrProf.dll")]
    private static extern uint PowerRegisterSuspendResumeNotification(
        uint flags, ref PowerParameters recipient, out IntPtr registration);
    [DllImport("PowrProf.dll")]
    private static extern uint PowerUnregisterSuspendResumeNotification(
        IntPtr registration);

    /// <summary>
    /// Guards lease, ticket, socket, job and launch state; Dispatch, Stop, Check and the socket
    /// code all take it, and Stop may run while the same thread already holds it.
    /// </summary>
    private static readonly object sync = new object();
    /// <summary>
    /// Separate from sync so lines written by the timer, pumps, CDP reader and write tasks never
    /// interleave on stdout.
    /// </summary>
    private static readonly object output = new object();
    /// <summary>
    /// The decoder throws on invalid UTF-8 instead of substituting characters; that exception
    /// leaves the read loop and ends the guardian through the outer catch.
    /// </summary>
    private static readonly TextReader controlInput =
        new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true));
    /// <summary>
    /// UTF-8 without a byte-order mark, flushed on every write, so the parent sees each reply line
    /// at once.
    /// </summary>
    private static readonly TextWriter controlOutput =
        new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        { AutoFlush = true };
    /// <summary>
    /// Used only to serialize replies and events, with a 128 KB JSON length limit.
    /// </summary>
    private static readonly JavaScriptSerializer json =
        new JavaScriptSerializer { MaxJsonLength = 128 * 1024 };
    /// <summary>
    /// Maps each outstanding ticket to the tick it was issued at, so a lease runs from issue time
    /// and time spent in transit counts against it.
    /// </summary>
    private static readonly Dictionary<string, long> tickets =
        new Dictionary<string, long>();
    /// <summary>
    /// Every live accepted and upstream connection, so Stop and a network disable can reset them
    /// all at once.
    /// </summary>
    private static readonly HashSet<TcpClient> sockets = new HashSet<TcpClient>();
    /// <summary>
    /// Keeping the delegate in a static field holds it reachable for the garbage collector while
    /// native code holds its function pointer.
    /// </summary>
    private static readonly PowerCallback powerCallback = OnPower;
    private static IntPtr job = IntPtr.Zero, parent = IntPtr.Zero;
    private static IntPtr powerRegistration = IntPtr.Zero;
    private static TcpListener listener;
    private static System.Threading.Timer timer;
    private static bool stopping, initialized, launched, warned;
    /// <summary>
    /// Starts true, but traffic still flows only while a lease is active.
    /// </summary>
    private static bool networkEnabled = true;
    /// <summary>
    /// deadline is the tick the lease ends at, 0 until the first grant; sequence is the lease
    /// generation fixed by the first grant; lastProgress, stage and workUnits feed the stall watch
    /// in Check.
    /// </summary>
    private static long deadline, sequence, lastProgress, workUnits, stage;
    private static string phase = "preparing", executable;
    private static int upstreamPort;
    /// <summary>
    /// cdpInput and cdpOutput are the guardian's ends of the browser's debugging pipes; cdpData is
    /// the named pipe to the parent that receives browser output.
    /// </summary>
    private static FileStream cdpInput, cdpOutput;
    private static NamedPipeClientStream cdpData;
    /// <summary>
    /// Tail of the chain of cdp-write tasks; it starts completed so the first write runs at once.
    /// </summary>
    private static Task cdpWrites = Task.FromResult(0);
    /// <summary>
    /// The checked cast throws only if the tick count ever passes long.MaxValue.
    /// </summary>
    private static long Now() { return checked((long)GetTickCount64()); }

    /// <summary>
    /// Any suspend or resume event stops the generation, with a reason telling which; exceptions
    /// are swallowed so none escape into the native caller. Returning 0 acknowledges the
    /// notification.
    /// </summary>
    private static uint OnPower(IntPtr context, uint type, IntPtr setting)
    {
        switch (type)
        {
            case 4:  // PBT_APMSUSPEND
            case 7:  // PBT_APMRESUMESUSPEND
            case 18: // PBT_APMRESUMEAUTOMATIC
                try { Stop(type == 4 ? "system-suspending" : "system-resumed"); }
                catch { }
                break;
        }
        return 0;
    }

    /// <summary>
    /// A missing key or a non-string value throws with the key as its message, which the read loop
    /// returns to the parent as detail.
    /// </summary>
    private static string Text(Dictionary<string, object> value, string key)
    {
        object raw;
        if (!value.TryGetValue(key, out raw) || !(raw is string))
            throw new InvalidDataException(key);
        return (string)raw;
    }

    /// <summary>
    /// The value is formatted with the invariant culture and parsed with NumberStyles.None, so only
    /// plain digits pass: 5 or "5" give 5, while -1, 1.5, " 7" and true are rejected.
    /// </summary>
    private static long Number(Dictionary<string, object> value, string key)
    {
        object raw; long result;
        if (!value.TryGetValue(key, out raw)
            || !long.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture),
                NumberStyles.None, CultureInfo.InvariantCulture, out result))
            throw new InvalidDataException(key);
        return result;
    }

    /// <summary>
    /// Serializes and writes one line under the output lock; callers may hold sync at the same
    /// time.
    /// </summary>
    private static void Emit(object value)
    {
        lock (output)
        {
            controlOutput.WriteLine(json.Serialize(value));
            controlOutput.Flush();
        }
    }

    /// <summary>
    /// Must be called straight after the failing P/Invoke, because the captured last error belongs
    /// to the most recent call declared with SetLastError.
    /// </summary>
    private static Exception WinError(string operation)
    {
        return new Win32Exception(Marshal.GetLastWin32Error(), operation);
    }

    /// <summary>
    /// Linger on with a zero timeout makes Close reset the connection and drop unsent data instead
    /// of a graceful shutdown; each step ignores errors from a socket that is already closed.
    /// </summary>
    private static void CloseSocket(TcpClient socket)
    {
        try { socket.Client.LingerState = new LingerOption(true, 0); } catch { }
        try { socket.Close(); } catch { }
    }

    /// <summary>
    /// Copies one direction until the source ends or a socket is closed. Each write is started
    /// under sync only after NetworkActive, so no new bytes go out once networking is off or the
    /// lease has lapsed; the write is awaited outside the lock.
    /// </summary>
    private static async Task Pump(TcpClient input, TcpClient destination)
    {
        byte[] buffer = new byte[32 * 1024];
        var source = input.GetStream();
        var target = destination.GetStream();
        while (true)
        {
            int count = await source.ReadAsync(buffer, 0, buffer.Length)
                .ConfigureAwait(false);
            if (count == 0) break;
            Task written;
            lock (sync)
            {
                if (!NetworkActive()) break;
                written = target.WriteAsync(buffer, 0, count);
            }
            await written.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Connects one accepted client to the upstream port on loopback and relays both directions.
    /// The upstream socket is registered before connecting, so Stop or a network disable can reset
    /// it mid-connect. Every exit path, including a 10-second connect timeout, reaches the finally
    /// that closes both sockets and removes them from the set.
    /// </summary>
    private static async Task Bridge(TcpClient client)
    {
        var upstream = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            lock (sync)
            {
                if (!NetworkActive()) return;
                sockets.Add(upstream);
            }
            Task connection = upstream.ConnectAsync(IPAddress.Loopback, upstreamPort);
            Task timeout = Task.Delay(10000);
            if (await Task.WhenAny(connection, timeout).ConfigureAwait(false) != connection)
                return;
            await connection.ConfigureAwait(false);
            lock (sync)
            {
                if (!NetworkActive()) return;
                client.NoDelay = upstream.NoDelay = true;
                client.SendTimeout = upstream.SendTimeout = 1000;
            }
            // Whichever pump ends first closes both sockets, which makes the other pump's pending
            // read fail; WhenAll then observes that failure so it is not left unobserved.
            Task inbound = Pump(client, upstream), outbound = Pump(upstream, client);
            await Task.WhenAny(inbound, outbound).ConfigureAwait(false);
            CloseSocket(client); CloseSocket(upstream);
            try { await Task.WhenAll(inbound, outbound).ConfigureAwait(false); }
            catch { }
        }
        catch { }
        finally
        {
            CloseSocket(client); CloseSocket(upstream);
            lock (sync)
            {
                sockets.Remove(client);
                sockets.Remove(upstream);
            }
        }
    }

    /// <summary>
    /// Runs until AcceptTcpClientAsync throws, which happens once Stop stops the listener. A
    /// connection arriving while networking is inactive is reset at once.
    /// </summary>
    private static async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch { return; }
            lock (sync)
            {
                if (!NetworkActive()) { CloseSocket(client); continue; }
                sockets.Add(client);
            }
            // Not awaited; Bridge catches its own exceptions and cleans up its sockets.
            _ = Bridge(client);
        }
    }

    /// <summary>
    /// Wraps one argument in quotes using the Windows argument-splitting rules: backslashes are
    /// doubled only before a quote or the closing quote. For a\"b the output is "a\\\"b"; for
    /// C:\dir\ it is "C:\dir\\"; an empty string becomes "". NUL, CR and LF are refused.
    /// </summary>
    private static string Quote(string value)
    {
        if (value.IndexOf('\0') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
            throw new InvalidDataException("argument");
        var builder = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char current in value)
        {
            if (current == '\\') backslashes++;
            else if (current == '"')
            {
                builder.Append('\\', backslashes * 2 + 1).Append(current); backslashes = 0;
            }
            else { builder.Append('\\', backslashes).Append(current); backslashes = 0; }
        }
        return builder.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Returns false without side effects before init or the first grant, or once stopping;
    /// otherwise it stops the guardian itself when the lease has expired or the parent is gone.
    /// 0x102 is WAIT_TIMEOUT, meaning the parent is still running; a signaled handle or a failed
    /// wait both count as exited.
    /// </summary>
    private static bool Active()
    {
        if (stopping || !initialized || deadline == 0) return false;
        if (Now() >= deadline) { Stop("lease-expired"); return false; }
        if (WaitForSingleObject(parent, 0) != 0x102)
        { Stop("parent-exited"); return false; }
        return true;
    }

    /// <summary>
    /// When networking is disabled the lease is not examined at all.
    /// </summary>
    private static bool NetworkActive() { return networkEnabled && Active(); }

    /// <summary>
    /// Runs on a pool thread after a pipe launch, copying browser output to the parent's named pipe
    /// until end of stream or an error; cdp-closed is emitted either way.
    /// </summary>
    private static void ReadCdp()
    {
        try
        {
            byte[] buffer = new byte[32 * 1024];
            int count;
            while ((count = cdpOutput.Read(buffer, 0, buffer.Length)) > 0)
                cdpData.Write(buffer, 0, count);
        }
        catch { }
        finally { Emit(new { type = "cdp-closed" }); }
    }

    /// <summary>
    /// Runs one parsed command and returns the reply object; any exception becomes an error reply
    /// in the caller. cdp-write is handled before taking sync, and every other command runs
    /// entirely under sync.
    /// </summary>
    private static object Dispatch(Dictionary<string, object> message)
    {
        string command = Text(message, "command");
        if (command == "cdp-write")
        {
            FileStream pipe;
            lock (sync)
            {
                // Writes need a launched browser, an active lease and a pipe launch; the stream is
                // copied out so the write can happen after the lock is released.
                if (!launched || !Active() || cdpInput == null)
                    throw new InvalidOperationException("cdp-unavailable");
                pipe = cdpInput;
            }
            // The 32 KB limit applies to the decoded bytes, not the Base64 text.
            byte[] data = Convert.FromBase64String(Text(message, "data"));
            if (data.Length > 32 * 1024)
                throw new InvalidDataException("cdp-transport-chunk");
            // Do not hold the guardian lock while a Chrome-controlled pipe
            // applies backpressure.
            pipe.Write(data, 0, data.Length);
            pipe.Flush();
            return new { length = data.Length };
        }
        // Holding sync for the rest serializes commands with the timer and Stop.
        lock (sync)
        {
        if (stopping) throw new InvalidOperationException("generation-stopped");
        if (command == "init")
        {
            if (initialized) throw new InvalidOperationException("already-initialized");
            // A relative path is resolved against the current directory; the stored full path is
            // used for launch and its working directory.
            executable = Path.GetFullPath(Text(message, "executable"));
            if (!File.Exists(executable)) throw new InvalidDataException("missing-executable");
            upstreamPort = checked((int)Number(message, "upstreamPort"));
            if (upstreamPort < 1 || upstreamPort > 65535)
                throw new InvalidDataException("upstream-port");
            string dataName = Text(message, "dataPipeName");
            Guid dataPipe;
            // The name must be the fixed prefix followed by 32 hex digits in Guid "N" format;
            // Substring(9) skips the nine-character prefix.
            if (!dataName.StartsWith("lwfp-cdp-", StringComparison.Ordinal)
                || !Guid.TryParseExact(dataName.Substring(9), "N", out dataPipe))
                throw new InvalidDataException("data-pipe-name");
            // The 32-byte token is the first thing written on the data pipe and is cleared from
            // memory right after.
            byte[] dataToken = Convert.FromBase64String(Text(message, "dataPipeToken"));
            if (dataToken.Length != 32) throw new InvalidDataException("data-pipe-token");
            cdpData = new NamedPipeClientStream(
                ".", dataName, PipeDirection.Out, PipeOptions.None);
            // Connect waits up to 5 seconds for the parent's pipe server; a timeout throws and the
            // init reply is GUARD_REJECTED without detail.
            cdpData.Connect(5000); cdpData.Write(dataToken, 0, dataToken.Length);
            cdpData.Flush(); Array.Clear(dataToken, 0, dataToken.Length);
            // Unnamed job; its handle is closed in Main's finally.
            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw WinError("create-job");
            JobLimits limits = new JobLimits();
            limits.Basic.Flags = KillOnJobClose;
            if (!SetInformationJobObject(job, 9, ref limits,
                (uint)Marshal.SizeOf(typeof(JobLimits))))
                throw WinError("limit-job");
            // Port 0 lets the OS pick a free loopback port, which is returned in the reply and
            // later given to the browser as its proxy.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            initialized = true;
            // The stall clock starts at init, so the parent has to report progress from this
            // point.
            lastProgress = Now();
            _ = Accept();
            return new { port = ((IPEndPoint)listener.LocalEndpoint).Port };
        }
        if (!initialized) throw new InvalidOperationException("not-initialized");
        // Enabling needs an active lease; disabling is always allowed and resets every live
        // connection at once.
        if (command == "network")
        {
            object enabled;
            if (!message.TryGetValue("enabled", out enabled) || !(enabled is bool))
                throw new InvalidDataException("network-enabled");
            if ((bool)enabled && !Active()) throw new InvalidOperationException("network-without-lease");
            networkEnabled = (bool)enabled;
            if (!networkEnabled)
            {
                foreach (var socket in sockets) CloseSocket(socket);
                sockets.Clear();
            }
            return new { enabled = networkEnabled };
        }
        if (command == "ticket")
        {
            // With more than 32 outstanding tickets all of them are dropped before the new one is
            // issued, so the 34th request clears the first 33.
            if (tickets.Count > 32) tickets.Clear();
            string ticket = Guid.NewGuid().ToString("N");
            tickets.Add(ticket, Now());
            return new { ticket = ticket };
        }
        // Turns a single-use ticket into a lease. Once a deadline exists, a grant after it has
        // passed is refused. The first grant fixes the sequence and later grants must repeat it.
        // The deadline only ever moves later. Example: ticket issued at tick 1000000 with
        // remainingMs 60000 gives candidate 1000000 + 60000 − 1000 = 1059000; at tick 1002000 the
        // reply is deadline 57000.
        if (command == "grant")
        {
            if (deadline != 0 && !Active()) throw new InvalidOperationException("expired-generation");
            string ticket = Text(message, "ticket");
            long issued;
            if (!tickets.TryGetValue(ticket, out issued)) throw new InvalidDataException("invalid-ticket");
            // The ticket is consumed here, before the remaining checks, so a grant rejected later
            // still uses it up.
            tickets.Remove(ticket);
            long requestedSequence = Number(message, "sequence");
            long remaining = Number(message, "remainingMs");
            if (remaining <= 0 || remaining > LeaseMaximum || requestedSequence <= 0)
                throw new InvalidDataException("invalid-grant");
            if (sequence != 0 && sequence != requestedSequence)
                throw new InvalidDataException("lease-generation-changed");
            long candidate = checked(issued + remaining - StopReserve);
            // A lease already expired on arrival stops the whole guardian, not just this request.
            if (candidate <= Now()) { Stop("grant-arrived-expired"); throw new InvalidOperationException("expired-grant"); }
            sequence = requestedSequence;
            if (deadline == 0 || candidate > deadline) deadline = candidate;
            return new { deadline = Math.Max(0, deadline - Now()) };
        }
        // The phase may change freely, but stage and units may not go back. After stage 2, units
        // 10: another stage 2, units 10 is accepted without resetting the stall clock; stage 3,
        // units 0 is accepted and resets it; stage 1 is refused.
        if (command == "phase")
        {
            string requested = Text(message, "phase");
            if (requested != "preparing" && requested != "restoring" && requested != "running"
                && requested != "handoff") throw new InvalidDataException("phase");
            long newStage = Number(message, "stage"), newUnits = Number(message, "units");
            if (newStage < stage || newUnits < 0 || (newStage == stage && newUnits < workUnits))
                throw new InvalidDataException("progress-regressed");
            if (newStage > stage || newUnits > workUnits) { lastProgress = Now(); warned = false; }
            phase = requested; stage = newStage; workUnits = newUnits;
            return new { phase = phase };
        }
        // Allowed once, only with an active lease. The command line is the quoted executable, the
        // checked parent arguments, then the proxy flags and, in pipe mode, the debugging-pipe
        // flags.
        if (command == "launch")
        {
            if (launched || !Active()) throw new InvalidOperationException("cannot-launch");
            object rawArguments;
            if (!message.TryGetValue("arguments", out rawArguments) || !(rawArguments is IList))
                throw new InvalidDataException("arguments");
            var builder = new StringBuilder(Quote(executable));
            bool cdpPipe = false;
            object rawCdp;
            // Only a JSON true enables the pipe channel; any other value, or none, leaves it off.
            if (message.TryGetValue("cdpPipe", out rawCdp)) cdpPipe = rawCdp is bool && (bool)rawCdp;
            foreach (object raw in (IList)rawArguments)
            {
                // The parent cannot override the proxy, turn off the sandbox, or, when the pipe
                // channel is in use, pick its own debugging endpoint; the proxy flags are appended
                // after this loop. A switch may also start with "-" or, on Windows, "/", so its
                // name is compared after "--"; "--" alone, after which the proxy flags would be no
                // switches, and --no-proxy-server, which overrides them, are refused too.
                string name = raw as string;
                // The normalized name is used only for checking: "-no-sandbox" and "/no-sandbox"
                // both become "--no-sandbox", "--foo" stays as is. A lone "-" or "/" is not
                // normalized. Non-string entries leave name null and are refused.
                if (name != null && name.Length > 1 && (name[0] == '-' || name[0] == '/'))
                    name = "--" + name.Substring(name.StartsWith("--", StringComparison.Ordinal) ? 2 : 1);
                if (name == null || name == "--" || name.StartsWith("--proxy-", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("--no-proxy-server", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("--no-sandbox", StringComparison.OrdinalIgnoreCase)
                    || (cdpPipe && name.StartsWith("--remote-debugging-", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("argument");
                // The original argument, not the normalized name, is what the browser receives.
                builder.Append(' ').Append(Quote((string)raw));
            }
            // Points the browser at this guardian's loopback listener.
            builder.Append(' ').Append(Quote("--proxy-server=socks5://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port));
            // This bypass entry removes the implicit loopback bypass, so loopback destinations
            // also go through the listener.
            builder.Append(' ').Append(Quote("--proxy-bypass-list=<-loopback>"));
            var startup = new StartupInfoEx();
            // The size chosen here tells CreateProcess whether the extended structure with the
            // attribute list is present.
            startup.Startup.Size = (uint)Marshal.SizeOf(cdpPipe ? typeof(StartupInfoEx) : typeof(StartupInfo));
            // The runtime ends go to the browser; the debugger ends stay with the guardian.
            IntPtr runtimeInputRead = IntPtr.Zero, debuggerInputWrite = IntPtr.Zero;
            IntPtr debuggerOutputRead = IntPtr.Zero, runtimeOutputWrite = IntPtr.Zero;
            IntPtr handleList = IntPtr.Zero;
            ProcessInfo process;
            // The finally releases the attribute list and closes any pipe handle still held in a
            // local, whether or not the launch succeeds.
            try
            {
            if (cdpPipe)
            {
                // Both pipes are created inheritable; the guardian's own ends are then made
                // non-inheritable by clearing HANDLE_FLAG_INHERIT (mask 1, value 0).
                var pipeSecurity = new SecurityAttributes { Size = (uint)Marshal.SizeOf(typeof(SecurityAttributes)), Inherit = true };
                if (!CreatePipe(out runtimeInputRead, out debuggerInputWrite, ref pipeSecurity, 0)
                    || !CreatePipe(out debuggerOutputRead, out runtimeOutputWrite, ref pipeSecurity, 0))
                    throw WinError("create-cdp-pipes");
                if (!SetHandleInformation(debuggerOutputRead, 1, 0)
                    || !SetHandleInformation(debuggerInputWrite, 1, 0))
                    throw WinError("protect-cdp-pipes");
                var size = UIntPtr.Zero;
                // Called with a null list only to learn the required size; its false return is
                // expected here.
                InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
                startup.Attributes = Marshal.AllocHGlobal(checked((int)size.ToUInt64()));
                if (!InitializeProcThreadAttributeList(startup.Attributes, 1, 0, ref size))
                    throw WinError("init-inheritance-list");
                // Holds the two handle values the attribute list names as the only handles the
                // browser may inherit.
                handleList = Marshal.AllocHGlobal(IntPtr.Size * 2);
                Marshal.WriteIntPtr(handleList, 0, runtimeInputRead);
                Marshal.WriteIntPtr(handleList, IntPtr.Size, runtimeOutputWrite);
                // EXTENDED_STARTUPINFO_PRESENT requires an explicit attribute
                // list for handle inheritance. The CDP child inherits only the
                // two pipe ends listed here.
                const int ProcThreadAttributeHandleList = 0x00020002;
                if (!UpdateProcThreadAttribute(
                    startup.Attributes, 0, new UIntPtr(ProcThreadAttributeHandleList),
                    handleList, new UIntPtr((uint)(IntPtr.Size * 2)),
                    IntPtr.Zero, IntPtr.Zero))
                    throw WinError("restrict-inheritance");
                builder.Append(' ').Append(Quote("--remote-debugging-pipe"));
                // Handle values are passed in decimal; inherited handles keep the same values in
                // the child, so the browser can open exactly these two.
                builder.Append(' ').Append(Quote("--remote-debugging-io-pipes="
                    + ((uint)runtimeInputRead.ToInt64()).ToString(CultureInfo.InvariantCulture) + ","
                    + ((uint)runtimeOutputWrite.ToInt64()).ToString(CultureInfo.InvariantCulture)));
            }
            if (cdpPipe)
            {
                // Wrapping the debugger ends in FileStreams hands their ownership to the streams;
                // zeroing the locals stops the finally from closing them too.
                cdpInput = new FileStream(new SafeFileHandle(debuggerInputWrite, true), FileAccess.Write);
                debuggerInputWrite = IntPtr.Zero;
                cdpOutput = new FileStream(new SafeFileHandle(debuggerOutputRead, true), FileAccess.Read);
                debuggerOutputRead = IntPtr.Zero;
            }
            // Handles are inherited only in pipe mode, and 0x00080000
            // (EXTENDED_STARTUPINFO_PRESENT) is set only then; the working directory is the
            // executable's own folder.
            if (!CreateProcess(executable, builder, IntPtr.Zero, IntPtr.Zero,
                cdpPipe, CreateSuspended | (cdpPipe ? 0x00080000u : 0u), IntPtr.Zero,
                Path.GetDirectoryName(executable), ref startup, out process))
                throw WinError("create-browser");
            }
            finally
            {
                // The runtime ends are closed here after CreateProcess, so only the browser holds
                // them and reads on cdpOutput reach end of stream once the browser's copies close.
                if (startup.Attributes != IntPtr.Zero)
                {
                    DeleteProcThreadAttributeList(startup.Attributes);
                    Marshal.FreeHGlobal(startup.Attributes);
                }
                if (handleList != IntPtr.Zero) Marshal.FreeHGlobal(handleList);
                if (runtimeInputRead != IntPtr.Zero) CloseHandle(runtimeInputRead);
                if (runtimeOutputWrite != IntPtr.Zero) CloseHandle(runtimeOutputWrite);
                if (debuggerInputWrite != IntPtr.Zero) CloseHandle(debuggerInputWrite);
                if (debuggerOutputRead != IntPtr.Zero) CloseHandle(debuggerOutputRead);
            }
            try
            {
                // A process that cannot join the job is terminated directly, since closing the job
                // would not reach it.
                if (!AssignProcessToJobObject(job, process.Process))
                {
                    TerminateProcess(process.Process, 18000);
                    throw WinError("assign-browser");
                }
                // The lease is checked again after process creation; if it lapsed meanwhile, the
                // suspended browser is ended through the job.
                if (!Active()) { TerminateJobObject(job, 18000); throw new InvalidOperationException("expired-before-launch"); }
                // ResumeThread returns the previous suspend count, or 0xffffffff on failure.
                if (ResumeThread(process.Thread) == 0xffffffff)
                {
                    TerminateJobObject(job, 18000); throw WinError("resume-browser");
                }
                // Set only once the browser is running in the job; from then on Check watches the
                // job's active process count.
                launched = true;
                if (cdpPipe) Task.Run(ReadCdp);
                return new { pid = process.Pid };
            }
            finally
            {
                // Both handles are closed on success and on failure; the job handle remains the
                // means of control.
                CloseHandle(process.Thread); CloseHandle(process.Process);
            }
        }
        // remainingMs is clamped at 0, including before the first grant when deadline is 0.
        if (command == "status")
            return new { launched = launched,
                remainingMs = Math.Max(0L, deadline - Now()), phase = phase,
                sockets = sockets.Count, network = networkEnabled };
        if (command == "stop")
        {
            Stop("requested");
            return new { stopped = true };
        }
        throw new InvalidDataException("unknown-command");
        }
    }

    /// <summary>
    /// Only the first call does work; later calls return at once. It stops the listener, which ends
    /// Accept, resets every connection, terminates the job, then polls every 10 ms for up to 500 ms
    /// until the job reports no active processes. processesExited is false when that time runs out
    /// or the query keeps failing, and true at once when no job was ever created.
    /// </summary>
    private static void Stop(string reason)
    {
        lock (sync)
        {
            if (stopping) return;
            stopping = true;
            if (listener != null) try { listener.Stop(); } catch { }
            foreach (var socket in sockets) CloseSocket(socket);
            sockets.Clear();
            if (job != IntPtr.Zero) TerminateJobObject(job, 18000);
            bool exited = job == IntPtr.Zero;
            long stopDeadline = Now() + 500;
            while (!exited)
            {
                JobAccounting accounting;
                if (QueryInformationJobObject(job, 1, out accounting,
                    (uint)Marshal.SizeOf(typeof(JobAccounting)), IntPtr.Zero)
                    && accounting.ActiveProcesses == 0) { exited = true; break; }
                if (Now() >= stopDeadline) break;
                Thread.Sleep(10);
            }
            Emit(new { type = "stopped", reason = reason, processesExited = exited });
        }
    }

    /// <summary>
    /// Timer callback every 100 ms, run under sync. Order: parent alive, then lease expiry, then
    /// the stall watch in every phase but running, then browser exit. The stalled event is sent
    /// once per stall and re-armed by progress in the phase command. Any exception stops the
    /// guardian.
    /// </summary>
    private static void Check(object unused)
    {
        try
        {
            lock (sync)
            {
            if (stopping) return;
            // The blocking control pipe cannot be interrupted reliably during
            // a parent crash; the timer is the independent watch.
            if (WaitForSingleObject(parent, 0) != 0x102)
            { Stop("parent-exited"); return; }
            if (!initialized) return;
            if (deadline != 0 && Now() >= deadline) { Stop("lease-expired"); return; }
            if (phase != "running")
            {
                long idle = Now() - lastProgress;
                if (idle >= StallFailure) { Stop("no-progress"); return; }
                if (idle >= StallWarning && !warned)
                {
                    warned = true;
                    Emit(new { type = "stalled", phase = phase });
                }
            }
            if (launched)
            {
                JobAccounting accounting;
                if (!QueryInformationJobObject(job, 1, out accounting,
                    (uint)Marshal.SizeOf(typeof(JobAccounting)), IntPtr.Zero))
                    throw WinError("query-job");
                // The job having no active processes means the browser and all its children have
                // ended, which ends the generation.
                if (accounting.ActiveProcesses == 0) { launched = false; Stop("browser-exited"); }
            }
            }
        }
        catch { Stop("guardian-check-failed"); }
    }

    /// <summary>
    /// Returns a zero handle on failure, with the reason available as the last error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr process,
        out FileTime created, out FileTime exited, out FileTime kernel, out FileTime user);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(
        IntPtr process, uint flags, StringBuilder name, ref uint length);
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateJobObject(IntPtr attrs, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(
        IntPtr handle, int info, ref JobLimits limits, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(
        IntPtr handle, int info, out JobAccounting data, uint size, IntPtr returned);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(IntPtr handle, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateJobObject(IntPtr handle, uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcess(string name, StringBuilder command,
        IntPtr processAttrs, IntPtr threadAttrs, bool inherit, uint flags,
        IntPtr env, string cwd, ref StartupInfoEx startup, out ProcessInfo result);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out IntPtr read, out IntPtr write,
        ref SecurityAttributes attrs, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count,
        int flags, ref UIntPtr size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags,
        UIntPtr attribute, IntPtr value, UIntPtr size, IntPtr previous, IntPtr returned);
    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    /// <summary>
    /// Identifies a process by pid, creation time and full image path. In inspect mode without
    /// expected values both are null, so any existing process counts as owned; stop mode requires
    /// both and terminates only a match, waiting up to 5 seconds for it to exit. Access flag 1 is
    /// PROCESS_TERMINATE, requested only when stopping.
    /// </summary>
    private static object InspectProcess(int pid, string expectedStart,
        string expectedImage, bool stop)
    {
        if (pid <= 0 || (stop && (string.IsNullOrEmpty(expectedStart)
            || string.IsNullOrEmpty(expectedImage))))
            throw new InvalidDataException("process-identity-required");
        IntPtr process = OpenProcess(
            Synchronize | QueryLimited | (stop ? 1u : 0u), false, pid);
        if (process == IntPtr.Zero)
        {
            int win = Marshal.GetLastWin32Error();
            // Error 87 (ERROR_INVALID_PARAMETER) is what opening a pid with no process returns, so
            // it is reported as not existing.
            if (win == 87) return new { ok = true, exists = false, owned = false };
            throw new Win32Exception(win);
        }
        try
        {
            uint wait = WaitForSingleObject(process, 0);
            // A signaled handle means the process has already exited even though the handle could
            // still be opened.
            if (wait == 0) return new { ok = true, exists = false, owned = false };
            if (wait != 0x102) throw WinError("query-process-state");
            FileTime created, exited, kernel, user;
            if (!GetProcessTimes(process, out created, out exited, out kernel, out user))
                throw WinError("process-times");
            // Creation time as one 64-bit decimal value: High 1 and Low 2 give 4294967298. The
            // parent compares it as a string.
            string start = (((ulong)created.High << 32) | created.Low)
                .ToString(CultureInfo.InvariantCulture);
            uint size = 32 * 1024;
            var imageName = new StringBuilder((int)size);
            if (!QueryFullProcessImageName(process, 0, imageName, ref size))
                throw WinError("process-image");
            string image = imageName.ToString();
            // The start time must match exactly; image paths are normalized and compared without
            // regard to case.
            bool owned = (expectedStart == null
                    || string.Equals(start, expectedStart, StringComparison.Ordinal))
                && (expectedImage == null || string.Equals(
                    Path.GetFullPath(image), Path.GetFullPath(expectedImage),
                    StringComparison.OrdinalIgnoreCase));
            if (stop && owned)
            {
                if (!TerminateProcess(process, 18000))
                    throw WinError("stop-owned-collector");
                if (WaitForSingleObject(process, 5000) != 0)
                    throw new InvalidOperationException("owned-process-still-exiting");
                return new { ok = true, exists = false, owned = false };
            }
            return new { ok = true, exists = true, owned = owned, pid = pid,
                startTime = start, image = image };
        }
        finally { CloseHandle(process); }
    }

    /// <summary>
    /// Exit codes: 0 success, 1 failure, 2 bad arguments, 3 parent not running. With 2 or 4
    /// arguments and one of the two process flags it prints one JSON line and exits; any other
    /// argument list must be exactly one parent pid for guardian mode.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length == 2 || args.Length == 4)
        {
            if (args[0] == "--inspect-process" || args[0] == "--stop-owned-process")
            {
                try
                {
                    int inspectPid;
                    // A pid that does not parse exits with 2 without printing anything.
                    if (!int.TryParse(args[1], out inspectPid)) return 2;
                    Emit(InspectProcess(inspectPid, args.Length == 4 ? args[2] : null,
                        args.Length == 4 ? args[3] : null,
                        args[0] == "--stop-owned-process"));
                    return 0;
                }
                catch (Exception exception)
                {
                    var win = exception as Win32Exception;
                    Emit(new { ok = false, error = "PROCESS_STATE_UNCONFIRMED", win = win == null ? 0 : win.NativeErrorCode });
                    return 1;
                }
            }
        }
        try
        {
            if (args.Length != 1) return 2;
            int parentPid;
            if (!int.TryParse(args[0], out parentPid) || parentPid <= 0) return 2;
            parent = OpenProcess(Synchronize | QueryLimited, false, parentPid);
            if (parent == IntPtr.Zero || WaitForSingleObject(parent, 0) != 0x102) return 3;
            // Registration happens before ready is sent; a failure throws and ends the guardian as
            // guardian-failed.
            var power = new PowerParameters
            {
                Callback = powerCallback,
                Context = IntPtr.Zero
            };
            uint registrationResult = PowerRegisterSuspendResumeNotification(
                2, ref power, out powerRegistration);
            if (registrationResult != 0)
                throw new Win32Exception(checked((int)registrationResult),
                    "register-power-notification");
            // The timer starts right away, before ready, so a parent that exits is caught even
            // while no command is pending.
            timer = new System.Threading.Timer(Check, null, 0, 100);
            // Announced before the first command is read; the parent can begin sending once it
            // sees this line.
            Emit(new { type = "ready", protocol = 2 });
            string line;
            // Ends at end of stdin, or after a Stop once the current read returns a line.
            while (!stopping && (line = controlInput.ReadLine()) != null)
            {
                // Length is counted in characters; an over-long line ends the whole guardian
                // through the outer catch rather than producing a per-request error.
                if (line.Length > 128 * 1024) throw new InvalidDataException("request-too-large");
                string id = null;
                try
                {
                    var request = new JavaScriptSerializer { MaxJsonLength = 128 * 1024 }
                        .Deserialize<Dictionary<string, object>>(line);
                    // Without a string id the error reply carries a null id.
                    id = Text(request, "id");
                    // Writes to the debugging pipe run off the read loop so a blocked pipe cannot
                    // stop other commands, stop included; replies may therefore arrive out of
                    // order and are matched by id. Each write follows the one before it, so the
                    // chunks of a message reach the pipe whole and in order.
                    if (Text(request, "command") == "cdp-write")
                    {
                        // Each write starts only after the previous one has finished, successful
                        // or not; request and id are declared inside the loop, so every
                        // continuation works on its own message. Failures collapse to
                        // CDP_WRITE_FAILED without detail.
                        cdpWrites = cdpWrites.ContinueWith(previous =>
                        {
                            try
                            {
                                object result = Dispatch(request);
                                Emit(new { id = id, ok = true, result = result });
                            }
                            catch
                            {
                                Emit(new { id = id, ok = false, error = "CDP_WRITE_FAILED" });
                            }
                        });
                        continue;
                    }
                    object value = Dispatch(request);
                    Emit(new { id = id, ok = true, result = value });
                }
                catch (Exception exception)
                {
                    // Win32 errors become WINDOWS_ERROR with their native code; everything else is
                    // GUARD_REJECTED. Detail carries the message only for the two exception types
                    // thrown here with short codes such as invalid-ticket; other messages are
                    // withheld.
                    Emit(new { id = id, ok = false,
                        error = exception is Win32Exception ? "WINDOWS_ERROR" : "GUARD_REJECTED",
                        detail = exception is InvalidDataException
                            || exception is InvalidOperationException ? exception.Message : null,
                        win = exception is Win32Exception ? ((Win32Exception)exception).NativeErrorCode : 0 });
                }
            }
            // End of stdin means the parent closed the control pipe.
            Stop("control-pipe-closed");
            return 0;
        }
        catch { Stop("guardian-failed"); return 1; }
        finally
        {
            // Releases resources in order; closing the job handle, with kill-on-close set,
            // terminates any process still left in the job.
            if (timer != null) timer.Dispose();
            if (powerRegistration != IntPtr.Zero)
                PowerUnregisterSuspendResumeNotification(powerRegistration);
            if (job != IntPtr.Zero) CloseHandle(job);
            if (cdpInput != null) cdpInput.Dispose();
            if (cdpOutput != null) cdpOutput.Dispose();
            if (cdpData != null) cdpData.Dispose();
            if (parent != IntPtr.Zero) CloseHandle(parent);
        }
    }
}
