using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Identity;

/// <summary>
/// Persists the Native Host's identity mode (Production or Dev) to
/// <c>%APPDATA%\GALDETRO-Vault\mode.cfg</c>.
///
/// The mode file is intentionally simple: a single line with "production" or "dev".
/// </summary>
public static class ModeStore
{
    private static readonly string s_filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GALDETRO-Vault", "mode.cfg");

    /// <summary>Load the persisted mode, defaulting to Production on any error.</summary>
    public static IdentityMode Load()
    {
        try
        {
            if (File.Exists(s_filePath) && File.ReadAllText(s_filePath).Trim().ToLowerInvariant() == "dev")
                return IdentityMode.Dev;
        }
        catch (Exception ex)
        {
            Logger.Warn($"ModeStore.Load failed: {ex.Message} — defaulting to Production");
        }
        return IdentityMode.Production;
    }

    /// <summary>Save the requested mode to disk. Throws on I/O error.</summary>
    public static void Save(IdentityMode mode)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(s_filePath)!);
            File.WriteAllText(s_filePath,
                mode == IdentityMode.Dev ? "dev" : "production");
            Logger.Log($"ModeStore: mode saved → {mode}");
        }
        catch (Exception ex)
        {
            Logger.Error($"ModeStore.Save failed: {ex.Message}");
            throw;
        }
    }

    public static string ToApiString(IdentityMode mode) =>
        mode == IdentityMode.Dev ? "dev" : "production";

    public static IdentityMode FromApiString(string s) =>
        s.Equals("dev", StringComparison.OrdinalIgnoreCase)
            ? IdentityMode.Dev
            : IdentityMode.Production;
}
