using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Switch the identity mode between "dev" and "production".
/// Returns the new mode and the identity file path in use.
/// </summary>
public sealed class SetModeHandler : IOpHandler
{
    public Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue ||
            !args.Value.TryGetProperty("mode", out var modeEl) ||
            modeEl.ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException(
                "Missing or invalid 'mode' argument. Expected: \"dev\" or \"production\"");
        }

        var modeStr = modeEl.GetString() ?? "production";
        var mode    = ModeStore.FromApiString(modeStr);

        ModeStore.Save(mode);

        var store = new IdentityStore();
        Logger.Log($"Mode switched to: {mode} — identity file: {store.FilePath}");

        return Task.FromResult<object?>(new
        {
            mode          = ModeStore.ToApiString(mode),
            identity_path = store.FilePath,
        });
    }
}
