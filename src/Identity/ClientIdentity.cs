using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace SolraNo.NativeHost.Identity;

/// <summary>
/// Long-term client identity — a P-256 keypair generated once per client host,
/// used to prove which physical host is pairing with a stick.
/// </summary>
public sealed class ClientIdentity
{
    [JsonPropertyName("format_version")]
    public int FormatVersion { get; set; } = 1;

    [JsonPropertyName("created_at_utc")]
    public string CreatedAtUtc { get; set; } = "";

    /// <summary>PKCS#8 PEM (BEGIN PRIVATE KEY) — used for both ECDSA and ECDH.</summary>
    [JsonPropertyName("lt_private_key_pem")]
    public string PrivateKeyPem { get; set; } = "";

    /// <summary>Uncompressed 64-byte public key, hex-encoded (no 04 prefix).</summary>
    [JsonPropertyName("lt_public_key_hex")]
    public string PublicKeyHex { get; set; } = "";

    [JsonPropertyName("paired_devices")]
    public List<PairedDevice> PairedDevices { get; set; } = new();

    public ECDiffieHellman GetEcdhKey()
    {
        var ecdh = ECDiffieHellman.Create();
        ecdh.ImportFromPem(PrivateKeyPem);
        return ecdh;
    }

    public ECDsa GetEcdsaKey()
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(PrivateKeyPem);
        return ecdsa;
    }
}

public sealed class PairedDevice
{
    [JsonPropertyName("generation")]
    public int Generation { get; set; }

    [JsonPropertyName("pairing_id")]
    public string PairingId { get; set; } = "";

    [JsonPropertyName("device_id_pubkey")]
    public string DeviceIdPubkey { get; set; } = "";

    [JsonPropertyName("static_pairing_pubkey")]
    public string StaticPairingPubkey { get; set; } = "";

    [JsonPropertyName("slot_index")]
    public int SlotIndex { get; set; }

    [JsonPropertyName("stick_label")]
    public string StickLabel { get; set; } = "";

    [JsonPropertyName("created_at_utc")]
    public string CreatedAtUtc { get; set; } = "";

    [JsonPropertyName("chip_serial")]
    public string ChipSerial { get; set; } = "";
}
