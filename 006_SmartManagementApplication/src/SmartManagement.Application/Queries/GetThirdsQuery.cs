/*
 * Lists thirds and maps each one to a ThirdDto. A null Type asks the repository for every third. A
 * set Type uses the repository's type-specific listing.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

public sealed record GetThirdsQuery(ThirdType? Type = null);

public sealed class GetThirdsQueryHandler : IHandler<GetThirdsQuery, IReadOnlyList<ThirdDto>>
{
    private readonly IThirdRepository _repository;

    public GetThirdsQueryHandler(IThirdRepository repository) => _repository = repository;

    public async Task<IReadOnlyList<ThirdDto>> HandleAsync(GetThirdsQuery query, CancellationToken cancellationToken = default)
    {
        var thirds = query.Type is null
            ? await _repository.ListAsync(cancellationToken)
            : await _repository.ListByTypeAsync(query.Type.Value, cancellationToken);

        // ToList runs the mapping at once and returns a fixed list instead of a deferred query.
        return thirds.Select(ThirdMapping.ToDto).ToList();
    }
}
