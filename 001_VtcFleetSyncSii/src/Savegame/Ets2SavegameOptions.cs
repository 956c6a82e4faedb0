namespace VtcFleetSync.Sii.Savegame;

/// <summary>Configures client-side Euro Truck Simulator 2 savegame operations.</summary>
public sealed class Ets2SavegameOptions
{
    /// <summary>Gets backup directory; defaults to localized <c>Documents/vtcplugin_backups</c>.</summary>
    public string? BackupDirectory { get; init; }

    /// <summary>Gets maximum accepted compressed and decoded sizes. The default is 512 MiB.</summary>
    public long MaxSavegameSizeBytes { get; init; } = 512L * 1024L * 1024L;

    /// <summary>Gets a value indicating whether known game process names are checked before save work.</summary>
    public bool CheckGameProcess { get; init; } = true;

    /// <summary>Gets process names compared without extension and case-insensitively.</summary>
    public IReadOnlyList<string> GameProcessNames { get; init; } = ["eurotrucks2"];
}
