namespace SolraNo.NativeHost.Crypto;

/// <summary>Crockford Base32, as the stick shows the pairing code on its display.</summary>
public static class CrockfordBase32
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>The first 40 bits of <paramref name="bits"/> as 8 characters, most significant first.</summary>
    public static string EncodeSas(byte[] bits)
    {
        if (bits.Length < 5) throw new ArgumentException("SAS needs at least 5 bytes");
        ulong v = 0;
        for (int i = 0; i < 5; i++) v = (v << 8) | bits[i];
        var sas = new char[8];
        for (int i = 7; i >= 0; i--, v >>= 5) sas[i] = Alphabet[(int)(v & 31)];
        return new string(sas);
    }
}
