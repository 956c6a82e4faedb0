/*
 * Checks that discovery scans a game's data folder for profiles in both profile folders, turns
 * hex-encoded folder names back into profile names, and lists each profile's saves newest first.
 * Each test works in its own temporary root, which Dispose deletes with everything under it. A
 * settings service over that root tells the discovery which folder to scan.
 */
using System.Text;
using ZalriNex.Core.Models;
using ZalriNex.Core.Services;

namespace ZalriNex.Tests.Core;

public sealed class SavegameDiscoveryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalrinex-discovery-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Encodes a name as uppercase hex of its UTF-8 bytes, the form profile folder names take here.
    /// A name with non-ASCII letters checks that decoding goes through UTF-8.
    /// </summary>
    private static string Hex(string name) => Convert.ToHexString(Encoding.UTF8.GetBytes(name));

    private static void Save(string profile, string slot, DateTime written)
    {
        var path = Savegames.Write(Path.Combine(profile, "save", slot));
        // Fixed write times make the expected newest-first order independent of how quickly the
        // files are written.
        File.SetLastWriteTimeUtc(path, written);
    }

    [Theory]
    [InlineData(GameKind.Ets2)]
    [InlineData(GameKind.Ats)]
    public async Task Discover_FindsDecodedProfilesAndTheirSavesNewestFirst(GameKind game)
    {
        var data = Path.Combine(_root, game.ShortName());
        var local = Path.Combine(data, "profiles", Hex("Jörg Driver"));
        var steam = Path.Combine(data, "steam_profiles", Hex("Steam Me"));
        Save(local, "1", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Save(local, "autosave", new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc));
        // A save folder without a game.sii is not counted as a save, so this profile ends with two
        // saves, not three.
        Directory.CreateDirectory(Path.Combine(local, "save", "empty"));
        Save(steam, "quicksave", new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));
        // A folder name that is not hex is still listed, under its raw name and with no saves.
        Directory.CreateDirectory(Path.Combine(data, "profiles", "not-hex"));
        var settings = new SettingsService(Path.Combine(_root, "settings.json"));
        // Only the path for the game under test is set, so the theory checks that discovery reads
        // the path belonging to that game kind.
        settings.Current.Ets2DataPath = game == GameKind.Ets2 ? data : null;
        settings.Current.AtsDataPath = game == GameKind.Ats ? data : null;

        var profiles = await new SavegameDiscoveryService(settings).DiscoverAsync(game);

        Assert.Equal(["Jörg Driver", "Steam Me", "not-hex"], profiles.Select(profile => profile.Name));
        Assert.All(profiles, profile => Assert.Equal(game, profile.Game));
        var saves = profiles[0].Saves;
        Assert.Equal(["autosave", "1"], saves.Select(save => save.Name));
        Assert.Equal(("Jörg Driver", Path.Combine(local, "save", "autosave", "game.sii")), (saves[0].ProfileName, saves[0].SavegamePath));
        Assert.Empty(profiles[2].Saves);
    }

    [Fact]
    public async Task Discover_AMissingFolderGivesNoProfiles()
    {
        var settings = new SettingsService(Path.Combine(_root, "settings.json"));
        settings.Current.Ets2DataPath = Path.Combine(_root, "missing");

        // A configured folder that does not exist yields an empty list, not an exception.
        Assert.Empty(await new SavegameDiscoveryService(settings).DiscoverAsync(GameKind.Ets2));
    }
}
