/*
 * Carries the certificate both as Base64 DER and as its SHA-256 hash.
 */
namespace BravoTro.Installation;

public sealed record RestaurantTrustReceipt(
    string RestaurantUrl,
    string TlsCertificateDerBase64,
    string TlsCertificateSha256,
    Guid TenantId);
