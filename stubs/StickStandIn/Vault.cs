// Stand-in for the GALDETRO-Vault stick: the ops answered in session (PIN, passwords, identity
// backup, SD card and backups, TOTP, unpairing, end-to-end key). Not part of the host.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolraNo.StickStandIn;

internal sealed partial class Stick
{
    private const int CooldownSeconds = 60;
    private const int MaxAnswer = 4096;
    private const string Sd = "sd";

    internal sealed record Entry(string Domain, string User, byte[] Password, long Created, long Updated);

    private sealed record Totp(string Label, int Digits, int Period, byte[] Key, string Domain);

    private readonly List<Entry> _entries = [];
    private readonly List<Totp> _totps = [];

    private byte[] SessionOp(byte type, Reader r) => type switch
    {
        0x18 => Unlock(r.Bytes(r.U8())),
        0x1A => Unlock(Open(r.Rest())),
        0x14 => ChangePin(r.Bytes(r.U8()), r.Bytes(r.U8())),
        0x1B => ChangePin(Open(r.Bytes(r.U8())), Open(r.Bytes(r.U8()))),
        0x12 => StorePassword(r),
        0x10 => Lookup(r) is { } e ? new Writer().U8(0).Blob16(Encoding.UTF8.GetBytes(e.User)).Blob16(e.Password).ToArray() : [0x01],
        0x16 => Lookup(r) is { } e && _entries.Remove(e) ? [0x00] : [0x01],
        0x24 => ListEntries(r.U16()),
        0x26 => ClearVault(),
        0x22 => IdentityStore(r),
        0x30 => NameList(".csv"),
        0x32 => SdRead(r),
        0x34 => BackupCreate(r.Bytes(r.U8())),
        0x36 => BackupRestore(r),
        0x38 => NameList(".ssrb"),
        0x44 => TotpAdd(r),
        0x46 => TotpShow(r),
        0x48 => Page(new Writer().U8(0), _totps.Select(t => new Writer().Str8(t.Label).Str8(t.Domain).ToArray())),
        0x4A => TotpDelete(r.Str8()),
        0x4C => Unpair(),
        0x50 => ExtHandshake(r.Rest()),
        _ => [0x05],
    };

    // PIN, end-to-end key, pairing

    private byte[] Unlock(byte[]? pin)
    {
        if (_pin is null || pin is null) return UnlockAnswer(0x04, 0);
        long left = (_cooldownEndMs - Environment.TickCount64 + 999) / 1000;
        if (left > 0) return UnlockAnswer(0x03, (int)left);
        if (PinOk(pin))
        {
            _attempts = MaxAttempts;
            _unlocked = true;
            return UnlockAnswer(0x00, 0);
        }
        _attempts = Math.Max(0, _attempts - 1);
        if (_attempts > 0) return UnlockAnswer(0x02, 0);
        _cooldownEndMs = Environment.TickCount64 + CooldownSeconds * 1000L;
        return UnlockAnswer(0x03, CooldownSeconds);
    }

    private byte[] UnlockAnswer(byte status, int cooldown) => new Writer().U8(status).U8(_attempts).U16(cooldown).ToArray();

    private byte[] ChangePin(byte[]? oldPin, byte[]? newPin)
    {
        if (oldPin is null || newPin is null) return [0x04];
        if (!PinOk(oldPin)) return [0x02];
        if (IsWeak(newPin)) return [0x0C];
        _pin = newPin;
        return [0x00];
    }

    /// <summary>Opens a sealed blob (nonce 12 | ciphertext | tag 16) with the session's E2E key; null when it does not.</summary>
    private byte[]? Open(byte[] blob)
    {
        var key = _session?.E2eKey;
        if (key is null || blob.Length < 12 + Link.TagLen) return null;
        var plain = new byte[blob.Length - 12 - Link.TagLen];
        using var aes = new AesGcm(key, Link.TagLen);
        try
        {
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(12, plain.Length), blob.AsSpan(12 + plain.Length), plain);
            return plain;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private byte[] ExtHandshake(byte[] extensionPub)
    {
        using var ext = ImportPub(extensionPub);
        if (ext is null) return [0x03];
        using var key = NewKey();
        _session!.E2eKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, key.DeriveRawSecretAgreement(ext.PublicKey), 32,
            [], "SSRV-VAULT-E2E-v1"u8.ToArray());
        return [0x00, .. Pub(key.ExportParameters(false))];
    }

    private byte[] Unpair()
    {
        var pairing = _session!.Pairing;
        if (_pairings.Remove(pairing)) pairing.Static.Dispose();
        Say.Log($"unpaired slot {pairing.Slot}");
        return [0x00];
    }

    private byte[] IdentityStore(Reader r)
    {
        var pin = r.Bytes(r.U8());
        var data = r.Bytes((int)Math.Min(r.U32Le(), int.MaxValue));
        if (!PinOk(pin)) return [0x02];
        _identityBackup = data;
        return [0x00];
    }

    // Passwords

    /// <summary>[e2e 0/1][domain len u16][domain][user len u16][user][pw len u16][pw].</summary>
    private byte[] StorePassword(Reader r)
    {
        bool e2e = r.U8() == 1;
        string domain = r.Str16(), user = r.Str16();
        var sent = r.Bytes(r.U16());
        var password = e2e ? Open(sent) : sent;
        if (password is null) return [0x04];
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int i = _entries.FindIndex(x => x.Domain == domain && x.User == user);
        if (i >= 0)
            _entries[i] = _entries[i] with { Password = password, Updated = now };
        else if (_entries.Count < FreeTierEntries)
            _entries.Add(new Entry(domain, user, password, now, now));
        else
            return [0x07];
        return [0x00];
    }

    /// <summary>[domain len u16][domain][user len u16][user]; an empty user takes the domain's first entry.</summary>
    private Entry? Lookup(Reader r)
    {
        string domain = r.Str16(), user = r.Str16();
        return _entries.Find(x => x.Domain == domain && (user.Length == 0 || x.User == user));
    }

    private byte[] ListEntries(int offset) => Page(
        new Writer().U8(0).U16(_entries.Count).U16(offset),
        _entries.Skip(offset).Select(e => new Writer().Str8(e.User).Str8(e.Domain).U32(e.Created).U32(e.Updated).ToArray()),
        max: 8);

    private byte[] ClearVault()
    {
        _entries.Clear();
        return [0x00];
    }

    /// <summary>head, [count u8], then as many items as fit in one answer (at most max).</summary>
    private static byte[] Page(Writer head, IEnumerable<byte[]> items, int max = 255)
    {
        var body = new Writer();
        int count = 0;
        foreach (var item in items)
        {
            if (count == max || head.Length + 1 + body.Length + item.Length > MaxAnswer) break;
            body.Bytes(item);
            count++;
        }
        return head.U8(count).Bytes(body.ToArray()).ToArray();
    }

    // SD card

    private static byte[] NameList(string extension) => Page(new Writer().U8(0),
        (Directory.Exists(Sd) ? Directory.GetFiles(Sd) : [])
            .Select(f => Path.GetFileName(f))
            .Where(n => n.EndsWith(extension, StringComparison.OrdinalIgnoreCase) && Encoding.UTF8.GetByteCount(n) <= 255)
            .Order(StringComparer.Ordinal)
            .Select(n => new Writer().Str8(n).ToArray()));

    /// <summary>The path when the name is a plain file name of that extension in ./sd, else null.</summary>
    private static string? SdPath(string name, string extension)
    {
        if (name.Contains('/') || name.Contains('\\') || name.Contains("..") ||
            !name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            return null;
        string path = Path.Combine(Sd, name);
        return File.Exists(path) ? path : null;
    }

    private static byte[] SdRead(Reader r)
    {
        string? path = SdPath(r.Str8(), ".csv");
        uint offset = r.U32();
        if (path is null) return [0x01];
        using var fs = File.OpenRead(path);
        var chunk = new byte[offset >= fs.Length ? 0 : Math.Min(1024, fs.Length - offset)];
        fs.Position = Math.Min(offset, fs.Length);
        fs.ReadExactly(chunk);
        return new Writer().U8(0).U32(fs.Length).U16(chunk.Length).Bytes(chunk).ToArray();
    }

    /// <summary>Writes ./sd/bk-yyyyMMdd-HHmmss[-n].ssrb = salt 16 | nonce 12 | AES-GCM(entries as JSON) | tag 16.</summary>
    private byte[] BackupCreate(byte[] password)
    {
        Directory.CreateDirectory(Sd);
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        string name = $"bk-{stamp}.ssrb";
        for (int i = 2; File.Exists(Path.Combine(Sd, name)); i++) name = $"bk-{stamp}-{i}.ssrb";

        var plain = JsonSerializer.SerializeToUtf8Bytes(_entries);
        var file = new byte[16 + 12 + plain.Length + Link.TagLen];
        RandomNumberGenerator.Fill(file.AsSpan(0, 28));
        using (var aes = new AesGcm(BackupKey(password, file[..16]), Link.TagLen))
            aes.Encrypt(file.AsSpan(16, 12), plain, file.AsSpan(28, plain.Length), file.AsSpan(28 + plain.Length));
        File.WriteAllBytes(Path.Combine(Sd, name), file);
        Say.Log($"backup {name} written ({_entries.Count} entries)");
        return new Writer().U8(0).Str8(name).U16Le(_entries.Count).ToArray();
    }

    private byte[] BackupRestore(Reader r)
    {
        var password = r.Bytes(r.U8());
        string? path = SdPath(r.Str8(), ".ssrb");
        if (path is null) return [0x01];
        var file = File.ReadAllBytes(path);
        if (file.Length < 16 + 12 + Link.TagLen) return [0x03];
        var plain = new byte[file.Length - 16 - 12 - Link.TagLen];
        List<Entry>? restored;
        try
        {
            using var aes = new AesGcm(BackupKey(password, file[..16]), Link.TagLen);
            aes.Decrypt(file.AsSpan(16, 12), file.AsSpan(28, plain.Length), file.AsSpan(28 + plain.Length), plain);
            restored = JsonSerializer.Deserialize<List<Entry>>(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            restored = null;
        }
        if (restored is null) return [0x03];
        _entries.Clear();
        _entries.AddRange(restored);
        return new Writer().U8(0).U16Le(restored.Count).ToArray();
    }

    private static byte[] BackupKey(byte[] password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    // TOTP

    /// <summary>[label len u8][label][digits][period u16][e2e 0/1][seed len u16][seed][domain len u8][domain].</summary>
    private byte[] TotpAdd(Reader r)
    {
        string label = r.Str8();
        int digits = r.U8(), period = r.U16();
        bool e2e = r.U8() == 1;
        var sent = r.Bytes(r.U16());
        string domain = r.Str8();
        var seed = e2e ? Open(sent) : sent;
        if (seed is null || label.Length == 0 || digits is < 1 or > 10 || period == 0) return [0x04];

        // A bound entry waits for the user's button on the stick; confirmed here on its own.
        if (domain.Length > 0) Say.Display($"Confirm TOTP {label} for {domain}");
        var totp = new Totp(label, digits, period, Base32(Encoding.UTF8.GetString(seed)), domain);
        int at = _totps.FindIndex(t => t.Label == label);
        if (at < 0) _totps.Add(totp);
        else _totps[at] = totp;
        return [0x00];
    }

    /// <summary>[unix time u64][label len u8][label][domain len u8][domain] -> RFC 6238 code on the display.</summary>
    private byte[] TotpShow(Reader r)
    {
        ulong time = r.U64();
        string label = r.Str8(), domain = r.Str8();
        var t = _totps.Find(x => x.Label == label);
        if (t is null) return [0x01];
        if (t.Domain.Length > 0 && t.Domain != domain) return [0x12];

        var counter = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(counter, time / (ulong)t.Period);
        var mac = HMACSHA1.HashData(t.Key, counter);
        int o = mac[^1] & 0x0F;
        long code = BinaryPrimitives.ReadUInt32BigEndian(mac.AsSpan(o)) & 0x7FFFFFFF;
        Say.Display($"TOTP {label} {(code % (long)Math.Pow(10, t.Digits)).ToString().PadLeft(t.Digits, '0')}");
        return new Writer().U8(0).U32(t.Period - (long)(time % (ulong)t.Period)).ToArray();
    }

    private byte[] TotpDelete(string label) => _totps.RemoveAll(t => t.Label == label) > 0 ? [0x00] : [0x01];

    /// <summary>Base32 (RFC 4648) after upper-casing; characters outside A-Z and 2-7 are skipped.</summary>
    private static byte[] Base32(string text)
    {
        var output = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in text.ToUpperInvariant())
        {
            int v = c is >= 'A' and <= 'Z' ? c - 'A' : c is >= '2' and <= '7' ? c - '2' + 26 : -1;
            if (v < 0) continue;
            buffer = ((buffer << 5) | v) & 0xFFF;
            bits += 5;
            if (bits < 8) continue;
            bits -= 8;
            output.Add((byte)(buffer >> bits));
        }
        return [.. output];
    }
}
