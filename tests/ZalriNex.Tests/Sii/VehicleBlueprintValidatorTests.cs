/*
 * Builds a minimal valid blueprint, a vehicle whose accessory count of 1 matches one indexed
 * accessory reference, plus that accessory unit, and checks that the validator accepts it. Each
 * theory case breaks that blueprint in one way and expects a SiiException carrying the matching
 * error code.
 */
using VtcFleetSync.Sii;
using VtcFleetSync.Sii.Blueprints;

namespace ZalriNex.Tests.Sii;

public class VehicleBlueprintValidatorTests
{
    /// <summary>
    /// Returns a new blueprint on each call, so one case's change cannot leak into another. The
    /// switch below depends on this attribute order: index 0 is the count, 1 is the reference and 2
    /// is the odometer.
    /// </summary>
    private static VehicleBlueprint Valid() => new()
    {
        Vehicle = new SiiUnitDto
        {
            Type = "vehicle",
            Id = "_nameless.1.0000.0010",
            Attributes =
            [
                new() { Name = "accessories", Value = new SiiIntegerValueDto { Value = 1 } },
                new() { Name = "accessories[0]", Value = new SiiReferenceValueDto { Value = "_nameless.1.0000.0011" } },
                new() { Name = "odometer", Value = new SiiIntegerValueDto { Value = 1200 } },
            ],
        },
        ReferencedUnits =
        [
            new SiiUnitDto
            {
                Type = "vehicle_accessory",
                Id = "_nameless.1.0000.0011",
                Attributes = [new() { Name = "data_path", Value = new SiiStringValueDto { Value = "/def/x.sii" } }],
            },
        ],
    };

    [Fact]
    public void Validate_AcceptsAWellFormedBlueprint()
    {
        VehicleBlueprintValidator.Validate(Valid());
    }

    /// <summary>
    /// Pairs each fault name handled in the switch with the code the validator must raise. Both
    /// "count" and "gap" expect AccessoryCountMismatch.
    /// </summary>
    public static TheoryData<string, SiiErrorCode> Broken => new()
    {
        { "version", SiiErrorCode.UnsupportedBlueprintVersion },
        { "kind", SiiErrorCode.InvalidBlueprint },
        { "duplicate", SiiErrorCode.InvalidBlueprint },
        { "reference", SiiErrorCode.InvalidBlueprint },
        { "token", SiiErrorCode.InvalidBlueprint },
        { "count", SiiErrorCode.AccessoryCountMismatch },
        { "gap", SiiErrorCode.AccessoryCountMismatch },
    };

    [Theory]
    [MemberData(nameof(Broken))]
    public void Validate_RefusesBrokenBlueprintsWithTheirCode(string fault, SiiErrorCode code)
    {
        var blueprint = Valid();
        var attributes = blueprint.Vehicle.Attributes;
        switch (fault)
        {
            case "version": blueprint.SchemaVersion = 2; break;
            case "kind": blueprint.Kind = "something-else"; break;
            // Adds the same unit instance again, so one Id appears twice among ReferencedUnits.
            case "duplicate": blueprint.ReferencedUnits.Add(blueprint.ReferencedUnits[0]); break;
            // The accessory now points at an id that no referenced unit has.
            case "reference": attributes[1].Value = new SiiReferenceValueDto { Value = "plain.id" }; break;
            // The odometer becomes a token "12" instead of an integer.
            case "token": attributes[2].Value = new SiiTokenValueDto { Value = "12" }; break;
            // The count says 2, but only index 0 exists.
            case "count": attributes[0].Value = new SiiIntegerValueDto { Value = 2 }; break;
            // Index 0 goes missing while the count still says 1.
            case "gap": attributes[1].Name = "accessories[1]"; break;
        }

        // Assert.Throws needs exactly SiiException, not a derived type.
        var error = Assert.Throws<SiiException>(() => VehicleBlueprintValidator.Validate(blueprint));
        Assert.Equal(code, error.Code);
    }
}
