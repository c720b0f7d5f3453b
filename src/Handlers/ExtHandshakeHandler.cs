using System.Text.Json;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// EXT_HANDSHAKE (0x50): relays the extension's P-256 public key to the stick and
/// returns the stick's. Both sides then derive the end-to-end key (HKDF-SHA256 of their
/// ECDH, info "SSRV-VAULT-E2E-v1"); the host never sees it.
///
///   REQ:  [extension public key 64]     RESP (0x51): [status][stick public key 64]
/// </summary>
public sealed class ExtHandshakeHandler : IOpHandler
{
    private const byte MsgExtHandshakeReq  = 0x50;
    private const byte MsgExtHandshakeResp = 0x51;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (args is null) throw new ArgumentException("Missing args");
        string extPubB64 = args.Value.GetProperty("ext_pub").GetString()
            ?? throw new ArgumentException("Missing 'ext_pub'");
        var extPub = Convert.FromBase64String(extPubB64);
        if (extPub.Length != 64)
            throw new ArgumentException($"'ext_pub' must be a 64-byte P-256 public key (got {extPub.Length})");

        var session = await TotpShared.AcquireAsync(args.Value);
        var resp = await session.SendRequestAsync(
            MsgExtHandshakeReq, extPub, TimeSpan.FromSeconds(10), CancellationToken.None);
        if (resp.MsgType != MsgExtHandshakeResp)
            throw new InvalidOperationException($"Unexpected response type 0x{resp.MsgType:X2}");
        var p = resp.Payload;
        if (p.Length < 1) throw new InvalidOperationException("Empty response");

        bool ok = p[0] == 0x00 && p.Length >= 65;
        Logger.Log($"EXT_HANDSHAKE → status=0x{p[0]:X2}");
        return new { ok, stick_pub = ok ? Convert.ToBase64String(p, 1, 64) : null };
    }
}
