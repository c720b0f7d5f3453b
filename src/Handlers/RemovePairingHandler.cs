using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Remove a paired-device record identified by pairing_id (32 hex characters).
///
/// Request:  { "op": "remove_pairing", "args": { "pairing_id": "<hex>" } }
/// Response: { "status":"ok","data":{"removed":true,"remaining":N} }
///           { "status":"error", "error":"..." }        (pairing_id missing)
///
/// "removed": false is returned with status ok if the pairing_id was not found.
/// </summary>
public sealed class RemovePairingHandler : IOpHandler
{
    public Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue || !args.Value.TryGetProperty("pairing_id", out var pidEl))
            throw new ArgumentException("Missing 'pairing_id'");

        var pairingId = pidEl.GetString()
            ?? throw new ArgumentException("Missing 'pairing_id'");

        var store    = new IdentityStore();
        var identity = store.LoadOrCreate();

        var before  = identity.PairedDevices.Count;
        identity.PairedDevices = identity.PairedDevices
            .Where(d => !string.Equals(d.PairingId, pairingId,
                StringComparison.OrdinalIgnoreCase))
            .ToList();
        var after   = identity.PairedDevices.Count;
        var removed = after < before;

        if (removed)
        {
            store.Save(identity);
            Logger.Log($"remove_pairing: dropped {pairingId} ({before} -> {after})");
        }
        else
        {
            Logger.Warn($"remove_pairing: {pairingId} not found (nothing removed)");
        }

        return Task.FromResult<object?>(new
        {
            removed,
            remaining = after,
        });
    }
}
