/*
 * Downloads one file from the stick's SD card by sending repeated offset-based read requests on
 * the pooled session of the newest paired device. Each reply carries the file's total size and the
 * next chunk. Chunks are appended to a memory stream until the declared size is reached or the
 * stick sends an empty chunk. The size is taken from the first reply only.
 */
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Reads a CSV file from the stick's SD card in chunks.
/// Assembles into one payload and returns it as base64 for the desktop to parse.
/// </summary>
public sealed class SdCardReadHandler : IOpHandler
{
    private const byte MsgSdReadReq  = 0x32;
    private const byte MsgSdReadResp = 0x33;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var a        = args.Value;
        var portName = a.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");
        var filename = a.GetProperty("filename").GetString()
            ?? throw new ArgumentException("Missing 'filename'");

        // The check rejects slashes, backslashes and a leading "..". It also caps the name at 63
        // chars, so its UTF-8 form (at most 189 bytes) fits the one-byte length prefix.
        if (filename.Contains('/') || filename.Contains('\\') ||
            filename.StartsWith("..") || filename.Length > 63)
            throw new ArgumentException($"Invalid filename: '{filename}'");

        var store    = new IdentityStore();
        var identity = store.LoadOrCreate();
        if (identity.PairedDevices.Count == 0)
            throw new InvalidOperationException("No paired devices");

        var paired = identity.PairedDevices
            .OrderByDescending(d => d.CreatedAtUtc)
            .First();

        Logger.Log($"sd_read_file: '{filename}' from {portName}");
        var session   = await StickSessionPool.AcquireAsync(portName, identity, paired);
        var nameBytes = Encoding.UTF8.GetBytes(filename);
        using var allData   = new MemoryStream();
        uint offset         = 0;
        uint fileSize       = 0;
        bool first          = true;

        // Allow up to 4096 chunks
        const int maxChunks = 4096;
        // The loop makes at most 4096 round trips. If it ends at this limit, or on an empty chunk,
        // before offset reaches fileSize, the check after the loop throws instead of returning a
        // partial file.
        for (int iter = 0; iter < maxChunks; iter++)
        {
            // The request is [name length][name bytes][offset, 4 bytes big-endian]. For example,
            // offset 0x00012345 is sent as 00 01 23 45.
            var req = new byte[1 + nameBytes.Length + 4];
            req[0] = (byte)nameBytes.Length;
            Buffer.BlockCopy(nameBytes, 0, req, 1, nameBytes.Length);
            int off = 1 + nameBytes.Length;
            req[off]   = (byte)(offset >> 24);
            req[off+1] = (byte)(offset >> 16);
            req[off+2] = (byte)(offset >>  8);
            req[off+3] = (byte)(offset);

            var resp = await session.SendRequestAsync(
                msgType: MsgSdReadReq,
                payload: req,
                responseTimeout: TimeSpan.FromSeconds(10),
                ct:      CancellationToken.None);

            if (resp.MsgType != MsgSdReadResp)
                throw new InvalidOperationException(
                    $"Unexpected response 0x{resp.MsgType:X2}");

            var p = resp.Payload;
            if (p.Length < 1) throw new InvalidOperationException("Empty SD read response");

            var status = p[0];
            if (status == 0x01)
                throw new FileNotFoundException($"File not found on SD card: '{filename}'");
            if (status != 0x00)
                throw new InvalidOperationException(
                    $"SD read error: status=0x{status:X2}");

            // The reply is [status][total size, 4 bytes big-endian][chunk length, 2 bytes
            // big-endian][chunk bytes], hence the 7-byte minimum header.
            if (p.Length < 7) throw new InvalidOperationException("SD read response too short");
            uint fileSizeFromResp = ((uint)p[1] << 24) | ((uint)p[2] << 16) |
                                    ((uint)p[3] <<  8)  | p[4];
            ushort chunkLen = (ushort)((p[5] << 8) | p[6]);
            // Size fields in later replies are ignored, so fileSize stays fixed for the loop's end
            // test. For example, a 1000-byte file sent in chunks of 400, 400 and 200 is read at
            // offsets 0, 400 and 800, and the loop stops when offset reaches 1000.
            if (first) { fileSize = fileSizeFromResp; first = false; }

            if (chunkLen == 0) break; // EOF sentinel
            allData.Write(p, 7, chunkLen);
            offset += chunkLen;
            if (offset >= fileSize) break;
        }
        if (offset < fileSize)
            throw new InvalidOperationException($"SD read stopped at {offset} of {fileSize} bytes");

        var raw = allData.ToArray();
        Logger.Log($"sd_read_file: '{filename}' → {raw.Length} bytes (declared size={fileSize})");

        return new
        {
            filename  = filename,
            size      = (int)fileSize,
            data_b64  = Convert.ToBase64String(raw),
        };
    }
}
