/*
 * Checks a signed release catalog and turns it into a per-component lookup of downloadable
 * packages. ReleaseCatalogVerifier decodes the Base64 envelope and verifies an RSA-PSS SHA-256
 * signature over the raw payload bytes. Only after that does it deserialize the payload and
 * validate the schema, channel, time window and each package's metadata. Once every check passes,
 * it builds a VerifiedReleaseCatalog. That class has an internal constructor, so code outside this
 * assembly obtains instances only through Verify or VerifyInstalled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using BravoTro.Core;

namespace BravoTro.Installation;

public sealed record CatalogPackage(Component Component, string Version, string FileName, string Url, long Length, string Sha256, PackageFormat Format, bool UnsignedPilot, string? PublisherThumbprint = null);
public sealed record ReleaseCatalog(int SchemaVersion, ReleaseChannel Channel, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, CatalogPackage[] Packages);
public sealed record SignedCatalog(string PayloadBase64, string SignatureBase64);

public sealed class VerifiedReleaseCatalog {
    private readonly Dictionary<Component, CatalogPackage> packages;
    public ReleaseChannel Channel { get; }
    public DateTimeOffset ExpiresAt { get; }
    /// <summary>
    /// Each read builds a new array from the dictionary, so callers cannot change the stored map
    /// through it.
    /// </summary>
    public IReadOnlyCollection<CatalogPackage> Packages => packages.Values.ToArray();
    internal SignedCatalog Envelope { get; }
    internal VerifiedReleaseCatalog(ReleaseCatalog catalog, SignedCatalog envelope) {
        Envelope = envelope;
        Channel = catalog.Channel;
        ExpiresAt = catalog.ExpiresAt;
        // ToDictionary throws on repeated components, but VerifyCore rejects duplicates before it
        // reaches this constructor.
        packages = catalog.Packages.ToDictionary(x => x.Component);
    }
    /// <summary>
    /// A component missing from the catalog raises an exception rather than returning null, so
    /// callers never get an absent package silently.
    /// </summary>
    public CatalogPackage Get(Component component) =>
        packages.TryGetValue(component, out var result) ? result : throw new InvalidDataException($"No verified release is available for {component}.");
}

public static partial class ReleaseCatalogVerifier {
    /// <summary>
    /// The name must start with a letter or digit and be 1 to 96 characters of letters, digits,
    /// dot, underscore or hyphen, so it cannot contain path separators.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,95}$", RegexOptions.CultureInvariant)] private static partial Regex SafeName();
    [GeneratedRegex("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant)] private static partial Regex Sha256Pattern();
    public static VerifiedReleaseCatalog Verify(SignedCatalog envelope, RSA trustedKey, ReleaseChannel expectedChannel, DateTimeOffset now) =>
        VerifyCore(envelope, trustedKey, expectedChannel, now, true);
    /// <summary>
    /// Passes requireCurrent as false, so an already expired catalog is accepted as long as its own
    /// issue and expiry dates are consistent.
    /// </summary>
    public static VerifiedReleaseCatalog VerifyInstalled(SignedCatalog envelope, RSA trustedKey, ReleaseChannel expectedChannel, DateTimeOffset now) =>
        VerifyCore(envelope, trustedKey, expectedChannel, now, false);
    private static VerifiedReleaseCatalog VerifyCore(SignedCatalog envelope, RSA trustedKey, ReleaseChannel expectedChannel, DateTimeOffset now, bool requireCurrent) {
        // Size limits are checked on the Base64 text before any decoding or signature work is
        // done.
        if (envelope.PayloadBase64 is null || envelope.SignatureBase64 is null || envelope.PayloadBase64.Length > 128*1024 || envelope.SignatureBase64.Length > 2048) throw new InvalidDataException("Invalid release catalog size.");
        var payload = Convert.FromBase64String(envelope.PayloadBase64);
        // The signature covers the exact decoded bytes, so any JSON change invalidates it; keys
        // under 2048 bits are refused before verification.
        if (trustedKey.KeySize < 2048 || !trustedKey.VerifyData(payload, Convert.FromBase64String(envelope.SignatureBase64), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new CryptographicException("Release catalog signature is invalid.");
        var catalog = JsonSerializer.Deserialize<ReleaseCatalog>(payload, PolicyCodec.CreateOptions()) ?? throw new InvalidDataException("Missing release catalog.");
        // For example, a catalog that expired yesterday but was issued before now fails Verify and
        // passes VerifyInstalled, while a future IssuedAt fails both.
        if (catalog.SchemaVersion != 1 || catalog.Channel != expectedChannel || !Enum.IsDefined(catalog.Channel) || catalog.IssuedAt > now || ((requireCurrent && catalog.ExpiresAt <= now) || catalog.ExpiresAt <= catalog.IssuedAt)) throw new InvalidDataException("Release catalog is invalid for this environment or time.");
        // At most four packages are allowed, and the Distinct count must equal the array length,
        // so no component appears twice.
        if (catalog.Packages is null || catalog.Packages.Length > 4 || catalog.Packages.Select(x => x.Component).Distinct().Count() != catalog.Packages.Length) throw new InvalidDataException("Invalid or duplicate components.");
        foreach (var package in catalog.Packages) {
            // Core can never be delivered as a package, and Length must be between 1 byte and 4
            // GiB.
            if (!Enum.IsDefined(package.Component) || !Enum.IsDefined(package.Format) || package.Component == Component.Core || package.Version is null || !SafeName().IsMatch(package.Version) || package.Version is "." or ".." || package.FileName is null || !SafeName().IsMatch(package.FileName) || package.FileName is "." or ".." || package.Length <= 0 || package.Length > 4L*1024*1024*1024 || package.Sha256 is null || !Sha256Pattern().IsMatch(package.Sha256)) throw new InvalidDataException("Invalid component package metadata.");
            if (!Uri.TryCreate(package.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)) throw new InvalidDataException("Release downloads require HTTPS URLs without embedded credentials.");
            // The Executable format is allowed for the Support component and required for it;
            // every other component must use a different format.
            if ((package.Format == PackageFormat.Executable) != (package.Component == Component.Support)) throw new InvalidDataException("Unsupported component package format.");
            // An unsigned pilot is allowed only on the Development channel with no thumbprint; any
            // other package must pin a 40-hex-character publisher thumbprint.
            if (package.UnsignedPilot) {
                if (catalog.Channel != ReleaseChannel.Development || package.PublisherThumbprint is not null) throw new InvalidDataException("Unsigned pilot packages are allowed only in Dev.");
            } else if (package.PublisherThumbprint is null || !Regex.IsMatch(package.PublisherThumbprint, "^[A-Fa-f0-9]{40}$")) throw new InvalidDataException("A pinned Authenticode publisher is required.");
        }
        return new VerifiedReleaseCatalog(catalog, envelope);
    }
}
