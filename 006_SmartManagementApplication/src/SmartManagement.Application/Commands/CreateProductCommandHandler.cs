/*
 * Creates a product after checking its warehouses and initial stock on a throwaway preview product
 * that carries the placeholder code "-". Only then is a code settled: a requested code must pass
 * the numbering policy and must not match an existing product code, otherwise the next number is
 * drawn from the policy. Because validation runs first, a rejected request never advances the
 * numbering sequence. The real product is then rebuilt from the same inputs and saved with its
 * quantities.
 */
namespace SmartManagement.Application.Commands;

using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

public sealed class CreateProductCommandHandler(IProductStockRepository stockRepository, INumberingPolicyRepository numberingPolicyRepository, ILookupRepository lookups, ICompanyScopeProvider companyScope, IWarehouseRepository warehouses, IProductRepository? products = null) : IHandler<CreateProductCommand, ProductDto>
{
    public async Task<ProductDto> HandleAsync(CreateProductCommand command, CancellationToken cancellationToken = default)
    {
        var vatRate = await ProductSupport.GetVatRateAsync(lookups, command.VatId, cancellationToken);
        var availableWarehouses = await warehouses.ListAsync(cancellationToken);
        // When no warehouse list is given, every warehouse flagged as default is assigned; an
        // explicit empty list stays empty.
        var warehouseIds = command.WarehouseIds ?? [.. availableWarehouses.Where(w => w.IsDefault).Select(w => w.Id)];
        // Rejects any id not found among the warehouses the repository lists.
        if (warehouseIds.Any(id => availableWarehouses.All(w => w.Id != id))) throw new DomainException("An assigned warehouse does not belong to the current company.");
        if (command.HasStockManagement && warehouseIds.Count == 0) throw new DomainException("Select at least one warehouse for a stock-managed product.");
        var preview = new Product(companyScope.CurrentCompanyId, "-", command.Designation);
        ProductSupport.Apply(preview, command, vatRate); preview.ReplaceWarehouses(warehouseIds);
        // The default warehouse comes from the command if given, else from the first default
        // warehouse in the assigned list, else from whatever the preview already holds.
        preview.SetDefaultWarehouse(command.DefaultWarehouseId ?? availableWarehouses.FirstOrDefault(w => w.IsDefault && warehouseIds.Contains(w.Id))?.Id ?? preview.DefaultWarehouseId);
        ProductStockValidation.Validate(preview, command.Quantities ?? []);
        var requestedCode = CodeSupport.Clean(command.Code);
        if (requestedCode is not null)
        {
            await CodeSupport.EnsureAllowedAsync(numberingPolicyRepository, companyScope.CurrentCompanyId, Domain.Enums.NumberingType.Product, "ART", requestedCode, cancellationToken);
            // Without a product repository the list is empty and duplicates go unchecked; the
            // comparison ignores case, so "art-1" clashes with "ART-1".
            var companyProducts = products is null ? [] : await products.ListAsync(cancellationToken);
            var existing = companyProducts.FirstOrDefault(p => string.Equals(p.Code, requestedCode, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) throw new DomainException($"Le code « {requestedCode} » est déjà utilisé par l'article {existing.Designation}.");
        }
        else
        {
            // Without a stored policy, a new one with prefix "ART" starting at 1 is used; the
            // number is read before the policy advances and is saved.
            var policy = await numberingPolicyRepository.GetByDocumentTypeAsync(Domain.Enums.NumberingType.Product, cancellationToken) ?? new NumberingPolicy(companyScope.CurrentCompanyId, Domain.Enums.NumberingType.Product, "ART", 1);
            requestedCode = policy.NextNumber();
            policy.Advance(); await numberingPolicyRepository.SaveAsync(policy, cancellationToken);
        }
        var product = new Product(companyScope.CurrentCompanyId, requestedCode, command.Designation);
        ProductSupport.Apply(product, command, vatRate); product.ReplaceWarehouses(warehouseIds);
        // Copies the default warehouse the preview resolved, so the preview and the saved product
        // agree.
        product.SetDefaultWarehouse(preview.DefaultWarehouseId); product.SetCreatedBy(companyScope.CurrentUserId);
        await stockRepository.SaveAsync(product, command.Quantities ?? [], cancellationToken);
        return Mapping.ProductMapping.ToDto(product);
    }
}
