/*
 * Decides whether a saved pairing may be reused with the requested server and tenant, and whether
 * a pairing claim belongs to the expected tenant.
 */
using System;

namespace Brimezo.PrintAgent;

internal static class BindingGuard
{
    /// <summary>
    /// Returns null when reuse is allowed, otherwise the message to show. Servers compare
    /// case-insensitively with trailing slashes ignored, and a missing current tenant fails
    /// whenever a tenant is expected.
    /// </summary>
    public static string ValidateExisting(bool paired, string configuredServer, Guid? currentTenant,
        string requestedServer, Guid? expectedTenant)
    {
        if (!paired) return null;
        if (requestedServer is not null
            && !string.Equals(configuredServer.TrimEnd('/'), requestedServer.TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase))
            return "El agente ya está vinculado a otro servidor. Desvincúlelo explícitamente desde su icono antes de cambiarlo.";
        if (expectedTenant.HasValue && currentTenant != expectedTenant)
            return "La empresa del agente existente es distinta o no se puede verificar. Desvincúlelo explícitamente y vuelva a vincularlo con esta empresa.";
        return null;
    }

    /// <summary>
    /// With no expected tenant, any claim passes; otherwise the claimed tenant must be non-empty
    /// and equal to the expected one.
    /// </summary>
    public static bool AcceptClaim(Guid? expectedTenant, Guid? claimedTenant) =>
        !expectedTenant.HasValue || (claimedTenant is { } tenant
            && tenant != Guid.Empty && tenant == expectedTenant.Value);
}
