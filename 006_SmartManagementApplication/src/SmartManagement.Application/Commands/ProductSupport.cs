/*
 * Fills a product from a create command: GetVatRateAsync turns the optional VAT selection into a
 * rate, then Apply copies the command fields onto the product through its setters and hands that
 * rate to the pricing step.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Résout le taux de TVA sélectionné depuis la liste paramétrable et le renseigne sur l'article.
/// </summary>
internal static class ProductSupport
{
    public static async Task<decimal> GetVatRateAsync(ILookupRepository lookups, Guid? vatId, CancellationToken cancellationToken)
    {
        // No selection gives a zero rate, not an error, while a selected id the lookup cannot
        // resolve raises a DomainException.
        if (!vatId.HasValue) return 0;
        return await lookups.GetVatRateAsync(vatId.Value, cancellationToken)
            ?? throw new DomainException("The selected VAT rate does not exist.");
    }

    public static void Apply(Product product, CreateProductCommand command, decimal vatRate)
    {
        product.SetDesignation(command.Designation);
        product.SetIdentification(command.Reference, command.Description, command.BarCode, command.ImagePath);
        product.SetStatus(command.Status);
        product.SetClassification(command.Category, command.CustomerId, command.FamilyId, command.UnitId, command.PackagingId);
        product.SetPackagingQuantity(command.PackagingQuantity);
        product.SetAccounting(command.PurchaseAccount, command.SalesAccount);
        // Nothing here checks that vatRate matches command.VatId, so both must come from the same
        // resolution.
        product.SetPricing(command.PriceType, command.BuyingPrice, command.LogisticsPrice, command.PriceValue, command.VatId, vatRate);
        product.SetStockManagement(command.HasStockManagement, command.MinimumStock, command.MaximumStock);
        product.SetSpecifications(command.Specifications);
        product.SetAdditionalInfo(command.Warranty, command.Observation);
        // A null PriceTiers list is passed on as an empty array rather than null.
        product.ReplacePriceTiers(command.PriceTiers ?? Array.Empty<Domain.ValueObjects.ProductPriceTier>());
    }
}
