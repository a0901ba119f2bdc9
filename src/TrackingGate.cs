/*
 * Gate verdict: Pass leaves Reason empty, and Deny carries the refusal text.
 */
namespace Plugin.Industry.Eqp3C.Material;

/// <summary>过站联锁门禁的判定；拒绝时 Reason 说明原因。</summary>
public sealed record TrackingGate(bool Allowed, string Reason)
{
    public static TrackingGate Pass() => new(true, "");

    public static TrackingGate Deny(string reason) => new(false, reason);
}
