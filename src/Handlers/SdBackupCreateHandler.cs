/*
 * Creates an encrypted backup on the stick's SD card. It validates the port and password
 * arguments, loads the local identity, picks the newest paired device and acquires a pooled
 * session for that port. The password is sent as a length-prefixed UTF-8 request. The reply
 * carries a status byte followed by the backup's filename and entry count, which are returned to
 * the caller. Every non-zero status becomes an exception.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

public sealed class SdBackupCreateHandler : IOpHandler
{
    private const byte MsgBackupCreateReq  = 0x34;
    private const byte MsgBackupCreateResp = 0x35;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var a        = args.Value;
        var portName = a.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");
        var password = a.GetProperty("password").GetString()
            ?? throw new ArgumentException("Missing 'password'");

        // The limit counts UTF-16 chars. Each char encodes to at most 3 UTF-8 bytes, so 64 chars
        // need at most 192 bytes, and the length fits in the single prefix byte.
        if (password.Length == 0 || password.Length > 64)
            throw new ArgumentException("Backup password must be 1–64 characters");

        var store    = new IdentityStore();
        var identity = store.LoadOrCreate();
        if (identity.PairedDevices.Count == 0) throw new InvalidOperationException("No paired devices");

        // Devices are sorted newest CreatedAtUtc first. First cannot throw here because an empty
        // list was rejected just above.
        var paired = identity.PairedDevices
            .OrderByDescending(d => d.CreatedAtUtc)
            .First();

        Logger.Log($"sd_backup_create: starting on {portName}");
        var session = await StickSessionPool.AcquireAsync(portName, identity, paired);

        // The password bytes are encoded only after the session is acquired. The intermediate
        // array is wiped as soon as it is copied into req, and req itself is wiped in the finally
        // block whether the request succeeds or fails.
        var pwBytes = Encoding.UTF8.GetBytes(password);
        var req     = new byte[1 + pwBytes.Length];
        req[0] = (byte)pwBytes.Length;
        Buffer.BlockCopy(pwBytes, 0, req, 1, pwBytes.Length);
        CryptographicOperations.ZeroMemory(pwBytes);

        try
        {
            var resp = await session.SendRequestAsync(
                MsgBackupCreateReq, req,
                TimeSpan.FromSeconds(180), CancellationToken.None);

            if (resp.MsgType != MsgBackupCreateResp)
                throw new InvalidOperationException(
                    $"Unexpected response 0x{resp.MsgType:X2}");

            var p = resp.Payload;
            if (p.Length < 1) throw new InvalidOperationException("Empty backup-create response");

            var status = p[0];
            if (status == 0x01)
                throw new InvalidOperationException(
                    "SD card not available (not mounted or SD support disabled in firmware)");
            if (status == 0x02)
                throw new InvalidOperationException(
                    "Vault is locked — please unlock with PIN before creating a backup");
            if (status != 0x00)
                throw new InvalidOperationException(
                    $"Backup create failed on stick (status=0x{status:X2})");

            // After the status byte the layout is [filename length][filename bytes][count, 2 bytes
            // little-endian]. For a 10-byte name the payload must hold at least 14 bytes, and
            // count is read from p[12] and p[13].
            if (p.Length < 3) throw new InvalidOperationException("Backup-create response too short");
            var filenameLen = p[1];
            if (p.Length < 2 + filenameLen + 2)
                throw new InvalidOperationException("Backup-create response malformed");
            var filename = Encoding.UTF8.GetString(p, 2, filenameLen);
            int count    = p[2 + filenameLen] | (p[2 + filenameLen + 1] << 8);

            Logger.Log($"sd_backup_create: OK — {filename} ({count} entries)");
            return new
            {
                filename = filename,
                count    = count,
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(req);
        }
    }
}
