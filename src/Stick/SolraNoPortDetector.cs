using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Stick;

/// <summary>
/// Finds the GALDETRO-Vault stick's *protocol* serial port (native USB-CDC,
/// VID_303A, composite interface MI_02). If a requested port is stale or
/// belongs to another device, the current one is detected instead.
/// </summary>
public static partial class SolraNoPortDetector
{
    private const string SsrvHwId = "VID_303A&PID_4047"; // native USB-CDC VID:PID
    private const int ProtocolMi = 2;

    private static string? FindComPortForDevice(string deviceId)
    {
        try
        {
            const string basePath = @"SYSTEM\CurrentControlSet\Enum\";
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                basePath + deviceId + @"\Device Parameters");
            string? port = key?.GetValue("PortName") as string;
            return port != null && Regex.IsMatch(port, @"^COM\d+$") ? port : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// One enumerated candidate serial port, with everything the
    /// auto-selection policy in <see cref="DetectProtocolPort"/> needs.
    /// <para><paramref name="Mi"/> is the USB composite interface number,
    /// or -1 when it can't be resolved.</para>
    /// </summary>
    public sealed record PortRec(string Name, string Desc, bool IsSolraNo, bool HwMatch, int Mi);

    /// <summary>
    /// Auto-detect, in order: known VID:PID on interface MI_02 → a GALDETRO-Vault
    /// port whose description mentions "Protocol" → known VID:PID on any
    /// interface other than MI_00 → any GALDETRO-Vault port.
    /// <paramref name="recs"/> lets <see cref="ResolvePort"/> reuse ONE
    /// enumeration instead of this method enumerating again; when null, the
    /// ports are enumerated here.
    /// </summary>
    public static string? DetectProtocolPort(List<PortRec>? recs = null)
    {
        recs ??= EnumeratePorts();
        return recs.FirstOrDefault(p => p.HwMatch && p.Mi == ProtocolMi)?.Name
            ?? recs.FirstOrDefault(p => p.IsSolraNo && p.Desc.IndexOf("Protocol", StringComparison.OrdinalIgnoreCase) >= 0)?.Name
            ?? recs.FirstOrDefault(p => p.HwMatch && p.Mi != 0)?.Name
            ?? recs.FirstOrDefault(p => p.IsSolraNo)?.Name;
    }

    /// <summary>
    /// Given an optionally-requested port, returns a usable GALDETRO-Vault PROTOCOL
    /// port. If the requested port isn't ours (stale rename/replug, or a port
    /// that's since been reassigned to something else), re-detects rather than
    /// failing, retrying briefly to ride out USB-CDC re-enumeration/settling.
    /// </summary>
    public static string ResolvePort(string? requestedPort)
    {
        // One enumeration, used by both the staleness check below
        // and DetectProtocolPort's first attempt. The retry loop afterwards
        // re-enumerates on each later iteration.
        var recs = EnumeratePorts();
        if (!string.IsNullOrEmpty(requestedPort))
        {
            var req = recs.FirstOrDefault(p => string.Equals(p.Name, requestedPort, StringComparison.OrdinalIgnoreCase));
            if (req?.IsSolraNo == true)
                return req.Name;
            Logger.Warn($"Requested port '{requestedPort}' is stale or not an GALDETRO-Vault device (reflash/replug renumeration?) — auto-detecting the current one instead.");
        }

        string? detected = DetectProtocolPort(recs);

        // Brief retry to ride out USB-CDC re-enumeration after a flash/replug.
        for (int attempt = 0; detected == null && attempt < 6; attempt++)
        {
            System.Threading.Thread.Sleep(500);
            recs = EnumeratePorts();
            detected = DetectProtocolPort(recs);
        }

        if (detected == null)
        {
            int count = recs.Count(p => p.IsSolraNo);
            throw new InvalidOperationException(count == 0
                ? "GALDETRO-Vault stick not found — is it connected?"
                : "Multiple GALDETRO-Vault sticks detected — cannot auto-select one.");
        }

        if (!string.Equals(detected, requestedPort, StringComparison.OrdinalIgnoreCase))
            Logger.Log($"Port auto-corrected: requested='{requestedPort ?? "(none)"}' -> using '{detected}'");
        return detected;
    }

    private static int ParseMi(string devId)
    {
        Match m = Regex.Match(devId, @"MI_(\d+)");
        return m.Success && int.TryParse(m.Groups[1].Value, out int mi) ? mi : -1;
    }
}
