namespace ZalriNex.Core.Models;

/// <summary>
/// Names of the two supported games.
/// </summary>
public enum GameKind
{
    ETS2,
    ATS
}
