/*
 * Turns a connection exception into a one-line message for the user that names the target and, in
 * some cases, the provider. Format first unwraps the exception, then tests its type in a fixed
 * order. The first matching case decides the text, and anything unmatched falls through to a
 * generic message carrying the exception's own text.
 */
using System.Net.Sockets;

namespace CallerOverlay.Core.Diagnostics;

public static class ConnectionErrorFormatter
{
    public static string Format(Exception exception, string provider, string target)
    {
        var inner = Unwrap(exception);

        // TaskCanceledException derives from OperationCanceledException, so cancelled awaits also
        // land here.
        if (inner is OperationCanceledException)
        {
            return $"Timed out connecting to {target}. Check host/port or COM port, network, and Windows Firewall.";
        }

        if (inner is SocketException socket)
        {
            return socket.SocketErrorCode switch
            {
                SocketError.WouldBlock or SocketError.TimedOut =>
                    $"Timed out reaching {target}. Confirm the device IP and that Call Monitor is enabled (#96*5*).",
                SocketError.ConnectionRefused =>
                    $"Connection refused by {target}. Call Monitor may be disabled — dial #96*5* on a FRITZ!Box phone.",
                SocketError.NetworkUnreachable or SocketError.HostUnreachable =>
                    $"Network unreachable for {target}. Check Wi‑Fi/LAN and that this PC is on the same network.",
                SocketError.HostNotFound or SocketError.NoData =>
                    $"Host not found: {target}. Enter the router IP (example: 192.168.1.1).",
                SocketError.AccessDenied => $"Access denied connecting to {target}. Allow Caller Overlay in Windows Firewall.",
                _ => $"Socket error ({socket.SocketErrorCode}) for {target}: {socket.Message}"
            };
        }

        if (inner is UnauthorizedAccessException)
        {
            return $"Access denied for {target}. Close other apps using this COM port, then Reconnect.";
        }

        // Only I/O errors whose message mentions "port" get the serial advice; other I/O errors
        // fall through to the generic text.
        if (inner is IOException io && io.Message.Contains("port", StringComparison.OrdinalIgnoreCase))
        {
            return $"Serial port error for {target}: {io.Message}. Re-plug the modem and pick the COM port in Settings.";
        }

        if (inner is ArgumentException or InvalidOperationException)
        {
            return $"{inner.Message} (provider: {provider}, target: {target})";
        }

        return $"{inner.Message} [{provider} → {target}]";
    }

    /// <summary>
    /// Follows InnerException down to the innermost exception, but stops at the first
    /// SocketException or UnauthorizedAccessException so their specific messages are kept. For
    /// example, an AggregateException wrapping an IOException that wraps a SocketException yields
    /// the SocketException.
    /// </summary>
    private static Exception Unwrap(Exception exception)
    {
        var current = exception;
        while (current.InnerException is not null
               && current is not SocketException
               && current is not UnauthorizedAccessException)
        {
            current = current.InnerException;
        }

        return current;
    }
}
