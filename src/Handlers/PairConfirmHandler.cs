/*
 * Sends a payload-less confirm request on the transport held by a pending pairing and returns
 * without reading any reply. The transport stays open and registered, because
 * PairAwaitConfirmHandler reads the acknowledgement and the final result from it.
 */
using System.Text.Json;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

public sealed class PairConfirmHandler : IOpHandler
{
    private const byte MsgPairConfirmReq = 0xF8;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var pendingId = args.Value.GetProperty("pending_pairing_id").GetString()
                        ?? throw new ArgumentException("Missing 'pending_pairing_id'");

        var pending = PairingRegistry.Peek(pendingId);
        // An unknown ID, or one already removed by the await step, ends here.
        if (pending is null)
            throw new InvalidOperationException("Kein ausstehender Pairing-Vorgang — bitte Pairing neu starten");

        Logger.Log("pair_confirm: sending PAIR_CONFIRM_REQ on existing transport");
        var frame = RawFrame.Build(MsgPairConfirmReq, Array.Empty<byte>());
        await pending.Transport.SendFrameAsync(frame);
        Logger.Log("pair_confirm: PAIR_CONFIRM_REQ sent — pair_await_confirm will handle the rest");

        return new { sent = true };
    }
}
