/*
 * Tests the stick link at unit level and over a loopback: the SAS text encoding, raw frame checks
 * on direction and length, P-256 signature checks, and a serial transport whose receive times out
 * to null without losing the frame that follows.
 */
using System.Security.Cryptography;
using SolraNo.NativeHost.Crypto;
using SolraNo.NativeHost.Stick;
using Xunit;

namespace SolraNo.NativeHost.Tests;

public class LinkTests
{
    [Fact]
    public void Sas_is_the_first_40_bits_in_Crockford_Base32()
    {
        // The five bytes 00 44 32 14 C7 split into 5-bit groups give 0 to 7, and the sixth byte is
        // not used. In the second case the groups 18 to 25 come out as JKMNPQRS because the
        // alphabet leaves out I, L and O.
        Assert.Equal("01234567", CrockfordBase32.EncodeSas([0x00, 0x44, 0x32, 0x14, 0xC7, 0xFF]));
        Assert.Equal("JKMNPQRS", CrockfordBase32.EncodeSas([0x94, 0xE9, 0x5B, 0x5F, 0x19]));
    }

    [Fact]
    public void Raw_frames_from_the_host_side_or_with_a_wrong_length_are_refused()
    {
        var frame = RawFrame.Build(0xFE, [1, 2, 3]);
        Assert.Contains("direction", Assert.Throws<InvalidDataException>(() => RawFrame.Parse(frame)).Message);

        // With byte 5 set to 0x55 the same frame parses, so the direction check reads that byte.
        frame[5] = 0x55;
        var (msgType, payload) = RawFrame.Parse(frame);
        Assert.Equal(0xFE, msgType);
        Assert.Equal([1, 2, 3], payload);
        // Dropping the last byte makes the length check fail.
        Assert.Contains("length", Assert.Throws<InvalidDataException>(() => RawFrame.Parse(frame[..^1])).Message);
    }

    [Fact]
    public void Stick_signatures_verify_only_for_the_signed_message()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var q = key.ExportParameters(false).Q;
        byte[] message = [1, 2, 3, 4];
        var signature = key.SignData(message, HashAlgorithmName.SHA256);

        Assert.True(P256.VerifySignature([.. q.X!, .. q.Y!], message, signature));
        message[0] ^= 1;
        Assert.False(P256.VerifySignature([.. q.X!, .. q.Y!], message, signature));
    }

    [Fact]
    public async Task A_silent_stick_times_out_to_null_and_the_link_still_reads_the_next_frame()
    {
        await Stick.StartNewAsync();
        await using var transport = new SerialTransport(Stick.Port);
        await transport.SendFrameAsync(RawFrame.Build(0x01, [])); // PING: never answered
        Assert.Null(await transport.ReceiveFrameAsync(TimeSpan.FromMilliseconds(300)));

        await transport.SendFrameAsync(RawFrame.Build(0xFD, []));
        // The frame sent after the silent one is still answered, with type 0xFE and 14 payload
        // bytes, so the timeout left the transport usable.
        var (msgType, payload) = RawFrame.Parse((await transport.ReceiveFrameAsync(TimeSpan.FromSeconds(5)))!);
        Assert.Equal(0xFE, msgType);
        Assert.Equal(14, payload.Length);
    }
}
