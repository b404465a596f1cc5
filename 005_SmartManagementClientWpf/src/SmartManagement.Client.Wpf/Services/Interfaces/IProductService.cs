using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the product use cases.</summary>
public interface IProductService
{
    Task<ProductDto> CreateAsync(CreateProductCommand command, CancellationToken cancellationToken = default);

    /// <summary>Updates a product from the card.</summary>
    Task<ProductDto> UpdateAsync(UpdateProductCommand command, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProductDto>> GetProductsAsync(CancellationToken cancellationToken = default);

    Task<ProductCardLookupsDto> GetLookupsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProductWarehouseDto>> GetWarehousesAsync(Guid? productId = null, CancellationToken cancellationToken = default);

    Task<bool> SaveWarehousesAsync(SaveProductWarehousesCommand command, CancellationToken cancellationToken = default);

    /// <summary>Catalogue import from Excel. Per-row validation is reported in the result.</summary>
    Task<ProductImportResultDto> ImportAsync(ImportProductsCommand command, CancellationToken cancellationToken = default);

    /// <summary>Deletes a product permanently.</summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
