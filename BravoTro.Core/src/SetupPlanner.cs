/*
 * Checks a verified device policy against the chosen device selection, then builds the ordered
 * list of components to install and setup notes. Every check runs before any list is built and
 * throws InvalidOperationException at the first failure, so a rejected call never returns a
 * partial plan. Tenant, device and release channel in the result always come from the policy, not
 * from the selection.
 */
using System;
using System.Collections.Generic;

namespace BravoTro.Core;

public enum Component
{
    RestaurantServer,
    RestaurantWorkstation,
    PrintAgent,
    Support,
    Core
}

public enum StartBehavior
{
    WindowsService,
    UserSignIn,
    UserRequest
}

public sealed record SetupPlan(
    Guid TenantId,
    Guid DeviceId,
    ReleaseChannel Channel,
    IReadOnlyList<PlannedComponent> Components,
    IReadOnlyList<string> Notes);

public static class SetupPlanner
{
    public static SetupPlan Create(
        VerifiedDevicePolicy policy,
        DeviceSelection selection,
        DateTimeOffset now,
        bool online)
    {
        if (!online)
        {
            throw new InvalidOperationException("New setup requires a connection to Brimezo.");
        }
        // An expiry time equal to now already counts as expired.
        if (policy.ExpiresAt <= now)
        {
            throw new InvalidOperationException("Refresh the device policy before changing setup.");
        }
        // IsDefined rejects numbers cast to DeviceRole that are not declared members before the
        // policy is consulted.
        if (!Enum.IsDefined(selection.Role) || !policy.Allows(selection.Role))
        {
            throw new InvalidOperationException("This device role is not authorized.");
        }
        // A null approved role leaves the choice open, but a set one must match exactly; the
        // printing check below follows the same pattern.
        if (policy.ApprovedRole is { } approvedRole && approvedRole != selection.Role)
        {
            throw new InvalidOperationException("The administrator approved a different device role.");
        }
        if (policy.HandlesPrinting is { } approvedPrinting &&
            approvedPrinting != selection.HandlesPrinting)
        {
            throw new InvalidOperationException("The administrator approved a different printer assignment.");
        }
        // Every role except Office needs the Restaurant module, so a Cashier selection with
        // Restaurant disabled throws here.
        if (selection.Role != DeviceRole.Office && !policy.Enables(Module.RestaurantOperations))
        {
            throw new InvalidOperationException("Restaurant is not enabled for this company.");
        }
        if (selection.HandlesPrinting && !policy.Enables(Module.Printing))
        {
            throw new InvalidOperationException("Printing is not enabled for this company.");
        }

        var components = new List<PlannedComponent>();
        var notes = new List<string>();

        // Server and workstation are mutually exclusive, and Office gets neither, so an Office
        // device without printing or support gets an empty component list.
        if (selection.Role == DeviceRole.RestaurantServer)
        {
            components.Add(new(Component.RestaurantServer, StartBehavior.WindowsService, true));
            notes.Add("Requires isolated SQL/Mongo databases, protected configuration, LAN HTTPS and backup checks.");
        }
        else if (selection.Role != DeviceRole.Office)
        {
            components.Add(new(Component.RestaurantWorkstation, StartBehavior.UserRequest, false));
            notes.Add("Uses the restaurant's existing LAN server; no local database installation.");
        }

        // Printing is added on top of any role, including Office.
        if (selection.HandlesPrinting)
        {
            components.Add(new(Component.PrintAgent, StartBehavior.UserSignIn, false));
            notes.Add("Pair the printer agent separately with this same company and intended server; Windows user session required.");
        }

        if (policy.Enables(Module.RemoteSupport))
        {
            components.Add(new(Component.Support, StartBehavior.UserRequest, false));
        }

        // Always appended last, so the notes list is never empty.
        notes.Add("Application APIs must still enforce current company membership and staff permissions.");

        return new SetupPlan(
            policy.TenantId,
            policy.DeviceId,
            policy.Channel,
            components.AsReadOnly(),
            notes.AsReadOnly());
    }
}
