using Microsoft.AspNetCore.SignalR;
using Brimezo.Server.Hubs;
using Brimezo.Shared.Impresion;

namespace Brimezo.Server.Services.Impresion;

/// <summary>
/// <see cref="INotificadorAgentes"/> sobre el <see cref="PrintAgentHub"/>: cada aviso va al grupo
/// del agente (<see cref="ConexionesAgentes.Grupo"/>).
/// </summary>
public class NotificadorAgentesSignalR : INotificadorAgentes
{
    private readonly IHubContext<PrintAgentHub> hub;

    public NotificadorAgentesSignalR(IHubContext<PrintAgentHub> hub) => this.hub = hub;

    public Task TrabajoNuevoAsync(Guid agenteId, Guid trabajoId) =>
        hub.Clients.Group(ConexionesAgentes.Grupo(agenteId))
            .SendAsync(ProtocoloAgenteImpresion.EventoTrabajoNuevo, trabajoId);

    public Task RevocadoAsync(Guid agenteId) =>
        hub.Clients.Group(ConexionesAgentes.Grupo(agenteId))
            .SendAsync(ProtocoloAgenteImpresion.EventoRevocado);
}
