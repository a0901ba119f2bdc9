// Stands in for the SDM host's material models (SDM.Material.Models), which can't be had here.
using System;
using System.Collections.Generic;

namespace SDM.Material.Models;

public readonly record struct MaterialRef(string Id)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Id);

    public override string ToString() => Id ?? "";
}

public readonly record struct PositionRef(string Id)
{
    public override string ToString() => Id ?? "";
}

public abstract record MaterialLocation;

public sealed record PositionLocation(PositionRef Position) : MaterialLocation;

public sealed record ExternalLocation(string ExternalLocationId) : MaterialLocation;

public sealed record TransferLocation(PositionRef Source, PositionRef Destination) : MaterialLocation;

public sealed record UnknownLocation(string Reason) : MaterialLocation;

public enum OccupancyState { Normal, Unknown, Exception }

public sealed record PositionOccupancy(PositionRef Position, IReadOnlyList<MaterialRef> Materials, long Version, OccupancyState State);

public sealed record MaterialLocationRecord(MaterialRef Material, MaterialLocation Location);

public sealed record MaterialEvidence(string Module, string Source, DateTimeOffset OccurredAt, string Detail);

public sealed record LedgerResult(bool Succeeded, string ErrorCode, string Message);
