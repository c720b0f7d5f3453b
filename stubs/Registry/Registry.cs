// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled into the host only when
// it is not built on Windows. Keys are folders and values are UTF-8 text files under ./HKLM of the
// working directory; a key path's backslashes are folder separators. Only the members that the
// host's port detection calls are here. The stick stand-in (stubs/StickStandIn) registers its port
// in this layout.
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKLM");
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _dir;

    internal RegistryKey(string dir) => _dir = dir;

    public RegistryKey? OpenSubKey(string name)
    {
        string dir = Path.Combine(_dir, name.Replace('\\', '/'));
        return Directory.Exists(dir) ? new RegistryKey(dir) : null;
    }

    public object? GetValue(string name)
    {
        string file = Path.Combine(_dir, name);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    public string[] GetValueNames() => Directory.GetFiles(_dir).Select(f => Path.GetFileName(f)).ToArray();

    public string[] GetSubKeyNames() => Directory.GetDirectories(_dir).Select(d => Path.GetFileName(d)).ToArray();

    public void Dispose() { }
}
