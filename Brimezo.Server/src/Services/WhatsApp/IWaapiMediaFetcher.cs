/*
 * Gets WhatsApp media for a webhook message in two ways. It can read the media inline from the
 * JSON payload synchronously, or download it by account key and message id. Either path may yield
 * null.
 */
using System.Text.Json;

namespace Brimezo.Server.Services.WhatsApp;

public interface IWaapiMediaFetcher
{
    /// <summary>Lee el adjunto ya incrustado en el payload del webhook (<c>message.media.data</c>), de haberlo.</summary>
    WaapiMedia? LeerIncrustado(JsonElement payload, JsonElement message);

    /// <summary>
    /// Descarga (y cachea) el media de un mensaje una sola vez, sin importar cuántos jobs
    /// compartan la misma llamada.
    /// </summary>
    Task<WaapiMedia?> DescargarAsync(string cuentaKey, string messageId, CancellationToken ct = default);
}
