/*
 * Lists the serial ports the registry shows as present and marks which belong to the stick.
 * EnumeratePorts reads port names from the SERIALCOMM values. It looks each one up in a map that
 * UsbDevicesByPort builds once per call, by asking FindComPortForDevice for every USB device
 * instance's port.
 */
using Microsoft.Win32;

namespace SolraNo.NativeHost.Stick;

/// <summary>
/// Port enumeration through the Windows registry: the ports present now are the values of
/// HKLM\HARDWARE\DEVICEMAP\SERIALCOMM, each matched to the USB device under
/// HKLM\SYSTEM\CurrentControlSet\Enum\USB whose Device Parameters\PortName names it.
/// </summary>
public static partial class SolraNoPortDetector
{
    public static List<PortRec> EnumeratePorts()
    {
        var recs = new List<PortRec>();
        using var serialComm = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
        if (serialComm == null) return recs;

        var devices = UsbDevicesByPort();
        foreach (var valueName in serialComm.GetValueNames())
        {
            if (serialComm.GetValue(valueName) is not string port) continue;
            if (!devices.TryGetValue(port, out var dev))
            {
                // A port with no USB device behind it is still listed, with an empty description,
                // both flags false and -1 in the last field.
                recs.Add(new PortRec(port, "", false, false, -1));
                continue;
            }
            bool hwMatch = dev.Id.Contains(SsrvHwId, StringComparison.OrdinalIgnoreCase);
            bool named = dev.Desc.Contains("GALDETRO-Vault", StringComparison.OrdinalIgnoreCase);
            // The third field is true when either the device id or the FriendlyName matches; the
            // fourth only on the id match.
            recs.Add(new PortRec(port, dev.Desc, hwMatch || named, hwMatch, ParseMi(dev.Id)));
        }
        return recs;
    }

    /// <summary>Port name → (device id <c>USB\&lt;hardware key&gt;\&lt;instance&gt;</c>, FriendlyName).</summary>
    private static Dictionary<string, (string Id, string Desc)> UsbDevicesByPort()
    {
        // Case-insensitive keys let a SERIALCOMM value "com3" find a device recorded as "COM3".
        var map = new Dictionary<string, (string Id, string Desc)>(StringComparer.OrdinalIgnoreCase);
        using var usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
        if (usb == null) return map;

        foreach (var hwName in usb.GetSubKeyNames())
        {
            using var hwKey = usb.OpenSubKey(hwName);
            if (hwKey == null) continue;
            foreach (var instance in hwKey.GetSubKeyNames())
            {
                string deviceId = $@"USB\{hwName}\{instance}";
                string? port = FindComPortForDevice(deviceId);
                if (port == null) continue;
                using var instKey = hwKey.OpenSubKey(instance);
                // When two instances name the same port, the one enumerated later wins.
                map[port] = (deviceId, instKey?.GetValue("FriendlyName") as string ?? "");
            }
        }
        return map;
    }
}
