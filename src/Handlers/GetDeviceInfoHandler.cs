using System.Text.Json;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// get_device_info — firmware version, chip serial and provisioning state, read with a
/// RAW DEVICE_INFO_REQ (0xFD) frame; no vault traffic.
///
///   RESP (0xFE): [fw major][fw minor][fw patch][chip serial 9][provisioned 0/1][PIN set 0/1]
/// </summary>
public sealed class GetDeviceInfoHandler : IOpHandler
{
    private const byte MsgReq  = 0xFD;
    private const byte MsgResp = 0xFE;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var portName = args.Value.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");

        var p = await RawStickRequest.SendAsync(portName, MsgReq, [], MsgResp, TimeSpan.FromSeconds(5));
        if (p.Length < 14) throw new InvalidOperationException($"DEVICE_INFO_RESP too short: {p.Length}");

        string firmware = $"{p[0]}.{p[1]}.{p[2]}";
        Logger.Log($"DEVICE_INFO: firmware {firmware}");
        return new
        {
            firmware,
            chip_serial = Convert.ToHexString(p, 3, 9),
            provisioned = p[12] != 0,
            pin_set     = p[13] != 0,
        };
    }
}

/// <summary>
/// One RAW request and its answer on a transport of its own: the port is resolved and the
/// pooled session closed so the port is free, as SetPinHandler does.
/// </summary>
internal static class RawStickRequest
{
    public static async Task<byte[]> SendAsync(
        string portName, byte reqType, byte[] payload, byte respType, TimeSpan timeout)
    {
        portName = SolraNoPortDetector.ResolvePort(portName);
        await StickSessionPool.CloseAsync();
        await using var transport = new SerialTransport(portName);

        await transport.SendFrameAsync(RawFrame.Build(reqType, payload), CancellationToken.None);
        var respFrame = await transport.ReceiveFrameAsync(timeout, CancellationToken.None)
            ?? throw new TimeoutException($"No response to 0x{reqType:X2} within {timeout.TotalSeconds:F0}s");

        var (msgType, respPayload) = RawFrame.Parse(respFrame);
        if (msgType != respType)
            throw new InvalidOperationException($"Unexpected response 0x{msgType:X2}");
        if (respPayload.Length < 1)
            throw new InvalidOperationException($"Empty response 0x{msgType:X2}");
        return respPayload;
    }
}
