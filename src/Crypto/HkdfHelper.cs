using System.Security.Cryptography;

namespace SolraNo.NativeHost.Crypto;

/// <summary>HKDF-SHA256 (RFC 5869); a null salt is an empty one.</summary>
public static class HkdfHelper
{
    public static byte[] DeriveSha256(byte[] ikm, byte[]? salt, byte[] info, int outputLength)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, outputLength, salt ?? [], info);
}
