/*
 * Routes each document-screen operation to an application handler in the same process. Every
 * public method wraps its arguments in a query or command object and passes it to the private
 * Handle helper. Handle opens a fresh dependency-injection scope, resolves the handler registered
 * for that input and result type pair, awaits it and then disposes the scope. No state is kept
 * between calls besides the scope factory, so calls may be made in any order and each runs with
 * its own scoped services.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>IDocumentService implemented in-process &#x2014; creates a scope per call and resolves
/// handlers from the shared container.</summary>
internal class LocalDocumentService : IDocumentService
{
    /// <summary>
    /// The only field, supplied by the container and used to open one short-lived scope per
    /// operation.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public LocalDocumentService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public Task<IReadOnlyList<CommercialDocumentSummaryDto>> GetDocumentsAsync(ThirdType side, CancellationToken cancellationToken = default)
        => Handle<GetCommercialDocumentsQuery, IReadOnlyList<CommercialDocumentSummaryDto>>(new GetCommercialDocumentsQuery(side), cancellationToken);

    public Task<CommercialDocumentDto> GetDocumentAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<GetCommercialDocumentQuery, CommercialDocumentDto>(new GetCommercialDocumentQuery(id), cancellationToken);

    public Task<DocumentCardLookupsDto> GetLookupsAsync(ThirdType side, CancellationToken cancellationToken = default)
        => Handle<GetDocumentCardLookupsQuery, DocumentCardLookupsDto>(new GetDocumentCardLookupsQuery(side), cancellationToken);

    /// <summary>
    /// The handler's bool result is discarded, because Task&lt;bool&gt; is returned as a plain
    /// Task. Callers therefore see only completion or an exception.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<DeleteCommercialDocumentCommand, bool>(new DeleteCommercialDocumentCommand(id), cancellationToken);

    public Task<CommercialDocumentDto> SaveAsync(SaveCommercialDocumentCommand command, CancellationToken cancellationToken = default)
        => Handle<SaveCommercialDocumentCommand, CommercialDocumentDto>(command, cancellationToken);

    public Task<CommercialDocumentDto> ChangeStatusAsync(Guid id, DocumentAction action, CancellationToken cancellationToken = default)
        => Handle<ChangeCommercialDocumentStatusCommand, CommercialDocumentDto>(new ChangeCommercialDocumentStatusCommand(id, action), cancellationToken);

    public Task<CommercialDocumentDto> TransferAsync(Guid id, DocumentType target, CancellationToken cancellationToken = default)
        => Handle<TransferCommercialDocumentCommand, CommercialDocumentDto>(new TransferCommercialDocumentCommand(id, target), cancellationToken);

    public Task<CommercialDocumentDto> GroupIntoInvoiceAsync(IReadOnlyList<Guid> sourceIds, CancellationToken cancellationToken = default)
        => Handle<GroupCommercialDocumentsCommand, CommercialDocumentDto>(new GroupCommercialDocumentsCommand(sourceIds), cancellationToken);

    public Task<IReadOnlyList<DocumentHistoryItemDto>> GetHistoryAsync(Guid documentId, CancellationToken cancellationToken = default)
        => Handle<GetDocumentHistoryQuery, IReadOnlyList<DocumentHistoryItemDto>>(new GetDocumentHistoryQuery(documentId), cancellationToken);

    public Task<DocumentPaymentsDto> GetPaymentsAsync(Guid documentId, CancellationToken cancellationToken = default)
        => Handle<GetDocumentPaymentsQuery, DocumentPaymentsDto>(new GetDocumentPaymentsQuery(documentId), cancellationToken);

    /// <summary>
    /// The amount is passed through unchanged, and the PaymentDto the handler returns is dropped,
    /// as it also is in CancelAllocationAsync below.
    /// </summary>
    public Task AllocatePaymentAsync(Guid paymentId, Guid documentId, decimal amount, CancellationToken cancellationToken = default)
        => Handle<AllocatePaymentCommand, PaymentDto>(new AllocatePaymentCommand(paymentId, documentId, amount), cancellationToken);

    public Task CancelAllocationAsync(Guid paymentId, Guid allocationId, CancellationToken cancellationToken = default)
        => Handle<CancelPaymentAllocationCommand, PaymentDto>(new CancelPaymentAllocationCommand(paymentId, allocationId), cancellationToken);

    public Task<IReadOnlyList<DocumentAttachmentDto>> GetAttachmentsAsync(Guid documentId, CancellationToken cancellationToken = default)
        => Handle<GetDocumentAttachmentsQuery, IReadOnlyList<DocumentAttachmentDto>>(new GetDocumentAttachmentsQuery(documentId), cancellationToken);

    public Task<DocumentAttachmentDto> AddAttachmentAsync(Guid documentId, string fileName, string contentType, byte[] content, CancellationToken cancellationToken = default)
        => Handle<AddDocumentAttachmentCommand, DocumentAttachmentDto>(new AddDocumentAttachmentCommand(documentId, fileName, contentType, content), cancellationToken);

    /// <summary>
    /// The result type is nullable, so callers must be ready for a null content result for the
    /// given id.
    /// </summary>
    public Task<DocumentAttachmentContentDto?> GetAttachmentContentAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<GetDocumentAttachmentContentQuery, DocumentAttachmentContentDto?>(new GetDocumentAttachmentContentQuery(id), cancellationToken);

    public Task DeleteAttachmentAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<DeleteDocumentAttachmentCommand, bool>(new DeleteDocumentAttachmentCommand(id), cancellationToken);

    /// <summary>
    /// The TInput and TResult pair selects the IHandler registration, so a new operation needs only
    /// a handler registered for its exact pair. If none is registered, GetRequiredService throws
    /// InvalidOperationException before any handler runs.
    /// </summary>
    private async Task<TResult> Handle<TInput, TResult>(TInput input, CancellationToken cancellationToken) where TInput : class
    {
        // The scope lives until the awaited handler completes. Returning the handler's task
        // without awaiting it would dispose the scope, and the services it created, while the
        // handler might still be running.
        using var scope = _scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<TInput, TResult>>();
        return await handler.HandleAsync(input, cancellationToken);
    }
}
