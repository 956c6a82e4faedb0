/*
 * Tracks whether a newer client has been published. Start launches one background loop that checks
 * the API's update manifest at once and then every six hours. Each check sets AvailableUpdate and
 * Status, and raises UpdateFound whenever a newer version is seen. InstallCommand is enabled only
 * while AvailableUpdate is set; it downloads the installer, starts it through the shell and shuts
 * the application down.
 */
using System.Diagnostics;
using System.Windows;
using ZalriNex.Client.ViewModels;
using ZalriNex.Core.Models;
using ZalriNex.Core.Services;

namespace ZalriNex.Client.Services;

/// <summary>
/// Checks the hosted update manifest at start and then periodically, and installs a newer
/// version on request.
/// </summary>
public sealed class UpdateState : ObservableObject
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    private readonly ZalriNexApiClient _api;
    private readonly ActivityLog _log;
    private bool _started;
    private UpdateManifest? _availableUpdate;
    private string _status = "Update check pending.";

    public UpdateState(ZalriNexApiClient api, ActivityLog log)
    {
        _api = api;
        _log = log;
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => AvailableUpdate != null);
    }

    /// <summary>Raised each time a check finds a version newer than this client.</summary>
    public event EventHandler<UpdateManifest>? UpdateFound;

    public UpdateManifest? AvailableUpdate
    {
        get => _availableUpdate;
        private set
        {
            // Notifies only on a real change, so IsUpdateAvailable and the install command's
            // enabled state refresh together with AvailableUpdate.
            if (SetProperty(ref _availableUpdate, value))
            {
                OnPropertyChanged(nameof(IsUpdateAvailable));
                InstallCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsUpdateAvailable => AvailableUpdate != null;

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public AsyncRelayCommand InstallCommand { get; }

    public void Start()
    {
        // The flag ensures repeated calls start only one loop. The loop's task is discarded, and
        // CheckAsync catches its own errors so the loop keeps going.
        if (_started)
        {
            return;
        }

        _started = true;
        _ = CheckPeriodicallyAsync();
    }

    private async Task CheckPeriodicallyAsync()
    {
        using var timer = new PeriodicTimer(CheckInterval);
        // The do-while form checks once immediately, before the first six-hour tick.
        do
        {
            await CheckAsync();
        }
        while (await timer.WaitForNextTickAsync());
    }

    private async Task CheckAsync()
    {
        try
        {
            var manifest = await _api.GetUpdateManifestAsync();
            if (manifest != null && Version.TryParse(manifest.Version, out var version) && version > AppVersion.Current)
            {
                AvailableUpdate = manifest;
                Status = $"ZalriNex {manifest.Version} is available.";
                UpdateFound?.Invoke(this, manifest);
            }
            else
            {
                AvailableUpdate = null;
                Status = $"ZalriNex {AppVersion.Display} is up to date.";
            }
        }
        catch (Exception ex)
        {
            // A failed check leaves AvailableUpdate unchanged, so an update found earlier stays
            // installable.
            Status = "The update check failed: " + ErrorText.Describe(ex);
            _log.Warning(Status);
        }
    }

    private async Task InstallAsync()
    {
        // The manifest is captured into a local, so a later change to AvailableUpdate during the
        // download does not alter this install.
        if (AvailableUpdate is not { } manifest)
        {
            return;
        }

        try
        {
            Status = $"Downloading ZalriNex {manifest.Version}...";
            var installer = await _api.DownloadUpdateAsync(manifest, AppPaths.UpdatesDirectory);
            _log.Info($"Starting the ZalriNex {manifest.Version} installer.");
            // UseShellExecute lets the shell open the downloaded file by its type. Shutdown
            // follows only if starting it did not throw.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Status = "The update could not be installed: " + ErrorText.Describe(ex);
            _log.Error(Status);
        }
    }
}
