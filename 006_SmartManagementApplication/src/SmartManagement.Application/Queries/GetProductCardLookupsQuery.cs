/*
 * Gathers the drop-down data for the product card. Reference-data lists are fetched by category
 * key, and VAT rates come from their own call. All of them are awaited one after another on the
 * same repository, then packed into one DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Charge les listes déroulantes de la fiche produit.
/// </summary>
public sealed record GetProductCardLookupsQuery;

/// <summary>
/// Gère <see cref="GetProductCardLookupsQuery"/>.
/// </summary>
public sealed class GetProductCardLookupsQueryHandler : IHandler<GetProductCardLookupsQuery, ProductCardLookupsDto>
{
    private readonly ILookupRepository _lookups;

    public GetProductCardLookupsQueryHandler(ILookupRepository lookups)
    {
        _lookups = lookups;
    }

    public async Task<ProductCardLookupsDto> HandleAsync(GetProductCardLookupsQuery query, CancellationToken cancellationToken = default)
    {
        // Each awaited call finishes before the next starts, so a failure or cancellation here
        // skips the later lists.
        var families = await _lookups.ListReferenceDataAsync("ProductFamily", cancellationToken);
        var vatRates = await _lookups.ListVatRatesAsync(cancellationToken);
        var units = await _lookups.ListReferenceDataAsync("Unit", cancellationToken);
        var packagings = await _lookups.ListReferenceDataAsync("Packaging", cancellationToken);
        var customerFamilies = await _lookups.ListReferenceDataAsync("ThirdFamily", cancellationToken);

        // The fifth list is passed empty, and the customer families come from the ThirdFamily
        // category.
        return new ProductCardLookupsDto(
            families,
            vatRates,
            units,
            packagings,
            Array.Empty<LookupItemDto>(),
            customerFamilies);
    }
}
