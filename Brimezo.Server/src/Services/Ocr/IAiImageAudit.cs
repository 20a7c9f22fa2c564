/*
 * Runs a classification under an audit context, given directly or built lazily with cancellation,
 * and records failures separately.
 */
namespace Brimezo.Server.Services.Ocr;

public interface IAiImageAudit
{
    Task<T> ClassifyAsync<T>(AiImageAuditContext context, Func<Task<T>> classify) where T : class;

    Task<T> ClassifyAsync<T>(Func<CancellationToken, Task<AiImageAuditContext>> contextFactory,
        Func<Task<T>> classify) where T : class;

    Task RecordFailureAsync(AiImageAuditContext context, Exception error);
}
