/*
 * Persistence port for exercices: look one up by id, list them, find the one for a date, and save.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IExerciceRepository
{
    Task<Exercice?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Exercice>> ListAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle a date that belongs to no exercice.
    /// </summary>
    Task<Exercice?> GetByDateAsync(DateOnly date, CancellationToken cancellationToken = default);
    Task SaveAsync(Exercice exercice, CancellationToken cancellationToken = default);
}
