/*
 * Removes a pairing both on the stick and in the local identity store. The stick is asked only
 * when the pairing id exists locally, using that record's session. Any failure on the stick side
 * is logged and folded into stick_status instead of thrown. Local removal runs regardless, and the
 * store is saved only when something was removed.
 */
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// UNPAIR: asks the stick to forget the given pairing (best-effort) and always
/// removes it from our local identity store. If the stick is unreachable we
/// still clear our side. Either way the record is gone and the next connect
/// starts a fresh pairing.
/// </summary>
public sealed class UnpairHandler : IOpHandler
{
    private const byte MsgUnpairReq = 0x4C;
    private const byte MsgUnpairResp = 0x4D;

    public async Task<object?> HandleAsync(System.Text.Json.JsonElement? args)
    {
        if (args is null) throw new ArgumentException("Missing args");
        string port = args.Value.GetProperty("port").GetString() ?? throw new ArgumentException("Missing 'port'");
        string pairingId = args.Value.GetProperty("pairing_id").GetString() ?? throw new ArgumentException("Missing 'pairing_id'");

        InputValidation.ValidatePortName(port);
        var identityStore = new IdentityStore();
        var identity = identityStore.LoadOrCreate();
        // Pairing ids are matched case-insensitively, both here and in the removal below.
        var target = identity.PairedDevices
            .FirstOrDefault(d => string.Equals(d.PairingId, pairingId, StringComparison.OrdinalIgnoreCase));

        bool stickForgot = false;
        // Stays SKIPPED_NO_LOCAL_RECORD when the id is unknown locally; the stick is then never
        // contacted.
        string stickStatus = "SKIPPED_NO_LOCAL_RECORD";
        if (target is not null)
        {
            try
            {
                // The session is opened for the matched pairing rather than the newest one.
                var session = await StickSessionPool.AcquireAsync(port, identity, target);
                var resp = await session.SendRequestAsync(MsgUnpairReq, ReadOnlyMemory<byte>.Empty, TimeSpan.FromSeconds(15));
                if (resp.MsgType != MsgUnpairResp || resp.Payload.Length < 1)
                {
                    stickStatus = "ERROR";
                    Logger.Warn("UNPAIR_REQ: unexpected/empty response from stick");
                }
                else
                {
                    stickStatus = resp.Payload[0] switch
                    {
                        0x00 => "OK",
                        0x01 => "NOT_FOUND",
                        _ => $"ERROR({resp.Payload[0]:X2})",
                    };
                    // Only status 0x00 sets stick_forgot; NOT_FOUND is reported but counts as not
                    // forgotten.
                    stickForgot = resp.Payload[0] == 0x00;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failure to acquire the session, lands here, so
                // host-side cleanup still runs.
                stickStatus = "UNREACHABLE";
                Logger.Warn($"UNPAIR_REQ: stick unreachable, host-side cleanup continues: {ex.Message}");
            }
        }

        // Always forget our side too — whether or not the stick responded.
        int before = identity.PairedDevices.Count;
        identity.PairedDevices = identity.PairedDevices
            .Where(d => !string.Equals(d.PairingId, pairingId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Comparing counts detects the removal; an unknown id leaves the list unchanged and skips
        // Save.
        bool hostRemoved = identity.PairedDevices.Count < before;
        if (hostRemoved)
            identityStore.Save(identity);

        Logger.Log($"UNPAIR: stick={stickStatus} host_removed={hostRemoved} ({before} -> {identity.PairedDevices.Count})");
        return new
        {
            stick_forgot = stickForgot,
            stick_status = stickStatus,
            host_removed = hostRemoved,
            paired_count = identity.PairedDevices.Count,
        };
    }
}
