namespace BravoTro.Core;

/// <summary>A trusted application installation (or the operator's computer) on this network.</summary>
public sealed record AppDevice(
    Guid DeviceId,
    string Name,
    string SiteName,
    string AppVersion,
    DeviceRole Role,
    bool HandlesPrinting,
    string? RestaurantUrl,
    DateTimeOffset CreatedAt,
    DateTimeOffset? RevokedAt,
    bool Claimed);
