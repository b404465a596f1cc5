/*
 * Serves report queries in-process. Each public method wraps its input into a query object and
 * hands it to one generic helper. For lookups, that input is a fresh parameterless query. The
 * helper resolves the matching IHandler from a new DI scope and returns that handler's result
 * unchanged. Nothing is kept between calls except the scope factory, so no scoped service is
 * shared from one report call to the next.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>Local report execution. Each call uses its own DI scope, like the other Local* services.</summary>
internal sealed class LocalReportService : IReportService
{
    /// <summary>
    /// Factory injected once. Every call below creates and disposes its own scope from it.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public LocalReportService(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    public Task<IReadOnlyList<DocumentLineReportRowDto>> GetDocumentLinesAsync(GetDocumentLinesReportQuery query, CancellationToken cancellationToken = default)
        => HandleAsync<GetDocumentLinesReportQuery, IReadOnlyList<DocumentLineReportRowDto>>(query, cancellationToken);

    public Task<IReadOnlyList<InvoiceReportRowDto>> GetInvoicesAsync(GetInvoicesReportQuery query, CancellationToken cancellationToken = default)
        => HandleAsync<GetInvoicesReportQuery, IReadOnlyList<InvoiceReportRowDto>>(query, cancellationToken);

    public Task<IReadOnlyList<PaymentReportRowDto>> GetPaymentsAsync(GetPaymentsReportQuery query, CancellationToken cancellationToken = default)
        => HandleAsync<GetPaymentsReportQuery, IReadOnlyList<PaymentReportRowDto>>(query, cancellationToken);

    public Task<IReadOnlyList<CommissionReportRowDto>> GetCommissionsAsync(GetCommissionsReportQuery query, CancellationToken cancellationToken = default)
        => HandleAsync<GetCommissionsReportQuery, IReadOnlyList<CommissionReportRowDto>>(query, cancellationToken);

    public Task<IReadOnlyList<OrderBacklogRowDto>> GetOrderBacklogAsync(GetOrderBacklogQuery query, CancellationToken cancellationToken = default)
        => HandleAsync<GetOrderBacklogQuery, IReadOnlyList<OrderBacklogRowDto>>(query, cancellationToken);

    /// <summary>
    /// Lookups take no parameters, so a new GetReportLookupsQuery is built here instead of being
    /// passed in by the caller.
    /// </summary>
    public Task<ReportLookupsDto> GetLookupsAsync(CancellationToken cancellationToken = default)
        => HandleAsync<GetReportLookupsQuery, ReportLookupsDto>(new GetReportLookupsQuery(), cancellationToken);

    public Task<IReadOnlyList<DocumentProductDto>> SearchProductsAsync(SearchProductsQuery query, CancellationToken cancellationToken = default)
        => HandleAsync<SearchProductsQuery, IReadOnlyList<DocumentProductDto>>(query, cancellationToken);

    public Task<IReadOnlyList<DocumentThirdDto>> SearchThirdsAsync(SearchThirdsQuery query, CancellationToken cancellationToken = default)
        => HandleAsync<SearchThirdsQuery, IReadOnlyList<DocumentThirdDto>>(query, cancellationToken);

    /// <summary>
    /// The type pair chooses the handler: the call resolves IHandler&lt;TQuery, TResult&gt;, and
    /// GetRequiredService throws InvalidOperationException if nothing is registered for that pair.
    /// Awaiting inside the using block keeps the scope, and everything resolved from it, alive
    /// until the handler finishes. Returning the task directly would dispose the scope while the
    /// work was still running.
    /// </summary>
    private async Task<TResult> HandleAsync<TQuery, TResult>(TQuery query, CancellationToken cancellationToken) where TQuery : class
    {
        using var scope = _scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<TQuery, TResult>>();
        return await handler.HandleAsync(query, cancellationToken);
    }
}
