/*
 * Passes a request for one side's commercial document summaries to the document repository and
 * returns its list unchanged.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

/// <summary>Lists the commercial documents of one side, newest first.</summary>
public sealed record GetCommercialDocumentsQuery(ThirdType Side);

/// <summary>Handler for <see cref="GetCommercialDocumentsQuery" />.</summary>
public sealed class GetCommercialDocumentsQueryHandler(IDocumentRepository repository)
    : IHandler<GetCommercialDocumentsQuery, IReadOnlyList<CommercialDocumentSummaryDto>>
{
    /// <summary>
    /// The repository task is returned without awaiting, so the ordering and any company scoping
    /// come entirely from the repository.
    /// </summary>
    public Task<IReadOnlyList<CommercialDocumentSummaryDto>> HandleAsync(GetCommercialDocumentsQuery query, CancellationToken cancellationToken = default)
        => repository.ListSummariesAsync(query.Side, cancellationToken);
}
