/*
 * Keeps in-flight pairing attempts between the steps of a pairing flow, each holding an open
 * serial transport, the device and static pairing public keys, a label and its creation time.
 * PairingRegistry stores them in one static dictionary guarded by a single lock. Every Register,
 * Peek and TakeAndRemove call first purges entries older than two minutes and disposes their
 * transports. Peek leaves an entry in place, while TakeAndRemove hands it to the caller, who then
 * owns its transport.
 */
using System.Security.Cryptography;
using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Stick;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Session;

/// <summary>
/// One in-flight pairing attempt, held in <see cref="PairingRegistry"/>
/// between the steps of the pairing flow.
/// </summary>
public sealed class PendingPairing : IDisposable
{
    public string PendingPairingId { get; }
    public SerialTransport Transport { get; }
    public byte[] DeviceIdPubkey { get; }
    public byte[] StaticPairingPubkey { get; }
    public string Label { get; }
    public DateTime CreatedAt { get; }

    public PendingPairing(
        string pendingPairingId,
        SerialTransport transport,
        byte[] deviceIdPubkey,
        byte[] staticPairingPubkey,
        string label)
    {
        PendingPairingId = pendingPairingId;
        Transport = transport;
        DeviceIdPubkey = deviceIdPubkey;
        StaticPairingPubkey = staticPairingPubkey;
        Label = label;
        CreatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The comparison is strict: with a two-minute limit, an entry exactly 120 s old is kept and
    /// one 120.001 s old is expired.
    /// </summary>
    public bool IsExpired(TimeSpan maxAge) => DateTime.UtcNow - CreatedAt > maxAge;

    public void Dispose()
    {
        // Transport disposal is asynchronous; callers must dispose via
        // DisposeAsync explicitly when ownership is cleared.
    }
}

/// <summary>
/// Process-wide in-memory registry of PendingPairing objects, keyed by
/// PendingPairingId. Entries older than two minutes are expired and their
/// transports disposed.
/// </summary>
public static class PairingRegistry
{
    private static readonly Dictionary<string, PendingPairing> s_pending = new();
    private static readonly object s_lock = new();
    private static readonly TimeSpan s_maxAge = TimeSpan.FromMinutes(2);

    public static void Register(PendingPairing pending)
    {
        lock (s_lock)
        {
            CleanupExpired_NoLock();
            // A duplicate id replaces the earlier entry in place.
            s_pending[pending.PendingPairingId] = pending;
            // The [..8] slice needs an id of at least eight characters; a shorter id throws here,
            // after the entry is already stored.
            Logger.Log($"PairingRegistry: registered {pending.PendingPairingId[..8]}... " +
                       $"(active: {s_pending.Count})");
        }
    }

    public static PendingPairing? Peek(string pendingPairingId)
    {
        lock (s_lock)
        {
            CleanupExpired_NoLock();
            s_pending.TryGetValue(pendingPairingId, out var p);
            return p;
        }
    }

    public static PendingPairing? TakeAndRemove(string pendingPairingId)
    {
        lock (s_lock)
        {
            CleanupExpired_NoLock();
            // Lookup and removal happen under one lock, so only one caller can take a given
            // pairing.
            if (s_pending.TryGetValue(pendingPairingId, out var p))
            {
                s_pending.Remove(pendingPairingId);
                return p;
            }
            return null;
        }
    }

    private static void CleanupExpired_NoLock()
    {
        // Ids are gathered first because removing from the dictionary while enumerating it would
        // make the enumerator throw.
        var expired = new List<string>();
        foreach (var (id, p) in s_pending)
            if (p.IsExpired(s_maxAge))
                expired.Add(id);
        foreach (var id in expired)
        {
            Logger.Warn($"PairingRegistry: expiring {id[..8]}...");
            s_pending[id].Transport.DisposeAsync();
            s_pending.Remove(id);
        }
    }
}
