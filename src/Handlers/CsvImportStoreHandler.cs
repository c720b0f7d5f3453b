/*
 * Writes a batch of imported credentials to the stick, one STORE_PASSWORD request at a time, over
 * a pooled session bound to the newest pairing. Entries are parsed and pre-checked locally first,
 * and those flagged invalid are reported without being sent. Outcomes are collected in input
 * order. OK counts as imported, while TIER_LIMIT or FULL stops further sends and marks every later
 * entry TIER_LIMIT. VAULT_LOCKED aborts the whole call with an exception. The reply gives the
 * imported, failed and tier-limited totals together with the per-entry results.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// CSV_IMPORT_STORE op — receives a batch of {domain, username, password}
/// entries that the popup has (a) parsed from a CSV file and (b) chosen to
/// import, and writes each one to the stick via the existing
/// STORE_PASSWORD pipeline.
///
/// The browser popup calls this op repeatedly, sending one batch per call.
/// Once the stick reports a tier limit or a full vault, the remaining
/// entries of the batch are reported as TIER_LIMIT without being sent.
/// </summary>
public sealed class CsvImportStoreHandler : IOpHandler
{
    private const byte MsgStorePasswordReq  = 0x12;
    private const byte MsgStorePasswordResp = 0x13;

    /// <summary>
    /// Applies to each single store request, so a batch of n entries can wait up to n times this
    /// long.
    /// </summary>
    private const int ConfirmTimeoutSec = 35;

    /// <summary>
    /// Invalid holds a result string set during parsing (INVALID or TOO_LONG); when it is non-null
    /// the entry is never sent and this string becomes its result.
    /// </summary>
    private sealed record EntryRecord(string Domain, string Username, string Password, string? Invalid);

    public async Task<object?> HandleAsync(JsonElement? args)
    {
        if (args is null)
            throw new ArgumentException("Missing args");

        var portName = args.Value.GetProperty("port").GetString()
                       ?? throw new ArgumentException("Missing 'port'");
        InputValidation.ValidatePortName(portName);

        if (!args.Value.TryGetProperty("entries", out var entriesProp) ||
            entriesProp.ValueKind != JsonValueKind.Array)
            throw new ArgumentException("Missing or invalid 'entries' array");

        var entries = ParseEntries(entriesProp);

        // Returns before the identity is loaded or the port is touched, so an empty batch succeeds
        // even with no pairing; this reply has no tier_limited field.
        if (entries.Count == 0)
        {
            // Nothing to do — return an empty result instead of erroring.
            return new { imported = 0, failed = 0, results = Array.Empty<object>() };
        }

        var store    = new IdentityStore();
        var identity = store.LoadOrCreate();
        if (identity.PairedDevices.Count == 0)
            throw new InvalidOperationException("No paired devices — run pair_start first");

        // The count check above keeps First() from throwing; this op has no pairing_id choice and
        // always uses the newest pairing.
        var pairing = identity.PairedDevices
            .OrderByDescending(d => d.CreatedAtUtc)
            .First();

        Logger.Log($"CSV import: writing {entries.Count} entries to {portName} ...");

        var session = await StickSessionPool.AcquireAsync(portName, identity, pairing);

        int imported = 0;
        int failed   = 0;
        int tierLimited = 0;
        bool limitReached = false;
        var results = new List<object>(entries.Count);

        foreach (var entry in entries)
        {
            // After a limit is hit, each remaining entry is counted as tier-limited without any
            // request.
            if (limitReached)
            {
                tierLimited++;
                results.Add(new { domain = entry.Domain, result = "TIER_LIMIT" });
                continue;
            }

            // A VAULT_LOCKED result throws out of the loop; entries already stored stay on the
            // stick, but the results gathered so far are not returned.
            var resultStr = entry.Invalid ?? await StoreOneEntry(session, entry);
            if (resultStr == "VAULT_LOCKED")
                throw new InvalidOperationException("Vault locked — enter PIN first");

            results.Add(new { domain = entry.Domain, result = resultStr });

            // Worked example: OK, INVALID, FULL, then two more entries gives imported=1, failed=1,
            // tier_limited=3. TOO_LONG, TIMEOUT, EXCEPTION and ERROR_* results all count as
            // failed.
            switch (resultStr)
            {
                case "OK":         imported++; break;
                case "TIER_LIMIT":
                case "FULL":
                    tierLimited++;
                    limitReached = true;
                    break;
                default: failed++; break;
            }
        }

        Logger.Log($"CSV import done: {imported} imported, {tierLimited} limit-skipped, {failed} failed");

        return new
        {
            imported,
            failed,
            tier_limited = tierLimited,
            results,
        };
    }

    /// <summary>
    /// Converts every outcome into a string instead of throwing: exceptions become EXCEPTION and
    /// unexpected replies become ERROR_* strings, so one bad entry does not stop the batch.
    /// </summary>
    private static async Task<string> StoreOneEntry(
        SecureVaultSession session, EntryRecord entry)
    {
        var domainBytes   = Encoding.UTF8.GetBytes(entry.Domain);
        var usernameBytes = Encoding.UTF8.GetBytes(entry.Username);
        var passwordBytes = Encoding.UTF8.GetBytes(entry.Password);

        // Payload layout: [scope_type:1][domain_len:2 BE][domain]
        //                 [username_len:2 BE][username][password_len:2 BE][password]
        var payload = new byte[
            1 + 2 + domainBytes.Length + 2 + usernameBytes.Length + 2 + passwordBytes.Length];
        // p is the write offset. For example, domain "a.io" (4 bytes), an empty username and
        // password "pw" give 1+2+4+2+0+2+2 = 13 bytes.
        int p = 0;
        payload[p++] = 0; // scopeType=0 (app)
        // Lengths are big-endian, so a 300-byte field is written as 0x01 0x2C.
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(p, 2), (ushort)domainBytes.Length);
        p += 2;
        Buffer.BlockCopy(domainBytes, 0, payload, p, domainBytes.Length);
        p += domainBytes.Length;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(p, 2), (ushort)usernameBytes.Length);
        p += 2;
        Buffer.BlockCopy(usernameBytes, 0, payload, p, usernameBytes.Length);
        p += usernameBytes.Length;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(p, 2), (ushort)passwordBytes.Length);
        p += 2;
        Buffer.BlockCopy(passwordBytes, 0, payload, p, passwordBytes.Length);

        try
        {
            var resp = await session.SendRequestAsync(
                MsgStorePasswordReq, payload,
                TimeSpan.FromSeconds(ConfirmTimeoutSec));

            // The password bytes and the payload that copies them are cleared before the reply is
            // examined.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);

            if (resp.MsgType != MsgStorePasswordResp)
                return $"ERROR_TYPE_{resp.MsgType:X2}";
            if (resp.Payload.Length < 1)
                return "ERROR_EMPTY";

            // The caller turns 0x02 (VAULT_LOCKED) into an exception, and 0x06 or 0x07 make it
            // stop sending the rest of the batch.
            return resp.Payload[0] switch
            {
                0x00 => "OK",
                0x02 => "VAULT_LOCKED",
                0x03 => "TIMEOUT",
                0x04 => "ERROR",
                0x06 => "FULL",
                0x07 => "TIER_LIMIT",
                _    => $"ERROR_{resp.Payload[0]:X2}",
            };
        }
        catch (Exception ex)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
            Logger.Warn("StoreOneEntry threw: " + ex.Message);
            return "EXCEPTION";
        }
    }

    /// <summary>
    /// Missing or null fields become empty strings. An empty domain or password marks the entry
    /// INVALID, and a password over 256 UTF-16 chars marks it TOO_LONG. Every array item yields one
    /// record, so the results keep the input order and count.
    /// </summary>
    private static List<EntryRecord> ParseEntries(JsonElement arr)
    {
        var list = new List<EntryRecord>();
        foreach (var item in arr.EnumerateArray())
        {
            string domain   = item.TryGetProperty("domain",   out var dp) ? (dp.GetString() ?? "") : "";
            string username = item.TryGetProperty("username", out var up) ? (up.GetString() ?? "") : "";
            string password = item.TryGetProperty("password", out var pp) ? (pp.GetString() ?? "") : "";

            string? invalid = null;
            if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(password))
                invalid = "INVALID";
            else if (password.Length > 256)
                invalid = "TOO_LONG";

            list.Add(new EntryRecord(domain, username, password, invalid));
        }
        return list;
    }
}
