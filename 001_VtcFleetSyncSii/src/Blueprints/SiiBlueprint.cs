/*
 * Declares the abstract base for the JSON form of one SII value. System.Text.Json writes a "kind"
 * property and reads it back to choose among eleven derived DTO types: string, int, float,
 * hexFloat, bool, null, reference, token, vector, object and sequence.
 */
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
public abstract partial class SiiValueDto
{
    /// <summary>
    /// The constructor is protected, so only derived types can be created. On deserialization the
    /// serializer builds the concrete type named by the "kind" discriminator.
    /// </summary>
    protected SiiValueDto() { }
}
