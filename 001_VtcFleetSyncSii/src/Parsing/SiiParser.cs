/*
 * A recursive-descent parser that reads the lexer's tokens and keeps one token of lookahead in
 * _current. Parse calls ParseDocument, which calls ParseUnit for each unit; ParseUnit calls
 * ParseAttributes, and ParseValue goes back into ParseAttributes for nested objects and down to
 * ParseVector and ParseScalar for leaf values. Every node records a SiiTextSpan of source offsets,
 * and any syntax error is thrown as a SiiParseException with line and column. Each scalar keeps
 * its raw text and is classified by trying a fixed order of kinds.
 */
using System.Globalization;
using System.Text;
using VtcFleetSync.Sii.Blueprints;

namespace VtcFleetSync.Sii.Parsing;

/// <summary>
/// Parser for ETS2 text <c>.sii</c> savegames. It accepts the documented ATS inline-map syntax
/// and the game's parenthesized collection syntax.
/// </summary>
public sealed class SiiParser
{
    private readonly string _source;
    private readonly string? _sourceName;
    private readonly SiiLexer _lexer;
    private SiiToken _current;

    /// <summary>
    /// Reading the first token here means every parse method starts with its lookahead already in
    /// _current. A lexer error on the first token is thrown from here.
    /// </summary>
    private SiiParser(string source, string? sourceName)
    {
        _source = source;
        _sourceName = sourceName;
        _lexer = new SiiLexer(source, sourceName);
        _current = _lexer.Next();
    }

    /// <summary>Parses a complete <c>SiiNunit</c> document into a source-faithful view.</summary>
    public static SiiDocument Parse(string source, string? sourceName = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Only a zero-length source is rejected here, at 1:1. Input that is only whitespace fails
        // in ParseDocument instead, because its first token is EndOfFile.
        if (source.Length == 0)
            throw new SiiParseException("The document is empty.", sourceName, 0, 1, 1);
        return new SiiParser(source, sourceName).ParseDocument();
    }

    private SiiDocument ParseDocument()
    {
        var start = _current.Start;
        var root = ExpectIdentifier("Expected 'SiiNunit' at the start of the document.");
        if (!string.Equals(root, "SiiNunit", StringComparison.Ordinal))
            throw Error(start, $"Expected 'SiiNunit' at the start of the document, but found '{root}'.");
        ExpectToken(SiiTokenKind.LeftBrace, "Expected '{' after 'SiiNunit'.");

        var units = new List<SiiUnit>();
        // unitsById is the lookup handed to the document. firstUnitStart remembers where each ID
        // was first defined, so a duplicate is reported at the earlier definition rather than the
        // later one.
        var unitsById = new Dictionary<string, SiiUnit>(StringComparer.Ordinal);
        var firstUnitStart = new Dictionary<string, int>(StringComparer.Ordinal);
        while (_current.Kind != SiiTokenKind.RightBrace)
        {
            if (_current.Kind == SiiTokenKind.EndOfFile)
                throw Error(_current.Start, "Unexpected end of the document. Expected a unit definition or the closing '}' of SiiNunit.");
            // sourceIndex is the unit's 0-based position in document order.
            var unit = ParseUnit(units.Count);
            if (!unitsById.TryAdd(unit.Id, unit))
                throw Error(firstUnitStart[unit.Id], $"Duplicate unit ID '{unit.Id}'. Unit IDs must be unique within a savegame.");
            firstUnitStart[unit.Id] = unit.Span.Start;
            units.Add(unit);
        }

        // The closing brace is saved before Advance replaces it, because the document span ends at
        // its End.
        var closing = _current;
        Advance();
        // After the root, only trivia and comments may remain.
        if (_current.Kind != SiiTokenKind.EndOfFile)
            throw Error(_current.Start, "Unexpected content after the closing '}' of the SiiNunit root.");
        return new SiiDocument(_source, _sourceName, units, new SiiTextSpan(start, (closing.End - start)), closing.Start, unitsById);
    }

    private SiiUnit ParseUnit(int sourceIndex)
    {
        var start = _current.Start;
        var className = ExpectIdentifier("Expected a unit class name.");
        ExpectToken(SiiTokenKind.Colon, $"Expected ':' after unit class '{className}'.");
        var idToken = _current;
        // An ID may be bare or quoted. Quoted IDs are decoded first, so "x" and x are the same ID
        // and count as duplicates.
        if (idToken.Kind is not SiiTokenKind.Identifier and not SiiTokenKind.String)
            throw Error(_current.Start, $"Expected a unit ID for '{className}'.");
        var unitId = idToken.Kind == SiiTokenKind.String
            ? SiiLexer.DecodeStringLiteral(TokenText(idToken))
            : TokenText(idToken);
        // This check runs after decoding, so a quoted empty string is also rejected.
        if (unitId.Length == 0)
            throw Error(idToken.Start, $"The unit ID for '{className}' is empty.");
        Advance();
        ExpectToken(SiiTokenKind.LeftBrace, $"Expected '{{' after '{className} : {unitId}'.");
        var attributes = ParseAttributes();
        // ParseAttributes only returns when _current is '}', because it throws on EndOfFile, so
        // the ExpectToken below always succeeds.
        var end = _current; // guaranteed by ParseAttributes
        ExpectToken(SiiTokenKind.RightBrace, $"Expected '}}' to close unit '{unitId}'.");
        return new SiiUnit(className, unitId, attributes, new SiiTextSpan(start, end.End - start), sourceIndex);
    }

    /// <summary>
    /// Reads name: value pairs until a '}' and leaves that brace for the caller to consume. A name
    /// must be an Identifier token; a quoted name is rejected.
    /// </summary>
    private List<SiiAttribute> ParseAttributes()
    {
        var attributes = new List<SiiAttribute>();
        while (_current.Kind != SiiTokenKind.RightBrace)
        {
            if (_current.Kind == SiiTokenKind.EndOfFile)
                throw Error(_current.Start, "Unexpected end of document while reading attributes.");
            if (_current.Kind != SiiTokenKind.Identifier)
                throw Error(_current.Start, $"Expected an attribute name, but found '{TokenText(_current)}'.");
            var names = _current;
            // Some attributes, such as wheels[0], are written by splitting the attribute name.
            var name = TokenText(names);
            var nameStart = names.Start;
            var builder = new StringBuilder(name);
            Advance();
            // Rebuilds bracketed names from separate tokens: wheels [ 0 ] lexes as wheels, [, 0, ]
            // and becomes "wheels[0]". Whitespace between the parts is dropped, items[] becomes
            // "items[]", and suffixes can chain, as in a[1][2].
            while (_current.Kind == SiiTokenKind.LeftBracket)
            {
                Advance();
                var suffix = string.Empty;
                if (_current.Kind == SiiTokenKind.Identifier) { suffix = TokenText(_current); Advance(); }
                if (_current.Kind != SiiTokenKind.RightBracket)
                    throw Error(_current.Start, $"Malformed array index in attribute name starting at offset {nameStart}.");
                builder.Append('[').Append(suffix).Append(']');
                Advance();
            }
            name = builder.ToString();
            ExpectToken(SiiTokenKind.Colon, $"Expected ':' after attribute name '{name}'.");
            var value = ParseValue();
            // The attribute's span runs from the start of its name to the end of its value.
            attributes.Add(new SiiAttribute(name, value, new SiiTextSpan(nameStart, value.Span.End - nameStart)));
        }
        return attributes;
    }

    private SiiValue ParseValue()
    {
        switch (_current.Kind)
        {
            // A nested `{ ... }` value reuses ParseAttributes, so objects can nest to any depth.
            case SiiTokenKind.LeftBrace:
            {
                var start = _current.Start;
                Advance();
                var attributes = ParseAttributes();
                var closing = _current;
                ExpectToken(SiiTokenKind.RightBrace, "Expected '}' to close the nested object.");
                return new SiiObjectValue(new SiiTextSpan(start, closing.End - start), attributes);
            }
            case SiiTokenKind.LeftParenthesis:
            {
                // Adjacent parenthesized groups are gathered together. A single group is returned
                // as the vector itself. Two or more, as in (1, 2) (3, 4), become a sequence whose
                // span runs from the first group to the last.
                var elements = new List<SiiValue> { ParseVector() };
                while (_current.Kind == SiiTokenKind.LeftParenthesis)
                    elements.Add(ParseVector());
                if (elements.Count == 1) return elements[0];
                var span = new SiiTextSpan(elements[0].Span.Start,
                    elements[^1].Span.End - elements[0].Span.Start);
                return new SiiSequenceValue(span, elements);
            }
            // Both bare atoms and quoted strings are scalar values.
            case SiiTokenKind.Identifier:
            case SiiTokenKind.String:
            {
                var token = _current;
                Advance();
                return ParseScalar(token);
            }
            default:
                throw Error(_current.Start, $"Expected an attribute value, but found '{TokenText(_current)}'.");
        }
    }

    /// <summary>
    /// Components must be scalars, so vectors cannot nest. An empty () gives a vector with no
    /// elements and no scalar repetition.
    /// </summary>
    private SiiVectorValue ParseVector()
    {
        var start = _current.Start;
        ExpectToken(SiiTokenKind.LeftParenthesis, "Expected '(' to start a vector.");
        var elements = new List<SiiScalarValue>();
        var allowsScalarRepetition = false;
        var separatorAllowed = true;
        if (_current.Kind == SiiTokenKind.RightParenthesis)
        {
            var end = _current;
            Advance();
            return new SiiVectorValue(new SiiTextSpan(start, end.End - start), elements, false);
        }

        do
        {
            if (_current.Kind is not SiiTokenKind.Identifier and not SiiTokenKind.String)
                throw Error(_current.Start, $"Expected a vector component, but found '{TokenText(_current)}'.");
            var token = _current;
            Advance();
            elements.Add(ParseScalar(token));
            if (_current.Kind == SiiTokenKind.RightParenthesis)
            {
                var end = _current;
                Advance();
                return new SiiVectorValue(new SiiTextSpan(start, end.End - start), elements, allowsScalarRepetition);
            }
            if (_current.Kind is not SiiTokenKind.Comma and not SiiTokenKind.Semicolon)
                throw Error(_current.Start, $"Expected ',' or ')' after a vector component, but found '{TokenText(_current)}'.");
            // Only the first separator is checked: (1; 2, 3) sets allowsScalarRepetition, but (1,
            // 2; 3) does not, because separatorAllowed is cleared after the first one.
            if (separatorAllowed && _current.Kind == SiiTokenKind.Semicolon) allowsScalarRepetition = true;
            separatorAllowed = false;
            Advance();
        } while (_current.Kind != SiiTokenKind.RightParenthesis);
        throw Error(_current.Start, "A vector cannot end with a separator.");
    }

    /// <summary>
    /// The order of the checks matters. Each test only sees text that every earlier test rejected,
    /// and whatever is left becomes a Token.
    /// </summary>
    private SiiScalarValue ParseScalar(SiiToken token)
    {
        var span = new SiiTextSpan(token.Start, token.Length);
        var raw = TokenText(token);
        if (token.Kind == SiiTokenKind.String)
            return new SiiScalarValue(span, SiiScalarKind.String, raw, SiiLexer.DecodeStringLiteral(raw), null, null, null);

        // Hex is '&' followed only by ASCII hex digits. With exactly eight digits the value is
        // also read as the bits of a 32-bit IEEE float, so &3f800000 gives 1.0. Any other length
        // keeps only the raw text.
        if (raw.Length > 1 && raw[0] == '&' && IsHex(raw.AsSpan(1)))
        {
            double? asFloat = null;
            if (raw.Length == 9)
            {
                var bits = uint.Parse(raw.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                // The unchecked cast keeps the bit pattern for values at or above 0x80000000,
                // which are negative floats.
                asFloat = BitConverter.Int32BitsToSingle(unchecked((int)bits));
            }
            return new SiiScalarValue(span, SiiScalarKind.Hex, raw, null, null, asFloat, null);
        }

        // The match is case-sensitive, so True falls through and becomes a Token.
        if (string.Equals(raw, "true", StringComparison.Ordinal) ||
            string.Equals(raw, "false", StringComparison.Ordinal))
        {
            return new SiiScalarValue(span, SiiScalarKind.Boolean, raw, null, null, null,
                string.Equals(raw, "true", StringComparison.Ordinal));
        }

        // Both spellings give the Null kind, and the raw text is also kept in the string slot.
        if (string.Equals(raw, "null", StringComparison.Ordinal) || string.Equals(raw, "nil", StringComparison.Ordinal))
            return new SiiScalarValue(span, SiiScalarKind.Null, raw, raw, null, null, null);

        // This test comes before the numeric ones, so .5 is classed as a reference, not a float.
        if (raw[0] == '.' || raw.StartsWith("_nameless.", StringComparison.Ordinal))
            return new SiiScalarValue(span, SiiScalarKind.Reference, raw, raw, null, null, null);

        // Accepts only an optional sign and digits, so "-12" gives -12. An integer too large for
        // long fails here, and if it has no '.' or exponent it ends up as a Token.
        if (long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer))
            return new SiiScalarValue(span, SiiScalarKind.Integer, raw, null, integer, null, null);

        // A float must contain '.', 'e' or 'E' and parse to a finite value, so 1e999, which
        // overflows to infinity, becomes a Token.
        if ((raw.IndexOf('.') >= 0 || raw.IndexOf('e') >= 0 || raw.IndexOf('E') >= 0) &&
            double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var floating) &&
            double.IsFinite(floating))
        {
            return new SiiScalarValue(span, SiiScalarKind.Float, raw, null, null, floating, null);
        }

        // ETS2 identifiers can contain '.'. Preserve them without guessing a semantic type.
        return new SiiScalarValue(span, SiiScalarKind.Token, raw, raw, null, null, null);
    }

    private String ExpectIdentifier(string message)
    {
        if (_current.Kind != SiiTokenKind.Identifier) throw Error(_current.Start, message);
        var value = TokenText(_current);
        Advance();
        return value;
    }

    private void ExpectToken(SiiTokenKind kind, string message)
    {
        if (_current.Kind != kind) throw Error(_current.Start, message);
        Advance();
    }

    private void Advance() => _current = _lexer.Next();

    /// <summary>
    /// Returns the token's exact source text. For strings this includes the quotes and undecoded
    /// escapes.
    /// </summary>
    private string TokenText(SiiToken token) => _source.Substring(token.Start, token.Length);

    /// <summary>
    /// Like SiiSourceText.Error, this returns the exception for the caller to throw.
    /// </summary>
    private SiiParseException Error(int offset, string message) => SiiSourceText.Error(_source, _sourceName, offset, message);

    private static bool IsHex(ReadOnlySpan<char> value)
    {
        // An empty span is not hex, so a bare "&" falls through to the later checks.
        if (value.IsEmpty) return false;
        foreach (var c in value) if (!char.IsAsciiHexDigit(c)) return false;
        return true;
    }
}
