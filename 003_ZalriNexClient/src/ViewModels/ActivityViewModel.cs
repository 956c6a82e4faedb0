/*
 * Exposes the activity log's own Entries collection rather than a copy, so the page shows entries
 * as they arrive.
 */
using System.Collections.ObjectModel;
using ZalriNex.Client.Services;

namespace ZalriNex.Client.ViewModels;

/// <summary>The activity page: the log's entries.</summary>
public sealed class ActivityViewModel : ObservableObject
{
    public ActivityViewModel(ActivityLog log)
    {
        Entries = log.Entries;
    }

    public ObservableCollection<ActivityEntry> Entries { get; }
}
