/*
 * Job contract for fetching the WhatsApp attachment of one interaction.
 */
namespace Brimezo.Server.Services.WhatsApp;

/// <summary>
/// Descarga el adjunto de un mensaje de WhatsApp que llegó sin cuerpo de texto (audio, imagen,
/// video, etc.), lo guarda como asset del cliente y entrega la interacción a triage — que ya
/// ocurrió mientras tanto conservando primero el mensaje completo, sin esperar este job.
/// </summary>
public interface IWhatsAppMediaJobProcessor
{
    /// <summary>
    /// cuentaKey and messageId are the same pair that IWaapiMediaFetcher.DescargarAsync accepts.
    /// </summary>
    Task ProcessAsync(Guid interaccionId, string cuentaKey, string messageId);
}
