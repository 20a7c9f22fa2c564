namespace Brimezo.Server.Services.Impresion;

/// <summary>
/// Avisa en tiempo real a los agentes de impresión por SignalR (ver
/// <c>ImpresionHub</c>). Las reglas de a quién se le avisa usan
/// <c>HubConnectionContext.Features</c> (flexible) en lugar de los
/// extensores tipados con políticas de autorización, que ASPNETCORE_SIGNALR
/// no evalúa al enviar por el IHubContext — mismo motivo que el monitor de
/// conciliación en <c>ConciliacionBrokerService</c> hace comparando la
/// propiedad <c>rol</c> del usuario contra "Admin" a mano.
/// </summary>
public interface INotificadorAgentes
{
    /// <summary>Solo a ese agente en específico (reintimprimir un trabajo).</summary>
    Task TrabajoNuevoAsync(Guid agenteId, Guid trabajoId);

    /// <summary>Que se desconecte por completo (dejó de ser admin en Users).</summary>
    Task RevocadoAsync(Guid agenteId);
}
