/*
 * Lists backup files on the stick's SD card through the pooled session of the newest paired
 * device, using an empty request. The reply is a status byte, a file count and that many
 * length-prefixed UTF-8 names. The names are returned in descending ordinal order.
 */
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

public sealed class SdBackupListHandler : IOpHandler
{
    private const byte MsgBackupListReq  = 0x38;
    private const byte MsgBackupListResp = 0x39;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var portName = args.Value.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");

        var store    = new IdentityStore();
        var identity = store.LoadOrCreate();
        if (identity.PairedDevices.Count == 0) throw new InvalidOperationException("No paired devices");

        var paired = identity.PairedDevices
            .OrderByDescending(d => d.CreatedAtUtc)
            .First();

        var session = await StickSessionPool.AcquireAsync(portName, identity, paired);
        var resp = await session.SendRequestAsync(
            MsgBackupListReq, ReadOnlyMemory<byte>.Empty,
            TimeSpan.FromSeconds(10), CancellationToken.None);

        if (resp.MsgType != MsgBackupListResp)
            throw new InvalidOperationException(
                $"Unexpected response 0x{resp.MsgType:X2}");

        var p = resp.Payload;
        if (p.Length < 1) throw new InvalidOperationException("Empty backup-list response");

        var status = p[0];
        if (status == 0x01)
            throw new InvalidOperationException(
                "SD card not available (not mounted or SD support disabled in firmware)");
        if (status != 0x00)
            throw new InvalidOperationException(
                $"Backup list error: status=0x{status:X2}");

        if (p.Length < 2) throw new InvalidOperationException("Backup-list response too short");
        // Entries are laid out as [name length][name bytes]. The loop stops early, without error,
        // when the count is reached, when the payload runs out, or when a name's declared length
        // overshoots the payload. So files.Count can be less than count.
        int count = p[1];
        var files = new List<string>(count);
        int pos = 2;
        for (int i = 0; i < count && pos < p.Length; i++)
        {
            int len = p[pos++];
            if (pos + len > p.Length) break;
            files.Add(Encoding.UTF8.GetString(p, pos, len));
            pos += len;
        }

        Logger.Log($"sd_backup_list: {files.Count} .ssrb file(s) on SD card");

        // An ordinal sort followed by Reverse gives descending byte order, so "b.ssrb" comes
        // before "a.ssrb". The count in the result is the number of names actually parsed.
        files.Sort(StringComparer.Ordinal);
        files.Reverse();

        return new
        {
            files = files.ToArray(),
            count = files.Count,
        };
    }
}
