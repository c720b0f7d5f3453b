/*
 * Appends timestamped lines to one file per day under the local application data folder. A single
 * lock serializes appends, so concurrent handlers never interleave lines. Until Initialize
 * succeeds, and for good if it fails, every Log, Warn, Error and Debug call returns without
 * effect. Files older than 14 days are pruned once, at initialization.
 */
namespace SolraNo.NativeHost.Util;

/// <summary>
/// File-only logger. Stdout carries raw protocol frames, so logging must never touch it.
/// </summary>
public static class Logger
{
    private static readonly object s_lock = new();
    private static string? s_logFilePath;
    private static bool s_initialized = false;

    public static void Initialize()
    {
        // Repeat calls keep the first file path. The flag is not locked, so this is meant to run
        // once at startup.
        if (s_initialized)
            return;

        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALDETRO-Vault", "logs");
            Directory.CreateDirectory(dir);

            // The date is fixed here, so a host running past midnight keeps appending to the
            // previous day's file.
            string fileName = $"ssrv-host-{DateTime.Now:yyyy-MM-dd}.log";
            s_logFilePath = Path.Combine(dir, fileName);

            // Runs before the flag is set. It swallows its own errors, so pruning can never make
            // initialization fail.
            CleanOldLogs(dir);

            s_initialized = true;
        }
        catch
        {
            // Logger unusable — everything logged later will no-op silently.
            s_initialized = false;
        }
    }

    private static void CleanOldLogs(string dir)
    {
        try
        {
            // Age is judged by last write time, so any file written in the last 14 days is kept
            // whatever date its name carries.
            var cutoff = DateTime.Now.AddDays(-14);
            foreach (var file in Directory.EnumerateFiles(dir, "ssrv-host-*.log"))
            {
                var info = new FileInfo(file);
                if (info.LastWriteTime < cutoff)
                {
                    try { info.Delete(); } catch { }
                }
            }
        }
        catch { }
    }

    public static void Log(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void Debug(string message) => Write("DEBUG", message);

    private static void Write(string level, string message)
    {
        if (!s_initialized || s_logFilePath is null)
            return;

        string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        int threadId = Environment.CurrentManagedThreadId;
        // The thread id is right-aligned to width 3 and the level left-aligned to width 5, giving
        // fields such as "[  7] [INFO ]".
        string line = $"{ts} [{threadId,3}] [{level,-5}] {message}{Environment.NewLine}";

        try
        {
            lock (s_lock)
            {
                // The file is opened and closed for each line; the lock stops concurrent writers
                // from contending for it.
                File.AppendAllText(s_logFilePath, line);
            }
        }
        catch
        {
            // Never let logging crash the host.
        }
    }
}
