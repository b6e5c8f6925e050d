using CallerOverlay.Core.Models;

namespace CallerOverlay.Core.Abstractions;

/// <summary>
/// Unified contract for caller notification providers (FritzBox, EasyBox/NCID, serial modems).
/// </summary>
public interface ICallEventSource : IAsyncDisposable
{
    /// <summary>
    /// Implementations report a change of State through StateChanged, and errors through Faulted
    /// instead of throwing from the background loop.
    /// </summary>
    string Name { get; }
    ConnectionState State { get; }

    event EventHandler<CallEvent>? CallEventReceived;
    event EventHandler<ConnectionState>? StateChanged;
    event EventHandler<Exception>? Faulted;

    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
