/*
 * Runs the host side of the native messaging stream. A single loop reads length-prefixed JSON
 * frames from standard input and hands each one to a MessageRouter on the thread pool; each
 * response goes back to standard output as a frame of the same shape. Dispatches can overlap and
 * finish in any order, so responses may leave in a different order than their requests, and the
 * extension matches them by requestId. The dispatch tasks share only _writeLock, which keeps each
 * frame's prefix and body together. End of input or any read failure stops the loop.
 */
using System.Text;
using System.Text.Json;

namespace SolraNo.NativeHost.NativeMessaging;

/// <summary>
/// Chrome / Firefox native messaging frame format:
///   [4 bytes little-endian length][length bytes UTF-8 JSON]
/// Max incoming 64 MB, max outgoing 1 MB (Chrome's limit).
/// </summary>
public sealed class NativeMessagingProtocol
{
    private const int MaxIncomingSize = 64 * 1024 * 1024;
    private const int MaxOutgoingSize = 1 * 1024 * 1024;

    private readonly Stream _stdin;
    private readonly Stream _stdout;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    private static readonly JsonSerializerOptions s_jsonOpts = new()
    {
        PropertyNamingPolicy   = JsonNamingPolicy.CamelCase,
        WriteIndented          = false,
    };

    public NativeMessagingProtocol()
    {
        _stdin  = Console.OpenStandardInput();
        _stdout = Console.OpenStandardOutput();
    }

    /// <summary>Main loop: read messages, dispatch, respond. Exits when stdin closes.</summary>
    public async Task RunAsync(MessageRouter router, CancellationToken ct)
    {
        Util.Logger.Log("Native Messaging Protocol loop starting");

        while (!ct.IsCancellationRequested)
        {
            JsonElement? incoming;
            try
            {
                // Any exception from reading ends the loop, including malformed JSON, an oversize
                // length or a truncated frame. The stream is not resynchronized after a bad frame.
                incoming = await ReadMessageAsync(ct);
            }
            catch (EndOfStreamException)
            {
                Util.Logger.Log("stdin closed — extension disconnected");
                break;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Util.Logger.Error($"Read failed: {ex.Message}");
                break;
            }

            if (incoming is null) break; // clean end-of-stream

            // Dispatch on the thread pool so the read loop can go on reading
            // further messages while an op is running.
            var msg = incoming.Value;
            // The task is not awaited, so RunAsync can return while dispatches are still running.
            // Once cancellation is requested, tasks that have not yet started are skipped.
            _ = Task.Run(async () =>
            {
                try
                {
                    var response = await router.DispatchAsync(msg, ct);
                    if (response is not null)
                        await WriteMessageAsync(response, ct);
                }
                catch (Exception ex)
                {
                    // DispatchAsync already turns handler errors into error responses, so this
                    // path mostly sees failures from WriteMessageAsync, such as an oversize
                    // response. A short error object is then tried so that requestId still gets a
                    // reply.
                    Util.Logger.Error($"Dispatch failed: {ex}");
                    try
                    {
                        var err = new { status = "error", error = ex.Message, requestId = TryGetRequestId(msg) };
                        await WriteMessageAsync(err, ct);
                    }
                    catch { /* best-effort */ }
                }
            }, ct);
        }

        Util.Logger.Log("Native Messaging Protocol loop ended");
    }

    private static string? TryGetRequestId(JsonElement msg)
    {
        if (msg.ValueKind == JsonValueKind.Object &&
            msg.TryGetProperty("requestId", out var rid) &&
            rid.ValueKind == JsonValueKind.String)
            return rid.GetString();
        return null;
    }

    private async Task<JsonElement?> ReadMessageAsync(CancellationToken ct)
    {
        var lenBuf = new byte[4];
        int lenRead = await ReadExactAsync(_stdin, lenBuf, 0, 4, ct);
        // ReadExactAsync returns 0 only when the stream ends before the first byte of a new frame,
        // which is the normal disconnect. One to three bytes means the stream broke inside the
        // prefix.
        if (lenRead == 0) return null; // clean EOF
        if (lenRead != 4) throw new EndOfStreamException("Short read on length prefix");

        uint length = BitConverter.ToUInt32(lenBuf, 0);
        // An empty frame becomes an empty object rather than an error; the router then answers it
        // with its missing-op error. Clone yields an element that outlives the disposed document.
        if (length == 0)
        {
            using var emptyDoc = JsonDocument.Parse("{}");
            return emptyDoc.RootElement.Clone();
        }
        // The cap is checked before allocating, so a bad prefix cannot make the code allocate up
        // to 4 GB. At 64 MB, the int cast below cannot overflow.
        if (length > MaxIncomingSize)
            throw new InvalidDataException($"Incoming message too large: {length} > {MaxIncomingSize}");

        var payload = new byte[length];
        int payloadRead = await ReadExactAsync(_stdin, payload, 0, (int)length, ct);
        if (payloadRead != length) throw new EndOfStreamException("Short read on payload");

        try
        {
            using var doc = JsonDocument.Parse(payload);
            var clone = doc.RootElement.Clone();
            Util.Logger.Debug($"RX: {Util.LogRedactor.Redact(clone.GetRawText())}");
            return clone;
        }
        catch (JsonException ex)
        {
            Util.Logger.Error($"Bad JSON received: {ex.Message}");
            throw;
        }
    }

    private async Task WriteMessageAsync(object response, CancellationToken ct)
    {
        var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(response, s_jsonOpts);
        if (jsonBytes.Length > MaxOutgoingSize)
            throw new InvalidOperationException(
                $"Outgoing message too large: {jsonBytes.Length} > {MaxOutgoingSize}");

        // The prefix counts UTF-8 bytes, not characters. For example, a 300-byte body gives prefix
        // bytes 2C 01 00 00 on a little-endian host.
        var lenBuf = BitConverter.GetBytes((uint)jsonBytes.Length);

        // Only the two writes and the flush are locked. Serialization happens before the lock, so
        // concurrent responses never wait on each other's JSON work.
        await _writeLock.WaitAsync(ct);
        try
        {
            await _stdout.WriteAsync(lenBuf.AsMemory(0, 4), ct);
            await _stdout.WriteAsync(jsonBytes.AsMemory(0, jsonBytes.Length), ct);
            await _stdout.FlushAsync(ct);

            Util.Logger.Debug($"TX: {Util.LogRedactor.Redact(Encoding.UTF8.GetString(jsonBytes))}");
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private static async Task<int> ReadExactAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
    {
        int total = 0;
        while (total < count)
        {
            // ReadAsync may return fewer bytes than requested, so the loop keeps reading until
            // count is reached or the stream reports its end.
            int n = await stream.ReadAsync(buffer.AsMemory(offset + total, count - total), ct);
            if (n == 0) return total; // EOF before full read
            total += n;
        }
        return total;
    }
}
