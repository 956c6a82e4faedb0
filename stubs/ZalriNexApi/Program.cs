// Stand-in for the ZalriNex web service and its sign-in, which can't be had here. It keeps
// everything in memory and answers only the endpoints the client calls; anyone who asks for a
// token gets one. Start it on this machine only:
//   dotnet run --project stubs/ZalriNexApi -- --urls http://127.0.0.1:5080 [--updates DIR]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

ZalriNexStub.Build(args).Run();

public static class ZalriNexStub
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var updates = app.Configuration["updates"] is { } folder ? Path.GetFullPath(folder) : null;
        var tokens = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        var blueprints = new ConcurrentDictionary<string, (string Title, string Game, JsonNode Blueprint)>(StringComparer.Ordinal);

        bool SignedIn(HttpRequest request, out string name)
        {
            name = string.Empty;
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.TryGetValue(header["Bearer ".Length..].Trim(), out name!);
        }

        app.MapGet("/client-auth", (string? name) =>
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            tokens[token] = string.IsNullOrWhiteSpace(name) ? "Driver" : name.Trim();
            return Results.Redirect("zalrinex://auth?token=" + token);
        });

        app.MapGet("/api/client/me", (HttpRequest request) =>
            SignedIn(request, out var name) ? Results.Ok(new { displayName = name, role = "member" }) : Results.Unauthorized());

        app.MapPost("/api/client/blueprints", (HttpRequest request, BlueprintUpload upload) =>
        {
            if (!SignedIn(request, out _))
            {
                return Results.Unauthorized();
            }

            if (upload.Title is not { } title || title.Trim().Length < 3 || upload.Blueprint is null)
            {
                return Results.BadRequest(new { error = "A blueprint and a title of at least 3 characters are required." });
            }

            var id = Guid.NewGuid().ToString("N")[..12];
            blueprints[id] = (title.Trim(), upload.Game ?? string.Empty, upload.Blueprint);
            return Results.Created("/api/client/blueprints/" + id, new { id, title = title.Trim() });
        });

        app.MapGet("/api/client/blueprints/{id}", (HttpRequest request, string id) =>
            !SignedIn(request, out _) ? Results.Unauthorized()
            : blueprints.TryGetValue(id, out var stored) ? Results.Content(stored.Blueprint.ToJsonString(), "application/json")
            : Results.NotFound(new { error = $"No blueprint '{id}'." }));

        app.MapGet("/api/client/update", () =>
            updates is not null && File.Exists(Path.Combine(updates, "manifest.json"))
                ? Results.File(Path.Combine(updates, "manifest.json"), "application/json")
                : Results.NoContent());

        if (updates is not null)
        {
            Directory.CreateDirectory(updates);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(updates),
                RequestPath = "/updates",
                ServeUnknownFileTypes = true,
            });
        }

        app.MapGet("/my-builds/{id}", (string id) =>
            blueprints.TryGetValue(id, out var stored)
                ? Results.Content(
                    $"<!DOCTYPE html><html><body><h1>{System.Net.WebUtility.HtmlEncode(stored.Title)}</h1><p>{System.Net.WebUtility.HtmlEncode(stored.Game)} build {id}, stored by the ZalriNex stand-in.</p><p><a href=\"zalrinex://sync?id={Uri.EscapeDataString(id)}\">Load into the game</a></p></body></html>",
                    "text/html")
                : Results.NotFound());

        return app;
    }

    public sealed record BlueprintUpload(string? Title, string? Game, JsonNode? Blueprint);
}
