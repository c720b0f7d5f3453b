using System.Text.Json;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// factory_reset — RAW FACTORY_RESET_REQ (0x3C), empty payload. The stick erases its PIN,
/// vault, TOTP entries, pairings and identity backup, and stays provisioned.
///
///   RESP (0x3D): [status]
/// </summary>
public sealed class FactoryResetHandler : IOpHandler
{
    private const byte MsgReq  = 0x3C;
    private const byte MsgResp = 0x3D;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var portName = args.Value.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");

        // 60s: the stick may ask its user to confirm, then wipes.
        var p = await RawStickRequest.SendAsync(portName, MsgReq, [], MsgResp, TimeSpan.FromSeconds(60));
        string status = p[0] == 0x00 ? "OK" : $"ERROR({p[0]:X2})";
        Logger.Log($"FACTORY_RESET → {status}");
        return new { ok = p[0] == 0x00, status };
    }
}
