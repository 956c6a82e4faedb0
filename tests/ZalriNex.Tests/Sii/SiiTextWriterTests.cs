/*
 * Checks that SiiTextWriter output parses back through SiiParser and SiiPayloadMapper into the
 * same DTO it was written from. The first test covers every value kind, including escaped strings,
 * vector styles, nested objects and sequences. The second checks that a hex value with no Raw text
 * is written from its numeric value alone.
 */
using System.Text.Json;
using VtcFleetSync.Sii.Blueprints;
using VtcFleetSync.Sii.Parsing;
using VtcFleetSync.Sii.Savegame;

namespace ZalriNex.Tests.Sii;

public class SiiTextWriterTests
{
    /// <summary>
    /// Wraps the unit text in a SiiNunit block so the parser accepts it. Single throws unless
    /// exactly one unit comes back.
    /// </summary>
    private static SiiUnitDto ReadBack(string unitText) =>
        SiiPayloadMapper.ToDto(SiiParser.Parse("SiiNunit\n{\n" + unitText + "\n}\n").Units.Single());

    [Fact]
    public void WriteUnit_EveryValueKindReadsBackToTheSameDto()
    {
        static SiiAttributeDto A(string name, SiiValueDto value) => new() { Name = name, Value = value };
        static SiiFloatValueDto F(double value) => new() { Value = value };
        var unit = new SiiUnitDto
        {
            Type = "vehicle",
            Id = "_nameless.1.0000.0001",
            Attributes =
            [
                A("text", new SiiStringValueDto { Value = "a \"quoted\" \\ line\nnext\ttab\0 \u0001 ü" }),
                A("count", new SiiIntegerValueDto { Value = -42 }),
                A("whole", F(3)),
                A("small", F(-0.1)),
                A("huge", F(1e300)),
                A("hex", new SiiHexValueDto { Raw = "&3f800000", Value = 1 }),
                A("flag", new SiiBooleanValueDto { Value = false }),
                A("nothing", new SiiNullValueDto()),
                A("parts[0]", new SiiReferenceValueDto { Value = "_nameless.1.0000.0002" }),
                A("parts[]", new SiiReferenceValueDto { Value = ".player.truck" }),
                A("kind", new SiiTokenValueDto { Value = "some.token" }),
                A("pos", new SiiVectorValueDto { Components = [F(1.5), new SiiIntegerValueDto { Value = 2 }, F(-3.25)] }),
                A("rot", new SiiVectorValueDto { Style = "quaternion", Components = [F(1), F(0), F(0.5), F(0)] }),
                A("nested", new SiiObjectValueDto { Attributes = [A("inner", new SiiObjectValueDto { Attributes = [A("x", F(2.5))] })] }),
                A("track", new SiiSequenceValueDto
                {
                    Values =
                    [
                        new SiiVectorValueDto { Components = [F(1), F(2)] },
                        new SiiVectorValueDto { Style = "quaternion", Components = [F(3), F(4)] },
                    ],
                }),
            ],
        };

        // Uses "\r\n" as the line ending, and the header assertion checks that it follows the
        // opening brace.
        var text = SiiTextWriter.WriteUnit(unit, "\r\n");

        Assert.StartsWith("vehicle : _nameless.1.0000.0001 {\r\n", text);
        Assert.EndsWith("}", text);
        // Comparing the JSON of both DTO trees checks the whole structure by value. This includes
        // the quote, backslash, control and non-ASCII characters in "text", the hex Raw string,
        // the vector Style and the nested and sequence members.
        Assert.Equal(JsonSerializer.Serialize(unit), JsonSerializer.Serialize(ReadBack(text)));
    }

    [Fact]
    public void WriteUnit_HexWithoutRawIsWrittenAsSinglePrecisionBits()
    {
        // Hex value with no Raw, so the writer has to produce the text from Value.
        var unit = new SiiUnitDto
        {
            Type = "t",
            Id = "u.one",
            Attributes = [new() { Name = "h", Value = new SiiHexValueDto { Value = 1.0 } }],
        };

        var text = SiiTextWriter.WriteUnit(unit, "\n");

        // 1.0 as an IEEE 754 single is 0x3f800000, written after an ampersand. The leading space
        // and trailing "\n" match the indent and the chosen line ending.
        Assert.Contains(" h: &3f800000\n", text);
        // Reading the bits back decodes them to exactly 1.0.
        Assert.Equal(1.0, ((SiiHexValueDto)ReadBack(text).Attributes[0].Value).Value);
    }
}
