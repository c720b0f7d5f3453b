using System.Text.Json;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// One native-messaging op. MessageRouter hands it the request's "args" (null when the request
/// has none) and sends back what it returns as the response's data.
/// </summary>
public interface IOpHandler
{
    Task<object?> HandleAsync(JsonElement? args);
}
