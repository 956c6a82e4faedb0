namespace ZalriNex.Core.Models;

/// <summary>One game profile with its savegames, newest first.</summary>
public sealed class SaveProfile
{
    public required GameKind Game { get; init; }
    public required string Name { get; init; }
    public required string DirectoryPath { get; init; }
    public IReadOnlyList<SaveSlot> Saves { get; init; } = [];
}

/// <summary>One save folder of a profile and its game.sii.</summary>
public sealed class SaveSlot
{
    public required GameKind Game { get; init; }
    public required string ProfileName { get; init; }
    public required string Name { get; init; }
    public required string DirectoryPath { get; init; }
    public required string SavegamePath { get; init; }
}
