using System.Buffers.Binary;
using System.IO.Ports;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Stick;

/// <summary>
/// The serial link to the stick. On the line every frame is followed by a
/// CRC-16/CCITT-FALSE of the frame (2 bytes, big-endian); a receiver finds a frame by
/// its magic "SVRH", reads the 36-byte header, then payload_len + 16 + 2 bytes.
/// Sends are serialized, so two tasks may send on one transport at once; one reader
/// at a time.
/// </summary>
public sealed class SerialTransport : IAsyncDisposable
{
    private const int HeaderLen = 36;
    private const int TagLen = 16;
    private const int CrcLen = 2;

    private readonly SerialPort _port;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly List<byte> _rx = new();

    public SerialTransport(string portName)
    {
        // DTR and RTS keep SerialPort's defaults.
        _port = new SerialPort(portName, 115200);
        _port.Open();
        Logger.Debug($"SerialTransport: opened {portName}");
    }

    public bool IsOpen => _port.IsOpen;

    public async Task SendFrameAsync(byte[] frame, CancellationToken ct = default)
    {
        var wire = new byte[frame.Length + CrcLen];
        frame.CopyTo(wire, 0);
        BinaryPrimitives.WriteUInt16BigEndian(wire.AsSpan(frame.Length), Crc16(frame));
        await _writeLock.WaitAsync(ct);
        try
        {
            await _port.BaseStream.WriteAsync(wire, ct);
            await _port.BaseStream.FlushAsync(ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Returns the next whole frame without its CRC, or null when none came within
    /// <paramref name="timeout"/>. A frame whose CRC does not match throws.
    /// </summary>
    public async Task<byte[]?> ReceiveFrameAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        var buf = new byte[4096];
        while (true)
        {
            var frame = TryTakeFrame();
            if (frame is not null) return frame;
            int n;
            try
            {
                n = await _port.BaseStream.ReadAsync(buf, cts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return null;
            }
            if (n == 0) throw new EndOfStreamException("Serial port closed");
            _rx.AddRange(buf.AsSpan(0, n));
        }
    }

    private byte[]? TryTakeFrame()
    {
        // Drop everything before the next magic (keeping a possible partial one at the end).
        int start = 0;
        while (start + 4 <= _rx.Count &&
               !(_rx[start] == 'S' && _rx[start + 1] == 'V' && _rx[start + 2] == 'R' && _rx[start + 3] == 'H'))
            start++;
        _rx.RemoveRange(0, start);
        if (_rx.Count < HeaderLen) return null;

        int frameLen = HeaderLen + ((_rx[20] << 8) | _rx[21]) + TagLen;
        if (_rx.Count < frameLen + CrcLen) return null;

        var frame = _rx.GetRange(0, frameLen).ToArray();
        ushort got = (ushort)((_rx[frameLen] << 8) | _rx[frameLen + 1]);
        _rx.RemoveRange(0, frameLen + CrcLen);
        ushort want = Crc16(frame);
        if (got != want)
            throw new InvalidDataException($"Frame CRC mismatch: got 0x{got:X4}, computed 0x{want:X4}");
        return frame;
    }

    /// <summary>CRC-16/CCITT-FALSE: poly 0x1021, init 0xFFFF, no reflection.</summary>
    private static ushort Crc16(byte[] data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    public ValueTask DisposeAsync()
    {
        try { _port.Close(); } catch { }
        _port.Dispose();
        return ValueTask.CompletedTask;
    }
}
