/*
 * Tests the SII text parser. One document exercises every value form the parser knows, and a
 * theory checks that syntax errors report the error code, line, column and file name.
 */
using VtcFleetSync.Sii;
using VtcFleetSync.Sii.Parsing;

namespace ZalriNex.Tests.Sii;

public class SiiParserTests
{
    /// <summary>
    /// The raw string keeps backslash escapes as plain text, so the parser has to turn them into
    /// characters.
    /// </summary>
    private const string Document = """
        SiiNunit
        {
        economy : _nameless.1.0000.0001 {
         name: "Line\nTab\t\"quoted\" \\ \x41"
         trucks: 2
         trucks[0]: _nameless.1.0000.0002
         trucks[]: .player.truck
         pos: (1.5, -2, &3f800000)
         rot: (1; 0, 0, 0)
         track: (1, 2)(3, 4)
         flag: true
         nothing: null
         kind: some.token
        }
        player : player.unit { }
        }
        """;

    [Fact]
    public void Parse_ReadsUnitsAttributesAndEveryValueForm()
    {
        var document = SiiParser.Parse(Document);

        Assert.Equal(["economy", "player"], document.Units.Select(unit => unit.Type));
        var economy = document.GetUnit("_nameless.1.0000.0001")!;
        Assert.Equal("Line\nTab\t\"quoted\" \\ A", economy.GetString("name"));
        // A plain integer keeps its integer value.
        Assert.Equal(2L, ((SiiScalarValue)economy.FindAttribute("trucks")!.Value).IntegerValue);
        Assert.Equal("_nameless.1.0000.0002", economy.GetReference("trucks[0]"));
        // Empty brackets and a name starting with a dot are both kept as references, as written.
        Assert.Equal(".player.truck", economy.GetReference("trucks[]"));

        var pos = (SiiVectorValue)economy.FindAttribute("pos")!.Value;
        // Commas alone give a plain vector, and a semicolon after the first component, as in rot,
        // marks the quaternion form.
        Assert.False(pos.QuaternionStyle);
        Assert.Equal(1.5, pos.Components[0].NumberValue);
        Assert.Equal(-2L, pos.Components[1].IntegerValue);
        // An & prefix marks a hex-encoded float, which keeps its hex kind while still giving a
        // number.
        Assert.Equal(SiiScalarKind.Hex, pos.Components[2].ScalarKind);
        Assert.Equal(1.0, pos.Components[2].NumberValue);

        Assert.True(((SiiVectorValue)economy.FindAttribute("rot")!.Value).QuaternionStyle);
        // Two parenthesised groups in a row make a sequence of two values.
        var track = (SiiSequenceValue)economy.FindAttribute("track")!.Value;
        Assert.Equal(2, track.Values.Count);
        Assert.True(((SiiScalarValue)economy.FindAttribute("flag")!.Value).BooleanValue);
        Assert.Equal(SiiScalarKind.Null, ((SiiScalarValue)economy.FindAttribute("nothing")!.Value).ScalarKind);
        Assert.Equal("some.token", ((SiiScalarValue)economy.FindAttribute("kind")!.Value).TokenValue);
        Assert.Empty(document.GetUnit("player.unit")!.Attributes);
    }

    [Theory]
    [InlineData("SiiNunit\n{\nunit : a {\n x 1\n}\n}", 4, 4)]
    [InlineData("SiiNunit\r\n{\r\nunit : a {\r\n x: \"open\r\n}\r\n}", 4, 5)]
    [InlineData("SiiNunit\n{\nunit : a { }\nunit : a { }\n}", 3, 1)]
    [InlineData("Other { }", 1, 1)]
    public void Parse_SyntaxErrorCarriesCodeLineAndColumn(string source, int line, int column)
    {
        // The file name passed in appears in the message together with the position.
        var error = Assert.Throws<SiiParseException>(() => SiiParser.Parse(source, "game.sii"));

        Assert.Equal(SiiErrorCode.ParseError, error.Code);
        Assert.Equal((line, column), (error.Line, error.Column));
        Assert.Contains($"'game.sii' at line {line}, column {column}", error.Message);
    }
}
