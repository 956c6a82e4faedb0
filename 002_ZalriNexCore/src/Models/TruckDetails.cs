/*
 * Turns a parsed vehicle blueprint into display strings for a truck build. FromBlueprint picks
 * chassis, engine and cabin parts from the manifest, counts paint layers and copies DLC hints. The
 * helpers turn data paths into title-style words through HumanizeSlug and FormatWord. Missing
 * values fall back to fixed placeholders rather than null.
 */
using VtcFleetSync.Sii.Blueprints;

namespace ZalriNex.Core.Models;

/// <summary>Display-ready summary of a detected truck build.</summary>
public sealed class TruckDetails
{
    public string UnitId { get; init; } = string.Empty;
    public string Model { get; init; } = "Unknown truck";
    public string Engine { get; init; } = "—";
    public string Chassis { get; init; } = "—";
    public string Cabin { get; init; } = "—";
    public int AccessoryCount { get; init; }
    public int PaintColorCount { get; init; }
    public IReadOnlyList<string> DlcHints { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A zero or negative count shows the dash placeholder.
    /// </summary>
    public string AccessoryLabel => AccessoryCount > 0 ? AccessoryCount.ToString() : "—";

    public string PaintLabel => PaintColorCount > 0
        ? $"{PaintColorCount} colour layer(s)"
        : "—";

    /// <summary>
    /// Each hint goes through HumanizeDlc before the hints are joined with commas.
    /// </summary>
    public string DlcLabel => DlcHints.Count > 0
        ? string.Join(", ", DlcHints.Select(HumanizeDlc))
        : "None detected";

    /// <summary>
    /// Underscores become spaces, a leading "dlc " is dropped in any case and the rest is
    /// title-cased, e.g. "dlc_heavy_cargo" gives "Heavy Cargo".
    /// </summary>
    private static string HumanizeDlc(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        var trimmed = value.Replace('_', ' ').Trim();
        if (trimmed.StartsWith("dlc ", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed["dlc ".Length..];
        }

        var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0
            ? value
            : string.Join(' ', words.Select(FormatWord));
    }

    /// <summary>
    /// A null manifest is treated as an empty part list, so every text field falls back to its
    /// placeholder.
    /// </summary>
    public static TruckDetails FromBlueprint(VehicleBlueprint blueprint)
    {
        ArgumentNullException.ThrowIfNull(blueprint);

        var parts = blueprint.Manifest?.Parts ?? new List<VehiclePartDto>();
        var chassis = FindPart(parts, "chassis");
        var engine = FindPart(parts, "engine");
        var cabin = FindPart(parts, "cabin");

        // A paint key repeated across paintJob parts, in any case, counts once.
        var paintCount = parts
            .Where(part => string.Equals(part.Category, "paintJob", StringComparison.OrdinalIgnoreCase))
            .SelectMany(part => part.PaintValues.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        // The accessory count falls back to the referenced unit count only when the manifest is
        // absent. The model name comes from the chassis path.
        return new TruckDetails
        {
            UnitId = blueprint.Vehicle.Id,
            Model = ExtractModel(chassis?.DataPath) ?? "Unknown truck",
            Engine = HumanizeFile(engine?.DataPath) ?? "—",
            Chassis = HumanizeFile(chassis?.DataPath) ?? "—",
            Cabin = HumanizeFile(cabin?.DataPath) ?? "—",
            AccessoryCount = blueprint.Manifest?.ResolvedAccessoryCount ?? blueprint.ReferencedUnits.Count,
            PaintColorCount = paintCount,
            DlcHints = blueprint.Manifest?.DlcHints ?? new List<string>()
        };
    }

    /// <summary>
    /// Returns the first part in list order whose slot contains the token as a substring, or whose
    /// path has it as a whole folder such as "/engine/".
    /// </summary>
    private static VehiclePartDto? FindPart(IReadOnlyList<VehiclePartDto> parts, string token) =>
        parts.FirstOrDefault(part =>
            (part.Slot?.Contains(token, StringComparison.OrdinalIgnoreCase) ?? false) ||
            (part.DataPath?.Contains($"/{token}/", StringComparison.OrdinalIgnoreCase) ?? false));

    /// <summary>
    /// Takes the folder after "/truck/" as the slug, e.g. ".../truck/abc_x1/chassis.sii" gives "ABC
    /// X1".
    /// </summary>
    private static string? ExtractModel(string? dataPath)
    {
        if (string.IsNullOrWhiteSpace(dataPath))
        {
            return null;
        }

        var markerIndex = dataPath.IndexOf("/truck/", StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return null;
        }

        var remainder = dataPath[(markerIndex + "/truck/".Length)..];
        var slashIndex = remainder.IndexOf('/');
        var slug = slashIndex >= 0 ? remainder[..slashIndex] : remainder;
        return string.IsNullOrWhiteSpace(slug) ? null : HumanizeSlug(slug);
    }

    /// <summary>
    /// Backslashes count as separators, and a path ending in a slash yields null.
    /// </summary>
    private static string? HumanizeFile(string? dataPath)
    {
        if (string.IsNullOrWhiteSpace(dataPath))
        {
            return null;
        }

        var fileName = dataPath.Replace('\\', '/').Split('/').LastOrDefault();
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        return HumanizeSlug(Path.GetFileNameWithoutExtension(fileName));
    }

    /// <summary>
    /// Dots also split words, and input that is blank after trimming is returned unchanged.
    /// </summary>
    private static string HumanizeSlug(string value)
    {
        var normalized = value.Replace("_", " ", StringComparison.Ordinal)
            .Replace(".", " ", StringComparison.Ordinal)
            .Trim();

        if (normalized.Length == 0)
        {
            return value;
        }

        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0
            ? value
            : string.Join(' ', words.Select(FormatWord));
    }

    /// <summary>
    /// A word with a digit is uppercased unless it starts with one. Other words of up to three
    /// letters become all caps, e.g. "cab" gives "CAB", and longer ones get a capital first letter.
    /// </summary>
    private static string FormatWord(string word)
    {
        if (word.Length == 0)
        {
            return word;
        }

        if (word.Any(char.IsDigit))
        {
            return char.IsDigit(word[0]) ? word : word.ToUpperInvariant();
        }

        return word.Length <= 3
            ? word.ToUpperInvariant()
            : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();
    }
}
