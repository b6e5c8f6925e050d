/*
 * Names five call event kinds: Ring, Call, Connect, Disconnect and Unknown.
 */
namespace CallerOverlay.Core.Models;

public enum CallEventType
{
    Ring,
    Call,
    Connect,
    Disconnect,
    Unknown
}
