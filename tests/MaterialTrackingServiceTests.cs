/*
 * xUnit tests drive MaterialTrackingService against the in-memory ledger, with positions A and B
 * defined. They check the service's results and the ledger's locations, occupancy and audit trail.
 * xUnit builds a fresh instance for each test, so every test starts on an empty ledger.
 * CompetingLedger wraps that ledger so that syncs meet a competing write, which tests the
 * service's re-read and its attempt limit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Industry.Eqp3C.Material;
using SDM.Material;
using SDM.Material.Abstractions;
using SDM.Material.Commands;
using SDM.Material.Models;
using Xunit;

namespace Plugin.Industry.Eqp3C.Tests;

public sealed class MaterialTrackingServiceTests
{
    private static readonly MaterialRef P1 = new("P1"), P2 = new("P2");
    /// <summary>
    /// Z is never defined, so every ledger lookup for it finds nothing.
    /// </summary>
    private static readonly PositionRef A = new("A"), B = new("B"), Unregistered = new("Z");

    private readonly InMemoryMaterialLedger _ledger = new();
    private readonly MaterialTrackingService _service;

    /// <summary>
    /// DefinePosition leaves A and B empty at version 1 in the Normal state, and the service is
    /// built with the ledger alone.
    /// </summary>
    public MaterialTrackingServiceTests()
    {
        _ledger.DefinePosition(A);
        _ledger.DefinePosition(B);
        _service = new MaterialTrackingService(_ledger);
    }

    /// <summary>
    /// Null when the ledger no longer tracks the material, as after an unload or a clear.
    /// </summary>
    private async Task<MaterialLocation?> LocationOf(MaterialRef material) =>
        (await _ledger.GetLocationAsync(material, default))?.Location;

    [Fact]
    public async Task Load_registers_the_part_at_the_position_with_its_evidence()
    {
        Assert.True((await _service.LoadAsync(P1, A, "Loader")).Succeeded);

        Assert.Equal(new PositionLocation(A), await LocationOf(P1));
        var evidence = Assert.Single(_ledger.Audit);
        // A load writes exactly one evidence record: module 3C.Tracking, the given source, and 上料
        // joined to the part id.
        Assert.Equal(("3C.Tracking", "Loader", "上料:P1"), (evidence.Module, evidence.Source, evidence.Detail));
    }

    [Fact]
    public async Task Move_takes_the_part_from_the_source_to_the_target()
    {
        await _service.LoadAsync(P1, A);

        Assert.True((await _service.MoveAsync(P1, A, B)).Succeeded);

        Assert.Equal(new PositionLocation(B), await LocationOf(P1));
        // The move empties the source's occupancy as well as changing the part's location.
        Assert.Empty((await _ledger.GetOccupancyAsync(A, default))!.Materials);
    }

    [Fact]
    public async Task Unload_takes_the_part_off_the_ledger()
    {
        await _service.LoadAsync(P1, A);

        Assert.True((await _service.UnloadAsync(P1, A)).Succeeded);

        Assert.Null(await LocationOf(P1));
        Assert.Empty((await _ledger.GetOccupancyAsync(A, default))!.Materials);
    }

    [Fact]
    public async Task Clear_empties_the_position_and_records_the_clear()
    {
        await _service.LoadAsync(P1, A);
        await _service.LoadAsync(P2, A);

        Assert.True((await _service.ClearAsync(A, "Operator")).Succeeded);

        Assert.Empty((await _ledger.GetOccupancyAsync(A, default))!.Materials);
        // Clearing drops each cleared part from the location map, checked here for P2, and the
        // last audit entry holds the given source and the detail 清位.
        Assert.Null(await LocationOf(P2));
        Assert.Equal(("Operator", "清位"), (_ledger.Audit[^1].Source, _ledger.Audit[^1].Detail));
    }

    [Fact]
    public async Task GetAt_lists_the_parts_at_a_registered_position()
    {
        await _service.LoadAsync(P1, A);
        await _service.LoadAsync(P2, A);

        // Parts come back in load order, and a defined but empty position gives an empty list
        // rather than null.
        Assert.Equal(new[] { P1, P2 }, await _service.GetAtAsync(A));
        Assert.Empty((await _service.GetAtAsync(B))!);
    }

    [Fact]
    public async Task Locate_reports_the_position_of_a_loaded_part()
    {
        await _service.LoadAsync(P1, A);

        // A position location is reported by the position's id and counts as known.
        Assert.Equal(new TrackedLocation("A", true), await _service.LocateAsync(P1));
    }

    [Fact]
    public async Task Gate_passes_a_part_at_a_normal_source_into_a_normal_target()
    {
        await _service.LoadAsync(P1, A);

        Assert.True((await _service.GateMoveAsync(P1, A, B)).Allowed);
    }

    [Fact]
    public async Task Empty_references_and_a_move_onto_its_own_position_are_invalid()
    {
        // default(MaterialRef) has a null Id, which IsEmpty counts as empty.
        Assert.Equal("MAT.REFERENCE.INVALID", (await _service.LoadAsync(default, A)).ErrorCode);
        Assert.Equal("MAT.REFERENCE.INVALID", (await _service.MoveAsync(default, A, B)).ErrorCode);
        Assert.Equal("MAT.REFERENCE.INVALID", (await _service.UnloadAsync(default, A)).ErrorCode);
        // A move whose source and target are the same position is refused with the same code.
        Assert.Equal("MAT.REFERENCE.INVALID", (await _service.MoveAsync(P1, A, A)).ErrorCode);
        // None of these refusals reaches the ledger, so no evidence is recorded.
        Assert.Empty(_ledger.Audit);
    }

    [Fact]
    public async Task Unregistered_positions_missing_parts_and_ledger_rejections_are_reported()
    {
        // Move, unload and clear that name a position the ledger lacks give NOT_FOUND, while GetAt
        // gives null instead of an error.
        Assert.Equal("MAT.REFERENCE.NOT_FOUND", (await _service.MoveAsync(P1, A, Unregistered)).ErrorCode);
        Assert.Equal("MAT.REFERENCE.NOT_FOUND", (await _service.UnloadAsync(P1, Unregistered)).ErrorCode);
        Assert.Equal("MAT.REFERENCE.NOT_FOUND", (await _service.ClearAsync(Unregistered)).ErrorCode);
        Assert.Null(await _service.GetAtAsync(Unregistered));
        // P1 was never loaded, so moving it is reported as a location conflict, not as NOT_FOUND.
        Assert.Equal("MAT.LOCATION.CONFLICT", (await _service.MoveAsync(P1, A, B)).ErrorCode);

        await _service.LoadAsync(P1, A);
        // The ledger refuses to register a part it already tracks, and the service passes that
        // code and the failure through.
        var again = await _service.LoadAsync(P1, B);
        Assert.Equal(("MAT.LOCATION.CONFLICT", false), (again.ErrorCode, again.Succeeded));
    }

    [Fact]
    public async Task Repeated_move_repeated_unload_and_clearing_an_empty_position_write_nothing()
    {
        await _service.LoadAsync(P1, A);
        await _service.MoveAsync(P1, A, B);
        // P1 is already at B, so the repeated move succeeds without a record. The second unload
        // and the clear of the empty A do the same.
        Assert.True((await _service.MoveAsync(P1, A, B)).Succeeded);
        await _service.UnloadAsync(P1, B);
        Assert.True((await _service.UnloadAsync(P1, B)).Succeeded);
        Assert.True((await _service.ClearAsync(A)).Succeeded);

        // The three records are the load, the first move and the first unload.
        Assert.Equal(3, _ledger.Audit.Count);
    }

    /// <summary>
    /// With one competing write, the first sync finds B at version 2 where it expects 1 and is
    /// refused. The second sync succeeds, so Syncs is 2. With int.MaxValue every sync is refused,
    /// and the service stops after three with VERSION_CONFLICT. The ledger checks every version
    /// before it writes, so P1 stays at A.
    /// </summary>
    [Theory]
    [InlineData(1, "", 2)]
    [InlineData(int.MaxValue, "MAT.LOCATION.VERSION_CONFLICT", 3)]
    public async Task Move_reads_again_after_a_competing_write_and_gives_up_after_three_attempts(int competingWrites, string errorCode, int syncs)
    {
        // The load does not sync, so Syncs counts only the move's attempts.
        var ledger = new CompetingLedger(_ledger, competingWrites);
        var service = new MaterialTrackingService(ledger);
        await service.LoadAsync(P1, A);

        Assert.Equal(errorCode, (await service.MoveAsync(P1, A, B)).ErrorCode);

        Assert.Equal(syncs, ledger.Syncs);
        // On success P1 ends at B, and after giving up it is left at A.
        Assert.Equal(new PositionLocation(errorCode == "" ? B : A), await LocationOf(P1));
    }

    [Fact]
    public async Task Locate_knows_position_external_and_transfer_locations_but_not_an_unknown_one()
    {
        // Registers the part straight in the ledger, bypassing LoadAsync, so that any
        // MaterialLocation kind can be set up.
        async Task<TrackedLocation?> Locate(string id, MaterialLocation location)
        {
            var material = new MaterialRef(id);
            await _ledger.RegisterMaterialAsync(new RegisterMaterialCommand(material, location, new MaterialEvidence("Test", id, DateTimeOffset.UtcNow, "")), default);
            return await _service.LocateAsync(material);
        }

        // External and transfer locations count as known, and an unknown location is reported by
        // its reason with IsKnown false.
        Assert.Equal(new TrackedLocation("External:Rack", true), await Locate("E", new ExternalLocation("Rack")));
        Assert.Equal(new TrackedLocation("A → B", true), await Locate("T", new TransferLocation(A, B)));
        Assert.Equal(new TrackedLocation("掉料", false), await Locate("U", new UnknownLocation("掉料")));
        // P2 was never registered, so Locate gives null.
        Assert.Null(await _service.LocateAsync(P2));
    }

    [Fact]
    public async Task Gate_denies_unregistered_unknown_or_exception_positions_and_a_source_without_the_part()
    {
        await _service.LoadAsync(P1, A);
        // A target the ledger does not define is denied.
        Assert.False((await _service.GateMoveAsync(P1, A, Unregistered)).Allowed);

        // DefinePosition on a defined position changes only its state, so P1 stays at A with the
        // same version.
        _ledger.DefinePosition(A, OccupancyState.Unknown);
        Assert.Equal("来源位置状态未知或异常，需人工核对。", (await _service.GateMoveAsync(P1, A, B)).Reason);

        // With A back to Normal, the refusal moves to the target's state.
        _ledger.DefinePosition(A);
        _ledger.DefinePosition(B, OccupancyState.Exception);
        Assert.Equal("目标位置状态未知或异常，需人工核对。", (await _service.GateMoveAsync(P1, A, B)).Reason);

        // The move still succeeds with B marked Exception. With P1 now at B, the gate reports the
        // empty source ahead of B's state.
        await _service.MoveAsync(P1, A, B);
        var gate = await _service.GateMoveAsync(P1, A, B);
        Assert.Equal((false, "来源位置无物料 P1。"), (gate.Allowed, gate.Reason));
    }

    /// <summary>Forwards to the ledger, loading another part onto the target before each of the first syncs.</summary>
    private sealed class CompetingLedger(InMemoryMaterialLedger inner, int competingWrites) : IMaterialLedger
    {
        /// <summary>
        /// Counts every sync call, refused or accepted.
        /// </summary>
        public int Syncs { get; private set; }

        public Task<LedgerResult> RegisterMaterialAsync(RegisterMaterialCommand command, CancellationToken cancellationToken) =>
            inner.RegisterMaterialAsync(command, cancellationToken);

        public async Task<LedgerResult> SyncOccupancyAsync(SyncOccupancyCommand command, CancellationToken cancellationToken)
        {
            // The postfix increment compares the old count, so each of the first competingWrites
            // calls registers a part (Other1, Other2 and so on) at the position of the command's
            // last change. That raises the position's version before the real sync checks it.
            if (Syncs++ < competingWrites)
            {
                var other = new MaterialRef($"Other{Syncs}");
                // The registration reuses the command's evidence, so it also lands in the ledger's
                // audit.
                await inner.RegisterMaterialAsync(new RegisterMaterialCommand(other, new PositionLocation(command.Changes[^1].Position), command.Evidence), cancellationToken);
            }
            return await inner.SyncOccupancyAsync(command, cancellationToken);
        }

        public Task<PositionOccupancy?> GetOccupancyAsync(PositionRef position, CancellationToken cancellationToken) =>
            inner.GetOccupancyAsync(position, cancellationToken);

        public Task<MaterialLocationRecord?> GetLocationAsync(MaterialRef material, CancellationToken cancellationToken) =>
            inner.GetLocationAsync(material, cancellationToken);
    }
}
