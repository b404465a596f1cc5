using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// EF Core implementation of <see cref="IAccountingExportRepository"/>: the validated sales
/// documents, the encaissements with their payment method, and the third-party and product
/// details, all scoped to the current company. Read-only, and retains no entity (DbContext
/// stays scoped - ADR-020).
/// </summary>
public sealed class AccountingExportRepository : IAccountingExportRepository
{
    /// <summary>Document types of the sales and purchases journals: facture et avoir client,
    /// facture et avoir fournisseur.</summary>
    private static readonly int[] FiscalTypes =
    [
        (int)DocumentType.CustomerInvoice,
        (int)DocumentType.CustomerCreditNote,
        (int)DocumentType.SupplierInvoice,
        (int)DocumentType.SupplierCreditNote,
    ];

    /// <summary>Statuses left out of the journal: draft and cancelled.</summary>
    private static readonly int[] DraftOrCancelled = [(int)DocumentStatus.Draft, (int)DocumentStatus.Cancelled];

    /// <summary>Payments counted for the encaissements: validated, partially or fully allocated -
    /// what the document summary's "reference paid" uses.</summary>
    private static readonly int[] ValidatedPayments =
        [(int)PaymentStatus.Validated, (int)PaymentStatus.PartiallyAllocated, (int)PaymentStatus.FullyAllocated];

    /// <summary>A payment method label contains one of these when it collects cash - "Espèces",
    /// "Caisse", "Cash", "Liquide". Matched case-insensitively in memory.</summary>
    private static readonly string[] CashWords = ["esp", "caisse", "cash", "liquide"];

    private SmartManagementDbContext _context;
    private ICompanyScopeProvider _companyScope;

    /// <summary>Builds the repository around the shared context and the company seam.</summary>
    public AccountingExportRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<CommercialDocument>> ListInvoicesAsync(
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default)
    {
        (DateTime start, DateTime end) = Bounds(from, to);
        // Ordering by Date and then Id keeps the export order stable when several documents share
        // a date.
        List<CommercialDocumentEntity> entities = await _context.CommercialDocuments
            .AsNoTracking()
            .Include(d => d.Lines)
            .Include(d => d.Taxes)
            .Include(d => d.Charges)
            .Where(d => d.CompanyId == _companyScope.CurrentCompanyId && d.Date >= start &&
                        d.Date < end && FiscalTypes.Contains(d.DocumentType) &&
                        !DraftOrCancelled.Contains(d.Status))
            .OrderBy(d => d.Date)
            .ThenBy(d => d.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Documents are mapped to the domain after the query. No entity is kept, and none is
        // tracked.
        return entities.Select(e => e.ToDomain()).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AccountingPaymentDto>> ListPaymentsAsync(
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default)
    {
        (DateTime start, DateTime end) = Bounds(from, to);
        // The method name comes from a correlated subquery. It is null when the payment has no
        // method or the method row is gone.
        var rows = await _context.Payments.AsNoTracking()
            .Where(p => p.CompanyId == _companyScope.CurrentCompanyId && p.Date >= start &&
                        p.Date < end && ValidatedPayments.Contains(p.Status))
            .Select(p => new
            {
                p.Id, p.Number, p.Date, p.Type, p.ThirdId, p.Amount,
                MethodName = _context.PaymentMethods.Where(m => m.Id == p.PaymentMethodId).Select(m => m.Name).FirstOrDefault(),
            })
            .OrderBy(p => p.Date).ThenBy(p => p.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Cash detection runs in memory as a case-insensitive substring test, so "Espèces" matches
        // "esp". A null method name is never cash.
        return rows.Select(r => new AccountingPaymentDto(
            r.Id, r.Number, DateOnly.FromDateTime(r.Date), (PaymentType)r.Type, r.ThirdId,
            r.Amount, r.MethodName,
            r.MethodName is not null
            && CashWords.Any(word => r.MethodName.Contains(word, StringComparison.OrdinalIgnoreCase)))).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<Guid, AccountingThirdDto>> GetThirdsAsync(
        IEnumerable<Guid> ids,
        CancellationToken cancellationToken = default)
    {
        // Ids are deduplicated before the query. An empty input returns an empty dictionary
        // without touching the database.
        List<Guid> wanted = ids.Distinct().ToList();
        if (wanted.Count == 0)
        {
            return new Dictionary<Guid, AccountingThirdDto>();
        }
        // Ids that are unknown or belong to another company are simply absent from the result, so
        // callers must expect missing keys.
        return await _context.Thirds.AsNoTracking()
            .Where(t => t.CompanyId == _companyScope.CurrentCompanyId && wanted.Contains(t.Id))
            .Select(t => new AccountingThirdDto(
                t.Id, t.Code, t.Name.Trim(), t.AccountingCode))
            .ToDictionaryAsync(t => t.Id, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<Guid, AccountingProductDto>> GetProductsAsync(
        IEnumerable<Guid> ids,
        CancellationToken cancellationToken = default)
    {
        List<Guid> wanted = ids.Distinct().ToList();
        if (wanted.Count == 0)
        {
            return new Dictionary<Guid, AccountingProductDto>();
        }
        return await _context.Products.AsNoTracking()
            .Where(p => p.CompanyId == _companyScope.CurrentCompanyId && wanted.Contains(p.Id))
            .Select(p => new AccountingProductDto(p.Id, p.SalesAccount, p.PurchaseAccount))
            .ToDictionaryAsync(p => p.Id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The start is inclusive at midnight of "from", and the end is exclusive at midnight of the
    /// day after "to". Every time during the last day is therefore included.
    /// </summary>
    private static (DateTime Start, DateTime End) Bounds(DateOnly from, DateOnly to) =>
        (from.ToDateTime(TimeOnly.MinValue), to.AddDays(1).ToDateTime(TimeOnly.MinValue));
}
