namespace SmartManagement.Domain.ValueObjects;

/// <summary>
/// A wholesale price that applies from a minimum ordered quantity, either for every customer
/// or only for one customer family.
/// </summary>
public sealed record ProductPriceTier(
    Guid Id,
    Guid? CustomerFamilyId,
    decimal MinimumQuantity,
    decimal WithoutTaxPrice)
{
    /// <summary>
    /// Resolves the unit price for a customer family and an ordered quantity.
    /// The best (highest-minimum) matching tier wins over the base price.
    /// </summary>
    public static decimal UnitPrice(
        IEnumerable<ProductPriceTier> tiers, Guid? customerFamilyId, decimal quantity, decimal basePrice)
    {
        var list = tiers as IReadOnlyCollection<ProductPriceTier> ?? [..tiers];

        var match = BestMatch(list, customerFamilyId, quantity)        // try exact family first
                   ?? BestMatch(list, null, quantity);                 // else generic tier
        return match?.WithoutTaxPrice ?? basePrice;
    }

    private static ProductPriceTier? BestMatch(
        IReadOnlyCollection<ProductPriceTier> list, Guid? familyId, decimal quantity)
        => list.Where(t => t.CustomerFamilyId == familyId && t.MinimumQuantity <= quantity)
               .MaxBy(t => t.MinimumQuantity);
}
