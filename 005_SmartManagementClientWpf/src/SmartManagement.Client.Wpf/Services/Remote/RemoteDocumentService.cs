/*
 * Implements document, payment-allocation and attachment operations against the server. Most
 * methods delegate to the typed helpers from the Extensions namespace. The methods that treat a
 * missing resource specially instead make raw HttpClient calls, handle a 404 themselves, and pass
 * any other status to RemoteAccountService.Check before reading the body. Ids are placed in paths,
 * and enum values go into query strings in their ToString form.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Services.Remote;

/// <summary>
/// <see cref="IDocumentService"/> consommé depuis une instance distante — seul l'expéditeur
/// de requêtes change.
/// </summary>
internal class RemoteDocumentService(HttpClient httpClient) : IDocumentService
{
    /// <summary>
    /// Interpolating the enum writes its ToString result, normally the member name, so a member
    /// named X gives side=X. The call is awaited so the List can be returned as IReadOnlyList.
    /// </summary>
    public async Task<IReadOnlyList<CommercialDocumentSummaryDto>> GetDocumentsAsync(ThirdType side, CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<CommercialDocumentSummaryDto>>($"api/documents?side={side}", cancellationToken);

    public async Task<CommercialDocumentDto?> GetDocumentAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Uses the non-generic HttpClient.GetAsync so the status code can be checked before any
        // body is read. The using statement disposes the response after the content has been read.
        using var response = await httpClient.GetAsync($"api/documents/{id}", cancellationToken);
        // A 404 becomes null for the caller instead of an error. It is tested before Check, so a
        // missing document never reaches Check.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await RemoteAccountService.Check(response, cancellationToken);
        // The result can still be null if the body is the JSON literal null.
        return await response.Content.ReadFromJsonAsync<CommercialDocumentDto>(cancellationToken);
    }

    public Task<DocumentCardLookupsDto> GetLookupsAsync(ThirdType side, CancellationToken cancellationToken = default)
        => httpClient.GetAsync<DocumentCardLookupsDto>($"api/documents/lookups?side={side}", cancellationToken);

    public Task<CommercialDocumentDto> SaveAsync(SaveCommercialDocumentCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<SaveCommercialDocumentCommand, CommercialDocumentDto>("api/documents", command, cancellationToken);

    /// <summary>
    /// The action is wrapped in an anonymous object so the body has one property named action,
    /// while the id goes in the path.
    /// </summary>
    public Task<CommercialDocumentDto> ChangeStatusAsync(Guid id, DocumentAction action, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<object, CommercialDocumentDto>($"api/documents/{id}/status", new { action }, cancellationToken);

    public Task<CommercialDocumentDto> TransferAsync(Guid id, DocumentType target, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<object, CommercialDocumentDto>($"api/documents/{id}/transfer", new { target }, cancellationToken);

    /// <summary>
    /// All the source ids are wrapped in one GroupCommercialDocumentsCommand and posted together,
    /// and one CommercialDocumentDto comes back.
    /// </summary>
    public Task<CommercialDocumentDto> GroupIntoInvoiceAsync(IReadOnlyList<Guid> sourceIds, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<GroupCommercialDocumentsCommand, CommercialDocumentDto>(
            "api/documents/group-invoice",
            new GroupCommercialDocumentsCommand(sourceIds),
            cancellationToken);

    public async Task<IReadOnlyList<DocumentHistoryItemDto>> GetHistoryAsync(Guid documentId, CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<DocumentHistoryItemDto>>($"api/documents/{documentId}/history", cancellationToken);

    public Task<DocumentPaymentsDto> GetPaymentsAsync(Guid documentId, CancellationToken cancellationToken = default)
        => httpClient.GetAsync<DocumentPaymentsDto>($"api/documents/{documentId}/payments", cancellationToken);

    /// <summary>
    /// The helper's Task&lt;PaymentDto&gt; is returned as a plain Task, so the PaymentDto is
    /// dropped and callers only see completion or an exception.
    /// </summary>
    public Task AllocatePaymentAsync(Guid paymentId, Guid documentId, decimal amount, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<object, PaymentDto>(
            $"api/payments/{paymentId}/allocations",
            new { documentId, amount },
            cancellationToken);

    public async Task CancelAllocationAsync(Guid paymentId, Guid allocationId, CancellationToken cancellationToken = default)
    {
        // Unlike attachment deletion, a 404 here gets no special case and goes to Check like any
        // other status.
        using var response = await httpClient.DeleteAsync($"api/payments/{paymentId}/allocations/{allocationId}", cancellationToken);
        await RemoteAccountService.Check(response, cancellationToken);
    }

    public async Task<IReadOnlyList<DocumentAttachmentDto>> GetAttachmentsAsync(Guid documentId, CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<DocumentAttachmentDto>>($"api/documents/{documentId}/attachments", cancellationToken);

    public Task<DocumentAttachmentDto> AddAttachmentAsync(
        Guid documentId, string fileName, string? contentType, byte[] content, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<object, DocumentAttachmentDto>(
            $"api/documents/{documentId}/attachments",
            new { fileName, contentType, content },
            cancellationToken);

    /// <summary>
    /// Follows the same steps as GetDocumentAsync: a 404 becomes null, other statuses go through
    /// Check, and then the body is deserialized.
    /// </summary>
    public async Task<DocumentAttachmentContentDto?> GetAttachmentContentAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync($"api/attachments/{id}", cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await RemoteAccountService.Check(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DocumentAttachmentContentDto>(cancellationToken);
    }

    /// <summary>
    /// Only non-404 responses reach Check, so deleting an attachment that is already gone finishes
    /// without further handling.
    /// </summary>
    public async Task DeleteAttachmentAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.DeleteAsync($"api/attachments/{id}", cancellationToken);
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            await RemoteAccountService.Check(response, cancellationToken);
        }
    }

    /// <summary>
    /// Document deletion goes through DeleteIfExistsAsync instead of repeating the manual 404 test
    /// used for attachments.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => httpClient.DeleteIfExistsAsync($"api/documents/{id}", cancellationToken);
}
