/*
 * Maps a user's role names to restaurant permission flags, then answers two questions from those
 * flags: whether the user may open the restaurant area at all, and whether they may move an order
 * line to a given state.
 */
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Services.Restaurante;

public static class RestaurantePermisos
{
    public static RestaurantePermisosDTO DesdeRoles(IEnumerable<string> roles)
    {
        // Role names are matched exactly and case-sensitively, so a role spelled "Admin" grants
        // nothing.
        var r = roles.ToHashSet(StringComparer.Ordinal);
        var admin = r.Contains("admin");
        return new RestaurantePermisosDTO
        {
            AdministrarMesas = admin,
            TomarPedidos = admin || r.Contains("restaurante_mesero"),
            Preparar = admin || r.Contains("restaurante_cocina"),
            Entregar = admin || r.Contains("restaurante_mesero"),
            Cancelar = admin || r.Contains("restaurante_caja"),
            CerrarServicio = admin || r.Contains("restaurante_caja"),
            VerHistorial = admin || r.Contains("restaurante_caja")
        };
    }

    public static bool PuedeEntrar(RestaurantePermisosDTO p) => p.TomarPedidos || p.Preparar || p.CerrarServicio;

    /// <summary>
    /// Only Preparando, Listo, Entregado and Cancelado can be requested here; any other target
    /// state is refused for every user, admin included.
    /// </summary>
    public static bool PuedeCambiar(RestaurantePermisosDTO p, EstadoLineaComanda estado) => estado switch
    {
        EstadoLineaComanda.Preparando or EstadoLineaComanda.Lista => p.Preparar,
        EstadoLineaComanda.Entregada => p.Entregar,
        EstadoLineaComanda.Cancelada => p.Cancelar,
        _ => false
    };
}
