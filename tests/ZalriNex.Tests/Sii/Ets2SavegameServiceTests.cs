/*
 * Tests the savegame service on files in a temporary root. Inspection counts units and records the
 * newline, BOM, encryption and hash. Listing marks owned and player trucks, and extraction builds
 * a blueprint with a manifest and warnings. Injection writes one truck's build over another, and
 * the tests cover its backup, dry run and running-game guard. The shared service has the process
 * check turned off, and encrypted and unreadable files are tested at the end.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VtcFleetSync.Sii;
using VtcFleetSync.Sii.Blueprints;
using VtcFleetSync.Sii.Parsing;
using VtcFleetSync.Sii.Savegame;
using ZalriNex.Core.Models;

namespace ZalriNex.Tests.Sii;

public sealed class Ets2SavegameServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zalrinex-sii-").FullName;
    /// <summary>
    /// Process checking is off for this instance; the guard test builds a separate service with it
    /// on.
    /// </summary>
    private readonly Ets2SavegameService _service = new(new Ets2SavegameOptions { CheckGameProcess = false });

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Inspect_SummarizesUnitsVehiclesAndTheFile()
    {
        var path = Path.Combine(_root, "game.sii");
        // The file starts with a UTF-8 BOM and uses CRLF, so inspection has to report both.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(Savegames.Text("\r\n"))).ToArray();
        File.WriteAllBytes(path, bytes);

        var summary = await _service.InspectAsync(path);

        // There are eleven units: economy, player, three vehicles, four plain accessories and two
        // paint jobs. Two vehicles are owned through the player's trucks array.
        Assert.Equal((11, 3, 2, Savegames.PlayerTruck), (summary.UnitCount, summary.VehicleCount, summary.OwnedVehicleCount, summary.PlayerTruckId));
        Assert.Equal(4, summary.UnitTypeCounts["vehicle_accessory"]);
        Assert.Equal(2, summary.UnitTypeCounts["vehicle_paint_job_accessory"]);
        Assert.Equal(("\r\n", true, false), (summary.Newline, summary.HasUtf8Bom, summary.WasEncrypted));
        // The hash is lowercase hex over the exact bytes on disk, BOM included.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), summary.Sha256);
    }

    [Fact]
    public async Task ListVehicles_TellsOwnedAndPlayerTrucksWithTheirFacts()
    {
        var vehicles = await _service.ListVehiclesAsync(Savegames.Write(_root));

        // Vehicles come in document order, with the unowned one included.
        Assert.Equal([Savegames.PlayerTruck, Savegames.SecondTruck, Savegames.UnownedTruck], vehicles.Select(vehicle => vehicle.UnitId));
        Assert.Equal([true, true, false], vehicles.Select(vehicle => vehicle.IsOwned));
        Assert.Equal([true, false, false], vehicles.Select(vehicle => vehicle.IsPlayerTruck));
        Assert.Equal([4, 3, 0], vehicles.Select(vehicle => vehicle.AccessoryCount));
        // Odometer is null where the unit has no odometer attribute; integer and decimal values
        // both read as numbers.
        Assert.Equal([120000, 5000.5, null], vehicles.Select(vehicle => vehicle.Odometer));
        Assert.Equal("/def/vehicle/truck/volvo.fh16/paint_job/dlc_metallic/dlc_metallic_2.sii", vehicles[0].PaintJobDataPath);
        Assert.Null(vehicles[2].PaintJobDataPath);
    }

    [Fact]
    public async Task Extract_PlayerTruckWithItsUnitsAndManifest_RoundTripsThroughJson()
    {
        var path = Savegames.Write(_root);

        // A null vehicle id picks the player's assigned truck.
        var blueprint = await _service.ExtractBlueprintAsync(path, null);

        Assert.Equal(Savegames.PlayerTruck, blueprint.Vehicle.Id);
        // The four referenced units are the accessories; the vehicle unit itself is held
        // separately.
        Assert.Equal(4, blueprint.ReferencedUnits.Count);
        Assert.Equal("game.sii", blueprint.Source!.SavegameFileName);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(), blueprint.Source.SavegameSha256);
        var manifest = blueprint.Manifest!;
        Assert.Equal((4, 4), (manifest.DeclaredAccessoryCount, manifest.ResolvedAccessoryCount));
        // Slots follow accessory order and come from the path segment after the truck folder, and
        // the paint job gets its own category.
        Assert.Equal(["chassis", "cabin", "engine", "paint_job"], manifest.Parts.Select(part => part.Slot));
        Assert.Equal(["accessory", "accessory", "accessory", "paintJob"], manifest.Parts.Select(part => part.Category));
        Assert.Equal(0.25, manifest.Parts[0].Wear);
        // The paint values hold the two vector attributes; flip_strength and data_path are not
        // among them.
        Assert.Equal(["base_color", "flake_color"], manifest.Parts[3].PaintValues.Keys);
        // DLC hints come from path segments that start with dlc_, here the paint job's folder and
        // file name.
        Assert.Equal(["dlc_metallic", "dlc_metallic_2"], manifest.DlcHints);
        Assert.Empty(blueprint.Warnings);

        var details = TruckDetails.FromBlueprint(blueprint);
        Assert.Equal(("Volvo FH16", "D13K540", "4x2", "Globetrotter XL"), (details.Model, details.Engine, details.Chassis, details.Cabin));
        Assert.Equal(("4", "2 colour layer(s)", "Metallic, Metallic 2"), (details.AccessoryLabel, details.PaintLabel, details.DlcLabel));

        // The hex float component keeps its own kind in JSON. Serialising the deserialised
        // blueprint again gives the same text, so the round trip loses nothing.
        var json = JsonSerializer.Serialize(blueprint, JsonSerializerOptions.Web);
        Assert.Contains("\"kind\":\"hexFloat\"", json);
        var back = JsonSerializer.Deserialize<VehicleBlueprint>(json, JsonSerializerOptions.Web)!;
        Assert.Equal(json, JsonSerializer.Serialize(back, JsonSerializerOptions.Web));
    }

    [Fact]
    public async Task Extract_ListsAndWarnsOfAbsentUnits_AndRefusesAnUnknownVehicle()
    {
        var path = Savegames.Write(_root);

        var blueprint = await _service.ExtractBlueprintAsync(path, Savegames.SecondTruck);

        // The undefined third accessory is listed as missing and raises one warning that names the
        // vehicle and the attribute.
        Assert.Equal([Savegames.MissingPart], blueprint.Manifest!.MissingUnitReferences);
        var warning = Assert.Single(blueprint.Warnings);
        Assert.Equal((Savegames.SecondTruck, "accessories[2]"), (warning.UnitId, warning.AttributeName));
        // Three accessories are declared but only two are found.
        Assert.Equal((3, 2), (blueprint.Manifest.DeclaredAccessoryCount, blueprint.Manifest.ResolvedAccessoryCount));

        // An unknown id and the id of an accessory, which is not a vehicle unit, both fail as
        // vehicle not found.
        foreach (var id in new[] { "_nameless.1.0000.9999", "_nameless.1.0000.0101" })
        {
            var error = await Assert.ThrowsAsync<SiiException>(() => _service.ExtractBlueprintAsync(path, id));
            Assert.Equal(SiiErrorCode.VehicleNotFound, error.Code);
        }
    }

    [Fact]
    public async Task Inject_WritesOneTrucksBuildOverAnotherAndKeepsItsState()
    {
        // The blueprint comes from one copy of the savegame and is injected into a second copy, so
        // source and target are separate files.
        var blueprint = await _service.ExtractBlueprintAsync(Savegames.Write(Path.Combine(_root, "a")), Savegames.PlayerTruck);
        var target = Savegames.Write(Path.Combine(_root, "b"));
        var original = File.ReadAllBytes(target);
        var backups = Path.Combine(_root, "backups");

        var result = await _service.InjectBlueprintAsync(target, blueprint, new VehicleInjectionOptions
        {
            TargetVehicleId = Savegames.SecondTruck,
            BackupDirectory = backups,
        });

        // Only the target vehicle is replaced and four accessories are inserted. No vehicle is
        // created because the target already exists.
        Assert.Equal((Savegames.SecondTruck, false, 1, 4), (result.TargetVehicleId, result.CreatedNewVehicle, result.UnitsReplaced, result.UnitsInserted));
        // The source vehicle id maps to the target id, while accessories get fresh ids, which a
        // warning mentions, so they do not clash with the originals still in the target file.
        Assert.Equal(Savegames.SecondTruck, result.UnitIdMap[Savegames.PlayerTruck]);
        Assert.NotEqual("_nameless.1.0000.0101", result.UnitIdMap["_nameless.1.0000.0101"]);
        Assert.Contains(result.Warnings, warning => warning.Contains("fresh IDs", StringComparison.Ordinal));
        // The backup is a byte-for-byte copy of the target before writing, placed in the given
        // backup folder.
        Assert.Equal(original, File.ReadAllBytes(result.BackupPath!));
        Assert.Equal(Path.GetFullPath(backups), Path.GetDirectoryName(result.BackupPath));
        var written = File.ReadAllBytes(target);
        // The reported hash matches the bytes actually written.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(written)).ToLowerInvariant(), result.ResultingSha256);

        var document = SiiParser.Parse(Encoding.UTF8.GetString(written));
        var vehicle = document.GetUnit(Savegames.SecondTruck)!;
        // The target keeps its own odometer and fuel state, and the source's licence plate is not
        // carried over.
        Assert.Equal(5000.5, ((SiiScalarValue)vehicle.FindAttribute("odometer")!.Value).NumberValue);
        Assert.Equal(0.5, ((SiiScalarValue)vehicle.FindAttribute("fuel_relative")!.Value).NumberValue);
        Assert.Null(vehicle.FindAttribute("license_plate"));
        var chassis = document.GetUnit(vehicle.GetReference("accessories[0]")!)!;
        Assert.Equal("/def/vehicle/truck/volvo.fh16/chassis/4x2.sii", chassis.GetString("data_path"));
        // The source truck's text in the written file matches the original exactly, so injection
        // leaves that unit as it was.
        Assert.Equal(document.GetUnit(Savegames.PlayerTruck)!.Span.Slice(document.SourceText),
            SiiParser.Parse(Savegames.Text()).GetUnit(Savegames.PlayerTruck)!.Span.Slice(Savegames.Text()));

        // Extracting the target again shows the injected build.
        var extracted = await _service.ExtractBlueprintAsync(target, Savegames.SecondTruck);
        Assert.Equal("Volvo FH16", TruckDetails.FromBlueprint(extracted).Model);
    }

    [Fact]
    public async Task Inject_DryRunWritesNothing_AndARunningGameRefuses()
    {
        var blueprint = await _service.ExtractBlueprintAsync(Savegames.Write(Path.Combine(_root, "a")), Savegames.PlayerTruck);
        var target = Savegames.Write(Path.Combine(_root, "b"));
        var original = File.ReadAllBytes(target);

        var dryRun = await _service.InjectBlueprintAsync(target, blueprint, new VehicleInjectionOptions
        {
            TargetVehicleId = Savegames.SecondTruck,
            DryRun = true,
            BackupDirectory = Path.Combine(_root, "backups"),
        });

        // A dry run reports the counts it would apply but writes no file and creates no backup
        // folder.
        Assert.True(dryRun.DryRun);
        Assert.Null(dryRun.BackupPath);
        Assert.Equal(4, dryRun.UnitsInserted);
        Assert.Equal(original, File.ReadAllBytes(target));
        Assert.False(Directory.Exists(Path.Combine(_root, "backups")));

        var guarded = new Ets2SavegameService(new Ets2SavegameOptions
        {
            GameProcessNames = [Process.GetCurrentProcess().ProcessName.ToUpperInvariant() + ".exe"],
        });
        // Even with default options the guard refuses before anything is written, and the file
        // stays unchanged.
        var error = await Assert.ThrowsAsync<SiiException>(
            () => guarded.InjectBlueprintAsync(target, blueprint, new VehicleInjectionOptions()));
        Assert.Equal(SiiErrorCode.SavegameInUse, error.Code);
        Assert.Equal(original, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task ScsCSavegame_ReadsAsThePlainFile_AndIsWrittenBackAsPlainText()
    {
        var path = Path.Combine(_root, "game.sii");
        // This is the same document wrapped in the encrypted container.
        File.WriteAllBytes(path, Savegames.ScsC(Savegames.Text()));

        var summary = await _service.InspectAsync(path);
        var blueprint = await _service.ExtractBlueprintAsync(path, null);
        var plain = await _service.ExtractBlueprintAsync(Savegames.Write(Path.Combine(_root, "plain")), null);

        Assert.True(summary.WasEncrypted);
        Assert.Equal(11, summary.UnitCount);
        // Extraction from the encrypted file matches the plain one, recorded hash included, so the
        // hash is taken over the decrypted text and not the container bytes.
        Assert.Equal(JsonSerializer.Serialize(plain.ReferencedUnits), JsonSerializer.Serialize(blueprint.ReferencedUnits));
        Assert.Equal(plain.Source!.SavegameSha256, blueprint.Source!.SavegameSha256);

        var result = await _service.InjectBlueprintAsync(path, blueprint, new VehicleInjectionOptions
        {
            TargetVehicleId = Savegames.SecondTruck,
            CreateBackup = false,
        });

        Assert.True(result.SourceWasEncrypted);
        // After injection the file holds plain text, and inspecting it again reports no
        // encryption.
        Assert.StartsWith("SiiNunit", File.ReadAllText(path));
        Assert.False((await _service.InspectAsync(path)).WasEncrypted);
    }

    /// <summary>
    /// Each row pairs file bytes with part of the expected message and the error code. The ScsC row
    /// carries the magic but no content that decrypts.
    /// </summary>
    public static TheoryData<string, byte[], SiiErrorCode> Unreadable => new()
    {
        { "Windows", "BSII\u0002\0\0\0"u8.ToArray(), SiiErrorCode.UnsupportedFormat },
        { "UTF-16", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("SiiNunit { }")).ToArray(), SiiErrorCode.UnsupportedFormat },
        { "does not start with 'SiiNunit'", "Other { }"u8.ToArray(), SiiErrorCode.UnsupportedFormat },
        { "could not be decrypted", [.. "ScsC"u8, .. new byte[60]], SiiErrorCode.SavegameDecryptionFailed },
        { "not valid UTF-8", [0x53, 0x69, 0x69, 0xC3, 0x28], SiiErrorCode.EncryptedOrBinarySavegame },
    };

    [Theory]
    [MemberData(nameof(Unreadable))]
    public async Task UnreadableFiles_GiveTheirErrorCode(string message, byte[] bytes, SiiErrorCode code)
    {
        var path = Path.Combine(_root, "game.sii");
        File.WriteAllBytes(path, bytes);

        // ThrowsAnyAsync also accepts subclasses of SiiException; only the code and message are
        // checked.
        var error = await Assert.ThrowsAnyAsync<SiiException>(() => _service.InspectAsync(path));

        Assert.Equal(code, error.Code);
        Assert.Contains(message, error.Message);
    }
}
