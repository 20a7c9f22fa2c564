/*
 * Plain immutable records carry installer data: options going in, progress reported while work
 * runs, and per-component outcomes gathered into a result whose success is derived from those
 * outcomes.
 */
using BravoTro.Core;

namespace BravoTro.Installation;

public sealed record InstallationOptions(
    Uri? RestaurantBaseUri = null,
    Uri? PrintServerUri = null,
    bool AllowUnsignedPilotPackages = false,
    bool EnablePrintAgentStartup = false,
    string? LocalPackageDirectory = null,
    string? PrintServerCertificateSha256 = null,
    DateTimeOffset? PrintServerCertificateExpiresAt = null);

public sealed record InstallationProgress(
    Component Component,
    string Stage,
    long BytesCompleted = 0,
    long? TotalBytes = null);

public sealed record InstalledComponent(
    Component Component,
    string Version,
    string Directory,
    string LaunchTarget,
    InstallationState State,
    string? Message,
    DateTimeOffset UpdatedAt,
    string? PackageSha256 = null,
    string? PrintServerUrl = null,
    Guid? TenantId = null,
    string? RestaurantUrl = null,
    string? PrintServerCertificateSha256 = null,
    DateTimeOffset? PrintServerCertificateExpiresAt = null);

public sealed record InstallationResult(
    IReadOnlyList<InstalledComponent> Components)
{
    /// <summary>
    /// True only when every component's state is Installed; an empty list also yields true, since
    /// All over no elements returns true.
    /// </summary>
    public bool Success => Components.All(x => x.State == InstallationState.Installed);
}
