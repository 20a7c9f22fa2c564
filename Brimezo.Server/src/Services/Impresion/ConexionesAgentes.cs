using System.Collections.Concurrent;

namespace Brimezo.Server.Services.Impresion;

/// <summary>
/// Registro en memoria de las conexiones vivas al hub de agentes (singleton). Un agente puede
/// tener varias conexiones a la vez; está en línea mientras le quede alguna.
/// </summary>
public class ConexionesAgentes
{
    private readonly ConcurrentDictionary<string, Guid> conexiones = new();

    /// <summary>Grupo SignalR de un agente: ahí se le mandan sus avisos.</summary>
    public static string Grupo(Guid agenteId) => "agente-" + agenteId.ToString("N");

    public void Conectar(string conexionId, Guid agenteId) => conexiones[conexionId] = agenteId;

    public void Desconectar(string conexionId) => conexiones.TryRemove(conexionId, out _);

    public bool EnLinea(Guid agenteId) => conexiones.Values.Contains(agenteId);
}
