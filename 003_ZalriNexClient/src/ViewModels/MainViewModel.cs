/*
 * Coordinates the client shell: it holds four navigation entries, each pairing a key with a child
 * view model, and exposes the selected one plus account details for binding. Events from
 * AccountState, SettingsViewModel and UpdateState become property-change notifications, garage
 * resets or rescans, and toasts raised through NotificationRequested. InitializeAsync restores the
 * saved session, loads the garage only when that session is accepted, and starts the update check
 * last. Protocol payloads are parsed and dispatched by action. Failures are logged and toasted,
 * and while signed out they are also reported on the login gate.
 */
using System.Collections.ObjectModel;

using ZalriNex.Client.Services;
using ZalriNex.Core.Models;
using ZalriNex.Core.Services;

namespace ZalriNex.Client.ViewModels;

/// <summary>Top-level view model: navigation, account state and protocol handling.</summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly ActivityLog _log;
    private readonly AccountState _account;
    private readonly GarageViewModel _garage;
    private readonly ActivityViewModel _activity;
    private readonly BackupsViewModel _backups;
    private readonly SettingsViewModel _settingsViewModel;
    private readonly LoginGateViewModel _loginGate;
    private readonly UpdateState _update;
    /// <summary>
    /// Never null after construction, because the constructor seeds it with the first entry and the
    /// SelectedNav setter ignores null.
    /// </summary>
    private NavItem _selectedNav;
    /// <summary>
    /// The last update version already toasted. It is compared ordinally, so "1.2" and "1.2.0"
    /// count as two different versions and each gets its own toast.
    /// </summary>
    private string? _announcedUpdateVersion;

    /// <summary>Raised when the view should surface a transient notification.</summary>
    public event EventHandler<ClientNotification>? NotificationRequested;

    public MainViewModel(
        SettingsService settings,
        ActivityLog log,
        AccountState account,
        GarageViewModel garage,
        ActivityViewModel activity,
        BackupsViewModel backups,
        SettingsViewModel settingsViewModel,
        LoginGateViewModel loginGate,
        UpdateState update)
    {
        _settings = settings;
        _log = log;
        _account = account;
        _garage = garage;
        _activity = activity;
        _backups = backups;
        _settingsViewModel = settingsViewModel;
        _loginGate = loginGate;
        _update = update;
        // Subscribed here, before InitializeAsync calls Start, so the first manifest the update
        // check reports is already handled.
        _update.UpdateFound += OnUpdateFound;

        NavItems = new ObservableCollection<NavItem>
        {
            new()
            {
                // SelectNav matches Key case-insensitively. Sign-in and the sync and focus links
                // jump to "garage" by this key, so renaming it would break those jumps.
                Key = "garage",
                Code = "01",
                Title = "Garage Sync",
                Subtitle = "Read your savegame and upload truck builds to ZalriNex.",
                ViewModel = _garage,
            },
            new()
            {
                Key = "activity",
                Code = "02",
                Title = "Activity & Logs",
                Subtitle = "Live client events, protocol calls and sync results.",
                ViewModel = _activity,
            },
            new()
            {
                Key = "backups",
                Code = "03",
                Title = "Backups Manager",
                Subtitle = "Every pre-write snapshot stored on this machine.",
                ViewModel = _backups,
            },
            new()
            {
                Key = "settings",
                Code = "04",
                Title = "Settings",
                Subtitle = "Game paths, Windows integration and account state.",
                ViewModel = _settingsViewModel,
            },
        };
        // Assigned to the field rather than the property, so no change events fire and
        // ActivateAsync is not run for the initial page.
        _selectedNav = NavItems[0];

        // The can-execute check reads IsAuthenticated, so it must be re-queried whenever account
        // state moves; both account handlers below do that.
        SignOutCommand = new RelayCommand(
            () =>
            {
                _account.SignOut();
                Notify("Signed out", "The local ZalriNex session was cleared.");
            },
            () => _account.IsAuthenticated);

        // Changed refreshes name and role as well as status. The plain PropertyChanged handler
        // only re-raises authentication and status.
        _account.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(AccountName));
            OnPropertyChanged(nameof(AccountRole));
            OnPropertyChanged(nameof(IsAuthenticated));
            OnPropertyChanged(nameof(AccountStatus));
            SignOutCommand.RaiseCanExecuteChanged();
        };
        _account.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsAuthenticated));
            OnPropertyChanged(nameof(AccountStatus));
            SignOutCommand.RaiseCanExecuteChanged();
        };
        _account.AuthenticationChanged += OnAuthenticationChanged;

        // ApiHost is re-raised because a settings save may change the API URL. The profile rescan
        // is skipped while signed out.
        _settingsViewModel.PathsChanged += async (_, _) =>
        {
            OnPropertyChanged(nameof(ApiHost));
            if (!_account.IsAuthenticated)
            {
                return;
            }

            _log.Info("Game paths changed; rescanning profiles.");
            await _garage.RefreshAsync();
        };
    }

    public ObservableCollection<NavItem> NavItems { get; }

    public AccountState Account => _account;

    public LoginGateViewModel LoginGate => _loginGate;

    public UpdateState Update => _update;

    public NavItem SelectedNav
    {
        get => _selectedNav;
        set
        {
            // SetProperty returns false when the current item is chosen again, so re-selecting the
            // same page raises nothing and does not activate it again.
            if (value is null || !SetProperty(ref _selectedNav, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CurrentViewModel));
            OnPropertyChanged(nameof(CurrentTitle));
            OnPropertyChanged(nameof(CurrentSubtitle));
            // Started without awaiting so the setter returns at once. Per ActivateAsync, only the
            // backups and settings pages have activation work.
            _ = ActivateAsync(value);
        }
    }

    public object CurrentViewModel => SelectedNav.ViewModel;

    public string CurrentTitle => SelectedNav.Title;

    public string CurrentSubtitle => SelectedNav.Subtitle;

    public bool IsAuthenticated => _account.IsAuthenticated;

    public string AccountName => _account.DisplayName;

    public string AccountRole => _account.RoleLabel;

    public string AccountStatus => _account.Status;

    public RelayCommand SignOutCommand { get; }

    public string ApiHost
    {
        get
        {
            // Shows only the host name of an absolute URL, without scheme, port or path. An empty
            // or relative value yields the placeholder text.
            return Uri.TryCreate(_settings.Current.ApiBaseUrl, UriKind.Absolute, out var host)
                ? host.Host
                : "API not configured";
        }
    }

    public string VersionLabel => AppVersion.Display;

    /// <summary>Starts background work after the main window is shown.</summary>
    public async Task InitializeAsync()
    {
        _log.Info("ZalriNex Client " + VersionLabel + " started.");

        // The restore must finish before IsAuthenticated is read; the garage is initialized only
        // for an accepted session.
        await _account.RestoreSessionAsync();
        if (_account.IsAuthenticated)
        {
            await _garage.InitializeAsync();
        }
        else if (_account.HasSavedSession)
        {
            // A session is saved but was not accepted; say why.
            _loginGate.ReportError(_account.Status);
        }

        // Raised here regardless of which account events the restore fired, so the bindings show
        // the final state.
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(AccountStatus));

        _update.Start();
    }

    public void SelectNav(string key)
    {
        // An unknown key finds nothing and leaves the current selection as it is.
        var target = NavItems.FirstOrDefault(nav => string.Equals(nav.Key, key, StringComparison.OrdinalIgnoreCase));
        if (target is not null)
        {
            SelectedNav = target;
        }
    }

    /// <summary>Handles a payload delivered through the zalrinex:// protocol.</summary>
    public async Task HandleProtocolAsync(string payload)
    {
        // A null result means the payload could not be parsed into a request.
        var request = ProtocolUriParser.Parse(payload);
        if (request is null)
        {
            _log.Warning("Ignored an invalid protocol payload.");
            Notify("Unknown link", "That zalrinex:// link could not be read.", isError: true);
            if (!_account.IsAuthenticated)
            {
                _loginGate.ReportError("That zalrinex:// link could not be read.");
            }
            return;
        }

        _log.Info("Protocol request received: " + request.Action);

        try
        {
            // The match is case-sensitive, so an action such as "Auth" falls through to the
            // default branch.
            switch (request.Action)
            {
                case "auth":
                    await HandleAuthAsync(request);
                    break;
                case "sync":
                    await HandleSyncAsync(request);
                    break;
                case "focus":
                    // A focus link is ignored while signed out.
                    if (_account.IsAuthenticated)
                    {
                        SelectNav("garage");
                    }
                    break;
                default:
                    _log.Warning($"Unsupported protocol action '{request.Action}'.");
                    Notify("Unsupported link", $"The action '{request.Action}' is not supported by this client version.", isError: true);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Every exception thrown by the auth and sync handlers lands here, including ones from
            // the account and garage calls they make.
            var text = ErrorText.Describe(ex);
            _log.Error($"Protocol action '{request.Action}' failed: {text}");
            Notify("Protocol action failed", text, isError: true);

            if (!_account.IsAuthenticated)
            {
                _loginGate.ReportError(text);
            }
        }
    }

    public void Notify(string title, string message, bool isError = false)
    {
        NotificationRequested?.Invoke(this, new ClientNotification(title, message, isError));
    }

    private void OnUpdateFound(object? sender, UpdateManifest manifest)
    {
        // Toast once per version.
        if (string.Equals(_announcedUpdateVersion, manifest.Version, StringComparison.Ordinal))
        {
            return;
        }

        _announcedUpdateVersion = manifest.Version;
        Notify("Update available", $"ZalriNex {manifest.Version} is ready. Click UPDATE in the title bar or open Settings → Updates.");
    }

    /// <summary>
    /// Runs as an async void event handler, so the garage call is wrapped in try/catch. The welcome
    /// toast is still shown even when the garage refresh fails.
    /// </summary>
    private async void OnAuthenticationChanged(object? sender, bool authenticated)
    {
        OnPropertyChanged(nameof(IsAuthenticated));

        if (!authenticated)
        {
            // Signing out clears the garage data but leaves the selected page unchanged.
            _garage.Reset();
            return;
        }

        // The garage page is selected before it loads, so the user sees it fill in.
        SelectNav("garage");
        try
        {
            await _garage.InitializeAsync();
        }
        catch (Exception ex)
        {
            _log.Error($"Garage refresh after sign-in failed: {ErrorText.Describe(ex)}");
        }

        Notify("Signed in", $"Welcome, {_account.DisplayName}.");
    }

    private async Task HandleAuthAsync(ProtocolRequest request)
    {
        // A missing, empty or whitespace token is rejected without contacting the account service.
        if (!request.Parameters.TryGetValue("token", out var token) || string.IsNullOrWhiteSpace(token))
        {
            _log.Warning("The sign-in link did not contain an access token.");
            _loginGate.ReportError("The sign-in link did not contain an access token.");
            Notify("Sign-in link rejected", "The sign-in link did not contain an access token.", isError: true);
            return;
        }

        var result = await _account.SignInWithTokenAsync(token);
        // On success nothing is shown here; the "Signed in" toast comes from
        // OnAuthenticationChanged when the account raises AuthenticationChanged.
        if (!result.Success)
        {
            _loginGate.ReportError(result.Message);
            Notify("Sign-in failed", result.Message, isError: true);
        }
    }

    private async Task HandleSyncAsync(ProtocolRequest request)
    {
        // Authentication is checked before the id, so a signed-out user is told to sign in even
        // when the link also lacks an id.
        if (!_account.IsAuthenticated)
        {
            _log.Warning("Sign in to ZalriNex before opening a sync link.");
            _loginGate.ReportError("Sign in to ZalriNex before opening a sync link.");
            Notify("Sign in required", "Sign in to ZalriNex before opening a sync link.", isError: true);
            return;
        }

        if (!request.Parameters.TryGetValue("id", out var blueprintId) || string.IsNullOrWhiteSpace(blueprintId))
        {
            _log.Warning("Sync link did not contain a blueprint id.");
            // No login-gate error is raised here, because this branch is reached only when already
            // signed in.
            Notify("Sync link rejected", "The link did not contain a blueprint id.", isError: true);
            return;
        }

        SelectNav("garage");
        await _garage.SyncFromCloudAsync(blueprintId);
        // Reached only if SyncFromCloudAsync returns normally; an exception skips this toast and
        // goes to the catch in HandleProtocolAsync.
        Notify("Build synced", $"Blueprint {blueprintId} was injected. A backup was created first.");
    }

    private async Task ActivateAsync(NavItem item)
    {
        if (item.ViewModel is BackupsViewModel backups)
        {
            await backups.ActivateAsync();
        }
        else if (item.ViewModel is SettingsViewModel settings)
        {
            await settings.RefreshAsync();
        }
    }
}
