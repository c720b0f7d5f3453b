/*
 * Finishes pairing on the serial transport that the start step left open and registered under a
 * pending ID. HandleAsync looks up that pending pairing and starts a background loop that pings
 * the stick every 150 ms. It then reads frames until something other than a confirm
 * acknowledgement arrives. A rejection is returned as a reason string. A completion payload is
 * decoded into pairing ID, generation and slot, and the chip serial is queried on the same
 * transport. Stale records of the same stick are then dropped and the new device is saved.
 * Whatever the outcome, the finally block stops the ping loop, removes the pending entry and
 * disposes the transport.
 */
using System.Buffers.Binary;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

public sealed class PairAwaitConfirmHandler : IOpHandler
{
    private const byte MsgPairingComplete  = 0xF5;
    private const byte MsgPairingRejected  = 0xF6;
    private const byte MsgPairConfirmAck   = 0xF9;
    private const byte MsgDeviceInfoReq    = 0xFD;
    private const byte MsgDeviceInfoResp   = 0xFE;

    /// <summary>
    /// Fetches the chip serial via GET_DEVICE_INFO on the already-open pairing transport.
    /// Returns empty string on any failure — dedupe then falls back to slot_index.
    /// </summary>
    private static async Task<string> TryGetChipSerialAsync(SerialTransport transport)
    {
        // Frames are sent and read directly on the pairing transport here, not through a pooled
        // session.
        try
        {
            var frame = RawFrame.Build(MsgDeviceInfoReq, Array.Empty<byte>());
            await transport.SendFrameAsync(frame);
            var raw = await transport.ReceiveFrameAsync(TimeSpan.FromSeconds(5));
            if (raw is null) return "";
            var (msg, resp) = RawFrame.Parse(raw);
            // The reply must be the device-info type with at least 12 bytes. The serial is bytes 3
            // to 11, which become an 18-character uppercase hex string.
            if (msg != MsgDeviceInfoResp || resp.Length < 12) return "";
            return Convert.ToHexString(resp.AsSpan(3, 9));  // offset 3, 9 bytes
        }
        catch (Exception ex)
        {
            // Every exception becomes an empty serial, so a failed read never aborts a pairing the
            // stick has already completed.
            Logger.Warn("GET_DEVICE_INFO after pairing failed (non-fatal, dedupe falls back to slot_index): " + ex.Message);
            return "";
        }
    }

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        string pendingId = args.Value.GetProperty("pending_pairing_id").GetString()
            ?? throw new ArgumentException("Missing 'pending_pairing_id'");

        // The entry stays in the registry during the wait. It is only taken out by TakeAndRemove
        // in the finally block.
        var pending = PairingRegistry.Peek(pendingId)
            ?? throw new InvalidOperationException("No pending pairing for this ID — Phase 1 expired or never started");

        // Keep the transport alive with a PING frame every 150 ms while waiting for the
        // final pairing result. The loop is cancelled in the finally block before the
        // transport is disposed.
        using var kaCts = new CancellationTokenSource();
        var keepAlive = Task.Run(async () =>
        {
            var pingFrame = RawFrame.Build(0x01, Array.Empty<byte>());   // PING
            while (!kaCts.IsCancellationRequested)
            {
                try
                {
                    // The delay uses the token, so cancelling during the wait throws
                    // OperationCanceledException and ends the loop at once. Other ping errors are
                    // swallowed so that one failed write does not stop the keep-alives.
                    await Task.Delay(150, kaCts.Token);
                    if (pending.Transport.IsOpen)
                        await pending.Transport.SendFrameAsync(pingFrame, kaCts.Token);
                }
                catch (OperationCanceledException) { break; }
                catch { }
            }
        });

        try
        {
            // Skip PAIR_CONFIRM_ACK frames and keep reading until the final result
            // (PAIRING_COMPLETE or PAIRING_REJECTED), waiting up to 70 s per frame.
            byte[]? raw = null;
            byte msgType = 0;
            byte[] payload = Array.Empty<byte>();
            while (true)
            {
                // A null frame means 70 s passed with nothing received. That is reported as an
                // unsuccessful result rather than thrown.
                raw = await pending.Transport.ReceiveFrameAsync(TimeSpan.FromSeconds(70));
                if (raw is null)
                    return new { success = false, message = "timeout — no response from stick" };

                (msgType, payload) = RawFrame.Parse(raw);
                if (msgType != MsgPairConfirmAck) break;
                Logger.Log("PAIR_CONFIRM_ACK received — waiting for PAIRING_COMPLETE/REJECTED on same transport...");
            }

            if (msgType == MsgPairingRejected)
            {
                // An empty rejection payload becomes 0xFF, which ReasonByteToString reports as
                // "unknown (FF)".
                byte reason = payload.Length > 0 ? payload[0] : (byte)0xFF;
                Logger.Warn($"Pairing rejected: reason byte 0x{reason:X2}");
                return new
                { success = false, message = ReasonByteToString(reason) };
            }

            if (msgType != MsgPairingComplete)
                throw new InvalidOperationException($"Unexpected response msg_type 0x{msgType:X2} during phase 2");

            // The completion payload needs 21 bytes: pairing ID (16), generation (4, big-endian)
            // and slot index (1).
            if (payload.Length < 21)
                throw new InvalidOperationException($"PAIRING_COMPLETE too short: {payload.Length}");

            var pairingId  = payload.AsSpan(0,  16).ToArray();
            uint generation = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(16, 4));
            byte slotIndex = payload[20];

            string pairingIdHex = Convert.ToHexString(pairingId);
            // Only the first 8 hex characters (4 bytes) of the 32-character ID are logged.
            Logger.Log($"Pairing completed: id={pairingIdHex[..8]}... " +
                 $"slot={slotIndex} generation={generation}");

            // The chip serial is optional; if it cannot be read, dedupe falls back to slot_index.
            string chipSerialHex = await TryGetChipSerialAsync(pending.Transport);

            // The identity is loaded only after the stick has confirmed. The record list edited
            // and saved below is therefore the one on disk at this point.
            var store    = new IdentityStore();
            var identity = store.LoadOrCreate();
            var newDevice = new PairedDevice
            {
                PairingId       = pairingIdHex,
                DeviceIdPubkey  = Convert.ToHexString(pending.DeviceIdPubkey),
                StaticPairingPubkey = Convert.ToHexString(pending.StaticPairingPubkey),
                StickLabel      = pending.Label,
                CreatedAtUtc    = DateTime.UtcNow.ToString("o"),
                Generation      = (int)generation,
                SlotIndex       = slotIndex,
                ChipSerial      = chipSerialHex,
            };

            // Remove stale records of the same stick: same chip serial, or same slot when
            // either side has no chip serial.
            int removedStaleForSlot = identity.PairedDevices.RemoveAll(d =>
                (chipSerialHex.Length > 0 && d.ChipSerial == chipSerialHex) ||
                (d.SlotIndex == slotIndex &&
                 (string.IsNullOrEmpty(d.ChipSerial) || chipSerialHex.Length == 0)));

            // With a new serial "AB..", the predicate removes any record carrying "AB.." whatever
            // its slot. A record on the same slot with a different non-empty serial is kept. When
            // the new serial is empty, every record on that slot is removed.
            if (removedStaleForSlot > 0)
            {
                Logger.Log($"Removed {removedStaleForSlot} stale pairing record(s) for slot {slotIndex}" +
                    (chipSerialHex.Length > 0 ? $" / chip {chipSerialHex}" : "") +
                    " (wipe/re-pair or unpair+re-pair of the same stick)");
            }

            // The new device is added after the removal so the predicate cannot match it, and Save
            // writes the whole identity back.
            identity.PairedDevices.Add(newDevice);
            store.Save(identity);
            Logger.Log("PairedDevice persisted to identity.json");

            return new { success = true, pairing_id = pairingIdHex, slot_index = (int)slotIndex, generation = (int)generation };
        }
        finally
        {
            // Stop the keep-alive loop before the transport is closed.
            kaCts.Cancel();
            // Waits at most 2 s for the ping loop to finish. A timeout or any other exception is
            // ignored, so cleanup always goes on.
            try { await keepAlive.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch { /* tolerate */ }
            // The pending entry is removed on success and failure alike. A repeated call with the
            // same ID then fails at Peek.
            PairingRegistry.TakeAndRemove(pendingId);
            if (pending.Transport.IsOpen) await pending.Transport.DisposeAsync();
        }
    }

    /// <summary>
    /// Reason bytes 0x01 to 0x07 map to fixed codes. Any other byte yields "unknown (XX)" with two
    /// hex digits.
    /// </summary>
    private static string ReasonByteToString(byte reason) => reason switch
    {
        0x01 => "not_in_pairing_mode",
        0x02 => "no_free_slot",
        0x03 => "invalid_pubkey",
        0x04 => "user_denied",
        0x05 => "user_timeout",
        0x06 => "hardware_fail",
        0x07 => "already_paired",
        _    => $"unknown ({reason:X2})",
    };
}
