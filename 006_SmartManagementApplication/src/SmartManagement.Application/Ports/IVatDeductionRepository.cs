/*
 * Read-only port for VAT deduction data: supplier payment allocations within a from–to date range,
 * plus supplier details fetched in bulk by id.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Ports;

public interface IVatDeductionRepository
{
    Task<IReadOnlyList<VatDeductionPaymentDto>> ListSupplierAllocationsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);
    /// <summary>
    /// Results are keyed by supplier id, so callers can match each allocation to its supplier
    /// without another query.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, VatDeductionSupplierDto>> GetSuppliersAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default);
}
