/*
 * Passes each exercice operation to an in-process application handler. It builds the query or
 * command where the caller supplies only ids, and forwards caller-built commands unchanged. The
 * private Handle helper opens one dependency-injection scope per call, resolves the IHandler for
 * the input and result types, and awaits it before the scope is disposed.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>IExerciceService implemented in-process — scope per call, handlers resolved from the
/// shared container. No EF / domain reference.</summary>
internal class LocalExerciceService : IExerciceService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public LocalExerciceService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public Task<IReadOnlyList<ExerciceDto>> GetExercicesAsync(CancellationToken cancellationToken = default)
        => Handle<GetExercicesQuery, IReadOnlyList<ExerciceDto>>(new GetExercicesQuery(), cancellationToken);

    public Task<int> GetPendingCountAsync(Guid exerciceId, CancellationToken cancellationToken = default)
        => Handle<GetPendingDocumentCountQuery, int>(new GetPendingDocumentCountQuery(exerciceId), cancellationToken);

    public Task<ExerciceChangeDto> CreateAsync(CreateExerciceCommand command, CancellationToken cancellationToken = default)
        => Handle<CreateExerciceCommand, ExerciceChangeDto>(command, cancellationToken);

    public Task<ExerciceChangeDto> CloseAsync(CloseExerciceCommand command, CancellationToken cancellationToken = default)
        => Handle<CloseExerciceCommand, ExerciceChangeDto>(command, cancellationToken);

    /// <summary>
    /// The int result from the carry-over handler is returned to the caller as is, and that handler
    /// decides what it counts.
    /// </summary>
    public Task<int> CarryOverAsync(Guid sourceId, Guid targetId, CancellationToken cancellationToken = default)
        => Handle<CarryOverPendingDocumentsCommand, int>(new CarryOverPendingDocumentsCommand(sourceId, targetId), cancellationToken);

    private async Task<TResult> Handle<TInput, TResult>(TInput input, CancellationToken cancellationToken) where TInput : class
    {
        // Awaiting inside the using keeps the scope and its services alive until the handler
        // finishes. A missing registration surfaces as InvalidOperationException from
        // GetRequiredService.
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IHandler<TInput, TResult>>().HandleAsync(input, cancellationToken);
    }
}
