using System.Text.Json;
using SolraNo.NativeHost.Csv;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Handlers;

/// <summary>
/// CSV_IMPORT_PREPARE op — parses a browser password-manager CSV and
/// returns the parsed entries to the caller for review before writing.
///
/// Read-only. Does NOT touch the stick. The flow is:
///   popup → SW → host (this op) → returns entries
///   popup shows summary, user clicks Import
///   popup → SW → host CSV_IMPORT_STORE op → batched STORE_PASSWORD writes
/// </summary>
public sealed class CsvImportPrepareHandler : IOpHandler
{
    public Task<object?> HandleAsync(JsonElement? args)
    {
        if (args is null)
            throw new ArgumentException("Missing args");

        if (!args.Value.TryGetProperty("data_base64", out var dataProp)
            || dataProp.ValueKind != JsonValueKind.String)
            throw new ArgumentException("Missing 'data_base64'");

        var b64 = dataProp.GetString() ?? throw new ArgumentException("'data_base64' is null");
        if (b64.Length > 14_000_000)
            throw new ArgumentException("CSV file too large (max 10 MB)");

        string requestedFormat = "auto";
        if (args.Value.TryGetProperty("format", out var fmtProp)
            && fmtProp.ValueKind == JsonValueKind.String)
            requestedFormat = fmtProp.GetString() ?? "auto";

        int maxEntries = 400;
        if (args.Value.TryGetProperty("max_entries", out var capProp)
            && capProp.ValueKind == JsonValueKind.Number
            && capProp.TryGetInt32(out var capInt) && capInt > 0)
            maxEntries = capInt;

        byte[] raw;
        try { raw = Convert.FromBase64String(b64); }
        catch { throw new ArgumentException("'data_base64' is not valid base64"); }

        Logger.Log($"CSV parse request: format={requestedFormat}, size={raw.Length}B");

        var result = CsvParser.Parse(raw, requestedFormat);

        var truncated = result.TotalDataRows > 0 && result.Entries.Count > maxEntries;
        if (truncated) result.Entries.RemoveRange(maxEntries, result.Entries.Count - maxEntries);

        var previewList = result.Entries.ConvertAll(e => new
        {
            domain   = e.Domain,
            username = e.Username,
        });

        // Full entries — returned so the caller can pass them to CSV_IMPORT_STORE.
        var entriesList = result.Entries.ConvertAll(e => new
        {
            domain   = e.Domain,
            username = e.Username,
            password = e.Password,
        });

        var skippedList = result.Skipped.ConvertAll(s => new
        {
            line   = s.LineNumber,
            reason = s.Reason,
            raw    = s.Raw,
        });

        Logger.Log($"CSV parsed: format={result.Format} " +
            $"entries={result.Entries.Count} skipped={result.Skipped.Count}");

        return Task.FromResult<object?>(new
        {
            format      = result.Format,
            total_rows  = result.TotalDataRows,
            parsed      = result.Entries.Count,
            skipped     = result.Skipped.Count,
            truncated   = truncated,
            preview     = previewList,
            entries     = entriesList,
            skipped_preview = skippedList,
        });
    }
}
