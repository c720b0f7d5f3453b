using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Deletes the identity file of the current mode, with every pairing it holds. The next
/// op that loads the identity generates a new one.
/// </summary>
public sealed class DeleteIdentityHandler : IOpHandler
{
    public Task<object?> HandleAsync(JsonElement? args)
    {
        var store = new IdentityStore();
        bool deleted = File.Exists(store.FilePath);
        if (deleted)
        {
            File.Delete(store.FilePath);
            Logger.Log($"Identity deleted ({store.Mode}): {store.FilePath}");
        }

        return Task.FromResult<object?>(new
        {
            deleted,
            path = store.FilePath,
        });
    }
}
