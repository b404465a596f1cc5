using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// The exercice work shared by its handlers: carrying a closed exercice over, and making sure
/// two exercices never cover the same date.
/// </summary>
internal static class ExerciceSupport
{
    /// <summary>Moves the pending documents of a closed exercice to an open one, each of them
    /// re-numbered there and keeping the trace of its origin.</summary>
    public static async Task<int> CarryOverAsync(IDocumentRepository documents, Exercice source, Exercice target, string userId, CancellationToken cancellationToken)
    {
        if (source.Id == target.Id)
        {
            throw new DomainException("The source and the target exercice must be different.");
        }

        if (source.IsOpen)
        {
            throw new DomainException($"Close the exercice '{source.Label}' before carrying over its documents.");
        }

        if (!target.IsOpen)
        {
            throw new DomainException($"The exercice '{target.Label}' is closed: documents can only be carried over to an open exercice.");
        }

        // The target must start strictly after the source ends. A target starting on the source's
        // end date is refused.
        if (source.EndDate >= target.StartDate)
        {
            throw new DomainException("Documents can only be carried over to a later exercice.");
        }

        var pending = await documents.ListPendingAsync(source.Id, cancellationToken);
        // With nothing pending, no save is issued and 0 is returned.
        if (pending.Count == 0)
        {
            return 0;
        }

        // All documents are moved in memory first, then saved together in a single call.
        foreach (var document in pending)
        {
            document.CarryOverTo(target, userId);
        }

        await documents.SaveAsync(pending, cancellationToken);

        return pending.Count;
    }

    /// <summary>Defining an exercice never overlaps another one: a date must belong to a
    /// single fiscal year.</summary>
    public static void EnsureNoOverlap(IEnumerable<Exercice> existing, Exercice candidate)
    {
        // Only the first conflicting exercice is named in the error, even when several overlap.
        var conflicting = existing.FirstOrDefault(e => e.Overlaps(candidate.StartDate, candidate.EndDate));
        if (conflicting is not null)
        {
            throw new DomainException($"The period of '{candidate.Label}' overlaps the exercice '{conflicting.Label}'.");
        }
    }
}
