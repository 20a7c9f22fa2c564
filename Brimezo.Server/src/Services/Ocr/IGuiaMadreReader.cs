using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Services.Ocr;

/// <summary>
/// Lector estructurado de guías madre. Extrae cada guía individual con folio,
/// tracking, servicio y página exacta. Si falta la clave configurada, el PDF
/// está corrupto o cifrado, la respuesta incumple el contrato estricto o no
/// hay ninguna guía, lanza excepción y sí falla — nunca devuelve vacío
/// silenciosamente.
/// </summary>
public interface IGuiaMadreReader
{
    /// <summary>
    /// <c>false</c> si NO hay clave configurada (no de este tenant: ninguna).
    /// El llamador decide qué hacer sin filtrar nada a la UI — típicamente
    /// crear el job directamente en estado <c>Error</c> con un mensaje fijo
    /// ("Pendiente configurar GEMINI_API_KEY"), sin encolar el Hangfire. Así
    /// la limitación es determinística y visible desde el minuto uno, en vez
    /// de un intento que siempre falla adentro del job sin que se note.
    /// </summary>
    bool Configurado { get; }

    /// <summary>
    /// <paramref name="pdf" /> es un solo archivo ya dividido a una sola guía
    /// madre u hoja de ruta (ver <c>PdfHelper.DividirEnPartes</c>) — por eso
    /// acepta bytes y no pdfjs: el job que lo llama ya hizo la partición.
    /// </summary>
    Task<GuiaMadre> ReadAsync(byte[] pdf, CancellationToken ct = default);
}
