/*
 * Maps each SignalR connection to its user's email claim, giving null when no email claim exists.
 */
using Microsoft.AspNetCore.SignalR;

namespace Brimezo.Server.Helpers
{
    public class MapeoConexionHubAspUser : IUserIdProvider
    {
        public virtual string GetUserId(HubConnectionContext connection)
        {
            return connection.User?.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value;
        }
    }
}
