using System.Text.Json;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// DELETE_ENTRY (0x16): deletes the entry of a domain (and username, when one is given)
/// over the pooled session. Request as GET_PASSWORD; RESP (0x17): [status].
/// </summary>
public sealed class DeleteEntryHandler : IOpHandler
{
    private const byte MsgDeleteEntryReq  = 0x16;
    private const byte MsgDeleteEntryResp = 0x17;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (args is null) throw new ArgumentException("Missing args");
        var payload = EntryKey.BuildPayload(args.Value);
        var session = await TotpShared.AcquireAsync(args.Value);

        // 35s: leaves room for the user to confirm on the stick
        var resp = await session.SendRequestAsync(
            MsgDeleteEntryReq, payload, TimeSpan.FromSeconds(35), CancellationToken.None);
        if (resp.MsgType != MsgDeleteEntryResp)
            throw new InvalidOperationException($"Unexpected response type 0x{resp.MsgType:X2}");
        if (resp.Payload.Length < 1) throw new InvalidOperationException("Empty response");

        string status = TotpShared.StatusName(resp.Payload[0]);
        Logger.Log($"DELETE_ENTRY → {status}");
        return new { status, ok = resp.Payload[0] == 0x00 };
    }
}
