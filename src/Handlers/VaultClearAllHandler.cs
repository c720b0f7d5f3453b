using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// VAULT_CLEAR_ALL: delete every stored credential on the stick.
/// The plugin requires a user Yes/No confirmation before invoking this.
/// </summary>
public sealed class VaultClearAllHandler : IOpHandler
{
    private const byte MsgVaultClearReq = 0x26;
    private const byte MsgVaultClearResp = 0x27;

    public async Task<object?> HandleAsync(System.Text.Json.JsonElement? args)
    {
        if (args is null) throw new ArgumentException("Missing args");
        string comPort = args.Value.GetProperty("port").GetString() ?? throw new ArgumentException("Missing 'port'");
        InputValidation.ValidatePortName(comPort);

        var identity = new IdentityStore().LoadOrCreate();
        if (identity.PairedDevices.Count == 0) throw new InvalidOperationException("No paired devices");
        var paired = identity.PairedDevices.OrderByDescending(d => d.CreatedAtUtc).First();

        var session = await StickSessionPool.AcquireAsync(comPort, identity, paired);

        // Empty payload — the request is a trigger; confirmation is UX-only in the plugin.
        // 120s: the stick may first wait for the user to confirm on the stick, then wipes.
        var resp = await session.SendRequestAsync(
            MsgVaultClearReq,
            ReadOnlyMemory<byte>.Empty,
            TimeSpan.FromSeconds(120),
            CancellationToken.None);

        if (resp.MsgType != MsgVaultClearResp)
            throw new InvalidOperationException($"Unexpected response 0x{resp.MsgType:X2}");
        if (resp.Payload.Length < 1) throw new InvalidOperationException("Empty VAULT_CLEAR_RESP");

        byte status = resp.Payload[0];
        string statusStr = status switch
        {
            0x00 => "OK",
            0x02 => "DENIED",
            _    => "ERROR",
        };
        Logger.Log($"VAULT_CLEAR_ALL → {statusStr}");
        return new { ok = status == 0x00, status = statusStr };
    }
}
