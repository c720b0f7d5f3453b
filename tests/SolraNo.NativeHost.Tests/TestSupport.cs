// Shared test set-up. The whole run works in one temporary directory: it is the working directory
// (so ./COM7 and ./HKLM of the stick stand-in are what the host sees) and holds the host's user
// folders (XDG_CONFIG_HOME, XDG_DATA_HOME). The stick stand-in runs as a child process.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using SolraNo.NativeHost.NativeMessaging;
using SolraNo.NativeHost.Stick;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolraNo.NativeHost.Tests;

internal static class TestDir
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Directory.CreateTempSubdirectory("solrano-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Directory.SetCurrentDirectory(Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            Stick.Stop();
            try { Directory.Delete(Root, recursive: true); } catch { }
        };
    }
}

/// <summary>The stick stand-in as a child process serving COM7 in the test directory.</summary>
internal static class Stick
{
    public const string Port = "COM7";
    public const string Pin = "abc123!";
    private static Process? s_proc;
    private static readonly List<string> s_display = new();

    /// <summary>Display lines the stand-in printed since it started.</summary>
    public static List<string> Display { get { lock (s_display) return s_display.ToList(); } }

    /// <summary>A new stick (not provisioned, no PIN, empty) and a new host identity.</summary>
    public static async Task StartNewAsync(params string[] extraArgs)
    {
        await StickSessionPool.CloseAsync();
        Stop();
        await Host.Ok("delete_identity");
        lock (s_display) s_display.Clear();
        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = TestDir.Root,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "StickStandIn.dll"));
        psi.ArgumentList.Add(Port);
        foreach (var a in extraArgs) psi.ArgumentList.Add(a);
        var proc = Process.Start(psi)!;
        var ready = new TaskCompletionSource();
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            if (e.Data.StartsWith("READY")) ready.TrySetResult();
            lock (s_display) s_display.Add(e.Data);
        };
        proc.BeginOutputReadLine();
        s_proc = proc;
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    /// <summary>A new stick, provisioned with <see cref="Pin"/>, paired and unlocked.</summary>
    public static async Task StartReadyAsync(params string[] extraArgs)
    {
        await StartNewAsync(extraArgs);
        await Host.Ok("provision", new { port = Port, pin = Pin });
        await PairAsync();
        await Host.Ok("unlock_vault", new { port = Port, pin = Pin });
    }

    /// <summary>pair_start, pair_confirm, pair_await_confirm; returns the last answer and the SAS.</summary>
    public static async Task<(JsonElement Done, string Sas)> PairAsync(string label = "test")
    {
        var start = await Host.Ok("pair_start", new { port = Port, label });
        string pending = start.GetProperty("pending_pairing_id").GetString()!;
        await Host.Ok("pair_confirm", new { pending_pairing_id = pending });
        var done = await Host.Ok("pair_await_confirm", new { pending_pairing_id = pending });
        return (done, start.GetProperty("sas").GetString()!);
    }

    /// <summary>Stops the stand-in the way Ctrl+C or kill does, so it removes its link and entries.</summary>
    public static void Stop()
    {
        if (s_proc is null) return;
        if (!s_proc.HasExited)
        {
            Process.Start("kill", ["-TERM", s_proc.Id.ToString()])!.WaitForExit();
            if (!s_proc.WaitForExit(10_000)) s_proc.Kill();
        }
        s_proc.Dispose();
        s_proc = null;
    }
}

/// <summary>Requests through the host's MessageRouter, as the native-messaging loop sends them.</summary>
internal static class Host
{
    private static readonly MessageRouter s_router = new();

    public static async Task<JsonElement> CallAsync(string op, object? args = null)
    {
        var request = JsonSerializer.SerializeToElement(new { requestId = "rid-1", op, args });
        var response = JsonSerializer.SerializeToElement(await s_router.DispatchAsync(request));
        Assert.Equal("rid-1", response.GetProperty("requestId").GetString());
        return response;
    }

    /// <summary>The data of a successful answer; fails the test with the error otherwise.</summary>
    public static async Task<JsonElement> Ok(string op, object? args = null)
    {
        var response = await CallAsync(op, args);
        Assert.True(response.GetProperty("status").GetString() == "ok", $"{op}: {response}");
        return response.GetProperty("data");
    }

    /// <summary>The error message of a failed answer; fails the test if the op succeeded.</summary>
    public static async Task<string> Error(string op, object? args = null)
    {
        var response = await CallAsync(op, args);
        Assert.True(response.GetProperty("status").GetString() == "error", $"{op}: {response}");
        return response.GetProperty("error").GetString()!;
    }
}
