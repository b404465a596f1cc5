/*
 * Reads the supplier-side data that VAT deduction needs. ListSupplierAllocationsAsync returns the
 * payment allocations on the current company's supplier invoices that carry VAT. GetSuppliersAsync
 * resolves the name, tax identifier and Ice for a set of third-party ids.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// Lecturas agregadas del lado del proveedor que necesita la deducción de IVA.
/// </summary>
public sealed class VatDeductionRepository : IVatDeductionRepository
{
    /// <summary>
    /// Only allocations from payments of these types and statuses appear in the allocation list;
    /// every other type or status is filtered out.
    /// </summary>
    private static readonly int[] SupplierPayments = [(int)PaymentType.SupplierPayment, (int)PaymentType.SupplierAdvance];
    private static readonly int[] ValidatedPayments = [(int)PaymentStatus.Validated, (int)PaymentStatus.PartiallyAllocated, (int)PaymentStatus.FullyAllocated];

    private SmartManagementDbContext _context;
    private ICompanyScopeProvider _companyScope;

    public VatDeductionRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<IReadOnlyList<VatDeductionPaymentDto>> ListSupplierAllocationsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        // Database-side filters: the allocation must target a supplier invoice of the current
        // company with at least one line above zero VAT, paid by a listed type in a listed status.
        // The method name comes from a subquery and is null when no method matches.
        return (await (
                from item in _context.PaymentAllocations.AsNoTracking()
                join document in _context.CommercialDocuments on item.DocumentId equals document.Id
                join payment in _context.Payments on item.PaymentId equals payment.Id
                where document.CompanyId == _companyScope.CurrentCompanyId
                    && document.DocumentType == (int)DocumentType.SupplierInvoice
                    && document.Lines.Any(line => line.VatRate > 0)
                    && SupplierPayments.Contains(payment.Type)
                    && ValidatedPayments.Contains(payment.Status)
                select new
                {
                    item.DocumentId,
                    payment.Date,
                    MethodName = _context.PaymentMethods.Where(method => method.Id == payment.PaymentMethodId).Select(method => method.Name).FirstOrDefault(),
                    item.Amount,
                })
            .ToListAsync(cancellationToken).ConfigureAwait(false))
            .Select(item => new VatDeductionPaymentDto(item.DocumentId, DateOnly.FromDateTime(item.Date), item.MethodName, item.Amount))
            .Where(item => item.PaymentDate >= from && item.PaymentDate <= to)
            .ToList();
    }

    public async Task<IReadOnlyDictionary<Guid, VatDeductionSupplierDto>> GetSuppliersAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default)
    {
        HashSet<Guid> set = ids.ToHashSet();
        // Duplicate ids collapse. An empty set returns an empty dictionary without querying, and
        // ids with no matching third are simply absent from the result.
        if (set.Count == 0)
        {
            return new Dictionary<Guid, VatDeductionSupplierDto>();
        }

        return await _context.Thirds.AsNoTracking()
            .Where(item => set.Contains(item.Id))
            .Select(item => new VatDeductionSupplierDto(item.Id, item.Name, item.TaxIdentifier, item.Ice))
            .ToDictionaryAsync(item => item.Id, cancellationToken).ConfigureAwait(false);
    }
}
