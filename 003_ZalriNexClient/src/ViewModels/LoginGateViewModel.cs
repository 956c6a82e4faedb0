/*
 * Runs the sign-in gate. The browser path opens the client-auth page under the configured web base
 * URL and waits up to five minutes for the account to authenticate, while the manual path verifies
 * a pasted token through AccountState. A successful sign-in reaches the gate through
 * AccountState.AuthenticationChanged, whose handler resets it, and the timeout task reports an
 * error only if neither a cancellation nor a sign-in happened. IsWaiting and IsBusy drive
 * CanShowBrowserSignIn and the enabled state of the sign-in, cancel and verify commands. One
 * CancellationTokenSource at a time owns the pending wait, and Reset, ReportError, the cancel
 * command and Dispose all cancel it.
 */
using System.Diagnostics;
using ZalriNex.Client.Services;
using ZalriNex.Core.Services;

namespace ZalriNex.Client.ViewModels;

/// <summary>
/// Login takeover: open the browser authorization, wait for the callback,
/// verify the token. The manual token field is an explicit fallback,
/// never the visible primary.
/// </summary>
public sealed class LoginGateViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Used when the configured web base URL is missing, not absolute, or not http or https.
    /// </summary>
    private const string DefaultWebBaseUrl = "https://builds.example";
    /// <summary>
    /// How long a browser sign-in waits before reporting that no authorization came back.
    /// </summary>
    private static readonly TimeSpan BrowserWaitTimeout = TimeSpan.FromMinutes(5);

    private readonly AccountState _account;
    private readonly SettingsService _settings;
    private readonly ActivityLog _log;

    private bool _isWaiting;
    private bool _isBusy;
    private bool _isManualOpen;
    /// <summary>
    /// Owns the pending browser wait; a new one is made on each start, and CancelWait cancels,
    /// disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _waitCancellation;
    private string _manualToken = string.Empty;
    private string _errorMessage = string.Empty;
    private string _statusMessage = string.Empty;

    public LoginGateViewModel(AccountState account, SettingsService settings, ActivityLog log)
    {
        _account = account;
        _settings = settings;
        _log = log;

        SignInWithBrowserCommand = new AsyncRelayCommand(StartBrowserSignInAsync, () => CanShowBrowserSignIn);
        CancelCommand = new RelayCommand(CancelWaiting, () => IsWaiting);
        ToggleManualCommand = new RelayCommand(ToggleManual);
        VerifyTokenCommand = new AsyncRelayCommand(VerifyTokenAsync, () => !IsBusy && ManualToken.Trim().Length > 0);

        // Removed again in Dispose; any authentication change, in either direction, resets the
        // gate.
        _account.AuthenticationChanged += OnAuthenticationChanged;
    }

    /// <summary>The browser sign-in page, resolved from Settings on demand.</summary>
    public string ClientAuthUrl => ResolveWebBaseUrl() + "/client-auth";

    public bool IsWaiting
    {
        get => _isWaiting;
        private set
        {
            if (SetProperty(ref _isWaiting, value))
            {
                // CanShowBrowserSignIn is computed, so both flag setters raise its change and
                // refresh the command states themselves.
                OnPropertyChanged(nameof(CanShowBrowserSignIn));
                UpdateCommands();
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
                OnPropertyChanged(nameof(CanShowBrowserSignIn));
                UpdateCommands();
            }
        }
    }

    public bool CanShowBrowserSignIn => !IsWaiting && !IsBusy;

    public bool IsManualOpen
    {
        get => _isManualOpen;
        private set
        {
            if (SetProperty(ref _isManualOpen, value))
            {
                OnPropertyChanged(nameof(ManualToggleLabel));
            }
        }
    }

    public string ManualToggleLabel =>
        IsManualOpen ? "Hide manual client token" : "Or paste manual client token";

    public string ManualToken
    {
        get => _manualToken;
        set
        {
            if (SetProperty(ref _manualToken, value))
            {
                // Re-evaluates the verify button, which needs a non-blank token.
                VerifyTokenCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public AsyncRelayCommand SignInWithBrowserCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand ToggleManualCommand { get; }
    public AsyncRelayCommand VerifyTokenCommand { get; }

    /// <summary>Shows an authorization problem on the gate.</summary>
    public void ReportError(string message)
    {
        // The pending wait is cancelled first so its timeout cannot later overwrite this error.
        CancelWait();
        IsWaiting = false;
        IsBusy = false;
        StatusMessage = string.Empty;
        ErrorMessage = message;
    }

    /// <summary>Back to the resting state.</summary>
    public void Reset()
    {
        CancelWait();
        IsWaiting = false;
        IsBusy = false;
        IsManualOpen = false;
        ManualToken = string.Empty;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // Raised so the bound sign-in URL picks up a web base URL changed in settings.
        OnPropertyChanged(nameof(ClientAuthUrl));
    }

    public void Dispose()
    {
        _account.AuthenticationChanged -= OnAuthenticationChanged;
        CancelWait();
    }

    private Task StartBrowserSignInAsync()
    {
        // The command predicate also blocks this while waiting; the check covers direct calls.
        if (IsWaiting)
        {
            return Task.CompletedTask;
        }
        ErrorMessage = string.Empty;
        string url = ClientAuthUrl;
        try
        {
            // The shell opens the URL in the default browser. If that fails, the manual panel
            // opens and the error text carries the URL to visit.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            string message = ErrorText.Describe(ex);
            ErrorMessage =
                $"The browser could not be opened. Visit {url} manually, copy a token and paste it below. {message}";
            IsManualOpen = true;
            _log.Warning($"Browser sign-in could not start: {message}");
            return Task.CompletedTask;
        }

        _log.Info("Opened the browser for ZalriNex sign-in.");
        StatusMessage = "Waiting for browser authorization...";
        IsWaiting = true;
        // A source left from a wait that already timed out is disposed before it is replaced.
        _waitCancellation?.Dispose();
        _waitCancellation = new CancellationTokenSource();
        // Not awaited, so the command finishes at once and the waiting state is shown through
        // IsWaiting.
        _ = WaitForCallbackAsync(_waitCancellation.Token);
        return Task.CompletedTask;
    }

    private async Task WaitForCallbackAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(BrowserWaitTimeout, cancellationToken).ConfigureAwait(true);
            // Rechecked after the delay for a cancellation that arrived just as it finished; an
            // account that is already authenticated also ends the wait quietly.
            if (cancellationToken.IsCancellationRequested || _account.IsAuthenticated)
            {
                return;
            }
            IsWaiting = false;
            StatusMessage = string.Empty;
            ErrorMessage = "The browser did not return an authorization. Try again or paste a client token.";
        }
        catch (OperationCanceledException)
        {
            // Cancelled or already signed in. Nothing to report.
        }
    }

    private async Task VerifyTokenAsync()
    {
        if (IsBusy)
        {
            return;
        }
        string token = ManualToken.Trim();
        if (token.Length == 0)
        {
            ErrorMessage = "Paste a client token first.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = "Verifying token...";
        try
        {
            // No catch here: an exception from the sign-in call goes to the command, and the
            // finally still clears IsBusy.
            AuthenticationResult result = await _account.SignInWithTokenAsync(token).ConfigureAwait(true);
            if (result.Success)
            {
                _log.Info("Manual client token accepted.");
                // Reset clears the pasted token, closes the manual panel and empties the messages.
                Reset();
            }
            else
            {
                StatusMessage = string.Empty;
                ErrorMessage = result.Message;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ToggleManual()
    {
        IsManualOpen = !IsManualOpen;
        // Opening the manual panel clears any error shown; closing it leaves the error in place.
        if (IsManualOpen)
        {
            ErrorMessage = string.Empty;
        }
    }

    private void CancelWaiting()
    {
        CancelWait();
        IsWaiting = false;
        StatusMessage = "Authorization cancelled. Try again whenever you are ready.";
        ErrorMessage = string.Empty;
    }

    private void CancelWait()
    {
        // Cancelled before disposal so the waiting delay sees the cancellation; clearing the field
        // makes repeat calls do nothing.
        _waitCancellation?.Cancel();
        _waitCancellation?.Dispose();
        _waitCancellation = null;
    }

    /// <summary>
    /// The direction of the change is ignored: signing in or out both return the gate to rest.
    /// </summary>
    private void OnAuthenticationChanged(object? sender, bool authenticated) => Reset();

    private void UpdateCommands()
    {
        SignInWithBrowserCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        VerifyTokenCommand.RaiseCanExecuteChanged();
    }

    private string ResolveWebBaseUrl()
    {
        // The setting is trimmed and accepted only as an absolute http or https URI. Trailing
        // slashes are stripped so appending "/client-auth" gives a single slash.
        string? configured = _settings.Current.WebBaseUrl?.Trim();
        if (!string.IsNullOrEmpty(configured)
            && Uri.TryCreate(configured, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            return uri.ToString().TrimEnd('/');
        }
        return DefaultWebBaseUrl;
    }
}
