using System.Text.Json;
using System.Text.Json.Serialization;

namespace VtcFleetSync.Sii.Blueprints;

/// <summary>
/// JSON-serializable node for a parsed SiiNunit value.
/// </summary>
public abstract partial class SiiValueDto
{
}

/// <summary>
/// JSON-serializable scalar string value.
/// </summary>
public sealed class SiiStringValueDto : SiiValueDto
{
    /// <summary>
    /// Gets or sets the string value.
    /// </summary>
    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// JSON-serializable integer scalar value.
/// </summary>
public sealed class SiiIntegerValueDto : SiiValueDto
{
    /// <summary>
    /// Gets or sets the integer value.
    /// </summary>
    public long Value { get; set; }
}

/// <summary>
/// JSON-serializable floating-point scalar value.
/// </summary>
public sealed class SiiFloatValueDto : SiiValueDto
{
    /// <summary>
    /// Gets or sets the floating-point value.
    /// </summary>
    public double Value { get; set; }
}

/// <summary>
/// JSON-serializable hexadecimal scalar value.
/// </summary>
public sealed class SiiHexValueDto : SiiValueDto
{
    /// <summary>
    /// Gets or sets the original SII literal.
    /// </summary>
    public string? Raw { get; set; }

    /// <summary>
    /// Gets or sets the numeric interpretation when available.
    /// </summary>
    public double? Value { get; set; }
}

/// <summary>
/// JSON-serializable boolean scalar value.
/// </summary>
public sealed class SiiBooleanValueDto : SiiValueDto
{
    /// <summary>
    /// Gets or sets the boolean value.
    /// </summary>
    public bool Value { get; set; }
}

/// <summary>
/// JSON-serializable SII null value.
/// </summary>
public sealed class SiiNullValueDto : SiiValueDto
{
}

/// <summary>
/// JSON-serializable reference value.
/// </summary>
public sealed class SiiReferenceValueDto : SiiValueDto
{
    /// <summary>
    /// Gets or sets the referenced unit identifier.
    /// </summary>
    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// JSON-serializable token value.
/// </summary>
public sealed class SiiTokenValueDto : SiiValueDto
{
    /// <summary>
    /// Gets or sets the token text.
    /// </summary>
    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// JSON-serializable vector value.
/// </summary>
public sealed class SiiVectorValueDto : SiiValueDto
{
    /// <summary>
    /// Gets or sets the vector components.
    /// </summary>
    public List<SiiValueDto> Components { get; set; } = [];

    /// <summary>
    /// Gets or sets the source delimiter style, either <c>comma</c> or <c>quaternion</c>.
    /// </summary>
    public string Style { get; set; } = "comma";
}

/// <summary>
/// JSON-serializable object/block value.
/// </summary>
public sealed class SiiObjectValueDto : SiiValueDto
{
    /// <summary>
    /// Gets or sets nested attributes.
    /// </summary>
    public List<SiiAttributeDto> Attributes { get; set; } = [];
}

/// <summary>
/// JSON-serializable sequence value.
/// </summary>
public sealed class SiiSequenceValueDto : SiiValueDto
{
    /// <summary>
    /// Gets or sets the sequence values.
    /// </summary>
    public List<SiiValueDto> Values { get; set; } = [];
}

/// <summary>
/// JSON-serializable named SII attribute.
/// </summary>
public sealed class SiiAttributeDto
{
    /// <summary>
    /// Gets or sets the attribute name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the attribute value.
    /// </summary>
    public SiiValueDto Value { get; set; } = new SiiNullValueDto();
}

/// <summary>
/// JSON-serializable SiiNunit unit.
/// </summary>
public sealed class SiiUnitDto
{
    /// <summary>
    /// Gets or sets the unit type.
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the unit identifier.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets top-level attributes.
    /// </summary>
    public List<SiiAttributeDto> Attributes { get; set; } = [];

    /// <summary>
    /// Finds an attribute by exact name.
    /// </summary>
    /// <param name="name">The attribute name.</param>
    /// <returns>The matching attribute, or null.</returns>
    public SiiAttributeDto? FindAttribute(string name)
    {
        // Throws on a null name instead of treating it as "no match".
        ArgumentNullException.ThrowIfNull(name);
        for (var index = 0; index < Attributes.Count; index++)
        {
            // Names match ordinally and case-sensitively. The first match wins, so with duplicate
            // names any later entries are ignored.
            if (string.Equals(Attributes[index].Name, name, StringComparison.Ordinal))
            {
                return Attributes[index];
            }
        }

        return null;
    }

    /// <summary>
    /// Gets a scalar/vector string-like attribute value.
    /// </summary>
    /// <param name="name">The attribute name.</param>
    /// <returns>The string value, or null.</returns>
    public string? GetString(string name)
    {
        // Returns null both when the attribute is missing and when it holds some other kind, such
        // as a token or reference, so callers cannot tell these cases apart.
        return (FindAttribute(name)?.Value as SiiStringValueDto)?.Value;
    }

    /// <summary>
    /// Gets a scalar/reference attribute value.
    /// </summary>
    /// <param name="name">The attribute name.</param>
    /// <returns>The reference value, or null.</returns>
    public string? GetReference(string name)
    {
        // Only a reference value counts here. A string that holds an id returns null.
        return (FindAttribute(name)?.Value as SiiReferenceValueDto)?.Value;
    }
}

/// <summary>
/// Portable extracted vehicle blueprint.
/// </summary>
public sealed class VehicleBlueprint
{
    /// <summary>
    /// The current blueprint schema version.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// The current blueprint JSON payload kind.
    /// </summary>
    public const string CurrentKind = "vtc-fleet-sync.vehicle-blueprint";

    /// <summary>
    /// Gets or sets the blueprint schema version.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>
    /// Gets or sets the blueprint payload kind.
    /// </summary>
    public string Kind { get; set; } = CurrentKind;

    /// <summary>
    /// Gets or sets the UTC extraction timestamp.
    /// </summary>
    public DateTimeOffset ExtractedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets or sets information about the source savegame.
    /// </summary>
    public BlueprintSourceDto? Source { get; set; }

    /// <summary>
    /// Gets or sets the exact exported active-vehicle payload.
    /// </summary>
    public SiiUnitDto Vehicle { get; set; } = new();

    /// <summary>
    /// Gets or sets optional editor/debug manifest data derived from the exact exported payload.
    /// </summary>
    public VehicleManifestDto? Manifest { get; set; }

    /// <summary>
    /// Gets or sets exact units referenced by the vehicle, recursively closed over transitive references.
    /// </summary>
    public List<SiiUnitDto> ReferencedUnits { get; set; } = [];

    /// <summary>
    /// Gets or sets non-fatal exact-export warnings.
    /// </summary>
    public List<BlueprintWarningDto> Warnings { get; set; } = [];
}

/// <summary>
/// Source metadata for a vehicle blueprint.
/// </summary>
public sealed class BlueprintSourceDto
{
    /// <summary>
    /// Gets or sets the source savegame file name only.
    /// </summary>
    public string? SavegameFileName { get; set; }

    /// <summary>
    /// Gets or sets the SHA-256 hash of the decoded (decompressed) savegame SII bytes.
    /// </summary>
    public string? SavegameSha256 { get; set; }

    /// <summary>
    /// Gets or sets the raw active vehicle unit identifier from the source save.
    /// </summary>
    public string? SourceVehicleId { get; set; }

    /// <summary>
    /// Gets or sets the save/game version text captured at extraction.
    /// </summary>
    public string? GameVersion { get; set; }
}

/// <summary>
/// Summarized vehicle structure.
/// </summary>
public sealed class VehicleManifestDto
{
    /// <summary>
    /// Gets or sets the declared accessory count from the vehicle unit.
    /// </summary>
    public int? DeclaredAccessoryCount { get; set; }

    /// <summary>
    /// Gets or sets accessory references that resolved to vehicle accessory units.
    /// </summary>
    public int ResolvedAccessoryCount { get; set; }

    /// <summary>
    /// Gets or sets classified manifest parts.
    /// </summary>
    public List<VehiclePartDto> Parts { get; set; } = [];

    /// <summary>
    /// Gets or sets hints about downloadable content the vehicle may depend on.
    /// </summary>
    public List<string> DlcHints { get; set; } = [];

    /// <summary>
    /// Gets or sets referenced unit identifiers that could not be resolved.
    /// </summary>
    public List<string> MissingUnitReferences { get; set; } = [];

    /// <summary>
    /// Gets or sets free-form manifest notes.
    /// </summary>
    public List<string> Notes { get; set; } = [];
}

/// <summary>
/// One discovered vehicle part or accessory.
/// </summary>
public sealed class VehiclePartDto
{
    /// <summary>
    /// Gets or sets the source unit identifier.
    /// </summary>
    public string UnitId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the source unit type.
    /// </summary>
    public string UnitType { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the inferred part category.
    /// </summary>
    public string Category { get; set; } = "other";

    /// <summary>
    /// Gets or sets the exact inferred vehicle slot name, when one can be derived.
    /// </summary>
    public string? Slot { get; set; }

    /// <summary>
    /// Gets or sets the exact attribute path through which this part is reachable from the vehicle unit, when known.
    /// </summary>
    public string? DataPath { get; set; }

    /// <summary>
    /// Gets or sets paint-related scalar values.
    /// </summary>
    public Dictionary<string, SiiValueDto> PaintValues { get; set; } = [];

    /// <summary>
    /// Gets or sets normalized wear, when exposed by the unit.
    /// </summary>
    public double? Wear { get; set; }
}

/// <summary>
/// A policy warning or unsupported construct leniently preserved during export.
/// </summary>
public sealed class BlueprintWarningDto
{
    /// <summary>
    /// Gets or sets the warning code.
    /// </summary>
    public string Code { get; set; } = "warning";

    /// <summary>
    /// Gets or sets the human-readable warning.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the related unit identifier, when known.
    /// </summary>
    public string? UnitId { get; set; }

    /// <summary>
    /// Gets or sets the related attribute name, when known.
    /// </summary>
    public string? AttributeName { get; set; }
}

/// <summary>
/// Converts the parsed tree into DTOs with one DTO per value. Unsupported value kinds throw instead
/// of being skipped, so an exported payload never silently loses data.
/// </summary>
internal static class SiiPayloadMapper
{
    public static SiiUnitDto ToDto(SiiUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        return new SiiUnitDto
        {
            Type = unit.Type,
            Id = unit.Id,
            Attributes = unit.Attributes.Select(ToDto).ToList(),
        };
    }

    private static SiiAttributeDto ToDto(SiiAttribute attribute)
    {
        return new SiiAttributeDto
        {
            Name = attribute.Name,
            Value = ToDto(attribute.Value),
        };
    }

    internal static SiiValueDto ToDto(SiiValue value)
    {
        switch (value)
        {
            case SiiScalarValue scalar:
                return ToDto(scalar);
            case SiiVectorValue vector:
                return new SiiVectorValueDto
                {
                    Components = vector.Components.Select(ToDto).ToList(),
                    Style = vector.QuaternionStyle ? "quaternion" : "comma",
                };
            case SiiObjectValue obj:
                return new SiiObjectValueDto { Attributes = obj.Attributes.Select(ToDto).ToList() };
            case SiiSequenceValue sequence:
                return new SiiSequenceValueDto { Values = sequence.Values.Select(ToDto).ToList() };
            default:
                // Reaching this means the parser has a value kind that the mapper does not know.
                throw new InvalidOperationException($"Unsupported SII value type '{value.GetType().Name}'.");
        }
    }

    private static SiiValueDto ToDto(SiiScalarValue scalar)
    {
        return scalar.ScalarKind switch
        {
            SiiScalarKind.String => new SiiStringValueDto { Value = scalar.StringValue ?? string.Empty },
            SiiScalarKind.Integer => new SiiIntegerValueDto { Value = scalar.IntegerValue ?? 0L },
            SiiScalarKind.Float => new SiiFloatValueDto { Value = scalar.NumberValue ?? 0D },
            SiiScalarKind.Hex => new SiiHexValueDto
            {
                Raw = scalar.Raw,
                Value = scalar.NumberValue is { } number && double.IsFinite(number) ? number : null,
            },
            SiiScalarKind.Boolean => new SiiBooleanValueDto { Value = scalar.BooleanValue == true },
            SiiScalarKind.Null => new SiiNullValueDto(),
            SiiScalarKind.Reference => new SiiReferenceValueDto { Value = scalar.ReferenceId ?? string.Empty },
            SiiScalarKind.Token => new SiiTokenValueDto { Value = scalar.TokenValue ?? string.Empty },
            _ => throw new InvalidOperationException($"Unsupported scalar kind '{scalar.ScalarKind}'."),
        };
    }
}

internal readonly record struct SiiReferenceOccurrence(string TargetId, string AttributePath);

internal static class SiiReferenceWalker
{
    /// <summary>
    /// Walks attributes depth-first in document order and yields each reference with a dotted path
    /// from the top-level attribute name. Scalars other than references yield nothing. The walk is
    /// lazy, so nothing runs until the caller enumerates.
    /// </summary>
    public static IEnumerable<SiiReferenceOccurrence> Enumerate(IEnumerable<SiiAttributeDto> attributes)
    {
        foreach (var attribute in attributes)
        {
            foreach (var occurrence in EnumerateValue(attribute.Value, attribute.Name))
            {
                yield return occurrence;
            }
        }
    }

    private static IEnumerable<SiiReferenceOccurrence> EnumerateValue(SiiValueDto value, string path)
    {
        switch (value)
        {
            // Every reference DTO is yielded, even one whose value is empty, because the mapper
            // turns a missing reference id into an empty string rather than dropping it.
            case SiiReferenceValueDto reference:
                yield return new SiiReferenceOccurrence(reference.Value, path);
                yield break;
            case SiiObjectValueDto obj:
                foreach (var nested in obj.Attributes)
                {
                    foreach (var occurrence in EnumerateValue(nested.Value, path + "." + nested.Name))
                    {
                        yield return occurrence;
                    }
                }

                yield break;
            case SiiVectorValueDto vector:
                for (var index = 0; index < vector.Components.Count; index++)
                {
                    // Vector components get a bracketed index path, e.g. "pos[2]"; sequences use
                    // angle brackets instead, so the two container kinds stay distinguishable in
                    // the path.
                    foreach (var occurrence in EnumerateValue(vector.Components[index], $"{path}[{index}]"))
                    {
                        yield return occurrence;
                    }
                }

                yield break;
            case SiiSequenceValueDto sequence:
                for (var index = 0; index < sequence.Values.Count; index++)
                {
                    // Sequence items use angle brackets, e.g. "accessories<3>", and nested object
                    // attributes append ".name", giving paths like "data<0>.part".
                    foreach (var occurrence in EnumerateValue(sequence.Values[index], $"{path}<{index}>"))
                    {
                        yield return occurrence;
                    }
                }

                yield break;
            default:
                yield break;
        }
    }
}

/// <summary>
/// Same walk and path format as the DTO walker, but over the parsed tree, so occurrences can be
/// listed before any mapping to DTOs.
/// </summary>
internal static class SiiAstReferenceWalker
{
    public static IEnumerable<SiiReferenceOccurrence> Enumerate(SiiUnit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        foreach (var attribute in unit.Attributes)
        {
            foreach (var occurrence in EnumerateValue(attribute.Value, attribute.Name))
            {
                yield return occurrence;
            }
        }
    }

    public static IEnumerable<SiiReferenceOccurrence> EnumerateValue(SiiValue value, string path)
    {
        switch (value)
        {
            // Only non-empty reference ids are yielded, so a null or empty reference scalar
            // produces no occurrence here, while the DTO walker yields every reference including
            // empty ones.
            case SiiScalarValue { ScalarKind: SiiScalarKind.Reference, ReferenceId.Length: > 0 } reference:
                yield return new SiiReferenceOccurrence(reference.ReferenceId!, path);
                yield break;
            case SiiObjectValue obj:
                foreach (var nested in obj.Attributes)
                {
                    foreach (var occurrence in EnumerateValue(nested.Value, path + "." + nested.Name))
                    {
                        yield return occurrence;
                    }
                }

                yield break;
            case SiiVectorValue vector:
                for (var index = 0; index < vector.Components.Count; index++)
                {
                    foreach (var occurrence in EnumerateValue(vector.Components[index], $"{path}[{index}]"))
                    {
                        yield return occurrence;
                    }
                }

                yield break;
            case SiiSequenceValue sequence:
                for (var index = 0; index < sequence.Values.Count; index++)
                {
                    foreach (var occurrence in EnumerateValue(sequence.Values[index], $"{path}<{index}>"))
                    {
                        yield return occurrence;
                    }
                }

                yield break;
            default:
                yield break;
        }
    }
}

internal static class SiiPayloadCloner
{
    /// <summary>
    /// Builds a deep copy of every nested value, so changing the clone never changes the source.
    /// When newId is null the original identifier is kept. Passing the same map for every unit
    /// keeps cross-references consistent.
    /// </summary>
    public static SiiUnitDto CloneUnit(
        SiiUnitDto source,
        IReadOnlyDictionary<string, string>? idMap = null,
        string? newId = null)
    {
        return new SiiUnitDto
        {
            Type = source.Type,
            Id = newId ?? source.Id,
            Attributes = CloneAttributes(source.Attributes, idMap),
        };
    }

    public static List<SiiAttributeDto> CloneAttributes(
        IEnumerable<SiiAttributeDto> attributes,
        IReadOnlyDictionary<string, string>? idMap = null)
    {
        return attributes
            .Select(attribute => new SiiAttributeDto
            {
                Name = attribute.Name,
                Value = CloneValue(attribute.Value, idMap),
            })
            .ToList();
    }

    private static SiiValueDto CloneValue(
        SiiValueDto value,
        IReadOnlyDictionary<string, string>? idMap)
    {
        return value switch
        {
            SiiStringValueDto source => new SiiStringValueDto { Value = source.Value },
            SiiIntegerValueDto source => new SiiIntegerValueDto { Value = source.Value },
            SiiFloatValueDto source => new SiiFloatValueDto { Value = source.Value },
            SiiHexValueDto source => new SiiHexValueDto { Raw = source.Raw, Value = source.Value },
            SiiBooleanValueDto source => new SiiBooleanValueDto { Value = source.Value },
            SiiNullValueDto => new SiiNullValueDto(),
            SiiReferenceValueDto source => new SiiReferenceValueDto
            {
                Value = idMap is not null && idMap.TryGetValue(source.Value, out var mapped)
                    ? mapped
                    : source.Value,
            },
            SiiTokenValueDto source => new SiiTokenValueDto { Value = source.Value },
            SiiVectorValueDto source => new SiiVectorValueDto
            {
                Style = source.Style,
                Components = source.Components.Select(component => CloneValue(component, idMap)).ToList(),
            },
            SiiObjectValueDto source => new SiiObjectValueDto
            {
                Attributes = CloneAttributes(source.Attributes, idMap),
            },
            SiiSequenceValueDto source => new SiiSequenceValueDto
            {
                Values = source.Values.Select(item => CloneValue(item, idMap)).ToList(),
            },
            _ => throw new SiiException(
                SiiErrorCode.InvalidBlueprint,
                $"Unsupported JSON value type '{value.GetType().Name}'."),
        };
    }
}
