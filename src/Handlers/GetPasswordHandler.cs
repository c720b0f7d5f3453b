/*
 * Fetches a stored login over the pooled session. EntryKey.BuildPayload validates the domain and
 * optional username and packs them as length-prefixed UTF-8; this key is shared with DELETE_ENTRY.
 * HandleAsync sends it as GET_PASSWORD and decodes the two length-prefixed strings of a successful
 * reply. A nonzero status returns ok=false with null username and password instead of throwing,
 * while a wrong reply type or a malformed payload throws.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// GET_PASSWORD (0x10): fetches the password stored for a domain (and username, when one
/// is given; otherwise the domain's first entry) over the pooled session.
///
///   RESP (0x11): [status][username len u16][username][password len u16][password]
/// </summary>
public sealed class GetPasswordHandler : IOpHandler
{
    private const byte MsgGetPasswordReq  = 0x10;
    private const byte MsgGetPasswordResp = 0x11;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (args is null) throw new ArgumentException("Missing args");
        // The payload is built before a session is acquired, so bad args fail before the stick is
        // contacted.
        var payload = EntryKey.BuildPayload(args.Value);
        var session = await TotpShared.AcquireAsync(args.Value);

        var resp = await session.SendRequestAsync(
            MsgGetPasswordReq, payload, TimeSpan.FromSeconds(35), CancellationToken.None);
        if (resp.MsgType != MsgGetPasswordResp)
            throw new InvalidOperationException($"Unexpected response type 0x{resp.MsgType:X2}");
        var p = resp.Payload;
        if (p.Length < 1) throw new InvalidOperationException("Empty response");

        string status = TotpShared.StatusName(p[0]);
        Logger.Log($"GET_PASSWORD → {status}");
        if (p[0] != 0x00)
            return new { status, ok = false, username = (string?)null, password = (string?)null };

        // o starts after the status byte, and ReadString16 advances it, so the password is read
        // right after the username.
        int o = 1;
        string username = ReadString16(p, ref o);
        string password = ReadString16(p, ref o);
        return new { status, ok = true, username, password };
    }

    /// <summary>
    /// Example: the bytes 00 03 'b' 'o' 'b' at o=1 give len 3 and "bob", and o becomes 6. Both
    /// bounds checks throw before reading past the payload; bytes after the password are ignored.
    /// </summary>
    private static string ReadString16(byte[] p, ref int o)
    {
        if (o + 2 > p.Length) throw new InvalidOperationException("GET_PASSWORD_RESP too short");
        int len = BinaryPrimitives.ReadUInt16BigEndian(p.AsSpan(o, 2));
        if (o + 2 + len > p.Length) throw new InvalidOperationException("GET_PASSWORD_RESP too short");
        string s = Encoding.UTF8.GetString(p, o + 2, len);
        o += 2 + len;
        return s;
    }
}

/// <summary>
/// The entry key that GET_PASSWORD and DELETE_ENTRY send:
/// [domain len u16 BE][domain][username len u16 BE][username].
/// </summary>
internal static class EntryKey
{
    public static byte[] BuildPayload(JsonElement args)
    {
        string domain = args.GetProperty("domain").GetString() ?? throw new ArgumentException("Missing 'domain'");
        string username = "";
        // A missing, null or non-string username becomes "", which is sent as a zero length.
        if (args.TryGetProperty("username", out var userEl) && userEl.ValueKind == JsonValueKind.String)
            username = userEl.GetString() ?? "";
        InputValidation.ValidateDomain(domain);
        InputValidation.ValidateUsername(username);

        // The prefixes hold UTF-8 byte counts, not character counts: "é.com" is 5 characters but 6
        // bytes.
        var domainBytes = Encoding.UTF8.GetBytes(domain);
        var userBytes = Encoding.UTF8.GetBytes(username);
        var payload = new byte[2 + domainBytes.Length + 2 + userBytes.Length];
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(0, 2), (ushort)domainBytes.Length);
        domainBytes.CopyTo(payload, 2);
        // The username length sits right after the domain bytes at offset 2 + domain length, and
        // its data starts at 4 + domain length.
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2 + domainBytes.Length, 2), (ushort)userBytes.Length);
        userBytes.CopyTo(payload, 4 + domainBytes.Length);
        return payload;
    }
}
