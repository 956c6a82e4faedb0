using System.Text.Json;
using System.Text.Json.Serialization;
using ZalriNex.Core.Models;

namespace ZalriNex.Core.Services;

/// <summary>Loads the client settings once and writes them back on Save.</summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path;

    /// <summary>A null path uses the shared settings file; a missing or unreadable file gives the defaults.</summary>
    public SettingsService(string? path = null)
    {
        _path = path ?? AppPaths.SettingsFile;
        try
        {
            Current = File.Exists(_path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings()
                : new AppSettings();
        }
        catch (JsonException)
        {
            Current = new AppSettings();
        }
    }

    public AppSettings Current { get; private set; }

    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
        Current = settings;
    }
}
