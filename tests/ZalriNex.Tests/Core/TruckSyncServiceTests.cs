/*
 * Tests the sync service that lists, extracts and injects trucks in a save slot and snapshots the
 * save folder before it writes. Slot builds a slot over a freshly written test savegame, and the
 * API client tests reuse it.
 */
using VtcFleetSync.Sii.Parsing;
using ZalriNex.Core.Models;
using ZalriNex.Core.Services;

namespace ZalriNex.Tests.Core;

public sealed class TruckSyncServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalrinex-sync-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Writes the test savegame into the directory and points the slot at it. The game, profile and
    /// slot names are fixed.
    /// </summary>
    internal static SaveSlot Slot(string directory) => new()
    {
        Game = GameKind.Ets2,
        ProfileName = "Driver",
        Name = "1",
        DirectoryPath = directory,
        SavegamePath = Savegames.Write(directory),
    };

    [Fact]
    public async Task ListExtractAndInject_SnapshotTheSaveFolderFirst()
    {
        var slot = Slot(Path.Combine(_root, "save", "1"));
        var original = File.ReadAllText(slot.SavegamePath);
        var sync = new TruckSyncService(new BackupService(Path.Combine(_root, "backups")));

        // Listing returns only owned trucks, so the unowned third vehicle in the savegame is left
        // out.
        var owned = await sync.ListOwnedVehiclesAsync(slot);
        var blueprint = await sync.ExtractAsync(slot, Savegames.PlayerTruck);
        var result = await sync.InjectAsync(slot, blueprint, Savegames.SecondTruck);

        Assert.Equal([Savegames.PlayerTruck, Savegames.SecondTruck], owned.Select(vehicle => vehicle.UnitId));
        // The backup holds the save as it was before injection, under a data subfolder of the
        // backup directory.
        Assert.Equal(original, File.ReadAllText(Path.Combine(result.Backup.DirectoryPath, "data", "game.sii")));
        // The sync layer makes its own folder backup, so the injection result carries no backup
        // path of its own.
        Assert.Equal((slot.DirectoryPath, Savegames.SecondTruck, null), (result.Backup.TargetSavePath, result.Injection.TargetVehicleId, result.Injection.BackupPath));
        var document = SiiParser.Parse(File.ReadAllText(slot.SavegamePath));
        // After injection, the second truck's first accessory is the chassis copied from the
        // player truck.
        var chassis = document.GetUnit(document.GetUnit(Savegames.SecondTruck)!.GetReference("accessories[0]")!)!;
        Assert.Equal("/def/vehicle/truck/volvo.fh16/chassis/4x2.sii", chassis.GetString("data_path"));
    }
}
