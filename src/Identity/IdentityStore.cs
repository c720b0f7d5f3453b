/*
 * Keeps the host's long-term P-256 identity in a JSON file under the user's application-data
 * folder. The file name comes from the mode, which is read once in the constructor. LoadOrCreate
 * reads and deserializes that file and falls back to CreateNew, which generates a keypair and
 * writes it through Save. Save goes through a temporary file, so the live file is either replaced
 * whole or left as it was, and the prior copy is kept as .bak.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Identity;

/// <summary>
/// On-disk storage for the client's long-term identity.
/// Default:  %APPDATA%\GALDETRO-Vault\identity.json
/// Dev:      %APPDATA%\GALDETRO-Vault\identity.dev.json  (mode file = "dev")
/// User mode is resolved at startup and cached.
/// </summary>
public sealed class IdentityStore
{
    private static readonly JsonSerializerOptions s_jsonOpts = new()
    {
        WriteIndented          = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string       _filePath;
    private readonly IdentityMode _mode;

    public IdentityStore()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GALDETRO-Vault");
        Directory.CreateDirectory(dir);

        // The mode is fixed for the life of this instance, so FilePath and Mode always agree;
        // switching modes needs a new IdentityStore.
        _mode = ModeStore.Load();
        var filename = _mode == IdentityMode.Dev ? "identity.dev.json" : "identity.json";
        _filePath = Path.Combine(dir, filename);

        if (_mode == IdentityMode.Dev)
            Logger.Warn($"⚠ DEV MODE — using {filename}");
    }

    public string FilePath => _filePath;
    public IdentityMode Mode => _mode;

    /// <summary>
    /// Loads the identity from disk. If the file is missing, empty or invalid,
    /// a fresh identity is generated and saved; an unreadable file is first
    /// moved aside with a .corrupt timestamp suffix.
    /// </summary>
    public ClientIdentity LoadOrCreate()
    {
        if (File.Exists(_filePath))
        {
            try
            {
                var json = File.ReadAllText(_filePath, Encoding.UTF8);
                var loaded = JsonSerializer.Deserialize<ClientIdentity>(json, s_jsonOpts);
                // A file that parses but has no private key is treated like a missing one. It is
                // not moved aside, so the Save in CreateNew replaces it and keeps it as .bak.
                if (loaded is not null && !string.IsNullOrEmpty(loaded.PrivateKeyPem))
                {
                    Logger.Log($"Loaded identity (paired devices: {loaded.PairedDevices.Count})");
                    return loaded;
                }
                Logger.Warn("Identity file exists but is empty/invalid — regenerating");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to load identity: {ex.Message}");
                Logger.Warn("Backing up corrupt file and creating fresh identity");
                try
                {
                    // With overwrite false and a timestamp to the second, a second failure within
                    // the same second makes this Move throw. That throw is swallowed, and the Save
                    // in CreateNew then keeps the bad file as .bak instead.
                    File.Move(_filePath, _filePath + ".corrupt." + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), overwrite: false);
                }
                catch { /* swallowable */ }
            }
        }

        return CreateNew();
    }

    public void Save(ClientIdentity identity)
    {
        var json = JsonSerializer.Serialize(identity, s_jsonOpts);
        // Writing the full JSON to .tmp first means a crash mid-write leaves the existing identity
        // untouched; a stale .tmp from an earlier run is overwritten.
        var tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, json, Encoding.UTF8);
        // File.Replace needs the target to exist, hence the plain Move branch on the very first
        // save.
        if (File.Exists(_filePath))
            File.Replace(tmp, _filePath, _filePath + ".bak");
        else
            File.Move(tmp, _filePath);
        Logger.Log("Identity saved to disk");
    }

    private ClientIdentity CreateNew()
    {
        Logger.Log($"Creating new client identity [{_mode}] (generating P-256 LT keypair)");

        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var pem = ecdh.ExportPkcs8PrivateKeyPem();

        // Only the public point is exported. On P-256, X and Y are 32 bytes each; they are copied
        // X then Y into 64 bytes and hex-encoded to 128 characters, without a 04 prefix byte.
        var ps = ecdh.ExportParameters(includePrivateParameters: false);
        var pub64 = new byte[64];
        if (ps.Q.X == null || ps.Q.Y == null || ps.Q.X.Length != 32 || ps.Q.Y.Length != 32)
            throw new InvalidOperationException("P-256 export gave unexpected key sizes");
        Buffer.BlockCopy(ps.Q.X, 0, pub64, 0, 32);
        Buffer.BlockCopy(ps.Q.Y, 0, pub64, 32, 32);

        var id = new ClientIdentity
        {
            FormatVersion = 1,
            CreatedAtUtc  = DateTime.UtcNow.ToString("o"),
            PrivateKeyPem = pem,
            PublicKeyHex  = Convert.ToHexString(pub64),
        };
        Save(id);
        return id;
    }
}
