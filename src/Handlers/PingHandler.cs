/*
 * Answers a ping with the host assembly version, a fixed host name and the mode read from the mode
 * store, with success set to true.
 */
using System.Reflection;
using System.Text.Json;
using SolraNo.NativeHost.Identity;

namespace SolraNo.NativeHost.Handlers;

/// <summary>Simple ping/version-check handler.</summary>
public sealed class PingHandler : IOpHandler
{
    public Task<object?> HandleAsync(JsonElement? args)
    {
        // A missing assembly version is reported as "0.0.0".
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
        var mode    = ModeStore.Load();
        return Task.FromResult<object?>(new
        {
            success      = true,
            hostVersion  = version,
            hostName     = "SolraNo.NativeHost",
            modeSeal     = ModeStore.ToApiString(mode),
        });
    }
}
