/*
 * Splits SII text into tokens one at a time and builds parse errors that carry line and column
 * positions. Next skips whitespace, NUL, byte-order marks and comments. It then returns a
 * one-character punctuation token, a whole quoted string, or an atom, which is any run of
 * characters up to trivia or a delimiter; every atom is typed as Identifier. Tokens hold only
 * offsets into the source, so callers cut the text out themselves, and DecodeStringLiteral turns a
 * quoted token's raw text into its value. Lexer and parser errors both go through
 * SiiSourceText.Error, which turns an offset into a 1-based line and column.
 */
using System.Text;

namespace VtcFleetSync.Sii.Parsing;

/// <summary>
/// Start and Length are character offsets into the source string, and End is exclusive; a token at
/// 5 with length 3 ends at 8.
/// </summary>
internal readonly record struct SiiToken(SiiTokenKind Kind, int Start, int Length)
{
    public int End => Start + Length;
}

internal sealed class SiiLexer
{
    private readonly string _source;
    private readonly string? _sourceName;
    private int _position;

    public SiiLexer(string source, string? sourceName)
    {
        _source = source;
        _sourceName = sourceName;
    }

    public SiiToken Next()
    {
        SkipTrivia();
        // Once the input is used up, every later call returns the same zero-length EndOfFile token
        // at the source length.
        if (_position >= _source.Length) return new SiiToken(SiiTokenKind.EndOfFile, _source.Length, 0);
        return _source[_position] switch
        {
            '{' => PunctuationToken(SiiTokenKind.LeftBrace),
            '}' => PunctuationToken(SiiTokenKind.RightBrace),
            '[' => PunctuationToken(SiiTokenKind.LeftBracket),
            ']' => PunctuationToken(SiiTokenKind.RightBracket),
            '(' => PunctuationToken(SiiTokenKind.LeftParenthesis),
            ')' => PunctuationToken(SiiTokenKind.RightParenthesis),
            ':' => PunctuationToken(SiiTokenKind.Colon),
            ',' => PunctuationToken(SiiTokenKind.Comma),
            ';' => PunctuationToken(SiiTokenKind.Semicolon),
            '"' => LexString(),
            _ => LexAtom()
        };
    }

    private SiiToken PunctuationToken(SiiTokenKind kind)
    {
        var start = _position;
        _position++;
        return new SiiToken(kind, start, 1);
    }

    /// <summary>
    /// The token includes both quote characters. A backslash always swallows the character after
    /// it, so an escaped quote does not end the string; escapes are decoded later by
    /// DecodeStringLiteral.
    /// </summary>
    private SiiToken LexString()
    {
        var start = _position;
        _position++;
        while (_position < _source.Length)
        {
            var c = _source[_position];
            if (c == '\\')
            {
                _position++;
                // A backslash that is the last character of the source does not move past the end;
                // the loop then exits and reports the string as unterminated at its opening quote.
                if (_position < _source.Length) _position++;
                continue;
            }
            _position++;
            if (c == '"') return new SiiToken(SiiTokenKind.String, start, _position - start);
        }
        throw SiiSourceText.Error(_source, _sourceName, start, "Unterminated string literal. The savegame may be truncated or corrupted.");
    }

    /// <summary>
    /// Numbers, names, hex values and references all become Identifier tokens here. The parser
    /// decides what kind of value each one is.
    /// </summary>
    private SiiToken LexAtom()
    {
        var start = _position;
        while (_position < _source.Length && !IsTriviaOrDelimiter(_source[_position])) _position++;
        if (_position == start)
            throw SiiSourceText.Error(_source, _sourceName, _position, $"Unexpected character '{_source[_position]}'.");
        return new SiiToken(SiiTokenKind.Identifier, start, _position - start);
    }

    private void SkipTrivia()
    {
        while (_position < _source.Length)
        {
            var c = _source[_position];
            if (char.IsWhiteSpace(c) || c is '\0' or '\uFEFF')
            {
                _position++;
                continue;
            }
            // '#' starts a comment only at the very start of the source or after whitespace or a
            // delimiter, so text such as a#b stays a single atom.
            if (c == '#' && (_position == 0 || IsTokenBoundaryBefore(_position)))
            {
                SkipLineComment();
                continue;
            }
            if (c == '/' && _position + 1 < _source.Length && _source[_position + 1] == '/')
            {
                SkipLineComment();
                continue;
            }
            if (c == '/' && _position + 1 < _source.Length && _source[_position + 1] == '*')
            {
                SkipBlockComment();
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// The caller must make sure position is greater than zero; SkipTrivia checks position 0 before
    /// calling this.
    /// </summary>
    private bool IsTokenBoundaryBefore(int position)
    {
        var previous = _source[position - 1];
        return char.IsWhiteSpace(previous) || previous is ',' or '(' or ')' or '[' or ']' or '{' or '}' or ':' or ';';
    }

    /// <summary>
    /// Stops on the line break without consuming it, so the next pass of SkipTrivia skips it as
    /// whitespace.
    /// </summary>
    private void SkipLineComment()
    {
        while (_position < _source.Length && _source[_position] is not '\n' and not '\r') _position++;
    }

    private void SkipBlockComment()
    {
        var start = _position;
        _position += 2;
        while (_position + 1 < _source.Length)
        {
            if (_source[_position] == '*' && _source[_position + 1] == '/')
            {
                _position += 2;
                return;
            }
            _position++;
        }
        throw SiiSourceText.Error(_source, _sourceName, start, "Unterminated block comment.");
    }

    private static bool IsTriviaOrDelimiter(char c) =>
        char.IsWhiteSpace(c) || c is '\0' or '\uFEFF' or '"' or '(' or ')' or '[' or ']' or '{' or '}' or ':' or ';' or ',';

    public static string DecodeStringLiteral(string raw)
    {
        if (raw.Length < 2 || raw[0] != '"' || raw[^1] != '"')
            throw new ArgumentException("Expected a quoted SII string literal.", nameof(raw));
        var value = new StringBuilder(raw.Length - 2);
        for (var index = 1; index < raw.Length - 1; index++)
        {
            var c = raw[index];
            if (c != '\\')
            {
                value.Append(c);
                continue;
            }
            // A backslash just before the closing quote has nothing to escape, so it is appended
            // as a literal backslash and decoding stops.
            if (++index >= raw.Length - 1) { value.Append('\\'); break; }
            var escaped = raw[index];
            switch (escaped)
            {
                case '\\': value.Append('\\'); break;
                case '"': value.Append('"'); break;
                case 'n': value.Append('\n'); break;
                case 'r': value.Append('\r'); break;
                case 't': value.Append('\t'); break;
                case '0': value.Append('\0'); break;
                case 'b': value.Append('\b'); break;
                case 'f': value.Append('\f'); break;
                case 'v': value.Append('\v'); break;
                case 'x':
                    // \x reads exactly two hex digits into one char, so \x41 gives 'A'. If the
                    // digits are not valid, the escape is kept as written and the characters after
                    // it are decoded as normal text.
                    if (TryReadHex(raw, ref index, 2, out var hex)) { value.Append((char)hex); break; }
                    value.Append('\\').Append(escaped);
                    break;
                case 'u':
                    if (TryReadHex(raw, ref index, 4, out var unicode)) { value.Append((char)unicode); break; }
                    value.Append('\\').Append(escaped);
                    break;
                default:
                    value.Append('\\').Append(escaped);
                    break;
            }
        }
        return value.ToString();
    }

    /// <summary>
    /// On entry, index points at the escape letter, and the digits are read from index+1. On
    /// success, index moves to the last digit so the caller's loop step moves past it. On failure,
    /// index is left unchanged.
    /// </summary>
    private static bool TryReadHex(string raw, ref int index, int length, out int value)
    {
        value = 0;
        // This bound check keeps every digit read inside the string. If the read reaches the
        // closing quote, that quote fails the hex test.
        if (index + length >= raw.Length) return false;
        for (var offset = 0; offset < length; offset++)
        {
            var c = raw[index + 1 + offset];
            var digit = c is >= '0' and <= '9' ? c - '0'
                : c is >= 'a' and <= 'f' ? c - 'a' + 10
                : c is >= 'A' and <= 'F' ? c - 'A' + 10
                : -1;
            if (digit < 0) return false;
            // Each digit shifts the total left by four bits: for "4F", 4 becomes 4<<4|15 = 79.
            value = (value << 4) | digit;
        }
        index += length;
        return true;
    }
}

/// <summary>
/// Formats and creates positions for parsing diagnostics.
/// </summary>
internal static class SiiSourceText
{
    public static SiiParseException Error(string source, string? sourceName, int offset, string message)
    {
        // Clamping lets an offset equal to the source length, as used by EndOfFile tokens, report
        // the position just after the last character.
        offset = Math.Clamp(offset, 0, source.Length);
        var line = 1;
        var column = 1;
        for (var index = 0; index < offset; index++)
        {
            var c = source[index];
            if (c == '\r')
            {
                // If the '\r' is the last character before the offset, it counts as a break even
                // when a '\n' sits at the offset.
                if (index + 1 >= offset || source[index + 1] != '\n') { line++; column = 1; }
            }
            else if (c == '\n') { line++; column = 1; }
            else { column++; }
        }
        // The exception is returned, not thrown, so every caller writes `throw` itself.
        return new SiiParseException(message, sourceName, offset, line, column);
    }
}
