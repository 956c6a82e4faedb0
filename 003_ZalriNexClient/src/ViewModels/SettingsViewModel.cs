/*
 * Edits a working copy of the client settings and writes it back on Save: game data paths, API and
 * web base URLs, the TLS switch, start-minimized and start-at-login. Each editable setter marks
 * the form dirty unless LoadFromSettings is copying values in, and SaveCommand is enabled only
 * while the form is dirty. Save validates both URLs and normalizes paths and trailing slashes,
 * then persists. After that it applies startup and protocol registration, raises PathsChanged and
 * refreshes the account. RefreshAsync reloads from stored settings and the registry, discarding
 * unsaved edits. Registry and folder-opening failures are caught and reported through
 * StatusMessage, ProtocolStatus or the activity log.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

using Microsoft.Win32;

using ZalriNex.Client.Services;
using ZalriNex.Core.Models;
using ZalriNex.Core.Services;

namespace ZalriNex.Client.ViewModels;

/// <summary>Edits the durable client settings plus Windows integration state.</summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly ActivityLog _log;
    /// <summary>
    /// True only while LoadFromSettings runs, so values copied in from storage are not treated as
    /// user edits.
    /// </summary>
    private bool _suppressDirty;
    private bool _isDirty;
    private bool _allowInsecureTls;
    private string _statusMessage = string.Empty;
    private string _protocolStatus = string.Empty;
    private string _ets2Path = string.Empty;
    private string _atsPath = string.Empty;
    private string _apiBaseUrl = string.Empty;
    private string _webBaseUrl = string.Empty;
    /// <summary>
    /// Both switches start true, but the constructor's LoadFromSettings call replaces them with the
    /// stored values before the view reads them.
    /// </summary>
    private bool _startMinimized = true;
    private bool _launchOnWindowsLogin = true;

    /// <summary>Raised after the paths are persisted so the garage can rescan profiles.</summary>
    public event EventHandler? PathsChanged;

    public SettingsViewModel(SettingsService settings, AccountState account, ActivityLog log, UpdateState update)
    {
        _settings = settings;
        _log = log;
        Account = account;
        Update = update;

        BrowseEts2Command = new RelayCommand(() => Browse(GameKind.Ets2));
        BrowseAtsCommand = new RelayCommand(() => Browse(GameKind.Ats));
        // An empty path means "use the default folder". On save, NormalizePath stores it as null,
        // and the view can show Ets2DefaultPath instead.
        UseDefaultEts2Command = new RelayCommand(() => Ets2Path = string.Empty);
        UseDefaultAtsCommand = new RelayCommand(() => AtsPath = string.Empty);
        // Enabled only while IsDirty is true. The IsDirty setter re-queries the command each time
        // the flag actually flips.
        SaveCommand = new RelayCommand(Save, () => IsDirty);
        ReRegisterProtocolCommand = new RelayCommand(RegisterProtocol);
        // Unlike the shell's sign-out command, this one asks for confirmation first (see SignOut).
        SignOutCommand = new RelayCommand(SignOut, () => Account.IsAuthenticated);
        OpenBackupsCommand = new RelayCommand(() => OpenFolder(AppPaths.BackupsDirectory));
        OpenLogsCommand = new RelayCommand(() => OpenFolder(AppPaths.LogsDirectory));
        OpenDataFolderCommand = new RelayCommand(() => OpenFolder(AppPaths.Root));

        Account.Changed += (_, _) => SignOutCommand.RaiseCanExecuteChanged();
        Account.PropertyChanged += (_, _) => SignOutCommand.RaiseCanExecuteChanged();

        // Both the settings load and the protocol status run in the constructor, so every bound
        // property has a value before the view first reads it.
        LoadFromSettings();
        UpdateProtocolStatus();
    }

    public AccountState Account { get; }

    public UpdateState Update { get; }

    public string Ets2Path
    {
        get => _ets2Path;
        set
        {
            // SetProperty reports a change only when the value really differs, so typing back an
            // identical path does not mark the form dirty.
            if (SetProperty(ref _ets2Path, value))
            {
                MarkDirty();
            }
        }
    }

    public string AtsPath
    {
        get => _atsPath;
        set
        {
            if (SetProperty(ref _atsPath, value))
            {
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Computed on every read and never cached, so it reflects the service's current answer.
    /// </summary>
    public string Ets2DefaultPath => SavegameDiscoveryService.GetDefaultDataPath(GameKind.Ets2);

    public string AtsDefaultPath => SavegameDiscoveryService.GetDefaultDataPath(GameKind.Ats);

    public string ApiBaseUrl
    {
        get => _apiBaseUrl;
        set
        {
            if (SetProperty(ref _apiBaseUrl, value))
            {
                MarkDirty();
            }
        }
    }

    public string WebBaseUrl
    {
        get => _webBaseUrl;
        set
        {
            if (SetProperty(ref _webBaseUrl, value))
            {
                MarkDirty();
            }
        }
    }

    public bool AllowInsecureTls
    {
        get => _allowInsecureTls;
        set
        {
            if (SetProperty(ref _allowInsecureTls, value))
            {
                MarkDirty();
            }
        }
    }

    public bool StartMinimized
    {
        get => _startMinimized;
        set
        {
            if (SetProperty(ref _startMinimized, value))
            {
                MarkDirty();
            }
        }
    }

    public bool LaunchOnWindowsLogin
    {
        get => _launchOnWindowsLogin;
        set
        {
            if (SetProperty(ref _launchOnWindowsLogin, value))
            {
                MarkDirty();
            }
        }
    }

    public bool IsDirty
    {
        get => _isDirty;
        private set
        {
            if (SetProperty(ref _isDirty, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string ProtocolStatus
    {
        get => _protocolStatus;
        private set => SetProperty(ref _protocolStatus, value);
    }

    public string DataFolder => AppPaths.Root;

    public string VersionLabel => AppVersion.Display;

    public RelayCommand BrowseEts2Command { get; }

    public RelayCommand BrowseAtsCommand { get; }

    public RelayCommand UseDefaultEts2Command { get; }

    public RelayCommand UseDefaultAtsCommand { get; }

    public RelayCommand SaveCommand { get; }

    public RelayCommand ReRegisterProtocolCommand { get; }

    public RelayCommand SignOutCommand { get; }

    public RelayCommand OpenBackupsCommand { get; }

    public RelayCommand OpenLogsCommand { get; }

    public RelayCommand OpenDataFolderCommand { get; }

    /// <summary>
    /// Called by MainViewModel each time the Settings page is selected. It overwrites any unsaved
    /// edits with stored values, and the returned task is the account refresh.
    /// </summary>
    public Task RefreshAsync()
    {
        LoadFromSettings();
        UpdateProtocolStatus();
        return Account.RefreshAsync();
    }

    private void LoadFromSettings()
    {
        _suppressDirty = true;
        var settings = _settings.Current;
        Ets2Path = settings.Ets2DataPath ?? string.Empty;
        AtsPath = settings.AtsDataPath ?? string.Empty;
        ApiBaseUrl = settings.ApiBaseUrl ?? string.Empty;
        WebBaseUrl = settings.WebBaseUrl ?? string.Empty;
        AllowInsecureTls = settings.AllowInsecureTls;
        StartMinimized = settings.StartMinimized;
        // Start-at-login is read from the live startup registration. If that read throws, the
        // stored setting is used instead.
        LaunchOnWindowsLogin = ReadLoginStartup(settings.LaunchOnWindowsLogin);
        _suppressDirty = false;
        // Cleared after the flag is lowered, so loading always ends clean even if it was dirty
        // before; the status of the discarded edits goes with it.
        if (IsDirty)
        {
            StatusMessage = string.Empty;
        }
        IsDirty = false;
    }

    /// <summary>
    /// Any exception from the registry query is swallowed and replaced by the caller-supplied
    /// fallback.
    /// </summary>
    private static bool ReadLoginStartup(bool fallback)
    {
        try
        {
            return StartupRegistration.IsEnabled();
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    private void MarkDirty()
    {
        // Returns early during loading, so bulk assignment in LoadFromSettings neither sets the
        // flag nor posts "Unsaved changes."
        if (_suppressDirty)
        {
            return;
        }

        IsDirty = true;
        StatusMessage = "Unsaved changes.";
    }

    private void Save()
    {
        // The value is trimmed before validation. After validation, TrimEnd removes every trailing
        // slash, so a URL ending "/api//" is stored ending "/api".
        var apiUrl = ApiBaseUrl.Trim();
        // Only absolute http or https URLs pass. A relative value or another scheme stops the
        // save, leaving the stored settings and the dirty flag untouched.
        if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out var parsedApi)
            || (parsedApi.Scheme != Uri.UriSchemeHttps && parsedApi.Scheme != Uri.UriSchemeHttp))
        {
            StatusMessage = "The API URL must be an absolute http or https address.";
            return;
        }

        var webUrl = WebBaseUrl.Trim();
        if (!Uri.TryCreate(webUrl, UriKind.Absolute, out var parsedWeb)
            || (parsedWeb.Scheme != Uri.UriSchemeHttps && parsedWeb.Scheme != Uri.UriSchemeHttp))
        {
            StatusMessage = "The web URL must be an absolute http or https address.";
            return;
        }

        var settings = _settings.Current;
        settings.Ets2DataPath = NormalizePath(Ets2Path);
        settings.AtsDataPath = NormalizePath(AtsPath);
        settings.ApiBaseUrl = apiUrl.TrimEnd('/');
        settings.WebBaseUrl = webUrl.TrimEnd('/');
        settings.AllowInsecureTls = AllowInsecureTls;
        settings.StartMinimized = StartMinimized;
        settings.LaunchOnWindowsLogin = LaunchOnWindowsLogin;

        try
        {
            // If the write throws, the method returns before IsDirty is cleared, so Save stays
            // enabled for another attempt.
            _settings.Save(settings);
        }
        catch (Exception ex)
        {
            var text = ErrorText.Describe(ex);
            StatusMessage = "Settings could not be written. " + text;
            _log.Error("Settings save failed: " + text);
            return;
        }

        StatusMessage = "Settings saved.";
        // Runs only after a successful write. A startup-registration warning then replaces the
        // "Settings saved." message.
        ApplyWindowsIntegration(settings);

        // PathsChanged fires on every successful save, not only when a path changed; MainViewModel
        // answers by re-raising ApiHost and rescanning profiles.
        IsDirty = false;
        _log.Info("Settings updated.");
        PathsChanged?.Invoke(this, EventArgs.Empty);
        // The account refresh is started without awaiting, so Save returns immediately.
        _ = Account.RefreshAsync();
    }

    /// <summary>Keeps the Run key aligned with the switch and repairs a missing protocol key.</summary>
    private void ApplyWindowsIntegration(AppSettings settings)
    {
        try
        {
            // Writes the startup entry on or off to match the saved switch, whichever way it
            // points.
            StartupRegistration.SetEnabled(settings.LaunchOnWindowsLogin);
        }
        catch (Exception ex)
        {
            var text = ErrorText.Describe(ex);
            _log.Warning("Windows startup registration failed: " + text);
            StatusMessage = "Settings saved, but startup registration failed. " + text;
        }

        // A killed or second run can leave the protocol key missing or pointing at an
        // old path; saving is the place where that gets repaired.
        if (!ProtocolRegistration.IsRegistered())
        {
            try
            {
                ProtocolRegistration.Register();
                // The status line is refreshed only when a registration was attempted and
                // succeeded.
                UpdateProtocolStatus();
            }
            catch (Exception ex)
            {
                _log.Warning("Protocol registration failed: " + ErrorText.Describe(ex));
            }
        }
    }

    private void RegisterProtocol()
    {
        try
        {
            ProtocolRegistration.Register();
            UpdateProtocolStatus();
            StatusMessage = "The zalrinex:// protocol now points to this executable.";
            _log.Success("Re-registered the zalrinex:// protocol handler.");
        }
        catch (Exception ex)
        {
            var text = ErrorText.Describe(ex);
            StatusMessage = "Protocol registration failed. " + text;
            _log.Error("Protocol registration failed: " + text);
        }
    }

    private void UpdateProtocolStatus()
    {
        try
        {
            // ProtocolStatus reflects whether the registration points at this executable; any
            // registry error is shown as unavailable rather than thrown.
            ProtocolStatus = ProtocolRegistration.IsRegistered()
                ? "Registered for this executable."
                : "Not registered for this executable.";
        }
        catch (Exception)
        {
            ProtocolStatus = "Registry state unavailable.";
        }
    }

    private void Browse(GameKind game)
    {
        var current = game == GameKind.Ets2 ? Ets2Path : AtsPath;
        var fallback = SavegameDiscoveryService.GetDefaultDataPath(game);

        var dialog = new OpenFolderDialog
        {
            Title = game == GameKind.Ets2
                ? "Select the Euro Truck Simulator 2 documents folder"
                : "Select the American Truck Simulator documents folder",
            Multiselect = false,
        };

        // The dialog starts in the current path if that folder exists, otherwise in the game's
        // default folder. If neither exists, no initial directory is set.
        var initial = !string.IsNullOrWhiteSpace(current) && Directory.Exists(current) ? current : fallback;
        if (Directory.Exists(initial))
        {
            dialog.InitialDirectory = initial;
        }

        // ShowDialog returns a nullable bool, and only true counts, so cancelling or closing the
        // dialog leaves the path unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (game == GameKind.Ets2)
        {
            // Assigning through the property rather than the field marks the form dirty, which
            // enables Save.
            Ets2Path = dialog.FolderName;
        }
        else
        {
            AtsPath = dialog.FolderName;
        }
    }

    private void SignOut()
    {
        var result = MessageBox.Show(
            "Sign out of ZalriNex on this PC?\n\nYour savegames and local backups are not touched.",
            "Sign out",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        // Any answer other than Yes leaves the session intact.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        Account.SignOut();
        // Re-queried here directly as well as through the account event handlers, so the button
        // disables at once.
        SignOutCommand.RaiseCanExecuteChanged();
        StatusMessage = "Signed out.";
    }

    /// <summary>
    /// Whitespace-only input becomes null. Otherwise the value is trimmed, then trailing separators
    /// are cut, so " C:\Games\ " becomes "C:\Games" and a bare "C:\" becomes "C:".
    /// </summary>
    private static string? NormalizePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private void OpenFolder(string path)
    {
        try
        {
            // The folder is created first, so Explorer opens a real folder even before anything
            // has been written there. The path is quoted so spaces stay within one argument.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + path + "\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            _log.Error("Could not open the folder: " + ErrorText.Describe(ex));
        }
    }
}
