/*
 * Parses a message and copies it token by token into a new JSON string. The whole value of any
 * property whose name is in the secret set is replaced, at any nesting depth, by a marker that
 * carries only the value's length. Output longer than 8192 characters is cut and tagged. Input
 * that fails to parse is never echoed, only a fixed placeholder.
 */
using System.Text;
using System.Text.Json;

namespace SolraNo.NativeHost.Util;

/// <summary>
/// Rewrites a JSON message for the host log with the values of known secret fields replaced,
/// while keeping all other fields readable for diagnosis.
/// </summary>
public static class LogRedactor
{
    // Case-insensitive key names redacted to "«redacted:N»" (N = length, useful for seeing that
    // a secret WAS present without its value).
    private static readonly HashSet<string> s_secretKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pin", "old_pin", "new_pin", "pin_old", "pin_new",
        "password", "pw", "new_password",
        "secret", "token", "key",
        "private_key", "lt_private_key_pem",
        "code", "entries", "rows", "csv",
    };

    /// <summary>
    /// Measured in characters of the redacted output, not in bytes.
    /// </summary>
    private const int MaxLength = 8192;

    public static string Redact(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
                WriteElement(w, doc.RootElement, null);
            string redacted = Encoding.UTF8.GetString(ms.ToArray());
            return redacted.Length > MaxLength ? redacted.Substring(0, MaxLength) + "…[gekürzt]" : redacted;
        }
        catch
        {
            // Unparsable input — don't risk logging it raw.
            return "«unparsable json, redacted»";
        }
    }

    private static void WriteElement(Utf8JsonWriter w, JsonElement el, string? propName)
    {
        // The match replaces the value whatever its kind. For example, an entries array becomes
        // one string marker holding the length of the array's raw text.
        if (propName != null && s_secretKeys.Contains(propName))
        {
            w.WriteStringValue($"«redacted:{RawLength(el)}»");
            return;
        }

        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                w.WriteStartObject();
                foreach (var p in el.EnumerateObject())
                {
                    w.WritePropertyName(p.Name);
                    // The property name is passed down so its value is tested against the secret
                    // set.
                    WriteElement(w, p.Value, p.Name);
                }
                w.WriteEndObject();
                break;
            case JsonValueKind.Array:
                w.WriteStartArray();
                foreach (var item in el.EnumerateArray())
                    WriteElement(w, item, null);
                w.WriteEndArray();
                break;
            default:
                el.WriteTo(w);
                break;
        }
    }

    /// <summary>
    /// For a string, counts the characters of the decoded value; for anything else, the raw JSON
    /// text. "pin":"1234" gives «redacted:4», "code":123456 gives «redacted:6» and [1,2] gives 5.
    /// </summary>
    private static int RawLength(JsonElement el)
        => el.ValueKind == JsonValueKind.String ? (el.GetString()?.Length ?? 0) : el.GetRawText().Length;
}
