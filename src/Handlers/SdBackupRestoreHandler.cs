/*
 * Restores vault entries from a named backup file on the stick's SD card. After checking the
 * password and filename arguments, it acquires the pooled session of the newest paired device. It
 * then sends the password and filename as two length-prefixed UTF-8 fields and waits up to 180
 * seconds. A zero status yields the number of entries restored, and every other status becomes an
 * exception with its own message. The request buffer is wiped whatever the outcome.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

public sealed class SdBackupRestoreHandler : IOpHandler
{
    private const byte MsgBackupRestoreReq  = 0x36;
    private const byte MsgBackupRestoreResp = 0x37;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var a        = args.Value;
        var portName = a.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");
        var password = a.GetProperty("password").GetString()
            ?? throw new ArgumentException("Missing 'password'");
        var filename = a.GetProperty("filename").GetString()
            ?? throw new ArgumentException("Missing 'filename'");

        if (password.Length == 0 || password.Length > 64)
            throw new ArgumentException("Backup password must be 1–64 characters");
        // The filename is capped at 31 chars, which is at most 93 UTF-8 bytes. It is rejected if
        // it holds a slash or backslash or begins with "..", so only a bare name reaches the
        // stick. The password's 64-char cap likewise keeps its encoded length within its one-byte
        // prefix.
        if (filename.Length == 0 || filename.Length > 31 ||
            filename.Contains('/') || filename.Contains('\\') ||
            filename.StartsWith(".."))
            throw new ArgumentException($"Invalid backup filename: '{filename}'");

        var store    = new IdentityStore();
        var identity = store.LoadOrCreate();
        if (identity.PairedDevices.Count == 0) throw new InvalidOperationException("No paired devices");

        var paired = identity.PairedDevices
            .OrderByDescending(d => d.CreatedAtUtc)
            .First();

        Logger.Log($"sd_backup_restore: '{filename}' from {portName}");
        var session = await StickSessionPool.AcquireAsync(portName, identity, paired);

        var pwBytes   = Encoding.UTF8.GetBytes(password);
        var fnBytes   = Encoding.UTF8.GetBytes(filename);
        // The request layout is [pw length][pw bytes][name length][name bytes]. With a 5-byte
        // password and a 12-byte name, req is 1+5+1+12 = 19 bytes.
        var req       = new byte[1 + pwBytes.Length + 1 + fnBytes.Length];
        int pos       = 0;
        req[pos++] = (byte)pwBytes.Length;
        Buffer.BlockCopy(pwBytes, 0, req, pos, pwBytes.Length); pos += pwBytes.Length;
        req[pos++] = (byte)fnBytes.Length;
        Buffer.BlockCopy(fnBytes, 0, req, pos, fnBytes.Length);
        // Only the standalone password array is wiped here. The password copy inside req stays
        // until the finally block clears it after the send.
        CryptographicOperations.ZeroMemory(pwBytes);

        try
        {
            var resp = await session.SendRequestAsync(
                MsgBackupRestoreReq, req,
                TimeSpan.FromSeconds(180), CancellationToken.None);

            if (resp.MsgType != MsgBackupRestoreResp)
                throw new InvalidOperationException(
                    $"Unexpected response 0x{resp.MsgType:X2}");

            var p = resp.Payload;
            if (p.Length < 1) throw new InvalidOperationException("Empty backup-restore response");

            var status = p[0];
            switch (status)
            {
                case 0x00:
                    // The count is read as two bytes little-endian when both are present, as one
                    // byte if only one byte follows the status, and as zero otherwise. For
                    // example, [00, 2C, 01] gives 0x2C | 0x01<<8 = 300.
                    int count = p.Length >= 3 ? (p[1] | (p[2] << 8)) : (p.Length >= 2 ? p[1] : 0);
                    Logger.Log($"sd_backup_restore: OK — {count} entries restored from '{filename}'");
                    return new
                    {
                        entries_restored = count,
                    };
                case 0x01:
                    throw new InvalidOperationException(
                        $"Backup file '{filename}' not found on SD card (or SD not mounted)");
                case 0x02:
                    throw new InvalidOperationException(
                        "Vault is locked — please unlock with PIN before restoring a backup");
                case 0x03:
                    throw new InvalidOperationException(
                        "Wrong backup password or corrupt file — no entries were restored");
                default:
                    throw new InvalidOperationException(
                        $"Restore failed on stick (status=0x{status:X2})");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(req);
        }
    }
}
