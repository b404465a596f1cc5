/*
 * Wraps an exercise DTO with a pending-entry count supplied by the caller, and exposes flat
 * read-only values for a list.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Models;

public sealed class ExerciceListItem
{
    /// <summary>
    /// Stores the DTO reference, and the other properties read through it on each access instead of
    /// copying its values.
    /// </summary>
    public ExerciceListItem(ExerciceDto exercice, int pendingCount)
    {
        Exercice = exercice;
        PendingCount = pendingCount;
    }

    public ExerciceDto Exercice { get; }

    public Guid Id => Exercice.Id;

    public string Label => Exercice.Label;

    public DateTime StartDate => Exercice.StartDate;

    public DateTime EndDate => Exercice.EndDate;

    public bool IsOpen => Exercice.IsOpen;

    public string StatusLabel => IsOpen ? "Ouvert" : "Clôturé";

    /// <summary>
    /// Nombre d'écritures non enregistrées pour l'exercice.
    /// </summary>
    public int PendingCount { get; }
}
