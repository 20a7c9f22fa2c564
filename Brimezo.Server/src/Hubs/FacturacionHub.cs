/*
 * Adds the calling connection to a SignalR group named by the given request id.
 */
using Microsoft.AspNetCore.SignalR;

namespace Brimezo.Server.Hubs
{
    public class FacturacionHub : Hub
    {
        public async Task SuscribirSolicitud(string solicitudId)
        {
            await Groups.AddToGroupAsync(Context.ConnectionId, solicitudId);
        }
    }
}
