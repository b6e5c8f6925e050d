/*
 * Five connection states an ICallEventSource reports through State and StateChanged.
 */
namespace CallerOverlay.Core.Models;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Faulted
}
