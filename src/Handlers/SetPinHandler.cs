using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// set_pin — create the user's PIN on a stick that has no PIN yet.
///
/// Sends a RAW SET_PIN_REQ (0x66) frame over a fresh serial transport,
/// not through the pooled session.
///
/// Wire format:
///   REQ:  MSG_TYPE=0x66, payload = [1 byte len | PIN UTF-8]
///          PIN range: 4..32 characters
///   RESP: MSG_TYPE=0x67, payload[0] = status
///          (0 OK, 2 ALREADY_SET, 5 NOT_SUPPORTED, 0x0C PIN_WEAK)
/// </summary>
public sealed class SetPinHandler : IOpHandler
{
    private const byte MsgReq  = 0x66;
    private const byte MsgResp = 0x67;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var portName = args.Value.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");
        var pin = args.Value.GetProperty("pin").GetString()
            ?? throw new ArgumentException("Missing 'pin'");

        if (pin.Length < 4 || pin.Length > 32)
        {
            throw new ArgumentException(
                $"PIN length must be 4–32 chars (got {pin.Length})");
        }

        var pinBytes = Encoding.UTF8.GetBytes(pin);

        // payload = [1 byte length][pin bytes]
        var payload = new byte[1 + pinBytes.Length];
        payload[0] = (byte)pinBytes.Length;
        Buffer.BlockCopy(pinBytes, 0, payload, 1, pinBytes.Length);

        portName = SolraNoPortDetector.ResolvePort(portName);

        // Close the pooled session so the port is free for the raw frame.
        await StickSessionPool.CloseAsync();

        await using var transport = new SerialTransport(portName);

        var reqFrame = RawFrame.Build(MsgReq, payload);
        try
        {
            Logger.Log($"SET_PIN_REQ sent on {portName} (pin_len={pin.Length})");
            await transport.SendFrameAsync(reqFrame, CancellationToken.None);
            var respFrame = await transport.ReceiveFrameAsync(
                TimeSpan.FromSeconds(15), CancellationToken.None);
            if (respFrame is null)
                throw new TimeoutException("No SET_PIN_RESP within 15s");

            var (msgType, respPayload) = RawFrame.Parse(respFrame);
            if (msgType != MsgResp)
                throw new InvalidOperationException($"Unexpected response 0x{msgType:X2}");
            if (respPayload.Length < 1)
                throw new InvalidOperationException("SET_PIN_RESP payload empty");

            var status = respPayload[0];
            Logger.Log($"SET_PIN_RESP: status=0x{status:X2}");

            return status switch
            {
                0x00 => new { success = true },
                0x02 => throw new InvalidOperationException(
                    "already_set: a PIN already exists — use change_pin"),
                0x05 => throw new InvalidOperationException(
                    "not_supported: stick not hardware-provisioned, or chip unsupported"),
                0x0C => throw new InvalidOperationException(
                    "pin_weak: needs a digit, a letter and a special character, and must not be a common password"),
                _    => throw new InvalidOperationException(
                    $"Set-PIN failed (firmware status 0x{status:X2})")
            };
        }
        finally
        {
            // PIN cleanup
            CryptographicOperations.ZeroMemory(pinBytes);
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(reqFrame);
        }
    }
}
