/*
 * Wraps a handler and times it with a stopwatch. On success it logs the input type name and
 * elapsed milliseconds at information level; on failure it logs the exception with the same
 * figures at warning level and rethrows it.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SmartManagement.Application.Diagnostics;

/// <summary>Journalise chaque traitement : son nom, sa durée et son échec éventuel.</summary>
internal sealed class HandlerLoggingDecorator<TInput, TResult>(
    IHandler<TInput, TResult> inner,
    ILogger logger) : IHandler<TInput, TResult> where TInput : class
{
    public async Task<TResult> HandleAsync(TInput input, CancellationToken cancellationToken = default)
    {
        var name = typeof(TInput).Name;
        var watch = Stopwatch.StartNew();
        try
        {
            var result = await inner.HandleAsync(input, cancellationToken);
            logger.LogInformation("{Handler} traité en {Elapsed} ms", name, watch.ElapsedMilliseconds);
            return result;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "{Handler} a échoué après {Elapsed} ms : {Message}", name, watch.ElapsedMilliseconds, exception.Message);
            // A bare throw keeps the original stack trace.
            throw;
        }
    }
}
