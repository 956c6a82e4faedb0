using System.Net;
using ZalriNex.Client.ViewModels;
using ZalriNex.Core.Services;

namespace ZalriNex.Client.Services;

/// <summary>
/// The signed-in ZalriNex account, over the API client and the stored session. A saved session
/// the service rejects keeps its token, so the client can say why it is signed out.
/// </summary>
public sealed class AccountState : ObservableObject
{
    private readonly ZalriNexApiClient _api;
    private readonly SessionStore _session;
    private bool _isAuthenticated;
    private string _displayName = string.Empty;
    private string _roleLabel = string.Empty;
    private string _status = "Not signed in.";

    public AccountState(ZalriNexApiClient api, SessionStore session)
    {
        _api = api;
        _session = session;
    }

    /// <summary>Raised after the account's name, role or sign-in state changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Raised with the new state when the user signs in or out.</summary>
    public event EventHandler<bool>? AuthenticationChanged;

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set => SetProperty(ref _isAuthenticated, value);
    }

    public bool HasSavedSession => _session.HasToken;

    public string DisplayName
    {
        get => _displayName;
        private set => SetProperty(ref _displayName, value);
    }

    public string RoleLabel
    {
        get => _roleLabel;
        private set => SetProperty(ref _roleLabel, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>Checks the saved session with the service, without raising AuthenticationChanged.</summary>
    public async Task RestoreSessionAsync()
    {
        if (!_session.HasToken)
        {
            Status = "Not signed in.";
            return;
        }

        await LoadAccountAsync(_session.Token, "Your saved ZalriNex session");
    }

    public async Task<AuthenticationResult> SignInWithTokenAsync(string token)
    {
        try
        {
            var account = await _api.GetAccountAsync(token.Trim());
            _session.Save(token);
            Apply(account);
            AuthenticationChanged?.Invoke(this, true);
            return new AuthenticationResult(true, Status);
        }
        catch (Exception ex)
        {
            return new AuthenticationResult(false, ErrorText.Describe(ex));
        }
    }

    /// <summary>Reloads name and role; a session the service now rejects signs the client out.</summary>
    public async Task RefreshAsync()
    {
        if (!_session.HasToken)
        {
            return;
        }

        var wasAuthenticated = IsAuthenticated;
        await LoadAccountAsync(_session.Token, "The ZalriNex session");
        if (wasAuthenticated != IsAuthenticated)
        {
            AuthenticationChanged?.Invoke(this, IsAuthenticated);
        }
    }

    public void SignOut()
    {
        _session.Clear();
        IsAuthenticated = false;
        DisplayName = string.Empty;
        RoleLabel = string.Empty;
        Status = "Signed out.";
        Changed?.Invoke(this, EventArgs.Empty);
        AuthenticationChanged?.Invoke(this, false);
    }

    private async Task LoadAccountAsync(string? token, string subject)
    {
        try
        {
            Apply(await _api.GetAccountAsync(token));
        }
        catch (ZalriNexApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            IsAuthenticated = false;
            Status = subject + " was rejected. Sign in again.";
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Status = "ZalriNex could not confirm the session: " + ErrorText.Describe(ex);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Apply(ApiAccount account)
    {
        DisplayName = account.DisplayName;
        RoleLabel = account.Role;
        IsAuthenticated = true;
        Status = $"Signed in as {account.DisplayName}.";
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
