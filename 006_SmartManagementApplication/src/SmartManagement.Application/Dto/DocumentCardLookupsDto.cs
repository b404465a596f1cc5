/*
 * Groups the lookup lists a document card draws on: thirds, products, VAT rates, named and rated
 * items.
 */
namespace SmartManagement.Application.Dto;

/// <summary>
/// Promotions and ConditionDays are optional and default to null, so callers may omit them.
/// </summary>
public sealed record DocumentCardLookupsDto(
    IReadOnlyList<DocumentThirdDto> Thirds,
    IReadOnlyList<DocumentProductDto> Products,
    IReadOnlyList<VatRateDto> VatRates,
    IReadOnlyList<LookupItemDto> Units,
    IReadOnlyList<LookupItemDto> Commercials,
    IReadOnlyList<LookupItemDto> Conditions,
    IReadOnlyList<LookupItemDto> ShippingModes,
    IReadOnlyList<LookupItemDto> Projects,
    IReadOnlyList<RatedLookupItemDto> TaxTypes,
    IReadOnlyList<RatedLookupItemDto> ChargeTypes,
    IReadOnlyList<PromotionDto>? Promotions = null,
    // Condition id → payment days.
    IReadOnlyDictionary<Guid, int>? ConditionDays = null);
