/*
 * Tests the settings file and the session token store, each built over a path in a temporary root
 * that Dispose removes. Settings start from defaults when the file is absent or unreadable, and
 * they round-trip through Save. The session store keeps a trimmed token on disk until Clear
 * removes it.
 */
using ZalriNex.Core.Models;
using ZalriNex.Core.Services;

namespace ZalriNex.Tests.Core;

public sealed class SettingsAndSessionTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalrinex-settings-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Settings_DefaultWithoutAFile_AndReadBackAfterSave()
    {
        // The nested folder does not exist yet, so saving has to create it.
        var path = Path.Combine(_root, "nested", "settings.json");
        var service = new SettingsService(path);

        Assert.Equal((GameKind.Ets2, null, null, true, true, false),
            (service.Current.LastGame, service.Current.Ets2DataPath, service.Current.AtsDataPath,
             service.Current.StartMinimized, service.Current.LaunchOnWindowsLogin, service.Current.AllowInsecureTls));
        // Each game's default data path ends with that game's own folder name.
        Assert.EndsWith("Euro Truck Simulator 2", SavegameDiscoveryService.GetDefaultDataPath(GameKind.Ets2));
        Assert.EndsWith("American Truck Simulator", SavegameDiscoveryService.GetDefaultDataPath(GameKind.Ats));

        service.Current.LastGame = GameKind.Ats;
        service.Current.AtsDataPath = "/games/ats";
        service.Current.ApiBaseUrl = "http://localhost:1/api";
        service.Current.StartMinimized = false;
        service.Save(service.Current);

        // A fresh service over the same path reads the values back, which shows they reached disk
        // and did not only change memory.
        var reread = new SettingsService(path).Current;
        Assert.Equal((GameKind.Ats, "/games/ats", "http://localhost:1/api", false),
            (reread.LastGame, reread.AtsDataPath, reread.ApiBaseUrl, reread.StartMinimized));
    }

    [Fact]
    public void Settings_UnreadableFileGivesTheDefaults()
    {
        var path = Path.Combine(_root, "settings.json");
        // Malformed JSON falls back to the defaults instead of throwing.
        File.WriteAllText(path, "{ not json");

        Assert.Equal(new AppSettings().ApiBaseUrl, new SettingsService(path).Current.ApiBaseUrl);
    }

    [Fact]
    public void Session_KeepsTheTokenAcrossRunsUntilCleared()
    {
        var path = Path.Combine(_root, "session.dat");
        Assert.False(new SessionStore(path).HasToken);

        // Surrounding whitespace is trimmed before the token is stored.
        new SessionStore(path).Save(" abc123 ");
        var reopened = new SessionStore(path);
        Assert.Equal("abc123", reopened.Token);

        reopened.Clear();
        Assert.False(reopened.HasToken);
        // Clear also deletes the stored token, so a new store over the same path finds none.
        Assert.False(new SessionStore(path).HasToken);
    }
}
