/*
 * Scans the data folder set in settings, or the game's default folder under Documents, for profile
 * folders and their save slots. The scan runs on a thread-pool task because it makes only
 * synchronous file-system calls. The newest game.sii write time orders the slots within each
 * profile and also orders the profile list.
 */
using System.Text;
using ZalriNex.Core.Models;

namespace ZalriNex.Core.Services;

/// <summary>Finds a game's profiles and their savegames in its documents folder.</summary>
public sealed class SavegameDiscoveryService
{
    private readonly SettingsService _settings;

    public SavegameDiscoveryService(SettingsService settings)
    {
        _settings = settings;
    }

    public static string GetDefaultDataPath(GameKind game) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        game == GameKind.Ats ? "American Truck Simulator" : "Euro Truck Simulator 2");

    /// <summary>
    /// Lists the profiles under profiles/ and steam_profiles/ of the set or default data folder,
    /// each with its save/&lt;slot&gt;/game.sii slots, newest first; profiles with the newest save
    /// come first. A missing folder gives no profiles.
    /// </summary>
    public Task<IReadOnlyList<SaveProfile>> DiscoverAsync(GameKind game) => Task.Run<IReadOnlyList<SaveProfile>>(() =>
    {
        // Settings are read on each call, so a changed data path applies to the next scan.
        var dataPath = (game == GameKind.Ats ? _settings.Current.AtsDataPath : _settings.Current.Ets2DataPath)
            ?? GetDefaultDataPath(game);
        var profiles = new List<(SaveProfile Profile, DateTime Newest)>();
        foreach (var root in new[] { "profiles", "steam_profiles" }.Select(folder => Path.Combine(dataPath, folder)))
        {
            // Either root may be absent, in which case it is skipped.
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                var name = DecodeProfileName(Path.GetFileName(directory));
                var saveRoot = Path.Combine(directory, "save");
                // Slot folders without a game.sii are dropped. The rest are sorted by that file's
                // UTC write time, newest first, so saves[0] is the newest.
                var saves = Directory.Exists(saveRoot)
                    ? Directory.EnumerateDirectories(saveRoot)
                        .Select(slot => (Slot: slot, File: new FileInfo(Path.Combine(slot, "game.sii"))))
                        .Where(slot => slot.File.Exists)
                        .OrderByDescending(slot => slot.File.LastWriteTimeUtc)
                        .ToList()
                    : [];
                // A profile with no saves gets DateTime.MinValue, which puts it after every
                // profile that has saves in the descending sort.
                profiles.Add((new SaveProfile
                {
                    Game = game,
                    Name = name,
                    DirectoryPath = directory,
                    Saves = saves.Select(slot => new SaveSlot
                    {
                        Game = game,
                        ProfileName = name,
                        Name = Path.GetFileName(slot.Slot),
                        DirectoryPath = slot.Slot,
                        SavegamePath = slot.File.FullName,
                    }).ToList(),
                }, saves.Count > 0 ? saves[0].File.LastWriteTimeUtc : DateTime.MinValue));
            }
        }

        return profiles.OrderByDescending(entry => entry.Newest).Select(entry => entry.Profile).ToList();
    });

    /// <summary>Profile folders are named by the profile name's UTF-8 bytes in hex.</summary>
    private static string DecodeProfileName(string folder)
    {
        try
        {
            // Odd-length names cannot be hex and are kept as they are. Invalid hex throws
            // FormatException, and bytes that are not valid UTF-8 throw a
            // DecoderFallbackException, which is an ArgumentException; both fall back to the raw
            // folder name.
            return folder.Length % 2 == 0
                ? new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(Convert.FromHexString(folder))
                : folder;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return folder;
        }
    }
}
