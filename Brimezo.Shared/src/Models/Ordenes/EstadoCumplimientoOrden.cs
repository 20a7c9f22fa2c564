/*
 * Sales order fulfilment stage: reservation, picking, packing, shipping, delivery. NoIniciada is
 * 0, and ParcialmenteEnviada sits last at 11, after Cancelada, so numeric order isn't process
 * order.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoCumplimientoOrden
{
    NoIniciada,
    PendienteReserva,
    Reservada,
    EnSurtido,
    Surtida,
    Empacada,
    Enviada,
    Entregada,
    Incidencia,
    NoRequiereEnvio,
    Cancelada,
    /// <summary>Entrega parcial contractual (ej. se entregó 1 de 3 computadoras; se crearía un nuevo documento de "1 computadora" y quedaría pendiente la entrega del resto).</summary>
    ParcialmenteEnviada,
    /// <summary>Cotización autorizada al aceptarla, antes de reservar su inventario.</summary>
    Autorizada
}
