/*
 * Sets the first PIN on a stick over a dedicated serial transport and turns the stick's one-byte
 * reply into a result or an exception. HandleAsync checks the PIN length, builds the
 * length-prefixed payload, closes any pooled session, sends one frame and waits up to 30 s for the
 * reply. The inner finally wipes every buffer that holds the PIN; the outer one disposes the
 * transport on every path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Provisions a fresh GALDETRO-Vault firmware stick with a user PIN by sending
/// the binary frame MSG_PROVISION_REQ (0x3A) with payload:
///   [1 byte pin_len] [N bytes pin UTF-8]
///
/// Response (0x3B):
///   [1 byte status]  0x00=ok, 0x13=ok without protection, 0x01=already_provisioned,
///                    0x05=not_supported, 0x0C=pin_weak
/// </summary>
public sealed class ProvisionHandler : IOpHandler
{
    private const byte MsgReq  = 0x3A;
    private const byte MsgResp = 0x3B;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        string portName = args.Value.GetProperty("port").GetString()
                          ?? throw new ArgumentException("Missing 'port'");
        string pin = args.Value.GetProperty("pin").GetString()
                     ?? throw new ArgumentException("Missing 'pin'");

        // The limit counts UTF-16 characters. Even 32 characters as 4-byte UTF-8 pairs or 3-byte
        // characters stay under 256 bytes, so the byte length fits the one-byte prefix.
        if (pin.Length < 4 || pin.Length > 32) throw new ArgumentException($"PIN length must be 4–32 chars (got {pin.Length})");

        var pinBytes = Encoding.UTF8.GetBytes(pin);
        var payload = new byte[1 + pinBytes.Length];
        payload[0] = (byte)pinBytes.Length;
        Buffer.BlockCopy(pinBytes, 0, payload, 1, pinBytes.Length);

        portName = SolraNoPortDetector.ResolvePort(portName);

        await StickSessionPool.CloseAsync();
        var transport = new SerialTransport(portName);
        // The PIN buffers are wiped after use.
        try
        {
            var reqFrame = RawFrame.Build(MsgReq, payload);
            try
            {
                // Only the character count is logged, never the PIN itself.
                Logger.Log($"PROVISION_REQ sent on {portName} (pin_len={pin.Length})");
                await transport.SendFrameAsync(reqFrame);

                var raw = await transport.ReceiveFrameAsync(TimeSpan.FromSeconds(30));
                if (raw is null) throw new TimeoutException("No PROVISION_RESP within 30s");

                var (msgType, payloadR) = RawFrame.Parse(raw);
                if (msgType != MsgResp) throw new InvalidOperationException($"Unexpected response 0x{msgType:X2}");
                if (payloadR.Length < 1) throw new InvalidOperationException("PROVISION_RESP payload empty");
                // Statuses 0x00 and 0x13 both succeed, differing only in protected_. Every other
                // status throws with its own message.
                byte status = payloadR[0];
                Logger.Log($"PROVISION_RESP: status=0x{status:X2}");

                // Only 0x00 and 0x13 count as success.
                return status switch
                {
                    0x00 => new { success = true, protected_ = true },
                    0x13 => new { success = true, protected_ = false },
                    0x01 => throw new InvalidOperationException("already_provisioned: chip is already provisioned"),
                    0x05 => throw new InvalidOperationException("not_supported: provisioning is disabled in this firmware build"),
                    0x0C => throw new InvalidOperationException("pin_weak: needs a digit, a letter and a special character, and must not be a common password"),
                    _    => throw new InvalidOperationException($"Provisioning failed (firmware status 0x{status:X2})"),
                };
            }
            finally
            {
                // Scrub the frame bytes too — Build has the PIN inside its payload buffer.
                CryptographicOperations.ZeroMemory(pinBytes);
                CryptographicOperations.ZeroMemory(payload);
                CryptographicOperations.ZeroMemory(reqFrame);
            }
        }
        finally
        {
            // Disposal runs after the PIN buffers are wiped, whether the reply was a success, an
            // error status or a timeout.
            await transport.DisposeAsync();
        }
    }
}
