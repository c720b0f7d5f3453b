/*
 * Turns a CSV password export into login entries and a list of rejected rows. Parse decodes the
 * bytes as UTF-8, drops a leading BOM and has ReadRecords split the text into records, each with
 * its starting line number and raw text. The header record picks the column layout, either by name
 * or by detecting a marker column. Each non-blank data row becomes a CsvEntry, with its URL
 * reduced to a host by HostOf, or a CsvSkippedRow with a reason and a shortened raw preview. An
 * empty file, an unknown format or a header without the needed columns throws ArgumentException.
 */
using System.Text;

namespace SolraNo.NativeHost.Csv;

/// <summary>One login read from a CSV export; Domain is the host of the row's URL.</summary>
public sealed record CsvEntry(string Domain, string Username, string Password);

/// <summary>A data row that was not imported, with its first line number (the header is line 1).</summary>
public sealed record CsvSkippedRow(int LineNumber, string Reason, string Raw);

public sealed class CsvParseResult
{
    /// <summary>
    /// The name of the layout that was used; it is never "auto" or "edge".
    /// </summary>
    public string Format { get; init; } = "";
    /// <summary>
    /// Counts non-blank data rows only, so Entries.Count plus Skipped.Count equals it.
    /// </summary>
    public int TotalDataRows { get; init; }
    public List<CsvEntry> Entries { get; } = new();
    public List<CsvSkippedRow> Skipped { get; } = new();
}

/// <summary>
/// Reads the password exports of browsers and password managers (RFC 4180 CSV: quoted
/// fields may hold commas, doubled quotes and line breaks; a UTF-8 BOM is dropped). The
/// layout is chosen by <c>format</c>, or by the header row when it is "auto".
/// </summary>
public static class CsvParser
{
    /// <summary>
    /// Marker is the column whose presence identifies the export. All names are matched
    /// case-insensitively against trimmed header cells.
    /// </summary>
    private sealed record Layout(string Name, string Marker, string Url, string Username, string Password);

    // Auto-detection takes the first layout whose marker column the header holds.
    private static readonly Layout[] s_layouts =
    {
        new("bitwarden", "login_uri", "login_uri", "login_username", "login_password"),
        new("firefox",   "httpRealm", "url",       "username",       "password"),
        new("chrome",    "name",      "url",       "username",       "password"),
    };

    /// <summary>
    /// A skipped row's raw text longer than this is cut to 120 characters plus an ellipsis.
    /// </summary>
    private const int MaxRawPreview = 120;

    public static CsvParseResult Parse(byte[] raw, string format)
    {
        // GetString keeps a UTF-8 BOM as a U+FEFF character, so it is trimmed here; without this,
        // the first header cell would not match.
        var records = ReadRecords(Encoding.UTF8.GetString(raw).TrimStart('\uFEFF'));
        // Only empty text gives no records. A file of blank lines still has a header record and
        // fails later on its columns.
        if (records.Count == 0) throw new ArgumentException("CSV file is empty");

        var header = records[0].Fields.Select(h => h.Trim()).ToList();
        // "" means auto and "edge" maps to chrome. Any other value is lowercased and must equal a
        // layout name.
        string wanted = format.Trim().ToLowerInvariant() switch { "" => "auto", "edge" => "chrome", var f => f };
        // With auto, the layout order decides. A header holding both "name" and "login_uri" picks
        // bitwarden, and a Firefox header with "httpRealm" but no "login_uri" picks firefox.
        var layout = wanted == "auto"
            ? s_layouts.FirstOrDefault(l => Column(header, l.Marker) >= 0)
              ?? throw new ArgumentException("Unrecognised CSV header — expected a Chrome/Edge, Firefox or Bitwarden export")
            : s_layouts.FirstOrDefault(l => l.Name == wanted)
              ?? throw new ArgumentException($"Unknown CSV format '{format}'");

        int urlCol = Column(header, layout.Url);
        int userCol = Column(header, layout.Username);
        int pwCol = Column(header, layout.Password);
        // The username column is optional: userCol is then -1, and Field returns "" for every row.
        if (urlCol < 0 || pwCol < 0)
            throw new ArgumentException($"CSV header has no '{layout.Url}' and '{layout.Password}' columns ({layout.Name} format)");

        // A row whose fields are all empty, such as a trailing blank line or ",,", is dropped
        // before counting and is neither an entry nor skipped.
        var rows = records.Skip(1).Where(r => r.Fields.Any(f => f.Length > 0)).ToList();
        var result = new CsvParseResult { Format = layout.Name, TotalDataRows = rows.Count };
        foreach (var (line, fields, rawText) in rows)
        {
            // Short rows are tolerated: a column past the end of the row reads as "".
            string Field(int col) => col >= 0 && col < fields.Count ? fields[col].Trim() : "";
            string url = Field(urlCol), password = Field(pwCol);
            string? host = HostOf(url);
            // Checks run in order, so a row missing both URL and password reports "missing url".
            string? reason = url.Length == 0 ? "missing url"
                : password.Length == 0 ? "missing password"
                : host is null ? "url has no host"
                : null;

            // reason is null only when host is non-null, so host! holds here.
            if (reason is null)
                result.Entries.Add(new CsvEntry(host!, Field(userCol), password));
            else
                result.Skipped.Add(new CsvSkippedRow(line, reason,
                    rawText.Length > MaxRawPreview ? rawText[..MaxRawPreview] + "…" : rawText));
        }
        return result;
    }

    /// <summary>
    /// FindIndex returns the first matching column, or -1 when there is none.
    /// </summary>
    private static int Column(List<string> header, string name)
        => header.FindIndex(h => h.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static string? HostOf(string url)
    {
        if (url.Length == 0) return null;
        if (!url.Contains("://")) url = "https://" + url;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : null;
    }

    /// <summary>Splits the text into records: (first line number, fields, raw text).</summary>
    private static List<(int Line, List<string> Fields, string Raw)> ReadRecords(string text)
    {
        var records = new List<(int, List<string>, string)>();
        var fields = new List<string>();
        var field = new StringBuilder();
        // inQuotes is set only when a quote opens an empty field; a quote anywhere else is kept as
        // a literal character.
        bool inQuotes = false;
        // line counts physical lines, including those inside quoted fields, so each record's
        // startLine stays correct after multi-line fields.
        int line = 1, startLine = 1, startPos = 0;

        // The finished record keeps its fields list, so a new list is made rather than clearing
        // the old one.
        void EndRecord(int end)
        {
            fields.Add(field.ToString());
            records.Add((startLine, fields, text[startPos..end]));
            fields = new List<string>();
            field.Clear();
        }

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                // Inside quotes, commas and line breaks are data, but a newline still advances
                // line. A doubled quote appends one quote and skips the second.
                if (c != '"') { field.Append(c); if (c == '\n') line++; }
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else inQuotes = false;
            }
            else if (c == '"' && field.Length == 0) inQuotes = true;
            else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
            else if (c == '\r' || c == '\n')
            {
                EndRecord(i);
                // Consumes CRLF as one break. Otherwise each CRLF would add a blank record and
                // count two lines.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                startLine = ++line;
                startPos = i + 1;
            }
            else field.Append(c);
        }
        // Text ending in a line break adds no empty final record. An unterminated quote still
        // yields a record holding the rest of the text.
        if (field.Length > 0 || fields.Count > 0 || inQuotes) EndRecord(text.Length);
        return records;
    }
}
