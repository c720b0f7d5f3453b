/*
 * Builds and checks unencrypted stick frames. Build writes the magic, version, host-to-stick
 * direction, message type and payload length into the 36-byte header and leaves every other byte
 * zero, including the 16-byte tag. Parse accepts only stick-to-host frames whose total length
 * matches the header's payload length exactly. The line CRC is added and stripped by
 * SerialTransport.
 */
using System.Buffers.Binary;

namespace SolraNo.NativeHost.Stick;

/// <summary>
/// Unencrypted stick frame, used before a session exists (pairing, provisioning,
/// device info, ...). Same 36-byte header as <see cref="Session.SecureVaultSession"/>
/// with sequence and nonce zero, the payload in clear and an all-zero tag.
/// </summary>
public static class RawFrame
{
    private const int HeaderLen = 36;
    private const int TagLen = 16;
    private const byte ProtoVersion = 0x01;
    private const byte DirHostToStick = 0xAA;
    private const byte DirStickToHost = 0x55;

    public static byte[] Build(byte msgType, byte[] payload)
    {
        if (payload.Length > ushort.MaxValue)
            throw new ArgumentException($"Payload too large: {payload.Length}");
        // A 3-byte payload gives a frame of 36 + 3 + 16 = 55 bytes.
        var frame = new byte[HeaderLen + payload.Length + TagLen];
        "SVRH"u8.CopyTo(frame);
        frame[4] = ProtoVersion;
        frame[5] = DirHostToStick;
        frame[6] = msgType;
        // A big-endian length at bytes 20-21; SerialTransport reads the same two bytes to find
        // where a frame ends.
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(20, 2), (ushort)payload.Length);
        payload.CopyTo(frame, HeaderLen);
        return frame;
    }

    public static (byte msgType, byte[] payload) Parse(byte[] frame)
    {
        if (frame.Length < HeaderLen + TagLen || !frame.AsSpan(0, 4).SequenceEqual("SVRH"u8))
            throw new InvalidDataException("Bad raw frame: no SVRH header");
        if (frame[4] != ProtoVersion)
            throw new InvalidDataException($"Unknown proto version: {frame[4]}");
        if (frame[5] != DirStickToHost)
            throw new InvalidDataException($"Wrong direction: 0x{frame[5]:X2}");
        int len = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(20, 2));
        if (frame.Length != HeaderLen + len + TagLen)
            throw new InvalidDataException($"Raw frame length mismatch: header says {len}, total {frame.Length}");
        // The payload is copied out. The tag and the other header bytes are not checked.
        return (frame[6], frame.AsSpan(HeaderLen, len).ToArray());
    }
}
