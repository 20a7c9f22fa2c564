// net48 lacks X509Certificate2.CreateFromPem (.NET 5+): the same for one CERTIFICATE block.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BravoTro.Windows;

internal static class X509PemNet48
{
    /// <summary>
    /// The extension block lets callers write X509Certificate2.CreateFromPem as if it were a static
    /// member of the certificate type.
    /// </summary>
    extension(X509Certificate2)
    {
        public static X509Certificate2 CreateFromPem(string certPem)
        {
            const string begin = "-----BEGIN CERTIFICATE-----", end = "-----END CERTIFICATE-----";
            // The end marker is searched for only after the begin marker, so only the first block
            // is read; with no begin marker, stop is -1 and the exception below follows.
            int start = certPem.IndexOf(begin, StringComparison.Ordinal), stop = start < 0 ? -1 : certPem.IndexOf(end, start, StringComparison.Ordinal);
            if (stop < 0) throw new CryptographicException("The contents do not contain a PEM with a CERTIFICATE label.");
            // Line breaks between the markers are skipped by Convert.FromBase64String.
            return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certPem.Substring(start + begin.Length, stop - start - begin.Length)));
        }
    }
}
