/*
 * Declares the shared device roles, release channels, modules and pairing states, plus the API
 * base path and header names used for device enrollment requests.
 */
using System.Text.Json.Serialization;

namespace BravoTro.Core;

public enum DeviceRole { Office, RestaurantServer, Cashier, Kitchen, Waiter, Support }
public enum ReleaseChannel { Development, Beta, Production }
public enum Module { RestaurantOperations, Printing, RemoteSupport }
public enum PairingStatus { Pending, Approved, Completed }

public static class EnrollmentProtocol
{
    public const string BasePath = "api/bravotro";
    public const string DeviceHeader = "X-Brimezo-Device";
    public const string TokenHeader = "X-Brimezo-Device-Token";
}
