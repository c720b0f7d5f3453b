// Stand-in for the GALDETRO-Vault stick: the link layer (SVRH frames, each followed by a
// CRC-16/CCITT-FALSE) and small payload readers and writers. Not part of the host.
using System.Buffers.Binary;
using System.Text;

namespace SolraNo.StickStandIn;

/// <summary>
/// Finds the host's frames in the byte stream and sends the stick's frames. A frame is a 36-byte
/// header, the payload and a 16-byte tag; on the line a big-endian CRC of the frame follows it.
/// </summary>
internal sealed class Link(Pty pty, int breakCrcEvery)
{
    public const int HeaderLen = 36;
    public const int TagLen = 16;
    private const int MaxPayload = 8192;

    private byte[] _buf = new byte[16384];
    private int _len;
    private long _sent;

    public static ushort Crc16(ReadOnlySpan<byte> data)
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

    /// <summary>Forgets a partial frame (the host closed the port).</summary>
    public void Reset() => _len = 0;

    /// <summary>Adds received bytes and returns the whole frames (without CRC) found so far.</summary>
    public List<byte[]> Feed(byte[] data, int n)
    {
        if (_len + n > _buf.Length) Array.Resize(ref _buf, (_len + n) * 2);
        Buffer.BlockCopy(data, 0, _buf, _len, n);
        _len += n;

        var frames = new List<byte[]>();
        while (true)
        {
            // Without a magic, keep what may be its start.
            int at = _buf.AsSpan(0, _len).IndexOf("SVRH"u8);
            int skip = at < 0 ? Math.Max(0, _len - 3) : at;
            if (skip > 0)
            {
                Say.Log($"skipped {skip} bytes outside a frame");
                Drop(skip);
            }
            if (at < 0 || _len < HeaderLen) break;

            int payloadLen = BinaryPrimitives.ReadUInt16BigEndian(_buf.AsSpan(20));
            if (payloadLen > MaxPayload)
            {
                Say.Log($"frame header claims {payloadLen} payload bytes: hunting on");
                Drop(1);
                continue;
            }
            int total = HeaderLen + payloadLen + TagLen + 2;
            if (_len < total) break;

            var frame = _buf.AsSpan(0, total - 2).ToArray();
            ushort crc = BinaryPrimitives.ReadUInt16BigEndian(_buf.AsSpan(total - 2));
            Drop(total);

            if (crc != Crc16(frame))
                Say.Log($"bad CRC on a frame of type 0x{frame[6]:X2}: ignored");
            else if (frame[4] != 0x01 || frame[5] != 0xAA ||
                     frame.AsSpan(7, 5).IndexOfAnyExcept((byte)0) >= 0 ||
                     frame.AsSpan(22, 2).IndexOfAnyExcept((byte)0) >= 0)
                Say.Log($"bad header (version 0x{frame[4]:X2}, direction 0x{frame[5]:X2} or reserved bytes " +
                        $"not zero) on a frame of type 0x{frame[6]:X2}: ignored");
            else
                frames.Add(frame);
        }
        return frames;
    }

    private void Drop(int count)
    {
        Buffer.BlockCopy(_buf, count, _buf, 0, _len - count);
        _len -= count;
    }

    /// <summary>A stick-to-host frame with its header filled in and a zero nonce and tag.</summary>
    public static byte[] NewFrame(byte type, ulong seq, int payloadLen)
    {
        var f = new byte[HeaderLen + payloadLen + TagLen];
        "SVRH"u8.CopyTo(f);
        f[4] = 0x01;
        f[5] = 0x55;
        f[6] = type;
        BinaryPrimitives.WriteUInt64BigEndian(f.AsSpan(12), seq);
        BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(20), (ushort)payloadLen);
        return f;
    }

    public void SendRaw(byte type, byte[] payload)
    {
        var f = NewFrame(type, 0, payload.Length);
        payload.CopyTo(f, HeaderLen);
        Send(f);
    }

    public void Send(byte[] frame)
    {
        ushort crc = Crc16(frame);
        if (breakCrcEvery > 0 && ++_sent % breakCrcEvery == 0)
        {
            crc ^= 0xA55A;
            Say.Log($"frame {_sent} (type 0x{frame[6]:X2}) goes out with a wrong CRC");
        }
        var line = new byte[frame.Length + 2];
        frame.CopyTo(line, 0);
        BinaryPrimitives.WriteUInt16BigEndian(line.AsSpan(frame.Length), crc);
        if (!pty.Write(line)) Say.Log($"could not send a frame of type 0x{frame[6]:X2} (port closed?)");
    }
}

/// <summary>Reads a request payload; running short throws InvalidDataException.</summary>
internal sealed class Reader(byte[] data)
{
    private int _pos;

    public byte[] Bytes(int n)
    {
        if (n < 0 || n > data.Length - _pos) throw new InvalidDataException("payload too short");
        var b = data[_pos..(_pos + n)];
        _pos += n;
        return b;
    }

    public int U8() => Bytes(1)[0];
    public int U16() => BinaryPrimitives.ReadUInt16BigEndian(Bytes(2));
    public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(Bytes(4));
    public uint U32Le() => BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4));
    public ulong U64() => BinaryPrimitives.ReadUInt64BigEndian(Bytes(8));
    public byte[] Rest() => Bytes(data.Length - _pos);
    public string Str8() => Encoding.UTF8.GetString(Bytes(U8()));
    public string Str16() => Encoding.UTF8.GetString(Bytes(U16()));
}

/// <summary>Builds an answer payload.</summary>
internal sealed class Writer
{
    private readonly List<byte> _b = [];

    public int Length => _b.Count;

    public Writer U8(int v)
    {
        _b.Add((byte)v);
        return this;
    }

    public Writer U16(int v) => U8(v >> 8).U8(v);
    public Writer U16Le(int v) => U8(v).U8(v >> 8);
    public Writer U32(long v) => U16((int)(v >> 16)).U16((int)v);
    public Writer U32Le(long v) => U16Le((int)v).U16Le((int)(v >> 16));

    /// <summary>[len u16][bytes].</summary>
    public Writer Blob16(byte[] b) => U16(b.Length).Bytes(b);

    public Writer Bytes(byte[] b)
    {
        _b.AddRange(b);
        return this;
    }

    /// <summary>[len u8][UTF-8], cut at 255 bytes.</summary>
    public Writer Str8(string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        if (b.Length > 255) b = b[..255];
        return U8(b.Length).Bytes(b);
    }

    public byte[] ToArray() => [.. _b];
}
