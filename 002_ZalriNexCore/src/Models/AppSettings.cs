namespace ZalriNex.Core.Models;

/// <summary>The client's durable settings, stored as JSON by the settings service.</summary>
public sealed class AppSettings
{
    public GameKind LastGame { get; set; } = GameKind.Ets2;

    /// <summary>Null means the game's default documents folder.</summary>
    public string? Ets2DataPath { get; set; }

    /// <summary>Null means the game's default documents folder.</summary>
    public string? AtsDataPath { get; set; }

    public string ApiBaseUrl { get; set; } = "https://builds.example/api";
    public string WebBaseUrl { get; set; } = "https://builds.example";
    public bool AllowInsecureTls { get; set; }
    public bool StartMinimized { get; set; } = true;
    public bool LaunchOnWindowsLogin { get; set; } = true;
}
