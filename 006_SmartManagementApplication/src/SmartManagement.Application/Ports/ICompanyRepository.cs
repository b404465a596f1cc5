using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

/// <summary>Port de persistance des sociétés.</summary>
public interface ICompanyRepository
{
    Task<Company?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Company>> ListAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(Company company, CancellationToken cancellationToken = default);

    /// <summary>Prochain code libre au gabarit PREFIX-XXX (XXX incrémenté).</summary>
    Task<string> NextCodeAsync(string prefix, CancellationToken cancellationToken = default);
}
