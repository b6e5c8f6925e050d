using System.IO.Ports;
using System.Text;
using CallerOverlay.Core.Models;

namespace CallerOverlay.Core.Providers.Serial;

/// <summary>
/// Reads a USB modem with caller ID (CLIP), which reports a call as "NMBR = 017612345678" between
/// its RING, DATE and TIME lines.
/// </summary>
public sealed class SerialModemCallEventSource : LineCallEventSource
{
    public SerialModemCallEventSource(string portName, int baudRate)
        : base("UsbModem", $"{portName} @ {baudRate}", _ => Task.FromResult(Open(portName, baudRate)))
    {
    }

    private static Stream Open(string portName, int baudRate)
    {
        var serial = new SerialPort(portName, baudRate);
        serial.Open();
        try
        {
            serial.DtrEnable = true;
            serial.RtsEnable = true;
        }
        catch (IOException)
        {
            // A pseudo-terminal, such as socat's stand-in for the modem, has no DTR or RTS line.
        }

        // Closing the base stream closes the port.
        return serial.BaseStream;
    }

    protected override async Task OnOpenedAsync(Stream stream, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes("AT+VCID=1\r"), cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    protected override CallEvent? ParseLine(string line)
    {
        if (!line.StartsWith("NMBR", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var separator = line.IndexOf('=');
        return separator < 0 ? null : new CallEvent(CallEventType.Ring, line[(separator + 1)..]);
    }
}
