/*
 * Gathers the dropdown data for a third's card from the lookup repository. This covers three
 * reference-data lists chosen by category name, the users offered as commercials, and payment
 * terms. Each call is awaited before the next one starts, so they run one after another.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

public sealed record GetThirdCardLookupsQuery(ThirdType Type);

public sealed class GetThirdCardLookupsQueryHandler : IHandler<GetThirdCardLookupsQuery, ThirdCardLookupsDto>
{
    private readonly ILookupRepository _lookups;

    public GetThirdCardLookupsQueryHandler(ILookupRepository lookups) => _lookups = lookups;

    public async Task<ThirdCardLookupsDto> HandleAsync(GetThirdCardLookupsQuery query, CancellationToken cancellationToken = default)
    {
        // Category names are passed as plain strings, so they must match the keys the repository
        // uses for its reference data.
        var legalStatuses = await _lookups.ListReferenceDataAsync("LegalStatus", cancellationToken);
        var families = await _lookups.ListReferenceDataAsync("ThirdFamily", cancellationToken);
        var banks = await _lookups.ListReferenceDataAsync("Bank", cancellationToken);
        var commercials = await _lookups.ListUsersAsync(cancellationToken);
        var paymentTerms = await _lookups.ListPaymentTermsAsync(cancellationToken);
        // Arguments are positional and must follow the constructor's order. The commercials slot
        // receives the full user list.
        return new ThirdCardLookupsDto(
            legalStatuses,
            families,
            banks,
            commercials,
            [],
            paymentTerms);
    }
}
