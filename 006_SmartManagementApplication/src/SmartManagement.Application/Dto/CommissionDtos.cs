/*
 * Immutable records bundle commission rates with lookup lists of commercials and families.
 */
namespace SmartManagement.Application.Dto;

public sealed record CommissionRatesDto(
    IReadOnlyList<CommissionRateDto> Rates,
    IReadOnlyList<LookupItemDto> Commercials,
    IReadOnlyList<LookupItemDto> Families);

/// <summary>
/// CommercialId and FamilyId are nullable, and nothing here requires either to be set.
/// </summary>
public sealed record CommissionRateDto(
    Guid Id,
    Guid? CommercialId,
    Guid? FamilyId,
    decimal Rate);
