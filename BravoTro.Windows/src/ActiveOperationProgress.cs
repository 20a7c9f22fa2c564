/*
 * Forwards values through Progress<T>, so apply runs on the context captured at construction, and
 * drops any that arrive after isActive() turns false.
 */
namespace BravoTro.Windows;

/// <summary>Applies asynchronous progress only while its original operation is current.</summary>
internal sealed class ActiveOperationProgress<T>(Func<bool> isActive, Action<T> apply) : IProgress<T>
{
    private readonly IProgress<T> progress = new Progress<T>(value => { if (isActive()) apply(value); });

    public void Report(T value) => progress.Report(value);
}
