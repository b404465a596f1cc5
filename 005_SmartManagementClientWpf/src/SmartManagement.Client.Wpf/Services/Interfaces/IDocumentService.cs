/*
 * Declares the asynchronous calls the WPF client makes for commercial documents: listing, loading,
 * card lookups, saving, status changes, transfer to another document type, grouping into one
 * invoice, payment allocation, history, attachments and deletion. Every method takes an optional
 * cancellation token. Documents are addressed by Guid, and listing and lookups are scoped by a
 * ThirdType side.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the commercial-document workflow use cases.</summary>
public interface IDocumentService
{
    /// <summary>
    /// Returns summaries; GetDocumentAsync loads one document in full by id.
    /// </summary>
    Task<IReadOnlyList<CommercialDocumentSummaryDto>> GetDocumentsAsync(ThirdType side, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle null before using it.
    /// </summary>
    Task<CommercialDocumentDto?> GetDocumentAsync(Guid id, CancellationToken cancellationToken = default);

    Task<DocumentCardLookupsDto> GetLookupsAsync(ThirdType side, CancellationToken cancellationToken = default);

    /// <summary>Creates or updates a document from the card (header + lines in one round-trip; existing lines are replaced).</summary>
    Task<CommercialDocumentDto> SaveAsync(SaveCommercialDocumentCommand command, CancellationToken cancellationToken = default);

    /// <summary>
    /// Status moves by a DocumentAction, not a target status, and the updated document comes back.
    /// </summary>
    Task<CommercialDocumentDto> ChangeStatusAsync(Guid id, DocumentAction action, CancellationToken cancellationToken = default);

    Task<CommercialDocumentDto> TransferAsync(Guid id, DocumentType target, CancellationToken cancellationToken = default);

    /// <summary>
    /// Several source ids go in and one resulting document comes out.
    /// </summary>
    Task<CommercialDocumentDto> GroupIntoInvoiceAsync(IReadOnlyList<Guid> sourceIds, CancellationToken cancellationToken = default);

    Task<DocumentPaymentsDto?> GetPaymentsAsync(Guid documentId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DocumentHistoryItemDto>> GetHistoryAsync(Guid documentId, CancellationToken cancellationToken = default);

    Task AllocatePaymentAsync(Guid paymentId, Guid documentId, decimal amount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancelling needs both the payment id and the allocation id.
    /// </summary>
    Task CancelAllocationAsync(Guid paymentId, Guid allocationId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DocumentAttachmentDto>> GetAttachmentsAsync(Guid documentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The whole file content is passed as one byte array with its name and content type.
    /// </summary>
    Task<DocumentAttachmentDto> AddAttachmentAsync(Guid documentId, string fileName, string contentType, byte[] content, CancellationToken cancellationToken = default);

    /// <summary>
    /// Nullable result, so callers must check it.
    /// </summary>
    Task<DocumentAttachmentContentDto?> GetAttachmentContentAsync(Guid id, CancellationToken cancellationToken = default);

    Task DeleteAttachmentAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Deletes a document permanently.</summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
