using System.Net.Sockets;

namespace CallerOverlay.Core.Providers.FritzBox;

public static class FritzBoxTcpConnector
{
    /// <summary>
    /// Returns a stream that owns the connected socket. The time-out cancels the connect, so it
    /// surfaces as an OperationCanceledException; a refused or unreachable host as the
    /// SocketException.
    /// </summary>
    public static async Task<Stream> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            await socket.ConnectAsync(host, port, timeoutCts.Token).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
