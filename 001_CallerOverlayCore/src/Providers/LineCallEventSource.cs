/*
 * Runs one background loop per source. The loop opens the subclass's stream, reads it line by
 * line, passes each trimmed line to ParseLine and raises the resulting events. On any failure or
 * end of stream it logs the error, raises Faulted, waits and opens the stream again. StartAsync
 * and StopAsync share the token source and loop task, and all events are raised from the loop's
 * thread-pool thread.
 */
using CallerOverlay.Core.Abstractions;
using CallerOverlay.Core.Diagnostics;
using CallerOverlay.Core.Models;

namespace CallerOverlay.Core.Providers;

/// <summary>
/// The connect, read and reconnect loop shared by the providers: each opens its own stream and
/// turns one line of it into a call event.
/// </summary>
public abstract class LineCallEventSource : ICallEventSource
{
    /// <summary>
    /// Protected so the subclasses' openers can bound each connect attempt with it.
    /// </summary>
    protected static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly string _target;
    private readonly Func<CancellationToken, Task<Stream>> _openAsync;
    /// <summary>
    /// Both are null while stopped; StartAsync sets them and StopAsync clears them.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;

    protected LineCallEventSource(string name, string target, Func<CancellationToken, Task<Stream>> openAsync)
    {
        Name = name;
        _target = target;
        _openAsync = openAsync;
    }

    public string Name { get; }
    public ConnectionState State { get; private set; }

    public event EventHandler<CallEvent>? CallEventReceived;
    public event EventHandler<ConnectionState>? StateChanged;
    public event EventHandler<Exception>? Faulted;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second call while the loop runs is ignored. The returned task completes before any
        // connection is made.
        if (_loop is null)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _cts.Token;
            _loop = Task.Run(() => RunAsync(token));
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        var cts = _cts;
        var loop = _loop;
        // The fields are cleared before awaiting, so a repeated or concurrent stop finds nothing
        // and returns at once.
        _cts = null;
        _loop = null;
        if (cts is null || loop is null)
        {
            return;
        }

        cts.Cancel();
        // Waits for the loop to exit, so no events are raised after this returns; the caller's
        // token only bounds this wait.
        await loop.WaitAsync(cancellationToken).ConfigureAwait(false);
        cts.Dispose();
        SetState(ConnectionState.Disconnected);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    protected virtual Task OnOpenedAsync(Stream stream, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Returns null for lines that are not calls.
    /// </summary>
    protected abstract CallEvent? ParseLine(string line);

    private async Task RunAsync(CancellationToken token)
    {
        // Connecting is set only once. Later attempts stay in Reconnecting until a stream opens.
        SetState(ConnectionState.Connecting);
        while (!token.IsCancellationRequested)
        {
            Exception error;
            try
            {
                await using var stream = await _openAsync(token).ConfigureAwait(false);
                // Closing the stream also ends a read that ignores the token.
                using var closeOnStop = token.Register(stream.Dispose);
                await OnOpenedAsync(stream, token).ConfigureAwait(false);
                ConnectionLog.Write($"{Name} connected to {_target}");
                SetState(ConnectionState.Connected);

                using var reader = new StreamReader(stream);
                // ReadLineAsync returns null at end of stream, which ends this loop and is then
                // treated as a failure.
                while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } line)
                {
                    var callEvent = ParseLine(line.Trim());
                    if (callEvent is not null)
                    {
                        CallEventReceived?.Invoke(this, callEvent);
                    }
                }

                error = new IOException($"Connection to {_target} was closed.");
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                error = ex;
            }
            catch
            {
                // Any error once the token is cancelled ends the loop instead of retrying,
                // including one from the stream that is closed on stop.
                break;
            }

            ConnectionLog.Write($"{Name} failed: {ConnectionErrorFormatter.Format(error, Name, _target)}");
            Faulted?.Invoke(this, error);
            SetState(ConnectionState.Reconnecting);

            try
            {
                // Cancelling during this wait ends the loop rather than starting another attempt.
                await Task.Delay(RetryDelay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void SetState(ConnectionState state)
    {
        // StateChanged fires only on a real change, so repeated failures raise Reconnecting just
        // once.
        if (State == state)
        {
            return;
        }

        State = state;
        StateChanged?.Invoke(this, state);
    }
}
