namespace VtcFleetSync.Sii;

/// <summary>
/// Stable machine-readable failure codes.
/// </summary>
public enum SiiErrorCode
{
    /// <summary>The file is not a text, binary, or encrypted SII container understood by this library.</summary>
    UnsupportedFormat = 0,

    /// <summary>The binary format is not supported by the current editor.</summary>
    EncryptedOrBinarySavegame,

    /// <summary>An encrypted container could not be decrypted.</summary>
    SavegameDecryptionFailed,

    /// <summary>The document could not be parsed.</summary>
    ParseError,

    /// <summary>No vehicle unit matched the request.</summary>
    VehicleNotFound,

    /// <summary>More than one vehicle unit matched a request that required a unique match.</summary>
    AmbiguousVehicle,

    /// <summary>The blueprint is structurally malformed.</summary>
    InvalidBlueprint,

    /// <summary>The blueprint schema version is unknown or unsupported.</summary>
    UnsupportedBlueprintVersion,

    /// <summary>A referenced unit is declared by the vehicle but absent from the blueprint.</summary>
    MissingUnit,

    /// <summary>The vehicle accessory count and indexed accessory declarations disagree.</summary>
    AccessoryCountMismatch,

    /// <summary>An operation would place two different units under one ID.</summary>
    UnitIdCollision,

    /// <summary>Another process owns the exclusive save-session lock for the target file or bundle.</summary>
    SavegameInUse,

    /// <summary>A compare-and-swap document write predates the opened save revision.</summary>
    SavegameChanged,

    /// <summary>The save-session filesystem target is read-only; the game save was left untouched.</summary>
    SavegameReadOnly,

    /// <summary>The required backup could not be created.</summary>
    BackupFailed,

    /// <summary>The new file could not be written or replaced.</summary>
    WriteFailed,

    /// <summary>The new semantic tree could not be re-read and validated after writing.</summary>
    ValidationFailed,

    /// <summary>The savegame file could not be read.</summary>
    ReadFailed
}
