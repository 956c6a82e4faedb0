using VtcFleetSync.Sii.Blueprints;
using VtcFleetSync.Sii.Savegame;
using ZalriNex.Core.Models;

namespace ZalriNex.Core.Services;

/// <summary>Reads trucks from a save slot and injects blueprints into it, snapshotting the slot first.</summary>
public sealed class TruckSyncService
{
    private readonly BackupService _backups;

    public TruckSyncService(BackupService backups)
    {
        _backups = backups;
    }

    public async Task<IReadOnlyList<VehicleCandidate>> ListOwnedVehiclesAsync(SaveSlot save) =>
        (await Savegames(save.Game).ListVehiclesAsync(save.SavegamePath).ConfigureAwait(false))
            .Where(vehicle => vehicle.IsOwned)
            .ToList();

    public Task<VehicleBlueprint> ExtractAsync(SaveSlot save, string unitId) =>
        Savegames(save.Game).ExtractBlueprintAsync(save.SavegamePath, unitId);

    /// <summary>
    /// Snapshots the whole save folder through the backup service, then injects with the game's
    /// process check and without the library's own single-file backup.
    /// </summary>
    public async Task<SyncResult> InjectAsync(SaveSlot save, VehicleBlueprint blueprint, string? targetVehicleId)
    {
        var backup = await _backups.CreateAsync(save.Game, save.ProfileName, save.Name, save.DirectoryPath).ConfigureAwait(false);
        var injection = await Savegames(save.Game).InjectBlueprintAsync(save.SavegamePath, blueprint, new VehicleInjectionOptions
        {
            TargetVehicleId = targetVehicleId,
            CreateBackup = false,
        }).ConfigureAwait(false);
        return new SyncResult(backup, injection);
    }

    private static Ets2SavegameService Savegames(GameKind game) => new(new Ets2SavegameOptions
    {
        GameProcessNames = [game == GameKind.Ats ? "amtrucks" : "eurotrucks2"],
    });
}
