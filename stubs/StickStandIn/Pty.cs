// Stand-in for the GALDETRO-Vault stick: the Linux pseudo-terminal it serves the wire protocol on
// (libc through P/Invoke). Not part of the host.
using System.Runtime.InteropServices;
using System.Text;

namespace SolraNo.StickStandIn;

/// <summary>
/// The master side of a pseudo-terminal. The slave is put in raw mode once and closed again; the
/// host opens it by the ./COMn link. While no slave is open, the master reads EIO (POLLHUP).
/// </summary>
internal sealed class Pty : IDisposable
{
    private const string Libc = "libc.so.6";
    private const int ORdwr = 0x2, ONoctty = 0x100, Eintr = 4;

    private struct PollFd
    {
        public int Fd;
        public short Events, Revents;
    }

    [DllImport(Libc, SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport(Libc, SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport(Libc, SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport(Libc)] private static extern int ptsname_r(int fd, byte[] buf, nuint len);
    [DllImport(Libc, SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport(Libc)] private static extern int close(int fd);
    [DllImport(Libc, SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport(Libc)] private static extern void cfmakeraw(byte[] termios);
    [DllImport(Libc, SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport(Libc, SetLastError = true)] private static extern nint read(int fd, byte[] buf, nint count);
    [DllImport(Libc, SetLastError = true)] private static extern nint write(int fd, byte[] buf, nint count);
    [DllImport(Libc)] private static extern int poll(ref PollFd fds, nuint nfds, int timeout);

    private readonly int _master;

    public string SlavePath { get; }

    private Pty(int master, string slavePath)
    {
        _master = master;
        SlavePath = slavePath;
    }

    public static Pty Open()
    {
        int master = Check(posix_openpt(ORdwr | ONoctty), "posix_openpt");
        Check(grantpt(master), "grantpt");
        Check(unlockpt(master), "unlockpt");
        var name = new byte[128];
        if (ptsname_r(master, name, (nuint)name.Length) != 0) throw new IOException("ptsname_r failed");
        string path = Encoding.UTF8.GetString(name, 0, Array.IndexOf(name, (byte)0));

        // Raw mode once, without knowing the termios layout; it stays with the pair.
        int slave = Check(open(path, ORdwr | ONoctty), "open " + path);
        var termios = new byte[256];
        Check(tcgetattr(slave, termios), "tcgetattr");
        cfmakeraw(termios);
        Check(tcsetattr(slave, 0, termios), "tcsetattr");
        close(slave);
        return new Pty(master, path);
    }

    /// <summary>Bytes read (0 on timeout), or -1 when no slave is open.</summary>
    public int Read(byte[] buf, int timeoutMs)
    {
        var p = new PollFd { Fd = _master, Events = 1 }; // POLLIN
        if (poll(ref p, 1, timeoutMs) <= 0) return 0;
        if ((p.Revents & 1) == 0) return -1;
        nint n = read(_master, buf, buf.Length);
        return n > 0 ? (int)n : n < 0 && Marshal.GetLastPInvokeError() == Eintr ? 0 : -1;
    }

    public bool Write(byte[] data)
    {
        for (int off = 0; off < data.Length;)
        {
            nint n = write(_master, data[off..], data.Length - off);
            if (n < 0 && Marshal.GetLastPInvokeError() != Eintr) return false;
            off += (int)Math.Max(n, 0);
        }
        return true;
    }

    public void Dispose() => close(_master);

    private static int Check(int rc, string what) =>
        rc >= 0 ? rc : throw new IOException($"{what} failed: errno {Marshal.GetLastPInvokeError()}");
}
