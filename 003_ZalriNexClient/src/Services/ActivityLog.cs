/*
 * Keeps the client's activity log. Each entry is first appended as a timestamped line to the log
 * file under a lock, then added to the observable Entries collection on the UI dispatcher so that
 * bindings can see it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using ZalriNex.Core.Services;

namespace ZalriNex.Client.Services;

/// <summary>One line of the activity log.</summary>
public sealed record ActivityEntry(DateTime Time, ActivityLevel Level, string Message);

/// <summary>
/// The client's activity log: entries are added on the UI dispatcher, and each line is also
/// appended to the log file.
/// </summary>
public sealed class ActivityLog
{
    private readonly object _fileLock = new();

    public ObservableCollection<ActivityEntry> Entries { get; } = [];

    public void Info(string message) => Add(ActivityLevel.Info, message);

    public void Success(string message) => Add(ActivityLevel.Success, message);

    public void Warning(string message) => Add(ActivityLevel.Warning, message);

    public void Error(string message) => Add(ActivityLevel.Error, message);

    private void Add(ActivityLevel level, string message)
    {
        var entry = new ActivityEntry(DateTime.Now, level, message);
        // The lock keeps appends from several threads from interleaving. I/O and access errors are
        // swallowed, so a locked or unwritable log file never stops the entry from reaching
        // Entries.
        lock (_fileLock)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LogsDirectory);
                File.AppendAllText(AppPaths.LogFile, $"{entry.Time:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        var dispatcher = Application.Current?.Dispatcher;
        // With no application, as in tests, or when already on the UI thread, the entry is added
        // directly. Otherwise it is queued, so it can appear after an entry added later on the UI
        // thread.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            Entries.Add(entry);
        }
        else
        {
            dispatcher.InvokeAsync(() => Entries.Add(entry));
        }
    }
}
