// net48 RSA lacks SubjectPublicKeyInfo import/export and ImportFromPem (.NET Core 3.0+/.NET 5+): the
// same for RSA public keys, over ImportParameters/ExportParameters.
#if NETFRAMEWORK
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace BravoTro.Core;

public static class RsaKeyNet48
{
    const string RsaOid = "1.2.840.113549.1.1.1";

    public static void ImportSubjectPublicKeyInfo(this RSA rsa, ReadOnlySpan<byte> source, out int bytesRead)
    {
        var encoded = new AsnReader(source.ToArray(), AsnEncodingRules.DER).ReadEncodedValue();
        var info = new AsnReader(encoded, AsnEncodingRules.DER).ReadSequence();
        var algorithm = info.ReadSequence();
        if (algorithm.ReadObjectIdentifier() != RsaOid) throw new CryptographicException("The key is not an RSA public key.");
        var key = new AsnReader(info.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        rsa.ImportParameters(new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) });
        bytesRead = encoded.Length;
    }

    public static byte[] ExportSubjectPublicKeyInfo(this RSA rsa)
    {
        var parameters = rsa.ExportParameters(false);
        var key = new AsnWriter(AsnEncodingRules.DER);
        using (key.PushSequence()) { key.WriteIntegerUnsigned(parameters.Modulus); key.WriteIntegerUnsigned(parameters.Exponent); }
        var info = new AsnWriter(AsnEncodingRules.DER);
        using (info.PushSequence())
        {
            using (info.PushSequence()) { info.WriteObjectIdentifier(RsaOid); info.WriteNull(); }
            info.WriteBitString(key.Encode());
        }
        return info.Encode();
    }

    /// <summary>Reads the first "PUBLIC KEY" block of the text.</summary>
    public static void ImportFromPem(this RSA rsa, string input)
    {
        const string begin = "-----BEGIN PUBLIC KEY-----", end = "-----END PUBLIC KEY-----";
        int start = input.IndexOf(begin, StringComparison.Ordinal), stop = start < 0 ? -1 : input.IndexOf(end, start, StringComparison.Ordinal);
        if (stop < 0) throw new ArgumentException("No supported key formats were found.", nameof(input));
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(input.Substring(start + begin.Length, stop - start - begin.Length)), out _);
    }

    static byte[] Unsigned(ReadOnlyMemory<byte> value)
    {
        var span = value.Span;
        while (span.Length > 1 && span[0] == 0) span = span.Slice(1);
        return span.ToArray();
    }
}
#endif
