/*
 * Edits an AppSettings object in place. The constructor copies its values into the controls, and
 * OnSave writes them back and validates them. The window closes with a true DialogResult only when
 * every number parses and Validate passes. Choosing FritzBox or EasyBox resets host and port to
 * that provider's defaults.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CallerOverlay.Core.Configuration;

namespace CallerOverlay.App.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// These names match the ones the provider factory accepts.
    /// </summary>
    private static readonly string[] Providers = { "FritzBox", "EasyBox", "UsbModem" };

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        Settings = settings;

        ProviderBox.ItemsSource = Providers;
        ProviderBox.Text = settings.Provider;
        HostBox.Text = settings.Host;
        // Numbers are shown and parsed with the invariant culture, so the same digits round-trip
        // whatever the system locale.
        PortBox.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
        SerialPortBox.Text = settings.SerialPortName;
        BaudRateBox.Text = settings.SerialBaudRate.ToString(CultureInfo.InvariantCulture);
        TimeoutBox.Text = settings.NotificationTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        LaunchAtLoginBox.IsChecked = settings.LaunchAtLogin;
        HideOnConnectBox.IsChecked = settings.HideOnConnect;
        LaunchExternalAppBox.IsChecked = settings.LaunchExternalApp;
        ExternalAppPathBox.Text = settings.ExternalAppPath;
        ExternalAppExeNameBox.Text = settings.ExternalAppExeName;
        ExternalAppArgumentsBox.Text = settings.ExternalAppArguments;

        // Subscribed after loading, so opening the window keeps the saved host and port.
        ProviderBox.SelectionChanged += OnProviderChanged;
    }

    /// <summary>
    /// This is the same object the caller passed in, not a copy.
    /// </summary>
    public AppSettings Settings { get; }

    private void OnProviderChanged(object sender, SelectionChangedEventArgs e)
    {
        // UsbModem and any other text have no case here, so host and port are left as they are.
        switch (ProviderBox.SelectedItem as string)
        {
            case "FritzBox":
                HostBox.Text = AppSettings.DefaultHost;
                PortBox.Text = AppSettings.DefaultPort.ToString(CultureInfo.InvariantCulture);
                break;
            case "EasyBox":
                HostBox.Text = AppSettings.DefaultEasyBoxHost;
                PortBox.Text = AppSettings.DefaultNcidPort.ToString(CultureInfo.InvariantCulture);
                break;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each value is written into Settings before Validate runs. After a rejected save, the
            // object holds the rejected values while the window stays open.
            Settings.Provider = ProviderBox.Text;
            Settings.Host = HostBox.Text.Trim();
            Settings.Port = ParseNumber(PortBox.Text, "Port");
            Settings.SerialPortName = SerialPortBox.Text.Trim();
            Settings.SerialBaudRate = ParseNumber(BaudRateBox.Text, "Baud rate");
            Settings.NotificationTimeoutSeconds = ParseNumber(TimeoutBox.Text, "Popup seconds");
            Settings.LaunchAtLogin = LaunchAtLoginBox.IsChecked == true;
            Settings.HideOnConnect = HideOnConnectBox.IsChecked == true;
            Settings.LaunchExternalApp = LaunchExternalAppBox.IsChecked == true;
            Settings.ExternalAppPath = ExternalAppPathBox.Text.Trim();
            Settings.ExternalAppExeName = ExternalAppExeNameBox.Text.Trim();
            // The arguments are kept untrimmed, unlike the other text fields.
            Settings.ExternalAppArguments = ExternalAppArgumentsBox.Text;
            Settings.Validate();
        }
        catch (InvalidOperationException ex)
        {
            // The window stays open, since the caller saves without catching.
            System.Windows.MessageBox.Show(this, ex.Message, "Caller Overlay", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A true DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Accepts surrounding spaces and a sign, so " -5 " gives -5. Input such as "8a", or an empty
    /// box, throws InvalidOperationException naming the field, and OnSave shows it like a
    /// validation error.
    /// </summary>
    private static int ParseNumber(string text, string field) =>
        int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new InvalidOperationException($"{field} must be a whole number.");
}
