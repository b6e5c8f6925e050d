/*
 * Runs the caller overlay from the system tray. Startup handles install and single-instance
 * checks, loads settings, wires the tray menu and starts one call event source built from those
 * settings. The source's call, state and fault events go through Dispatcher.Invoke, so the overlay
 * window and tray are only touched on the UI thread. Ring, connect and disconnect events show the
 * overlay and arm a cancellable auto-hide timer held in _hideCts, and a ring can also launch a
 * configured external app. Saving settings or choosing Reconnect disposes the current source
 * before a new one is created, and ExitApp or OnExit tear everything down.
 */
using System.Windows;
using CallerOverlay.App.Services;
using CallerOverlay.App.Windows;
using CallerOverlay.Core.Abstractions;
using CallerOverlay.Core.Configuration;
using CallerOverlay.Core.Diagnostics;
using CallerOverlay.Core.Providers;

namespace CallerOverlay.App;

public partial class App : System.Windows.Application
{
    private SettingsStore _settingsStore = null!;
    private AppSettings _settings = null!;
    private TrayIconService _tray = null!;
    private OverlayWindow _overlay = null!;
    /// <summary>
    /// Null while no source exists, including after a provider creation error; StopSourceAsync
    /// relies on this to skip disposal.
    /// </summary>
    private ICallEventSource? _source;
    /// <summary>
    /// Owns the pending auto-hide delay, so only the latest event decides when the overlay hides.
    /// </summary>
    private CancellationTokenSource? _hideCts;
    /// <summary>
    /// Set by ExitApp before its awaits, so a second exit request returns early and OnExit skips
    /// the cleanup ExitApp already did.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// Holds the most recent fault text from OnFaulted, which OnStateChanged reuses for its
    /// Reconnecting and Faulted status lines.
    /// </summary>
    private string? _lastConnectionError;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // When this returns true the process shuts down at once, before taking the single-instance
        // lock; a non-empty installError with a false result lets startup continue from the
        // current location.
        if (SelfInstallService.TryInstallAndRelaunch(e.Args ?? Array.Empty<string>(), out var installError))
        {
            Shutdown();
            return;
        }

        // Checked before settings, tray or source exist, so a second copy exits without opening a
        // connection of its own.
        if (!SingleInstanceService.TryAcquire())
        {
            System.Windows.MessageBox.Show("Caller Overlay is already running.\n\nOnly one instance can use the FRITZ!Box Call Monitor / modem. Check the system tray.",
                "Caller Overlay", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Shown only after the single-instance check, so a duplicate instance never shows this
        // warning.
        if (!string.IsNullOrWhiteSpace(installError))
        {
            System.Windows.MessageBox.Show("Could not install/update Caller Overlay:\n" + installError + "\n\nRunning from the current location instead.",
                "Caller Overlay", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        _settingsStore = new SettingsStore();
        _settings = _settingsStore.Load();

        _overlay = new OverlayWindow();
        _tray = new TrayIconService();
        _tray.OpenSettingsRequested += (_, _) => ShowSettings();
        _tray.TestNotificationRequested += (_, _) => ShowTestNotification();
        _tray.TestConnectionRequested += async (_, _) => await TestConnectionAsync();
        _tray.ReconnectRequested += async (_, _) => await RestartSourceAsync();
        _tray.OpenLogRequested += (_, _) => TrayIconService.OpenConnectionLog();
        _tray.ExitRequested += (_, _) => ExitApp();
        _tray.Show();

        LaunchAtLoginService.Apply(_settings.LaunchAtLogin);
        ConnectionLog.Write($"App start provider={_settings.Provider} target={GetSourceDescription()} exe={Environment.ProcessPath}");

        // Awaited last so the tray already exists for the status text and provider errors that
        // StartSourceAsync writes.
        await StartSourceAsync();
    }

    private async Task TestConnectionAsync()
    {
        _tray.UpdateStatus("Testing connection…");
        (bool Ok, string Message) result;
        try
        {
            result = await ConnectionTester.TestAsync(_settings);
        }
        catch (InvalidOperationException ex)
        {
            // A hand-edited settings file can hold values that Validate rejects.
            result = (false, ex.Message);
        }

        ConnectionLog.Write(result.Ok ? $"Test OK: {result.Message}" : $"Test FAILED: {result.Message}");
        _tray.UpdateStatus(result.Ok ? $"OK · {result.Message}" : $"Error · {result.Message}");
        _tray.ShowBalloon(result.Ok ? "Connection OK" : "Connection failed", result.Message,
            result.Ok ? System.Windows.Forms.ToolTipIcon.Info : System.Windows.Forms.ToolTipIcon.Error);
    }

    private async Task StartSourceAsync()
    {
        // Disposing the previous source first keeps at most one source open, since only one
        // instance can hold the connection.
        await StopSourceAsync();

        try
        {
            // If creation throws, _source stays null from StopSourceAsync and only the tray status
            // reports it; no handlers are wired and no retry is scheduled here.
            _source = CallEventSourceFactory.Create(_settings);
        }
        catch (Exception ex)
        {
            _tray.UpdateStatus($"Provider error: {ex.Message}");
            return;
        }

        // Handlers are attached before StartAsync so state changes and faults raised while
        // connecting are not missed.
        _source.CallEventReceived += OnCallEvent;
        _source.StateChanged += OnStateChanged;
        _source.Faulted += OnFaulted;

        _tray.UpdateStatus($"Connecting to {GetSourceDescription()}…");
        await _source.StartAsync();
    }

    private async Task StopSourceAsync()
    {
        if (_source is null)
        {
            return;
        }

        // Unsubscribing before DisposeAsync keeps late events from the old source from reaching
        // the overlay or tray.
        _source.CallEventReceived -= OnCallEvent;
        _source.StateChanged -= OnStateChanged;
        _source.Faulted -= OnFaulted;
        await _source.DisposeAsync();
        _source = null;
    }

    private async Task RestartSourceAsync()
    {
        _tray.UpdateStatus("Reconnecting…");
        await StartSourceAsync();
    }

    private void OnCallEvent(object? sender, Core.Models.CallEvent callEvent)
    {
        // Invoke blocks the raising thread until the event has been handled on the UI thread,
        // which owns the overlay and tray.
        Dispatcher.Invoke(() => HandleCallEvent(callEvent));
    }

    private void HandleCallEvent(Core.Models.CallEvent callEvent)
    {
        // Event types other than these three are ignored.
        switch (callEvent.Type)
        {
            case Core.Models.CallEventType.Ring:
                ShowOverlay(callEvent.DisplayNumber, callEvent.StatusText, autoHide: true);
                LaunchExternalAppIfConfigured(callEvent.DisplayNumber);
                break;

            case Core.Models.CallEventType.Connect:
                if (_settings.HideOnConnect)
                {
                    // Hiding here does not cancel a pending timer; when it fires it only hides an
                    // already hidden window.
                    _overlay.HideOverlay();
                }
                else
                {
                    ShowOverlay(callEvent.DisplayNumber, callEvent.StatusText, autoHide: true);
                }
                break;

            case Core.Models.CallEventType.Disconnect:
                ShowOverlay(callEvent.DisplayNumber, callEvent.StatusText, autoHide: true);
                break;
        }
    }

    private void ShowOverlay(string number, string status, bool autoHide)
    {
        _overlay.ShowCall(number, status);
        // Cancelling the old timer restarts the full timeout on every event: with
        // NotificationTimeoutSeconds at 10, a ring at 0 s and a disconnect at 4 s hide the overlay
        // at 14 s.
        _hideCts?.Cancel();
        _hideCts?.Dispose();
        _hideCts = null;

        if (!autoHide)
        {
            return;
        }

        // The local cts is captured so the delay keeps its own token even after a later call
        // replaces _hideCts.
        var cts = new CancellationTokenSource();
        _hideCts = cts;
        var timeout = TimeSpan.FromSeconds(_settings.NotificationTimeoutSeconds);
        _ = Task.Run(async () =>
        {
            try
            {
                // A cancelled delay ends the task through the empty catch, leaving hiding to the
                // newer event's timer.
                await Task.Delay(timeout, cts.Token);
                // The delay runs on the thread pool, so the hide is posted back through the
                // dispatcher.
                await Dispatcher.InvokeAsync(() => _overlay.HideOverlay());
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void ShowTestNotification()
    {
        // Follows the same show-and-launch path as a real ring, so it also exercises the external
        // app settings.
        ShowOverlay("+49 176 12345678", "Incoming call (test)", autoHide: true);
        LaunchExternalAppIfConfigured("+49 176 12345678");
    }

    private void LaunchExternalAppIfConfigured(string? phoneNumber)
    {
        if (!_settings.LaunchExternalApp)
        {
            return;
        }

        // On failure the error text becomes the tray status; on success the status names the
        // launched file and the number.
        if (!ExternalAppLauncher.TryLaunch(_settings, phoneNumber, out var error, out var path))
        {
            _tray.UpdateStatus($"External app: {error}");
            return;
        }

        _tray.UpdateStatus($"Opened {Path.GetFileName(path!)} · {phoneNumber}");
    }

    private void OnStateChanged(object? sender, Core.Models.ConnectionState state)
    {
        Dispatcher.Invoke(() =>
        {
            // Connected and Connecting show the target; Reconnecting and Faulted prefer the last
            // fault text and fall back to a generic line while none is recorded.
            var status = state switch
            {
                Core.Models.ConnectionState.Connected => $"Connected · {GetSourceDescription()}",
                Core.Models.ConnectionState.Connecting => $"Connecting · {GetSourceDescription()}",
                Core.Models.ConnectionState.Reconnecting => string.IsNullOrWhiteSpace(_lastConnectionError)
                    ? $"Reconnecting · {GetSourceDescription()} (see Last error / connection log)"
                    : $"Reconnecting · {_lastConnectionError}",
                Core.Models.ConnectionState.Faulted => string.IsNullOrWhiteSpace(_lastConnectionError)
                    ? "Connection fault — retrying…"
                    : $"Error · {_lastConnectionError}",
                _ => "Disconnected",
            };
            _tray.UpdateStatus(status);
            _tray.UpdateLastError(_lastConnectionError);
        });
    }

    private void OnFaulted(object? sender, Exception ex)
    {
        Dispatcher.Invoke(() =>
        {
            var target = GetSourceDescription();
            var detail = string.IsNullOrWhiteSpace(ex.Message)
                ? ConnectionErrorFormatter.Format(ex, _settings.Provider, target)
                : ex.Message;
            // Short messages are replaced too: "Timeout" (7 characters) would become the formatted
            // description, while a 40-character socket message is kept as it is.
            if (detail.Length < 12)
            {
                detail = ConnectionErrorFormatter.Format(ex, _settings.Provider, target);
            }

            // Kept for later OnStateChanged updates, which run after this on the same dispatcher.
            _lastConnectionError = detail;
            ConnectionLog.Write($"UI fault: {detail}");
            _tray.UpdateLastError(detail);
            _tray.UpdateStatus($"Error · {detail}");
            _tray.ShowBalloon("Caller Overlay connection error", detail, System.Windows.Forms.ToolTipIcon.Warning);
        });
    }

    private string GetSourceDescription()
    {
        // Provider "usbmodem" gives "COM3 @ 9600"; any other provider name gives host:port from
        // Host and Port.
        return _settings.Provider.Equals("UsbModem", StringComparison.OrdinalIgnoreCase)
            ? $"{_settings.SerialPortName} @ {_settings.SerialBaudRate}"
            : $"{_settings.Host}:{_settings.Port}";
    }

    private void ShowSettings()
    {
        // Editing a clone leaves the live settings untouched if the dialog is cancelled.
        var window = new SettingsWindow(_settings.Clone())
        {
            Owner = null,
        };

        // Only an accepted dialog replaces, saves and applies the settings, then restarts the
        // source without awaiting it.
        if (window.ShowDialog() == true)
        {
            _settings = window.Settings;
            _settingsStore.Save(_settings);
            LaunchAtLoginService.Apply(_settings.LaunchAtLogin);
            _ = RestartSourceAsync();
        }
    }

    private async void ExitApp()
    {
        if (_isExiting)
        {
            return;
        }

        _isExiting = true;
        // Cancelling the hide timer first stops it from posting a hide to a window that is about
        // to close.
        _hideCts?.Cancel();
        await StopSourceAsync();
        _tray.Dispose();
        _overlay.Close();
        SingleInstanceService.Release();
        // Shutdown leads to OnExit, which sees _isExiting and skips the source and tray cleanup
        // done above.
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Covers shutdowns that bypass ExitApp, such as the early Shutdown calls in OnStartup,
        // where the tray and source may not exist yet.
        if (!_isExiting)
        {
            _hideCts?.Cancel();
            // Waited for on the thread pool: the process ends after this method, and the blocked UI
            // thread can run no continuation.
            Task.Run(StopSourceAsync).GetAwaiter().GetResult();
            _tray?.Dispose();
        }

        SingleInstanceService.Release();
        base.OnExit(e);
    }
}
