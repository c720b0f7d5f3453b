using System.Text.Json;
using SolraNo.NativeHost.Handlers;

namespace SolraNo.NativeHost.NativeMessaging;

/// <summary>
/// Dispatches native messaging requests to the appropriate handler.
/// Each request looks like:
///   { "requestId": "abc123", "op": "ping", "args": { ... } }
/// A success response carries status "ok", the handler's data and the requestId;
/// an error response carries status "error", the error message and the requestId.
/// </summary>
public sealed class MessageRouter
{
    private readonly Dictionary<string, IOpHandler> _handlers;

    // Stick-timeout: if a stick op cannot get the lock within this time,
    // a timeout error is returned to the extension.
    private const int StickOpLockTimeoutMs = 220_000; // 220 s

    public MessageRouter()
    {
        _handlers = new Dictionary<string, IOpHandler>(StringComparer.OrdinalIgnoreCase)
        {
            // Basic connectivity
            ["ping"]               = new PingHandler(),
            ["list_ports"]         = new ListPortsHandler(),

            // Pairing management
            ["pair_start"]         = new PairStartHandler(),
            ["pair_await_confirm"] = new PairAwaitConfirmHandler(),
            ["pair_confirm"]       = new PairConfirmHandler(),
            ["list_pairings"]      = new ListPairingsHandler(),
            ["remove_pairing"]     = new RemovePairingHandler(),
            ["unpair"]             = new UnpairHandler(),

            // TOTP vault management
            ["totp_add"]           = new TotpAddHandler(),
            ["totp_show"]          = new TotpShowHandler(),
            ["totp_list"]          = new TotpListHandler(),
            ["totp_del"]           = new TotpDelHandler(),

            // Password vault operations
            ["get_password"]         = new GetPasswordHandler(),
            ["store_password"]       = new StorePasswordHandler(),
            ["ext_handshake"]        = new ExtHandshakeHandler(),

            ["delete_entry"]         = new DeleteEntryHandler(),
            ["delete_all_entries"]   = new VaultClearAllHandler(),

            ["list_entries"]         = new ListEntriesHandler(),
            ["unlock_vault"]         = new UnlockHandler(),
            ["change_pin"]           = new ChangePinHandler(),

            // Password strength policy
            ["get_mode"]             = new GetModeHandler(),
            ["set_mode"]             = new SetModeHandler(),

            // Identity backup / restore
            ["export_identity"]      = new IdentityExportHandler(),
            ["import_identity"]      = new IdentityImportHandler(),

            // CSV import — bulk-store many entries from one connection.
            ["import_csv_parse"]     = new CsvImportPrepareHandler(),
            ["import_csv_store"]     = new CsvImportStoreHandler(),

            // Device reset
            ["factory_reset"]        = new FactoryResetHandler(),

            // Identity backup kept on the stick
            ["identity_backup_store"] = new IdentityBackupStoreHandler(),
            ["identity_backup_load"]  = new IdentityBackupLoadHandler(),

            // Delete the locally stored pairing identity for a device.
            ["delete_identity"]       = new DeleteIdentityHandler(),

            // SD-card file listing + read
            ["sd_list_files"]       = new SdCardListHandler(),
            ["sd_read_file"]        = new SdCardReadHandler(),

            // SD-card backup/restore
            ["sd_backup_create"]    = new SdBackupCreateHandler(),
            ["sd_backup_restore"]   = new SdBackupRestoreHandler(),
            ["sd_backup_list"]      = new SdBackupListHandler(),

            // Device info, licensing and provisioning
            ["get_device_info"]      = new GetDeviceInfoHandler(),
            ["get_license"]          = new GetLicenseHandler(),
            ["apply_license"]        = new ApplyLicenseHandler(),
            ["provision"]            = new ProvisionHandler(),
            ["set_pin"]              = new SetPinHandler(),

            // Health check
            ["_heartbeat"]           = new HeartbeatHandler(),
        };
    }

    public async Task<object> DispatchAsync(JsonElement msg, CancellationToken ct = default)
    {
        string? requestId = null;
        if (msg.TryGetProperty("requestId", out var ridEl) && ridEl.ValueKind == JsonValueKind.String)
            requestId = ridEl.GetString();

        try
        {
            if (!msg.TryGetProperty("op", out var opEl) || opEl.ValueKind != JsonValueKind.String)
                return BuildError("missing or invalid 'op' field", requestId);

            var op = opEl.GetString()!;
            JsonElement? args = msg.TryGetProperty("args", out var argsEl) ? argsEl : null;

            if (!_handlers.TryGetValue(op, out var handler))
            {
                Util.Logger.Warn($"Unknown op: {op}");
                return BuildError($"unknown op: {op}", requestId);
            }

            if (op != "_heartbeat")
                Util.Logger.Log($"Handling op: {op} (rid={requestId})");

            object data;

            // Stick ops go under a singleton lock with a timeout.
            // If the lock cannot be acquired in time, a timeout error is returned.
            if (s_stickOps.Contains(op))
            {
                bool acquired = await s_stickOpLock.WaitAsync(StickOpLockTimeoutMs, ct);

                if (!acquired)
                {
                    Util.Logger.Warn($"Stick-op lock timeout for '{op}' — another op is in progress");
                    return BuildError("Another stick operation is in progress — please retry", requestId);
                }
                try   { data = (await handler.HandleAsync(args))!; }
                finally { s_stickOpLock.Release(); }
            }
            else
            {
                data = (await handler.HandleAsync(args))!;
            }

            if (op == "_heartbeat")
                return BuildSuccess(data ?? new { }, requestId);
            return BuildSuccess(data, requestId);
        }
        catch (Exception ex)
        {
            Util.Logger.Error($"Handler exception: {ex.Message}");
            return BuildError(ex.Message, requestId);
        }
    }

    private static object BuildSuccess(object? data, string? requestId)
        => new { status = "ok", data, requestId };

    private static object BuildError(string error, string? requestId)
        => new { status = "error", error, requestId };

    // Ops that touch the stick — serialized with a timeout lock.
    private static readonly HashSet<string> s_stickOps = new(StringComparer.OrdinalIgnoreCase)
    {
        // password vault
        "get_password", "store_password", "delete_entry", "delete_all_entries", "list_entries",
        // auth + unlock
        "unlock_vault", "change_pin", "unpair", "factory_reset",
        // CSV import
        "import_csv_store",
        // SD card
        "sd_list_files", "sd_read_file", "sd_backup_create", "sd_backup_restore", "sd_backup_list",
        // pairing
        "pair_start", "pair_await_confirm",
        // identity backup
        "identity_backup_store", "identity_backup_load",
        // provisioning + licensing
        "provision", "set_pin", "apply_license", "get_device_info", "get_license",
        // extension handshake
        "ext_handshake",
        // TOTP
        "totp_add", "totp_show", "totp_list", "totp_del",
    };

    /// <summary>
    /// Serializes stick-touching ops: one op at a time, released when the op completes.
    /// </summary>
    private static readonly SemaphoreSlim s_stickOpLock = new(1, 1);
}
