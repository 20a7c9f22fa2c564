/*
 * Immutable records with value equality that carry pairing claims and approvals, signing-key
 * publication, tenant listing and module settings.
 */
using System;
using System.Text.Json;

namespace BravoTro.Core;

public sealed record PairingClaimRequest(
    Guid PairingId,
    string PollSecret);

/// <summary>
/// Only Status is required; every other member defaults to null, so a response may carry just a
/// status.
/// </summary>
public sealed record PairingClaimResponse(
    PairingStatus Status,
    Guid? TenantId = null,
    Guid? DeviceId = null,
    string? DeviceSecret = null,
    string? TenantName = null,
    string? SiteName = null,
    SignedPolicy? Policy = null);

/// <summary>
/// RestaurantUrl alone is optional, defaulting to null.
/// </summary>
public sealed record PairingApproveRequest(
    Guid TenantId,
    string Code,
    string DeviceName,
    string SiteName,
    DeviceRole Role,
    bool HandlesPrinting,
    string? RestaurantUrl = null);

public sealed record PublicKeyResponse(
    string KeyId,
    string PublicKeyPem,
    ReleaseChannel Channel);

public sealed record AppCompany(Guid TenantId, string Name);

public sealed record TenantModuleSettings(
    Guid TenantId,
    Module[] Modules,
    Guid Revision);

/// <summary>
/// Same Modules and Revision pair as TenantModuleSettings, without TenantId.
/// </summary>
public sealed record UpdateTenantModules(
    Module[] Modules,
    Guid Revision);
