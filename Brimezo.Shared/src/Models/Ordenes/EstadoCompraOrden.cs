/*
 * Purchase order progress, from NoIniciada (0) to received, cancelled, or no receipt needed.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoCompraOrden
{
    NoIniciada,
    Emitida,
    ConfirmadaProveedor,
    EnTransito,
    ParcialmenteRecibida,
    Recibida,
    Incidencia,
    Cancelada,
    NoRequiereRecepcion,
    Cerrada,
    OrdenDevolucion
}
