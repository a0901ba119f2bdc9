// Stands in for the SDM host's material ledger, which can't be had here: the ledger's work kept in
// memory behind one lock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Material.Abstractions;
using SDM.Material.Commands;
using SDM.Material.Models;

namespace SDM.Material;

public sealed class InMemoryMaterialLedger : IMaterialLedger
{
    private readonly object _lock = new();
    private readonly Dictionary<PositionRef, PositionOccupancy> _positions = new();
    private readonly Dictionary<MaterialRef, MaterialLocation> _locations = new();
    private readonly List<MaterialEvidence> _audit = new();

    /// <summary>Each accepted command's evidence, in order.</summary>
    public IReadOnlyList<MaterialEvidence> Audit
    {
        get { lock (_lock) return _audit.ToArray(); }
    }

    /// <summary>Registers a position, empty at a first version, or sets the state of a registered one.</summary>
    public void DefinePosition(PositionRef position, OccupancyState state = OccupancyState.Normal)
    {
        lock (_lock)
        {
            _positions[position] = _positions.TryGetValue(position, out var occupancy)
                ? occupancy with { State = state }
                : new PositionOccupancy(position, Array.Empty<MaterialRef>(), 1, state);
        }
    }

    public Task<LedgerResult> RegisterMaterialAsync(RegisterMaterialCommand command, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            if (_locations.ContainsKey(command.Material))
            {
                return Rejected("MAT.LOCATION.CONFLICT", $"物料 {command.Material} 已在账本中登记。");
            }
            if (command.Location is PositionLocation at)
            {
                if (!_positions.TryGetValue(at.Position, out var occupancy))
                {
                    return Rejected("MAT.REFERENCE.NOT_FOUND", $"位置 {at.Position} 尚未登记。");
                }
                _positions[at.Position] = occupancy with { Materials = occupancy.Materials.Append(command.Material).ToArray(), Version = occupancy.Version + 1 };
            }
            _locations[command.Material] = command.Location;
            return Accepted(command.Evidence);
        }
    }

    public Task<LedgerResult> SyncOccupancyAsync(SyncOccupancyCommand command, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            foreach (var change in command.Changes)
            {
                if (!_positions.TryGetValue(change.Position, out var occupancy))
                {
                    return Rejected("MAT.REFERENCE.NOT_FOUND", $"位置 {change.Position} 尚未登记。");
                }
                if (occupancy.Version != change.ExpectedVersion)
                {
                    return Rejected("MAT.LOCATION.VERSION_CONFLICT", $"位置 {change.Position} 版本已变更：期望 {change.ExpectedVersion}，实际 {occupancy.Version}。");
                }
            }
            var placed = command.Changes.SelectMany(change => change.Materials).ToHashSet();
            foreach (var change in command.Changes)
            {
                var occupancy = _positions[change.Position];
                foreach (var removed in occupancy.Materials.Except(placed))
                {
                    _locations.Remove(removed);
                }
                _positions[change.Position] = occupancy with { Materials = change.Materials.ToArray(), Version = occupancy.Version + 1 };
                foreach (var material in change.Materials)
                {
                    _locations[material] = new PositionLocation(change.Position);
                }
            }
            return Accepted(command.Evidence);
        }
    }

    public Task<PositionOccupancy?> GetOccupancyAsync(PositionRef position, CancellationToken cancellationToken)
    {
        lock (_lock) return Task.FromResult(_positions.GetValueOrDefault(position));
    }

    public Task<MaterialLocationRecord?> GetLocationAsync(MaterialRef material, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            return Task.FromResult(_locations.TryGetValue(material, out var location) ? new MaterialLocationRecord(material, location) : null);
        }
    }

    private Task<LedgerResult> Accepted(MaterialEvidence evidence)
    {
        _audit.Add(evidence);
        return Task.FromResult(new LedgerResult(true, "", ""));
    }

    private static Task<LedgerResult> Rejected(string errorCode, string message) =>
        Task.FromResult(new LedgerResult(false, errorCode, message));
}
