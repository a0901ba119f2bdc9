/*
 * Turns 3C station operations into calls on the material ledger. Loading registers a part
 * directly. Moving, unloading and clearing each read the current occupancy of the affected
 * positions, build the new material list, and commit it together with the version they read.
 * SubmitAsync re-runs that whole read-build-commit closure when the ledger reports a version
 * conflict, so every retry starts from fresh occupancy. GetAtAsync, LocateAsync and GateMoveAsync
 * only query the ledger, and every write carries evidence built by Evidence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Material.Abstractions;
using SDM.Material.Commands;
using SDM.Material.Models;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Industry.Eqp3C.Material;

/// <summary>3C 物料过站服务。</summary>
[Singleton<IMaterialTrackingService>]
public sealed class MaterialTrackingService : IMaterialTrackingService
{
    private readonly IMaterialLedger _ledger;
    private readonly ILogService? _logger;
    /// <summary>
    /// This counts total attempts, not retries: a commit that keeps hitting a version conflict is
    /// tried at most three times, which means two retries.
    /// </summary>
    private const int MaxSubmitAttempts = 3;

    /// <summary>
    /// Only the ledger is required. Every log call uses ?., so a null logger silently skips
    /// logging.
    /// </summary>
    public MaterialTrackingService(IMaterialLedger ledger, ILogService? logger = null)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _logger = logger;
    }

    public async Task<TrackingResult> LoadAsync(MaterialRef material, PositionRef position, string source = "", CancellationToken cancellationToken = default)
    {
        if (material.IsEmpty)
        {
            return TrackingResult.Rejected("MAT.REFERENCE.INVALID", "物料引用无效。");
        }

        // Unlike the other writes, registration does not go through SubmitAsync and is never
        // retried. The ledger's error code and message are passed back unchanged.
        var result = await _ledger.RegisterMaterialAsync(
            new RegisterMaterialCommand(material, new PositionLocation(position), Evidence("上料", material, source)),
            cancellationToken).ConfigureAwait(false);
        if (result.Succeeded)
        {
            _logger?.Info($"3C 物料上料：{material} → {position}");
            return TrackingResult.Success();
        }

        _logger?.Warn($"3C 物料上料被拒：{material} → {position}，{result.ErrorCode} {result.Message}");
        return TrackingResult.Rejected(result.ErrorCode, result.Message);
    }

    public async Task<TrackingResult> MoveAsync(MaterialRef material, PositionRef from, PositionRef to, string source = "", CancellationToken cancellationToken = default)
    {
        if (material.IsEmpty)
        {
            return TrackingResult.Rejected("MAT.REFERENCE.INVALID", "物料引用无效。");
        }
        // Equal positions are rejected before any ledger read. Otherwise the commit would carry
        // two changes for one position, both with the same expected version.
        if (from == to)
        {
            return TrackingResult.Rejected("MAT.REFERENCE.INVALID", "来源与目标位置相同。");
        }

        // The closure runs once per attempt, so both occupancies are re-read and their versions
        // refreshed on every retry.
        return await SubmitAsync($"3C 物料过站：{material} {from} → {to}", async ct =>
        {
            var sourceOccupancy = await _ledger.GetOccupancyAsync(from, ct).ConfigureAwait(false);
            var targetOccupancy = await _ledger.GetOccupancyAsync(to, ct).ConfigureAwait(false);
            if (sourceOccupancy == null || targetOccupancy == null)
            {
                return TrackingResult.Rejected("MAT.REFERENCE.NOT_FOUND", "来源或目标位置尚未登记。");
            }
            // Repeating a move is harmless. If the part has already left the source and sits at
            // the target, the move succeeds without writing. If the part is at neither position,
            // the move is a location conflict.
            if (!sourceOccupancy.Materials.Contains(material))
            {
                return targetOccupancy.Materials.Contains(material)
                    ? TrackingResult.Success()
                    : TrackingResult.Rejected("MAT.LOCATION.CONFLICT", $"来源位置不含物料 {material}。");
            }
            // A part already present at the target counts as moved, and no change is committed.
            if (targetOccupancy.Materials.Contains(material))
            {
                return TrackingResult.Success();
            }
            // Both changes go into one command, each with the version read above as its expected
            // version. For example, moving A from source [A,B] at version 5 to target [C] at
            // version 2 submits [B]@5 and [C,A]@2.
            var command = new SyncOccupancyCommand(new[]
            {
                new OccupancyChange(from, sourceOccupancy.Materials.Where(item => item != material).ToArray(), sourceOccupancy.Version),
                new OccupancyChange(to, targetOccupancy.Materials.Append(material).ToArray(), targetOccupancy.Version),
            }, Evidence("过站", material, source));
            return await CommitAsync(command, ct).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TrackingResult> UnloadAsync(MaterialRef material, PositionRef position, string source = "", CancellationToken cancellationToken = default)
    {
        if (material.IsEmpty)
        {
            return TrackingResult.Rejected("MAT.REFERENCE.INVALID", "物料引用无效。");
        }

        return await SubmitAsync($"3C 物料下料：{material} 离开 {position}", async ct =>
        {
            var occupancy = await _ledger.GetOccupancyAsync(position, ct).ConfigureAwait(false);
            if (occupancy == null)
            {
                return TrackingResult.Rejected("MAT.REFERENCE.NOT_FOUND", "位置尚未登记。");
            }
            // Unloading a part that is not at the position succeeds without writing, so a repeated
            // unload is idempotent.
            if (!occupancy.Materials.Contains(material))
            {
                return TrackingResult.Success();
            }
            var command = new SyncOccupancyCommand(
                new[] { new OccupancyChange(position, occupancy.Materials.Where(item => item != material).ToArray(), occupancy.Version) },
                Evidence("下料", material, source));
            return await CommitAsync(command, ct).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TrackingResult> ClearAsync(PositionRef position, string source = "", CancellationToken cancellationToken = default)
    {
        return await SubmitAsync($"3C 物料清位：{position}", async ct =>
        {
            var occupancy = await _ledger.GetOccupancyAsync(position, ct).ConfigureAwait(false);
            if (occupancy == null)
            {
                return TrackingResult.Rejected("MAT.REFERENCE.NOT_FOUND", "位置尚未登记。");
            }
            // An already-empty position succeeds without a write, so clearing it twice commits
            // only once.
            if (occupancy.Materials.Count == 0)
            {
                return TrackingResult.Success();
            }
            var command = new SyncOccupancyCommand(
                new[] { new OccupancyChange(position, Array.Empty<MaterialRef>(), occupancy.Version) },
                Evidence("清位", default, source));
            return await CommitAsync(command, ct).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<MaterialRef>?> GetAtAsync(PositionRef position, CancellationToken cancellationToken = default)
    {
        var occupancy = await _ledger.GetOccupancyAsync(position, cancellationToken).ConfigureAwait(false);
        // A null result means the position is not registered. A registered but empty position
        // returns an empty list instead.
        return occupancy?.Materials;
    }

    public async Task<TrackedLocation?> LocateAsync(MaterialRef material, CancellationToken cancellationToken = default)
    {
        var location = await _ledger.GetLocationAsync(material, cancellationToken).ConfigureAwait(false);
        if (location == null)
        {
            return null;
        }
        // The flag is true for position, external and transfer locations. For example, a transfer
        // reads "source → destination". Unknown locations return their reason with false, and any
        // other location type falls back to ToString with false.
        return location.Location switch
        {
            PositionLocation position => new TrackedLocation(position.Position.ToString(), true),
            ExternalLocation external => new TrackedLocation($"External:{external.ExternalLocationId}", true),
            TransferLocation transfer => new TrackedLocation($"{transfer.Source} → {transfer.Destination}", true),
            UnknownLocation unknown => new TrackedLocation(unknown.Reason, false),
            _ => new TrackedLocation(location.Location.ToString(), false),
        };
    }

    public async Task<TrackingGate> GateMoveAsync(MaterialRef material, PositionRef from, PositionRef to, CancellationToken cancellationToken = default)
    {
        // This only reads; no versions are held. MoveAsync repeats its own occupancy checks before
        // committing, so a pass here does not bypass them.
        var sourceOccupancy = await _ledger.GetOccupancyAsync(from, cancellationToken).ConfigureAwait(false);
        var targetOccupancy = await _ledger.GetOccupancyAsync(to, cancellationToken).ConfigureAwait(false);
        if (sourceOccupancy == null || targetOccupancy == null)
        {
            return TrackingGate.Deny("来源或目标位置尚未登记。");
        }
        // The source state is checked before its contents, so a part is never passed on an Unknown
        // or Exception source. A source without the part is denied, whatever the target holds; the
        // target state is checked last.
        if (sourceOccupancy.State is OccupancyState.Unknown or OccupancyState.Exception)
        {
            return TrackingGate.Deny("来源位置状态未知或异常，需人工核对。");
        }
        if (!sourceOccupancy.Materials.Contains(material))
        {
            return TrackingGate.Deny($"来源位置无物料 {material}。");
        }
        if (targetOccupancy.State is OccupancyState.Unknown or OccupancyState.Exception)
        {
            return TrackingGate.Deny("目标位置状态未知或异常，需人工核对。");
        }
        return TrackingGate.Pass();
    }

    /// <summary>
    /// There is no delay between attempts. The same cancellation token is passed to each one, and
    /// only a success logs the plain description at Info level.
    /// </summary>
    private async Task<TrackingResult> SubmitAsync(string description, Func<CancellationToken, Task<TrackingResult>> operation, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            var result = await operation(cancellationToken).ConfigureAwait(false);
            if (result.Succeeded)
            {
                _logger?.Info(description);
                return result;
            }
            // Only these two codes are retried. Codes such as NOT_FOUND or LOCATION.CONFLICT
            // return on the first attempt. For example, conflicts on attempts 1 and 2 lead to
            // retries, while a conflict on attempt 3 is logged and returned.
            var retriable = result.ErrorCode is "MAT.LOCATION.VERSION_CONFLICT" or "MAT.LOCATION.CONCURRENT_UPDATE";
            if (retriable && attempt < MaxSubmitAttempts)
            {
                _logger?.Warn($"{description} 第 {attempt} 次提交遇到版本冲突，重试。");
                continue;
            }
            _logger?.Warn($"{description} 被拒：{result.ErrorCode} {result.Message}");
            return result;
        }
    }

    private async Task<TrackingResult> CommitAsync(SyncOccupancyCommand command, CancellationToken cancellationToken)
    {
        var result = await _ledger.SyncOccupancyAsync(command, cancellationToken).ConfigureAwait(false);
        // The ledger's error code is kept unchanged, so SubmitAsync can still recognise the
        // version-conflict codes.
        return result.Succeeded ? TrackingResult.Success() : TrackingResult.Rejected(result.ErrorCode, result.Message);
    }

    /// <summary>
    /// The subject is the caller's source when it is non-blank, otherwise the material's text. The
    /// description is "operation:material" unless the material is empty. For example,
    /// Evidence("下料", m, "") gives subject m.ToString() and description "下料:m", stamped with the
    /// current UTC time.
    /// </summary>
    private static MaterialEvidence Evidence(string operation, MaterialRef material, string source) =>
        new("3C.Tracking", string.IsNullOrWhiteSpace(source) ? material.ToString() : source, DateTimeOffset.UtcNow, material.IsEmpty ? operation : $"{operation}:{material}");
}
