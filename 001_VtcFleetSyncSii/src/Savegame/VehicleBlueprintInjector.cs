/*
 * Plans how to put a blueprint's vehicle and its dependency units into a parsed savegame, and
 * returns the complete new text without writing it. The blueprint's units are gathered
 * breadth-first from its vehicle. A target vehicle ID is chosen, and the target's current assembly
 * is mapped, along with the parts of it that must survive. Every dependency then gets a final ID,
 * and the units are cloned under those IDs, with old state carried over where requested. Changed
 * units are spliced in place by their source spans, new units go before the root's closing brace,
 * and the result is re-parsed to check it. A single ID allocator, seeded with the document's IDs,
 * and a single warnings list are shared across all of these steps.
 */
using System.Text;
using VtcFleetSync.Sii.Blueprints;
using VtcFleetSync.Sii.Parsing;

namespace VtcFleetSync.Sii.Savegame;

/// <summary>
/// Injects a validated vehicle blueprint into a parsed selected-profile savegame without
/// reserializing unrelated units. The transaction plans the complete text replacement before
/// the caller decides whether to write it to disk.
/// </summary>
internal static class VehicleBlueprintInjector
{
    /// <summary>
    /// Vehicle attributes copied from the old target onto the new build when PreserveVehicleState
    /// is set, matched without regard to case.
    /// </summary>
    private static readonly HashSet<string> PreservedVehicleAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "odometer", "fuel", "fuel_relative", "wear", "damage",
        "engine_wear", "transmission_wear", "cabin_wear", "chassis_wear",
        "wheels_wear", "body_wear", "placement", "license_plate"
    };
    /// <summary>
    /// Part attributes kept when a dependency replaces an existing unit under the same ID while
    /// PreserveVehicleState is set.
    /// </summary>
    private static readonly HashSet<string> PreservedPartAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "wear"
    };

    /// <summary>
    /// Builds the whole replacement in memory and throws SiiException on collisions, missing units
    /// or failed validation. The returned text has already been re-parsed and checked, so the
    /// caller only has to decide whether to write it.
    /// </summary>
    public static VehicleInjectionPlan Plan(
        SiiDocument document,
        VehicleBlueprint blueprint,
        VehicleInjectionOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(blueprint);
        ArgumentNullException.ThrowIfNull(options);

        // The blueprint is validated before any ID is allocated or any text is touched, so a
        // malformed blueprint fails with no side effects.
        VehicleBlueprintValidator.Validate(blueprint);
        ValidatePreserveRequest(options);

        var warnings = new List<string>();
        // One CRLF anywhere in the source makes every generated unit use CRLF. Otherwise plain LF
        // is used, so a file with a single CRLF line gets CRLF units.
        var newline = document.SourceText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // Breadth-first order from the vehicle, so the vehicle is always the first element.
        var reachableUnits = CollectReachableUnits(blueprint, warnings);
        var blueprintVehicle = blueprint.Vehicle;
        // The allocator is given every ID already in the document, and each later Allocate call,
        // including any made in ResolveTarget, draws from it.
        var allocator = new SiiUnitIdAllocator(document.Units.Select(unit => unit.Id).ToList());
        var targetSelection = ResolveTarget(document, blueprint, options, allocator, warnings);
        // This is null whenever the chosen ID names no unit in the document, and then there is no
        // old assembly, retained unit or state to carry over.
        var oldTarget = document.GetUnit(targetSelection.VehicleId);
        // The old target plus every document unit it reaches through references, directly or
        // transitively.
        var existingAssemblyIds = oldTarget is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : CollectAssemblyIds(document, oldTarget);
        // The caller's extra names, widened by the fixed vehicle set when PreserveVehicleState is
        // on.
        var preservedTargetAttributes = new HashSet<string>(
            options.PreserveAttributes ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        if (options.PreserveVehicleState)
        {
            preservedTargetAttributes.UnionWith(PreservedVehicleAttributes);
        }
        // Old assembly units that something other than the replaced graph still points at. Such
        // units must not be overwritten in place.
        var retainedAssemblyIds = oldTarget is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : CollectRetainedAssemblyUnits(
                document,
                existingAssemblyIds,
                oldTarget,
                preservedTargetAttributes,
                options.PreserveVehicleState);
        // This maps each blueprint ID to its final ID. The blueprint vehicle always maps to the
        // chosen target ID, even when the two differ.
        var idMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [blueprintVehicle.Id] = targetSelection.VehicleId
        };
        // Final IDs already claimed in this plan, so that no two imported units can end up with
        // the same ID.
        var finalIds = new HashSet<string>(StringComparer.Ordinal) { targetSelection.VehicleId };
        var remappedRetainedOccurrences = 0;
        var remappedExistingUnits = 0;

        foreach (var unit in reachableUnits)
        {
            if (ReferenceEquals(unit, blueprintVehicle))
            {
                continue;
            }

            var sourceId = unit.Id;
            string destinationId;
            // Forced remapping gives every dependency a fresh ID, whatever is in the document.
            if (options.ForceRemapAllUnitIds)
            {
                destinationId = allocator.Allocate();
            }
            else if (!document.TryGetUnit(sourceId, out var existing))
            {
                // The source ID names no unit in the document, so it is kept unless it is already
                // claimed, for example by the target vehicle. A claimed ID is only allowed when
                // remapping is enabled.
                if (finalIds.Contains(sourceId) && !options.RemapCollidingUnitIds)
                {
                    throw new SiiException(
                        SiiErrorCode.UnitIdCollision,
                        $"Dependency unit ID '{sourceId}' collides with the target vehicle ID. Enable RemapCollidingUnitIds to allocate a fresh dependency ID.");
                }

                destinationId = finalIds.Contains(sourceId) ? allocator.Allocate() : sourceId;
            }
            else if (
                options.ReuseExistingDependencyIds &&
                existingAssemblyIds.Contains(sourceId) &&
                !retainedAssemblyIds.Contains(sourceId) &&
                !finalIds.Contains(sourceId) &&
                string.Equals(existing.Type, unit.Type, StringComparison.Ordinal))
            {
                // The unit is replaced in place: the ID is part of the old assembly, not retained,
                // not yet claimed, and has the same type. For example, a blueprint chassis whose
                // ID matches a chassis in the old assembly overwrites that chassis.
                destinationId = sourceId;
            }
            else
            {
                // This is reached when the ID belongs to a unit outside the old assembly, to a
                // retained unit, or to a unit of another type, or is already claimed, or reuse is
                // off.
                if (!options.RemapCollidingUnitIds)
                {
                    throw new SiiException(
                        SiiErrorCode.UnitIdCollision,
                        $"Dependency unit ID '{sourceId}' collides with an existing '{existing.Type}' unit " +
                        "that cannot be safely replaced. Enable RemapCollidingUnitIds or ForceRemapAllUnitIds to allocate a fresh ID.");
                }

                destinationId = allocator.Allocate();
                // Each remap is counted once, either as a still-referenced retained unit or as
                // another collision, for the two warnings below.
                if (retainedAssemblyIds.Contains(sourceId))
                {
                    remappedRetainedOccurrences++;
                }

                if (!retainedAssemblyIds.Contains(sourceId))
                {
                    remappedExistingUnits++;
                }
            }

            // The chosen ID may still be claimed, for example a reused source ID that an earlier
            // unit already took, so it is checked once more.
            if (finalIds.Contains(destinationId))
            {
                if (!options.RemapCollidingUnitIds && !options.ForceRemapAllUnitIds)
                {
                    throw new SiiException(
                        SiiErrorCode.UnitIdCollision,
                        $"Dependency unit ID '{sourceId}' maps to an already used final ID '{destinationId}'. " +
                        "Enable RemapCollidingUnitIds to allocate a fresh dependency ID.");
                }

                destinationId = allocator.Allocate();
            }

            // It is recorded at once so that later units in the loop see this ID as claimed.
            idMap[sourceId] = destinationId;
            finalIds.Add(destinationId);
        }

        if (remappedRetainedOccurrences > 0)
        {
            warnings.Add(
                $"{remappedRetainedOccurrences} dependency unit(s) are still referenced by another unit or by " +
                "preserved driver state and were copied under fresh IDs; the originals were left untouched.");
        }
        if (remappedExistingUnits > 0)
        {
            warnings.Add(
                $"{remappedExistingUnits} dependency unit ID collision(s) were resolved by allocating " +
                "fresh IDs. Existing unrelated units were not overwritten.");
        }
        // CloneUnit is given the complete ID map, so the map must be filled in for every unit
        // before any clone is made.
        var finalUnits = new Dictionary<string, SiiUnitDto>(StringComparer.Ordinal);
        foreach (var sourceUnit in reachableUnits)
        {
            var destinationId = idMap[sourceUnit.Id];
            var clone = SiiPayloadCloner.CloneUnit(sourceUnit, idMap, destinationId);
            // A dependency that replaces an existing unit under the same ID keeps
            // that unit's accumulated part state when vehicle state is preserved.
            if (
                options.PreserveVehicleState &&
                !ReferenceEquals(sourceUnit, blueprintVehicle) &&
                string.Equals(sourceUnit.Id, destinationId, StringComparison.Ordinal) &&
                document.TryGetUnit(destinationId, out var sameIdDependency))
            {
                // Only the PreservedPartAttributes names are copied, and user_ attributes are not
                // carried over for dependencies.
                PreserveAttributes(
                    clone.Attributes,
                    SiiPayloadMapper.ToDto(sameIdDependency).Attributes,
                    PreservedPartAttributes,
                    preserveUserPrefix: false);
            }

            finalUnits[destinationId] = clone;
        }

        // This lookup cannot miss, because the blueprint vehicle is always mapped to the target
        // ID.
        var finalVehicle = finalUnits[targetSelection.VehicleId];
        if (oldTarget is not null)
        {
            // A new ID has no accumulated mutable state. An existing target,
            // including an ID selected by the caller, preserves its retained
            // attributes even when a blueprint with the same ID is installed.
            PreserveAttributes(
                finalVehicle.Attributes,
                SiiPayloadMapper.ToDto(oldTarget).Attributes,
                preservedTargetAttributes,
                options.PreserveVehicleState);
        }
        // The final graph is checked as a new blueprint, so the input rules still hold after
        // remapping and preservation.
        ValidateFinalUnits(finalVehicle, finalUnits, targetSelection.VehicleId, blueprint);
        // Preserved attributes can replace blueprint references, which leaves some clones
        // unreachable. Those clones are dropped and the map is trimmed to match: with 10 final
        // units and 8 reachable, the warning reports 2.
        var reachableFinalUnits = CollectReachableFinalUnits(finalVehicle, finalUnits);
        if (reachableFinalUnits.Count != finalUnits.Count)
        {
            var removed = finalUnits.Count - reachableFinalUnits.Count;
            warnings.Add($"{removed} imported unit(s) became unreachable after preserving target state and were not inserted.");
            finalUnits = reachableFinalUnits;
            idMap = idMap
                .Where(pair => finalUnits.ContainsKey(pair.Value))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        }

        // This is rebuilt from the pruned units, so the removal filter below uses only IDs that
        // will really be written.
        finalIds = new HashSet<string>(finalUnits.Keys, StringComparer.Ordinal);
        if (targetSelection.CreatedNewVehicle)
        {
            warnings.Add("A new vehicle unit '" + targetSelection.VehicleId + "' was inserted. Owned-truck records in the economy, player, and driver systems are not created by this step and must be handled by the platform.");
        }

        // A final unit whose ID already exists in the document replaces that unit's text; every
        // other final unit is appended.
        var replacements = new List<(SiiUnit Original, SiiUnitDto NewValue)>();
        var insertions = new List<SiiUnitDto>();
        foreach (var unit in finalUnits.Values)
        {
            if (document.TryGetUnit(unit.Id, out var original))
            {
                replacements.Add((original, unit));
            }
            else
            {
                insertions.Add(unit);
            }
        }

        // This includes references to units outside the final set, such as retained originals, so
        // those are not counted as orphaned.
        var referencedAfter = CollectReferencedUnitIds(finalUnits.Values);
        // These are counted for the warning only. No edit removes them, so they stay in the text.
        var removedOldAssemblyUnits = existingAssemblyIds
            .Where(id => !string.Equals(id, oldTarget?.Id, StringComparison.Ordinal))
            .Where(id => !finalIds.Contains(id))
            .Where(id => !referencedAfter.Contains(id))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        if (removedOldAssemblyUnits.Count > 0)
        {
            warnings.Add($"{removedOldAssemblyUnits.Count} old assembly unit(s) are no longer referenced and were left in the " +
                "savegame as a safety measure. ETS2 ignores unreferenced _nameless units.");
        }

        var updatedText = SpliceDocument(
            document,
            replacements,
            insertions,
            newline,
            out var unitsReplaced,
            out var unitsInserted);
        // The spliced text is parsed again, so a bad edit fails here rather than after a write.
        ValidateUpdatedDocument(updatedText, document.SourceName, finalVehicle.Id, finalUnits.Keys);

        // UnitIdMap is built from the pairs sorted by key, and after pruning it holds only units
        // that are written.
        return new VehicleInjectionPlan
        {
            UpdatedText = updatedText,
            TargetVehicleId = targetSelection.VehicleId,
            CreatedNewVehicle = targetSelection.CreatedNewVehicle,
            UnitsReplaced = unitsReplaced,
            UnitsInserted = unitsInserted,
            UnitIdMap = idMap.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            Warnings = warnings
        };
    }

    /// <summary>
    /// A null list is accepted. Blank names and any accessories name are rejected, ignoring case,
    /// before any planning starts.
    /// </summary>
    private static void ValidatePreserveRequest(VehicleInjectionOptions options)
    {
        foreach (var name in options.PreserveAttributes ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new SiiException(SiiErrorCode.ValidationFailed, "PreserveAttributes contains an empty attribute name.");
            }

            if (string.Equals(name, "accessories", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("accessories[", StringComparison.OrdinalIgnoreCase))
            {
                throw new SiiException(
                    SiiErrorCode.ValidationFailed,
                    "Accessory attributes cannot be preserved: the blueprint's accessory list defines the new build.");
            }
        }
    }

    /// <summary>
    /// Later ReferencedUnits entries with a duplicate ID overwrite earlier ones. A unit may be
    /// queued once for each reference to it, but the visited set lets it appear only once. A
    /// reference to an ID outside the blueprint throws. Units never reached are only counted: 5
    /// units with 4 reached gives a warning of 1.
    /// </summary>
    private static List<SiiUnitDto> CollectReachableUnits(VehicleBlueprint blueprint, List<string> warnings)
    {
        var unitsById = new Dictionary<string, SiiUnitDto>(StringComparer.Ordinal)
        {
            [blueprint.Vehicle.Id] = blueprint.Vehicle
        };
        foreach (var unit in blueprint.ReferencedUnits ?? new List<SiiUnitDto>())
        {
            unitsById[unit.Id] = unit;
        }

        var orderedUnits = new List<SiiUnitDto>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<SiiUnitDto>();
        queue.Enqueue(blueprint.Vehicle);
        while (queue.Count > 0)
        {
            var unit = queue.Dequeue();
            if (!visited.Add(unit.Id))
            {
                continue;
            }
            orderedUnits.Add(unit);

            foreach (var occurrence in SiiReferenceWalker.Enumerate(unit.Attributes))
            {
                if (!unitsById.TryGetValue(occurrence.TargetId, out var target))
                {
                    throw new SiiException(
                        SiiErrorCode.MissingUnit,
                        $"Blueprint unit '{unit.Id}' references '{occurrence.TargetId}' via " +
                        $"'{occurrence.AttributePath}', but the blueprint does not contain that unit.");
                }

                queue.Enqueue(target);
            }
        }

        var unreachable = unitsById.Count - orderedUnits.Count;
        if (unreachable > 0)
        {
            warnings.Add($"{unreachable} blueprint unit(s) are not reachable from the vehicle and were ignored.");
        }

        return orderedUnits;
    }

    /// <summary>
    /// The preferred ID is, in order, the caller's TargetVehicleId, the blueprint's
    /// SourceVehicleId, then the blueprint vehicle's own ID. An existing vehicle under that ID is
    /// reused. A non-vehicle under that ID is fatal for an explicit target, and otherwise costs one
    /// allocation when remapping is enabled.
    /// </summary>
    private static TargetSelection ResolveTarget(
        SiiDocument document,
        VehicleBlueprint blueprint,
        VehicleInjectionOptions options,
        SiiUnitIdAllocator allocator,
        List<string> warnings)
    {
        var explicitTarget = !string.IsNullOrWhiteSpace(options.TargetVehicleId);
        var preferredId = explicitTarget
            ? options.TargetVehicleId!
            : !string.IsNullOrWhiteSpace(blueprint.Source?.SourceVehicleId) ? blueprint.Source!.SourceVehicleId! : blueprint.Vehicle.Id;
        if (document.TryGetUnit(preferredId, out var existing))
        {
            if (string.Equals(existing.Type, "vehicle", StringComparison.Ordinal))
            {
                return new TargetSelection(existing.Id, CreatedNewVehicle: false);
            }

            if (explicitTarget)
            {
                throw new SiiException(SiiErrorCode.UnitIdCollision, $"Target unit ID '{preferredId}' is used by a '{existing.Type}' unit, not a vehicle.");
            }

            if (!options.RemapCollidingUnitIds)
            {
                throw new SiiException(
                    SiiErrorCode.UnitIdCollision,
                    $"Blueprint vehicle ID '{preferredId}' is already used by a '{existing.Type}' unit. " +
                    "Enable RemapCollidingUnitIds to allocate a fresh vehicle ID.");
            }

            var replacement = allocator.Allocate();
            warnings.Add($"Blueprint vehicle ID '{preferredId}' is already used by a '{existing.Type}' unit. " +
                $"The new truck will use '{replacement}'.");
            return new TargetSelection(replacement, CreatedNewVehicle: true);
        }

        // An explicit target that is absent needs CreateIfMissing, while an implicit one is always
        // created.
        if (explicitTarget && !options.CreateIfMissing)
        {
            throw new SiiException(SiiErrorCode.VehicleNotFound, "Target vehicle '" + preferredId + "' does not exist. Set CreateIfMissing to true to insert it.");
        }

        // No unit uses the preferred ID, so the new vehicle takes it.
        return new TargetSelection(preferredId, CreatedNewVehicle: true);
    }

    /// <summary>
    /// A breadth-first walk over the parsed units. References to IDs that are not in the document
    /// are skipped, and the root is counted as a member from the start.
    /// </summary>
    private static HashSet<string> CollectAssemblyIds(SiiDocument document, SiiUnit root)
    {
        var result = new HashSet<string>(StringComparer.Ordinal) { root.Id };
        var queue = new Queue<SiiUnit>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            foreach (var occurrence in SiiAstReferenceWalker.Enumerate(queue.Dequeue()))
            {
                if (!result.Contains(occurrence.TargetId) && document.TryGetUnit(occurrence.TargetId, out var dependency))
                {
                    result.Add(dependency.Id);
                    queue.Enqueue(dependency);
                }
            }
        }

        return result;
    }

    private static HashSet<string> CollectRetainedAssemblyUnits(
        SiiDocument document,
        IReadOnlySet<string> assembly,
        SiiUnit targetVehicle,
        IReadOnlySet<string> preservedNames,
        bool preserveUserPrefix)
    {
        // Retention starts from units outside the assembly and from the target's
        // preserved attributes only; the target's other references belong to the
        // graph being replaced.
        var retained = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<SiiUnit>();

        // The target itself, IDs outside the assembly and IDs already retained are ignored. A
        // newly retained unit is queued so that the units it references are retained too.
        void Retain(string targetId)
        {
            if (string.Equals(targetId, targetVehicle.Id, StringComparison.Ordinal) ||
                !assembly.Contains(targetId) ||
                !retained.Add(targetId))
            {
                return;
            }

            if (document.TryGetUnit(targetId, out var dependency))
            {
                queue.Enqueue(dependency);
            }
        }

        // Units outside the target's assembly keep every assembly unit they reference.
        foreach (var unit in document.Units)
        {
            if (!assembly.Contains(unit.Id))
            {
                foreach (var occurrence in SiiAstReferenceWalker.Enumerate(unit))
                {
                    Retain(occurrence.TargetId);
                }
            }
        }

        // Only the target's preserved attributes seed retention, using the same name rules that
        // PreserveAttributes applies later.
        foreach (var attribute in targetVehicle.Attributes)
        {
            if (!IsPreserved(attribute.Name, preservedNames, preserveUserPrefix))
            {
                continue;
            }

            foreach (var occurrence in SiiAstReferenceWalker.EnumerateValue(attribute.Value, attribute.Name))
            {
                Retain(occurrence.TargetId);
            }
        }

        // This closes retention transitively, but only within the old assembly.
        while (queue.Count > 0)
        {
            foreach (var occurrence in SiiAstReferenceWalker.Enumerate(queue.Dequeue()))
            {
                Retain(occurrence.TargetId);
            }
        }

        return retained;
    }

    /// <summary>
    /// An attribute is preserved if it is named in the set, or, when the flag is set, if its name
    /// starts with user_ in any letter case.
    /// </summary>
    private static bool IsPreserved(
        string attributeName,
        IReadOnlySet<string> preservedNames,
        bool preserveUserPrefix)
    {
        return preservedNames.Contains(attributeName) ||
            (preserveUserPrefix &&
             attributeName.StartsWith("user_", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// When the source has no matching attribute, the target keeps its blueprint values. Otherwise
    /// every matching target attribute is removed and clones of the source's matches are appended
    /// at the end. For example, with names {wear, fuel} and a source holding only fuel, the target
    /// loses both wear and fuel and gets the source's fuel.
    /// </summary>
    private static void PreserveAttributes(
        List<SiiAttributeDto> target,
        IReadOnlyList<SiiAttributeDto> source,
        IReadOnlySet<string> names,
        bool preserveUserPrefix)
    {
        if (names.Count == 0 && !preserveUserPrefix)
        {
            return;
        }

        var preserved = source
            .Where(attribute => IsPreserved(attribute.Name, names, preserveUserPrefix))
            .ToList();
        if (preserved.Count == 0)
        {
            return;
        }

        target.RemoveAll(attribute => IsPreserved(attribute.Name, names, preserveUserPrefix));
        target.AddRange(SiiPayloadCloner.CloneAttributes(preserved));
    }

    /// <summary>
    /// The final vehicle and the other final units, sorted by ID, are wrapped as a blueprint so
    /// that the standard validator checks them.
    /// </summary>
    private static void ValidateFinalUnits(
        SiiUnitDto finalVehicle,
        IReadOnlyDictionary<string, SiiUnitDto> finalUnits,
        string targetVehicleId,
        VehicleBlueprint sourceBlueprint)
    {
        VehicleBlueprintValidator.Validate(new VehicleBlueprint
        {
            SchemaVersion = 1,
            Kind = "vtc-fleet-sync.vehicle-blueprint",
            ExtractedAtUtc = sourceBlueprint.ExtractedAtUtc,
            Source = sourceBlueprint.Source,
            Vehicle = finalVehicle,
            ReferencedUnits = finalUnits.Values
                .Where(unit => !string.Equals(unit.Id, targetVehicleId, StringComparison.Ordinal))
                .OrderBy(unit => unit.Id, StringComparer.Ordinal)
                .ToList(),
            Manifest = sourceBlueprint.Manifest,
            Warnings = sourceBlueprint.Warnings
        });
    }

    /// <summary>
    /// Collects every ID the given units reference, whether or not those units are in the set.
    /// </summary>
    private static HashSet<string> CollectReferencedUnitIds(IEnumerable<SiiUnitDto> units)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var unit in units)
        {
            foreach (var occurrence in SiiReferenceWalker.Enumerate(unit.Attributes))
            {
                result.Add(occurrence.TargetId);
            }
        }

        return result;
    }

    /// <summary>
    /// A breadth-first walk from the final vehicle. References to units outside the final set are
    /// not followed, and only units that are actually reached are kept.
    /// </summary>
    private static Dictionary<string, SiiUnitDto> CollectReachableFinalUnits(
        SiiUnitDto vehicle,
        IReadOnlyDictionary<string, SiiUnitDto> units)
    {
        var reachable = new Dictionary<string, SiiUnitDto>(StringComparer.Ordinal);
        var queue = new Queue<SiiUnitDto>();
        queue.Enqueue(vehicle);
        while (queue.Count > 0)
        {
            var unit = queue.Dequeue();
            if (!reachable.TryAdd(unit.Id, unit))
            {
                continue;
            }

            foreach (var occurrence in SiiReferenceWalker.Enumerate(unit.Attributes))
            {
                if (units.TryGetValue(occurrence.TargetId, out var target))
                {
                    queue.Enqueue(target);
                }
            }
        }

        return reachable;
    }

    /// <summary>
    /// Produces one replacement edit for each replaced unit and at most one insertion edit. All
    /// text outside these edits is copied unchanged, so units that are not touched keep their exact
    /// bytes.
    /// </summary>
    private static string SpliceDocument(
        SiiDocument document,
        IReadOnlyList<(SiiUnit Original, SiiUnitDto NewValue)> replacements,
        IReadOnlyList<SiiUnitDto> insertions,
        string newline,
        out int unitsReplaced,
        out int unitsInserted)
    {
        var edits = new List<TextEdit>(replacements.Count + 1);
        foreach (var replacement in replacements)
        {
            // This is limited to the old unit's exact source span.
            edits.Add(new TextEdit(
                replacement.Original.Span.Start,
                replacement.Original.Span.Length,
                SiiTextWriter.WriteUnit(replacement.NewValue, newline)));
        }

        // The counts are fixed here, before any edit is applied.
        unitsReplaced = replacements.Count;
        unitsInserted = insertions.Count;
        if (insertions.Count > 0)
        {
            var block = new StringBuilder();
            // New units go before the root's closing brace, starting on a fresh line.
            var needsSeparator = document.RootClosingBraceOffset > 0 && document.SourceText[document.RootClosingBraceOffset - 1] is not ('\n' or '\r');
            // A separator newline is added only when the character before the brace is not already
            // a line break. An offset of 0 has no preceding character, so no separator is added.
            if (needsSeparator)
            {
                block.Append(newline);
            }

            foreach (var unit in insertions)
            {
                // Each inserted unit ends with its own newline, so the closing brace starts on a
                // fresh line.
                block.Append(SiiTextWriter.WriteUnit(unit, newline)).Append(newline);
            }

            edits.Add(new TextEdit(document.RootClosingBraceOffset, 0, block.ToString()));
        }

        // The edits are applied from left to right. Each start is checked against the end of the
        // previous edit, and an overlap aborts the plan instead of corrupting the text.
        edits.Sort((left, right) => left.Start.CompareTo(right.Start));
        // The 512 characters per insertion only size the buffer, which grows if needed.
        var result = new StringBuilder(document.SourceText.Length + insertions.Count * 512);
        var cursor = 0;
        foreach (var edit in edits)
        {
            if (edit.Start < cursor)
            {
                throw new SiiException(SiiErrorCode.ValidationFailed, "Internal error: generated unit edits overlap. No bytes were written.");
            }

            // Copies the untouched text between the previous edit and this one.
            result.Append(document.SourceText, cursor, edit.Start - cursor);
            result.Append(edit.Text);
            cursor = edit.Start + edit.Length;
        }

        // Copies whatever follows the last edit, or the whole source when there are no edits.
        result.Append(document.SourceText, cursor, document.SourceText.Length - cursor);
        return result.ToString();
    }

    /// <summary>
    /// A parse failure is rethrown as a validation SiiException. The target must parse as a vehicle
    /// unit, and each expected imported ID must be present.
    /// </summary>
    private static void ValidateUpdatedDocument(
        string updatedText,
        string sourceName,
        string targetVehicleId,
        IEnumerable<string> expectedUnitIds)
    {
        SiiDocument parsed;
        try
        {
            parsed = SiiParser.Parse(updatedText, sourceName);
        }
        catch (SiiParseException exception)
        {
            throw new SiiException(
                SiiErrorCode.ValidationFailed,
                $"The generated savegame text failed post-edit validation and was not written: {exception.Message}",
                exception);
        }

        if (!parsed.TryGetUnit(targetVehicleId, out var vehicle) || !string.Equals(vehicle.Type, "vehicle", StringComparison.Ordinal))
        {
            throw new SiiException(SiiErrorCode.ValidationFailed, "Post-edit validation could not find the target vehicle '" + targetVehicleId + "'. No bytes were written.");
        }

        foreach (var id in expectedUnitIds)
        {
            if (!parsed.TryGetUnit(id, out _))
            {
                throw new SiiException(SiiErrorCode.ValidationFailed, "Post-edit validation could not find imported unit '" + id + "'. No bytes were written.");
            }
        }
    }

    /// <summary>
    /// The ID chosen for the vehicle, and whether a new vehicle unit is being added rather than an
    /// existing one replaced.
    /// </summary>
    private readonly record struct TargetSelection(string VehicleId, bool CreatedNewVehicle);

    /// <summary>
    /// A splice that replaces Length characters at Start with Text; a Length of 0 is a pure
    /// insertion.
    /// </summary>
    private readonly record struct TextEdit(int Start, int Length, string Text);
}
