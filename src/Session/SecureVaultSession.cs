using System.Buffers.Binary;
using System.Security.Cryptography;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Session;

/// <summary>
/// Holds the AES-256-GCM session cipher for one USB-CDC link to the stick.
///
/// Wire frame layout:
///   offset  0..4    MAGIC "SVRH"
///   offset  4       protocol version (0x01)
///   offset  5       direction (0xAA ext->stick, 0x55 stick->ext)
///   offset  6       message type
///   offset  7       reserved (0x00)
///   offset 12..20   sequence (u64 BE, monotonic, replay protection)
///   offset 20..22   payload_len (u16 BE)
///   offset 24..36   nonce (12 bytes, random per message)
///   offset 36..N    ciphertext (payload_len bytes)
///   offset N..N+16  AEAD tag (16 bytes)
///
/// AAD = the whole 36-byte header — authenticated but transmitted in clear.
///
/// Threading: requests are serialized via a per-instance semaphore. Any
/// exception escaping SendRequestAsync marks the session Faulted, so the
/// owner discards it rather than letting the sequence counters desync.
/// </summary>
public sealed class SecureVaultSession : IAsyncDisposable
{
    public const int HeaderLen = 36;
    public const int NonceLen = 12;
    public const int TagLen = 16;
    public const int MaxPayload = 4096;

    private const byte DirExtToStick = 0xAA;
    private const byte DirStickToExt = 0x55;
    private const byte ProtoVersion = 0x01;
    private const byte MsgError = 0x7F;

    /// <summary>
    /// Serializes each request/response exchange and the closing frame.
    /// </summary>
    private readonly SemaphoreSlim _opLock = new(1, 1);
    private readonly SerialTransport _transport;
    private readonly byte[] _sessionKey;
    private readonly byte[] _pairingId;
    private AesGcm? _aes;
    private ulong _seqOut = 1;
    // Sequence number of the last accepted inbound frame; each new one must be
    // strictly greater.
    private ulong _seqInLastAccepted;

    private int _disposed;

    public bool Faulted { get; private set; }

    /// <summary>
    /// Frame magic bytes ("SVRH").
    /// </summary>
    private static readonly byte[] Magic = "SVRH"u8.ToArray();

    public SecureVaultSession(
        SerialTransport transport,
        byte[] sessionKey,
        byte[] pairingId)
    {
        if (sessionKey == null || sessionKey.Length != 32)
            throw new ArgumentException("Session key must be 32 bytes", nameof(sessionKey));
        if (pairingId == null || pairingId.Length != TagLen)
            throw new ArgumentException("Pairing ID must be 16 bytes", nameof(pairingId));

        _transport = transport;
        _sessionKey = sessionKey;
        _pairingId = pairingId;
    }

    /// <summary>
    /// Lazily creates the AES-256-GCM cipher for the session key.
    /// </summary>
    private AesGcm GetAes()
    {
        _aes ??= new AesGcm(_sessionKey, TagLen);
        return _aes;
    }

    /// <summary>
    /// Send a request and read the encrypted response.
    /// Waits until the stick replies or the timeout expires.
    /// Throws CryptographicException on bad magic/tag/replay.
    /// </summary>
    public async Task<EncryptedResponse> SendRequestAsync(
        byte msgType,
        ReadOnlyMemory<byte> payload,
        TimeSpan responseTimeout,
        CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);

        if (payload.Length > MaxPayload)
            throw new ArgumentException($"Payload too large: {payload.Length} > {MaxPayload}");

        await _opLock.WaitAsync(ct);
        try
        {
            var frame = BuildEncryptedFrame(msgType, payload.Span);
            await _transport.SendFrameAsync(frame, ct);
            Logger.Debug($"TX encrypted: type=0x{msgType:X2} seq={_seqOut - 1} payload={payload.Length}B");

            var resp = await _transport.ReceiveFrameAsync(responseTimeout, ct);
            if (resp == null)
                throw new TimeoutException($"No response within {responseTimeout.TotalSeconds:F1}s");

            return DecryptFrame(resp);
        }
        catch
        {
            Faulted = true;
            throw;
        }
        finally
        {
            _opLock.Release();
        }
    }

    private byte[] BuildEncryptedFrame(byte msgType, ReadOnlySpan<byte> payload)
    {
        var seq = _seqOut++;

        byte[] frame = new byte[HeaderLen + payload.Length + TagLen];
        var span = frame.AsSpan();
        Magic.CopyTo(frame, 0);
        frame[4] = ProtoVersion;
        frame[5] = DirExtToStick;
        frame[6] = msgType;
        frame[7] = 0x00;

        BinaryPrimitives.WriteUInt64BigEndian(span.Slice(12, 8), seq);
        BinaryPrimitives.WriteUInt16BigEndian(span.Slice(20, 2), (ushort)payload.Length);
        RandomNumberGenerator.Fill(span.Slice(24, NonceLen));

        var aad = span.Slice(0, HeaderLen);
        var nonce = span.Slice(24, NonceLen);
        var ct = span.Slice(HeaderLen, payload.Length);
        var tag = span.Slice(HeaderLen + payload.Length, TagLen);

        GetAes().Encrypt(nonce, payload, ct, tag, aad);
        return frame;
    }

    private EncryptedResponse DecryptFrame(byte[] frame)
    {
        if (frame.Length < HeaderLen + TagLen)
            throw new CryptographicException("Frame too short");

        var span = frame.AsSpan();
        var hdr = span.Slice(0, HeaderLen);

        if (hdr[0] != Magic[0] || hdr[1] != Magic[1] || hdr[2] != Magic[2] || hdr[3] != Magic[3])
            throw new CryptographicException("Bad frame magic");

        if (hdr[4] != ProtoVersion)
            throw new CryptographicException($"Unknown proto version: {hdr[4]}");

        if (hdr[5] != DirStickToExt)
            throw new CryptographicException($"Wrong direction: 0x{hdr[5]:X2}");

        var msgType = hdr[6];
        var seq = BinaryPrimitives.ReadUInt64BigEndian(hdr.Slice(12, 8));
        var payloadLen = BinaryPrimitives.ReadUInt16BigEndian(hdr.Slice(20, 2));

        var expectedTotal = HeaderLen + payloadLen + TagLen;
        if (frame.Length != expectedTotal)
            throw new CryptographicException($"Frame length mismatch: header says {payloadLen} payload, " +
                                             $"total {frame.Length} (expected {expectedTotal})");

        // MSG_ERROR with an ALL-ZERO tag is an unauthenticated rejection,
        // sent when the stick has no session key to encrypt with. Its first
        // payload byte is the status code.
        if (msgType == MsgError && payloadLen >= 1)
        {
            var errorTag = span.Slice(HeaderLen + payloadLen, TagLen);
            bool allZero = true;
            foreach (var b in errorTag) { if (b != 0) { allZero = false; break; } }
            if (allZero)
            {
                var status = frame[HeaderLen];
                string reason = status switch
                {
                    0x10 => "stick busy (session lock timeout — another operation is in progress)",
                    0x11 => "no active session (stick expected a fresh SESSION_INIT first)",
                    var s => $"rejected: status 0x{s:X2}"
                };
                throw new InvalidOperationException($"Request rejected: {reason}");
            }
        }

        if (seq <= _seqInLastAccepted)
            throw new CryptographicException($"Sequence replay: got {seq}, last accepted {_seqInLastAccepted}");

        if (payloadLen > MaxPayload)
            throw new CryptographicException($"Payload too large: {payloadLen}");

        var nonce = hdr.Slice(24, NonceLen);
        var aad = span.Slice(0, HeaderLen);
        var ct = span.Slice(HeaderLen, payloadLen);
        var tag = span.Slice(HeaderLen + payloadLen, TagLen);

        var plaintext = new byte[payloadLen];
        try
        {
            GetAes().Decrypt(nonce, ct, tag, plaintext, aad);
        }
        catch (CryptographicException ex)
        {
            CryptographicOperations.ZeroMemory(plaintext);
            throw new CryptographicException($"AEAD decryption failed (tag mismatch): {ex.Message}", ex);
        }

        _seqInLastAccepted = seq;
        Logger.Debug($"RX encrypted: type=0x{msgType:X2} seq={seq} payload={payloadLen}B");
        return new EncryptedResponse(msgType, plaintext);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        try
        {
            // Best-effort graceful close (SESSION_CLOSE, value 0x80), only if
            // the cipher was ever used. Failures are logged and ignored.
            if (_aes != null)
            {
                const byte MsgSessionClose = 0x80;
                await _opLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    var frame = BuildEncryptedFrame(MsgSessionClose, ReadOnlySpan<byte>.Empty);
                    await _transport.SendFrameAsync(frame, CancellationToken.None);
                    Logger.Log("SESSION_CLOSE sent");
                }
                finally { _opLock.Release(); }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"SESSION_CLOSE send failed (ignoring): {ex.Message}");
        }

        _aes?.Dispose();
        _aes = null;
        CryptographicOperations.ZeroMemory(_sessionKey);
        CryptographicOperations.ZeroMemory(_pairingId);
        _opLock.Dispose();
    }
}

/// <param name="MsgType">Message type from the response header.</param>
/// <param name="Payload">Decrypted response payload.</param>
public sealed record EncryptedResponse(byte MsgType, byte[] Payload);
