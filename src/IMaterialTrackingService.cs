using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SDM.Material.Models;

namespace Plugin.Industry.Eqp3C.Material;

/// <summary>
/// 3C/PCB 类设备物料过站能力（工位物料登记/核对/过站状态展示、
/// 异常工位与取消流程的统一契约）。
/// </summary>
/// <remarks>
/// 它是领域契约，不是指挥。上料、移位、下料、清位必须先由对应设备上下文写 PLC 成功，
/// 再调用本服务同步物料账本。本服务只把物料通用 IMaterialLedger 的错误码、乐观锁和
/// 事实表翻译成 3C 领域动词，调用方不接触 SyncOccupancyCommand、版本号或存储步骤。
/// 接受 PositionRef 而非字符串词头，避免来源轴/目标路径等自由字符串调用绕过物料账本。
/// </remarks>
public interface IMaterialTrackingService
{
    /// <summary>登记一片物料上料到工位；由调用方在设备写 PLC 成功后调用。</summary>
    Task<TrackingResult> LoadAsync(MaterialRef material, PositionRef position, string source = "", CancellationToken cancellationToken = default);

    /// <summary>来源确认离开后登记过站到目标；通过版本号原子校验。</summary>
    Task<TrackingResult> MoveAsync(MaterialRef material, PositionRef from, PositionRef to, string source = "", CancellationToken cancellationToken = default);

    /// <summary>物料离开工位（下料出站或异常取消清料）。</summary>
    Task<TrackingResult> UnloadAsync(MaterialRef material, PositionRef position, string source = "", CancellationToken cancellationToken = default);

    /// <summary>异常工位复位后的清位；误清料数可直接追溯到本调用与账本审计。</summary>
    Task<TrackingResult> ClearAsync(PositionRef position, string source = "", CancellationToken cancellationToken = default);

    /// <summary>工位当前登记的物料；位置未登记时返回 null。</summary>
    Task<IReadOnlyList<MaterialRef>?> GetAtAsync(PositionRef position, CancellationToken cancellationToken = default);

    /// <summary>物料当前所在；未知/异常按高风险处理，不靠猜。</summary>
    Task<TrackedLocation?> LocateAsync(MaterialRef material, CancellationToken cancellationToken = default);

    /// <summary>过站联锁门禁：来源位置无此料时拒绝，隔离误过站。</summary>
    Task<TrackingGate> GateMoveAsync(MaterialRef material, PositionRef from, PositionRef to, CancellationToken cancellationToken = default);
}
