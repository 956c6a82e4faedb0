/*
 * Derives the client's per-user storage paths from one ZalriNex folder under local application
 * data, computing each path once when the class is first used.
 */
namespace ZalriNex.Core.Services;

public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalriNex");

    public static string SettingsFile { get; } = Path.Combine(Root, "settings.json");
    public static string SessionFile { get; } = Path.Combine(Root, "session.dat");
    public static string BackupsDirectory { get; } = Path.Combine(Root, "Backups");
    public static string UpdatesDirectory { get; } = Path.Combine(Root, "Updates");
    public static string LogsDirectory { get; } = Path.Combine(Root, "Logs");
    public static string LogFile { get; } = Path.Combine(LogsDirectory, "client.log");

    /// <summary>
    /// Creates the root and three subfolders; existing folders are left as they are, so repeated
    /// calls are harmless, and no file such as the log or settings file is created.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(BackupsDirectory);
        Directory.CreateDirectory(UpdatesDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
