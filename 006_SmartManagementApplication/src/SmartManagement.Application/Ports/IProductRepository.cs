/*
 * Persistence port for products: load one or many, save, read usage, and delete.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IProductRepository
{
    /// <summary>
    /// The result is nullable for ids with no match.
    /// </summary>
    Task<Product?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Product>> ListAsync(CancellationToken cancellationToken = default);
    /// <summary>Fiches des identifiants donnés, dans l'ordre fourni, inconnus ignorés.</summary>
    Task<IReadOnlyList<Product>> ListByIdsAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default);
    Task SaveAsync(Product product, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the usage summary for one product; DeleteAsync below returns no success flag.
    /// </summary>
    Task<ProductUsageDto> GetUsageAsync(Guid id, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
