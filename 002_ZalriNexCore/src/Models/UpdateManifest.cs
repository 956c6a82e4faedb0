/*
 * Holds a hosted update manifest's version, release text, URL, Sha256 string, size, notes and
 * optional minimum version, with empty defaults.
 */
namespace ZalriNex.Core.Models;

/// <summary>Hosted update manifest.</summary>
public sealed class UpdateManifest
{
    public string Version { get; init; } = string.Empty;
    public string Released { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public long Size { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    public string? MinimumVersion { get; init; }
}
