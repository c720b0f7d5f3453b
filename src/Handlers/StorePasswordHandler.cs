using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// STORE_PASSWORD: the plugin sends a ready-made domain + username + password
/// which we route untouched to the stick. Unlike GET_CREDENTIAL this handler
/// doesn't derive the domain from window titles — the plugin already knows
/// which site the user wants to save it for.
/// </summary>
public sealed class StorePasswordHandler : IOpHandler
{
    private const byte MsgStorePasswordReq = 0x12;
    private const byte MsgStorePasswordResp = 0x13;

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (args is null) throw new ArgumentException("Missing args");
        string comPort = args.Value.GetProperty("port").GetString() ?? throw new ArgumentException("Missing 'port'");
        string domain = args.Value.GetProperty("domain").GetString() ?? throw new ArgumentException("Missing 'domain'");
        string username = "";
        if (args.Value.TryGetProperty("username", out var userEl) && userEl.ValueKind == JsonValueKind.String)
            username = userEl.GetString() ?? "";
        string password = args.Value.GetProperty("password").GetString() ?? throw new ArgumentException("Missing 'password'");
        bool e2e = args.Value.TryGetProperty("e2e", out var e2eEl) && e2eEl.ValueKind == JsonValueKind.True;

        InputValidation.ValidatePortName(comPort);
        InputValidation.ValidateDomain(domain);
        InputValidation.ValidateUsername(username);
        // When e2e, the password already arrived encrypted — its base64 text
        // will never equal plaintext, so plaintext rules do not apply.
        if (!e2e) InputValidation.ValidatePassword(password);

        var identity = new IdentityStore().LoadOrCreate();
        if (identity.PairedDevices.Count == 0) throw new InvalidOperationException("No paired devices");
        var paired = identity.PairedDevices.OrderByDescending(d => d.CreatedAtUtc).First();

        var session = await StickSessionPool.AcquireAsync(comPort, identity, paired);

        // StorePasswordReq payload:
        //   [0]        e2e(0|1) — when 1 the password bytes below are the decoded base64 blob
        //   [1-2]      domainLen (BE)   [3..]  domain bytes
        //   [next 2]   usernameLen (BE) [...]  username bytes
        //   [next 2]   passwordLen (BE) [...]  password bytes
        var domainBytes = Encoding.UTF8.GetBytes(domain);
        var userBytes = Encoding.UTF8.GetBytes(username);
        var pBytes = e2e ? Convert.FromBase64String(password) : Encoding.UTF8.GetBytes(password);
        var payload = new byte[1 + 2 + domainBytes.Length + 2 + userBytes.Length + 2 + pBytes.Length];
        int offset = 0;
        payload[offset++] = e2e ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(offset, 2), (ushort)domainBytes.Length); offset += 2;
        Buffer.BlockCopy(domainBytes, 0, payload, offset, domainBytes.Length); offset += domainBytes.Length;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(offset, 2), (ushort)userBytes.Length); offset += 2;
        Buffer.BlockCopy(userBytes, 0, payload, offset, userBytes.Length); offset += userBytes.Length;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(offset, 2), (ushort)pBytes.Length); offset += 2;
        Buffer.BlockCopy(pBytes, 0, payload, offset, pBytes.Length);

        EncryptedResponse resp;
        try
        {
            // 35s: leaves room for the user to confirm on the stick
            resp = await session.SendRequestAsync(
                MsgStorePasswordReq,
                payload,
                TimeSpan.FromSeconds(35),
                CancellationToken.None);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pBytes);
            CryptographicOperations.ZeroMemory(payload);
        }

        if (resp.MsgType != MsgStorePasswordResp)
            throw new InvalidOperationException($"Unexpected response type 0x{resp.MsgType:X2}");
        if (resp.Payload.Length < 1) throw new InvalidOperationException("Empty response");

        var status = resp.Payload[0];
        var statusStr = StatusToString(status);
        Logger.Log($"STORE_PASSWORD → {statusStr}");

        return new { status = statusStr, ok = status == 0x00 };
    }

    private static string StatusToString(byte status) => status switch
    {
        0x00 => "OK",
        0x02 => "DENIED",
        0x03 => "TIMEOUT",
        0x04 => "ERROR",
        0x06 => "FULL",
        0x07 => "TIER_LIMIT",
        _ => $"ERROR({status:X2})",
    };
}
