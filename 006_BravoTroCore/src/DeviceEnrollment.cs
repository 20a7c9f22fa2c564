/*
 * Declares the shared device roles, release channels, modules and pairing states, plus the API
 * base path and header names used for device enrollment requests.
 */
using System.Text.Json.Serialization;

namespace BravoTro.Core;

public enum DeviceRole { Office, RestaurantServer, Cashier, Kitchen, Waiter }
public enum ReleaseChannel { Dev, Beta, Production }
public enum Module { Restaurant, Printing, Support }
public enum PairingStatus { Pending, Paired, Expired }

public static class EnrollmentProtocol
{
    public const string BasePath = "api/bravotro";
    public const string DeviceHeader = "X-Brimezo-Device";
    public const string TokenHeader = "X-Brimezo-Device-Token";
}
