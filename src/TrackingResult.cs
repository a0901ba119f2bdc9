/*
 * Action outcome: Success leaves ErrorCode and Message empty, and Rejected sets both from its
 * arguments.
 */
namespace Plugin.Industry.Eqp3C.Material;

/// <summary>物料过站动作的结果；成功时 ErrorCode 为空。</summary>
public sealed record TrackingResult(bool Succeeded, string ErrorCode, string Message)
{
    public static TrackingResult Success() => new(true, "", "");

    public static TrackingResult Rejected(string errorCode, string message) => new(false, errorCode, message);
}
