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
    OrdenDevolucion,
    Borrador = NoIniciada,
    Pendiente = NoIniciada,
    SinRecepcion = NoRequiereRecepcion,
    Confirmada = ConfirmadaProveedor,
    Aceptada = Emitida,
    RecepcionParcial = ParcialmenteRecibida,
    recibidaParcial = ParcialmenteRecibida,
    RecibidaCompleta = Recibida,
    recibida = Recibida,
    cancelada = Cancelada,
    NoAplica = NoRequiereRecepcion,
    RecepcionConciliada = Recibida,
    ConciliadaPorPrecio = RecepcionConciliada,
    cerrada = Cerrada,
    OrdenAnulada = Cancelada,
    Disponible = NoIniciada,
    Cotizada = NoIniciada
}
