// Stand-in for the GALDETRO-Vault stick: entry point. Links a pseudo-terminal as ./COMn, registers
// the port under ./HKLM (registry stand-in), serves the wire protocol until SIGINT/SIGTERM and then
// removes the link and its registry entries. Not part of the host.
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SolraNo.StickStandIn;

internal static class Program
{
    private const string UsbDevice = "VID_303A&PID_4047&MI_02";

    public static int Main(string[] args)
    {
        int breakCrc = 0;
        if (args.Length is not (1 or 3) || !Regex.IsMatch(args[0], "^COM[1-9][0-9]{0,2}$") ||
            (args.Length == 3 && (args[1] != "--break-crc" || !int.TryParse(args[2], out breakCrc) || breakCrc < 1)))
        {
            Console.Error.WriteLine("usage: StickStandIn COMn [--break-crc N]");
            return 2;
        }
        string port = args[0];
        string root = Directory.GetCurrentDirectory();
        string linkPath = Path.Combine(root, port);
        string serialComm = Path.Combine(root, "HKLM", "HARDWARE", "DEVICEMAP", "SERIALCOMM", "StickStandIn_" + port);
        string instance = Path.Combine(root, "HKLM", "SYSTEM", "CurrentControlSet", "Enum", "USB", UsbDevice, "STANDIN_" + port);

        using var stop = new CancellationTokenSource();
        using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        try
        {
            using var pty = Pty.Open();
            File.Delete(linkPath); // a stale link of the same name
            File.CreateSymbolicLink(linkPath, pty.SlavePath);
            WriteValue(serialComm, port);
            WriteValue(Path.Combine(instance, "FriendlyName"), $"GALDETRO-Vault Protocol ({port})");
            WriteValue(Path.Combine(instance, "Device Parameters", "PortName"), port);
            Directory.CreateDirectory(Path.Combine(root, "sd"));
            Say.Line($"READY {port} -> {pty.SlavePath}");
            Serve(pty, new Link(pty, breakCrc), stop.Token);
            return 0;
        }
        catch (Exception ex)
        {
            Say.Log("stopped by an error: " + ex.Message);
            return 1;
        }
        finally
        {
            Try(() => File.Delete(linkPath));
            Try(() => File.Delete(serialComm));
            Try(() => Directory.Delete(instance, recursive: true));
        }

        void Stop(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.Cancel();
        }
    }

    private static void Serve(Pty pty, Link link, CancellationToken stop)
    {
        var stick = new Stick(link);
        var buf = new byte[4096];
        while (!stop.IsCancellationRequested)
        {
            int n = pty.Read(buf, 100);
            if (n < 0)
            {
                // No slave open: the host has not opened ./COMn (or closed it).
                link.Reset();
                Thread.Sleep(20);
                continue;
            }
            if (n == 0) continue;
            foreach (var frame in link.Feed(buf, n)) stick.Handle(frame);
        }
    }

    /// <summary>A registry value: a UTF-8 text file without a trailing newline.</summary>
    private static void WriteValue(string path, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, value);
    }

    private static void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Say.Log("cleanup: " + ex.Message);
        }
    }
}

/// <summary>Output: stdout carries the READY line and the display; stderr the diagnostics.</summary>
internal static class Say
{
    private static readonly object s_lock = new();

    public static void Line(string line)
    {
        lock (s_lock)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }

    public static void Display(string text) => Line("DISPLAY: " + text);

    public static void Log(string text)
    {
        lock (s_lock) Console.Error.WriteLine("StickStandIn: " + text);
    }
}
