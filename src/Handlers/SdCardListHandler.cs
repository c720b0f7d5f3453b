/*
 * Asks the stick, over the pooled session of the newest paired device, for the files on its SD
 * card, and decodes the reply into an array of names. The request payload is empty. The reply is a
 * status byte, followed on success by a count and that many length-prefixed UTF-8 names.
 */
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Lists CSV files on the stick's SD card.
/// Returns { files: [...], count: N } or error if SD not available.
/// </summary>
public sealed class SdCardListHandler : IOpHandler
{
    /// <summary>
    /// These form a request/response message-type pair. A reply is rejected unless its type equals
    /// MsgSdListResp.
    /// </summary>
    private const byte MsgSdListReq  = 0x30;
    private const byte MsgSdListResp = 0x31;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");

        var portName = args.Value.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");

        var store    = new IdentityStore();
        var identity = store.LoadOrCreate();
        if (identity.PairedDevices.Count == 0)
            throw new InvalidOperationException("No paired devices");

        var paired = identity.PairedDevices
            .OrderByDescending(d => d.CreatedAtUtc)
            .First();

        var session = await StickSessionPool.AcquireAsync(portName, identity, paired);

        var resp = await session.SendRequestAsync(
            msgType:  MsgSdListReq,
            payload:  ReadOnlyMemory<byte>.Empty,
            responseTimeout: TimeSpan.FromSeconds(10),
            ct:       CancellationToken.None);

        if (resp.MsgType != MsgSdListResp)
            throw new InvalidOperationException(
                $"Unexpected response 0x{resp.MsgType:X2}");

        var p = resp.Payload;
        if (p.Length < 1) throw new InvalidOperationException("Empty SD list response");

        var status = p[0];
        // This reply reports a missing card as 0x04, whereas the backup handlers use 0x01. Every
        // status other than 0x00 and 0x04 becomes a generic error that carries the code.
        switch (status)
        {
            case 0x00: // ok
                if (p.Length < 2) throw new InvalidOperationException("SD list response too short");
                var count = p[1];
                var files = new List<string>(count);
                int pos   = 2;
                // Parsing stops quietly once count names are read, the payload ends, or a declared
                // length overruns the payload. The returned count therefore reflects only complete
                // names, kept in the order the stick sent them.
                for (int i = 0; i < count && pos < p.Length; i++)
                {
                    int len = p[pos++];
                    if (pos + len > p.Length) break;
                    files.Add(Encoding.UTF8.GetString(p, pos, len));
                    pos += len;
                }
                Logger.Log($"sd_list_files: {files.Count} CSV file(s) on SD card");
                return new { files = files.ToArray(), count = files.Count };
            case 0x04:
                throw new InvalidOperationException(
                    "SD card not available on stick (not mounted or SD disabled in firmware)");
            default:
                throw new InvalidOperationException(
                    $"SD list error: status=0x{status:X2}");
        }
    }
}
