/*
 * Checks a restaurant server's HTTPS address and the certificate approved for it. Origin reduces
 * an approved address to its scheme, host and port, and SameOrigin compares a request against that
 * result. Inspect parses DER bytes and enforces the rules on host, validity window, leaf status,
 * usage and key strength, then returns a SHA-256 fingerprint and the validity window. Matches
 * chains these checks and returns false for any expected failure instead of throwing.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BravoTro.Core;

public sealed record RegisterRestaurantCertificateRequest(string RestaurantUrl, string CertificateDerBase64);

public sealed record RestaurantCertificateInfo(string Sha256, DateTimeOffset NotBefore, DateTimeOffset NotAfter);

public static class RestaurantCertificateTrust
{
    /// <summary>
    /// Inspect rejects anything over 16384 bytes or under 64 bytes before parsing.
    /// </summary>
    public const int MaximumDerBytes = 16 * 1024;

    public static Uri Origin(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
            (uri.AbsolutePath != "/" && uri.AbsolutePath != "/restaurante-local/index.html"))
            throw new InvalidDataException("Use the exact HTTPS restaurant address without credentials or parameters.");
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }
    /// <summary>
    /// The path and query of actual are ignored, and host names are compared in their IDN form
    /// regardless of case.
    /// </summary>
    public static bool SameOrigin(Uri expected, Uri actual) =>
        actual.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(actual.UserInfo) &&
        string.Equals(expected.IdnHost, actual.IdnHost, StringComparison.OrdinalIgnoreCase) && expected.Port == actual.Port;

    public static RestaurantCertificateInfo Inspect(byte[] der, Uri origin, DateTimeOffset now)
    {
        if (der.Length is < 64 or > MaximumDerBytes) throw new InvalidDataException("Invalid certificate size.");
        using var certificate = X509CertificateLoader.LoadCertificate(der);
        // The byte comparison ensures the fingerprint computed later covers exactly the parsed
        // certificate. Host matching has wildcards and the common-name fallback turned off.
        if (certificate.HasPrivateKey || !certificate.RawData.AsSpan().SequenceEqual(der) ||
            !certificate.MatchesHostname(origin.IdnHost, false, false))
            throw new CryptographicException("Certificate does not identify the approved restaurant host.");
        // Both bounds are converted to UTC so that comparing them with now does not depend on the
        // machine's offset.
        var notBefore = new DateTimeOffset(certificate.NotBefore.ToUniversalTime());
        var notAfter = new DateTimeOffset(certificate.NotAfter.ToUniversalTime());
        if (notBefore > now || notAfter <= now || notAfter <= notBefore)
            throw new CryptographicException("Certificate is outside its validity period.");
        // A duplicated extension makes SingleOrDefault throw InvalidOperationException, which
        // Matches turns into false.
        var basic = certificate.Extensions.OfType<X509BasicConstraintsExtension>().SingleOrDefault();
        var usage = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().SingleOrDefault();
        if (basic is null || basic.CertificateAuthority || usage is null ||
            !usage.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(x => x.Value == "1.3.6.1.5.5.7.3.1"))
            throw new CryptographicException("A server-authentication leaf certificate is required.");
        using var rsa = certificate.GetRSAPublicKey();
        using var ec = certificate.GetECDsaPublicKey();
        // One strong key is enough: an RSA key of 1024 bits with no ECDSA key fails.
        if ((rsa is null || rsa.KeySize < 2048) && (ec is null || ec.KeySize < 256))
            throw new CryptographicException("Certificate key is too weak.");
        // The fingerprint is 64 uppercase hex characters.
        return new RestaurantCertificateInfo(Convert.ToHexString(SHA256.HashData(der)), notBefore, notAfter);
    }

    /// <summary>Pure authorization predicate: address, fingerprint and expiry must all be approved.</summary>
    public static bool Matches(string approvedUrl, Uri request, string? expectedSha256, DateTimeOffset? notAfter,
        byte[] der, DateTimeOffset now)
    {
        try
        {
            var origin = Origin(approvedUrl);
            // These cheap checks run before any certificate parsing.
            if (!SameOrigin(origin, request) || expectedSha256 is null || expectedSha256.Length != 64 ||
                !expectedSha256.All(Uri.IsHexDigit) || notAfter is null || notAfter <= now) return false;
            var actual = Inspect(der, origin, now);
            // Expiry must match exactly, and the comparison of decoded bytes ignores the letter
            // case of the hex.
            return actual.NotAfter == notAfter &&
                CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expectedSha256), Convert.FromHexString(actual.Sha256));
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException or ArgumentException or InvalidOperationException)
        {
            // Only these exception types become false; any other exception propagates.
            return false;
        }
    }
}
