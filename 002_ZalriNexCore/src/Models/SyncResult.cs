using VtcFleetSync.Sii.Savegame;

namespace ZalriNex.Core.Models;

/// <summary>A blueprint injected into a save: the snapshot taken first and the injection itself.</summary>
public sealed record SyncResult(BackupInfo Backup, VehicleInjectionResult Injection);
