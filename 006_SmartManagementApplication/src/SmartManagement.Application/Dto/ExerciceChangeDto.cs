namespace SmartManagement.Application.Dto;

/// <summary>The newly opened exercice, the one it closed, and what was carried over.</summary>
public sealed record ExerciceChangeDto(
    ExerciceDto Opened,
    ExerciceDto Closed,
    int CarriedOverCount);
