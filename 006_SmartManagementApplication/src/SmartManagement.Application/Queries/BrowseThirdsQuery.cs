/*
 * Defines the partner listing query and its handler: the handler fetches one page of partner
 * entities of the requested type from the browse repository, maps each one through ThirdMapping to
 * a DTO and returns them with the page's metadata.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Lists the business partners. <paramref name="Type"/> filters the kind (customers, suppliers, …).
/// </summary>
public sealed record BrowseThirdsQuery(PageRequest Page, ThirdType Type);

public sealed class BrowseThirdsQueryHandler(IBrowseRepository repository)
    : IHandler<BrowseThirdsQuery, PagedResult<ThirdDto>>
{
    private readonly IBrowseRepository _repository = repository;

    public async Task<PagedResult<ThirdDto>> HandleAsync(BrowseThirdsQuery query, CancellationToken cancellationToken = default)
    {
        PagedResult<Domain.Entities.Third> page = await _repository.GetThirdsAsync(query.Page, query.Type, cancellationToken);

        List<ThirdDto> items = [];
        items.AddRange(page.Items.Select(ThirdMapping.ToDto));

        // The paging numbers, total amount and related names are copied unchanged from the
        // repository page.
        return new PagedResult<ThirdDto>(items, page.TotalCount, page.PageNumber, page.PageSize, page.TotalAmount, page.RelatedNames);
    }
}
