/*
 * Exposes database time, the known OCR nodes and the name of a preferred queue, all
 * asynchronously.
 */
using Brimezo.Shared.Models.Ocr;

namespace Brimezo.Server.Services.Ocr;

public interface IOcrQueueRouter
{
    Task<DateTime> AhoraDbAsync(CancellationToken ct = default);

    Task<List<OcrNode>> NodosAsync(CancellationToken ct = default);

    Task<string> ColaPreferidaAsync(CancellationToken ct = default);
}
