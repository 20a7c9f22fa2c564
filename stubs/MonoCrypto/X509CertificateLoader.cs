/*
 * Stand-in for Microsoft.Bcl.Cryptography's X509CertificateLoader (.NET 9 API for older
 * frameworks), whose net462 build calls crypt32.dll and so fails on Mono. It accepts exactly one
 * X.509 certificate (DER, or PEM text) as the original does, checked by BouncyCastle's parser, and
 * refuses other formats such as PKCS#12, which the X509Certificate2 constructor would also take.
 */
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography.X509Certificates;

public static class X509CertificateLoader
{
    public static X509Certificate2 LoadCertificate(byte[] data)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        BcCertificate parsed;
        try { parsed = new X509CertificateParser().ReadCertificate(data); }
        catch (Exception ex) when (ex is not CryptographicException) { throw new CryptographicException("The data is not a valid X.509 certificate.", ex); }
        if (parsed is null) throw new CryptographicException("The data is not a valid X.509 certificate.");
        return new X509Certificate2(parsed.GetEncoded());
    }
}
