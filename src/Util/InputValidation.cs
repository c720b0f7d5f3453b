/*
 * Guards that throw ArgumentException with a message naming the bad field, and return normally
 * when the value passes. Each guard checks presence first, then length, then content, so the first
 * rule broken decides the message. They hold no state and can be called in any order.
 */
using System.Text.RegularExpressions;

namespace SolraNo.NativeHost.Util;

/// <summary>
/// Validation of values received from the extension before they are passed on to the stick.
/// </summary>
public static class InputValidation
{
    /// <summary>
    /// Accepts COM plus 1 to 4 digits, optionally after the \\.\ device prefix, in any letter case.
    /// COM3, com12 and \\.\COM10 pass; COM12345 and /dev/ttyUSB0 fail.
    /// </summary>
    private static readonly Regex s_portRegex = new(@"^(\\\\\.\\)?COM\d{1,4}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Exactly 32 hex digits in either case, with no prefix, dashes or spaces.
    /// </summary>
    private static readonly Regex s_pairingIdRegex = new(@"^[0-9a-fA-F]{32}$", RegexOptions.Compiled);

    public static void ValidatePortName(string portName)
    {
        if (string.IsNullOrWhiteSpace(portName))
            throw new ArgumentException("Missing or empty 'port'");
        // The length cap runs before the regex, so an overlong string never reaches the match.
        if (portName.Length > 32)
            throw new ArgumentException("Port name too long");
        if (!s_portRegex.IsMatch(portName))
            throw new ArgumentException("Invalid port name — expected COMn or \\\\.\\COMn");
    }

    public static void ValidateDomain(string domain)
    {
        // A whitespace-only domain passes this check. Only slashes, backslashes, angle brackets
        // and NUL are refused below; dots, colons and ports are allowed.
        if (string.IsNullOrEmpty(domain))
            throw new ArgumentException("Missing or empty 'domain'");
        if (domain.Length > 128)
            throw new ArgumentException("Domain too long (max 128)");
        if (domain.Contains('/') || domain.Contains('\\') || domain.Contains('<') || domain.Contains('>') || domain.Contains('\0'))
            throw new ArgumentException("Domain contains invalid characters");
    }

    public static void ValidatePairingId(string pairingId)
    {
        if (string.IsNullOrEmpty(pairingId))
            throw new ArgumentException("Missing or empty 'pairing_id'");
        if (!s_pairingIdRegex.IsMatch(pairingId))
            throw new ArgumentException("Invalid pairing_id — expected 32 hex characters");
    }

    public static void ValidatePin(string pin, string fieldName = "pin")
    {
        if (string.IsNullOrEmpty(pin))
            throw new ArgumentException($"Missing or empty '{fieldName}'");
        // Length is counted in UTF-16 characters, so a four-digit PIN is the shortest accepted.
        if (pin.Length < 4 || pin.Length > 32)
            throw new ArgumentException($"'{fieldName}' must be 4–32 characters");
        if (pin.Contains('\0'))
            throw new ArgumentException($"'{fieldName}' contains null byte");
    }

    public static void ValidatePassword(string password)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Missing or empty 'password'");
        if (password.Length > 256)
            throw new ArgumentException("Password too long (max 256)");
        if (password.Contains('\0'))
            throw new ArgumentException("Password contains null byte");
    }

    public static void ValidateUsername(string? username)
    {
        // Null means no username was given. An empty string also passes every check.
        if (username is null) return;
        if (username.Length > 128)
            throw new ArgumentException("Username too long (max 128)");
        if (username.Contains('\0'))
            throw new ArgumentException("Username contains null byte");
    }
}
