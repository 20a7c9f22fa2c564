/*
 * Verifies a signed device policy and exposes its settings, and defines the messages that start
 * pairing. Verify runs in a fixed order: size limits, base64 decoding, the RSA signature check
 * over the raw payload bytes, strict JSON parsing, and then checks on identity, dates, enums,
 * lengths, the restaurant URL and the certificate binding. Only a policy that passes every check
 * becomes a VerifiedDevicePolicy, whose module and role sets answer Enables and Allows.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravoTro.Core;

/// <summary>
/// Every parameter after AllowedRoles defaults to null, so a payload may omit those properties.
/// </summary>
public sealed record DevicePolicy(
    int SchemaVersion,
    Guid TenantId,
    Guid DeviceId,
    ReleaseChannel Channel,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    Module[] Modules,
    DeviceRole[] AllowedRoles,
    string? SiteName = null,
    string? RestaurantUrl = null,
    DeviceRole? ApprovedRole = null,
    bool? HandlesPrinting = null,
    string? TenantName = null,
    string? RestaurantCertificateSha256 = null,
    DateTimeOffset? RestaurantCertificateExpiresAt = null);

/// <summary>
/// The signature covers the decoded payload bytes exactly as sent, not JSON re-serialized from the
/// parsed record.
/// </summary>
public sealed record SignedPolicy(string PayloadBase64, string SignatureBase64);

public static class PolicyCodec
{
    /// <summary>
    /// Enums are read as names, and any unknown property makes deserialization throw, so a signed
    /// payload cannot carry fields this record does not model.
    /// </summary>
    public static JsonSerializerOptions CreateOptions()
        => new()
        {
            Converters = { new JsonStringEnumConverter() },
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        };
}

/// <summary>
/// Verifies a detached RSA-PSS SHA-256 signature over a compact JSON payload.
/// </summary>
public sealed class VerifiedDevicePolicy
{
    private readonly HashSet<Module> modules;
    private readonly HashSet<DeviceRole> allowedRoles;

    public Guid TenantId { get; }
    public Guid DeviceId { get; }
    public ReleaseChannel Channel { get; }
    public DateTimeOffset ExpiresAt { get; }
    public string? SiteName { get; }
    public string? RestaurantUrl { get; }
    public DeviceRole? ApprovedRole { get; }
    public bool? HandlesPrinting { get; }
    public string? TenantName { get; }
    public string? RestaurantCertificateSha256 { get; }
    public DateTimeOffset? RestaurantCertificateExpiresAt { get; }

    /// <summary>
    /// Private, so an instance exists only after Verify has passed every check. SchemaVersion and
    /// IssuedAt are checked but not kept.
    /// </summary>
    private VerifiedDevicePolicy(DevicePolicy policy)
    {
        TenantId = policy.TenantId;
        DeviceId = policy.DeviceId;
        Channel = policy.Channel;
        ExpiresAt = policy.ExpiresAt;
        SiteName = policy.SiteName;
        RestaurantUrl = policy.RestaurantUrl;
        ApprovedRole = policy.ApprovedRole;
        HandlesPrinting = policy.HandlesPrinting;
        TenantName = policy.TenantName;
        RestaurantCertificateSha256 = policy.RestaurantCertificateSha256;
        RestaurantCertificateExpiresAt = policy.RestaurantCertificateExpiresAt;
        // The arrays are copied into new sets, so duplicate entries collapse and later changes to
        // the record's arrays do not reach this instance.
        modules = [.. policy.Modules];
        allowedRoles = [.. policy.AllowedRoles];
    }

    public bool Enables(Module module) => modules.Contains(module);
    public bool Allows(DeviceRole role) => allowedRoles.Contains(role);

    public static VerifiedDevicePolicy Verify(
        SignedPolicy envelope,
        RSA trustedPublicKey,
        Guid expectedTenant,
        Guid expectedDevice,
        ReleaseChannel expectedChannel,
        DateTimeOffset now)
    {
        // An unpaired device has empty ids, and without this check a policy that also carried
        // empty ids would match it.
        if (expectedTenant == Guid.Empty || expectedDevice == Guid.Empty)
            throw new InvalidDataException("A paired tenant and device are required.");

        // Reject oversized base64 before decoding.
        if (envelope.PayloadBase64.Length > 32768
            || envelope.SignatureBase64.Length > 2048)
            throw new InvalidDataException("Policy exceeds the size limit.");
        // Malformed base64 throws FormatException here rather than InvalidDataException.
        var payload = Convert.FromBase64String(envelope.PayloadBase64);
        var signature = Convert.FromBase64String(envelope.SignatureBase64);
        // Keys under 2048 bits are rejected before any verification. The 2048-character signature
        // limit allows at most 1536 decoded bytes.
        if (trustedPublicKey.KeySize < 2048 || !trustedPublicKey.VerifyData(
            payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("The policy signature is invalid.");

        // A payload that is the JSON literal null deserializes to null, which is rejected here.
        var policy = JsonSerializer.Deserialize<DevicePolicy>(
            payload, PolicyCodec.CreateOptions()) ?? throw new InvalidDataException("Missing device policy.");
        if (policy.SchemaVersion != 1
            || policy.TenantId != expectedTenant
            || policy.DeviceId != expectedDevice
            || policy.Channel != expectedChannel
            || !Enum.IsDefined(policy.Channel))
            throw new InvalidDataException("Policy does not match this paired device and environment.");
        // The validity window includes IssuedAt and excludes ExpiresAt. For example, with IssuedAt
        // 10:00 and ExpiresAt 12:00, a device checking at exactly 12:00 is refused.
        if (policy.IssuedAt > now || policy.ExpiresAt <= now || policy.ExpiresAt <= policy.IssuedAt)
            throw new InvalidDataException("Policy is not currently valid for setup.");
        // Missing arrays and numeric enum values outside the defined members are both rejected
        // before the constructor copies them.
        if (policy.Modules is null || policy.AllowedRoles is null
            || policy.Modules.Any(x => !Enum.IsDefined(x))
            || policy.AllowedRoles.Any(x => !Enum.IsDefined(x)))
            throw new InvalidDataException("Invalid module or device role.");
        if (policy.ApprovedRole is { } approvedRole && !Enum.IsDefined(approvedRole))
            throw new InvalidDataException("Invalid approved device role.");
        if (policy.SiteName?.Length > 120)
            throw new InvalidDataException("Site name is too long.");
        if (policy.TenantName?.Length > 250)
            throw new InvalidDataException("Company name is too long.");
        // Require TLS for the restaurant address; Dev permits loopback HTTP.
        if (policy.RestaurantUrl is { Length: > 0 } url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var restaurantUri)
                || !string.IsNullOrEmpty(restaurantUri.UserInfo)
                || !string.IsNullOrEmpty(restaurantUri.Fragment)
                || restaurantUri.Scheme != Uri.UriSchemeHttps
                    && (policy.Channel != ReleaseChannel.Development || restaurantUri.Scheme != Uri.UriSchemeHttp || !restaurantUri.IsLoopback))
                throw new InvalidDataException("Restaurant address must use HTTPS (Dev permits loopback HTTP).");
        }
        // The fingerprint and its expiry must be given together or left out together. Either one
        // alone throws.
        if ((policy.RestaurantCertificateSha256 is null) != !policy.RestaurantCertificateExpiresAt.HasValue)
            throw new InvalidDataException("Incomplete restaurant certificate binding.");
        if (policy.RestaurantCertificateSha256 is { } certificate)
        {
            // 64 hex characters encode the 32 bytes of a SHA-256 digest, and upper or lower case
            // is accepted.
            if (certificate.Length != 64 || !certificate.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid restaurant certificate fingerprint.");
            // The returned value is discarded, and the call is given an empty string when no URL
            // was supplied.
            RestaurantCertificateTrust.Origin(policy.RestaurantUrl ?? "");
        }
        return new VerifiedDevicePolicy(policy);
    }
}

public sealed record PairingStartRequest(
    string DeviceName,
    string AppVersion,
    ReleaseChannel Channel);

/// <summary>
/// Carries the identifiers and secret for one pairing attempt. None of the policy checks above
/// apply to it.
/// </summary>
public sealed record PairingStartResponse(
    Guid PairingId,
    string Code,
    string PollSecret,
    DateTimeOffset ExpiresAt);
