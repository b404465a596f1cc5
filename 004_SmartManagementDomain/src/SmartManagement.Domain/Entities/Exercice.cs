using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// Exercice : la période sur laquelle les opérations d'une société sont datées.
///
/// L'invariant « au plus un exercice ouvert » n'appartient pas à l'entité : il n'est vérifiable
/// qu'en voyant tous les exercices de la société, donc au dépôt.
/// </summary>
public sealed class Exercice : CompanyScopedAggregateRoot
{
    /// <summary>Longueur maximale d'un libellé.</summary>
    public const int MaxLabelLength = 100;

    public string Label { get; private set; }

    public DateTime StartDate { get; private set; }

    public DateTime EndDate { get; private set; }

    public ExerciceStatus Status { get; private set; }

    public bool IsOpen => Status == ExerciceStatus.Open;

    private Exercice()
    {
    }

    public Exercice(Guid companyId, string label, DateTime startDate, DateTime endDate) : base(companyId)
    {
        StartDate = startDate.Date;
        EndDate = endDate.Date;

        if (EndDate <= StartDate)
        {
            throw new DomainException("Exercice end date must be after start date.");
        }

        Label = string.IsNullOrWhiteSpace(label) ? DefaultLabel(StartDate, EndDate) : label.Trim();

        if (Label.Length > MaxLabelLength)
        {
            throw new DomainException($"Exercice label cannot exceed {MaxLabelLength} characters.");
        }

        Status = ExerciceStatus.Open;
    }

    /// <summary>Reconstitution depuis la persistance.</summary>
    public Exercice(
        Guid id,
        Guid companyId,
        string label,
        DateTime startDate,
        DateTime endDate,
        ExerciceStatus status) : this(companyId, label, startDate, endDate)
    {
        Id = id;
        Status = status;
    }

    /// <summary>
    /// Libellé proposé à la création : « Exercice 2026 », ou
    /// « Exercice 2025/2026 » s'il chevauche deux années civiles.
    /// </summary>
    public static string DefaultLabel(DateTime startDate, DateTime endDate) => startDate.Year == endDate.Year
            ? $"Exercice {startDate.Year}"
            : $"Exercice {startDate.Year}/{endDate.Year}";

    /// <summary>La date y figure, bornes incluses.</summary>
    public bool Contains(DateOnly date) =>
        date >= DateOnly.FromDateTime(StartDate) && date <= DateOnly.FromDateTime(EndDate);

    /// <summary>Les deux périodes se touchent-elles ? Le chevauchement est interdit entre deux exercices.</summary>
    public bool Overlaps(DateTime startDate, DateTime endDate) =>
        startDate.Date <= EndDate && endDate.Date >= StartDate;

    public void Close()
    {
        if (!IsOpen)
        {
            throw new DomainException($"The exercice '{Label}' is already closed.");
        }

        Status = ExerciceStatus.Closed;
        MarkUpdated();
    }
}
