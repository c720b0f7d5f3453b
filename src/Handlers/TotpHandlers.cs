/*
 * Host-side handlers for the stick's TOTP store: add, show, list and delete. Each handler takes a
 * pooled session for the newest pairing on the requested port through TotpShared.AcquireAsync. It
 * then packs its arguments into a length-prefixed binary request and accepts only a reply whose
 * type is the request type plus one and which carries at least a status byte. Status bytes become
 * names through the shared StatusName map, and ok is true only when that name is OK.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

internal static class TotpShared
{
    /// <summary>
    /// Validates 'port', then picks the paired device with the latest CreatedAtUtc, so older
    /// pairings are never used here. Throws before opening any session when no device is paired.
    /// </summary>
    public static async Task<Session.SecureVaultSession> AcquireAsync(JsonElement args)
    {
        string port = args.GetProperty("port").GetString() ?? throw new ArgumentException("Missing 'port'");
        InputValidation.ValidatePortName(port);
        var ident = new IdentityStore().LoadOrCreate();
        if (ident.PairedDevices.Count == 0) throw new InvalidOperationException("No paired devices");
        var p = ident.PairedDevices.OrderByDescending(d => d.CreatedAtUtc).First();
        return await StickSessionPool.AcquireAsync(port, ident, p);
    }

    /// <summary>
    /// Codes not listed fall through to a hex form, so 0x09 becomes "ERROR(09)". Callers compare
    /// against the exact string "OK", so any fallback counts as failure.
    /// </summary>
    public static string StatusName(byte s) => s switch
    {
        0x00 => "OK",
        0x01 => "NOT_FOUND",
        0x02 => "DENIED",
        0x03 => "TIMEOUT",
        0x06 => "FULL",
        0x07 => "TIER_LIMIT",
        0x12 => "DOMAIN_MISMATCH",
        _ => $"ERROR({s:X2})",
    };
}

/// Store a TOTP secret on the stick. The seed travels as text (or, with
/// e2e:true + seed_e2e, as an already sealed base64 blob). An optional
/// domain binds the entry to that domain.
public sealed class TotpAddHandler : IOpHandler
{
    /// <summary>
    /// Sends TOTP_ADD (0x44) and expects 0x45. The session is acquired before label, seed and
    /// domain are read, so argument errors surface only after that.
    /// </summary>
    public async Task<object?> HandleAsync(JsonElement? argsN)
    {
        if (argsN is null) throw new ArgumentException("Missing args");
        var args = argsN.Value;
        var session = await TotpShared.AcquireAsync(args);

        string label = args.GetProperty("label").GetString()
            ?? throw new ArgumentException("Missing 'label'");
        var labelB = Encoding.UTF8.GetBytes(label);
        if (labelB.Length == 0 || labelB.Length > 64)
            throw new ArgumentException("label 1..64 bytes");

        // digits defaults to 6 and period to 30 when absent. Both are narrowed by cast, so only
        // the low 8 and 16 bits of the given integers are sent.
        byte digits = (byte)(args.TryGetProperty("digits", out var d) ? d.GetInt32() : 6);
        ushort period = (ushort)(args.TryGetProperty("period", out var per) ? per.GetInt32() : 30);

        byte seedIsPlain;
        byte[] seedField;
        // The sealed path needs both e2e:true and a seed_e2e property. Otherwise the 'secret' text
        // is sent, and a missing 'secret' makes GetProperty throw. The flag byte is 0x01 for the
        // blob and 0x00 for text.
        if (args.TryGetProperty("e2e", out var e2e) && e2e.ValueKind == JsonValueKind.True &&
            args.TryGetProperty("seed_e2e", out var b64e))
        {
            seedIsPlain = 0x01;
            seedField = Convert.FromBase64String(b64e.GetString() ?? "");
        }
        else
        {
            seedIsPlain = 0x00;
            seedField = Encoding.UTF8.GetBytes(args.GetProperty("secret").GetString() ?? "");
        }

        // An absent domain becomes an empty string, sent as a zero length byte, which leaves the
        // entry unbound.
        string domain = args.TryGetProperty("domain", out var dom) ? (dom.GetString() ?? "") : "";
        var domainB = Encoding.UTF8.GetBytes(domain);
        if (domainB.Length > 96) throw new ArgumentException("domain too long (max 96 bytes)");

        // Layout: labelLen(1) label, digits(1), period(2 BE), seed flag(1), seedLen(2 BE) seed,
        // domainLen(1) domain. With label "gh", a 16-byte seed and no domain, the buffer is
        // 1+2+1+2+1+2+16+1+0 = 26 bytes. The 64- and 96-byte caps keep both one-byte lengths in
        // range.
        var p = new byte[1 + labelB.Length + 1 + 2 + 1 + 2 + seedField.Length + 1 + domainB.Length];
        int o = 0;
        p[o++] = (byte)labelB.Length;
        Buffer.BlockCopy(labelB, 0, p, o, labelB.Length); o += labelB.Length;
        p[o++] = digits;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(o, 2), period); o += 2;
        p[o++] = seedIsPlain;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(o, 2), (ushort)seedField.Length); o += 2;
        Buffer.BlockCopy(seedField, 0, p, o, seedField.Length); o += seedField.Length;
        p[o++] = (byte)domainB.Length;
        Buffer.BlockCopy(domainB, 0, p, o, domainB.Length);

        // Seed and request buffers are wiped in finally, so they are cleared even when the send
        // times out or the response check throws.
        try
        {
            // Domain-bound entries may wait for a confirmation on the stick,
            // so only they get the longer timeout.
            var timeout = domainB.Length > 0 ? TimeSpan.FromSeconds(40) : TimeSpan.FromSeconds(15);
            var resp = await session.SendRequestAsync(0x44, p, timeout);
            if (resp.MsgType != 0x45 || resp.Payload.Length < 1) throw new InvalidOperationException("Bad TOTP_ADD resp");
            string status = TotpShared.StatusName(resp.Payload[0]);
            Logger.Log($"TOTP add '{label}' → {status}" + (domainB.Length > 0 ? $" (bound to {domain})" : ""));
            return new { status, ok = status == "OK" };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(seedField);
            CryptographicOperations.ZeroMemory(p);
        }
    }
}

/// Ask the stick to show the current code for a label. The optional domain
/// is passed along so the stick can refuse a label bound to another domain.
public sealed class TotpShowHandler : IOpHandler
{
    /// <summary>
    /// Sends TOTP_SHOW (0x46). The code is shown on the stick itself; only the status and the
    /// remaining seconds come back.
    /// </summary>
    public async Task<object?> HandleAsync(JsonElement? argsN)
    {
        if (argsN is null) throw new ArgumentException("Missing args");
        var args = argsN.Value;
        var session = await TotpShared.AcquireAsync(args);

        string label = args.GetProperty("label").GetString() ?? throw new ArgumentException("Missing 'label'");
        var labelB = Encoding.UTF8.GetBytes(label);
        string domain = args.TryGetProperty("domain", out var dom) ? (dom.GetString() ?? "") : "";
        var domainB = Encoding.UTF8.GetBytes(domain);
        if (domainB.Length > 96) throw new ArgumentException("domain too long (max 96 bytes)");

        // Host-clock hint: the request leads with the current Unix time.
        ulong now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Layout: unixTime(8 BE), labelLen(1) label, domainLen(1) domain. "gh" with no domain
        // gives 8+1+2+1+0 = 12 bytes.
        var p = new byte[8 + 1 + labelB.Length + 1 + domainB.Length];
        BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(0, 8), now);
        int o = 8;
        p[o++] = (byte)labelB.Length;
        Buffer.BlockCopy(labelB, 0, p, o, labelB.Length); o += labelB.Length;
        p[o++] = (byte)domainB.Length;
        Buffer.BlockCopy(domainB, 0, p, o, domainB.Length);

        var resp = await session.SendRequestAsync(0x46, p, TimeSpan.FromSeconds(10));
        if (resp.MsgType != 0x47 || resp.Payload.Length < 1) throw new InvalidOperationException("Bad TOTP_SHOW resp");
        string status = TotpShared.StatusName(resp.Payload[0]);
        // The status byte is followed by u32 remaining-seconds so the caller
        // can arm a renewal timer; 0 when the response is shorter.
        int remain = resp.Payload.Length >= 5
            ? (resp.Payload[1] << 24) | (resp.Payload[2] << 16) | (resp.Payload[3] << 8) | resp.Payload[4]
            : 0;
        // Bytes 1-4 are read big-endian, so 00 00 00 1E yields remain = 30.
        Logger.Log($"TOTP show '{label}' → {status} (on display, {remain}s left)");
        return new { status, ok = status == "OK", remain };
    }
}

public sealed class TotpListHandler : IOpHandler
{
    public async Task<object?> HandleAsync(JsonElement? argsN)
    {
        if (argsN is null) throw new ArgumentException("Missing args");
        var session = await TotpShared.AcquireAsync(argsN.Value);

        var resp = await session.SendRequestAsync(0x48, ReadOnlyMemory<byte>.Empty, TimeSpan.FromSeconds(10));
        if (resp.MsgType != 0x49 || resp.Payload.Length < 1) throw new InvalidOperationException("Bad TOTP_LIST resp");
        string status = TotpShared.StatusName(resp.Payload[0]);
        var entries = new List<object>();
        // Entries are parsed only on OK when a count byte is present. Any other status returns an
        // empty list.
        if (status == "OK" && resp.Payload.Length >= 2)
        {
            int count = resp.Payload[1];
            int off = 2;
            // After the status byte come count(1) and then, per entry, labelLen(1) label,
            // domainLen(1) domain. Each length is checked, so a truncated entry ends parsing and
            // keeps only the whole entries already read. Example: 00 01 02 'g' 'h' 00 yields one
            // entry with label "gh" and domain "".
            for (int i = 0; i < count && off < resp.Payload.Length; i++)
            {
                int labelLen = resp.Payload[off++];
                if (off + labelLen > resp.Payload.Length) break;
                string label = Encoding.UTF8.GetString(resp.Payload, off, labelLen); off += labelLen;
                if (off >= resp.Payload.Length) break;
                int domainLen = resp.Payload[off++];
                if (off + domainLen > resp.Payload.Length) break;
                // A zero length means the entry has no domain binding.
                string domain = domainLen > 0 ? Encoding.UTF8.GetString(resp.Payload, off, domainLen) : "";
                off += domainLen;
                entries.Add(new { label, domain });
            }
        }
        return new { status, ok = status == "OK", entries };
    }
}

public sealed class TotpDelHandler : IOpHandler
{
    public async Task<object?> HandleAsync(JsonElement? argsN)
    {
        if (argsN is null) throw new ArgumentException("Missing args");
        var args = argsN.Value;
        var session = await TotpShared.AcquireAsync(args);
        // A null label value becomes an empty string and is sent as a lone zero length byte. The
        // request is labelLen(1) followed by the UTF-8 label.
        var lbl = Encoding.UTF8.GetBytes(args.GetProperty("label").GetString() ?? "");
        var p = new byte[1 + lbl.Length];
        p[0] = (byte)lbl.Length;
        Buffer.BlockCopy(lbl, 0, p, 1, lbl.Length);
        var resp = await session.SendRequestAsync(0x4A, p, TimeSpan.FromSeconds(10));
        if (resp.MsgType != 0x4B || resp.Payload.Length < 1) throw new InvalidOperationException("Bad TOTP_DEL resp");
        string status = TotpShared.StatusName(resp.Payload[0]);
        return new { status, ok = status == "OK" };
    }
}
