using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.ValueObjects;

public sealed record ProductPrices(
    decimal BuyingPrice,
    decimal LogisticsPrice,
    decimal WithoutTaxPrice,
    decimal Price,
    decimal? Margin)
{
    public static readonly ProductPrices Zero = new(0, 0, 0, 0, null);

    /// <summary>The real cost of the product — its buying price plus logistics.</summary>
    public decimal CostPrice => BuyingPrice + LogisticsPrice;

    /// <summary>
    /// Derives the stored price block from one of the three entry modes.
    /// The entry mode says which field the user supplied; the other two are worked out from
    /// it, so all three stored fields are always present.
    /// </summary>
    /// <param name="vatRate">The product's VAT rate, as a percentage.</param>
    public static ProductPrices Compute(
        PriceType type,
        decimal buyingPrice,
        decimal logisticsPrice,
        decimal value,
        decimal vatRate)
    {
        if (buyingPrice < 0)
            throw new DomainException("Buying price cannot be negative.");
        if (logisticsPrice < 0)
            throw new DomainException("Logistics price cannot be negative.");
        if (vatRate < 0)
            throw new DomainException("VAT rate cannot be negative.");

        var cost = buyingPrice + logisticsPrice;
        var vatFactor = 1m + vatRate / 100m;

        decimal withoutTax;
        decimal price;

        switch (type)
        {
            case PriceType.Margin:
                if (cost == 0)
                    throw new DomainException(
                        "A buying price is required to compute the selling price from a margin.");
                withoutTax = Round(cost * (1m + value / 100m));
                price = Round(withoutTax * vatFactor);
                return new ProductPrices(buyingPrice, logisticsPrice, withoutTax, price, Round(value));

            case PriceType.WithoutTax:
                if (value < 0) throw new DomainException("Selling price cannot be negative.");
                withoutTax = Round(value);
                price = Round(withoutTax * vatFactor);
                break;

            case PriceType.Ttc:
                if (value < 0) throw new DomainException("Selling price cannot be negative.");
                price = Round(value);
                withoutTax = Round(price / vatFactor);
                break;

            default:
                throw new DomainException($"Unknown price type '{type}'.");
        }

        var margin = cost == 0 ? (decimal?)null : Round((withoutTax - cost) / cost * 100m);
        return new ProductPrices(buyingPrice, logisticsPrice, withoutTax, price, margin);
    }

    /// <summary>
    /// Rounds a currency amount to two decimals, with midpoints away from zero
    /// (so 0.125 becomes 0.13).
    /// </summary>
    private static decimal Round(decimal amount)
        => Math.Round(amount, 2, MidpointRounding.AwayFromZero);
}
