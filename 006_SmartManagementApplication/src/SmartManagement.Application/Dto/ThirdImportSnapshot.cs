using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;

/// <summary>Snapshot en mémoire pour simuler l'import sans toucher la base.</summary>
public sealed record ThirdImportSnapshot(
    IReadOnlyList<Third> Thirds,
    IReadOnlyList<ReferenceDataItemDto> LegalStatuses,
    IReadOnlyList<ReferenceDataItemDto> Families,
    IReadOnlyList<LookupItemDto> Commercials,
    IReadOnlyList<LookupItemDto>? PaymentTerms = null,
    IReadOnlyList<string>? OtherTypeCodes = null);
