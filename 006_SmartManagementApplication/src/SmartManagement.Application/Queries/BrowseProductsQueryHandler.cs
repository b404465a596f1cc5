/*
 * Answers a product listing query: it fetches one filtered page of product entities from the
 * browse repository, maps each one to a DTO and rewraps them with the page's metadata.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Lists products with filters and pagination.</summary>
public sealed class BrowseProductsQueryHandler(IBrowseRepository repository)
    : IHandler<BrowseProductsQuery, PagedResult<ProductDto>>
{
    private readonly IBrowseRepository _repository = repository;

    public async Task<PagedResult<ProductDto>> HandleAsync(BrowseProductsQuery query, CancellationToken cancellationToken = default)
    {
        PagedResult<Domain.Entities.Product> page = await _repository.GetProductsAsync(query.Page, query.Status, cancellationToken);

        List<ProductDto> items = [];
        items.AddRange(page.Items.Select(ProductMapping.ToDto));

        // Only the items change here; the counts, paging numbers, total amount and related names
        // pass through exactly as the repository returned them.
        return new PagedResult<ProductDto>(items, page.TotalCount, page.PageNumber, page.PageSize, page.TotalAmount, page.RelatedNames);
    }
}
