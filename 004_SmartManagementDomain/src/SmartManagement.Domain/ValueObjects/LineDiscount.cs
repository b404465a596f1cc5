using SmartManagement.Domain.Entities;

namespace SmartManagement.Domain.ValueObjects;

public sealed record LineDiscount(decimal Rate, string? Source)
{
    public static readonly LineDiscount None = new(0, null);

    /// <summary>The unit discount of a new document line: the best applicable
    /// promotion when it is as favourable as the customer's own discount, the
    /// customer's discount otherwise.</summary>
    public static LineDiscount Resolve(IEnumerable<Promotion> promotions, Guid productId,
        Guid? productFamilyId, Guid? customerFamilyId, DateOnly date, decimal? customerDiscount)
    {
        var promotion = promotions
            .Where(p => p.AppliesTo(productId, productFamilyId, customerFamilyId, date))
            .OrderByDescending(p => p.DiscountRate)
            .FirstOrDefault();
        var customer = customerDiscount ?? 0m;
        if (promotion is not null && promotion.DiscountRate >= customer)
            return new LineDiscount(promotion.DiscountRate, $"Promotion « {promotion.Name} »");
        return customer > 0 ? new LineDiscount(customer, "Remise habituelle du client") : None;
    }
}
