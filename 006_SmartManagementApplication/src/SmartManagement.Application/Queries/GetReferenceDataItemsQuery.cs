/*
 * Lists reference data items of one type: the handler passes the query's type string and
 * cancellation token unchanged to the repository's list call.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

public sealed record GetReferenceDataItemsQuery(string Type);

public sealed class GetReferenceDataItemsQueryHandler : IHandler<GetReferenceDataItemsQuery, IReadOnlyList<ReferenceDataItemDto>>
{
    private readonly IReferenceDataRepository repository;

    public GetReferenceDataItemsQueryHandler(IReferenceDataRepository repository)
    {
        this.repository = repository;
    }

    /// <summary>
    /// The repository task is returned directly, so ordering and empty results come from the
    /// repository unchanged.
    /// </summary>
    public Task<IReadOnlyList<ReferenceDataItemDto>> HandleAsync(GetReferenceDataItemsQuery query, CancellationToken cancellationToken = default)
        => repository.ListAsync(query.Type, cancellationToken);
}
