/*
 * Checks whether the configured provider can be reached and returns a success flag with a
 * user-facing message instead of throwing on connection problems. Settings are validated first.
 * The UsbModem path then opens the COM port directly, while every other provider tries a TCP
 * connection to the host and port with an eight-second timeout. Failures are turned into text by
 * ConnectionErrorFormatter.
 */
using System.IO.Ports;
using CallerOverlay.Core.Configuration;
using CallerOverlay.Core.Providers.FritzBox;

namespace CallerOverlay.Core.Diagnostics;

public static class ConnectionTester
{
    public static async Task<(bool Ok, string Message)> TestAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        // Invalid settings throw here rather than producing a (false, message) result.
        settings.Validate();

        if (settings.Provider.Equals("UsbModem", StringComparison.OrdinalIgnoreCase))
        {
            return TestUsbModem(settings);
        }

        var isNcid = IsNcid(settings.Provider);
        var label = isNcid ? "NCID/EasyBox" : "FritzBox Call Monitor";

        try
        {
            // The stream is disposed as soon as the method returns, so success shows only that the
            // connection opened; no call data is read.
            await using var stream = await FritzBoxTcpConnector
                .ConnectAsync(settings.Host, settings.Port, TimeSpan.FromSeconds(8), cancellationToken)
                .ConfigureAwait(false);
            return (true, $"Connected to {settings.Host}:{settings.Port} ({label}).");
        }
        catch (Exception ex)
        {
            var message = ConnectionErrorFormatter.Format(ex, settings.Provider, $"{settings.Host}:{settings.Port}");
            if (isNcid)
            {
                // This hint is added only for the four aliases IsNcid accepts.
                message += " Enable NCID in EasyBox: http://192.168.2.1 → Extras → NCID.";
            }

            return (false, message);
        }
    }

    internal static bool IsNcid(string provider) =>
        provider.Equals("Ncid", StringComparison.OrdinalIgnoreCase)
        || provider.Equals("EasyBox", StringComparison.OrdinalIgnoreCase)
        || provider.Equals("Vodafone", StringComparison.OrdinalIgnoreCase)
        || provider.Equals("EasyBox805", StringComparison.OrdinalIgnoreCase);

    private static (bool Ok, string Message) TestUsbModem(AppSettings settings)
    {
        var available = SerialPort.GetPortNames();
        // A name missing from the enumerated ports fails without opening anything. The message
        // lists the available ports sorted, or "(none)".
        if (!available.Any(p => p.Equals(settings.SerialPortName, StringComparison.OrdinalIgnoreCase)))
        {
            var list = available.Length == 0 ? "(none)" : string.Join(", ", available.Order());
            return (false,
                $"COM port '{settings.SerialPortName}' was not found. Available: {list}");
        }

        try
        {
            using var serial = new SerialPort(settings.SerialPortName, settings.SerialBaudRate)
            {
                ReadTimeout = 1000,
                WriteTimeout = 1000,
                DtrEnable = true,
                RtsEnable = true
            };
            serial.Open();
            // The reply is never read, so success means only that open and write did not throw.
            // The 300 ms sleep blocks the calling thread.
            serial.Write("AT\r");
            Thread.Sleep(300);
            serial.Close();
            return (true, $"Opened {settings.SerialPortName} successfully.");
        }
        catch (Exception ex)
        {
            return (false, ConnectionErrorFormatter.Format(ex, "UsbModem", $"{settings.SerialPortName} @ {settings.SerialBaudRate}"));
        }
    }
}
