/*
 * Turns a call type and raw number into display text: a trimmed number or a placeholder, plus a
 * status label chosen by the call type.
 */
namespace CallerOverlay.Core.Models;

public sealed class CallEvent
{
    public CallEvent(CallEventType type, string? number)
    {
        Type = type;
        // For example, " 017612345678 " becomes "017612345678", while null, empty or all-space
        // input becomes "Number withheld".
        DisplayNumber = string.IsNullOrWhiteSpace(number) ? "Number withheld" : number.Trim();
    }

    public CallEventType Type { get; }

    /// <summary>
    /// The caller's number, or a placeholder when the caller withheld it.
    /// </summary>
    public string DisplayNumber { get; }

    /// <summary>
    /// Any type value outside the four named cases falls back to plain "Call".
    /// </summary>
    public string StatusText => Type switch
    {
        CallEventType.Ring => "Incoming call",
        CallEventType.Call => "Outgoing call",
        CallEventType.Connect => "Call connected",
        CallEventType.Disconnect => "Call ended",
        _ => "Call"
    };
}
