// Stands in for the SDM host's ledger contract (SDM.Material.Abstractions), which can't be had here.
using System.Threading;
using System.Threading.Tasks;
using SDM.Material.Commands;
using SDM.Material.Models;

namespace SDM.Material.Abstractions;

public interface IMaterialLedger
{
    Task<LedgerResult> RegisterMaterialAsync(RegisterMaterialCommand command, CancellationToken cancellationToken);

    Task<LedgerResult> SyncOccupancyAsync(SyncOccupancyCommand command, CancellationToken cancellationToken);

    /// <summary>null: the position is not registered.</summary>
    Task<PositionOccupancy?> GetOccupancyAsync(PositionRef position, CancellationToken cancellationToken);

    /// <summary>null: the material is not tracked.</summary>
    Task<MaterialLocationRecord?> GetLocationAsync(MaterialRef material, CancellationToken cancellationToken);
}
