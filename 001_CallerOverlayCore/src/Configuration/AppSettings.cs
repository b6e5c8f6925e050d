/*
 * Holds the user's configuration as a mutable object with a default on every property, so a fresh
 * instance passes Validate as it stands. Clone gives callers an independent copy to edit. Validate
 * checks only the fields that matter for the chosen provider and throws InvalidOperationException
 * on the first broken rule. SettingsStore.Save and ConnectionTester.TestAsync both call it before
 * doing any work.
 */
namespace CallerOverlay.Core.Configuration;

public sealed class AppSettings
{
    public const string DefaultProvider = "FritzBox";
    public const string DefaultHost = "192.168.178.1";
    public const int DefaultPort = 1012;
    public const string DefaultEasyBoxHost = "192.168.2.1";
    public const int DefaultNcidPort = 3333;
    public const string DefaultSerialPort = "COM3";
    public const int DefaultSerialBaudRate = 9600;
    public const int DefaultNotificationSeconds = 20;
    public const string DefaultExternalAppArguments = "--phone \"{number}\"";

    /// <summary>FritzBox (Call Monitor), Vodafone EasyBox 800HMR (NCID), or UsbModem (CLIP serial).</summary>
    public string Provider { get; set; } = DefaultProvider;

    public string Host { get; set; } = DefaultHost;
    public int Port { get; set; } = DefaultPort;

    public string SerialPortName { get; set; } = DefaultSerialPort;
    public int SerialBaudRate { get; set; } = DefaultSerialBaudRate;

    public int NotificationTimeoutSeconds { get; set; } = DefaultNotificationSeconds;
    public bool LaunchAtLogin { get; set; } = true;
    public bool HideOnConnect { get; set; } = true;

    /// <summary>Start Order WIN with the customer number when a call arrives.</summary>
    public bool LaunchExternalApp { get; set; } = true;

    /// <summary>Optional full path, e.g. C:\Apps\OrderWin\billing_win.exe</summary>
    public string ExternalAppPath { get; set; } = string.Empty;

    /// <summary>Executable name to find near the app, e.g. order_win.exe</summary>
    public string ExternalAppExeName { get; set; } = "order_win.exe";

    public string ExternalAppArguments { get; set; } = DefaultExternalAppArguments;

    /// <summary>
    /// Every property is a string, int or bool, so the copy shares nothing mutable with the
    /// original, and edits to one never show in the other.
    /// </summary>
    public AppSettings Clone() =>
        new()
        {
            Provider = Provider,
            Host = Host,
            Port = Port,
            SerialPortName = SerialPortName,
            SerialBaudRate = SerialBaudRate,
            NotificationTimeoutSeconds = NotificationTimeoutSeconds,
            LaunchAtLogin = LaunchAtLogin,
            HideOnConnect = HideOnConnect,
            LaunchExternalApp = LaunchExternalApp,
            ExternalAppPath = ExternalAppPath,
            ExternalAppExeName = ExternalAppExeName,
            ExternalAppArguments = ExternalAppArguments
        };

    public void Validate()
    {
        // Only the provider string "UsbModem", in any letter case, selects the serial rules. Every
        // other value, including unrecognised ones, is checked as a host and port.
        var isSerial = Provider.Equals("UsbModem", StringComparison.OrdinalIgnoreCase);

        if (isSerial && string.IsNullOrWhiteSpace(SerialPortName))
        {
            throw new InvalidOperationException("COM port is required.");
        }

        if (isSerial && SerialBaudRate <= 0)
        {
            throw new InvalidOperationException("Serial baud rate must be greater than zero.");
        }

        if (!isSerial && string.IsNullOrWhiteSpace(Host))
        {
            throw new InvalidOperationException("Host is required.");
        }

        // The range is inclusive, so 1 and 65535 pass while 0 or 70000 throw. Serial setups skip
        // this check, so a stale port value never blocks saving them.
        if (!isSerial && (Port is < 1 or > 65535))
        {
            throw new InvalidOperationException("Port must be between 1 and 65535.");
        }

        // Applies to every provider. For example 2 throws, while 3 and 300 pass.
        if (NotificationTimeoutSeconds is < 3 or > 300)
        {
            throw new InvalidOperationException("Notification timeout must be between 3 and 300 seconds.");
        }

        // Either field is enough, and with launch disabled both may be blank.
        if (LaunchExternalApp
            && string.IsNullOrWhiteSpace(ExternalAppPath)
            && string.IsNullOrWhiteSpace(ExternalAppExeName))
        {
            throw new InvalidOperationException("Set an external app path or .exe name when launch is enabled.");
        }
    }
}
