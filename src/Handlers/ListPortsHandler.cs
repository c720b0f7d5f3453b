using System.Text.Json;
using SolraNo.NativeHost.Stick;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Lists available serial ports on the host, with GALDETRO-Vault protocol auto-detection.
///
/// Tags each port with <c>is_solrano</c> and returns <c>detected_port</c>, the port
/// chosen by the protocol auto-detection (or <c>null</c> if none was found).
/// </summary>
public sealed class ListPortsHandler : IOpHandler
{
    public Task<object?> HandleAsync(JsonElement? args)
    {
        var ports = SolraNoPortDetector.EnumeratePorts();
        var detected = SolraNoPortDetector.DetectProtocolPort(ports);
        Util.Logger.Log($"Found {ports.Count} serial ports, GALDETRO-Vault protocol port auto-detected: {detected ?? "none"}");
        return Task.FromResult<object?>(new
        {
            ports = ports.Select(p => new { name = p.Name, desc = p.Desc, is_solrano = p.IsSolraNo }).ToList(),
            detected_port = detected,
        });
    }
}
