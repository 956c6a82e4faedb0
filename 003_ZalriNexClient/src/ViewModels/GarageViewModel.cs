/*
 * Drives the garage screen as a cascade: choosing a game rescans profiles through the discovery
 * service, choosing a profile fills the save list, choosing a save lists its owned trucks through
 * the sync service, and choosing a truck extracts its blueprint for the detail panel and the
 * suggested upload title. Each level's setter starts the next load unless _suppressSelection is
 * set. That flag lets the code fill a list and preselect its first item, then run one explicit
 * load. IsBusy gates the refresh and upload commands and replays a refresh asked for while busy,
 * and version counters let a late truck or detail read drop its result. Uploads extract the
 * selected truck and send it to the API client, while deep-link syncs inject a fetched blueprint
 * into the selected save.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using ZalriNex.Client.Services;
using ZalriNex.Core.Models;
using ZalriNex.Core.Services;

namespace ZalriNex.Client.ViewModels;

/// <summary>
/// The garage: game picker, profiles, savegames and owned trucks with the
/// details of the selected build.
/// </summary>
public sealed class GarageViewModel : ObservableObject
{
    /// <summary>
    /// The services are handed in by the caller and kept for the view model's lifetime; settings
    /// also persist the last chosen game and supply the web base URL for the editor link.
    /// </summary>
    private readonly SettingsService _settings;
    private readonly SavegameDiscoveryService _discovery;
    private readonly TruckSyncService _sync;
    private readonly ZalriNexApiClient _api;
    private readonly SessionStore _session;
    private readonly ActivityLog _log;

    /// <summary>
    /// While true, the profile and save setters only record the new value without starting a load,
    /// and the game setter neither saves settings nor rescans. The truck setter does not check this
    /// flag.
    /// </summary>
    private bool _suppressSelection;
    private GameOption _selectedGame = null!;
    private SaveProfile? _selectedProfile;
    private SaveSlot? _selectedSave;
    private TruckRow? _selectedTruck;
    private TruckDetails? _selectedTruckDetails;
    private bool _isBusy;
    /// <summary>
    /// Set when RefreshAsync is called during busy work; the IsBusy setter consumes it when busy
    /// turns false and starts one replacement refresh, however many requests arrived meanwhile.
    /// </summary>
    private bool _refreshPending;
    /// <summary>
    /// Both counters are bumped at the start of each load, and a load compares its captured number
    /// after awaiting, so only the most recent start applies its results; unchecked lets the
    /// increment wrap past int.MaxValue instead of throwing.
    /// </summary>
    private int _trucksVersion;
    private int _detailsVersion;
    private string _uploadTitle = "ZalriNex Build";
    /// <summary>
    /// True until the user edits UploadTitle; while it is true SetAutoUploadTitle may overwrite the
    /// title, and afterwards suggestions are ignored until Reset.
    /// </summary>
    private bool _uploadTitleIsAuto = true;
    private string _statusMessage = "Select a game and savegame to begin.";

    public GarageViewModel(
        SettingsService settings,
        SavegameDiscoveryService discovery,
        TruckSyncService sync,
        ZalriNexApiClient api,
        SessionStore session,
        ActivityLog log)
    {
        _settings = settings;
        _discovery = discovery;
        _sync = sync;
        _api = api;
        _session = session;
        _log = log;

        // One option per entry of GameKindExtensions.All, in that order.
        Games = new ObservableCollection<GameOption>(
            GameKindExtensions.All.Select(game => new GameOption { Game = game }));
        Profiles = new ObservableCollection<SaveProfile>();
        Saves = new ObservableCollection<SaveSlot>();
        Trucks = new ObservableCollection<TruckRow>();

        // The saved last game is restored by writing the field directly, bypassing the setter, so
        // construction neither writes settings nor starts a scan; InitializeAsync does the first
        // scan. An unknown saved game falls back to the first option.
        _selectedGame = Games.FirstOrDefault(option => option.Game == settings.Current.LastGame) ?? Games[0];

        // Command predicates are re-read only when RaiseCanExecuteChanged is called, which is why
        // the IsBusy, SelectedTruck, SelectedSave and UploadTitle paths raise it.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
        UploadCommand = new AsyncRelayCommand(UploadAsync, CanUpload);
        OpenSaveFolderCommand = new RelayCommand(OpenSaveFolder, () => SelectedSave != null);
    }

    public ObservableCollection<GameOption> Games { get; }
    public ObservableCollection<SaveProfile> Profiles { get; }
    public ObservableCollection<SaveSlot> Saves { get; }
    public ObservableCollection<TruckRow> Trucks { get; }

    public GameOption SelectedGame
    {
        get => _selectedGame;
        set
        {
            // SetProperty returns false for an unchanged value, so picking the same game again
            // neither writes settings nor rescans.
            if (!SetProperty(ref _selectedGame, value) || _suppressSelection)
            {
                return;
            }
            _settings.Current.LastGame = value.Game;
            try
            {
                // A failed settings write is only logged, and the game switch and rescan still go
                // ahead.
                _settings.Save(_settings.Current);
            }
            catch (Exception ex)
            {
                _log.Warning($"The last selected game could not be saved: {ErrorText.Describe(ex)}");
            }
            // Fire-and-forget; while the view is busy RefreshAsync is deferred until the busy work
            // ends, so a game switch during a scan or load still rescans.
            _ = RefreshAsync();
        }
    }

    public SaveProfile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // Loading saves for the new profile also selects its first save and loads that save's
            // trucks.
            if (SetProperty(ref _selectedProfile, value) && !_suppressSelection)
            {
                _ = LoadSavesAsync();
            }
        }
    }

    public SaveSlot? SelectedSave
    {
        get => _selectedSave;
        set
        {
            if (SetProperty(ref _selectedSave, value))
            {
                // Raised before the suppression check so the open-folder button also follows
                // programmatic selections.
                OpenSaveFolderCommand.RaiseCanExecuteChanged();
                if (!_suppressSelection)
                {
                    _ = LoadTrucksAsync();
                }
            }
        }
    }

    public TruckRow? SelectedTruck
    {
        get => _selectedTruck;
        set
        {
            if (!SetProperty(ref _selectedTruck, value))
            {
                return;
            }
            // Keep the build title in sync with the truck under the cursor until
            // the player renames it themselves.
            UploadCommand.RaiseCanExecuteChanged();
            // A null selection, as during clears, skips the title suggestion but still calls
            // LoadDetailsAsync, which bumps the details version so any detail read in flight drops
            // its result.
            if (value != null)
            {
                // This generic suggestion stays until the details read finishes and replaces it
                // with the model name.
                SetAutoUploadTitle($"{SelectedGame.Game.ShortName()} truck build");
            }
            _ = LoadDetailsAsync(value);
        }
    }

    public TruckDetails? SelectedTruckDetails
    {
        get => _selectedTruckDetails;
        private set
        {
            if (SetProperty(ref _selectedTruckDetails, value))
            {
                OnPropertyChanged(nameof(DetailsTitle));
            }
        }
    }

    /// <summary>
    /// The placeholder also shows when no truck is selected or the details read failed, since both
    /// leave details null.
    /// </summary>
    public string DetailsTitle => SelectedTruckDetails?.Model ?? "Reading build…";

    /// <summary>
    /// Not raised automatically; each path that changes Trucks raises HasTrucks itself.
    /// </summary>
    public bool HasTrucks => Trucks.Count > 0;

    public string UploadTitle
    {
        get => _uploadTitle;
        set
        {
            if (SetProperty(ref _uploadTitle, value))
            {
                // Any change through this setter, including a binding update from the text box,
                // stops automatic suggestions. SetAutoUploadTitle writes the field directly and so
                // keeps the flag set.
                _uploadTitleIsAuto = false;
                UploadCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                UploadCommand.RaiseCanExecuteChanged();
                // The pending flag is cleared before the replay because RefreshAsync sets IsBusy
                // again, and a still-set flag would make the replayed refresh replay itself when
                // it ends.
                if (!value && _refreshPending)
                {
                    _refreshPending = false;
                    _ = RefreshAsync();
                }
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand UploadCommand { get; }
    public RelayCommand OpenSaveFolderCommand { get; }

    /// <summary>
    /// The first scan after construction, since the constructor starts none.
    /// </summary>
    public Task InitializeAsync() => RefreshAsync();

    /// <summary>Clears the garage back to its starting state.</summary>
    public void Reset()
    {
        // Suppression keeps the null assignments below from starting loads. SelectedTruck = null
        // still runs LoadDetailsAsync(null), which only clears the details and invalidates reads
        // in flight.
        _suppressSelection = true;
        Profiles.Clear();
        Saves.Clear();
        Trucks.Clear();
        SelectedProfile = null;
        SelectedSave = null;
        SelectedTruck = null;
        SelectedTruckDetails = null;
        _suppressSelection = false;
        // Must be restored before the next call, otherwise SetAutoUploadTitle returns early and a
        // user-typed title would survive the reset.
        _uploadTitleIsAuto = true;
        SetAutoUploadTitle("ZalriNex Build");
        OnPropertyChanged(nameof(HasTrucks));
        StatusMessage = "Select a game and savegame to begin.";
    }

    public async Task RefreshAsync()
    {
        // Guards against overlapping scans from the command and from the game setter; a refresh
        // asked for meanwhile runs once IsBusy clears.
        if (IsBusy)
        {
            _refreshPending = true;
            return;
        }
        IsBusy = true;
        StatusMessage = "Scanning game profiles...";
        // Trucks and details are cleared before discovery is awaited, so rows from the previous
        // game don't stay visible during the scan.
        Trucks.Clear();
        OnPropertyChanged(nameof(HasTrucks));
        SelectedTruck = null;
        SelectedTruckDetails = null;

        try
        {
            IReadOnlyList<SaveProfile> profiles =
                await _discovery.DiscoverAsync(SelectedGame.Game).ConfigureAwait(true);

            // With suppression on, assigning SelectedProfile only records it. LoadSavesAsync is
            // awaited explicitly below so its errors and duration fall inside this try and busy
            // period.
            _suppressSelection = true;
            Profiles.Clear();
            foreach (SaveProfile profile in profiles)
            {
                Profiles.Add(profile);
            }
            // Prefers the first profile that has saves, else the first profile, else null for an
            // empty list; for example, profiles A (0 saves) and B (2 saves) select B.
            SelectedProfile = profiles.FirstOrDefault(profile => profile.Saves.Count > 0)
                ?? profiles.FirstOrDefault();
            _suppressSelection = false;

            if (SelectedProfile == null)
            {
                Saves.Clear();
                SelectedSave = null;
                StatusMessage = "No profiles found. Check the game path in Settings.";
                _log.Warning($"{SelectedGame.Game.ShortName()}: no profiles found.");
                return;
            }
            // LoadSavesAsync reaches LoadTrucksAsync, whose finally sets IsBusy false when its
            // read is current, so busy can clear inside this await before this method's finally
            // runs.
            await LoadSavesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Failures end as status text and a log entry and are not rethrown, so fire-and-forget
            // callers see no exception.
            string message = ErrorText.Describe(ex);
            StatusMessage = message;
            _log.Error($"Garage scan failed: {message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Injects a cloud blueprint into the selected savegame (deep link entry point).</summary>
    public async Task SyncFromCloudAsync(string blueprintId)
    {
        // Unlike the other entry points this one throws, so the deep-link caller learns of the
        // failure; the same text is logged first.
        if (SelectedSave == null)
        {
            _log.Error("Select a profile and savegame in Garage Sync before opening a sync link.");
            throw new InvalidOperationException("Select a profile and savegame in Garage Sync before opening a sync link.");
        }
        IsBusy = true;
        StatusMessage = "Fetching blueprint from the cloud...";
        try
        {
            var blueprint = await _api.GetBlueprintPayloadAsync(blueprintId).ConfigureAwait(true);
            // The vehicle hint passed to injection is the selected truck, else the listed player
            // truck, else null when no trucks are listed.
            string? lastVehicle = SelectedTruck?.UnitId
                ?? Trucks.FirstOrDefault(truck => truck.IsPlayerTruck)?.UnitId;
            StatusMessage = "Creating backup and injecting build...";
            SyncResult result = await _sync.InjectAsync(SelectedSave, blueprint, lastVehicle).ConfigureAwait(true);
            _log.Success($"Synced blueprint {blueprintId} into {SelectedSave.Name}; backup: {result.Backup.DirectoryPath}");
            StatusMessage = "Build loaded into the savegame.";

            // Reloads the truck list from the save after injection; LoadTrucksAsync's finally may
            // clear IsBusy before this method's finally does.
            await LoadTrucksAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            string message = ErrorText.Describe(ex);
            _log.Error($"Cloud sync failed: {message}");
            StatusMessage = message;
            // Rethrows after updating status and log so the caller sees the original failure.
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The title is measured after trimming, so "  ab " (2 characters) disables upload; UploadAsync
    /// checks the selection and title again before acting.
    /// </summary>
    private bool CanUpload() => !IsBusy && SelectedTruck != null && SelectedSave != null
        && UploadTitle.Trim().Length >= 3;

    private async Task UploadAsync()
    {
        if (SelectedSave == null || SelectedTruck == null)
        {
            return;
        }
        // A sign-in token is not part of CanUpload, so the button stays enabled and the missing
        // token is reported here instead.
        if (!_session.HasToken)
        {
            StatusMessage = "Sign in from Settings to upload builds.";
            _log.Warning("Upload blocked: no ZalriNex account linked.");
            return;
        }
        string title = UploadTitle.Trim();
        if (title.Length < 3)
        {
            StatusMessage = "The build title must be at least 3 characters.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Extracting truck build...";
        try
        {
            var blueprint = await _sync.ExtractAsync(SelectedSave, SelectedTruck.UnitId).ConfigureAwait(true);
            StatusMessage = "Uploading blueprint...";
            var result = await _api.UploadBlueprintAsync(blueprint, title, SelectedSave.Game).ConfigureAwait(true);
            // Trailing slashes are trimmed from the configured base and the id is percent-escaped,
            // so an id "a b" becomes "a%20b" after "/my-builds/".
            string editUrl = $"{_settings.Current.WebBaseUrl.TrimEnd('/')}/my-builds/{Uri.EscapeDataString(result.Id)}";
            _log.Success($"Uploaded '{result.Title}' as a private draft ({result.Id}) from {SelectedSave.Name}.");
            StatusMessage = $"Saved '{result.Title}' as a private draft. Finish it in the browser.";

            // Opening the browser has its own try, so a failure there still counts as a successful
            // upload and puts the URL in the status instead.
            try
            {
                Process.Start(new ProcessStartInfo(editUrl) { UseShellExecute = true });
                _log.Info($"Opened the web editor: {editUrl}");
            }
            catch (Exception openEx)
            {
                _log.Warning($"Could not open the web editor: {ErrorText.Describe(openEx)}");
                StatusMessage = $"Saved '{result.Title}' as a private draft. Open {editUrl} to finish it.";
            }
        }
        catch (Exception ex)
        {
            string message = ErrorText.Describe(ex);
            StatusMessage = message;
            _log.Error($"Upload failed: {message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSavesAsync()
    {
        // Everything below the profile is cleared before refilling, so a profile with no saves
        // leaves an empty save list and grid.
        Saves.Clear();
        SelectedSave = null;
        Trucks.Clear();
        OnPropertyChanged(nameof(HasTrucks));
        SelectedTruck = null;
        SelectedTruckDetails = null;
        if (SelectedProfile == null)
        {
            StatusMessage = "Select a profile.";
            return;
        }

        // Suppressed so that selecting the first save doesn't start LoadTrucksAsync; it is awaited
        // once at the end instead.
        _suppressSelection = true;
        foreach (SaveSlot save in SelectedProfile.Saves)
        {
            Saves.Add(save);
        }
        SelectedSave = Saves.FirstOrDefault();
        _suppressSelection = false;

        if (SelectedSave == null)
        {
            StatusMessage = "No savegames found for this profile.";
            return;
        }
        await LoadTrucksAsync().ConfigureAwait(true);
    }

    private async Task LoadTrucksAsync()
    {
        Trucks.Clear();
        OnPropertyChanged(nameof(HasTrucks));
        SelectedTruck = null;
        SelectedTruckDetails = null;
        if (SelectedSave == null)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Reading savegame...";
        // A read that finishes after a newer one started drops its rows and leaves the busy flag
        // to the newer read; one whose save was deselected meanwhile drops its rows as well.
        int version = unchecked(++_trucksVersion);
        // The captured save lets the post-await check notice a deselection that started no new
        // read, such as Reset clearing SelectedSave under suppression.
        SaveSlot save = SelectedSave;
        try
        {
            var candidates = await _sync.ListOwnedVehiclesAsync(save).ConfigureAwait(true);
            if (version != _trucksVersion || save != SelectedSave)
            {
                return;
            }
            foreach (var candidate in candidates)
            {
                // A missing accessory count becomes 0, which TruckRow shows as a dash.
                Trucks.Add(new TruckRow
                {
                    UnitId = candidate.UnitId,
                    AccessoryCount = candidate.AccessoryCount ?? 0,
                    Odometer = candidate.Odometer,
                    IsPlayerTruck = candidate.IsPlayerTruck
                });
            }
            OnPropertyChanged(nameof(HasTrucks));
            // Preselects the player truck, else the first row, and this starts the details read
            // for it.
            SelectedTruck = Trucks.FirstOrDefault(truck => truck.IsPlayerTruck) ?? Trucks.FirstOrDefault();
            // The plural "s" is added for any count other than 1, so 1 gives "truck" and 3 gives
            // "trucks".
            StatusMessage = Trucks.Count == 0
                ? "No owned trucks found in this savegame."
                : $"{Trucks.Count} owned truck{(Trucks.Count == 1 ? string.Empty : "s")} found in {SelectedSave.Name}.";
            _log.Info($"Loaded {Trucks.Count} owned trucks from {SelectedSave.ProfileName} / {SelectedSave.Name}.");
        }
        catch (Exception ex)
        {
            string message = ErrorText.Describe(ex);
            StatusMessage = message;
            _log.Error($"Could not read savegame: {message}");
        }
        finally
        {
            // Only the current read clears busy, so an older read finishing late cannot end the
            // busy state of a newer one.
            if (version == _trucksVersion)
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Fetches the selected truck's parts so the detail panel can show the
    /// player what their build looks like. Runs as a quick separate extraction
    /// and discards itself when the selection moves on meanwhile.
    /// </summary>
    private async Task LoadDetailsAsync(TruckRow? row)
    {
        // Incremented before the null check so that clearing the selection also invalidates any
        // detail read still in flight.
        int version = unchecked(++_detailsVersion);
        if (row == null || SelectedSave == null)
        {
            SelectedTruckDetails = null;
            return;
        }
        SaveSlot save = SelectedSave;
        try
        {
            var blueprint = await _sync.ExtractAsync(save, row.UnitId).ConfigureAwait(true);
            // The result is dropped when a newer details read has started or the selected truck's
            // id no longer matches the row that was read.
            if (version != _detailsVersion
                || !string.Equals(SelectedTruck?.UnitId, row.UnitId, StringComparison.Ordinal))
            {
                return;
            }
            TruckDetails details = TruckDetails.FromBlueprint(blueprint);
            SelectedTruckDetails = details;
            // The build title follows the selected truck automatically until the
            // player has typed a title of their own.
            SetAutoUploadTitle($"{details.Model} build");
        }
        catch (Exception ex)
        {
            // Only a current read clears the panel on failure; a stale failure is just logged.
            if (version == _detailsVersion)
            {
                SelectedTruckDetails = null;
            }
            _log.Warning($"Truck details could not be read: {ErrorText.Describe(ex)}");
        }
    }

    /// <summary>
    /// Suggests a build title for the selected truck until the player types one
    /// themselves.
    /// </summary>
    private void SetAutoUploadTitle(string value)
    {
        // Once the user has typed a title, suggestions are ignored.
        if (!_uploadTitleIsAuto)
        {
            return;
        }
        string title = value.Trim();
        // Suggestions are capped at 160 characters, so a 200-character model title keeps its first
        // 160.
        if (title.Length > 160)
        {
            title = title[..160];
        }
        // Writes the backing field under the UploadTitle name instead of going through the setter,
        // so the auto flag stays set.
        if (SetProperty(ref _uploadTitle, title, nameof(UploadTitle)))
        {
            UploadCommand.RaiseCanExecuteChanged();
        }
    }

    private void OpenSaveFolder()
    {
        if (SelectedSave == null)
        {
            return;
        }
        try
        {
            // The FileName initializer replaces the path given to the constructor, so the system
            // file explorer starts with the quoted folder path as its argument and paths with
            // spaces stay one argument.
            Process.Start(new ProcessStartInfo(SelectedSave.DirectoryPath)
            {
                FileName = "explorer.exe",
                Arguments = $"\"{SelectedSave.DirectoryPath}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // Failure is only logged; the command does not report it to the caller.
            _log.Error($"Could not open the savegame folder: {ErrorText.Describe(ex)}");
        }
    }
}

/// <summary>One game preset in the Game picker.</summary>
public sealed class GameOption
{
    public required GameKind Game { get; init; }
    /// <summary>
    /// Both labels come from the game kind's extension methods.
    /// </summary>
    public string Label => Game.DisplayName();
    public string ShortLabel => Game.ShortName();
}

/// <summary>One destination in the side rail.</summary>
public sealed class NavItem
{
    public required string Key { get; init; }
    public required string Code { get; init; }
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    /// <summary>The view model the Content host renders for this destination.</summary>
    public required object ViewModel { get; init; }
}

/// <summary>One truck display row for the grid.</summary>
public sealed class TruckRow
{
    public required string UnitId { get; init; }
    public int AccessoryCount { get; init; }
    public double? Odometer { get; init; }
    public bool IsPlayerTruck { get; init; }

    /// <summary>
    /// Ids longer than 22 characters keep only their last 22 behind an ellipsis, so a 30-character
    /// id shows "…" plus characters 8 through 29.
    /// </summary>
    public string ShortId => UnitId.Length > 22 ? $"…{UnitId[^22..]}" : UnitId;
    public string StatusLabel => IsPlayerTruck ? "PLAYER TRUCK" : "GARAGE";
    public string AccessoryLabel => AccessoryCount > 0 ? AccessoryCount.ToString() : "—";
    /// <summary>
    /// N0 rounds to whole kilometres with group separators in the current culture, so 12345.6 shows
    /// as "12,346 km" under English formatting.
    /// </summary>
    public string OdometerLabel => Odometer.HasValue ? $"{Odometer.Value:N0} km" : "—";
}
