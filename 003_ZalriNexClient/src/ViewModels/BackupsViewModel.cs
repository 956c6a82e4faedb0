/*
 * Drives the backups page. ActivateAsync reloads the list from BackupService and clears the
 * selection. RestoreCommand is enabled only while a backup is selected; it asks for confirmation,
 * restores the backup and reloads the list. Failures go to StatusMessage and the activity log
 * instead of propagating.
 */
using System.Collections.ObjectModel;
using System.Windows;
using ZalriNex.Client.Services;
using ZalriNex.Core.Models;
using ZalriNex.Core.Services;

namespace ZalriNex.Client.ViewModels;

/// <summary>The backups page: every savegame snapshot on this machine, and restoring one.</summary>
public sealed class BackupsViewModel : ObservableObject
{
    private readonly BackupService _backups;
    private readonly ActivityLog _log;
    private BackupInfo? _selectedBackup;
    private string _statusMessage = string.Empty;

    public BackupsViewModel(BackupService backups, ActivityLog log)
    {
        _backups = backups;
        _log = log;
        RestoreCommand = new AsyncRelayCommand(RestoreAsync, () => SelectedBackup != null);
    }

    public ObservableCollection<BackupInfo> Backups { get; } = [];

    public BackupInfo? SelectedBackup
    {
        get => _selectedBackup;
        set
        {
            if (SetProperty(ref _selectedBackup, value))
            {
                RestoreCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public AsyncRelayCommand RestoreCommand { get; }

    public async Task ActivateAsync()
    {
        try
        {
            // The list is fetched before the collection is cleared, so a failing fetch leaves the
            // previous entries on screen.
            var backups = await _backups.ListAsync();
            Backups.Clear();
            foreach (var backup in backups)
            {
                Backups.Add(backup);
            }

            // Clearing the selection after a reload also disables the restore command, through the
            // SelectedBackup setter.
            SelectedBackup = null;
            StatusMessage = backups.Count == 0 ? "No backups yet." : $"{backups.Count} backup(s), newest first.";
        }
        catch (Exception ex)
        {
            StatusMessage = ErrorText.Describe(ex);
            _log.Error("Backups could not be listed: " + StatusMessage);
        }
    }

    private async Task RestoreAsync()
    {
        // The selection is captured once, so the dialog and the restore both use the same backup.
        if (SelectedBackup is not { } backup)
        {
            return;
        }

        var answer = MessageBox.Show(
            $"Restore {backup.ProfileName} / {backup.SaveName} from {backup.CreatedAt.LocalDateTime:g}?\n\nThe current save is backed up first.",
            "Restore backup",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // A non-null result is the backup taken of the replaced save; null is reported as a
            // plain restore.
            var previous = await _backups.RestoreAsync(backup);
            _log.Success($"Restored {backup.ProfileName} / {backup.SaveName} from {backup.DirectoryPath}.");
            // Reloading picks up that new backup but writes its own count message. The restore
            // message is therefore set afterwards so that it stays visible.
            await ActivateAsync();
            StatusMessage = previous is null
                ? "Backup restored."
                : "Backup restored. The replaced save was kept as a new backup.";
        }
        catch (Exception ex)
        {
            StatusMessage = ErrorText.Describe(ex);
            _log.Error("Restore failed: " + StatusMessage);
        }
    }
}
