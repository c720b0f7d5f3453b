using System.Text.Json;
using SolraNo.NativeHost.Identity;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Returns the current identity mode ("dev" or "production") and the identity file
/// path in use, as set_mode does.
/// </summary>
public sealed class GetModeHandler : IOpHandler
{
    public Task<object?> HandleAsync(JsonElement? args)
    {
        var store = new IdentityStore();
        return Task.FromResult<object?>(new
        {
            mode          = ModeStore.ToApiString(store.Mode),
            identity_path = store.FilePath,
        });
    }
}
