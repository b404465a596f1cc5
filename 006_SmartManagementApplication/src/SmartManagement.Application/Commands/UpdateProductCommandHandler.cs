/*
 * Updates an existing product from a command. It loads the product, rejects a stale etag, applies
 * the new values with a VAT rate looked up by id, and checks the warehouse list against the
 * current company's warehouses. It then records the current user, saves the product through the
 * stock repository and returns the product re-read from storage as a DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed class UpdateProductCommandHandler(
    IProductRepository products,
    IProductStockRepository stockRepository,
    ILookupRepository lookups,
    ICompanyScopeProvider companyScope,
    IWarehouseRepository warehouses)
    : IHandler<UpdateProductCommand, ProductDto>
{
    public async Task<ProductDto> HandleAsync(
        UpdateProductCommand command,
        CancellationToken cancellationToken = default)
    {
        var product = await products.GetByIdAsync(command.Id, cancellationToken)
                      ?? throw new DomainException("The product does not exist.");

        // The concurrency check only runs when both the command and the stored product carry an
        // etag; if either is null the update proceeds.
        if (command.Etag is not null && product.Etag is not null && command.Etag != product.Etag)
            throw new DomainException(
                "L'article a été modifié par ailleurs depuis l'ouverture de la fiche. Rechargez-le avant de réessayer.");

        var values = command.Values;
        // The VAT rate is resolved before Apply because Apply needs the rate together with the raw
        // values.
        var vatRate = await ProductSupport.GetVatRateAsync(lookups, values.VatId, cancellationToken);
        ProductSupport.Apply(product, values, vatRate);

        // Without an explicit list the product keeps its current
        // warehouses; every id must belong to the current company and a
        // stock-managed product needs at least one warehouse.
        var available = await warehouses.ListAsync(cancellationToken);
        // A null list keeps the current warehouses, but an empty list clears them, and it then
        // fails the next check if the product manages stock.
        var warehouseIds = values.WarehouseIds ?? product.WarehouseIds.ToList();
        // Example: if the company has warehouses A and B, the list {A, C} throws because C matches
        // none of them.
        if (warehouseIds.Any(id => available.All(w => w.Id != id)))
            throw new DomainException("An assigned warehouse does not belong to the current company.");
        if (product.HasStockManagement && warehouseIds.Count == 0)
            throw new DomainException("Select at least one warehouse for a stock-managed product.");
        product.ReplaceWarehouses(warehouseIds);
        // ReplaceWarehouses runs first, so the default is set against the new assignments; a null
        // default re-applies the current one.
        product.SetDefaultWarehouse(values.DefaultWarehouseId ?? product.DefaultWarehouseId);
        product.SetUpdatedBy(companyScope.CurrentUserId);

        // An empty quantity list is passed, so this call sends no stock quantities.
        await stockRepository.SaveAsync(product, Array.Empty<ProductWarehouseQuantity>(), cancellationToken);

        // The product is read again so the DTO shows the stored state; if that read returns null,
        // the in-memory product is mapped instead.
        return (await products.GetByIdAsync(product.Id, cancellationToken) ?? product).ToDto();
    }
}
