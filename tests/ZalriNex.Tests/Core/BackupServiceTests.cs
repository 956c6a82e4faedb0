/*
 * Tests BackupService against a temporary folder that is deleted after each test. The tests cover
 * a backup round trip in which restoring keeps the replaced save as a second backup, pruning down
 * to MaxBackups, and missing folders raising DirectoryNotFoundException.
 */
using ZalriNex.Core.Models;
using ZalriNex.Core.Services;

namespace ZalriNex.Tests.Core;

public sealed class BackupServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalrinex-backups-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Every call writes into the same save folder, profiles/save/1 under the temporary root,
    /// creating it if needed.
    /// </summary>
    private string MakeSave(string text)
    {
        var save = Path.Combine(_root, "profiles", "save", "1");
        Directory.CreateDirectory(save);
        File.WriteAllText(Path.Combine(save, "game.sii"), text);
        return save;
    }

    [Fact]
    public async Task CreateListAndRestore_KeepTheReplacedStateAsANewBackup()
    {
        var service = new BackupService(Path.Combine(_root, "backups"));
        var save = MakeSave("original");

        var backup = await service.CreateAsync(GameKind.Ats, "Driver", "1", save);
        // Changing game.sii and adding extra.sii after the backup lets the test check both that
        // contents come back and that files absent from the backup are removed.
        File.WriteAllText(Path.Combine(save, "game.sii"), "changed");
        File.WriteAllText(Path.Combine(save, "extra.sii"), "new file");

        var listed = Assert.Single(await service.ListAsync());
        // One tuple comparison checks that the listed backup has the same folder, game and target
        // save as the one just created.
        Assert.Equal((backup.DirectoryPath, GameKind.Ats, save), (listed.DirectoryPath, listed.Game, listed.TargetSavePath));
        // For these arguments the folder name starts with the game code, profile and save name:
        // ATS_Driver_1_.
        Assert.StartsWith("ATS_Driver_1_", Path.GetFileName(backup.DirectoryPath));
        Assert.True(listed.SizeBytes > 0);

        var preRestore = await service.RestoreAsync(listed);

        Assert.Equal("original", File.ReadAllText(Path.Combine(save, "game.sii")));
        Assert.False(File.Exists(Path.Combine(save, "extra.sii")));
        Assert.NotNull(preRestore);
        // The pre-restore backup keeps the save's files under a data subfolder, here holding the
        // changed text.
        Assert.Equal("changed", File.ReadAllText(Path.Combine(preRestore.DirectoryPath, "data", "game.sii")));
        // Two backups are listed: the original one and the one taken before the restore.
        Assert.Equal(2, (await service.ListAsync()).Count);
    }

    [Fact]
    public async Task Create_PrunesTheOldestPastMaxBackups()
    {
        var service = new BackupService(Path.Combine(_root, "backups"));
        var save = MakeSave("x");
        var first = await service.CreateAsync(GameKind.Ets2, "Driver", "1", save);

        // The first backup plus MaxBackups more gives MaxBackups + 1, one over the limit, so
        // exactly the oldest must be removed from the list and from disk.
        for (var index = 0; index < BackupService.MaxBackups; index++)
        {
            await service.CreateAsync(GameKind.Ets2, "Driver", "1", save);
        }

        var listed = await service.ListAsync();
        Assert.Equal(BackupService.MaxBackups, listed.Count);
        Assert.DoesNotContain(listed, backup => backup.DirectoryPath == first.DirectoryPath);
        Assert.False(Directory.Exists(first.DirectoryPath));
    }

    [Fact]
    public async Task CreateAndRestore_FailWhenTheirFoldersAreMissing()
    {
        var service = new BackupService(Path.Combine(_root, "backups"));

        await Assert.ThrowsAsync<DirectoryNotFoundException>(
            () => service.CreateAsync(GameKind.Ets2, "Driver", "1", Path.Combine(_root, "missing")));
        // A BackupInfo with only DirectoryPath set is enough to reach the missing-folder error.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(
            () => service.RestoreAsync(new BackupInfo { DirectoryPath = Path.Combine(_root, "gone") }));
    }
}
