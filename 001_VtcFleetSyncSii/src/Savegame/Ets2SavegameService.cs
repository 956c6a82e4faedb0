/*
 * Loads the savegame through SavegameFileReader on every public call and works on the parsed
 * SiiDocument. InspectAsync and ListVehiclesAsync only read. ExtractBlueprintAsync walks every
 * unit a vehicle reaches into a VehicleBlueprint. InjectBlueprintAsync has
 * VehicleBlueprintInjector plan the new text, then takes a backup and overwrites the file. Calls
 * share no state except the options given at construction, so each call rereads the file from
 * disk. The player unit's assigned_truck and trucks[...] attributes decide which vehicle is the
 * player's and which vehicles are owned.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using VtcFleetSync.Sii.Blueprints;

namespace VtcFleetSync.Sii.Savegame;

/// <summary>
/// Public entry point to savegame work: inspects a savegame, lists its vehicles, extracts a
/// vehicle as a blueprint and injects a blueprint back, with a backup first.
/// </summary>
public sealed class Ets2SavegameService
{
    /// <summary>
    /// Set once. It supplies the reader settings, the process names to look for and the fallback
    /// backup folder.
    /// </summary>
    private readonly Ets2SavegameOptions _options;

    /// <summary>Creates the service; null options use the defaults.</summary>
    public Ets2SavegameService(Ets2SavegameOptions? options = null)
    {
        _options = options ?? new Ets2SavegameOptions();
    }

    /// <summary>Reads a savegame and summarizes it without changing it.</summary>
    public async Task<SavegameSummary> InspectAsync(string path, CancellationToken cancellationToken = default)
    {
        // The reader returns the decoded text, the hash, the encoding facts and the parsed
        // document together, and the summary copies the file facts unchanged.
        var loaded = await SavegameFileReader.LoadAsync(path, _options, cancellationToken).ConfigureAwait(false);
        var document = loaded.Document;
        // The vehicle list is built once, so VehicleCount and OwnedVehicleCount come from the same
        // list. For example, three vehicle units and one player unit give UnitTypeCounts {vehicle:
        // 3, player: 1}, grouped by exact, case-sensitive type.
        var vehicles = ListVehicles(document);
        return new SavegameSummary
        {
            FullPath = loaded.FullPath,
            Sha256 = loaded.Sha256,
            WasEncrypted = loaded.WasEncrypted,
            Newline = loaded.Newline,
            HasUtf8Bom = loaded.HasUtf8Bom,
            UnitCount = document.Units.Count,
            VehicleCount = vehicles.Count,
            OwnedVehicleCount = vehicles.Count(vehicle => vehicle.IsOwned),
            PlayerTruckId = FindPlayer(document)?.GetReference("assigned_truck"),
            UnitTypeCounts = document.Units
                .GroupBy(unit => unit.Type, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal),
        };
    }

    /// <summary>Lists every vehicle unit with its ownership and a few display facts.</summary>
    public async Task<IReadOnlyList<VehicleCandidate>> ListVehiclesAsync(string path, CancellationToken cancellationToken = default)
    {
        var loaded = await SavegameFileReader.LoadAsync(path, _options, cancellationToken).ConfigureAwait(false);
        return ListVehicles(loaded.Document);
    }

    /// <summary>
    /// Extracts one vehicle with every unit it reaches. A null id takes the player's assigned truck.
    /// </summary>
    public async Task<VehicleBlueprint> ExtractBlueprintAsync(
        string path,
        string? vehicleId,
        CancellationToken cancellationToken = default)
    {
        var loaded = await SavegameFileReader.LoadAsync(path, _options, cancellationToken).ConfigureAwait(false);
        var document = loaded.Document;
        // An explicit id wins. Otherwise the first player unit's assigned_truck is used, and the
        // id is null when there is no player unit.
        var id = vehicleId ?? FindPlayer(document)?.GetReference("assigned_truck");
        // The unit must exist and its type must be exactly vehicle. A null id gets its own message
        // because no truck was assigned.
        if (id is null || !document.TryGetUnit(id, out var vehicle) || vehicle.Type != "vehicle")
        {
            throw new SiiException(
                SiiErrorCode.VehicleNotFound,
                id is null ? "The savegame has no assigned player truck." : $"Vehicle '{id}' was not found in the savegame.");
        }

        // DeclaredAccessoryCount is what the vehicle's accessories attribute says.
        // ResolvedAccessoryCount is counted below from references that resolve, so the two can
        // differ.
        var manifest = new VehicleManifestDto
        {
            DeclaredAccessoryCount = AccessoryCount(vehicle),
        };
        var warnings = new List<BlueprintWarningDto>();
        var referenced = new List<SiiUnitDto>();
        // The vehicle is marked visited before the walk, so a unit that points back at it does not
        // add it to ReferencedUnits. The ordinal set keeps each unit to one copy however many
        // paths reach it.
        var visited = new HashSet<string>(StringComparer.Ordinal) { vehicle.Id };
        var queue = new Queue<SiiUnit>();
        queue.Enqueue(vehicle);
        // This is a breadth-first walk: each unit reached, directly or through other referenced
        // units, is queued once and its own references are walked in turn, so cycles end.
        while (queue.Count > 0)
        {
            var unit = queue.Dequeue();
            foreach (var occurrence in SiiAstReferenceWalker.Enumerate(unit))
            {
                // A dangling reference is recorded in the manifest and as a warning, one entry per
                // occurrence, and the walk continues.
                if (!document.TryGetUnit(occurrence.TargetId, out var target))
                {
                    manifest.MissingUnitReferences.Add(occurrence.TargetId);
                    warnings.Add(new BlueprintWarningDto
                    {
                        Code = "missing_unit",
                        Message = $"Unit '{unit.Id}' references '{occurrence.TargetId}' via '{occurrence.AttributePath}', which is not in the savegame.",
                        UnitId = unit.Id,
                        AttributeName = occurrence.AttributePath,
                    });
                    continue;
                }

                // Only the vehicle's own accessories[...] entries count. They are counted before
                // the visited check, so two slots that point at the same unit count twice.
                if (unit == vehicle && occurrence.AttributePath.StartsWith("accessories[", StringComparison.Ordinal))
                {
                    manifest.ResolvedAccessoryCount++;
                }

                // Add returns false for a unit already seen, so each unit is mapped, queued and
                // described once.
                if (visited.Add(target.Id))
                {
                    queue.Enqueue(target);
                    var dto = SiiPayloadMapper.ToDto(target);
                    referenced.Add(dto);
                    // Types ending in accessory become manifest parts. Other referenced units go
                    // only into ReferencedUnits.
                    if (target.Type.EndsWith("accessory", StringComparison.Ordinal))
                    {
                        manifest.Parts.Add(DescribePart(dto));
                    }
                }
            }
        }

        // Data-path segments that start with dlc_ become hints, with a trailing .sii removed and
        // duplicates dropped without regard to case. For example, "/def/dlc_abc/paint.sii" and
        // "/x/dlc_abc.sii" both give "dlc_abc". Parts without a data path add nothing.
        manifest.DlcHints = manifest.Parts
            .SelectMany(part => (part.DataPath ?? string.Empty).Split('/'))
            .Where(segment => segment.StartsWith("dlc_", StringComparison.OrdinalIgnoreCase))
            .Select(segment => segment.EndsWith(".sii", StringComparison.OrdinalIgnoreCase) ? segment[..^".sii".Length] : segment)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The source hash is taken over the decoded text encoded as UTF-8. GetBytes adds no BOM,
        // so a BOM in the file does not change this value.
        var blueprint = new VehicleBlueprint
        {
            Source = new BlueprintSourceDto
            {
                SavegameFileName = Path.GetFileName(loaded.FullPath),
                SavegameSha256 = Sha256(Encoding.UTF8.GetBytes(loaded.Text)),
                SourceVehicleId = vehicle.Id,
            },
            Vehicle = SiiPayloadMapper.ToDto(vehicle),
            Manifest = manifest,
            ReferencedUnits = referenced,
            Warnings = warnings,
        };
        // Validation runs on the finished blueprint, so any blueprint this method returns has
        // passed it.
        VehicleBlueprintValidator.Validate(blueprint);
        return blueprint;
    }

    /// <summary>
    /// Injects a blueprint into a savegame: plans the new text, backs the file up and writes it,
    /// unless the options ask for a dry run.
    /// </summary>
    public async Task<VehicleInjectionResult> InjectBlueprintAsync(
        string path,
        VehicleBlueprint blueprint,
        VehicleInjectionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(blueprint);
        ArgumentNullException.ThrowIfNull(options);
        // The game check runs only when both the per-call options and the service options ask for
        // it, and it runs before the file is read.
        if (options.CheckGameProcess && _options.CheckGameProcess && IsGameRunning())
        {
            throw new SiiException(SiiErrorCode.SavegameInUse, "The game is running. Close it before changing the savegame.");
        }

        var loaded = await SavegameFileReader.LoadAsync(path, _options, cancellationToken).ConfigureAwait(false);
        // The plan holds the whole updated text plus the counts and the id map. Nothing is written
        // to disk before this point.
        var plan = VehicleBlueprintInjector.Plan(loaded.Document, blueprint, options);
        // The bytes keep the loaded file's BOM choice. ResultingSha256 is computed from these
        // bytes, so it is reported even for a dry run.
        var bytes = SavegameFileReader.EncodeText(plan.UpdatedText, loaded.HasUtf8Bom);
        string? backupPath = null;
        // A dry run skips both the backup and the write but still returns the planned result.
        if (!options.DryRun)
        {
            if (options.CreateBackup)
            {
                // The per-call backup folder wins over the service default. When both are null,
                // CreateBackup falls back to a folder under Documents.
                backupPath = CreateBackup(loaded.FullPath, options.BackupDirectory ?? _options.BackupDirectory);
            }

            try
            {
                // The file is overwritten in place. IO and access errors become WriteFailed with
                // the original exception inside; other exceptions pass through unchanged.
                await File.WriteAllBytesAsync(loaded.FullPath, bytes, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new SiiException(SiiErrorCode.WriteFailed, $"Could not write savegame '{loaded.FullPath}': {ex.Message}", ex);
            }
        }

        return new VehicleInjectionResult
        {
            SavegamePath = loaded.FullPath,
            TargetVehicleId = plan.TargetVehicleId,
            CreatedNewVehicle = plan.CreatedNewVehicle,
            DryRun = options.DryRun,
            SourceWasEncrypted = loaded.WasEncrypted,
            SourceWasBinary = loaded.WasBinary,
            BackupPath = backupPath,
            ResultingSha256 = Sha256(bytes),
            UnitsReplaced = plan.UnitsReplaced,
            UnitsInserted = plan.UnitsInserted,
            UnitIdMap = plan.UnitIdMap,
            Warnings = plan.Warnings,
        };
    }

    /// <summary>
    /// The first unit of type player is taken; with none, callers get null.
    /// </summary>
    private static SiiUnit? FindPlayer(SiiDocument document) => document.GetUnits("player").FirstOrDefault();

    /// <summary>
    /// Gives the declared count from the accessories attribute's integer value. A missing
    /// attribute, a non-scalar value or a non-integer value gives null.
    /// </summary>
    private static int? AccessoryCount(SiiUnit vehicle) =>
        (vehicle.FindAttribute("accessories")?.Value as SiiScalarValue)?.IntegerValue is { } count ? (int)count : null;

    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static List<VehicleCandidate> ListVehicles(SiiDocument document)
    {
        // Owned ids come from the player's trucks[...] attributes that hold references. Without a
        // player unit the set is empty, so no vehicle is owned.
        var player = FindPlayer(document);
        var owned = new HashSet<string>(
            player?.Attributes
                .Where(attribute => attribute.Name.StartsWith("trucks[", StringComparison.Ordinal))
                .Select(attribute => (attribute.Value as SiiScalarValue)?.ReferenceId)
                .OfType<string>() ?? [],
            StringComparer.Ordinal);
        var playerTruck = player?.GetReference("assigned_truck");
        // Every vehicle unit is listed, owned or not. Odometer is null unless the value is a
        // numeric scalar. The paint job path comes from the first accessories[...] entry that
        // resolves to a vehicle_paint_job_accessory unit, and is null when none does.
        return document.GetUnits("vehicle")
            .Select(vehicle => new VehicleCandidate
            {
                UnitId = vehicle.Id,
                IsOwned = owned.Contains(vehicle.Id),
                IsPlayerTruck = string.Equals(vehicle.Id, playerTruck, StringComparison.Ordinal),
                AccessoryCount = AccessoryCount(vehicle),
                Odometer = vehicle.FindAttribute("odometer")?.Value is SiiScalarValue odometer && odometer.TryGetNumericValue(out var km)
                    ? km
                    : null,
                PaintJobDataPath = vehicle.Attributes
                    .Where(attribute => attribute.Name.StartsWith("accessories[", StringComparison.Ordinal))
                    .Select(attribute => (attribute.Value as SiiScalarValue)?.ReferenceId)
                    .Select(id => id is null ? null : document.GetUnit(id))
                    .FirstOrDefault(unit => unit?.Type == "vehicle_paint_job_accessory")
                    ?.GetString("data_path"),
            })
            .ToList();
    }

    /// <summary>
    /// Slot is the folder after the truck model in the data path, or the accessory type after
    /// "/accessory/"; the category comes from the unit type, e.g. vehicle_wheel_accessory gives
    /// "wheel".
    /// </summary>
    private static VehiclePartDto DescribePart(SiiUnitDto unit)
    {
        var dataPath = unit.GetString("data_path");
        string? slot = null;
        if (dataPath is not null)
        {
            // Two examples. "/def/vehicle/accessory/wheel/a.sii" finds "accessory" at index 3, so
            // the slot is "wheel". "/def/vehicle/truck/m/paint_job/a.sii" has no "accessory",
            // finds "truck" at 3, sets the marker to 4 and takes "paint_job".
            var segments = dataPath.Split('/');
            var marker = Array.IndexOf(segments, "accessory");
            if (marker < 0 && Array.IndexOf(segments, "truck") is var truck and >= 0)
            {
                marker = truck + 1;
            }

            // Requiring marker + 2 < Length means at least one segment must follow the slot, so
            // the file name itself is never taken as a slot.
            slot = marker >= 0 && marker + 2 < segments.Length ? segments[marker + 1] : null;
        }

        // For example, vehicle_wheel_accessory becomes wheel_accessory and then wheel. The paint
        // job type is special-cased to paintJob, and a type without the vehicle_ prefix keeps that
        // prefix and only loses _accessory.
        var category = unit.Type == "vehicle_paint_job_accessory"
            ? "paintJob"
            : unit.Type.StartsWith("vehicle_", StringComparison.Ordinal) ? unit.Type["vehicle_".Length..] : unit.Type;
        // PaintValues takes attributes whose name contains "color" in any case, keeping the first
        // value when a name repeats. Wear accepts float, integer or hex values as numbers;
        // anything else gives null.
        return new VehiclePartDto
        {
            UnitId = unit.Id,
            UnitType = unit.Type,
            Category = category.EndsWith("_accessory", StringComparison.Ordinal) ? category[..^"_accessory".Length] : category,
            Slot = slot,
            DataPath = dataPath,
            PaintValues = unit.Attributes
                .Where(attribute => attribute.Name.Contains("color", StringComparison.OrdinalIgnoreCase))
                .GroupBy(attribute => attribute.Name, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.Ordinal),
            Wear = unit.FindAttribute("wear")?.Value switch
            {
                SiiFloatValueDto number => number.Value,
                SiiIntegerValueDto integer => integer.Value,
                SiiHexValueDto hex => hex.Value,
                _ => null,
            },
        };
    }

    private bool IsGameRunning()
    {
        // Names are compared without extension and without regard to case, so "name.exe" in the
        // options matches a process called "name".
        var names = _options.GameProcessNames.Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            // Each Process object is disposed whether it matches or not; returning from inside the
            // using still disposes it.
            using (process)
            {
                if (names.Contains(process.ProcessName))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static string CreateBackup(string fullPath, string? directory)
    {
        // With no folder given, backups go to vtcplugin_backups under Documents.
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "vtcplugin_backups");
        // The local timestamp, to the millisecond and in invariant culture, keeps names distinct
        // and sortable. With overwrite: false, a name collision throws IOException and becomes
        // BackupFailed instead of replacing an older backup.
        var backupPath = Path.Combine(
            directory,
            $"{Path.GetFileName(fullPath)}.{DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)}.bak");
        try
        {
            Directory.CreateDirectory(directory);
            File.Copy(fullPath, backupPath, overwrite: false);
            return backupPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SiiException(SiiErrorCode.BackupFailed, $"Could not back up the savegame to '{backupPath}': {ex.Message}", ex);
        }
    }
}
