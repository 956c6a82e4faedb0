/*
 * Turns a zalrinex URI into a lower-cased action taken from its host and a case-insensitive map of
 * decoded query parameters.
 */
namespace ZalriNex.Core.Services;

public sealed record ProtocolRequest(string Action, IReadOnlyDictionary<string, string> Parameters);

public static class ProtocolUriParser
{
    public const string Scheme = "zalrinex";

    /// <summary>
    /// Returns null for anything that is not an absolute zalrinex URI with a non-empty host.
    /// </summary>
    public static ProtocolRequest? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var action = uri.Host.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(action))
        {
            return null;
        }

        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first '=' only lets values themselves contain '='.
            var parts = pair.Split('=', 2);
            var key = Uri.UnescapeDataString(parts[0]);
            var parameter = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            if (!string.IsNullOrWhiteSpace(key))
            {
                parameters[key] = parameter;
            }
        }
        return new ProtocolRequest(action, parameters);
    }
}
