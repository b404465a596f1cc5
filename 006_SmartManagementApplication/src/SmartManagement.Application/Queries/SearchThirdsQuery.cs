using SmartManagement.Application.Dto;
using SmartManagement.Application.Messaging;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

/// <summary>Recherche un tiers par raison sociale ou code, pour un document commercial.</summary>
/// <param name="Search">Critère recherché (raison sociale ou code).</param>
/// <param name="Id">Identifie un tiers précis depuis son opaque (prioritaire sur <paramref name="Search"/>).</param>
/// <param name="RootOnly">Seuls les tiers pouvant être rattachés à un établissement sont retenus.</param>
/// <param name="ExcludeId">Exclut ce tiers lui-même, ou un tiers qui ne peut pas lui être associé.</param>
public sealed record SearchThirdsQuery(ThirdType Type, string? Search = null, Guid? Id = null,
    bool RootOnly = false, Guid? ExcludeId = null)
    : IQuery<IReadOnlyList<DocumentThirdDto>>;

public sealed class SearchThirdsQueryHandler : IHandler<SearchThirdsQuery, IReadOnlyList<DocumentThirdDto>>
{
    private readonly ICatalogSearchRepository _repository;
    public SearchThirdsQueryHandler(ICatalogSearchRepository repository) => _repository = repository;

    public Task<IReadOnlyList<DocumentThirdDto>> HandleAsync(SearchThirdsQuery query,
        CancellationToken cancellationToken = default) =>
        _repository.SearchThirdsAsync(query.Type, query.Search, query.Id, cancellationToken, query.RootOnly, query.ExcludeId);
}
