/*
 * Stand-in for X509Certificate2.GetECDsaPublicKey (System.Core), which throws
 * NotImplementedException on Mono, and GetRSAPublicKey, which on Mono throws NotSupportedException
 * for a certificate whose key is not RSA instead of returning null. It is declared in namespace BravoTro.Core so that, in the net48
 * build, calls from that namespace bind here before System.Core's extension; off Mono it hands on
 * to the framework. On Mono the key is read by BouncyCastle and returned as BouncyCastleECDsa
 * (null when the certificate's key is not EC, as in the framework).
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MonoCrypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;

namespace BravoTro.Core;

public static class MonoCertificateKeys
{
    public static RSA GetRSAPublicKey(this X509Certificate2 certificate) =>
        !Registration.IsMono || certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1" ? RSACertificateExtensions.GetRSAPublicKey(certificate) : null;

    public static ECDsa GetECDsaPublicKey(this X509Certificate2 certificate)
    {
        if (!Registration.IsMono) return ECDsaCertificateExtensions.GetECDsaPublicKey(certificate);
        return new X509CertificateParser().ReadCertificate(certificate.RawData).GetPublicKey() is ECPublicKeyParameters key ? new BouncyCastleECDsa(key) : null;
    }
}
