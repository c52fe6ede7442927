/*
 * Shared helpers for the tests. A module initializer gives each run its own data folder, and a
 * timeout wrapper bounds a wait. BackendStub's app is started on a free loopback port, a TCP
 * forwarder can cut its connections to drop a live socket, and a Linux pseudo-terminal pair lets a
 * test act as the serial scanner. The server and the proxy both ask for port 0 and read back the
 * real port, so tests can run side by side.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using ZalreFen.Stubs;

namespace ZalreFen.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// LocalApplicationData (settings, device, logs) points at a fresh folder for this run.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectLocalApplicationData()
    {
        // This runs once, when the test assembly loads. It only has an effect where .NET reads
        // LocalApplicationData from XDG_DATA_HOME, as on Linux.
        var folder = Path.Combine(Path.GetTempPath(), "zalrefen-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    /// <summary>
    /// WaitAsync throws TimeoutException after the given seconds but does not cancel the task
    /// itself.
    /// </summary>
    internal static async Task<T> WithinAsync<T>(Task<T> task, int seconds = 10)
        => await task.WaitAsync(TimeSpan.FromSeconds(seconds));
}

/// <summary>
/// The backend stand-in from stubs/Backend, started in-process on a free loopback port.
/// </summary>
internal sealed class StubBackend : IAsyncDisposable
{
    public const string EnrollmentKey = "demo-enrollment-key";

    private readonly WebApplication _app;

    private StubBackend(WebApplication app) => _app = app;

    /// <summary>
    /// Port 0 lets the OS choose a port, and Urls holds the real bound address only after
    /// StartAsync.
    /// </summary>
    public string BaseUrl => _app.Urls.First();

    public static async Task<StubBackend> StartAsync(params string[] args)
    {
        // Caller arguments come last, so they add to or override these defaults, as
        // --PathBase=/kiosk does.
        var app = BackendStub.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await app.StartAsync();
        return new StubBackend(app);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// A loopback TCP forwarder whose open connections a test can cut, to drop a live socket.
/// </summary>
internal sealed class CuttableProxy : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Uri _target;
    private readonly List<TcpClient> _open = new();

    public CuttableProxy(string targetBaseUrl)
    {
        _target = new Uri(targetBaseUrl);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public string BaseUrl => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    public void CutAll()
    {
        lock (_open)
        {
            // Closing both ends makes the pumps' copies fail, so the client sees a drop while the
            // listener keeps accepting, and a reconnect can go through.
            foreach (var client in _open) client.Dispose();
            _open.Clear();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        CutAll();
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var inbound = await _listener.AcceptTcpClientAsync();
                var outbound = new TcpClient();
                // Only the target's host and port are used; bytes are forwarded unchanged.
                await outbound.ConnectAsync(_target.Host, _target.Port);
                lock (_open) { _open.Add(inbound); _open.Add(outbound); }
                _ = PumpAsync(inbound, outbound);
                _ = PumpAsync(outbound, inbound);
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }
    }

    private static async Task PumpAsync(TcpClient from, TcpClient to)
    {
        try { await from.GetStream().CopyToAsync(to.GetStream()); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
        // When one direction ends, both clients are closed, which also stops the opposite pump.
        from.Dispose();
        to.Dispose();
    }
}

/// <summary>
/// A pseudo-terminal pair: the scanner service opens SlaveName as its serial port, the test
/// writes to the master side as the scanner would.
/// </summary>
internal sealed class PseudoTerminal : IDisposable
{
    private int _master;

    public PseudoTerminal()
    {
        _master = posix_openpt(O_RDWR | O_NOCTTY);
        // grantpt and unlockpt must succeed before the slave side can be opened; ptsname's result
        // is copied into a managed string at once.
        if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            throw new InvalidOperationException("No pseudo-terminal: " + Marshal.GetLastPInvokeError());
        SlaveName = Marshal.PtrToStringAnsi(ptsname(_master))!;
    }

    public string SlaveName { get; }

    public void Write(string text)
    {
        // The ASCII encoder replaces characters outside ASCII, and a short write throws.
        var bytes = System.Text.Encoding.ASCII.GetBytes(text);
        if (write(_master, bytes, bytes.Length) != bytes.Length)
            throw new IOException("Write to pseudo-terminal failed.");
    }

    public void Dispose()
    {
        // -1 marks the descriptor as closed, so a second Dispose has no effect.
        if (_master < 0) return;
        close(_master);
        _master = -1;
    }

    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int close(int fd);
}
