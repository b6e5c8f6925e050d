/*
 * Turns validated settings into the one call-event source that matches the configured provider.
 * Each source gets only what it needs: the host and port, or the serial port name and baud rate.
 */
using CallerOverlay.Core.Abstractions;
using CallerOverlay.Core.Configuration;
using CallerOverlay.Core.Diagnostics;
using CallerOverlay.Core.Providers.FritzBox;
using CallerOverlay.Core.Providers.Ncid;
using CallerOverlay.Core.Providers.Serial;

namespace CallerOverlay.Core.Providers;

public static class CallEventSourceFactory
{
    /// <summary>
    /// Validates the settings and picks the source by provider name, ignoring case. An unknown
    /// provider throws.
    /// </summary>
    public static ICallEventSource Create(AppSettings settings)
    {
        // Validation runs before any source is built, so invalid settings throw here rather than
        // inside a connection loop.
        settings.Validate();

        if (settings.Provider.Equals("FritzBox", StringComparison.OrdinalIgnoreCase))
        {
            return new FritzBoxCallMonitorSource(settings.Host, settings.Port);
        }

        // NCID provider names are recognised by ConnectionTester.IsNcid, not by a literal here;
        // EasyBox reaches this branch.
        if (ConnectionTester.IsNcid(settings.Provider))
        {
            return new NcidCallEventSource(settings.Host, settings.Port);
        }

        if (settings.Provider.Equals("UsbModem", StringComparison.OrdinalIgnoreCase))
        {
            return new SerialModemCallEventSource(settings.SerialPortName, settings.SerialBaudRate);
        }

        throw new NotSupportedException($"Unknown provider '{settings.Provider}'. Use FritzBox, EasyBox or UsbModem.");
    }
}
