/*
 * Collects the commission scale, the users and the product families with three sequential awaited
 * repository reads, then bundles them into one DTO for the editing view.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Queries;

namespace SmartManagement.Application.Queries;

/// <summary>Reads the commission scale and the lists it is edited with (users, product families).</summary>
public sealed record GetCommissionRatesQuery;

/// <summary>Handler for <see cref="GetCommissionRatesQuery" />.</summary>
public sealed class GetCommissionRatesQueryHandler(ICommissionRateRepository rates, ILookupRepository lookups)
    : IHandler<GetCommissionRatesQuery, CommissionRatesDto>
{
    public async Task<CommissionRatesDto> HandleAsync(GetCommissionRatesQuery query, CancellationToken cancellationToken = default)
    {
        var entries = await rates.ListAsync(cancellationToken);
        // Each domain rate is copied field by field into a DTO, and the result is materialised as
        // a list.
        var mapped = entries.Select(r => new CommissionRateDto(r.Id, r.CommercialId, r.FamilyId, r.Rate)).ToList();

        var users = await lookups.ListUsersAsync(cancellationToken);
        // Families come from the generic reference-data lookup, keyed by this literal category
        // name.
        var families = await lookups.ListReferenceDataAsync("ProductFamily", cancellationToken);

        return new CommissionRatesDto(mapped, users, families);
    }
}
