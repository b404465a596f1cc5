namespace SmartManagement.Application.Dto;

/// <summary>Résultat d'import pour une ligne de fichier.</summary>
public sealed record ThirdImportLineResultDto(
    int RowNumber,
    ThirdImportAction Action,
    string? Code,
    string? Name,
    IReadOnlyList<string> Messages);

/// <summary>Résultat global de l'import (simulation ou application).</summary>
public sealed record ThirdImportResultDto(
    bool Applied,
    int Created,
    int Updated,
    int Rejected,
    IReadOnlyList<ThirdImportLineResultDto> Lines);
