/*
 * Read-only port for an accounting export: invoices and payments over a date range, then details
 * for thirds and products fetched in bulk by id.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IAccountingExportRepository
{
    Task<IReadOnlyList<CommercialDocument>> ListInvoicesAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AccountingPaymentDto>> ListPaymentsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);
    /// <summary>
    /// The dictionary is keyed by id, so one call resolves many ids.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, AccountingThirdDto>> GetThirdsAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<Guid, AccountingProductDto>> GetProductsAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default);
}
