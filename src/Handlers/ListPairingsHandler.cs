using System.Globalization;
using System.Text.Json;
using SolraNo.NativeHost.Identity;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Returns all locally-stored paired devices.
/// Does not require an open serial port.
/// </summary>
public sealed class ListPairingsHandler : IOpHandler
{
    /// <summary>
    /// Parses an ISO-8601 timestamp into Unix epoch milliseconds.
    /// Returns <c>0</c> if the timestamp is missing or unparseable.
    /// </summary>
    private static long ToEpochMs(string iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var dto)
            ? dto.ToUnixTimeMilliseconds()
            : 0L;

    public Task<object?> HandleAsync(JsonElement? args)
    {
        var store    = new IdentityStore();
        var identity = store.LoadOrCreate();
        var pairings = identity.PairedDevices
            .Select(d => new
            {
                pairing_id  = d.PairingId,
                label       = d.StickLabel,
                slot_index  = d.SlotIndex,
                generation  = d.Generation,
                created_at  = ToEpochMs(d.CreatedAtUtc),
            })
            .OrderBy(p => p.created_at)
            .ToArray();

        return Task.FromResult<object?>(new { pairings });
    }
}
