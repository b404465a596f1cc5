/*
 * Maps the product service contract onto REST calls under api/products through HttpClient
 * extension helpers. Create and import use POST, updates and warehouse saves use PUT with the id
 * taken from the command, and reads use GET. No state is kept beyond the injected client, so any
 * authentication or scope headers depend on how that client was configured.
 */
using System.Net.Http;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

internal class RemoteProductService : IProductService
{
    private readonly HttpClient _httpClient;
    public RemoteProductService(HttpClient httpClient) => _httpClient = httpClient;

    public Task<ProductDto> CreateAsync(CreateProductCommand command, CancellationToken cancellationToken = default)
        => _httpClient.PostAsync<CreateProductCommand, ProductDto>(
            "api/products", command, cancellationToken);

    public Task<ProductDto> UpdateAsync(UpdateProductCommand command, CancellationToken cancellationToken = default)
        => _httpClient.PutAsync<UpdateProductCommand, ProductDto>(
            $"api/products/{command.Id}", command, cancellationToken);

    /// <summary>
    /// Awaiting lets the List result be returned as IReadOnlyList, because Task&lt;T&gt; is not
    /// covariant and the inner task could not be returned directly.
    /// </summary>
    public async Task<IReadOnlyList<ProductDto>> GetProductsAsync(
        CancellationToken cancellationToken = default)
        => await _httpClient.GetAsync<List<ProductDto>>("api/products", cancellationToken);

    public Task<ProductCardLookupsDto> GetLookupsAsync(
        CancellationToken cancellationToken = default)
        => _httpClient.GetAsync<ProductCardLookupsDto>("api/products/lookups", cancellationToken)!;

    public async Task<IReadOnlyList<ProductWarehouseDto>> GetWarehousesAsync(
        Guid? productId = null,
        CancellationToken cancellationToken = default)
    {
        // With no product id the unfiltered warehouses route is called; otherwise the id's Guid
        // text goes into the path, giving api/products/{id}/warehouses.
        var url = productId is null
            ? "api/products/warehouses"
            : $"api/products/{productId}/warehouses";
        return await _httpClient.GetAsync<List<ProductWarehouseDto>>(
                   url, cancellationToken);
    }

    public Task<bool> SaveWarehousesAsync(SaveProductWarehousesCommand command,
        CancellationToken cancellationToken = default)
        => _httpClient.PutAsync<SaveProductWarehousesCommand, bool>(
            $"api/products/{command.ProductId}/warehouses", command, cancellationToken);

    public Task<ProductImportResultDto> ImportAsync(ImportProductsCommand command,
        CancellationToken cancellationToken = default)
        => _httpClient.PostAsync<ImportProductsCommand, ProductImportResultDto>(
            "api/products/import", command, cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => _httpClient.DeleteIfExistsAsync($"api/products/{id}", cancellationToken);
}
