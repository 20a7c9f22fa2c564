/*
 * Channel of an interaction. Nota is 0, so a record whose channel is never set reads as a note.
 */
namespace Brimezo.Shared.Models.Ordenes;

/// <summary>
/// Canal por el que llegó o se registró una interacción
/// sobre una cuenta, orden o documento de compra.
///
/// MANTÉN SIMPLE:
/// Este enum permite clasificar la procedencia del mensaje,
/// sin mezclarlo con la categoría del negocio.
///
/// Ejemplo:
/// WhatsApp no es la causa del mensaje.
/// Puede venir un WhatsApp para reportar faltantes,
/// enviar una factura o confirmar una fecha de entrega.
/// </summary>
public enum CanalInteraccion
{
    Nota,
    Llamada,
    WhatsApp,
    Correo,
    Presencial,
    /// <summary>
    /// Otro covers channels not listed above and has value 5.
    /// </summary>
    Otro
}
