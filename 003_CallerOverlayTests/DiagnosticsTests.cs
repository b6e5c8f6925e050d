/*
 * Runs ConnectionTester against a real loopback port and a missing COM port. It also checks the
 * messages ConnectionErrorFormatter builds for a set of exceptions.
 */
using System.Net;
using System.Net.Sockets;
using CallerOverlay.Core.Configuration;
using CallerOverlay.Core.Diagnostics;

namespace CallerOverlay.Tests;

public class DiagnosticsTests
{
    [Fact]
    public async Task ConnectionTesterReportsAnOpenAndARefusedPort()
    {
        // Port 0 lets the system pick a free port, which is read back from the listener's
        // endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var settings = new AppSettings { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };

        var open = await ConnectionTester.TestAsync(settings);
        // Once the listener stops, the same port refuses the second attempt.
        listener.Stop();
        var closed = await ConnectionTester.TestAsync(settings);

        Assert.True(open.Ok, open.Message);
        Assert.False(closed.Ok);
        Assert.StartsWith("Connection refused by 127.0.0.1:", closed.Message);
    }

    [Fact]
    public async Task ConnectionTesterNamesAMissingComPortAndRejectsInvalidSettings()
    {
        var missing = await ConnectionTester.TestAsync(new AppSettings { Provider = "UsbModem", SerialPortName = "COM99" });

        Assert.False(missing.Ok);
        Assert.Contains("'COM99' was not found", missing.Message);
        // Port 0 fails validation, and TestAsync throws that error instead of reporting it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectionTester.TestAsync(new AppSettings { Port = 0 }));
    }

    /// <summary>
    /// Each row pairs an exception with the start of the message expected for provider "FritzBox"
    /// and target "box:1012".
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new OperationCanceledException(), "Timed out connecting to box:1012." },
        { new SocketException((int)SocketError.ConnectionRefused), "Connection refused by box:1012." },
        { new InvalidOperationException("wrapped", new SocketException((int)SocketError.HostNotFound)), "Host not found: box:1012." },
        { new UnauthorizedAccessException("denied", new IOException("port busy")), "Access denied for box:1012." },
        { new IOException("The port is closed."), "Serial port error for box:1012: The port is closed." },
        { new IOException("Disk full."), "Disk full. [FritzBox → box:1012]" },
        { new ArgumentException("Bad value."), "Bad value. (provider: FritzBox, target: box:1012)" }
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void ErrorFormatterPicksTheHintForTheInnermostCause(Exception exception, string expectedStart)
    {
        // The two IOException rows differ only in their message text. One gets the serial-port
        // prefix and the other the bracketed fallback, so the message text takes part in the
        // choice.
        Assert.StartsWith(expectedStart, ConnectionErrorFormatter.Format(exception, "FritzBox", "box:1012"));
    }
}
