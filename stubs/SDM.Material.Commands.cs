// Stands in for the SDM host's ledger commands (SDM.Material.Commands), which can't be had here.
using System.Collections.Generic;
using SDM.Material.Models;

namespace SDM.Material.Commands;

public sealed record RegisterMaterialCommand(MaterialRef Material, MaterialLocation Location, MaterialEvidence Evidence);

public sealed record OccupancyChange(PositionRef Position, IReadOnlyList<MaterialRef> Materials, long ExpectedVersion);

public sealed record SyncOccupancyCommand(IReadOnlyList<OccupancyChange> Changes, MaterialEvidence Evidence);
