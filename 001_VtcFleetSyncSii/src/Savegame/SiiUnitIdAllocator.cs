/*
 * Hands out _nameless unit IDs that do not clash with any known ID. Existing, allocated and
 * reserved IDs are kept in one ordinal set, so each later call sees all of them.
 */
using System.Security.Cryptography;

namespace VtcFleetSync.Sii.Savegame;

/// <summary>
/// Mints collision-checked identifiers in the _nameless form:
/// _nameless.&lt;hex&gt;.&lt;4 hex&gt;.&lt;4 hex&gt;.
/// </summary>
internal sealed class SiiUnitIdAllocator
{
    private readonly HashSet<string> _usedIds;

    public SiiUnitIdAllocator(IEnumerable<string> existingIds)
    {
        // Duplicates in existingIds collapse, and matching is case-sensitive.
        _usedIds = new HashSet<string>(existingIds, StringComparer.Ordinal);
    }

    public string Allocate()
    {
        Span<byte> random = stackalloc byte[8];
        for (var attempt = 0; attempt < 10_000; attempt++)
        {
            RandomNumberGenerator.Fill(random);
            // Keeps the low 48 bits and forces bit 32, so the unpadded high part is always 1 to
            // ffff. For example, 0x0001_00AB_00CD gives "_nameless.1.00ab.00cd".
            ulong value = BitConverter.ToUInt64(random) & 0x0000_FFFF_FFFF_FFFFul;
            value |= 0x0000_0001_0000_0000ul;
            var high = (value >> 32) & 0xFFFFul;
            var middle = (value >> 16) & 0xFFFFul;
            var low = value & 0xFFFFul;
            var id = $"_nameless.{high:x}.{middle:x4}.{low:x4}";
            // Add tests for a clash and records the ID in one step.
            if (_usedIds.Add(id))
            {
                return id;
            }
        }

        throw new SiiException(
            SiiErrorCode.ValidationFailed,
            "Could not allocate a unique unit ID after 10,000 attempts.");
    }

    /// <summary>
    /// Throws UnitIdCollision if the ID came from the constructor, an earlier Allocate or an
    /// earlier Reserve.
    /// </summary>
    public void Reserve(string id)
    {
        if (!_usedIds.Add(id))
        {
            throw new SiiException(SiiErrorCode.UnitIdCollision, $"Unit ID '{id}' is already in use.");
        }
    }

    public bool Contains(string id)
    {
        return _usedIds.Contains(id);
    }
}
