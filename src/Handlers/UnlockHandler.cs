/*
 * Sends a PIN to the stick over the pooled session of the newest pairing and reports the outcome.
 * The PIN goes either as a plaintext length-prefixed UNLOCK_REQ (0x18) or as the plugin-sealed
 * opaque blob in UNLOCK_REQ_E2E (0x1A). Both expect UNLOCK_RESP (0x19). The reply's status,
 * remaining attempts and optional cooldown are returned to the caller.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// UNLOCK: sends the PIN to the stick and returns the outcome together with
/// the remaining attempts and any cooldown.
/// </summary>
public sealed class UnlockHandler : IOpHandler
{
    private const byte MsgUnlockReq = 0x18;
    private const byte MsgUnlockResp = 0x19;

    // Plugin-side PIN E2E: the PIN arrives already sealed (args.pin_e2e,
    // base64). We forward the same blob to the stick as UNLOCK_REQ_E2E.
    private const byte MsgUnlockE2eReq = 0x1A;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (args is null) throw new ArgumentException("Missing args");
        string comPort = args.Value.GetProperty("port").GetString() ?? throw new ArgumentException("Missing 'port'");
        // Sealed mode needs e2e:true and a pin_e2e property. With e2e:true but no pin_e2e, the
        // handler falls back to reading the plaintext 'pin'.
        bool useE2e = args.Value.TryGetProperty("e2e", out var e2eEl) && e2eEl.ValueKind == JsonValueKind.True
            && args.Value.TryGetProperty("pin_e2e", out _);
        InputValidation.ValidatePortName(comPort);

        var identityStore = new IdentityStore();
        var identity = identityStore.LoadOrCreate();
        if (identity.PairedDevices.Count == 0) throw new InvalidOperationException("No paired devices");
        var paired = identity.PairedDevices.OrderByDescending(d => d.CreatedAtUtc).First();

        var session = await StickSessionPool.AcquireAsync(comPort, identity, paired);

        byte[] payload;
        byte reqType;
        if (useE2e)
        {
            // The plugin already sealed the PIN for the stick; forward the
            // opaque blob untouched (no length byte).
            string blobB64 = args.Value.GetProperty("pin_e2e").GetString()
                ?? throw new ArgumentException("Missing 'pin_e2e'");
            payload = Convert.FromBase64String(blobB64);
            reqType = MsgUnlockE2eReq;
        }
        else
        {
            string pin = args.Value.GetProperty("pin").GetString() ?? throw new ArgumentException("Missing 'pin'");
            InputValidation.ValidatePin(pin, "pin");
            var pinBytes = Encoding.UTF8.GetBytes(pin);
            // The plaintext request is pinLen(1) followed by the UTF-8 PIN, so "1234" becomes 04
            // '1' '2' '3' '4'.
            payload = new byte[1 + pinBytes.Length];
            payload[0] = (byte)pinBytes.Length;
            Array.Copy(pinBytes, 0, payload, 1, pinBytes.Length);
            Array.Clear(pinBytes, 0, pinBytes.Length);
            reqType = MsgUnlockReq;
        }

        EncryptedResponse resp;
        try
        {
            resp = await session.SendRequestAsync(
                reqType,
                payload,
                TimeSpan.FromSeconds(10),
                CancellationToken.None);
        }
        finally
        {
            // The request buffer is wiped whether the send succeeds, times out or throws. The
            // intermediate pinBytes copy was already cleared right after copying.
            CryptographicOperations.ZeroMemory(payload);
        }

        if (resp.MsgType != MsgUnlockResp)
            throw new InvalidOperationException($"Unexpected response 0x{resp.MsgType:X2}");
        if (resp.Payload.Length < 2) throw new InvalidOperationException("UNLOCK_RESP too short");

        byte status = resp.Payload[0];
        byte attempts = resp.Payload[1];
        // Cooldown is optional — newer stick fw includes it. Gracefully handle older fw.
        int cooldownSec = 0;
        // Bytes 2-3 form a big-endian cooldown, so 01 2C gives 300 seconds. Two- or three-byte
        // replies report 0.
        if (resp.Payload.Length >= 4)
            cooldownSec = (resp.Payload[2] << 8) | resp.Payload[3];

        // Here 0x03 is named LOCKED_OUT, whereas the store and TOTP maps name 0x03 TIMEOUT.
        string statusStr = status switch
        {
            0x00 => "OK",
            0x02 => "DENIED",
            0x03 => "LOCKED_OUT",
            0x04 => "ERROR",
            _    => $"ERROR({status:X2})",
        };
        Logger.Log($"UNLOCK → {statusStr} (attempts_remaining={attempts}, cooldown={cooldownSec}s)");
        return new { ok = status == 0x00, status = statusStr, attempts_remaining = (int)attempts, cooldown_seconds = cooldownSec };
    }
}
