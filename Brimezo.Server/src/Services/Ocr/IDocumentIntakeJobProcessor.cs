/*
 * Job entry point that processes a single intake request identified by requestId.
 */
namespace Brimezo.Server.Services.Ocr;

public interface IDocumentIntakeJobProcessor
{
    Task ProcessAsync(Guid requestId);
}
