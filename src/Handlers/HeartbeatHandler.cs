using System.Text.Json;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Keep-alive from the extension. Answers with no data; the router sends <c>{}</c>.
/// </summary>
public sealed class HeartbeatHandler : IOpHandler
{
    public Task<object?> HandleAsync(JsonElement? args) => Task.FromResult<object?>(null);
}
