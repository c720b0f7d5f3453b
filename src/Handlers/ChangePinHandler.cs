/*
 * Changes the stick's PIN over an encrypted session taken from the shared pool. The handler
 * validates the args, loads the client identity and picks a pairing. It then encodes the old and
 * new PIN into one length-prefixed request and maps the one-byte reply status to a message. Two
 * request types share that payload layout: the plaintext path validates and UTF-8 encodes the
 * PINs, while the E2E path forwards base64-decoded blobs unchanged. The PIN buffers and the
 * request copy are zeroed after the exchange, whether it returns or throws.
 */
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Op handler for <c>change_pin</c> — sends a CHANGE_PIN_REQ (0x14) or
/// E2E CHANGE_PIN_E2E_REQ (0x1B) over the host↔stick encrypted session.
///
/// Plaintext variant: PINs are validated and encoded as UTF-8.
///
/// E2E variant: PIN blobs arrive as base64 from the service worker.
/// The host forwards the raw bytes to the stick without decoding the PIN.
/// </summary>
public sealed class ChangePinHandler : IOpHandler
{
    private const byte MsgChangePinReq    = 0x14;
    private const byte MsgChangePinResp   = 0x15;
    private const byte MsgChangePinE2eReq = 0x1B;

    /// <summary>
    /// Maps the first response byte to the message returned to the caller; any unlisted code, such
    /// as 0x07, becomes "ERROR(07)" so the raw value stays visible.
    /// </summary>
    private static string StatusToString(byte status) => status switch
    {
        0x00 => "OK",
        0x02 => "DENIED",
        0x04 => "ERROR",
        0x05 => "NOT_SUPPORTED",
        0x0C => "PIN_WEAK",
        _     => $"ERROR({status:X2})",
    };

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (args is null) throw new ArgumentException("Missing args");

        var portName = args.Value.GetProperty("port").GetString()
                       ?? throw new ArgumentException("Missing 'port'");
        InputValidation.ValidatePortName(portName);

        // E2E is chosen only when 'e2e' is literally JSON true and both blob properties exist.
        // Otherwise the plaintext path runs and requires old_pin and new_pin, so an e2e request
        // missing a blob fails at the GetProperty lookup there.
        bool useE2e = args.Value.TryGetProperty("e2e", out var e2eProp)
                      && e2eProp.ValueKind == JsonValueKind.True
                      && args.Value.TryGetProperty("old_pin_e2e", out _)
                      && args.Value.TryGetProperty("new_pin_e2e", out _);

        var store    = new IdentityStore();
        var identity = store.LoadOrCreate();

        // Checked before PickPairing because its fallback calls First(), which throws on an empty
        // list.
        if (identity.PairedDevices.Count == 0)
            throw new InvalidOperationException("No paired devices — run pair_start first");

        var pairing = PickPairing(identity, args.Value);

        // The session comes from the shared pool and is not disposed in this method; only one
        // request is sent on it.
        var session = await StickSessionPool.AcquireAsync(portName, identity, pairing);

        byte[] oldBytes, newBytes;
        byte msgType;

        if (useE2e)
        {
            // E2E path: forward base64-decoded raw bytes via CHANGE_PIN_E2E_REQ.
            // The host performs NO PIN policy check here.
            var oldB64 = args.Value.GetProperty("old_pin_e2e").GetString()
                         ?? throw new ArgumentException("Missing 'old_pin_e2e'");
            var newB64 = args.Value.GetProperty("new_pin_e2e").GetString()
                         ?? throw new ArgumentException("Missing 'new_pin_e2e'");

            // Malformed base64 throws FormatException, which is not caught here and reaches the
            // caller unchanged.
            oldBytes = Convert.FromBase64String(oldB64);
            newBytes = Convert.FromBase64String(newB64);

            // Each blob must fit the one-byte length prefix in reqPayload, so 1 to 255 bytes.
            if (oldBytes.Length > 255 || oldBytes.Length == 0 ||
                newBytes.Length > 255 || newBytes.Length == 0)
                throw new ArgumentException("E2E blob length out of range (1–255)");

            msgType = MsgChangePinE2eReq;
        }
        else
        {
            // Legacy plaintext path.
            var oldPin = args.Value.GetProperty("old_pin").GetString()
                         ?? throw new ArgumentException("Missing 'old_pin'");
            var newPin = args.Value.GetProperty("new_pin").GetString()
                         ?? throw new ArgumentException("Missing 'new_pin'");
            InputValidation.ValidatePin(oldPin, "old_pin");
            InputValidation.ValidatePin(newPin, "new_pin");

            oldBytes = Encoding.UTF8.GetBytes(oldPin);
            newBytes = Encoding.UTF8.GetBytes(newPin);
            msgType  = MsgChangePinReq;
        }

        // Layout is [old_len:1][old][new_len:1][new]. For example, old "1234" and new "567890"
        // give 1+4+1+6 = 12 bytes, with 0x04 at index 0 and 0x06 at index 5.
        var reqPayload = new byte[1 + oldBytes.Length + 1 + newBytes.Length];
        reqPayload[0] = (byte)oldBytes.Length;
        Buffer.BlockCopy(oldBytes, 0, reqPayload, 1, oldBytes.Length);
        reqPayload[1 + oldBytes.Length] = (byte)newBytes.Length;
        Buffer.BlockCopy(newBytes, 0, reqPayload, 2 + oldBytes.Length, newBytes.Length);

        try
        {
            var resp = await session.SendRequestAsync(
                msgType, reqPayload, TimeSpan.FromSeconds(10));

            // Both the plaintext and the E2E request expect the same 0x15 response type.
            if (resp.MsgType != MsgChangePinResp)
                throw new InvalidOperationException($"Unexpected response type 0x{resp.MsgType:X2}");
            if (resp.Payload.Length < 1)
                throw new InvalidOperationException("Empty response payload");

            var status = resp.Payload[0];
            var success = status == 0x00;
            var message = StatusToString(status);

            // Diagnostic context.
            if (resp.Payload.Length >= 6)
            {
                // Status + 5 context bytes: atca_rc, slot 2 config
                // (little-endian uint16), LockConfig, LockValue.
                var atcaRc        = resp.Payload[1];
                // Bytes 2 and 3 are combined low byte first, so 0x34 then 0x12 gives 0x1234.
                var slot2Config   = (ushort)(resp.Payload[2] | (resp.Payload[3] << 8));
                var lockConfig    = resp.Payload[4];
                var lockValue     = resp.Payload[5];
                Logger.Log(
                    $"CHANGE_PIN → {message} (atca_rc=0x{atcaRc:X2}, " +
                    $"slot2_cfg=0x{slot2Config:X4}, LockConfig=0x{lockConfig:X2}, " +
                    $"LockValue=0x{lockValue:X2})");
            }
            else if (resp.Payload.Length >= 2)
            {
                // Short context: status + atca_rc only.
                var atcaRc = resp.Payload[1];
                Logger.Log($"CHANGE_PIN → {message} (atca_rc=0x{atcaRc:X2})");
            }
            else
            {
                Logger.Log($"CHANGE_PIN → {message}");
            }

            // ok is true only for status 0x00; every other status still returns normally instead
            // of throwing.
            return new { message, ok = success };
        }
        finally
        {
            // Runs on both the return and the exception path, so PIN bytes and their copy in the
            // request do not stay in these arrays after the exchange.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(oldBytes);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(newBytes);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(reqPayload);
        }
    }

    /// <summary>
    /// A pairing_id string is matched case-insensitively and must exist, or the call throws.
    /// Without one, or when it is not a string, the most recently created pairing is used.
    /// </summary>
    private static PairedDevice PickPairing(
        ClientIdentity identity, JsonElement args)
    {
        if (args.TryGetProperty("pairing_id", out var p) &&
            p.ValueKind == JsonValueKind.String)
        {
            var pid = p.GetString() ?? "";
            var found = identity.PairedDevices
                .FirstOrDefault(d => d.PairingId.Equals(pid, StringComparison.OrdinalIgnoreCase));
            return found ?? throw new InvalidOperationException(
                "Pairing not found: " + pid);
        }

        return identity.PairedDevices
            .OrderByDescending(d => d.CreatedAtUtc)
            .First();
    }
}
