namespace VtcFleetSync.Sii.Savegame;

/// <summary>
/// A savegame read from disk by <see cref="SavegameFileReader"/>: its decoded text, the parsed
/// document and what is needed to write it back in the same form.
/// </summary>
internal sealed class LoadedSavegame
{
    public required string FullPath { get; init; }
    public required string Text { get; init; }
    public required bool HasUtf8Bom { get; init; }
    public required string Newline { get; init; }
    public required string Sha256 { get; init; }
    public required bool WasEncrypted { get; init; }
    public required bool WasBinary { get; init; }
    public required SiiDocument Document { get; init; }
}
