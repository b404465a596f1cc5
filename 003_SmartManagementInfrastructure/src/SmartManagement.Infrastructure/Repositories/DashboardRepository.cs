/*
 * Reads dashboard figures for the current company: pending quotations, open customer orders,
 * low-stock products, monthly sales, purchase, margin and payment totals, and top product and
 * third rankings. Every query filters on the company id from the scope provider and reads without
 * tracking. Methods that take a period turn the inclusive DateOnly range into a half-open DateTime
 * range through Bounds. They skip draft and cancelled documents and multiply by DocumentSign so
 * credit notes subtract. The rankings first fetch aggregated rows, then look up codes and names in
 * a second query keyed by the returned ids.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class DashboardRepository : IDashboardRepository {
  private SmartManagementDbContext _context;
  private ICompanyScopeProvider _companyScope;

  public DashboardRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope) {
    _context = context;
    _companyScope = companyScope;
  }

  /// <summary>
  /// Returns validated quotations, newest first, with equal dates ordered by descending number. The
  /// third's name comes from a correlated subquery and is empty when no third matches.
  /// </summary>
  public async Task<IReadOnlyList<DashboardDocumentDto>> GetPendingQuotationsAsync(int take,
    CancellationToken cancellationToken = default) {
    var rows = await _context.CommercialDocuments.AsNoTracking()
      .Where(d => d.CompanyId == _companyScope.CurrentCompanyId &&
                  d.DocumentType == (int)DocumentType.Quotation && d.Status == (int)DocumentStatus.Validated)
      .OrderByDescending(d => d.Date)
      .ThenByDescending(d => d.Number)
      .Take(take)
      .Select(d => new {
        d.Id, d.DocumentType, d.Status, d.Number, d.Date,
        Name = _context.Thirds.Where(t => t.Id == d.ThirdId).Select(t => t.Name).FirstOrDefault() ?? string.Empty,
        d.WithoutTaxAmount
      })
      .ToListAsync(cancellationToken);

    // DateOnly.FromDateTime drops the time of day from the stored date.
    return rows.Select(r => new DashboardDocumentDto(r.Id, (DocumentType)r.DocumentType, (DocumentStatus)r.Status,
      r.Number, DateOnly.FromDateTime(r.Date), r.Name, r.WithoutTaxAmount)).ToList();
  }

  public async Task<(int Count, decimal Amount)> GetOpenCustomerOrdersAsync(
    CancellationToken cancellationToken = default) {
    var aggregate = await _context.CommercialDocuments.AsNoTracking()
      .Where(d => d.CompanyId == _companyScope.CurrentCompanyId &&
                  d.DocumentType == (int)DocumentType.CustomerOrder && d.Status == (int)DocumentStatus.Validated)
      .GroupBy(_ => 1)
      .Select(g => new { Count = g.Count(), Amount = g.Sum(d => d.WithoutTaxAmount) })
      .FirstOrDefaultAsync(cancellationToken);

    return aggregate is null ? (0, 0m) : (aggregate.Count, aggregate.Amount);
  }

  public async Task<DashboardLowStockDto> GetLowStockAsync(int take, CancellationToken cancellationToken = default) {
    var query = _context.Products.AsNoTracking().Where(p =>
      p.CompanyId == _companyScope.CurrentCompanyId && p.HasStockManagement && p.Status != (int)ProductStatus.Archived &&
      p.MinimumStock != null && p.Stock <= p.MinimumStock);

    // The count runs before Take, so it covers every low-stock product, not just the returned
    // page. The early return skips the second query when nothing matches.
    var totalCount = await query.CountAsync(cancellationToken);
    if (totalCount is 0)
      return new(0, []);

    // Products are ordered by shortfall, most negative first. Stock 2 with minimum 10 gives -8 and
    // comes before stock 5 with minimum 6, which gives -1. The filter above ensures MinimumStock
    // is not null here.
    var products = await query.OrderBy(p => p.Stock - p.MinimumStock!.Value).ThenBy(p => p.Code).Take(take)
      .Select(p => new DashboardLowStockProductDto(p.Id, p.Code, p.Designation, p.Stock, p.MinimumStock!.Value))
      .ToListAsync(cancellationToken);

    return new(totalCount, products);
  }

  public async Task<IReadOnlyList<DashboardMonthFiguresDto>> GetMonthlyFiguresAsync(DateOnly from, DateOnly to,
    CancellationToken cancellationToken = default) {
    var (start, end) = Bounds(from, to);
    var invoiceTypes = SalesTypes.Concat(PurchaseTypes).ToArray();

    // Good deliveries are kept whatever their status. A month that holds only deliveries still
    // yields a row, with zero document figures.
    var documents = await _context.CommercialDocuments.AsNoTracking()
      .Where(d => d.CompanyId == _companyScope.CurrentCompanyId &&
                  ((invoiceTypes.Contains(d.DocumentType) &&
                    !DraftOrCancelled.Contains(d.Status)) ||
                   d.DocumentType == (int)DocumentType.GoodDelivery) && d.Date >= start && d.Date < end)
      .Select(d => new { d.Date.Year, d.Date.Month, d.DocumentType, Count = 1, Amount = d.WithoutTaxAmount })
      .ToListAsync(cancellationToken);

    // Each line carries its revenue and its cost, which is cost price times quantity. Three units
    // at 4.50 give a cost of 13.50.
    var lines = await (from line in _context.CommercialDocumentLines.AsNoTracking()
      join document in _context.CommercialDocuments.AsNoTracking() on line.DocumentId equals document.Id
      where document.CompanyId == _companyScope.CurrentCompanyId && invoiceTypes.Contains(document.DocumentType) &&
            !DraftOrCancelled.Contains(document.Status) && document.Date >= start && document.Date < end
      select new {
        document.Date.Year, document.Date.Month, document.DocumentType, Revenue = line.WithoutTaxAmount,
        Cost = line.CostPrice * line.Quantity
      }).ToListAsync(cancellationToken);

    // Payment types outside both lists add zero to Amount and to Disbursed. Other statuses are
    // filtered out.
    var payments = await (from payment in _context.Payments.AsNoTracking()
      where payment.CompanyId == _companyScope.CurrentCompanyId &&
            ValidatedPayments.Contains(payment.Status) && payment.Date >= start && payment.Date < end
      select new {
        payment.Date.Year, payment.Date.Month,
        Amount = CustomerPayments.Contains(payment.Type) ? payment.Amount : decimal.Zero,
        Disbursed = SupplierPayments.Contains(payment.Type) ? payment.Amount : decimal.Zero
      })
      .ToListAsync(cancellationToken);

    // The months are the distinct (year, month) pairs found in any of the three sources, ordered
    // by year then month. Months with no data at all are absent from the result.
    return documents.Select(d => (d.Year, d.Month))
      .Union(lines.Select(l => (l.Year, l.Month)))
      .Union(payments.Select(p => (p.Year, p.Month)))
      .Order()
      .Select(month => {
        // Grouping by month is done in memory on the lists already loaded.
        var monthDocuments = documents.Where(d => d.Year == month.Year && d.Month == month.Month).ToList();
        var monthLines = lines.Where(l => l.Year == month.Year && l.Month == month.Month).ToList();
        // Each total is signed per document before summing and rounded only after summing. An
        // invoice of 1000 and a credit note of 200 give 800.
        return new DashboardMonthFiguresDto(month.Year, month.Month,
          Round(monthDocuments
            .Where(d => SalesTypes.Contains(d.DocumentType))
            .Sum(d => DocumentSign(d.DocumentType) * d.Amount)),
          Round(monthDocuments
            .Where(d => PurchaseTypes.Contains(d.DocumentType))
            .Sum(d => DocumentSign(d.DocumentType) * d.Amount)),
          monthDocuments.Where(d => d.DocumentType == (int)DocumentType.CustomerInvoice).Sum(d => d.Count),
          Round(monthLines.Sum(l => DocumentSign(l.DocumentType) * l.Revenue)),
          Round(monthLines.Sum(l => DocumentSign(l.DocumentType) * l.Cost)),
          Round(payments.Where(p => p.Year == month.Year && p.Month == month.Month).Sum(p => p.Amount)),
          Round(payments.Where(p => p.Year == month.Year && p.Month == month.Month).Sum(p => p.Disbursed)));
      }).ToList();
  }

  public async Task<IReadOnlyList<DashboardProductRankDto>> GetProductRankingAsync(DateOnly from, DateOnly to,
    CancellationToken cancellationToken = default) {
    var (start, end) = Bounds(from, to);

    // Net quantity, revenue and cost per product are summed over validated sales documents, with
    // credit notes subtracted. Only the ten products with the highest net quantity are kept, and
    // equal quantities are ordered by product id.
    var rows = await (from line in _context.CommercialDocumentLines.AsNoTracking()
      join document in _context.CommercialDocuments.AsNoTracking() on line.DocumentId equals document.Id
      where document.CompanyId == _companyScope.CurrentCompanyId &&
            SalesTypes.Contains(document.DocumentType) &&
            !DraftOrCancelled.Contains(document.Status) && document.Date >= start && document.Date < end
      group new { line.Quantity, line.WithoutTaxAmount, line.CostPrice, document.DocumentType } by line.ProductId
      into product
      select new
      {
        ProductId = product.Key,
        Quantity = product.Sum(l => DocumentSign(l.DocumentType) * l.Quantity),
        Revenue = product.Sum(l => DocumentSign(l.DocumentType) * l.WithoutTaxAmount),
        Cost = product.Sum(l => DocumentSign(l.DocumentType) * l.CostPrice * l.Quantity)
      }).OrderByDescending(row => row.Quantity)
      .ThenBy(row => row.ProductId)
      .Take(10)
      .ToListAsync(cancellationToken);

    if (rows.Count is 0) return [];

    var ids = rows.Select(r => r.ProductId).ToArray();
    // A product that is not found under the current company gets an empty code and designation
    // below.
    var products = await _context.Products.AsNoTracking()
      .Where(p => p.CompanyId == _companyScope.CurrentCompanyId && ids.Contains(p.Id))
      .ToDictionaryAsync(p => p.Id, p => new { p.Code, p.Designation }, cancellationToken);

    // When TryGetValue fails, product is null, so the designation falls back to empty. Margin is
    // revenue minus cost, rounded once.
    return rows.Select(row => new DashboardProductRankDto(row.ProductId,
      products.TryGetValue(row.ProductId, out var product) ? product.Code : string.Empty,
      product?.Designation ?? string.Empty, row.Quantity, Round(row.Revenue), Round(row.Revenue - row.Cost))).ToList();
  }

  public async Task<IReadOnlyList<DashboardThirdRankDto>> GetThirdRankingAsync(ThirdType side, DateOnly from,
    DateOnly to, int take, CancellationToken cancellationToken = default) {
    var (start, end) = Bounds(from, to);
    // Customers are ranked on sales documents and suppliers on purchase documents.
    var types = side is ThirdType.Customer ? SalesTypes : PurchaseTypes;
    var creditNote = side is ThirdType.Customer
      ? (int)DocumentType.CustomerCreditNote
      : (int)DocumentType.SupplierCreditNote;

    // Amounts are net of credit notes, so a third whose credit notes exceed its invoices gets a
    // negative amount and ranks last.
    var rows = await _context.CommercialDocuments.AsNoTracking()
      .Where(d => d.CompanyId == _companyScope.CurrentCompanyId &&
                  (types.Contains(d.DocumentType) || d.DocumentType == creditNote) &&
                  !DraftOrCancelled.Contains(d.Status) && d.Date >= start && d.Date < end)
      .GroupBy(d => d.ThirdId)
      .Select(g => new {
        ThirdId = g.Key, Amount = g.Sum(d => DocumentSign(d.DocumentType) * d.WithoutTaxAmount)
      })
      .OrderByDescending(row => row.Amount)
      .ThenBy(row => row.ThirdId)
      .Take(take)
      .ToListAsync(cancellationToken);

    if (rows.Count is 0) return [];

    var ids = rows.Select(r => r.ThirdId).ToArray();
    var thirds = await _context.Thirds.AsNoTracking()
      .Where(t => t.CompanyId == _companyScope.CurrentCompanyId && ids.Contains(t.Id))
      .ToDictionaryAsync(t => t.Id, t => new { t.Code, t.Name }, cancellationToken);

    // A third that is not found gets an empty code and name.
    return rows.Select(row => new DashboardThirdRankDto(row.ThirdId,
      thirds.TryGetValue(row.ThirdId, out var third) ? third.Code : string.Empty, third?.Name ?? string.Empty,
      Round(row.Amount))).ToList();
  }

  /// <summary>
  /// The end is midnight after the to date. The range is exclusive of that instant, so documents
  /// stamped at any time on the last day are included. When from equals to, the range covers
  /// exactly that one day.
  /// </summary>
  private static (DateTime Start, DateTime End) Bounds(DateOnly from, DateOnly to) =>
    (from.ToDateTime(TimeOnly.MinValue), to.AddDays(1).ToDateTime(TimeOnly.MinValue));

  /// <summary>
  /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
  /// </summary>
  private static decimal Round(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

  private static readonly int[] SalesTypes = [(int)DocumentType.CustomerInvoice, (int)DocumentType.CustomerCreditNote];

  private static readonly int[] PurchaseTypes = [(int)DocumentType.SupplierInvoice, (int)DocumentType.SupplierCreditNote];

  /// <summary>
  /// Documents in these statuses are left out of every period total and ranking.
  /// </summary>
  private static readonly int[] DraftOrCancelled = [(int)DocumentStatus.Draft, (int)DocumentStatus.Cancelled];

  /// <summary>
  /// Payments in any of these three statuses count as received or disbursed.
  /// </summary>
  private static readonly int[] ValidatedPayments = [
    (int)PaymentStatus.Validated, (int)PaymentStatus.PartiallyAllocated,
    (int)PaymentStatus.FullyAllocated
  ];

  private static readonly int[] CustomerPayments = [(int)PaymentType.CustomerPayment, (int)PaymentType.CustomerAdvance];

  private static readonly int[] SupplierPayments = [(int)PaymentType.SupplierPayment, (int)PaymentType.SupplierAdvance];

  /// <summary>
  /// Returns -1 for credit note types and 1 for every other type, so a plain sum of signed amounts
  /// gives the net figure.
  /// </summary>
  internal static decimal DocumentSign(int type) => DocumentTypeRules.IsCreditNote((DocumentType)type) ? -1m : 1m;
}
