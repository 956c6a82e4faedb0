/*
 * Init-only result of a vehicle injection: the rewritten savegame text, the target vehicle ID and
 * whether it was newly created, counts of replaced and inserted units, a unit ID map and any
 * warnings.
 */
namespace VtcFleetSync.Sii.Savegame;

internal sealed class VehicleInjectionPlan
{
    public required string UpdatedText
    {
        get; init;
    }
    public required string TargetVehicleId
    {
        get; init;
    }
    public required bool CreatedNewVehicle
    {
        get; init;
    }
    public required int UnitsReplaced
    {
        get; init;
    }
    public required int UnitsInserted
    {
        get; init;
    }
    public required IReadOnlyDictionary<string, string> UnitIdMap
    {
        get; init;
    }
    public required IReadOnlyList<string> Warnings
    {
        get; init;
    }
}
