/*
 * Exercises the serial scanner service through a pseudo-terminal. The scanner opens the terminal's
 * SlaveName as its port, and text the test writes arrives as scanner input. Each complete line
 * raises QrReceived with its trimmed text. Losing the port raises ScannerError and leaves IsOpen
 * false. TryAutoConnect reports through its out parameters which port it used or why it failed.
 */
using System.Threading.Channels;
using ZalreFen.Services;

namespace ZalreFen.Tests;

public class ScannerServiceTests
{
    [Fact]
    public async Task EachLineTheScannerSends_RaisesItsTrimmedCode()
    {
        using var pty = new PseudoTerminal();
        using var scanner = new ScannerService();
        var codes = Channel.CreateUnbounded<string>();
        scanner.QrReceived += code => codes.Writer.TryWrite(code);

        scanner.Connect(pty.SlaveName, 9600);
        Assert.True(scanner.IsOpen);

        // One code is split across two writes, with an empty line after the first code. Only two
        // codes are expected, so the split halves must join into "P23456" and the blank line must
        // raise nothing.
        pty.Write("  https://event.example/p?c=P12345 \r\n\r\nP23");
        pty.Write("456\n");

        Assert.Equal("https://event.example/p?c=P12345", await TestEnvironment.WithinAsync(codes.Reader.ReadAsync().AsTask()));
        Assert.Equal("P23456", await TestEnvironment.WithinAsync(codes.Reader.ReadAsync().AsTask()));
    }

    [Fact]
    public async Task AScannerThatGoesAway_RaisesScannerError_AndClosesThePort()
    {
        // No using here, because the terminal is disposed partway through to simulate the scanner
        // going away.
        var pty = new PseudoTerminal();
        using var scanner = new ScannerService();
        var errors = new TaskCompletionSource<string>();
        scanner.ScannerError += message => errors.TrySetResult(message);
        scanner.Connect(pty.SlaveName, 9600);

        pty.Dispose();

        Assert.StartsWith("Scanner error:", await TestEnvironment.WithinAsync(errors.Task));
        Assert.False(scanner.IsOpen);
    }

    [Fact]
    public void TryAutoConnect_OpensThePreferredPort_SaysNothingWithoutPorts_AndReportsAFailedPort()
    {
        // This machine lists no serial ports, so only the preferred port is tried.
        Assert.Empty(ScannerService.ListPorts());
        using var pty = new PseudoTerminal();
        using var scanner = new ScannerService();

        Assert.True(scanner.TryAutoConnect(pty.SlaveName, 9600, out var usedPort, out _));
        Assert.Equal(pty.SlaveName, usedPort);
        Assert.True(scanner.IsOpen);
        scanner.Disconnect();

        // With no preferred port and no listed ports, there is nothing to try. The call fails with
        // a null port and an empty error.
        Assert.False(scanner.TryAutoConnect(null, 9600, out usedPort, out var error));
        Assert.Null(usedPort);
        Assert.Equal("", error);

        // A path with no device behind it fails, and the error names that path.
        Assert.False(scanner.TryAutoConnect("/dev/zalrefen-no-scanner", 9600, out _, out error));
        Assert.Contains("/dev/zalrefen-no-scanner", error);
        Assert.False(scanner.IsOpen);
    }
}
