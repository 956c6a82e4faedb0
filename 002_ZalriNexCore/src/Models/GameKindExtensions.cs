/*
 * Gives each game its short and long labels. Any value other than Ats, not only Ets2, gets the
 * Euro Truck Simulator 2 labels.
 */
namespace ZalriNex.Core.Models;

/// <summary>Labels for the supported games, in picker order.</summary>
public static class GameKindExtensions
{
    public static IReadOnlyList<GameKind> All { get; } = [GameKind.Ets2, GameKind.Ats];

    public static string ShortName(this GameKind game) => game == GameKind.Ats ? "ATS" : "ETS2";

    public static string DisplayName(this GameKind game) =>
        game == GameKind.Ats ? "American Truck Simulator" : "Euro Truck Simulator 2";
}
