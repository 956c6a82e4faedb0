/*
 * Copies a savegame directory into a uniquely named folder under a backup root, beside a
 * backup.json manifest that records the game, profile, save name, target path and UTC creation
 * time, and can copy such a folder back over its target. Every public operation runs on the thread
 * pool inside one lock, so create, list, restore and pruning never interleave within one instance.
 * Listing rebuilds entries only from folders whose manifest can be read, newest first. After each
 * create, entries beyond MaxBackups in that order are deleted. A restore first snapshots the
 * current target through the same create path, so the replaced state becomes a listable backup as
 * well.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalriNex.Core.Models;

namespace ZalriNex.Core.Services;

/// <summary>
/// Creates standalone snapshots of a savegame directory before Restore
/// overwrites it, so any past state can be brought back.
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// When no root is given, the shared Backups folder is used; the folder is created here so
    /// later enumeration finds it.
    /// </summary>
    public BackupService(string? root = null)
    {
        _root = root ?? AppPaths.BackupsDirectory;
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Count of newest backups Prune keeps: with 20, the 21st newest and every older one are
    /// deleted after a create, and pre-restore snapshots count toward the limit.
    /// </summary>
    public const int MaxBackups = 20;

    /// <summary>
    /// Enums are written as names and properties match case-insensitively, so a manifest reads back
    /// regardless of property casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _root;
    private readonly object _sync = new();

    public string RootPath => _root;

    public Task<BackupInfo> CreateAsync(
        GameKind game,
        string profileName,
        string saveName,
        string saveDirectory,
        CancellationToken cancellationToken = default) => Task.Run(() =>
        {
            // Cancellation is checked only before the lock is taken; once copying starts, it runs
            // to completion.
            cancellationToken.ThrowIfCancellationRequested();
            lock (_sync)
            {
                return CreateCore(game, profileName, saveName, saveDirectory);
            }
        }, cancellationToken);

    public Task<IReadOnlyList<BackupInfo>> ListAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            return ListCore();
        }
    }, cancellationToken);

    public Task<BackupInfo?> RestoreAsync(BackupInfo backup, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backup);
        return Task.Run<BackupInfo?>(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_sync)
            {
                return RestoreCore(backup);
            }
        }, cancellationToken);
    }

    private BackupInfo CreateCore(GameKind game, string profileName, string saveName, string saveDirectory)
    {
        if (!Directory.Exists(saveDirectory))
        {
            throw new DirectoryNotFoundException($"The savegame directory '{saveDirectory}' does not exist.");
        }

        // The stamp is local time to the second, so two creates for the same game, profile and
        // save within one second share a base name; the loop then gives the second one the suffix
        // -2, the third -3.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var baseName = string.Join("_", game.ShortName(), Sanitize(profileName), Sanitize(saveName), stamp);
        var directory = Path.Combine(_root, baseName);
        var counter = 1;
        while (Directory.Exists(directory))
        {
            counter++;
            directory = Path.Combine(_root, $"{baseName}-{counter}");
        }
        Directory.CreateDirectory(directory);

        var dataDirectory = Path.Combine(directory, "data");
        // A failure while copying or writing the manifest removes the partly written folder and
        // rethrows.
        try
        {
            CopyDirectory(saveDirectory, dataDirectory);
            var manifest = new BackupManifest
            {
                Game = game,
                ProfileName = profileName,
                SaveName = saveName,
                TargetSavePath = saveDirectory,
                CreatedAt = DateTimeOffset.UtcNow
            };
            // The manifest is written only after the data copy, so a folder left by an interrupted
            // copy has no backup.json and is skipped by ListCore.
            File.WriteAllText(Path.Combine(directory, "backup.json"), JsonSerializer.Serialize(manifest, JsonOptions));

            var backup = new BackupInfo
            {
                DirectoryPath = directory,
                Game = manifest.Game,
                ProfileName = manifest.ProfileName,
                SaveName = manifest.SaveName,
                TargetSavePath = manifest.TargetSavePath,
                CreatedAt = manifest.CreatedAt
            };

            // The size covers every file in the backup folder, including backup.json.
            backup.SizeBytes = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Sum(file => new FileInfo(file).Length);
            // Pruning sees the new backup, which stays as long as no 20 others carry later
            // CreatedAt values.
            Prune();
            return backup;
        }
        catch
        {
            TryDeleteDirectory(directory);
            throw;
        }
    }

    private IReadOnlyList<BackupInfo> ListCore()
    {
        var backups = new List<BackupInfo>();
        // An empty list is returned if the root was removed after construction.
        if (!Directory.Exists(_root))
        {
            return backups;
        }

        foreach (var directory in Directory.EnumerateDirectories(_root))
        {
            var manifest = Path.Combine(directory, "backup.json");
            // Folders without a manifest, such as incomplete or unrelated ones, are not treated as
            // backups.
            if (!File.Exists(manifest))
            {
                continue;
            }

            // A folder whose manifest cannot be read or parsed is skipped; other exception types
            // propagate to the caller.
            try
            {
                var loaded = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(manifest), JsonOptions);
                if (loaded is null)
                {
                    continue;
                }

                backups.Add(new BackupInfo
                {
                    DirectoryPath = directory,
                    Game = loaded.Game,
                    ProfileName = loaded.ProfileName,
                    SaveName = loaded.SaveName,
                    TargetSavePath = loaded.TargetSavePath,
                    CreatedAt = loaded.CreatedAt,
                    SizeBytes = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                        .Sum(file => new FileInfo(file).Length)
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }

        // Order comes from the manifest time, not from folder names.
        return backups.OrderByDescending(backup => backup.CreatedAt).ToList();
    }

    /// <summary>
    /// Returns the snapshot of the replaced savegame, or null when the target did not exist.
    /// </summary>
    private BackupInfo? RestoreCore(BackupInfo backup)
    {
        var dataDirectory = Path.Combine(backup.DirectoryPath, "data");
        if (!Directory.Exists(dataDirectory))
        {
            throw new DirectoryNotFoundException($"The backup data for '{backup.DirectoryPath}' is missing.");
        }

        // The data is copied out to staging before anything else, because the snapshot's Prune may
        // delete the very backup being restored when it is among the oldest.
        var staging = Path.Combine(Path.GetTempPath(), "ZalriNexRestore", Guid.NewGuid().ToString("N"));
        CopyDirectory(dataDirectory, staging);
        try
        {
            // Keep a snapshot of the savegame about to be overwritten, so the restore
            // itself is undoable instead of destroying whatever was there.
            BackupInfo? preRestore = null;
            if (Directory.Exists(backup.TargetSavePath))
            {
                preRestore = CreateCore(backup.Game, backup.ProfileName, backup.SaveName, backup.TargetSavePath);
                // Only the contents are removed; the target folder itself stays.
                ClearDirectory(backup.TargetSavePath);
            }

            // Covers the case where the target did not exist and no snapshot was made.
            Directory.CreateDirectory(backup.TargetSavePath);
            CopyDirectory(staging, backup.TargetSavePath);
            return preRestore;
        }
        finally
        {
            // Staging is removed after success or failure; a failed delete is ignored and can
            // leave the folder under the temp path.
            TryDeleteDirectory(staging);
        }
    }

    private void Prune()
    {
        // ListCore is newest first, so skipping MaxBackups leaves exactly the surplus older
        // entries.
        var oldBackups = ListCore().Skip(MaxBackups);
        foreach (var backup in oldBackups)
        {
            TryDeleteDirectory(backup.DirectoryPath);
        }
    }

    /// <summary>
    /// Empties a folder without deleting it: top-level files first, then each subfolder
    /// recursively.
    /// </summary>
    private static void ClearDirectory(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            File.Delete(file);
        }

        foreach (var subDirectory in Directory.EnumerateDirectories(directory))
        {
            Directory.Delete(subDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Merges into the destination: files at the same relative path are overwritten, other files
    /// there remain, and empty source subfolders are not reproduced because only files are
    /// enumerated.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(destination, relative);
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_', trims, and caps at 48 characters; "a/b"
    /// becomes "a_b", a blank value becomes "save", and a 60-character name keeps its first 48.
    /// </summary>
    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray()).Trim();
        if (safe.Length == 0)
        {
            return "save";
        }

        return safe.Length > 48 ? safe[..48] : safe;
    }

    /// <summary>
    /// A missing path is ignored and I/O or access errors are swallowed, so cleanup neither hides
    /// the exception being rethrown nor stops pruning.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Shape of backup.json; string properties absent from the file default to empty.
    /// </summary>
    private sealed class BackupManifest
    {
        public GameKind Game { get; init; }
        public string ProfileName { get; init; } = string.Empty;
        public string SaveName { get; init; } = string.Empty;
        public string TargetSavePath { get; init; } = string.Empty;
        public DateTimeOffset CreatedAt { get; init; }
    }
}
