/*
 * Classifies raw image bytes, given their content type, into a DocumentIntakeClassification.
 */
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Services.Ocr;

public interface IDocumentIntakeClassifier
{
    Task<DocumentIntakeClassification> ClassifyAsync(byte[] image, string contentType,
        CancellationToken cancellationToken = default);
}
