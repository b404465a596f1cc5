/*
 * Immutable value, compared by value, holding a VAT rate with its base and tax amounts.
 */
namespace SmartManagement.Domain.ValueObjects;

public sealed record VatDetail(decimal Rate, decimal BaseAmount, decimal VatAmount);
