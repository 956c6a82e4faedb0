namespace VtcFleetSync.Sii;

/// <summary>
/// Describes the source-level form of a preserved SII scalar.
/// </summary>
public enum SiiScalarKind
{
    /// <summary>A double-quoted text value.</summary>
    String,

    /// <summary>A signed base-10 integer value.</summary>
    Integer,

    /// <summary>A finite floating-point value.</summary>
    Float,

    /// <summary>An exact raw floating-point bit representation.</summary>
    Hex,

    /// <summary>A <c>true</c> or <c>false</c> token.</summary>
    Boolean,

    /// <summary>A <c>null</c> or <c>nil</c> token.</summary>
    Null,

    /// <summary>A unit reference such as a nameless reference or a dotted unit identifier.</summary>
    Reference,

    /// <summary>Any other unquoted atom.</summary>
    Token
}
