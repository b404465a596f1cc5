using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Ports;

/// <summary>Port d'import massif de fiches articles.</summary>
public interface IProductImportRepository
{
    /// <summary>Fiches existantes correspondant aux clés de code fournies.</summary>
    Task<ProductImportSnapshot> LoadAsync(IReadOnlyCollection<string> keys, CancellationToken cancellationToken = default);

    Task SaveAsync(ProductImportBatch batch, CancellationToken cancellationToken = default);
}
