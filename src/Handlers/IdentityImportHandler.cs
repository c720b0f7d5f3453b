/*
 * Replaces the identity store's file with a caller-supplied identity JSON string. All checks run
 * before anything touches the disk, so rejected input leaves the current file as it was.
 * ParseAndValidate deserializes the text and requires format_version 1 and a PEM private key. It
 * also requires a 128-hex public key that equals the public point derived from that private key.
 * If a file already exists, it is copied to a timestamped backup first. The new text is then
 * written to a temp file and swapped in. The result reports mode, path, pairing count and the
 * backup path, which stays null when there was no earlier file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Imports an identity.json and writes it to the identity store's file,
/// replacing the current one.
///
/// The original file is backed up to identity.json.bak.{timestamp} before
/// overwriting.
/// </summary>
public sealed class IdentityImportHandler : IOpHandler
{
    public Task<object?> HandleAsync(JsonElement? args)
    {
        // The 'json' argument must be a JSON string holding the whole identity document, not an
        // embedded object.
        if (args is null
            || !args.Value.TryGetProperty("json", out var jsonEl)
            || jsonEl.ValueKind != JsonValueKind.String)
            throw new ArgumentException("Missing or invalid 'json' argument");

        string jsonStr = jsonEl.GetString()
            ?? throw new ArgumentException("'json' is null");

        // ── Validate the incoming identity ───────────────────────────
        var identity = ParseAndValidate(jsonStr);

        // ── Backup current identity (if any) ─────────────────────────
        var store = new IdentityStore();
        string? backupPath = null;

        if (File.Exists(store.FilePath))
        {
            // The timestamp has one-second resolution; this File.Copy overload does not overwrite,
            // so a second import within the same second throws here.
            backupPath = store.FilePath + ".bak." + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            File.Copy(store.FilePath, backupPath);
            Logger.Log("Identity backed up to: " + backupPath);
        }

        // ── Write new identity ────────────────────────────────────────
        // Write to a temp file first, then replace the current file.
        string tmpPath = store.FilePath + ".import.tmp";
        File.WriteAllText(tmpPath, jsonStr, Encoding.UTF8);

        // File.Replace requires an existing destination, so a first-time import moves the temp
        // file into place instead.
        if (File.Exists(store.FilePath))
            File.Replace(tmpPath, store.FilePath, destinationBackupFileName: null);
        else
            File.Move(tmpPath, store.FilePath);

        // PairedDevices can be null after deserialization, in which case the count is reported as
        // 0.
        int pairingCount = identity.PairedDevices?.Count ?? 0;
        Logger.Log($"Identity imported ({store.Mode}): {store.FilePath} " +
            $"({pairingCount} paired device(s))");

        return Task.FromResult<object?>(new
        {
            mode          = ModeStore.ToApiString(store.Mode),
            path          = store.FilePath,
            pairings      = pairingCount,
            backup        = backupPath,
        });
    }

    // ---------------------------------------------------------------
    // Validation
    // ---------------------------------------------------------------
    private static ClientIdentity ParseAndValidate(string jsonStr)
    {
        ClientIdentity identity;

        try
        {
            var opts = new JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };
            // A JSON literal null deserializes to null and ends up as InvalidOperationException;
            // it is not converted by the JsonException handler below.
            identity = JsonSerializer.Deserialize<ClientIdentity>(jsonStr, opts)
                ?? throw new InvalidOperationException("Deserialized identity is null");
        }
        catch (JsonException ex)
        {
            // Malformed JSON is reported as an argument error, carrying the parser's message.
            throw new ArgumentException("Invalid JSON: " + ex.Message);
        }

        // Only format_version exactly 1 is accepted.
        if (identity.FormatVersion != 1)
            throw new InvalidOperationException(
                $"Unsupported format_version: {identity.FormatVersion} (expected 1)");

        if (string.IsNullOrWhiteSpace(identity.PrivateKeyPem))
            throw new ArgumentException("lt_private_key_pem is missing or empty");

        // Check that it looks like a PEM-encoded key
        if (!identity.PrivateKeyPem.TrimStart().StartsWith("-----BEGIN", StringComparison.Ordinal))
            throw new ArgumentException("lt_private_key_pem does not look like a PEM-encoded key");

        // 128 hex characters decode to 64 bytes: the 32-byte X coordinate followed by the 32-byte
        // Y coordinate, with no leading point-format byte.
        if (string.IsNullOrWhiteSpace(identity.PublicKeyHex)
            || identity.PublicKeyHex.Length != 128)
            throw new ArgumentException("lt_public_key_hex must be 128 hex characters (64 bytes X||Y)");

        // Decode pubkey
        byte[] pubBytes;
        // Non-hex characters make FromHexString throw, and that is reported as an argument error.
        try { pubBytes = Convert.FromHexString(identity.PublicKeyHex); }
        catch { throw new ArgumentException("lt_public_key_hex is not valid hexadecimal"); }

        // Import private key and verify it matches the stored pubkey
        try
        {
            using var ecdh = ECDiffieHellman.Create();
            ecdh.ImportFromPem(identity.PrivateKeyPem);

            // Rejects keys of any other size, such as P-384 or P-521, before the coordinates are
            // copied as 32-byte halves.
            if (ecdh.KeySize != 256)
                throw new ArgumentException(
                    $"Expected P-256 key (256 bit), got {ecdh.KeySize} bit");

            var pub = ecdh.ExportParameters(false);
            if (pub.Q.X is null || pub.Q.Y is null)
                throw new ArgumentException("Could not export public key parameters");

            // Rebuilds the X||Y form from the private key's public point, so it can be compared
            // byte for byte with the stored hex.
            var derived = new byte[64];
            Buffer.BlockCopy(pub.Q.X, 0, derived, 0, 32);
            Buffer.BlockCopy(pub.Q.Y, 0, derived, 32, 32);

            // FixedTimeEquals returns false on any length or content difference.
            if (!CryptographicOperations.FixedTimeEquals(derived, pubBytes))
                throw new ArgumentException(
                    "lt_public_key_hex does not match the private key — " +
                    "file may be corrupt or tampered");
        }
        catch (ArgumentException) { throw; }
        catch (Exception ex)
        {
            // Other failures, such as an unparseable PEM, become argument errors; argument errors
            // raised above pass through unchanged via the preceding catch.
            throw new ArgumentException("lt_private_key_pem import failed: " + ex.Message);
        }

        return identity;
    }
}
