/*
 * Immutable record holding a supplier's id, name and two tax identifiers, compared by value.
 */
namespace SmartManagement.Application.Dto;

public sealed record VatDeductionSupplierDto(
    Guid Id,
    string Name,
    string TaxIdentifier,
    string Ice);
