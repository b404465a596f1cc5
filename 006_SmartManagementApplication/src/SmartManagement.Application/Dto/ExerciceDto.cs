/*
 * Copies a domain Exercice's identifiers, label, date range and status into an immutable record
 * for the application layer.
 */
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

public sealed record ExerciceDto(
    Guid Id,
    Guid CompanyId,
    string Label,
    DateTime StartDate,
    DateTime EndDate,
    ExerciceStatus Status
)
{
    public static ExerciceDto FromEntity(Exercice exercice) => new(
        exercice.Id,
        exercice.CompanyId,
        exercice.Label,
        exercice.StartDate,
        exercice.EndDate,
        exercice.Status
    );

    /// <summary>
    /// Computed from Status on each read rather than stored, so a copy made with a different Status
    /// reports its own value.
    /// </summary>
    public bool IsOpen => Status == ExerciceStatus.Open;
}
