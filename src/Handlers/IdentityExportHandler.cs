using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Returns the raw JSON contents of the current identity.json so the UI can
/// offer it for download. Contains the private key — handle with care.
/// </summary>
public sealed class IdentityExportHandler : IOpHandler
{
    public Task<object?> HandleAsync(JsonElement? args)
    {
        var store = new IdentityStore();

        if (!File.Exists(store.FilePath))
            throw new InvalidOperationException(
                "No identity file found. Create a pairing first.");

        string json = File.ReadAllText(store.FilePath, Encoding.UTF8);

        // Validate it is parseable JSON before passing to the UI.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Require minimum fields so we don't export a broken/empty file.
            if (!doc.RootElement.TryGetProperty("lt_private_key_pem", out var pem)
                || string.IsNullOrWhiteSpace(pem.GetString()))
            {
                throw new InvalidOperationException(
                    "Identity file is missing lt_private_key_pem — file may be corrupt.");
            }
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                "Identity file is not valid JSON: " + ex.Message);
        }

        Logger.Log($"Identity exported ({store.Mode}): {store.FilePath}");

        return Task.FromResult<object?>(new
        {
            mode     = ModeStore.ToApiString(store.Mode),
            path     = store.FilePath,
            json,
        });
    }
}
