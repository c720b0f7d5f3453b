using System.Security.Cryptography;

namespace SolraNo.NativeHost.Crypto;

/// <summary>
/// NIST P-256 helpers for the stick protocol. Public keys travel as 64 bytes X||Y
/// (no 04 prefix), ECDH yields the raw 32-byte X coordinate of the shared point, and
/// signatures are ECDSA with SHA-256 as 64 bytes r||s.
/// </summary>
public static class P256
{
    public static ECDiffieHellman GenerateEphemeral()
        => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public static byte[] ExportPublicKey64(ECDiffieHellman key)
    {
        var q = key.ExportParameters(includePrivateParameters: false).Q;
        if (q.X is not { Length: 32 } || q.Y is not { Length: 32 })
            throw new InvalidOperationException("P-256 export gave unexpected key sizes");
        return [.. q.X, .. q.Y];
    }

    /// <summary>Imports a 64-byte X||Y public key; use its <c>PublicKey</c> for ECDH.</summary>
    public static ECDiffieHellman ImportPublicKeyEcdh(byte[] pub64)
        => ECDiffieHellman.Create(ToParameters(pub64));

    public static byte[] EcdhRaw(ECDiffieHellman privateKey, ECDiffieHellmanPublicKey otherPublicKey)
        => privateKey.DeriveRawSecretAgreement(otherPublicKey);

    public static bool VerifySignature(byte[] pub64, byte[] message, byte[] signature64)
    {
        using var ecdsa = ECDsa.Create(ToParameters(pub64));
        return ecdsa.VerifyData(message, signature64, HashAlgorithmName.SHA256);
    }

    private static ECParameters ToParameters(byte[] pub64)
    {
        if (pub64.Length != 64)
            throw new ArgumentException($"P-256 public key must be 64 bytes (got {pub64.Length})");
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = pub64[..32], Y = pub64[32..] },
        };
    }
}
