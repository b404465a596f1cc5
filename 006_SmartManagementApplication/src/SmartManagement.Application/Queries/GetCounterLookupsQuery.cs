/*
 * Builds the lookup data for the counter screen: the active payment methods, sorted by name in the
 * current culture and ignoring case, plus the counter customer. The counter customer is found
 * through the catalog search repository, using the static helper on the sale-recording command
 * handler.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

public sealed record GetCounterLookupsQuery;

/// <summary>
/// Charge les listes minimales nécessaires à la caisse sans lancer les requêtes catalogue produit.
/// </summary>
public sealed class GetCounterLookupsQueryHandler : IHandler<GetCounterLookupsQuery, CounterLookupsDto>
{
    private readonly IPaymentMethodRepository _methods;
    private readonly ICatalogSearchRepository _search;

    public GetCounterLookupsQueryHandler(
        IPaymentMethodRepository methods,
        ICatalogSearchRepository search)
    {
        _methods = methods;
        _search = search;
    }

    public async Task<CounterLookupsDto> HandleAsync(GetCounterLookupsQuery query, CancellationToken cancellationToken = default)
    {
        // Inactive methods are filtered here, not in the repository, so the full list is loaded
        // first.
        var allMethods = await _methods.ListAsync(cancellationToken);
        var activeMethods = allMethods
            .Where(method => method.IsActive)
            .OrderBy(method => method.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(method => new LookupItemDto(method.Id, method.Name))
            .ToList();
        // Sharing this helper with sale recording means the lookup and the recorded sale resolve
        // the counter customer the same way.
        var counterCustomer = await RecordCounterSaleCommandHandler.FindCounterCustomerAsync(_search, cancellationToken);
        return new CounterLookupsDto(activeMethods, counterCustomer);
    }
}
