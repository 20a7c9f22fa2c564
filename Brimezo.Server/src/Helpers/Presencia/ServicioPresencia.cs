/*
 * Keeps an in-memory, thread-safe map from SignalR connection id to connection details. Conectar
 * registers or replaces an entry and stamps its times, ActualizarActividad and MarcarComoMonitor
 * change only entries already registered, and Desconectar removes one and hands it back.
 * ObtenerConectados builds the listing from the current entries, leaving out monitors and folding
 * several connections of the same user into one row.
 */
using System.Collections.Concurrent;
using Brimezo.Shared.DTOs.Monitor;

namespace Brimezo.Server.Helpers.Presencia;

/// <summary>
/// Una entrada por cada conexión SignalR activa. La app abre una conexión por pestaña,
/// así que un mismo usuario con dos pestañas aparece como dos conexiones; el monitor
/// las agrupa por usuario en el listado.
/// </summary>
public class InfoConexion
{
    public string ConnectionId { get; set; } = default!;

    public string? UserId { get; set; }

    public string? Email { get; set; }

    public string? Nombre { get; set; }

    public Guid? InquilinoId { get; set; }

    public string? Empresa { get; set; }

    public DateTime ConectadoDesde { get; set; }

    public DateTime UltimaActividad { get; set; }

    /// <summary>Modelo o página que la app está usando ahora mismo; null = navegando sin detalle.</summary>
    public ActividadDTO? ActividadActual { get; set; }

    /// <summary>Los monitores no aparecen en el listado.</summary>
    public bool EsMonitor { get; set; }
}

public class ServicioPresencia : IServicioPresencia
{
    /// <summary>
    /// Keyed by ConnectionId; only entries present here can be updated or listed.
    /// </summary>
    private readonly ConcurrentDictionary<string, InfoConexion> _conexiones = new();

    public void Conectar(InfoConexion info)
    {
        if (info == null || string.IsNullOrEmpty(info.ConnectionId))
        {
            return;
        }

        var ahora = DateTime.UtcNow;
        info.ConectadoDesde = ahora;
        info.UltimaActividad = ahora;
        // A second call with the same ConnectionId overwrites the earlier entry and resets both
        // times.
        _conexiones[info.ConnectionId] = info;
    }

    public InfoConexion? Desconectar(string connectionId)
    {
        if (string.IsNullOrEmpty(connectionId))
        {
            return null;
        }
        _conexiones.TryRemove(connectionId, out var info);
        return info;
    }

    public void ActualizarActividad(string connectionId, ActividadDTO? actividad)
    {
        if (string.IsNullOrEmpty(connectionId))
        {
            return;
        }
        if (_conexiones.TryGetValue(connectionId, out var info))
        {
            // A missing start time on the incoming activity is filled with the current UTC time;
            // passing null clears the current activity but still refreshes UltimaActividad.
            if (actividad != null && actividad.Desde == default)
            {
                actividad.Desde = DateTime.UtcNow;
            }
            info.ActividadActual = actividad;
            info.UltimaActividad = DateTime.UtcNow;
        }
    }

    public void MarcarComoMonitor(string connectionId)
    {
        if (string.IsNullOrEmpty(connectionId))
        {
            return;
        }
        if (_conexiones.TryGetValue(connectionId, out var info))
        {
            info.EsMonitor = true;
        }
    }

    public List<UsuarioConectadoDTO> ObtenerConectados()
    {
        // Grouping falls back from UserId to Email to ConnectionId, so a connection with neither
        // stays in its own row.
        return _conexiones.Values
            .Where(x => !x.EsMonitor)
            .GroupBy(x => x.UserId ?? x.Email ?? x.ConnectionId)
            .Select(g =>
            {
                // The representative is a connection with an activity first, then the most recent
                // one; e.g. tab A with an activity last seen at 10:00 and tab B without one at
                // 10:05 yields A's activity, while UltimaActividad shows 10:05 from the group
                // maximum.
                var actividadMasReciente = g
                    .OrderByDescending(c => c.ActividadActual != null)
                    .ThenByDescending(c => c.UltimaActividad)
                    .First();
                return new UsuarioConectadoDTO
                {
                    UserId = actividadMasReciente.UserId,
                    Email = actividadMasReciente.Email,
                    Nombre = actividadMasReciente.Nombre,
                    InquilinoId = actividadMasReciente.InquilinoId,
                    Empresa = actividadMasReciente.Empresa,
                    ConectadoDesde = g.Min(c => c.ConectadoDesde),
                    UltimaActividad = g.Max(c => c.UltimaActividad),
                    Conexiones = g.Count(),
                    ActividadActual = actividadMasReciente.ActividadActual
                };
            })
            .OrderByDescending(x => x.UltimaActividad)
            .ToList();
    }
}
