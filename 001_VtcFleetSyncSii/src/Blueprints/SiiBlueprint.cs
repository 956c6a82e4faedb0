using System.Text.Json;
using System.Text.Json.Serialization;
using VtcFleetSync.Sii.Parsing;

namespace VtcFleetSync.Sii.Blueprints;

/// <summary>A polymorphic JSON representation of a single SII value.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(SiiStringValueDto), "string")]
[JsonDerivedType(typeof(SiiIntegerValueDto), "int")]
[JsonDerivedType(typeof(SiiFloatValueDto), "float")]
[JsonDerivedType(typeof(SiiHexValueDto), "hexFloat")]
[JsonDerivedType(typeof(SiiBooleanValueDto), "bool")]
[JsonDerivedType(typeof(SiiNullValueDto), "null")]
[JsonDerivedType(typeof(SiiReferenceValueDto), "reference")]
[JsonDerivedType(typeof(SiiTokenValueDto), "token")]
[JsonDerivedType(typeof(SiiVectorValueDto), "vector")]
[JsonDerivedType(typeof(SiiObjectValueDto), "object")]
[JsonDerivedType(typeof(SiiSequenceValueDto), "sequence")]
public abstract class SiiValueDto
{
    protected SiiValueDto() { }
}

public sealed class SiiStringValueDto : SiiValueDto { public string Value { get; set; } = string.Empty; }
public sealed class SiiIntegerValueDto : SiiValueDto { public long Value { get; set; } }
public sealed class SiiFloatValueDto : SiiValueDto { public double Value { get; set; } }
/// <summary>
/// Raw keeps the exact '&amp;' text; Value is filled only when the handle could be read as float
/// bits, and null otherwise.
/// </summary>
public sealed class SiiHexValueDto : SiiValueDto { public string Raw { get; set; } = string.Empty; public double? Value { get; set; } }
