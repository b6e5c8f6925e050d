/*
 * Owns the tray icon and its context menu. Each menu command only raises an event for the owner to
 * handle, and the owner pushes status and errors back through the update methods. Show must be
 * called before the icon appears, and Dispose hides and frees it.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using CallerOverlay.Core.Diagnostics;

namespace CallerOverlay.App.Services;

public sealed class TrayIconService : IDisposable
{
    private const string Title = "Caller Overlay";

    // NotifyIcon.Text throws past 127 characters.
    private const int MaxTooltipLength = 127;

    private readonly NotifyIcon _notifyIcon;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _statusItem;
    private readonly ToolStripMenuItem _lastErrorItem;

    public TrayIconService()
    {
        // Disabled items only display text and cannot be clicked.
        _statusItem = new ToolStripMenuItem("Starting…") { Enabled = false };
        _lastErrorItem = new ToolStripMenuItem("Last error: none") { Enabled = false };

        _menu = new ContextMenuStrip();
        _menu.Items.Add(_statusItem);
        _menu.Items.Add(_lastErrorItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Settings…", null, (_, _) => OpenSettingsRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add("Test notification", null, (_, _) => TestNotificationRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add("Test connection", null, (_, _) => TestConnectionRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add("Reconnect", null, (_, _) => ReconnectRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add("Open connection log", null, (_, _) => OpenLogRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        // The icon starts hidden, and its tooltip is just the title until the first status update.
        _notifyIcon = new NotifyIcon
        {
            Icon = SystemIcons.Information,
            Text = Title,
            ContextMenuStrip = _menu
        };
    }

    public event EventHandler? OpenSettingsRequested;
    public event EventHandler? TestNotificationRequested;
    public event EventHandler? TestConnectionRequested;
    public event EventHandler? ReconnectRequested;
    public event EventHandler? OpenLogRequested;
    public event EventHandler? ExitRequested;

    public void Show()
    {
        _notifyIcon.Visible = true;
    }

    public void UpdateStatus(string status)
    {
        _statusItem.Text = status;
        // A 120-character status makes a tooltip of 17 + 120 = 137 characters. It is cut to 126,
        // and the ellipsis brings it back to 127.
        var tooltip = $"{Title} · {status}";
        _notifyIcon.Text = tooltip.Length <= MaxTooltipLength
            ? tooltip
            : tooltip[..(MaxTooltipLength - 1)] + "…";
    }

    public void UpdateLastError(string? error)
    {
        // A null or blank error resets the item to "none".
        _lastErrorItem.Text = string.IsNullOrWhiteSpace(error) ? "Last error: none" : $"Last error: {error}";
    }

    public void ShowBalloon(string title, string text, ToolTipIcon icon)
    {
        _notifyIcon.ShowBalloonTip(5000, title, text, icon);
    }

    public static void OpenConnectionLog()
    {
        // Opens the log file through the shell with its default program; the started process is
        // not kept.
        Process.Start(new ProcessStartInfo(ConnectionLog.GetDefaultLogPath()) { UseShellExecute = true })?.Dispose();
    }

    public void Dispose()
    {
        // Hiding first takes the icon out of the tray before its handle is freed.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
    }
}
