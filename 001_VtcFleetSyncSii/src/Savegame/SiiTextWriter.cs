/*
 * Turns blueprint unit DTOs back into SiiNunit text. WriteUnit emits the header, and
 * WriteAttributes writes one "name: value" line per attribute at the given indent. WriteValue
 * switches on the DTO kind and recurses for vector components, nested objects and sequences,
 * adding one space of indent per nested object level. Output uses the caller's newline, and
 * numbers are formatted with the invariant culture, so a locale's decimal comma never reaches the
 * text.
 */
using System.Globalization;
using System.Text;
using VtcFleetSync.Sii.Blueprints;

namespace VtcFleetSync.Sii.Savegame;

/// <summary>
/// Writes blueprint units as SiiNunit text that <see cref="Parsing.SiiParser"/> reads back to the
/// same DTOs.
/// </summary>
internal static class SiiTextWriter
{
    /// <summary>
    /// Writes "type : id {", one attribute a line and "}", with no trailing newline, so the text
    /// can take the place of a unit's source span.
    /// </summary>
    public static string WriteUnit(SiiUnitDto unit, string newline)
    {
        ArgumentNullException.ThrowIfNull(unit);
        var builder = new StringBuilder();
        // The header and the closing brace sit at column 0; the attributes start at one space.
        builder.Append(unit.Type).Append(" : ").Append(unit.Id).Append(" {").Append(newline);
        WriteAttributes(builder, unit.Attributes, newline, " ");
        return builder.Append('}').ToString();
    }

    private static void WriteAttributes(StringBuilder builder, IEnumerable<SiiAttributeDto> attributes, string newline, string indent)
    {
        foreach (var attribute in attributes)
        {
            builder.Append(indent).Append(attribute.Name).Append(": ");
            WriteValue(builder, attribute.Value, newline, indent);
            builder.Append(newline);
        }
    }

    private static void WriteValue(StringBuilder builder, SiiValueDto value, string newline, string indent)
    {
        switch (value)
        {
            case SiiStringValueDto text:
                WriteString(builder, text.Value);
                break;
            case SiiIntegerValueDto integer:
                builder.Append(integer.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case SiiFloatValueDto number:
                // Round-trip text always keeps a '.' or an exponent, so "3" is written "3.0" and
                // reads back as a float rather than an integer.
                var digits = number.Value.ToString("R", CultureInfo.InvariantCulture);
                builder.Append(digits.IndexOfAny(['.', 'E', 'e']) >= 0 ? digits : digits + ".0");
                break;
            case SiiHexValueDto hex:
                // Raw hex text is reused when present, so the exact bits read in are written back.
                // Otherwise the value is narrowed to float and its 32-bit pattern is written as &
                // plus eight lowercase hex digits; for example, 1.0 gives &3f800000 and null gives
                // &00000000.
                builder.Append(!string.IsNullOrEmpty(hex.Raw)
                    ? hex.Raw
                    : "&" + BitConverter.SingleToUInt32Bits((float)(hex.Value ?? 0D)).ToString("x8", CultureInfo.InvariantCulture));
                break;
            case SiiBooleanValueDto boolean:
                builder.Append(boolean.Value ? "true" : "false");
                break;
            case SiiNullValueDto:
                builder.Append("null");
                break;
            case SiiReferenceValueDto reference:
                builder.Append(reference.Value);
                break;
            case SiiTokenValueDto token:
                builder.Append(token.Value);
                break;
            case SiiVectorValueDto vector:
                // Quaternion style puts ';' after the first component: (w; x, y, z).
                builder.Append('(');
                for (var index = 0; index < vector.Components.Count; index++)
                {
                    if (index > 0)
                    {
                        // For example, four components in quaternion style give (a; b, c, d), and
                        // any other style gives (a, b, c, d).
                        builder.Append(index == 1 && vector.Style == "quaternion" ? "; " : ", ");
                    }

                    WriteValue(builder, vector.Components[index], newline, indent);
                }

                builder.Append(')');
                break;
            case SiiObjectValueDto obj:
                builder.Append('{').Append(newline);
                // Inner attributes go one space deeper, and the closing brace goes at the parent's
                // indent. The caller appends the newline after it.
                WriteAttributes(builder, obj.Attributes, newline, indent + " ");
                builder.Append(indent).Append('}');
                break;
            case SiiSequenceValueDto sequence:
                // Adjacent vectors with nothing between them read back as one sequence.
                foreach (var item in sequence.Values)
                {
                    WriteValue(builder, item, newline, indent);
                }

                break;
            default:
                // An unknown DTO kind fails as InvalidBlueprint instead of being skipped.
                throw new SiiException(SiiErrorCode.InvalidBlueprint, $"Unsupported value type '{value.GetType().Name}'.");
        }
    }

    private static void WriteString(StringBuilder builder, string value)
    {
        builder.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '\\': builder.Append(@"\\"); break;
                case '"': builder.Append("\\\""); break;
                case '\n': builder.Append(@"\n"); break;
                case '\r': builder.Append(@"\r"); break;
                case '\t': builder.Append(@"\t"); break;
                // Backslash, quote and the three named control characters get short escapes. Any
                // other character below space, and DEL, becomes \x plus two hex digits, so char 1
                // becomes \x01. Non-ASCII characters are written unchanged.
                case < ' ' or '\u007f': builder.Append(@"\x").Append(((int)c).ToString("x2", CultureInfo.InvariantCulture)); break;
                default: builder.Append(c); break;
            }
        }

        builder.Append('"');
    }
}
