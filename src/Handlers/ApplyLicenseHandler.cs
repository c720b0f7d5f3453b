using System.Text.Json;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Handles the apply_license op — applies a license code.
///
/// Protocol (plugin ↔ Native Host ↔ Stick):
///
///   Plugin → Native Host: { op: "apply_license", port: "COM5", code: "SSRVLIC1.&lt;payload&gt;.&lt;signature&gt;" }
///   Native Host → Stick:  APPLY_LICENSE_REQ (0x40) + 403-byte token
///     (19-byte payload + 384-byte signature)
///   Stick → Native Host:  APPLY_LICENSE_RESP (0x41) + [status:1]
///   Native Host → Plugin: { message: "OK" | "LIC_INVALID" | …, ok: true/false }
///
/// License code format: [SSRVLIC1.]&lt;base64(payload)&gt;.&lt;base64(signature)&gt;
/// </summary>
public sealed class ApplyLicenseHandler : IOpHandler
{
    private const byte MsgReq  = 0x40;
    private const byte MsgResp = 0x41;

    // Token wire length: payload(19) + signature(384) = 403 bytes.
    private const int PayloadLen = 19;
    private const int SigLen     = 384;

    public async Task<object> HandleAsync(JsonElement? args)
    {
        if (args is null) throw new ArgumentException("Missing args");

        var portName = args.Value.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");

        // ── Parse license code ─────────────────────────────────────────────────
        var raw = args.Value.GetProperty("code").GetString()
            ?? throw new ArgumentException("Missing 'code'");

        raw = raw.Trim();

        // Strip prefix if present
        if (raw.StartsWith("SSRVLIC1.", StringComparison.Ordinal))
            raw = raw["SSRVLIC1.".Length..];

        var parts = raw.Split('.');
        if (parts.Length != 2)
            throw new ArgumentException("bad_code_format");

        byte[] payload;
        byte[] signature;
        try
        {
            payload   = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
        }
        catch
        {
            throw new ArgumentException("bad_code_format");
        }

        if (payload.Length != PayloadLen || signature.Length != SigLen)
            throw new ArgumentException("bad_code_length");

        // Build 403-byte token
        var token = new byte[PayloadLen + SigLen];
        Buffer.BlockCopy(payload,   0, token, 0,          PayloadLen);
        Buffer.BlockCopy(signature, 0, token, PayloadLen, SigLen);

        // ── Send to Stick ──────────────────────────────────────────────────────
        portName = SolraNoPortDetector.ResolvePort(portName);

        // Release any transient session held by the pool so we own the port
        // for the duration of this raw transaction.
        await StickSessionPool.CloseAsync();

        await using var transport = new SerialTransport(portName);

        await transport.SendFrameAsync(
            RawFrame.Build(MsgReq, token),
            CancellationToken.None);

        var respFrame = await transport.ReceiveFrameAsync(TimeSpan.FromSeconds(15));
        if (respFrame is null)
            throw new TimeoutException("No APPLY_LICENSE_RESP within 15s");

        var (respType, respPayload) = RawFrame.Parse(respFrame);
        if (respType != MsgResp)
            throw new InvalidOperationException($"Unexpected response 0x{respType:X2}");

        if (respPayload.Length < 1)
            throw new InvalidOperationException("Empty APPLY_LICENSE_RESP");

        var status  = respPayload[0];
        var isOk    = status == 0x00;
        var message = status switch
        {
            0x00 => "OK",
            0x08 => "LIC_INVALID",
            0x09 => "LIC_WRONG_CHIP",
            0x0A => "LIC_ALREADY",
            _    => $"ERROR({status:X2})",
        };

        Logger.Log($"APPLY_LICENSE → {message}");
        return new { message, @ok = isOk };
    }
}
