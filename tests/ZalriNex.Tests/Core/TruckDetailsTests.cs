/*
 * Tests how truck details turn a vehicle blueprint into display labels. The model, engine, chassis
 * and cabin come from the parts' data paths, alongside the accessory count, the number of paint
 * colour layers and the DLC names. Fixed placeholders appear when the blueprint has no manifest.
 */
using VtcFleetSync.Sii.Blueprints;
using ZalriNex.Core.Models;

namespace ZalriNex.Tests.Core;

public class TruckDetailsTests
{
    [Fact]
    public void FromBlueprint_LabelsModelPartsPaintAndDlc()
    {
        // Builds a manifest part with only a slot and a data path set.
        static VehiclePartDto Part(string slot, string path) => new() { Slot = slot, DataPath = path };
        var blueprint = new VehicleBlueprint
        {
            Vehicle = new SiiUnitDto { Type = "vehicle", Id = "_nameless.1.0000.0001" },
            Manifest = new VehicleManifestDto
            {
                ResolvedAccessoryCount = 4,
                DlcHints = ["dlc_krone"],
                Parts =
                [
                    Part("engine", "/def/vehicle/truck/volvo.fh16/engine/d13k540.sii"),
                    Part("chassis", "/def/vehicle/truck/volvo.fh16/chassis/4x2.sii"),
                    Part("cabin", "/def/vehicle/truck/volvo.fh16/cabin/globetrotter_xl.sii"),
                    new()
                    {
                        Category = "paintJob",
                        PaintValues = new() { ["base_color"] = new SiiFloatValueDto(), ["Base_Color"] = new SiiFloatValueDto(), ["flake_color"] = new SiiFloatValueDto() },
                    },
                ],
            },
        };

        var details = TruckDetails.FromBlueprint(blueprint);

        Assert.Equal("_nameless.1.0000.0001", details.UnitId);
        // The model label comes from the folder after /truck/ in the data path. The engine,
        // chassis and cabin labels come from the file names without .sii.
        Assert.Equal("Volvo FH16", details.Model);
        Assert.Equal("D13K540", details.Engine);
        Assert.Equal("4x2", details.Chassis);
        Assert.Equal("Globetrotter XL", details.Cabin);
        Assert.Equal("4", details.AccessoryLabel);
        Assert.Equal("2 colour layer(s)", details.PaintLabel);
        // The DLC hint loses its dlc_ prefix and is capitalised.
        Assert.Equal("Krone", details.DlcLabel);
    }

    [Fact]
    public void FromBlueprint_WithoutManifestShowsPlaceholders()
    {
        // Without a manifest only the unit id is known, and the other labels fall back to fixed
        // placeholder text.
        var details = TruckDetails.FromBlueprint(new VehicleBlueprint { Vehicle = new SiiUnitDto { Id = "v" } });

        Assert.Equal(("Unknown truck", "—", "—", "None detected"), (details.Model, details.Engine, details.PaintLabel, details.DlcLabel));
    }
}
