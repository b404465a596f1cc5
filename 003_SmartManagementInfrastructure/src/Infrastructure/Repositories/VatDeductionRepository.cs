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
    private static readonly int[] SupplierPayments = [2, 3];
    private static readonly int[] ValidatedPayments = [1, 2, 3];

    private SmartManagementDbContext _context;
    private ICompanyScopeProvider _companyScope;

    public VatDeductionRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<IReadOnlyList<VatDeductionPaymentDto>> ListSupplierAllocationsAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        List<VatDeductionPaymentDto> rows = (await _context.PaymentAllocations.AsNoTracking()
            .Where(item => item.TargetDocument.Company.Id == _companyScope.CurrentCompanyId
                && item.TargetDocument.System
                && item.TargetDocument.Ledger == (int)LedgerSide.Purchases
                && item.TargetDocument.Kind == (int)DocumentKind.Cash
                && item.TargetDocument.Lines.Any(line => line.Vat > 0))
            .Select(item => new { item.DocumentId, item.SourceDocument.Date, item.SourceDocument.MethodName, item.Amount })
            .ToListAsync(cancellationToken).ConfigureAwait(false))
            .Select(item => new VatDeductionPaymentDto(item.DocumentId, DateOnly.FromDateTime(item.Date), item.MethodName, item.Amount))
            .Where(item => item.Date >= from && item.Date <= to)
            .ToList();

        return rows;
    }

    public async Task<IReadOnlyDictionary<Guid, VatDeductionSupplierDto>> GetSuppliersAsync(IEnumerable<Guid> ids, CancellationToken cancellationToken = default)
    {
        HashSet<Guid> set = ids.ToHashSet();
        if (set.Count == 0)
        {
            return new Dictionary<Guid, VatDeductionSupplierDto>();
        }

        Dictionary<Guid, VatDeductionSupplierDto> result = await _context.Partners.AsNoTracking()
            .Where(item => set.Contains(item.Id))
            .Select(item => new VatDeductionSupplierDto(item.Id, item.DocumentNumber, item.Name, item.VatApplies, item.VatRegime, item.Subcategory))
            .ToDictionaryAsync(item => item.Id, cancellationToken).ConfigureAwait(false);
        return result;
    }
}
