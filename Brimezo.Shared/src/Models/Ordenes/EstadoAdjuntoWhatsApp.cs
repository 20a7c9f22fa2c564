/*
 * WhatsApp attachment download state. Ninguno is 0, so an unset state reads as no attachment.
 */
namespace Brimezo.Shared.Models.Ordenes;

/// <summary>
/// Estado del adjunto dentro del flujo de procesamiento de WhatsApp.
///
/// Mantiene el flujo de estados simple y breve para que Angular
/// pueda decidir rápidamente qué icono mostrar.
/// </summary>
public enum EstadoAdjuntoWhatsApp
{
    Ninguno,
    Pendiente,
    Descargando,
    Disponible,
    Error,
    Reintentando
}
