/*
 * Event in a sales order's history, from accepted quote through picking, shipping and delivery.
 * EntregaParcialConfirmada is last, at 10.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum TipoEventoOrden
{
    CotizacionAceptada,
    ReservaActualizada,
    SurtidoIniciado,
    SurtidoTerminado,
    Empacada,
    Embarcada,
    Entregada,
    Incidencia,
    Cancelada,
    RegresadaACotizacion,
    /// <summary>Entrega parcial contractual (ej. se entregó 1 de 3 computadoras; se crearía un nuevo documento de "1 computadora" y quedaría pendiente la entrega del resto).</summary>
    EntregaParcialConfirmada,
    Cambio_Estado
}
