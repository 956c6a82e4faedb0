/*
 * Init-only data types used around savegame vehicle operations: options for injecting a vehicle,
 * the result of an injection, a vehicle found in a save, and a read-only summary of a save. They
 * hold no logic. Their properties are set once through object initializers, and required members
 * must be given when the object is created.
 */
using VtcFleetSync.Sii.Blueprints;

namespace VtcFleetSync.Sii.Savegame;

/// <summary>
/// Options for replacing or adding the player's owned VTC vehicle graph in a savegame.
/// </summary>
public sealed class VehicleInjectionOptions
{
    public string? TargetVehicleId { get; init; }
    /// <summary>
    /// Most switches here default to true, so callers opt out of them. ForceRemapAllUnitIds and
    /// DryRun default to false.
    /// </summary>
    public bool CreateIfMissing { get; init; } = true;
    public bool ForceRemapAllUnitIds { get; init; }
    public bool RemapCollidingUnitIds { get; init; } = true;
    public bool ReuseExistingDependencyIds { get; init; } = true;
    public bool PreserveVehicleState { get; init; } = true;
    /// <summary>
    /// Empty by default, so unless the caller sets it, no attribute names are listed.
    /// </summary>
    public IReadOnlyCollection<string> PreserveAttributes { get; init; } = [];
    public bool CreateBackup { get; init; } = true;
    public string? BackupDirectory { get; init; }
    public bool DryRun { get; init; }
    public bool CheckGameProcess { get; init; } = true;
}

/// <summary>
/// The result of an injection operation.
/// </summary>
public sealed class VehicleInjectionResult
{
    /// <summary>
    /// Both required members must be set in the initializer; the other members fall back to their
    /// defaults.
    /// </summary>
    public required string SavegamePath { get; init; }
    public required string TargetVehicleId { get; init; }
    public bool CreatedNewVehicle { get; init; }
    public bool DryRun { get; init; }
    public bool SourceWasEncrypted { get; init; }
    public bool SourceWasBinary { get; init; }
    public string? BackupPath { get; init; }
    public string? ResultingSha256 { get; init; }
    public int UnitsReplaced { get; init; }
    public int UnitsInserted { get; init; }
    /// <summary>
    /// The default map is empty and compares keys ordinally, which is case-sensitive. A caller may
    /// supply a dictionary that uses a different comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> UnitIdMap { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// An existing vehicle found in a savegame.
/// </summary>
public sealed class VehicleCandidate
{
    public required string UnitId { get; init; }
    public bool IsOwned { get; init; }
    public bool IsPlayerTruck { get; init; }
    public int? AccessoryCount { get; init; }
    public double? Odometer { get; init; }
    public string? PaintJobDataPath { get; init; }
}

/// <summary>
/// Inspection data for a savegame, without modification.
/// </summary>
public sealed class SavegameSummary
{
    public required string FullPath { get; init; }
    public required string Sha256 { get; init; }
    public bool WasEncrypted { get; init; }
    /// <summary>
    /// Required, like FullPath and Sha256, so every summary must state it.
    /// </summary>
    public required string Newline { get; init; }
    public bool HasUtf8Bom { get; init; }
    public int UnitCount { get; init; }
    public int VehicleCount { get; init; }
    public int OwnedVehicleCount { get; init; }
    public string? PlayerTruckId { get; init; }
    /// <summary>
    /// The default is an empty, ordinal, case-sensitive map from unit type to count.
    /// </summary>
    public IReadOnlyDictionary<string, int> UnitTypeCounts { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);
}
