/*
 * Turns FRITZ!Box Call Monitor lines into call events. It remembers each connection's number so
 * that a later line without one can still report it. ParseLine runs once per line from the shared
 * read loop of the base class.
 */
using CallerOverlay.Core.Models;

namespace CallerOverlay.Core.Providers.FritzBox;

/// <summary>
/// Reads the FRITZ!Box Call Monitor (enabled with #96*5*), one line a call event, e.g.
/// "13.12.26 22:09:23;RING;0;017612345678;5551234;SIP0;".
/// </summary>
public sealed class FritzBoxCallMonitorSource : LineCallEventSource
{
    // DISCONNECT lines carry no number, so the one seen earlier is kept per connection id.
    private readonly Dictionary<string, string> _numbersByConnection = new();

    public FritzBoxCallMonitorSource(string host, int port)
        : base("FritzBox Call Monitor", $"{host}:{port}",
            token => FritzBoxTcpConnector.ConnectAsync(host, port, ConnectTimeout, token))
    {
    }

    protected override CallEvent? ParseLine(string line)
    {
        var fields = line.Split(';');
        // Lines with fewer than four fields lack a connection id and an event type, so they are
        // skipped.
        if (fields.Length < 4)
        {
            return null;
        }

        var connectionId = fields[2];
        // Reads one number field and overwrites the connection's remembered number with it; a line
        // too short for the field stores an empty string.
        string Remember(int index)
        {
            var number = index < fields.Length ? fields[index].Trim() : string.Empty;
            _numbersByConnection[connectionId] = number;
            return number;
        }

        switch (fields[1].Trim().ToUpperInvariant())
        {
            case "RING":
                return new CallEvent(CallEventType.Ring, Remember(3));
            case "CALL":
                return new CallEvent(CallEventType.Call, Remember(5));
            case "CONNECT":
                return new CallEvent(CallEventType.Connect, Remember(4));
            case "DISCONNECT":
                // For "...;DISCONNECT;0;30;" the number stored under id "0" by the earlier RING or
                // CONNECT is returned and forgotten. An id never seen gives a null number.
                _numbersByConnection.Remove(connectionId, out var number);
                return new CallEvent(CallEventType.Disconnect, number);
            default:
                return null;
        }
    }
}
