/*
 * Talks to the service over JSON HTTP. Each API call goes through SendAsync, which builds the URL,
 * adds a Bearer header when a token is given and reads the body with web JSON defaults.
 * EnsureSuccessAsync turns any non-success status into ZalriNexApiException, taking the error
 * field from a JSON body when there is one. The update download resolves against WebBaseUrl
 * instead and checks the file after writing it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using VtcFleetSync.Sii.Blueprints;
using ZalriNex.Core.Models;

namespace ZalriNex.Core.Services;

/// <summary>The signed-in account as the service reports it.</summary>
public sealed record ApiAccount(string DisplayName, string Role);

/// <summary>A blueprint stored by the service.</summary>
public sealed record UploadedBlueprint(string Id, string Title);

/// <summary>A request the service answered with an error status.</summary>
public sealed class ZalriNexApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

/// <summary>
/// Calls the ZalriNex web service. The API address and the TLS setting are read from the
/// settings at each call, so a saved change takes effect at once.
/// </summary>
public sealed class ZalriNexApiClient
{
    private readonly SettingsService _settings;
    private readonly SessionStore _session;
    /// <summary>
    /// Both clients are created once and reused for the object's lifetime.
    /// </summary>
    private readonly HttpClient _client = new();
    /// <summary>
    /// This client accepts any server certificate. The Client property uses it only while
    /// AllowInsecureTls is set.
    /// </summary>
    private readonly HttpClient _insecureClient = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    });

    public ZalriNexApiClient(SettingsService settings, SessionStore session)
    {
        _settings = settings;
        _session = session;
    }

    /// <summary>Asks who a token belongs to; a null token uses the stored session.</summary>
    public Task<ApiAccount> GetAccountAsync(string? token = null, CancellationToken cancellationToken = default) =>
        SendAsync<ApiAccount>(HttpMethod.Get, "client/me", null, token ?? _session.Token, cancellationToken);

    /// <summary>
    /// The body goes out with web JSON defaults, with the properties title, game and blueprint. The
    /// game value is the short label, ETS2 or ATS.
    /// </summary>
    public Task<UploadedBlueprint> UploadBlueprintAsync(
        VehicleBlueprint blueprint,
        string title,
        GameKind game,
        CancellationToken cancellationToken = default) =>
        SendAsync<UploadedBlueprint>(
            HttpMethod.Post,
            "client/blueprints",
            new { title, game = game.ShortName(), blueprint },
            _session.Token,
            cancellationToken);

    /// <summary>
    /// The id is escaped so characters such as '/' or spaces stay inside one path segment.
    /// </summary>
    public Task<VehicleBlueprint> GetBlueprintPayloadAsync(string id, CancellationToken cancellationToken = default) =>
        SendAsync<VehicleBlueprint>(HttpMethod.Get, "client/blueprints/" + Uri.EscapeDataString(id), null, _session.Token, cancellationToken);

    /// <summary>Returns the hosted update manifest, or null when the service offers none.</summary>
    public Task<UpdateManifest?> GetUpdateManifestAsync(CancellationToken cancellationToken = default) =>
        SendAsync<UpdateManifest?>(HttpMethod.Get, "client/update", null, null, cancellationToken);

    /// <summary>
    /// Downloads the manifest's package into a folder and checks its size and SHA-256; a package
    /// that does not match is deleted.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(UpdateManifest manifest, string directory, CancellationToken cancellationToken = default)
    {
        // The base gets exactly one trailing slash, so a relative manifest Url keeps the base's
        // last path segment instead of replacing it.
        var url = new Uri(new Uri(_settings.Current.WebBaseUrl.TrimEnd('/') + "/"), manifest.Url);
        Directory.CreateDirectory(directory);
        // The file is named after the URL's last path segment. File.Create overwrites any file of
        // the same name in the folder.
        var path = Path.Combine(directory, Path.GetFileName(url.LocalPath));
        // ResponseHeadersRead lets the body stream straight to disk. The file is closed at the end
        // of this block, before it is reopened for hashing.
        using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            await using var file = File.Create(path);
            await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        }

        await using (var stream = File.OpenRead(path))
        {
            var sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            // Both the length and the hash must match. The comparison ignores case because
            // ToHexString gives uppercase.
            if (stream.Length == manifest.Size && string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
        }

        // Any mismatch reaches this point; the file is deleted before the exception is thrown.
        File.Delete(path);
        throw new InvalidDataException($"The downloaded update {manifest.Version} does not match its size or SHA-256 and was deleted.");
    }

    private HttpClient Client => _settings.Current.AllowInsecureTls ? _insecureClient : _client;

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? token, CancellationToken cancellationToken)
    {
        // Exactly one slash joins the base and the path, whatever the base ends with.
        using var request = new HttpRequestMessage(method, _settings.Current.ApiBaseUrl.TrimEnd('/') + "/" + path);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonSerializerOptions.Web);
        }

        using var response = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // 204 No Content gives default(T), which for the update manifest is null. Any other
        // success body is deserialized.
        return response.StatusCode == HttpStatusCode.NoContent
            ? default!
            : (await response.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web, cancellationToken).ConfigureAwait(false))!;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // Reading the error is best effort. A non-JSON body, a non-object root, or a missing or
        // non-string error property leaves it null, and the status text is used alone.
        string? error = null;
        try
        {
            error = (await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false))
                .GetProperty("error").GetString();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or NotSupportedException)
        {
        }

        // A 401 always gets the sign-in message, even when the body carried an error text.
        // Otherwise, for example, a 404 with error "gone" reads "answered 404 (Not Found): gone".
        throw new ZalriNexApiException(
            response.StatusCode,
            response.StatusCode == HttpStatusCode.Unauthorized
                ? "The ZalriNex session was not accepted. Sign in again."
                : $"The ZalriNex service answered {(int)response.StatusCode} ({response.ReasonPhrase}){(error is null ? "." : ": " + error)}");
    }
}
