/*
 * Sends the local identity file and a user PIN to a stick, over the encrypted session of a paired
 * device. It checks the port and PIN arguments and loads the identity. It picks a pairing, reads
 * the identity file from disk, and packs PIN and file into one length-prefixed payload. The
 * session comes from the shared pool under one 25-second deadline. A single request/response
 * exchange yields the stick's status byte. The PIN copies are wiped in a finally block, whether or
 * not the exchange succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Pushes the current client identity.json, together with a PIN, to the
/// stick over the encrypted session of a paired device.
/// </summary>
public sealed class IdentityBackupStoreHandler : IOpHandler
{
    private const byte MsgIdentityStoreReq = 0x22;
    private const byte MsgIdentityStoreResp = 0x23;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (args is null) throw new ArgumentException("Missing args");

        string port = args.Value.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");
        string pin = args.Value.GetProperty("pin").GetString()
            ?? throw new ArgumentException("Missing 'pin'");

        // Encoding.ASCII yields at most one byte per character, so a PIN of 1–32 characters fits
        // the single length byte written below.
        if (pin.Length == 0 || pin.Length > 32)
            throw new ArgumentException("PIN must be 1-32 characters");

        var store = new IdentityStore();
        var identity = store.LoadOrCreate();

        // This check also guarantees that the First() fallback in PickPairing has an element to
        // return.
        if (identity.PairedDevices.Count == 0)
            throw new InvalidOperationException(
                "No paired devices — run pair_start first");

        var pairing = PickPairing(identity, args.Value);

        if (!File.Exists(store.FilePath))
            throw new InvalidOperationException(
                "identity.json not found on disk");

        byte[] fileBytes = File.ReadAllBytes(store.FilePath);
        // The 8192-byte cap keeps the file small enough to send as one request.
        if (fileBytes.Length == 0 || fileBytes.Length > 8192)
            throw new InvalidOperationException(
                $"identity.json size {fileBytes.Length} out of expected range");

        byte[] pinBytes = Encoding.ASCII.GetBytes(pin);
        byte pinLen = (byte)pinBytes.Length;

        // Layout is [pinLen][PIN bytes][file length, uint32 little-endian][file bytes]; for PIN
        // "1234" and a 500-byte file this is 1+4+4+500 = 509 bytes, with the length at offsets 5–8
        // and the file starting at offset 9.
        var payload = new byte[1 + pinLen + 4 + fileBytes.Length];
        payload[0] = pinLen;
        Buffer.BlockCopy(pinBytes, 0, payload, 1, pinLen);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(
            payload.AsSpan(1 + pinLen, 4), (uint)fileBytes.Length);
        Buffer.BlockCopy(fileBytes, 0, payload, 1 + pinLen + 4, fileBytes.Length);

        // One token covers both acquiring the session and the request, so the 20-second send
        // timeout runs inside the 25-second total.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));

        var session = await StickSessionPool.AcquireAsync(port, identity, pairing, cts.Token);

        try
        {
            var response = await session.SendRequestAsync(
                MsgIdentityStoreReq,
                payload.AsMemory(),
                TimeSpan.FromSeconds(20),
                cts.Token).ConfigureAwait(false);

            if (response.MsgType != MsgIdentityStoreResp)
                throw new InvalidOperationException(
                    $"Unexpected response type 0x{response.MsgType:X2}");
            if (response.Payload.Length < 1)
                throw new InvalidOperationException("Empty IDENTITY_STORE_RESP");

            // Only the first payload byte is read; zero means success and any other value is
            // reported as a failure status.
            byte status = response.Payload[0];
            bool ok = status == 0;
            Logger.Log($"IDENTITY_BACKUP_STORE: status=0x{status:X2} ({(ok ? "OK" : "FAIL")})");
            return new { ok, status };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pinBytes);
            // Clears just the PIN region of the payload, offsets 1 to pinLen.
            Array.Clear(payload, 1, pinLen);
        }
    }

    private static PairedDevice PickPairing(ClientIdentity identity, JsonElement args)
    {
        // An explicit pairing_id is honoured only when it is a JSON string, and it is matched
        // case-insensitively; an unknown id throws rather than falling back.
        if (args.TryGetProperty("pairing_id", out var pidEl)
            && pidEl.ValueKind == JsonValueKind.String)
        {
            string pid = pidEl.GetString() ?? "";
            var match = identity.PairedDevices.FirstOrDefault(d =>
                d.PairingId.Equals(pid, StringComparison.OrdinalIgnoreCase));
            if (match is null)
                throw new InvalidOperationException($"Pairing not found: {pid}");
            return match;
        }
        // Without a usable pairing_id, the pairing with the latest CreatedAtUtc is chosen.
        return identity.PairedDevices
            .OrderByDescending(d => d.CreatedAtUtc)
            .First();
    }
}
