namespace VtcFleetSync.Sii;

/// <summary>Exception carrying a stable error code.</summary>
public class SiiException : Exception
{
    /// <summary>Initializes a new exception instance.</summary>
    /// <param name="code">Stable error code.</param>
    /// <param name="message">Human-readable message.</param>
    public SiiException(SiiErrorCode code, string message)
        : base(message)
    {
        Code = code;
    }

    /// <summary>Initializes a new exception instance.</summary>
    /// <param name="code">Stable error code.</param>
    /// <param name="message">Human-readable message.</param>
    /// <param name="innerException">Underlying exception.</param>
    public SiiException(SiiErrorCode code, string message, Exception innerException)
        : base(message, innerException)
    {
        Code = code;
    }

    /// <summary>Gets the stable error code.</summary>
    public SiiErrorCode Code { get; }
}

/// <summary>Savegame format error report.</summary>
public sealed class SiiSavegameFormatException : SiiException
{
    /// <summary>Initializes a new format exception.</summary>
    /// <param name="code">Stable error code.</param>
    /// <param name="message">Human-readable message.</param>
    public SiiSavegameFormatException(SiiErrorCode code, string message)
        : base(code, message)
    {
    }

    /// <summary>Initializes a new format exception.</summary>
    /// <param name="code">Stable error code.</param>
    /// <param name="message">Human-readable message.</param>
    /// <param name="innerException">Underlying exception.</param>
    public SiiSavegameFormatException(SiiErrorCode code, string message, Exception innerException)
        : base(code, message, innerException)
    {
    }
}

/// <summary>SII syntax error report.</summary>
public sealed class SiiParseException : SiiException
{
    /// <summary>Initializes a new parse exception.</summary>
    /// <param name="message">Plain parse error, without source position.</param>
    /// <param name="sourceName">Optional source name.</param>
    /// <param name="offset">Syntax error offset.</param>
    /// <param name="line">One-based diagnostic line number.</param>
    /// <param name="column">One-based diagnostic column number.</param>
    public SiiParseException(string message, string? sourceName, int offset, int line, int column)
        : base(SiiErrorCode.ParseError, BuildMessage(message, sourceName, line, column))
    {
        SourceName = sourceName;
        Offset = offset;
        Line = line;
        Column = column;
    }

    /// <summary>Gets the caller-supplied source name, if any.</summary>
    public string? SourceName { get; }

    /// <summary>Gets the zero-based UTF-16 code-unit offset.</summary>
    public int Offset { get; }

    /// <summary>Gets the one-based diagnostic line number.</summary>
    public int Line { get; }

    /// <summary>Gets the one-based diagnostic column number.</summary>
    public int Column { get; }

    /// <summary>
    /// Only line and column go into the message; Offset stays on the exception alone.
    /// </summary>
    private static string BuildMessage(string message, string? sourceName, int line, int column)
    {
        if (sourceName is not null)
        {
            // Line and column are shown one-based as passed, so an error on the first character
            // of 'game.sii' reads "line 1, column 1".
            return $"SII parse error in '{sourceName}' at line {line}, column {column}: {message}";
        }

        return $"SII parse error at line {line}, column {column}: {message}";
    }
}

/// <summary>Half-open source range measured in UTF-16 code units.</summary>
/// <param name="Start">Zero-based start offset.</param>
/// <param name="Length">Length in UTF-16 code units.</param>
public readonly record struct SiiTextSpan(int Start, int Length)
{
    /// <summary>Gets the exclusive end offset.</summary>
    public int End => checked(Start + Length);

    /// <summary>Returns whether an offset is inside the half-open range.</summary>
    /// <param name="offset">Zero-based offset.</param>
    /// <returns><see langword="true"/> when the offset is inside this span.</returns>
    public bool Contains(int offset)
    {
        // Half-open: Start 5 with Length 3 holds offsets 5, 6 and 7 but not End 8, and a
        // zero-length span contains nothing. End is checked, so a Start plus Length past
        // int.MaxValue throws OverflowException instead of wrapping.
        return offset >= Start && offset < End;
    }

    /// <summary>Returns the exact text covered by this span.</summary>
    /// <param name="source">Document source text.</param>
    /// <returns>Source text slice.</returns>
    public string Slice(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The source must be the text the span was measured in; a span running past its end makes
        // Substring throw ArgumentOutOfRangeException.
        return source.Substring(Start, Length);
    }
}

/// <summary>One document-level unit.</summary>
public sealed class SiiUnit
{
    internal SiiUnit(
        string type,
        string id,
        IReadOnlyList<SiiAttribute> attributes,
        SiiTextSpan span,
        int sourceIndex)
    {
        Type = type;
        Id = id;
        Attributes = attributes;
        Span = span;
        // SourceIndex is the unit's position in document order, counted from zero.
        SourceIndex = sourceIndex;
    }

    /// <summary>Gets the unit type.</summary>
    public string Type { get; }

    /// <summary>Gets the unit identifier.</summary>
    public string Id { get; }

    /// <summary>Gets unit attributes in source order.</summary>
    public IReadOnlyList<SiiAttribute> Attributes { get; }

    /// <summary>Gets the unit source span.</summary>
    public SiiTextSpan Span { get; }

    /// <summary>Gets this unit's zero-based document order.</summary>
    public int SourceIndex { get; }

    /// <summary>Finds the first attribute with a specified exact name.</summary>
    /// <param name="name">Attribute name.</param>
    /// <returns>The matching attribute, or <see langword="null"/>.</returns>
    public SiiAttribute? FindAttribute(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Linear scan in source order with ordinal, case-sensitive matching; when a name repeats,
        // only the first assignment is returned.
        for (var index = 0; index < Attributes.Count; index++)
        {
            if (string.Equals(Attributes[index].Name, name, StringComparison.Ordinal))
            {
                return Attributes[index];
            }
        }

        return null;
    }

    /// <summary>Returns the first attribute's decoded string value.</summary>
    /// <param name="name">Attribute name.</param>
    /// <returns>Decoded string value, or <see langword="null"/>.</returns>
    public string? GetString(string name)
    {
        // Null when the attribute is absent, its value is not a scalar, or the scalar is not of
        // String kind; a reference or token with the same text also yields null.
        return (FindAttribute(name)?.Value as SiiScalarValue)?.StringValue;
    }

    /// <summary>Returns the first attribute's reference identifier.</summary>
    /// <param name="name">Attribute name.</param>
    /// <returns>Reference identifier, or <see langword="null"/>.</returns>
    public string? GetReference(string name)
    {
        // Null unless the first attribute with this name is a Reference scalar; later duplicates
        // are never consulted.
        return (FindAttribute(name)?.Value as SiiScalarValue)?.ReferenceId;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return Type + " : " + Id;
    }
}

/// <summary>A complete document-level SII savegame.</summary>
public sealed class SiiDocument
{
    private readonly IReadOnlyDictionary<string, SiiUnit> _unitsById;

    internal SiiDocument(
        string sourceText,
        string? sourceName,
        IReadOnlyList<SiiUnit> units,
        SiiTextSpan rootSpan,
        int rootClosingBraceOffset,
        IReadOnlyDictionary<string, SiiUnit> unitsById)
    {
        // SourceText is kept so that spans on units and values can be sliced against it.
        SourceText = sourceText;
        SourceName = sourceName;
        Units = units;
        RootSpan = rootSpan;
        RootClosingBraceOffset = rootClosingBraceOffset;
        _unitsById = unitsById;
    }

    /// <summary>Gets immutable source text.</summary>
    public string SourceText { get; }

    /// <summary>Gets optional source name.</summary>
    public string? SourceName { get; }

    /// <summary>Gets units in document order.</summary>
    public IReadOnlyList<SiiUnit> Units { get; }

    /// <summary>Gets the exact root span.</summary>
    public SiiTextSpan RootSpan { get; }

    /// <summary>Gets the zero-based root closing-brace offset.</summary>
    public int RootClosingBraceOffset { get; }

    /// <summary>Gets one unit by identifier, or <see langword="null"/> when it is absent.</summary>
    /// <param name="id">Unit identifier.</param>
    /// <returns>The matching unit, or <see langword="null"/>.</returns>
    public SiiUnit? GetUnit(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        // Lookup goes through the map handed in at construction, so its key comparer decides how
        // ids match, unlike the ordinal scans elsewhere in this file.
        return _unitsById.GetValueOrDefault(id);
    }

    /// <summary>Tries to get one unit by identifier.</summary>
    /// <param name="id">Unit identifier.</param>
    /// <param name="unit">Matching unit when found.</param>
    /// <returns><see langword="true"/> when a unit was found.</returns>
    public bool TryGetUnit(string id, out SiiUnit unit)
    {
        ArgumentNullException.ThrowIfNull(id);
        if (_unitsById.TryGetValue(id, out SiiUnit? found))
        {
            unit = found;
            return true;
        }

        // On a miss the out value is null despite its non-nullable type; read it only when the
        // method returns true.
        unit = null!;
        return false;
    }

    /// <summary>Returns all units with the exact type.</summary>
    /// <param name="type">Unit type.</param>
    /// <returns>Matching units in source order.</returns>
    public IReadOnlyList<SiiUnit> GetUnits(string type)
    {
        ArgumentNullException.ThrowIfNull(type);
        // Builds a fresh list per call by scanning every unit; an unknown type yields an empty
        // list, never null.
        var result = new List<SiiUnit>();
        for (var index = 0; index < Units.Count; index++)
        {
            if (string.Equals(Units[index].Type, type, StringComparison.Ordinal))
            {
                result.Add(Units[index]);
            }
        }

        return result;
    }
}

/// <summary>SII attribute value.</summary>
public abstract class SiiValue
{
    /// <summary>
    /// private protected keeps subclasses inside this assembly, so code outside it cannot add value
    /// kinds.
    /// </summary>
    private protected SiiValue(SiiTextSpan span)
    {
        Span = span;
    }

    /// <summary>Gets the value source span.</summary>
    public SiiTextSpan Span { get; }

    /// <summary>Returns the exact source text for this value.</summary>
    /// <param name="source">Document source text.</param>
    /// <returns>Original source text.</returns>
    public abstract string ToSourceText(string source);
}

/// <summary>Scalar SII value.</summary>
public sealed class SiiScalarValue : SiiValue
{
    internal SiiScalarValue(
        SiiTextSpan span,
        SiiScalarKind scalarKind,
        string raw,
        string? textValue = null,
        long? integerValue = null,
        double? numberValue = null,
        bool? booleanValue = null)
        : base(span)
    {
        ScalarKind = scalarKind;
        Raw = raw;
        TextValue = textValue;
        IntegerValue = integerValue;
        NumberValue = numberValue;
        BooleanValue = booleanValue;
    }

    /// <summary>Gets the scalar kind.</summary>
    public SiiScalarKind ScalarKind { get; }

    /// <summary>Gets exact source text without exterior whitespace.</summary>
    public string Raw { get; }

    /// <summary>Gets string, reference, or token text.</summary>
    public string? TextValue { get; }

    /// <summary>Gets signed integer value when <see cref="ScalarKind"/> is integer.</summary>
    public long? IntegerValue { get; }

    /// <summary>Gets floating-point value when <see cref="ScalarKind"/> is floating point.</summary>
    public double? NumberValue { get; }

    /// <summary>Gets boolean value when <see cref="ScalarKind"/> is boolean.</summary>
    public bool? BooleanValue { get; }

    /// <summary>Gets the decoded string when this is a string scalar.</summary>
    public string? StringValue => ScalarKind == SiiScalarKind.String ? TextValue : null;

    /// <summary>Gets the unprefixed identifier when this is a reference scalar.</summary>
    public string? ReferenceId => ScalarKind == SiiScalarKind.Reference ? TextValue : null;

    /// <summary>Gets token text when this is a token scalar.</summary>
    public string? TokenValue => ScalarKind == SiiScalarKind.Token ? TextValue : null;

    /// <summary>Tries to obtain integer or floating-point value as <see cref="double"/>.</summary>
    /// <param name="value">Numeric value when available.</param>
    /// <returns><see langword="true"/> for integer or floating-point scalars.</returns>
    public bool TryGetNumericValue(out double value)
    {
        // Integer is tried first. Converting long to double rounds above 2^53, so 9007199254740993
        // comes back as 9007199254740992; read IntegerValue when the exact value matters.
        if (IntegerValue is { } integer)
        {
            value = integer;
            return true;
        }

        if (NumberValue is { } number)
        {
            value = number;
            return true;
        }

        // Any scalar with neither IntegerValue nor NumberValue set reports false with value 0.
        value = 0;
        return false;
    }

    /// <inheritdoc />
    public override string ToSourceText(string source)
    {
        // Returns Raw and ignores source, so exterior whitespace is left out, while the other
        // value kinds slice their span from source.
        return Raw;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return Raw;
    }
}

/// <summary>Vector or quaternion value.</summary>
public sealed class SiiVectorValue : SiiValue
{
    internal SiiVectorValue(SiiTextSpan span, IReadOnlyList<SiiScalarValue> components, bool quaternionStyle)
        : base(span)
    {
        Components = components;
        QuaternionStyle = quaternionStyle;
    }

    /// <summary>Gets vector components.</summary>
    public IReadOnlyList<SiiScalarValue> Components { get; }

    /// <summary>Gets a value indicating whether the inner span was parenthesized.</summary>
    public bool QuaternionStyle { get; }

    /// <inheritdoc />
    public override string ToSourceText(string source)
    {
        // Slices the span from the given text, which must be the document SourceText the span was
        // measured in.
        return Span.Slice(source);
    }
}

/// <summary>Anonymous object value.</summary>
public sealed class SiiObjectValue : SiiValue
{
    internal SiiObjectValue(SiiTextSpan span, IReadOnlyList<SiiAttribute> attributes)
        : base(span)
    {
        Attributes = attributes;
    }

    /// <summary>Gets nested attributes.</summary>
    public IReadOnlyList<SiiAttribute> Attributes { get; }

    /// <inheritdoc />
    public override string ToSourceText(string source)
    {
        return Span.Slice(source);
    }
}

/// <summary>Nested sequence value.</summary>
public sealed class SiiSequenceValue : SiiValue
{
    internal SiiSequenceValue(SiiTextSpan span, IReadOnlyList<SiiValue> values)
        : base(span)
    {
        Values = values;
    }

    /// <summary>Gets nested values.</summary>
    public IReadOnlyList<SiiValue> Values { get; }

    /// <inheritdoc />
    public override string ToSourceText(string source)
    {
        return Span.Slice(source);
    }
}

/// <summary>SII attribute assignment.</summary>
public sealed class SiiAttribute
{
    internal SiiAttribute(string name, SiiValue value, SiiTextSpan span)
    {
        Name = name;
        Value = value;
        Span = span;
    }

    /// <summary>Gets the exact attribute name.</summary>
    public string Name { get; }

    /// <summary>Gets the value.</summary>
    public SiiValue Value { get; }

    /// <summary>Gets the complete attribute source span.</summary>
    public SiiTextSpan Span { get; }
}
