/*
 * Runs each provider end to end through CallEventSourceFactory. The network providers connect to a
 * loopback listener acting as the box, and the modem provider to a socat pseudo-terminal pair.
 * Events are copied into a channel so they can be awaited one by one, and every wait is bounded by
 * Timeout, so a missing event fails instead of hanging.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using CallerOverlay.Core.Abstractions;
using CallerOverlay.Core.Configuration;
using CallerOverlay.Core.Models;
using CallerOverlay.Core.Providers;

namespace CallerOverlay.Tests;

public class ProviderTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task FritzBoxSourceRaisesCallEventsAndReconnectsWhenTheConnectionCloses()
    {
        using var listener = StartListener(out var port);
        // No Provider is set, so the default provider is used; here it parses FRITZ!Box lines.
        await using var source = CallEventSourceFactory.Create(new AppSettings { Host = "127.0.0.1", Port = port });
        var events = Collect(source);
        // RunContinuationsAsynchronously keeps the awaiting code off the source's loop thread,
        // which completes these from its event handlers.
        var faulted = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        var reconnecting = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.Faulted += (_, ex) => faulted.TrySetResult(ex);
        source.StateChanged += (_, state) =>
        {
            if (state == ConnectionState.Reconnecting)
            {
                reconnecting.TrySetResult();
            }
        };
        // Handlers are attached before starting, so no event from the first connection is missed.
        await source.StartAsync();

        using (var client = await listener.AcceptTcpClientAsync().WaitAsync(Timeout))
        {
            await SendAsync(client,
                "13.12.26 22:09:23;RING;0;017612345678;5551234;SIP0;",
                "13.12.26 22:09:30;CONNECT;0;10;017612345678;",
                "13.12.26 22:10:00;DISCONNECT;0;30;");
            var received = new[] { await NextAsync(events), await NextAsync(events), await NextAsync(events) };

            Assert.Equal(new[] { CallEventType.Ring, CallEventType.Connect, CallEventType.Disconnect }, received.Select(e => e.Type));
            // The DISCONNECT line has no number and gets the one remembered for connection 0.
            Assert.All(received, e => Assert.Equal("017612345678", e.DisplayNumber));
            Assert.Equal("Incoming call", received[0].StatusText);
            Assert.Equal(ConnectionState.Connected, source.State);
        }

        // Disposing the client closes the connection, so the source reaches end of stream, raises
        // Faulted and moves to Reconnecting.
        await faulted.Task.WaitAsync(Timeout);
        await reconnecting.Task.WaitAsync(Timeout);
    }

    [Fact]
    public async Task NcidSourceSkipsTheGreetingAndTurnsACidLineIntoRing()
    {
        using var listener = StartListener(out var port);
        await using var source = CallEventSourceFactory.Create(new AppSettings { Provider = "EasyBox", Host = "127.0.0.1", Port = port });
        var events = Collect(source);
        await source.StartAsync();

        using var client = await listener.AcceptTcpClientAsync().WaitAsync(Timeout);
        // The greeting is not a "CID:" line, so the first event comes from the second line.
        await SendAsync(client,
            "200 NCID Server: ncidd 1.0",
            "CID: *DATE*12132026*TIME*2209*LINE*-*NMBR*017612345678*MESG*NONE*NAME*NO NAME*");
        var callEvent = await NextAsync(events);

        Assert.Equal(CallEventType.Ring, callEvent.Type);
        Assert.Equal("017612345678", callEvent.DisplayNumber);
    }

    [Fact]
    public async Task UsbModemSourceSwitchesCallerIdOnAndTurnsNmbrIntoRing()
    {
        var folder = Directory.CreateTempSubdirectory("calleroverlay");
        var modemPath = Path.Combine(folder.FullName, "ttyModem");
        var phonePath = Path.Combine(folder.FullName, "ttyPhone");
        // socat links two pseudo-terminals. The source opens the modem end, and the other end
        // answers as the modem would.
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={modemPath} pty,raw,echo=0,link={phonePath}");
        try
        {
            var waited = Stopwatch.StartNew();
            // The link files appear only once socat is running; the wait gives up after Timeout
            // either way.
            while (!(File.Exists(modemPath) && File.Exists(phonePath)) && waited.Elapsed < Timeout)
            {
                await Task.Delay(50);
            }

            using var phoneLine = new SerialPort(phonePath, 9600) { ReadTimeout = (int)Timeout.TotalMilliseconds };
            phoneLine.Open();
            await using var source = CallEventSourceFactory.Create(new AppSettings { Provider = "UsbModem", SerialPortName = modemPath });
            var events = Collect(source);
            await source.StartAsync();

            // The source sends "AT+VCID=1\r" as soon as the port opens, before it reads anything.
            Assert.Equal("AT+VCID=1", phoneLine.ReadTo("\r"));
            // Only the NMBR line yields an event; the OK, RING, DATE and TIME lines are skipped.
            phoneLine.Write("\r\nOK\r\nRING\r\nDATE = 1213\r\nTIME = 2209\r\nNMBR = 017612345678\r\n");
            var callEvent = await NextAsync(events);

            Assert.Equal(CallEventType.Ring, callEvent.Type);
            Assert.Equal("017612345678", callEvent.DisplayNumber);
        }
        finally
        {
            // socat is killed before the folder holding its links is deleted.
            socat.Kill();
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public void FactoryRejectsAnUnknownProviderByName()
    {
        var error = Assert.Throws<NotSupportedException>(() => CallEventSourceFactory.Create(new AppSettings { Provider = "Telekom" }));

        Assert.Contains("Telekom", error.Message);
    }

    private static TcpListener StartListener(out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return listener;
    }

    private static ChannelReader<CallEvent> Collect(ICallEventSource source)
    {
        var channel = Channel.CreateUnbounded<CallEvent>();
        // An unbounded channel never rejects a write, so TryWrite drops no events.
        source.CallEventReceived += (_, e) => channel.Writer.TryWrite(e);
        return channel.Reader;
    }

    private static async Task<CallEvent> NextAsync(ChannelReader<CallEvent> events) =>
        await events.ReadAsync().AsTask().WaitAsync(Timeout);

    private static async Task SendAsync(TcpClient client, params string[] lines)
    {
        // The writer is not disposed, since that would close the client's stream. Lines end in
        // "\n", which the sources read as line breaks.
        var writer = new StreamWriter(client.GetStream()) { NewLine = "\n" };
        foreach (var line in lines)
        {
            await writer.WriteLineAsync(line);
        }

        await writer.FlushAsync();
    }
}
