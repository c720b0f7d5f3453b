namespace SolraNo.NativeHost.Identity;

/// <summary>
/// Which identity file the host uses: identity.json (Production) or identity.dev.json (Dev).
/// Persisted by <see cref="ModeStore"/>.
/// </summary>
public enum IdentityMode
{
    Production,
    Dev,
}
