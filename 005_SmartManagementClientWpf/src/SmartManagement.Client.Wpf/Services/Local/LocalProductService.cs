/*
 * Routes product operations to in-process application handlers. Each public method builds or
 * forwards a query or command and calls the private Handle helper, which opens a
 * dependency-injection scope, resolves the IHandler for the input and result types, awaits it and
 * disposes the scope. Nothing is shared between calls except the scope factory.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>IProductService implemented in-process — creates a scope per call and resolves handlers
/// from the shared container, same pattern as <see cref="LocalDocumentService"/>. No EF / domain reference.</summary>
internal class LocalProductService : IProductService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public LocalProductService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public Task<ProductDto> CreateAsync(CreateProductCommand command, CancellationToken cancellationToken = default)
        => Handle<CreateProductCommand, ProductDto>(command, cancellationToken);

    public Task<ProductDto> UpdateAsync(UpdateProductCommand command, CancellationToken cancellationToken = default)
        => Handle<UpdateProductCommand, ProductDto>(command, cancellationToken);

    public Task<IReadOnlyList<ProductDto>> GetProductsAsync(CancellationToken cancellationToken = default)
        => Handle<GetProductsQuery, IReadOnlyList<ProductDto>>(new GetProductsQuery(), cancellationToken);

    public Task<ProductCardLookupsDto> GetLookupsAsync(CancellationToken cancellationToken = default)
        => Handle<GetProductCardLookupsQuery, ProductCardLookupsDto>(new GetProductCardLookupsQuery(), cancellationToken);

    /// <summary>
    /// The bool the delete handler returns is discarded, so callers see only completion or an
    /// exception. SaveWarehousesAsync below, by contrast, returns its bool.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<DeleteProductCommand, bool>(new DeleteProductCommand(id), cancellationToken);

    /// <summary>
    /// Awaiting before the using scope ends keeps the handler's scoped services alive until it
    /// finishes. A missing registration for the type pair throws InvalidOperationException from
    /// GetRequiredService.
    /// </summary>
    private async Task<TResult> Handle<TInput, TResult>(TInput input, CancellationToken cancellationToken) where TInput : class
    {
        using var scope = _scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<TInput, TResult>>();
        return await handler.HandleAsync(input, cancellationToken);
    }

    /// <summary>
    /// A null productId is placed into the query as is, and the handler decides what it returns for
    /// null versus a given id.
    /// </summary>
    public Task<IReadOnlyList<ProductWarehouseDto>> GetWarehousesAsync(Guid? productId = null, CancellationToken cancellationToken = default)
        => Handle<GetProductWarehousesQuery, IReadOnlyList<ProductWarehouseDto>>(new GetProductWarehousesQuery(productId), cancellationToken);

    public Task<bool> SaveWarehousesAsync(SaveProductWarehousesCommand command, CancellationToken cancellationToken = default)
        => Handle<SaveProductWarehousesCommand, bool>(command, cancellationToken);

    public Task<ProductImportResultDto> ImportAsync(ImportProductsCommand command, CancellationToken cancellationToken = default)
        => Handle<ImportProductsCommand, ProductImportResultDto>(command, cancellationToken);
}
