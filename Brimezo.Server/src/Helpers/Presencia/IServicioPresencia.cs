/*
 * Tracks each socket by its connectionId: Conectar adds it, ActualizarActividad and
 * MarcarComoMonitor change it, Desconectar removes it and hands back its InfoConexion, and
 * ObtenerConectados turns the live set into UsuarioConectadoDTO rows.
 */
using Brimezo.Shared.DTOs.Monitor;

namespace Brimezo.Server.Helpers.Presencia;

/// <summary>
/// Rastrea quién está conectado al broker de conciliación y qué hace cada
/// usuario (la base del monitor de productividad/seguimiento). Guarda qué
/// socket corresponde a cada usuario+dispositivo: cuando un escritorio se
/// desconecta, te dice QUIÉN salió y DESDE DÓNDE (aunque tenga otras sesiones
/// abiertas), para que el monitor solo quite a quien realmente se fue.
/// </summary>
public interface IServicioPresencia
{
    /// <summary>Registra la conexión de un socket.</summary>
    void Conectar(InfoConexion info);

    /// <summary>
    /// Elimina un socket que se desconectó y devuelve quién era (o <c>null</c> si
    /// ese socket no se conectó identificado, p.ej. un monitor).
    /// </summary>
    InfoConexion? Desconectar(string connectionId);

    void ActualizarActividad(string connectionId, ActividadDTO actividad);
    /// <summary>
    /// Flags a socket as a monitor, the kind of connection for which Desconectar can return null.
    /// </summary>
    void MarcarComoMonitor(string connectionId);
    List<UsuarioConectadoDTO> ObtenerConectados();
}
