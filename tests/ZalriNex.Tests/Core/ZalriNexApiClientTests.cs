/*
 * Tests the API client against a local web service started for each test on a free port of
 * 127.0.0.1. InitializeAsync starts one service that serves updates from a folder under the
 * temporary root, then points the settings and session at it. DisposeAsync stops every service
 * that was started, including extra ones a test adds, and then removes the root. Sign-in goes
 * through the client-auth redirect, whose protocol link carries the token. The tests cover
 * accounts, blueprint upload and fetch, update manifests with checked downloads, reading the base
 * URL on each call, and the error text helper.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using VtcFleetSync.Sii;
using ZalriNex.Core.Models;
using ZalriNex.Core.Services;

namespace ZalriNex.Tests.Core;

/// <summary>The API client against the web service stand-in, started on 127.0.0.1 for each test.</summary>
public sealed class ZalriNexApiClientTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalrinex-api-").FullName;
    /// <summary>
    /// Every started service is kept here so DisposeAsync can stop them all.
    /// </summary>
    private readonly List<WebApplication> _stubs = [];
    /// <summary>
    /// These are assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private SettingsService _settings = null!;
    private SessionStore _session = null!;
    private ZalriNexApiClient _api = null!;
    private string _web = null!;

    public async Task InitializeAsync()
    {
        // The updates folder does not exist yet; the update test creates it later to switch the
        // manifest from absent to present.
        _web = await StartStubAsync("--updates", Path.Combine(_root, "updates"));
        _settings = new SettingsService(Path.Combine(_root, "settings.json"));
        _settings.Current.ApiBaseUrl = _web + "/api";
        _settings.Current.WebBaseUrl = _web;
        _session = new SessionStore(Path.Combine(_root, "session.dat"));
        _api = new ZalriNexApiClient(_settings, _session);
    }

    public async Task DisposeAsync()
    {
        foreach (var stub in _stubs)
        {
            await stub.DisposeAsync();
        }

        Directory.Delete(_root, recursive: true);
    }

    private async Task<string> StartStubAsync(params string[] args)
    {
        // Port 0 lets the OS pick a free port, which is read back from Urls once the service has
        // started. Extra arguments follow the fixed ones.
        var stub = ZalriNexStub.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await stub.StartAsync();
        _stubs.Add(stub);
        return stub.Urls.Single();
    }

    private async Task<string> SignInAsync(string? name)
    {
        // Redirects are not followed, so the test can read the protocol link from the Location
        // header instead of having the client request it.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Without a name the query string is left off, and the account then gets a default display
        // name, as the first test checks.
        var response = await browser.GetAsync(_web + "/client-auth" + (name is null ? string.Empty : "?name=" + Uri.EscapeDataString(name)));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var link = ProtocolUriParser.Parse(response.Headers.Location!.OriginalString)!;
        Assert.Equal("auth", link.Action);
        // The auth link carries the sign-in token as its token parameter.
        return link.Parameters["token"];
    }

    [Fact]
    public async Task SignIn_TokenFromClientAuthIsAccepted_AndAnUnknownOneRefused()
    {
        var token = await SignInAsync("Anna K");

        // This call uses the explicit token; the next call has no argument and takes the token
        // saved in the session store.
        Assert.Equal(new ApiAccount("Anna K", "member"), await _api.GetAccountAsync(token));
        _session.Save(await SignInAsync(null));
        Assert.Equal("Driver", (await _api.GetAccountAsync()).DisplayName);

        // The service's 401 comes back as an exception that carries the status code.
        var refused = await Assert.ThrowsAsync<ZalriNexApiException>(() => _api.GetAccountAsync("unknown"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task Blueprint_UploadedComesBackUnchangedAndInjects_AShortTitleIsRefused()
    {
        _session.Save(await SignInAsync("Anna"));
        var slot = TruckSyncServiceTests.Slot(Path.Combine(_root, "save", "1"));
        var sync = new TruckSyncService(new BackupService(Path.Combine(_root, "backups")));
        var blueprint = await sync.ExtractAsync(slot, Savegames.PlayerTruck);

        // The title is trimmed before upload, so the surrounding spaces are gone from the stored
        // title.
        var uploaded = await _api.UploadBlueprintAsync(blueprint, " My FH16 ", GameKind.Ets2);
        var fetched = await _api.GetBlueprintPayloadAsync(uploaded.Id);

        Assert.Equal("My FH16", uploaded.Title);
        // Comparing the serialised JSON of both blueprints checks that the payload comes back with
        // no change at all.
        Assert.Equal(JsonSerializer.Serialize(blueprint), JsonSerializer.Serialize(fetched));
        var result = await sync.InjectAsync(slot, fetched, Savegames.SecondTruck);
        // Four units are inserted, one for each of the player truck's four accessories.
        Assert.Equal(4, result.Injection.UnitsInserted);

        var shortTitle = await Assert.ThrowsAsync<ZalriNexApiException>(() => _api.UploadBlueprintAsync(blueprint, "ab", GameKind.Ets2));
        Assert.Equal(HttpStatusCode.BadRequest, shortTitle.StatusCode);
        Assert.Contains("at least 3 characters", shortTitle.Message);
        var missing = await Assert.ThrowsAsync<ZalriNexApiException>(() => _api.GetBlueprintPayloadAsync("nothing"));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task Update_ManifestIsReadAndItsPackageChecked_NoneWithoutOne()
    {
        // With no manifest file yet, the client returns null instead of throwing.
        Assert.Null(await _api.GetUpdateManifestAsync());

        var updates = Directory.CreateDirectory(Path.Combine(_root, "updates")).FullName;
        // Size and SHA-256 are computed from the real package bytes, so the download check passes.
        var package = "installer"u8.ToArray();
        File.WriteAllBytes(Path.Combine(updates, "ZalriNexSetup.exe"), package);
        File.WriteAllText(Path.Combine(updates, "manifest.json"), JsonSerializer.Serialize(new
        {
            version = "2.0.0",
            url = "/updates/ZalriNexSetup.exe",
            sha256 = Convert.ToHexString(SHA256.HashData(package)),
            size = package.Length,
            notes = new[] { "Faster sync" },
        }));

        var manifest = (await _api.GetUpdateManifestAsync())!;
        Assert.Equal(("2.0.0", "Faster sync"), (manifest.Version, manifest.Notes.Single()));
        var downloaded = await _api.DownloadUpdateAsync(manifest, Path.Combine(_root, "downloads"));
        Assert.Equal(package, File.ReadAllBytes(downloaded));

        // The hash is unchanged but the size is wrong, and that alone must fail the check.
        var tampered = new UpdateManifest { Version = "2.0.0", Url = manifest.Url, Sha256 = manifest.Sha256, Size = 3 };
        await Assert.ThrowsAsync<InvalidDataException>(() => _api.DownloadUpdateAsync(tampered, Path.Combine(_root, "bad")));
        // A failed check leaves no file behind, yet the folder exists, so the client creates it
        // before it downloads.
        Assert.Empty(Directory.GetFiles(Path.Combine(_root, "bad")));
    }

    [Fact]
    public async Task ApiBaseUrl_IsReadAtEachCall()
    {
        var token = await SignInAsync("Anna");
        await _api.GetAccountAsync(token);

        // The new service has issued no tokens, so a 401 here shows the client read the changed
        // base URL instead of keeping the first one. The trailing slash is accepted as well.
        _settings.Current.ApiBaseUrl = await StartStubAsync() + "/api/";

        var error = await Assert.ThrowsAsync<ZalriNexApiException>(() => _api.GetAccountAsync(token));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task ErrorText_GivesOneReadableLineForTheServicesErrors()
    {
        // Nothing usually listens on port 1 of loopback, so the request fails with
        // HttpRequestException.
        _settings.Current.ApiBaseUrl = "http://127.0.0.1:1/api";
        var unreachable = await Assert.ThrowsAsync<HttpRequestException>(() => _api.GetAccountAsync("x"));

        Assert.StartsWith("The ZalriNex service could not be reached:", ErrorText.Describe(unreachable));
        // SII errors get their code appended in parentheses.
        Assert.Equal("Vehicle 'v' was not found. (VehicleNotFound)",
            ErrorText.Describe(new SiiException(SiiErrorCode.VehicleNotFound, "Vehicle 'v' was not found.")));
        // A line break and the indentation after it collapse into a single space.
        Assert.Equal("first line second line", ErrorText.Describe(new IOException("first line\r\n  second line")));
        // API exception messages pass through unchanged.
        Assert.Equal("The ZalriNex session was not accepted. Sign in again.",
            ErrorText.Describe(new ZalriNexApiException(HttpStatusCode.Unauthorized, "The ZalriNex session was not accepted. Sign in again.")));
    }
}
