namespace VtcFleetSync.Sii.Parsing;

/// <summary>
/// Lexical categories recognized by the SII token reader.
/// </summary>
internal enum SiiTokenKind
{
    /// <summary>The reader reached the end of the token stream.</summary>
    EndOfFile,

    /// <summary>An identifier or another non-structural unquoted atom.</summary>
    Identifier,

    /// <summary>A double-quoted string literal.</summary>
    String,

    /// <summary>Opening brace.</summary>
    LeftBrace,

    /// <summary>Closing brace.</summary>
    RightBrace,

    /// <summary>Opening square bracket.</summary>
    LeftBracket,

    /// <summary>Closing square bracket.</summary>
    RightBracket,

    /// <summary>Opening parenthesis.</summary>
    LeftParenthesis,

    /// <summary>Closing parenthesis.</summary>
    RightParenthesis,

    /// <summary>Attribute-value delimiter.</summary>
    Colon,

    /// <summary>Value-sequence delimiter.</summary>
    Comma,

    /// <summary>Statement delimiter.</summary>
    Semicolon
}
