using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Services.Ocr;

/// <summary>
/// El lector llama a un proveedor de IA directo, no a un modelo on-prem
/// — el único proveedor andamiado hoy es Google
/// Gemini (servicio <c>ShippingLabelGeminiReader</c>); OpenAI
/// (<c>OpenAiShippingLabelReader</c>) quedó como alternativa detrás del
/// mismo contrato y sigue activo solo para el flujo de imagen/escaneo
/// (el callejón), no para el PDF de guías. No tienes la llave, no puedes hacer captura y el usuario
/// llena a mano. Si la llave existe pero el proveedor falla, incumple el
/// contrato estricto o no produce ningún CFE — eso sí es un fallo real y el
/// job termina en Error, nunca devuelve vacío silenciosamente para enmascararlo.
/// </summary>
public interface IShippingLabelReader
{
    /// <summary>
    /// <c>false</c> si NO hay llave configurada (config ausente, un valor
    /// fuera de formato o entorno no productivo) — ese no es un fallo:
    /// "no hay con qué extraer, capturalo tú" es el resultado propio de una
    /// instalación nueva, no un estado de error. El llamador decide el estado
    /// del job con esto, sin adivinarlo de un texto libre.
    /// </summary>
    bool Configurado { get; }

    /// <summary>
    /// <paramref name="mediaType" /> debe ser uno de <see cref="OcrBatchMediaTypes.Permitidos" />.
    /// </summary>
    Task<ShippingLabelResult> ReadAsync(byte[] image, string mediaType, CancellationToken ct = default);
}
