using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// identity_backup_load — fetches the identity.json that identity_backup_store kept on
/// the stick (RAW IDENTITY_LOAD_REQ 0x20, released only for the stick's PIN) and writes
/// it the way import_identity does: validated, the current file backed up, same answer.
///
///   REQ:  [pin len][pin UTF-8]
///   RESP (0x21): [status: 0 ok, 1 none stored, 2 wrong PIN][len u32 LE][identity.json bytes]
/// </summary>
public sealed class IdentityBackupLoadHandler : IOpHandler
{
    private const byte MsgReq  = 0x20;
    private const byte MsgResp = 0x21;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (!args.HasValue) throw new ArgumentException("Missing args");
        var portName = args.Value.GetProperty("port").GetString()
            ?? throw new ArgumentException("Missing 'port'");
        var pin = args.Value.GetProperty("pin").GetString()
            ?? throw new ArgumentException("Missing 'pin'");

        if (pin.Length == 0 || pin.Length > 32)
            throw new ArgumentException("PIN must be 1-32 characters");

        var pinBytes = Encoding.UTF8.GetBytes(pin);
        var payload = new byte[1 + pinBytes.Length];
        payload[0] = (byte)pinBytes.Length;
        Buffer.BlockCopy(pinBytes, 0, payload, 1, pinBytes.Length);

        byte[] p;
        try
        {
            p = await RawStickRequest.SendAsync(portName, MsgReq, payload, MsgResp, TimeSpan.FromSeconds(20));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pinBytes);
            CryptographicOperations.ZeroMemory(payload);
        }

        Logger.Log($"IDENTITY_LOAD: status=0x{p[0]:X2}");
        switch (p[0])
        {
            case 0x00: break;
            case 0x01: throw new InvalidOperationException("No identity backup stored on the stick");
            case 0x02: throw new InvalidOperationException("Wrong PIN — the stick did not release the identity backup");
            default:   throw new InvalidOperationException($"Identity load failed (firmware status 0x{p[0]:X2})");
        }

        if (p.Length < 5) throw new InvalidOperationException("IDENTITY_LOAD_RESP too short");
        int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(1, 4));
        if (len == 0 || p.Length < 5 + len)
            throw new InvalidOperationException($"IDENTITY_LOAD_RESP length {len} does not fit its payload");

        // The bytes are the identity file as stored, with the BOM that IdentityStore writes.
        string json = Encoding.UTF8.GetString(p, 5, len).TrimStart('\uFEFF');
        return await new IdentityImportHandler().HandleAsync(JsonSerializer.SerializeToElement(new { json }));
    }
}
