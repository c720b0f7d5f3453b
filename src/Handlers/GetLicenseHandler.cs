/*
 * Reads the stick's licence tier with a one-off RAW request and maps the four-byte answer to a
 * tier name, a licensed flag and an entry limit.
 */
using System.Text.Json;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// get_license — the stick's licence tier, read with a RAW GET_LICENSE_REQ (0x42) frame.
///
///   RESP (0x43): [status][tier: 0 free, 1 pro][max entries u16 BE]
/// </summary>
public sealed class GetLicenseHandler : IOpHandler
{
    private const byte MsgReq  = 0x42;
    private const byte MsgResp = 0x43;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var portName = args.Value.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");

        var p = await RawStickRequest.SendAsync(portName, MsgReq, [], MsgResp, TimeSpan.FromSeconds(5));
        // The status is checked before the length because RawStickRequest already guarantees at
        // least one byte.
        if (p[0] != 0x00)
            throw new InvalidOperationException($"GET_LICENSE failed (firmware status 0x{p[0]:X2})");
        if (p.Length < 4) throw new InvalidOperationException($"GET_LICENSE_RESP too short: {p.Length}");

        // An unknown tier byte is reported rather than rejected, e.g. 0x02 gives "unknown(02)".
        // licensed is then true, as it is for any nonzero tier.
        string tier = p[1] switch
        {
            0x00 => "free",
            0x01 => "pro",
            var t => $"unknown({t:X2})",
        };
        // Big-endian u16: the bytes 0x01 0xF4 give 500.
        int maxEntries = (p[2] << 8) | p[3];
        Logger.Log($"GET_LICENSE → tier={tier} max_entries={maxEntries}");
        return new { tier, licensed = p[1] != 0x00, max_entries = maxEntries };
    }
}
