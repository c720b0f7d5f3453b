using SolraNo.NativeHost.Identity;
using SolraNo.NativeHost.Session;
using SolraNo.NativeHost.Util;

namespace SolraNo.NativeHost.Stick;

/// <summary>
/// Process-wide cache of one stick transport and its secure session.
///   - The transport is reopened when the port changes, it is no longer open,
///     or the session has faulted
///   - The session is re-established when it is missing, faulted, belongs to
///     another pairing, or is older than <see cref="MaxSessionAge"/>
/// Any failure while acquiring closes both, so the next request reopens cleanly.
/// </summary>
public static class StickSessionPool
{
    // Serializes AcquireAsync/CloseAsync decisions on the single shared
    // _transport/_session pair. An individual request's send→receive pair is
    // serialized separately by SecureVaultSession itself.
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private static SerialTransport? _transport;
    private static SecureVaultSession? _session;
    private static string? _port;
    private static string? _pairingId;
    private static DateTime _sessionEstablishedUtc = DateTime.MinValue;
    /// <summary>
    /// Forces a fresh session once the current one is older than this, even
    /// if it has not faulted.
    /// </summary>
    private static readonly TimeSpan MaxSessionAge = TimeSpan.FromSeconds(120);

    public static async Task<SecureVaultSession> AcquireAsync(
        string portName,
        ClientIdentity identity,
        PairedDevice pairing,
        CancellationToken ct = default)
    {
        portName = SolraNoPortDetector.ResolvePort(portName);
        await _lock.WaitAsync(ct);
        try
        {
            if (_transport != null)
            {
                // Port switched, or transport died → close old, reopen new
                if (!_transport.IsOpen || !string.Equals(_port, portName, StringComparison.OrdinalIgnoreCase) || (_session?.Faulted ?? false))
                    await CloseInternalAsync();
            }

            if (_transport == null)
            {
                _transport = new SerialTransport(portName);
                _port      = portName;
                _session   = null;
            }

            if (_session == null || _session.Faulted
                || !string.Equals(_pairingId, pairing.PairingId, StringComparison.OrdinalIgnoreCase)
                || (DateTime.UtcNow - _sessionEstablishedUtc) > MaxSessionAge)
            {
                if (_session != null)
                {
                    try { await _session.DisposeAsync(); } catch { }
                    _session = null;
                }
                _session   = await SessionEstablisher.EstablishAsync(_transport, identity, pairing, ct);
                _pairingId = pairing.PairingId;
                _sessionEstablishedUtc = DateTime.UtcNow;
            }

            return _session;
        }
        catch
        {
            await CloseInternalAsync();
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    public static async Task CloseAsync()
    {
        await _lock.WaitAsync();
        try
        {
            await CloseInternalAsync();
        }
        finally
        {
            _lock.Release();
        }
    }

    private static async Task CloseInternalAsync()
    {
        if (_session != null)
        {
            try { await _session.DisposeAsync(); } catch { }
            _session = null;
        }

        if (_transport != null) {
            try { await _transport.DisposeAsync(); } catch { }
            _transport = null;
        }

        _port      = null;
        _pairingId = null;
    }
}
