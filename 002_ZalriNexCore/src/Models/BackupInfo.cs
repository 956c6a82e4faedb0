/*
 * Describes one stored snapshot. Only DirectoryPath is required, the string fields default to
 * empty, and SizeBytes is the only property that can be set after creation.
 */
namespace ZalriNex.Core.Models;

/// <summary>One savegame snapshot kept by the backup service.</summary>
public sealed class BackupInfo
{
    public required string DirectoryPath { get; init; }
    public GameKind Game { get; init; }
    public string ProfileName { get; init; } = string.Empty;
    public string SaveName { get; init; } = string.Empty;
    public string TargetSavePath { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public long SizeBytes { get; set; }
}
