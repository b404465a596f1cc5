using SmartManagement.Application;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>
/// Wraps a handler so that every operation it performs is retried once after
/// the user signs in again, should the session's token have expired.
/// </summary>
internal sealed class SessionRenewalDecorator<TInput, TResult>(
    IHandler<TInput, TResult> inner,
    SessionRenewal renewal) : IHandler<TInput, TResult>
    where TInput : class
{
    public Task<TResult> HandleAsync(TInput input, CancellationToken cancellationToken = default) =>
        renewal.RunAsync(() => inner.HandleAsync(input, cancellationToken));
}
