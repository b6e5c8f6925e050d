using CallerOverlay.Core.Models;
using CallerOverlay.Core.Providers.FritzBox;

namespace CallerOverlay.Core.Providers.Ncid;

/// <summary>
/// Reads an NCID server such as the Vodafone EasyBox's. Only "CID:" lines are calls, e.g.
/// "CID: *DATE*12132026*TIME*2209*LINE*-*NMBR*017612345678*MESG*NONE*NAME*NO NAME*".
/// </summary>
public sealed class NcidCallEventSource : LineCallEventSource
{
    public NcidCallEventSource(string host, int port)
        : base("NCID/EasyBox", $"{host}:{port}",
            token => FritzBoxTcpConnector.ConnectAsync(host, port, ConnectTimeout, token))
    {
    }

    protected override CallEvent? ParseLine(string line)
    {
        if (!line.StartsWith("CID:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var fields = line.Split('*');
        var index = Array.IndexOf(fields, "NMBR");
        return index < 0 || index + 1 >= fields.Length
            ? null
            : new CallEvent(CallEventType.Ring, fields[index + 1]);
    }
}
