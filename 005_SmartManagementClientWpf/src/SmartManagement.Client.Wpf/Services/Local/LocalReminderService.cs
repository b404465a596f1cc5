/*
 * Lists reminder candidates and records reminders by running application handlers in-process. Each
 * method opens its own dependency-injection scope, resolves its handler by exact input and result
 * type, and awaits it before the scope is disposed.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>IReminderService implemented in-process &#x2014; creates a scope per call and resolves
/// handlers from the shared container. No EF / domain reference.</summary>
internal sealed class LocalReminderService : IReminderService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public LocalReminderService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// A null asOf is passed into the query unchanged, and the handler decides how it is
    /// interpreted.
    /// </summary>
    public async Task<IReadOnlyList<ReminderCandidateDto>> GetCandidatesAsync(DateOnly? asOf = null, CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<GetReminderCandidatesQuery, IReadOnlyList<ReminderCandidateDto>>>();
        return await handler.HandleAsync(new GetReminderCandidatesQuery(asOf), cancellationToken);
    }

    public async Task RecordAsync(RecordPaymentReminderCommand command, CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        // The handler is typed to return bool, but RecordAsync awaits it and drops the value.
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<RecordPaymentReminderCommand, bool>>();
        await handler.HandleAsync(command, cancellationToken);
    }
}
