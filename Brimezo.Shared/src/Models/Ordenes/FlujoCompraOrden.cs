/*
 * Holds the allowed EstadoCompraOrden transitions in a fixed table and checks moves against it.
 * PuedeTransicionar answers yes or no, and ValidarTransicion throws on a no.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public static class FlujoCompraOrden
    {
        /// <summary>
        /// Keys are the states a move may start from. Recibida, NoRequiereRecepcion and Cancelada
        /// have no entry, so from them only a same-state move passes. EnTransito,
        /// ParcialmenteRecibida and Incidencia cannot reach Cancelada.
        /// </summary>
        private static readonly IReadOnlyDictionary<EstadoCompraOrden, HashSet<EstadoCompraOrden>> Transiciones =
            new Dictionary<EstadoCompraOrden, HashSet<EstadoCompraOrden>>
            {
                [EstadoCompraOrden.NoIniciada] = new() { EstadoCompraOrden.Emitida, EstadoCompraOrden.EnTransito, EstadoCompraOrden.ParcialmenteRecibida, EstadoCompraOrden.Recibida, EstadoCompraOrden.NoRequiereRecepcion, EstadoCompraOrden.Cancelada },
                [EstadoCompraOrden.Emitida] = new() { EstadoCompraOrden.ConfirmadaProveedor, EstadoCompraOrden.EnTransito, EstadoCompraOrden.ParcialmenteRecibida, EstadoCompraOrden.Recibida, EstadoCompraOrden.Incidencia, EstadoCompraOrden.Cancelada },
                [EstadoCompraOrden.ConfirmadaProveedor] = new() { EstadoCompraOrden.EnTransito, EstadoCompraOrden.ParcialmenteRecibida, EstadoCompraOrden.Recibida, EstadoCompraOrden.Incidencia, EstadoCompraOrden.Cancelada },
                [EstadoCompraOrden.EnTransito] = new() { EstadoCompraOrden.ParcialmenteRecibida, EstadoCompraOrden.Recibida, EstadoCompraOrden.Incidencia },
                [EstadoCompraOrden.ParcialmenteRecibida] = new() { EstadoCompraOrden.Recibida, EstadoCompraOrden.Incidencia },
                [EstadoCompraOrden.Incidencia] = new() { EstadoCompraOrden.Emitida, EstadoCompraOrden.ConfirmadaProveedor, EstadoCompraOrden.EnTransito, EstadoCompraOrden.ParcialmenteRecibida, EstadoCompraOrden.Recibida }
            };

        public static bool PuedeTransicionar(EstadoCompraOrden actual, EstadoCompraOrden siguiente)
        {
            // A same-state move always passes. Otherwise, since && binds before ||, the target
            // must be in the start state's set: Emitida to Recibida gives true, and EnTransito to
            // Emitida gives false.
            return actual == siguiente || Transiciones.TryGetValue(actual, out HashSet<EstadoCompraOrden>? siguientes) && siguientes.Contains(siguiente);
        }

        public static void ValidarTransicion(EstadoCompraOrden actual, EstadoCompraOrden siguiente)
        {
            if (!PuedeTransicionar(actual, siguiente))
            {
                throw new InvalidOperationException($"No se puede cambiar el estado de compra de {actual} a {siguiente}.");
            }
        }
    }
}
