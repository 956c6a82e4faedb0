/*
 * Checks a vehicle blueprint and throws SiiException at the first problem found, returning
 * normally only when every check passes. Validate checks the schema version, kind and root vehicle
 * unit, then puts the root first in one list with the referenced units. For each unit it enforces
 * the unit and attribute limits and unique IDs, and walks the attributes through
 * ValidateAttributes and ValidateValue, which recurse into nested objects, vector components and
 * sequence entries with depth plus one. The vehicle's accessories count is checked against its
 * indexed accessories[n] attributes last.
 */
using System.Globalization;

namespace VtcFleetSync.Sii.Blueprints;

/// <summary>
/// Validates a vehicle blueprint independently of the game version.
/// </summary>
public static class VehicleBlueprintValidator
{
    /// <summary>The maximum unit count allowed in one blueprint.</summary>
    public const int MaxUnits = 4_096;

    /// <summary>The maximum attribute count allowed across one blueprint.</summary>
    public const int MaxAttributes = 250_000;

    /// <summary>The highest nesting depth of a structured blueprint value.</summary>
    public const int MaxValueDepth = 64;

    /// <summary>Validates a blueprint.</summary>
    public static void Validate(VehicleBlueprint blueprint)
    {
        ArgumentNullException.ThrowIfNull(blueprint);

        if (blueprint.SchemaVersion != 1)
        {
            throw new SiiException(
                SiiErrorCode.UnsupportedBlueprintVersion,
                $"Blueprint schema version {blueprint.SchemaVersion} is not supported. " +
                $"This client supports version {1}.");
        }

        if (!string.Equals(blueprint.Kind, "vtc-fleet-sync.vehicle-blueprint", StringComparison.Ordinal))
        {
            throw Invalid("Blueprint kind must be 'vtc-fleet-sync.vehicle-blueprint'.");
        }

        if (blueprint.Vehicle is null)
        {
            throw Invalid("The blueprint does not contain a vehicle unit.");
        }

        if (!string.Equals(blueprint.Vehicle.Type, "vehicle", StringComparison.Ordinal))
        {
            throw Invalid($"The root blueprint unit must be of type 'vehicle', not '{blueprint.Vehicle.Type}'.");
        }

        // The root header is checked here and again in the loop below, so a malformed root fails
        // before the unit count is considered.
        ValidateUnitHeader(blueprint.Vehicle);

        // The root goes in first, so if a referenced unit reuses the vehicle's ID, the duplicate
        // is reported against the referenced unit.
        List<SiiUnitDto> units = new(1 + (blueprint.ReferencedUnits?.Count ?? 0))
        {
            blueprint.Vehicle
        };

        if (blueprint.ReferencedUnits is not null)
        {
            units.AddRange(blueprint.ReferencedUnits);
        }

        // The limit includes the root, so at most 4,095 referenced units are accepted.
        if (units.Count > MaxUnits)
        {
            throw Invalid($"The blueprint contains {units.Count} units; the limit is {MaxUnits}.");
        }

        // IDs compare ordinally, so "Truck" and "truck" are distinct and both allowed.
        HashSet<string> ids = new(StringComparer.Ordinal);
        int totalAttributes = 0;

        foreach (SiiUnitDto unit in units)
        {
            if (unit is null)
            {
                throw Invalid("The blueprint contains a null unit reference.");
            }

            ValidateUnitHeader(unit);

            if (!ids.Add(unit.Id))
            {
                throw Invalid($"The blueprint contains duplicate unit ID '{unit.Id}'.");
            }

            // The running total is checked after each unit, so validation stops at the first unit
            // that pushes the sum past 250,000. Only each unit's top-level list is counted;
            // attributes inside nested object values are not added.
            totalAttributes += unit.Attributes?.Count ?? 0;

            if (totalAttributes > MaxAttributes)
            {
                throw Invalid($"The blueprint exceeds the {MaxAttributes:N0} attribute safety limit.");
            }

            // Top-level values start at depth 0, which gives the depth limit its full range for
            // nested values.
            ValidateAttributes(unit.Attributes, unit.Id, depth: 0);
        }

        ValidateAccessoryDeclaration(blueprint.Vehicle);
    }

    private static void ValidateUnitHeader(SiiUnitDto unit)
    {
        ValidateAtom(unit.Type, "unit type");
        ValidateAtom(unit.Id, "unit ID");
        if (unit.Attributes is null)
        {
            throw Invalid($"Unit '{unit.Id}' has a null attribute list.");
        }
    }

    private static void ValidateAttributes(
        List<SiiAttributeDto> attributes,
        string unitId,
        int depth)
    {
        if (attributes is null)
        {
            throw Invalid($"Unit '{unitId}' has a null attribute list.");
        }

        foreach (SiiAttributeDto attribute in attributes)
        {
            if (attribute is null)
            {
                throw Invalid($"Unit '{unitId}' contains a null attribute.");
            }

            ValidateAttributeName(attribute.Name, unitId);
            if (attribute.Value is null)
            {
                throw Invalid($"Attribute '{attribute.Name}' on unit '{unitId}' has no value.");
            }

            ValidateValue(attribute.Value, unitId, attribute.Name, depth);
        }
    }

    private static void ValidateValue(
        SiiValueDto value,
        string unitId,
        string attributeName,
        int depth)
    {
        // Values at depth 0 through 64 pass and depth 65 throws. Each nested object's attributes,
        // and each vector component or sequence entry, adds one level.
        if (depth > MaxValueDepth)
        {
            throw Invalid($"Attribute '{attributeName}' on unit '{unitId}' exceeds the maximum nesting depth.");
        }

        switch (value)
        {
            // Guarded cases come before their unguarded counterparts, so a null string or
            // non-finite float is rejected before the plain case would accept it.
            case SiiStringValueDto unsafeString
                when unsafeString.Value is null:
                throw Invalid($"Attribute '{attributeName}' on unit '{unitId}' has a null string.");
            case SiiStringValueDto:
            case SiiIntegerValueDto:
            case SiiBooleanValueDto:
            case SiiNullValueDto:
                break;

            // Rejects NaN and both infinities; any finite double passes.
            case SiiFloatValueDto floatValue
                when !double.IsFinite(floatValue.Value):
                throw Invalid($"Attribute '{attributeName}' on unit '{unitId}' contains a non-finite float.");
            case SiiFloatValueDto:
                break;

            case SiiHexValueDto hexValue:
                ValidateHexValue(hexValue, unitId, attributeName);
                break;

            case SiiReferenceValueDto reference:
                ValidateReference(reference, unitId, attributeName);
                break;

            case SiiTokenValueDto token:
                ValidateToken(token, unitId, attributeName);
                break;

            // Vector checks run in order: the component list must be non-null, then the style must
            // be exactly "comma" or "quaternion" (ordinal, case-sensitive), then each component is
            // checked. An empty component list passes.
            case SiiVectorValueDto vector when vector.Components is null:
                throw Invalid($"Attribute '{attributeName}' on unit '{unitId}' has a null vector component list.");
            case SiiVectorValueDto vector
                when !string.Equals(vector.Style, "comma", StringComparison.Ordinal)
                     && !string.Equals(vector.Style, "quaternion", StringComparison.Ordinal):
                throw Invalid(
                    $"Attribute '{attributeName}' on unit '{unitId}' has unsupported vector style '{vector.Style}'.");
            case SiiVectorValueDto vector:
                foreach (SiiValueDto component in vector.Components)
                {
                    if (component is null)
                    {
                        throw Invalid($"Attribute '{attributeName}' on unit '{unitId}' has a null vector component.");
                    }

                    // Components may only be scalar kinds. Each one is still passed through
                    // ValidateValue, so a float component must be finite and a token component
                    // gets the token checks.
                    if (component is SiiObjectValueDto
                        or SiiVectorValueDto
                        or SiiSequenceValueDto)
                    {
                        throw Invalid(
                            $"Attribute '{attributeName}' on unit '{unitId}' has a non-scalar vector component.");
                    }

                    ValidateValue(component, unitId, attributeName, depth + 1);
                }
                break;

            case SiiObjectValueDto nested:
                ValidateAttributes(nested.Attributes, unitId, depth + 1);
                break;

            // A sequence needs a non-null list of at least two entries, and every entry must be a
            // vector. Each vector is then validated at depth plus one, so a single vector, or one
            // vector plus a string, is rejected.
            case SiiSequenceValueDto sequence when sequence.Values is null:
                throw Invalid($"Attribute '{attributeName}' on unit '{unitId}' has a null sequence list.");
            case SiiSequenceValueDto sequence when sequence.Values.Count < 2:
                throw Invalid(
                    $"Attribute '{attributeName}' on unit '{unitId}' has a sequence with fewer " +
                    "than two values. SII sequences are adjacent vec8 vector groups.");
            case SiiSequenceValueDto sequence:
                foreach (SiiValueDto sequenceValue in sequence.Values)
                {
                    if (sequenceValue is null)
                    {
                        throw Invalid($"Attribute '{attributeName}' on unit '{unitId}' has a null sequence value.");
                    }

                    if (sequenceValue is not SiiVectorValueDto)
                    {
                        throw Invalid(
                            $"Attribute '{attributeName}' on unit '{unitId}' has a non-vector sequence value. " +
                            "SII value sequences are only used for adjacent vec8 vector groups.");
                    }

                    ValidateValue(sequenceValue, unitId, attributeName, depth + 1);
                }
                break;

            // Catches any value type not matched above and names its runtime type in the message.
            default:
                throw Invalid(
                    $"Attribute '{attributeName}' on unit '{unitId}' uses unsupported value type '{value.GetType().Name}'.");
        }
    }

    private static void ValidateReference(
        SiiReferenceValueDto value,
        string unitId,
        string attributeName)
    {
        // ValidateAtom runs first, so the value is non-empty with no whitespace, and
        // IsReferenceLexeme can safely read its first character.
        ValidateAtom(value.Value, "reference");
        if (!IsReferenceLexeme(value.Value))
        {
            throw Invalid(
                $"Attribute '{attributeName}' on unit '{unitId}' has reference '{value.Value}'. " +
                "SII unit references must start with '_nameless.' or '.'.");
        }
    }

    private static void ValidateToken(
        SiiTokenValueDto value,
        string unitId,
        string attributeName)
    {
        // A token must not read like any other scalar kind. The checks run in order: hex float,
        // boolean or null, integer, float, then reference. ValidateAtom guarantees a first
        // character, which the hex check reads.
        ValidateAtom(value.Value, "token");

        string text = value.Value;
        // For example, "&ff" is rejected, while a lone "&" or "&zz" passes this check.
        if (text[0] == '&' && text.Length > 1 && text[1..].All(char.IsAsciiHexDigit))
        {
            throw Invalid(
                $"Attribute '{attributeName}' on unit '{unitId}' has token '{text}' that would be " +
                "parsed as a hex float.");
        }

        if (text is "true" or "false" or "null" or "nil")
        {
            throw Invalid(
                $"Attribute '{attributeName}' on unit '{unitId}' has token '{text}' that would be " +
                "parsed as a boolean or null.");
        }

        // Only a leading sign is allowed, so "-42" and "+7" are rejected. A 20-digit run overflows
        // long, fails TryParse, has no '.' or exponent, and is accepted as a token.
        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
        {
            throw Invalid(
                $"Attribute '{attributeName}' on unit '{unitId}' has token '{text}' that would be " +
                "parsed as an integer.");
        }

        // Only texts with a decimal point or exponent are tried as floats, so "1.5" and "2E3" are
        // rejected. "1e999" parses to infinity, fails the finite test and stays a valid token.
        if ((text.IndexOf('.') >= 0 || text.IndexOf('e') >= 0 || text.IndexOf('E') >= 0) &&
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double candidateNumber) &&
            double.IsFinite(candidateNumber))
        {
            throw Invalid(
                $"Attribute '{attributeName}' on unit '{unitId}' has token '{text}' that would be " +
                "parsed as a float.");
        }

        if (IsReferenceLexeme(text))
        {
            throw Invalid(
                $"Attribute '{attributeName}' on unit '{unitId}' has token '{text}' that would be " +
                "parsed as a unit reference.");
        }
    }

    /// <summary>
    /// The caller must pass a non-empty string, because the first character is read without a
    /// length check.
    /// </summary>
    private static bool IsReferenceLexeme(string value)
    {
        return value.StartsWith("_nameless.", StringComparison.Ordinal)
            || value[0] == '.';
    }

    private static void ValidateHexValue(
        SiiHexValueDto value,
        string unitId,
        string attributeName)
    {
        // A raw form takes precedence and must be '&' followed by 2 to 16 ASCII hex digits, a
        // total length of 3 to 17. For example, "&ff" passes and "&f" fails. When Raw is present,
        // Value is not examined.
        if (!string.IsNullOrEmpty(value.Raw))
        {
            if (value.Raw[0] != '&'
                || value.Raw.Length is < 3 or > 17
                || !value.Raw.AsSpan(1).ToArray().All(char.IsAsciiHexDigit))
            {
                throw Invalid(
                    $"Attribute '{attributeName}' on unit '{unitId}' has invalid hex float '{value.Raw}'.");
            }

            return;
        }

        // Without a raw form, the numeric Value must be present and finite.
        if (value.Value is not { } number || !double.IsFinite(number))
        {
            throw Invalid(
                $"Attribute '{attributeName}' on unit '{unitId}' needs a raw hex float or a finite numeric value.");
        }
    }

    private static void ValidateAccessoryDeclaration(SiiUnitDto vehicle)
    {
        SiiAttributeDto? declaration = vehicle.FindAttribute("accessories");
        int? expectedCount = null;
        if (declaration is not null)
        {
            // The declared count must be an integer from 0 to 4,096, so the cast to int below
            // cannot overflow.
            if (declaration.Value is not SiiIntegerValueDto count ||
                count.Value is < 0 or > MaxUnits)
            {
                throw Invalid(
                    $"The vehicle 'accessories' count must be an integer between 0 and {MaxUnits}.");
            }

            expectedCount = (int)count.Value;
        }

        // Keys are parsed indexes rather than names, so "accessories[1]" and "accessories[01]"
        // both map to 1 and are reported as duplicates.
        SortedDictionary<int, SiiReferenceValueDto> indexedAccessories = [];
        foreach (SiiAttributeDto attribute in vehicle.Attributes)
        {
            // Attributes whose names are not of the form accessories[n] are skipped, and so is the
            // plain "accessories" count itself.
            if (!TryParseIndexedName(attribute.Name, "accessories", out int index))
            {
                continue;
            }

            if (attribute.Value is not SiiReferenceValueDto reference ||
                string.IsNullOrWhiteSpace(reference.Value))
            {
                throw Invalid($"Vehicle attribute '{attribute.Name}' must be a unit reference.");
            }

            if (!indexedAccessories.TryAdd(index, reference))
            {
                throw Invalid($"Vehicle attribute '{attribute.Name}' is duplicated.");
            }
        }

        // Indexed entries without a count are an error. If there are neither, there is nothing to
        // check.
        if (expectedCount is null)
        {
            if (indexedAccessories.Count > 0)
            {
                throw Invalid("The vehicle has indexed accessory references but no 'accessories' count.");
            }

            return;
        }

        // Matching counts alone are not enough. With a count of 2 and indexes 0 and 5, this check
        // passes, but the loop below fails at index 1.
        if (indexedAccessories.Count != expectedCount.Value)
        {
            throw new SiiException(
                SiiErrorCode.AccessoryCountMismatch,
                $"The vehicle declares {expectedCount.Value} accessories but contains " +
                $"{indexedAccessories.Count} indexed accessory reference(s).");
        }

        for (int index = 0; index < expectedCount.Value; index++)
        {
            if (!indexedAccessories.ContainsKey(index))
            {
                throw new SiiException(
                    SiiErrorCode.AccessoryCountMismatch,
                    $"Vehicle accessory index {index} is missing; expected 0 through {expectedCount.Value - 1}.");
            }
        }
    }

    /// <summary>
    /// Extracts the text between "accessories[" and the final ']'. For "accessories[3]", the base
    /// length is 11, so the slice starts at 12 and has length 14 − 11 − 2 = 1, giving "3".
    /// NumberStyles.None rejects signs and spaces, and "accessories[]" yields an empty slice, which
    /// fails to parse.
    /// </summary>
    private static bool TryParseIndexedName(string name, string baseName, out int index)
    {
        index = -1;
        if (!name.StartsWith(baseName + "[", StringComparison.Ordinal) ||
            !name.EndsWith(']'))
        {
            return false;
        }

        return int.TryParse(
                   name.AsSpan(baseName.Length + 1, name.Length - baseName.Length - 2),
                   NumberStyles.None,
                   CultureInfo.InvariantCulture,
                   out index) &&
               index >= 0;
    }

    private static void ValidateAttributeName(string name, string unitId)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw Invalid($"Unit '{unitId}' has an empty attribute name.");
        }

        // Unlike atoms, attribute names may contain square brackets, since indexed names such as
        // accessories[0] need them.
        if (name.Any(char.IsWhiteSpace) || name.IndexOfAny(['{', '}', '(', ')', ':', ',', ';', '"']) >= 0)
        {
            throw Invalid($"Unit '{unitId}' has an illegal attribute name '{name}'.");
        }

        if (name[0] == '#' || name.StartsWith("//", StringComparison.Ordinal))
        {
            throw Invalid($"Unit '{unitId}' has an attribute name '{name}' that looks like a comment.");
        }

        // Only the counts of '[' and ']' are compared, not their order. "a[0" fails this check and
        // "a[0]" passes.
        if (name.Count(c => c == '[') != name.Count(c => c == ']'))
        {
            throw Invalid($"Unit '{unitId}' has unbalanced brackets in attribute name '{name}'.");
        }
    }

    /// <summary>
    /// An atom must be non-blank, contain no whitespace and none of the structural characters,
    /// including brackets, and must not begin with '#' or "//". The first check guarantees a first
    /// character for the comment test.
    /// </summary>
    private static void ValidateAtom(string? value, string description)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Any(char.IsWhiteSpace) ||
            value.IndexOfAny(['{', '}', '[', ']', '(', ')', ':', ',', ';', '"']) >= 0)
        {
            throw Invalid($"The {description} '{value}' is not a valid SII atom.");
        }

        if (value[0] == '#' || value.StartsWith("//", StringComparison.Ordinal))
        {
            throw Invalid($"The {description} '{value}' would be interpreted as a comment.");
        }
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write "throw Invalid(...)" and the
    /// compiler sees each such branch end there.
    /// </summary>
    private static SiiException Invalid(string message)
    {
        return new SiiException(SiiErrorCode.InvalidBlueprint, message);
    }
}
