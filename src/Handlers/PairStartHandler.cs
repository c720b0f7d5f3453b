/*
 * Starts pairing on a dedicated serial transport. It switches the stick into pairing mode, swaps
 * keys and nonces with it, and derives a short code for the user to compare. HandleAsync closes
 * any pooled session, sends the mode request and checks its status. It then sends a 174-byte
 * request with the long-term public key, a fresh ephemeral key, a random nonce and a label, and
 * parses the stick's 240-byte display frame. ComputeSasCode hashes the ECDH secret and both sides'
 * values into eight bytes and encodes them. On success the open transport goes to the pairing
 * registry under the stick's pending ID; before that point any failure disposes it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Crypto;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

public sealed class PairStartHandler : IOpHandler
{
    private const byte MsgPairModeReq   = 0xF3;
    private const byte MsgPairModeResp  = 0xF7;
    private const byte MsgPairingRequest = 0xF2;
    private const byte MsgPairingSasDisplay = 0xF4;
    private const byte MsgPairingRejected   = 0xF6;

    // Exact payload lengths.
    // PAIRING_REQUEST: pub64(64) || eph_pub64(64) || nonce32(32) || label14 = 174.
    private const int PairingReqPayloadLen = 174;
    /// <summary>
    /// Display payload layout: device ID key (64), static key (64), ephemeral key (64), nonce (32),
    /// pending ID (16), which makes 240.
    /// </summary>
    private const int PairingSasPayloadLen = 240;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var port = args.Value.GetProperty("port").GetString()
                   ?? throw new ArgumentException("Missing 'port'");
        string label = "";
        if (args.Value.TryGetProperty("label", out var labelEl) && labelEl.ValueKind == JsonValueKind.String)
            label = labelEl.GetString() ?? "";
        // The label is cut to 14 characters here. The UTF-8 copy below further limits it to 14
        // bytes.
        if (label.Length > 14) label = label[..14];

        // Load identity (also ensures identity.json exists)
        var identityStore = new IdentityStore();
        var identity = identityStore.LoadOrCreate();

        port = SolraNoPortDetector.ResolvePort(port);

        // Any pooled session is closed before a separate transport is opened, so the pairing
        // exchange runs on its own connection.
        await StickSessionPool.CloseAsync();
        var transport = new SerialTransport(port);
        // Once the registry holds the transport, it must stay open for the confirm and await
        // steps. This flag stops the finally block from disposing it.
        bool registered = false;
        try
        {
            // Send PAIR_MODE_REQ
            var pmReq = RawFrame.Build(MsgPairModeReq, Array.Empty<byte>());
            await transport.SendFrameAsync(pmReq);
            Logger.Log("Sent PAIR_MODE_REQ");

            var pmRespRaw = await transport.ReceiveFrameAsync(TimeSpan.FromSeconds(5));
            if (pmRespRaw is null)
                throw new InvalidOperationException("Stick antwortet nicht — eingesteckt und COM-Port korrekt?");

            var (pmMsg, pmPayload) = RawFrame.Parse(pmRespRaw);
            if (pmMsg != MsgPairModeResp)
                throw new InvalidOperationException($"Unerwartete Antwort auf PAIR_MODE_REQ: 0x{pmMsg:X2}");

            // Status byte; 0xFF when the payload is empty.
            byte statusByte = pmPayload.Length >= 1 ? pmPayload[0] : (byte)0xFF;
            // Status 3 has no text of its own and falls into the unknown branch, as does 0xFF for
            // an empty payload.
            string? pairModeError = statusByte switch
            {
                0 => null, // OK
                1 => "Stick nicht provisioniert — bitte zuerst provisionieren",
                2 => "Keine freien Pairing-Slots mehr",
                4 => "Stick ist gerade beschäftigt (Wipe läuft?)",
                _ => $"Unbekannter Fehler (0x{statusByte:X2})",
            };
            if (pairModeError is not null)
                throw new InvalidOperationException("Pairing-Mode konnte nicht aktiviert werden: " + pairModeError);
            Logger.Log("Pairing mode active on stick");

            // Generate ephemeral P-256 key + nonce
            using var ephKey = P256.GenerateEphemeral();
            var ephPub64 = P256.ExportPublicKey64(ephKey);
            var nonceExt = RandomNumberGenerator.GetBytes(32);

            // The request is laid out as long-term key at 0, ephemeral key at 64, nonce at 128 and
            // label at 160.
            var ltPub64 = Convert.FromHexString(identity.PublicKeyHex);

            var reqPayload = new byte[PairingReqPayloadLen];
            Buffer.BlockCopy(ltPub64,   0, reqPayload,   0, 64);
            Buffer.BlockCopy(ephPub64,  0, reqPayload,  64, 64);
            Buffer.BlockCopy(nonceExt,  0, reqPayload, 128, 32);
            var labelBytes = Encoding.UTF8.GetBytes(label);
            // At most 14 label bytes are copied. Any unused label bytes stay zero from the array
            // allocation.
            int copyLen = Math.Min(labelBytes.Length, 14);
            Buffer.BlockCopy(labelBytes, 0, reqPayload, 160, copyLen);

            var reqFrame = RawFrame.Build(MsgPairingRequest, reqPayload);
            await transport.SendFrameAsync(reqFrame);
            Logger.Log("Sent PAIRING_REQUEST");

            // Next frame is PAIRING_SAS_DISPLAY on success or PAIRING_REJECTED on denial.
            var sasRaw = await transport.ReceiveFrameAsync(TimeSpan.FromSeconds(10));
            if (sasRaw is null)
                throw new InvalidOperationException(
                    "No PAIRING_SAS_DISPLAY received — is the stick in pairing mode?");

            var (sasMsg, sasPayload) = RawFrame.Parse(sasRaw);
            // A rejection here is thrown, unlike the later phase, which returns it as a result.
            if (sasMsg == MsgPairingRejected)
                throw new InvalidOperationException($"Stick rejected pairing request: reason byte 0x{sasPayload[0]:X2}");
            if (sasMsg != MsgPairingSasDisplay)
                throw new InvalidOperationException($"Unexpected response msg_type 0x{sasMsg:X2}");

            if (sasPayload.Length < PairingSasPayloadLen)
                throw new InvalidOperationException($"PAIRING_SAS_DISPLAY too short: {sasPayload.Length}");

            var stickDevIdPub  = sasPayload.AsSpan(  0, 64).ToArray();
            var stickStaticPub = sasPayload.AsSpan( 64, 64).ToArray();
            var stickEphPub    = sasPayload.AsSpan(128, 64).ToArray();
            var stickNonce     = sasPayload.AsSpan(192, 32).ToArray();
            var pendingId      = sasPayload.AsSpan(224, 16).ToArray();

            Logger.Log("Received PAIRING_SAS_DISPLAY");

            // ECDH: ephemeral × stick's ephemeral → raw x-coordinate 32 bytes
            using var stickEphEcdh = P256.ImportPublicKeyEcdh(stickEphPub);
            // The shared secret comes from this host's ephemeral private key and the stick's
            // ephemeral public key. It is wiped as soon as the code has been computed.
            var ecdhShared = P256.EcdhRaw(ephKey, stickEphEcdh.PublicKey);

            var sasCode = ComputeSasCode(ecdhShared, nonceExt, stickNonce, stickStaticPub, ltPub64, stickEphPub);
            CryptographicOperations.ZeroMemory(ecdhShared);
            Logger.Log("SAS code computed: " + sasCode);

            var pendingIdHex = Convert.ToHexString(pendingId);
            // From here the registry owns the transport, and the pending ID is the handle the next
            // two steps use to find it.
            PairingRegistry.Register(new PendingPairing(pendingIdHex, transport, stickDevIdPub, stickStaticPub, label));
            registered = true;

            return new
            {
                sas = sasCode,
                pending_pairing_id = pendingIdHex,
            };
        }
        finally
        {
            if (!registered) await transport.DisposeAsync();
        }
    }

    private static string ComputeSasCode(byte[] ecdhShared, byte[] nonceExt, byte[] nonceStick, byte[] staticPubStick,
        byte[] extPub, byte[] ephPubStick)
    {
        // The transcript is 16 + 32 + 32 + 32 + 64 + 64 + 64 = 304 bytes. The stick must build the
        // same bytes in the same order for both sides to show the same code.
        var transcript = new byte[304];
        int o = 0;
        Buffer.BlockCopy(Encoding.ASCII.GetBytes("SSRV-VLT-SAS-v2!"), 0, transcript, o, 16); o += 16;
        Buffer.BlockCopy(ecdhShared,  0, transcript, o,  32); o += 32;
        Buffer.BlockCopy(nonceExt,    0, transcript, o,  32); o += 32;
        Buffer.BlockCopy(nonceStick,  0, transcript, o,  32); o += 32;
        Buffer.BlockCopy(staticPubStick, 0, transcript, o, 64); o += 64;
        Buffer.BlockCopy(extPub,         0, transcript, o, 64); o += 64;
        Buffer.BlockCopy(ephPubStick,    0, transcript, o, 64);

        var info = Encoding.ASCII.GetBytes("SSRV-VAULT-SAS-DISPLAY-v2");
        // HKDF-SHA256 with no salt and a fixed info label yields 8 bytes. The transcript and those
        // bytes are zeroed once they have been used.
        var sasBits = HkdfHelper.DeriveSha256(transcript, salt: null, info: info, outputLength: 8);
        CryptographicOperations.ZeroMemory(transcript);
        var sas = CrockfordBase32.EncodeSas(sasBits);
        CryptographicOperations.ZeroMemory(sasBits);
        return sas;
    }
}
