/*
 * Runs the client side of the session handshake with a paired stick and returns a
 * SecureVaultSession holding the derived key. EstablishAsync first sends a fresh ephemeral public
 * key and nonce tagged with the pairing id. It then checks that the stick's reply is signed by the
 * device key stored in the pairing record. Finally it feeds an ephemeral and a static ECDH result
 * through HKDF into a 32-byte key. The static half pairs the host's long-term key with the stick's
 * static pairing key, while the ephemeral half and both nonces make every session key differ.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SolraNo.NativeHost.Crypto;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Session;

public sealed class SessionEstablisher
{
    private const bool DevModeStaticEcdh = false;

    private const byte MsgSessionInit     = 0xF0;
    private const byte MsgSessionResponse = 0xF1;

    private const int SessionInitPayloadLen = 112;
    private const int SessionRespPayloadLen = 160;

    public static async Task<SecureVaultSession> EstablishAsync(
        SerialTransport transport,
        ClientIdentity identity,
        PairedDevice pairing,
        CancellationToken ct = default)
    {
        Logger.Log($"Establishing session with stick (slot {pairing.SlotIndex})");

        // FromHexString throws on odd-length or non-hex input before the 16-byte check is reached.
        var pairingIdBytes = Convert.FromHexString(pairing.PairingId);
        if (pairingIdBytes.Length != 16) throw new InvalidOperationException("pairing_id must be 16 bytes");

        using var ephKey = P256.GenerateEphemeral();
        var ephPub64 = P256.ExportPublicKey64(ephKey);
        var nonceExt = RandomNumberGenerator.GetBytes(32);

        // The 112-byte init payload holds the pairing id at bytes 0–15, the ephemeral public key
        // at 16–79 and the host nonce at 80–111.
        var initPayload = new byte[SessionInitPayloadLen];
        Buffer.BlockCopy(pairingIdBytes, 0, initPayload, 0,  16);
        Buffer.BlockCopy(ephPub64,       0, initPayload, 16, 64);
        Buffer.BlockCopy(nonceExt,       0, initPayload, 80, 32);
        var initFrame = RawFrame.Build(MsgSessionInit, initPayload);
        await transport.SendFrameAsync(initFrame, ct);
        Logger.Log("Sent SESSION_INIT");

        // This waits at most 5 seconds for one frame; a null result means no reply arrived at all.
        var respBytes = await transport.ReceiveFrameAsync(TimeSpan.FromSeconds(5), ct);
        if (respBytes == null) throw new InvalidOperationException("No SESSION_RESPONSE received — is the stick PIN-unlocked?");

        var (respMsgType, respPayload) = RawFrame.Parse(respBytes);
        if (respMsgType != MsgSessionResponse)
            throw new InvalidOperationException($"Unexpected response msg_type 0x{respMsgType:X2} during handshake");
        // A one-byte payload is a refusal, not a response; for example, 0x0D yields "SESSION_INIT
        // rate-limited (...)". Any other payload under 160 bytes is rejected as too short, and
        // bytes beyond 160 are ignored.
        if (respPayload.Length == 1)
        {
            // Stick rejected SESSION_INIT with a 1-byte status code.
            var reason = respPayload[0] switch
            {
                0x0D => "rate-limited (too many SESSION_INIT attempts in a row — wait and retry)",
                0x0E => "rejected: malformed SESSION_INIT (bad length)",
                0x04 => "rejected: stick failed to establish the session (see device log)",
                _    => $"rejected: status 0x{respPayload[0]:X2}",
            };
            throw new InvalidOperationException("SESSION_INIT " + reason);
        }
        if (respPayload.Length < SessionRespPayloadLen)
            throw new InvalidOperationException($"SESSION_RESPONSE too short: {respPayload.Length}");

        // The reply holds the stick's ephemeral key at bytes 0–63, its nonce at 64–95 and its
        // signature at 96–159.
        var ephPubStick = respPayload.AsSpan(0, 64).ToArray();
        var nonceStick  = respPayload.AsSpan(64, 32).ToArray();
        var sigStick    = respPayload.AsSpan(96, 64).ToArray();
        Logger.Log("Received SESSION_RESPONSE");

        // The signed message covers both ephemeral keys and both nonces. A reply made for another
        // handshake, or one carrying a swapped key, therefore fails verification.
        var signedMessage = BuildSignedMessage(ephPubStick, nonceStick, nonceExt, ephPub64);

        byte[] stickIdPubkey;
        try
        {
            stickIdPubkey = Convert.FromHexString(pairing.DeviceIdPubkey);
            if (stickIdPubkey.Length != 64) throw new InvalidOperationException("device_id_pubkey not 64 bytes");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Pairing record has invalid device_id_pubkey", ex);
        }

        // The signature is verified before any ECDH, so no key is ever derived from an unverified
        // ephemeral key.
        if (!P256.VerifySignature(stickIdPubkey, signedMessage, sigStick))
            throw new CryptographicException("Stick signature verification FAILED — wrong device or MITM");

        Logger.Log("Stick signature verified ✓");

        // ── ephemeral + static-key ECDH ───────────────────────────────────
        using var ephStick = P256.ImportPublicKeyEcdh(ephPubStick);
        var dhEphemeralRaw = P256.EcdhRaw(ephKey, ephStick.PublicKey);

        byte[] staticPairingPub;
        try
        {
            staticPairingPub = Convert.FromHexString(pairing.StaticPairingPubkey);
            if (staticPairingPub.Length != 64) throw new InvalidOperationException("static_pairing_pubkey not 64 bytes");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Pairing record has invalid static_pairing_pubkey", ex);
        }

        byte[] dhStatic;
        // The long-term key is re-imported from PEM here and disposed right after the static
        // agreement.
        using (var staticPub = P256.ImportPublicKeyEcdh(staticPairingPub))
        using (var ltKey = identity.GetEcdhKey())
        {
            dhStatic = P256.EcdhRaw(ltKey, staticPub.PublicKey);
        }

        // The ikm places the ephemeral DH before the static DH, and the salt places the host nonce
        // before the stick nonce. Swapping either order changes the derived key.
        var ikm = new byte[64];
        Buffer.BlockCopy(dhEphemeralRaw, 0, ikm, 0,  32);
        Buffer.BlockCopy(dhStatic,       0, ikm, 32, 32);
        var salt = new byte[64];
        Buffer.BlockCopy(nonceExt,   0, salt, 0,  32);
        Buffer.BlockCopy(nonceStick, 0, salt, 32, 32);
        var sessionInfo = System.Text.Encoding.ASCII.GetBytes("SSRV-VAULT-SESSION-v1");
        var sessionKey = HkdfHelper.DeriveSha256(ikm, salt, sessionInfo, 32);
        // The intermediate secrets are wiped once the key exists. The sessionKey itself passes to
        // SecureVaultSession and is not wiped here.
        CryptographicOperations.ZeroMemory(dhEphemeralRaw);
        CryptographicOperations.ZeroMemory(dhStatic);
        CryptographicOperations.ZeroMemory(ikm);
        CryptographicOperations.ZeroMemory(salt);

        Logger.Log("Session key derived (32 bytes)");

        return new SecureVaultSession(transport, sessionKey, pairingIdBytes);
    }

    private static byte[] BuildSignedMessage(
        byte[] ephPubStick, byte[] nonceStick, byte[] nonceExt, byte[] ephPubExt)
    {
        // The message is 192 bytes (64 + 32 + 32 + 64): the stick's key and nonce first, then the
        // host's nonce and key.
        var msg = new byte[64 + 32 + 32 + 64];
        int off = 0;
        Buffer.BlockCopy(ephPubStick, 0, msg, off, 64); off += 64;
        Buffer.BlockCopy(nonceStick,  0, msg, off, 32); off += 32;
        Buffer.BlockCopy(nonceExt,    0, msg, off, 32); off += 32;
        Buffer.BlockCopy(ephPubExt,   0, msg, off, 64);
        return msg;
    }
}
