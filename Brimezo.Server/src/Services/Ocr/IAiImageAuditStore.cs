/*
 * Persists one AiImageClasificacion audit document per call; the cancellation token is required.
 */
using Brimezo.Server.Models.Ocr;

namespace Brimezo.Server.Services.Ocr;

public interface IAiImageAuditStore
{
    Task InsertAsync(AiImageClasificacion document, CancellationToken cancellationToken);
}
