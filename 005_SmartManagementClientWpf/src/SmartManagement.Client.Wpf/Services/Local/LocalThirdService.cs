/*
 * Runs third-party create, update, list, lookup, import and delete operations through the
 * in-process Application handlers. Plain-value parameters (a type filter, a type, an id) are
 * wrapped into their query or command objects here. All calls then go through HandleAsync, which
 * builds a scope per call, so no state is shared between operations.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>Local in-process implementation of <see cref="IThirdService"/>: drives the Application handlers directly with a scope per call.</summary>
internal class LocalThirdService : IThirdService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public LocalThirdService(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    public Task<ThirdDto> CreateAsync(CreateThirdCommand command, CancellationToken cancellationToken = default)
        => HandleAsync<CreateThirdCommand, ThirdDto>(command, cancellationToken);

    public Task<ThirdDto> UpdateAsync(UpdateThirdCommand command, CancellationToken cancellationToken = default)
        => HandleAsync<UpdateThirdCommand, ThirdDto>(command, cancellationToken);

    /// <summary>
    /// A null type is passed through unchanged inside GetThirdsQuery; how it filters the list is
    /// decided by that query's handler.
    /// </summary>
    public Task<IReadOnlyList<ThirdDto>> GetThirdsAsync(ThirdType? type, CancellationToken cancellationToken = default)
        => HandleAsync<GetThirdsQuery, IReadOnlyList<ThirdDto>>(new GetThirdsQuery(type), cancellationToken);

    public Task<ThirdCardLookupsDto> GetLookupsAsync(ThirdType type, CancellationToken cancellationToken = default)
        => HandleAsync<GetThirdCardLookupsQuery, ThirdCardLookupsDto>(new GetThirdCardLookupsQuery(type), cancellationToken);

    public Task<ThirdImportResultDto> ImportAsync(ImportThirdsCommand command, CancellationToken cancellationToken = default)
        => HandleAsync<ImportThirdsCommand, ThirdImportResultDto>(command, cancellationToken);

    /// <summary>
    /// The delete handler is resolved with a bool result, so the type pair names bool. The value is
    /// dropped because this method returns a plain Task.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => HandleAsync<DeleteThirdCommand, bool>(new DeleteThirdCommand(id), cancellationToken);

    /// <summary>
    /// Awaiting inside the using block keeps the scope alive while the handler runs. Asking for a
    /// pair with no registration throws from GetRequiredService.
    /// </summary>
    private async Task<TResult> HandleAsync<TInput, TResult>(TInput input, CancellationToken cancellationToken) where TInput : class
    {
        using var scope = _scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<TInput, TResult>>();
        return await handler.HandleAsync(input, cancellationToken);
    }
}
