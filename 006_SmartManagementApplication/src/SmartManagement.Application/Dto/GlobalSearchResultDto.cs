using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

/// <summary>
/// Ligne retournée par la recherche globale.
/// </summary>
public sealed record GlobalSearchResultDto(
    GlobalSearchKind Kind,
    Guid Id,
    string Title,
    string Subtitle,
    ThirdType? ThirdType = null,
    DocumentType? DocumentType = null);
