/*
 * Answers a promotions query by mapping the promotions the repository lists to DTOs and returning
 * them in one PromotionsDto with the lookup lists that go with them: document products and two
 * reference-data sets.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

public sealed class GetPromotionsQueryHandler : IHandler<GetPromotionsQuery, PromotionsDto>
{
    private readonly IPromotionRepository promotions;
    private readonly ILookupRepository lookups;

    public GetPromotionsQueryHandler(IPromotionRepository promotions, ILookupRepository lookups)
    {
        this.promotions = promotions;
        this.lookups = lookups;
    }

    public async Task<PromotionsDto> HandleAsync(GetPromotionsQuery query, CancellationToken cancellationToken = default)
    {
        var list = (await promotions.ListAsync(cancellationToken: cancellationToken))
            .Select(PromotionMapping.ToDto)
            .ToList();
        // Each product becomes an id plus a label made of code and designation joined by an em
        // dash, so code A1 and designation Widget give "A1 — Widget".
        var products = (await lookups.ListDocumentProductsAsync(cancellationToken))
            .Select(p => new LookupItemDto(p.Id, p.Code + " — " + p.Designation))
            .ToList();
        // The repository calls run one after another, each awaited before the next starts, and the
        // same cancellation token reaches all of them.
        var families = await lookups.ListReferenceDataAsync("ProductFamily", cancellationToken);
        var thirdFamilies = await lookups.ListReferenceDataAsync("ThirdFamily", cancellationToken);
        return new PromotionsDto(list, products, families, thirdFamilies);
    }
}
