/*
 * Applies HTTPS redirection to every request except GET or HEAD health checks on /healthz or
 * /readyz. These are exempt only in local restaurant mode, with no path base, when both ends of
 * the connection are loopback.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Brimezo.Server.Services.Restaurante;

public static class LocalRestaurantHealthEndpoints
{
    public static IApplicationBuilder UseRestaurantHttpsRedirection(
        this IApplicationBuilder app, bool localRestaurant)
        => app.UseWhen(context => !IsLoopbackProbe(context, localRestaurant), branch => branch.UseHttpsRedirection());

    private static bool IsLoopbackProbe(HttpContext context, bool localRestaurant)
        => localRestaurant && context.Request.PathBase == PathString.Empty && (HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method)) &&
            (context.Request.Path.Equals("/readyz", StringComparison.Ordinal) || context.Request.Path.Equals("/healthz", StringComparison.Ordinal)) &&
            Loopback(context.Connection.LocalIpAddress) && Loopback(context.Connection.RemoteIpAddress);

    private static bool Loopback(System.Net.IPAddress? address)
        => address is not null && System.Net.IPAddress.IsLoopback(
            address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address);
}
