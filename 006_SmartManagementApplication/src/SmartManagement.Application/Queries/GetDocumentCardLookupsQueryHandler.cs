/*
 * Gathers the reference lists a document form needs in one call. Several lists come one after
 * another from the lookup repository. Promotions that ended within the past year are added for
 * customer-side documents only. A map from payment term id to its day count is added only when a
 * term repository was supplied. The third-party and product lists are returned empty.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Lookups associés au formulaire de document : TVA, taxes, charges, promotions, unités et conditions.
/// </summary>
public sealed class GetDocumentCardLookupsQueryHandler : IHandler<GetDocumentCardLookupsQuery, DocumentCardLookupsDto>
{
    private readonly ILookupRepository _lookups;
    private readonly IPromotionRepository _promotions;
    /// <summary>
    /// Optional dependency; when it is null the handler returns a null term-days map instead of
    /// failing.
    /// </summary>
    private readonly IPaymentTermRepository? _terms;

    /// <summary>Initialise la requête des référentiels du formulaire document.</summary>
    /// <param name="lookups">Référentiels applicatifs.</param>
    /// <param name="promotions">Promotions commerciales.</param>
    /// <param name="terms">Conditions de paiement donnant le nombre de jours de chaque condition.</param>
    public GetDocumentCardLookupsQueryHandler(
        ILookupRepository lookups,
        IPromotionRepository promotions,
        IPaymentTermRepository? terms = null)
    {
        _lookups = lookups;
        _promotions = promotions;
        _terms = terms;
    }

    /// <inheritdoc />
    public async Task<DocumentCardLookupsDto> HandleAsync(GetDocumentCardLookupsQuery query, CancellationToken cancellationToken = default)
    {
        // Each call is awaited before the next starts, so the repository calls run one at a time.
        var vatRates = await _lookups.ListVatRatesAsync(cancellationToken);
        var units = await _lookups.ListReferenceDataAsync("Unit", cancellationToken);
        var commercials = await _lookups.ListUsersAsync(cancellationToken);
        var conditions = await _lookups.ListPaymentTermsAsync(cancellationToken);
        var shippingModes = await _lookups.ListReferenceDataAsync("ShippingMode", cancellationToken);
        var projects = await _lookups.ListReferenceDataAsync("Project", cancellationToken);
        var taxTypes = await _lookups.ListRatedReferenceDataAsync("OtherTax", cancellationToken);
        var chargeTypes = await _lookups.ListRatedReferenceDataAsync("OtherCharge", cancellationToken);
        List<PromotionDto> recentPromotions;
        // Only the customer side gets promotions; every other side gets an empty list.
        if (query.Side == ThirdType.Customer)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            var promotions = await _promotions.ListAsync(null, cancellationToken);
            // Keeps promotions whose end date is no earlier than one year before today: on 15
            // March, a promotion that ended on 15 March of the previous year is kept, and one that
            // ended a day earlier is dropped.
            recentPromotions = promotions
                .Where(promotion => promotion.EndDate >= today.AddYears(-1))
                .Select(PromotionMapping.ToDto).ToList();
        }
        else
        {
            recentPromotions = [];
        }
        // ToDictionary throws if two terms share an id.
        IReadOnlyDictionary<Guid, int>? termDays = _terms is null
            ? null
            : (await _terms.ListAsync(cancellationToken)).ToDictionary(term => term.Id, term => term.Days);

        return new DocumentCardLookupsDto(
            Array.Empty<DocumentThirdDto>(),
            Array.Empty<DocumentProductDto>(),
            vatRates,
            units,
            commercials,
            conditions,
            shippingModes,
            projects,
            taxTypes,
            chargeTypes,
            recentPromotions,
            termDays);
    }
}
