/*
 * Pages through the stick's entry list for the most recently paired device and returns the
 * name/URL records it decodes, with their count. HandleAsync loads the local identity, picks the
 * newest pairing, and gets a pooled session for the given port. It then sends one request per page
 * carrying the current offset. Each response page reports the stick's overall total, the page
 * offset and a record count. Decoded records collect in one list, and the offset moves forward by
 * the page count until the total is reached or a page comes back empty.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// Fetches the full entry list from the stick using paginated LIST_ENTRIES requests.
/// Auto-selects the active paired device (most recent pairing).
/// </summary>
public sealed class ListEntriesHandler : IOpHandler
{
    private const byte MsgListEntriesReq  = 0x24; // 36
    private const byte MsgListEntriesResp = 0x25; // 37
    private const byte StatusOk           = 0x00;
    private const byte StatusDenied       = 0x02;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var port = args.Value.GetProperty("port").GetString()
                   ?? throw new ArgumentException("Missing 'port'");

        var identityStore = new IdentityStore();
        var identity      = identityStore.LoadOrCreate();
        if (identity.PairedDevices.Count == 0)
            throw new InvalidOperationException("No paired devices");

        // Pairings written by PairAwaitConfirmHandler store CreatedAtUtc as a round-trip "o" UTC
        // string, so ordering the strings descending puts the latest pairing first.
        var device  = identity.PairedDevices.OrderByDescending(d => d.CreatedAtUtc).First();
        var session = await StickSessionPool.AcquireAsync(port, identity, device);

        var allEntries = new List<object>();
        int offset = 0;
        int totalCount = 0;

        do
        {
            // Build LIST_ENTRIES_REQ payload: offset[2]
            var req = new byte[] { (byte)(offset >> 8), (byte)(offset & 0xff) };
            // The offset goes out big-endian in two bytes, so offset 300 becomes 0x01 0x2C. Each
            // page gets up to 15 s to arrive.
            var resp = await session.SendRequestAsync(MsgListEntriesReq, req.AsMemory(), TimeSpan.FromSeconds(15));

            if (resp.MsgType != MsgListEntriesResp)
                throw new InvalidOperationException($"Unexpected response 0x{resp.MsgType:X2}");

            var p = resp.Payload;
            if (p.Length < 1) throw new InvalidOperationException("LIST_ENTRIES_RESP empty");

            // The first payload byte is a status. A denied status means the vault is locked; any
            // other non-zero value is reported as a raw error.
            var status = p[0];
            if (status == StatusDenied)
                throw new InvalidOperationException("Vault locked — PIN required");
            if (status != StatusOk)
                throw new InvalidOperationException($"LIST_ENTRIES error status 0x{status:X2}");

            // The page header is 6 bytes: status, total (2), page offset (2) and record count (1).
            if (p.Length < 6) throw new InvalidOperationException("LIST_ENTRIES_RESP too short");
            // Total and offset are big-endian 16-bit values, so bytes 0x01 0x02 give 258.
            int total  = (p[1] << 8) | p[2];
            int respOff = (p[3] << 8) | p[4];
            byte count = p[5];
            totalCount = total;

            int cursor = 6;
            // Each record is nameLen(1) name, urlLen(1) url, then optionally created and updated
            // as 4-byte big-endian values. Parsing stops after count records or at the end of the
            // payload.
            for (int i = 0; i < count && cursor < p.Length; i++)
            {
                if (cursor >= p.Length) break;
                int nameLen = p[cursor++];
                // A length that runs past the payload ends the page quietly. Records decoded
                // before it are kept.
                if (cursor + nameLen > p.Length) break;
                string name = Encoding.UTF8.GetString(p, cursor, nameLen);
                cursor += nameLen;

                if (cursor >= p.Length) break;
                int urlLen = p[cursor++];
                if (cursor + urlLen > p.Length) break;
                string url = Encoding.UTF8.GetString(p, cursor, urlLen);
                cursor += urlLen;

                uint createdAt = 0, updatedAt = 0;
                // Timestamps are read only when a full 8 bytes remain; otherwise both stay 0.
                if (cursor + 8 <= p.Length)
                {
                    createdAt = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(cursor, 4));
                    cursor += 4;
                    updatedAt = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(cursor, 4));
                    cursor += 4;
                }

                allEntries.Add(new { name, url, created_at = (long)createdAt, updated_at = (long)updatedAt });
            }

            Logger.Log($"LIST_ENTRIES page offset={respOff} count={count} total={total}");

            // With total 25 and pages of 10, 10 and 5 records, the requests use offsets 0, 10 and
            // 20, and the loop ends once 25 records are held.
            if (count == 0 || allEntries.Count >= total) break;
            offset += count;
        }
        while (offset < totalCount);

        // The returned total is the number of decoded records, not the total the stick reported.
        return new { entries = allEntries, total = allEntries.Count };
    }
}
