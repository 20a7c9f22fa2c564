// net48 lacks X509Certificate2.MatchesHostname (.NET 7+): the same rule, read from the subjectAltName extension.
#if NETFRAMEWORK
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace BravoTro.Core;

internal static class X509HostnameNet48
{
    public static bool MatchesHostname(this X509Certificate2 certificate, string hostname, bool allowWildcards = true, bool allowCommonName = true)
    {
        var names = new List<string>();
        var addresses = new List<IPAddress>();
        foreach (var extension in certificate.Extensions)
        {
            if (extension.Oid?.Value != "2.5.29.17") continue;
            var sequence = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (sequence.HasData)
            {
                var tag = sequence.PeekTag();
                if (tag == new Asn1Tag(TagClass.ContextSpecific, 2)) names.Add(sequence.ReadCharacterString(UniversalTagNumber.IA5String, tag));
                else if (tag == new Asn1Tag(TagClass.ContextSpecific, 7)) addresses.Add(new IPAddress(sequence.ReadOctetString(tag)));
                else sequence.ReadEncodedValue();
            }
        }
        if (IPAddress.TryParse(hostname.Trim('[', ']'), out var address)) return addresses.Contains(address);
        if (names.Count == 0 && allowCommonName && certificate.GetNameInfo(X509NameType.SimpleName, false) is { Length: > 0 } commonName)
            names.Add(commonName);
        hostname = hostname.TrimEnd('.');
        var dot = hostname.IndexOf('.');
        return names.Any(name => string.Equals(name.TrimEnd('.'), hostname, StringComparison.OrdinalIgnoreCase) ||
            allowWildcards && name.StartsWith("*.", StringComparison.Ordinal) && dot > 0 &&
            string.Equals(name.Substring(2).TrimEnd('.'), hostname.Substring(dot + 1), StringComparison.OrdinalIgnoreCase));
    }
}
#endif
