/*
 * Business category of an interaction, kept apart from its channel. EstadoEnvio is 0, so an unset
 * category reads as a shipping-status message.
 */
namespace Brimezo.Shared.Models.Ordenes;

/// <summary>
/// Categoría operativa de una interacción.
///
/// MANTÉN EL EJEMPLO:
/// Este enum agrega significado híbrido a los mensajes.
/// El chat sigue siendo la sección temporal de comunicación,
/// pero cada mensaje puede alimentar seguimiento, cobranza,
/// servicio, logística o auditoría.
/// </summary>
public enum CategoriaInteraccion
{
    EstadoEnvio,
    Cotizacion,
    Factura,
    QuejaReclamo,
    CambioDatos,
    ConfirmacionPago,
    Reagendar,
    Otro
}
