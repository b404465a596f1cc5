/*
 * Builds read-only report rows for the current company from commercial documents, payments and
 * payment allocations, using Entity Framework Core queries. Each public method turns a
 * ReportFilter into a query bounded by company, date range (via Bounds), third and commercial, and
 * picks document types per side through InvoiceTypes or OrderTypes. The query results are loaded
 * first; a second round of lookups then resolves commercial and family names through
 * CommercialNamesAsync and ReferenceNamesAsync, and the rows are mapped to DTOs in memory.
 * Credit-note rows are sign-flipped during that mapping, and derived amounts go through Round. In
 * the Outstanding scope, GetInvoicesAsync appends the rows built by AdvancesAsync for payments not
 * yet allocated.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Queries;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// Native document reads for the reporting domain. Every query is
/// company-scoped and read-only.
/// </summary>
public sealed class ReportRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope) : IReportRepository
{
    /// <summary>
    /// Statuses excluded from the line report, from the credit-note sums inside GetInvoicesAsync
    /// and, by default, from the order backlog.
    /// </summary>
    private static readonly int[] DraftOrCancelled = [(int)DocumentStatus.Draft, (int)DocumentStatus.Cancelled];

    /// <summary>
    /// Statuses that keep a document out of the invoice report in every scope.
    /// </summary>
    private static readonly int[] NotOutstanding = [(int)DocumentStatus.Draft, (int)DocumentStatus.Cancelled];

    /// <summary>
    /// Credit-note types of both sides, so one check covers customer and supplier documents inside
    /// the invoice query.
    /// </summary>
    private static readonly int[] CreditNoteTypes = [(int)DocumentType.CustomerCreditNote, (int)DocumentType.SupplierCreditNote];

    /// <summary>Payments counted as received: validated, partially or fully allocated.</summary>
    private static readonly int[] ValidatedPayments =
        [(int)PaymentStatus.Validated, (int)PaymentStatus.PartiallyAllocated, (int)PaymentStatus.FullyAllocated];

    /// <summary>
    /// Credit notes count as negative, so a line's quantity and amounts are
    /// sign-normalised here.
    /// </summary>
    public async Task<IReadOnlyList<DocumentLineReportRowDto>> GetDocumentLinesAsync(
        ReportFilter filter, DocumentLinesReportSource source, CancellationToken cancellationToken = default)
    {
        // The OrderBook source reads only the side's order type, wrapped in a one-element array;
        // any other source reads the side's invoices and credit notes.
        int[] types = source == DocumentLinesReportSource.OrderBook ? [OrderTypes(filter.Side).Order] : InvoiceTypes(filter.Side);
        // Both bounds are inclusive; a missing From or To becomes DateTime.MinValue or
        // DateTime.MaxValue, so that end of the range filters nothing.
        var (start, end) = Bounds(filter);
        // When ThirdId or CommercialId is null, the matching clause is true for every row, so an
        // absent filter value keeps all documents.
        var headers = context.Set<CommercialDocumentEntity>()
            .Where(x => x.CompanyId == companyScope.CurrentCompanyId)
            .Where(x => types.Contains(x.DocumentType))
            .Where(x => x.Date >= start && x.Date <= end)
            .Where(x => filter.ThirdId == null || x.ThirdId == filter.ThirdId)
            .Where(x => filter.CommercialId == null || x.CommercialId == filter.CommercialId);
        headers = headers.Where(x => !DraftOrCancelled.Contains(x.Status));

        // Inner joins: a document whose third is not found, or a line whose product is not found,
        // drops out of the report. Rows are sorted newest date first, with creation time breaking
        // ties within a day.
        var lines =
            from document in headers
            join third in context.Set<ThirdEntity>() on document.ThirdId equals third.Id
            from line in document.Lines
            join product in context.Set<ProductEntity>() on line.ProductId equals product.Id
            orderby document.Date descending, document.CreatedAt descending
            select new
            {
                document.Id,
                document.DocumentType,
                document.Status,
                document.Number,
                document.Date,
                document.Discount,
                document.ThirdId,
                ThirdCode = third.Code,
                ThirdName = third.Name,
                document.CommercialId,
                line.ProductId,
                ProductCode = product.Code,
                line.Designation,
                product.FamilyId,
                line.Quantity,
                line.UnitPrice,
                line.WithoutTaxAmount,
                line.CostPrice,
            };
        // Applied to the projected query, so the product filter still runs in the database and
        // leaves the ordering in place.
        if (filter.ProductId is { } productId)
        {
            lines = lines.Where(x => x.ProductId == productId);
        }

        var rows = await lines.ToListAsync(cancellationToken).ConfigureAwait(false);

        // Names are looked up after loading, with one query for all distinct commercial ids and
        // one for all distinct family ids.
        var commercials = await CommercialNamesAsync(rows.Select(row => row.CommercialId), cancellationToken).ConfigureAwait(false);
        var families = await ReferenceNamesAsync(rows.Select(row => row.FamilyId), cancellationToken).ConfigureAwait(false);
        return rows.Select(row =>
        {
            var type = (DocumentType)row.DocumentType;
            // Credit notes give -1, so their quantity, amount and cost subtract from totals built
            // from these rows.
            var sign = DocumentTypeRules.IsCreditNote(type) ? -1m : 1m;
            // Amount is the line's without-tax amount less the document discount percent, rounded,
            // then signed: 200 with Discount 10 gives 180, or -180 on a credit note. Cost is
            // quantity times cost price, so 3 × 12.345 = 37.035 rounds to 37.04. Unit price is not
            // signed.
            return new DocumentLineReportRowDto(
                row.Id,
                type,
                (DocumentStatus)row.Status,
                row.Number,
                DateOnly.FromDateTime(row.Date),
                row.ThirdId,
                row.ThirdCode,
                row.ThirdName,
                row.CommercialId,
                Name(commercials, row.CommercialId),
                row.ProductId,
                row.ProductCode,
                row.Designation,
                Name(families, row.FamilyId),
                sign * row.Quantity,
                row.UnitPrice,
                sign * Round(row.WithoutTaxAmount * (1 - row.Discount / 100m)),
                sign * Round(row.Quantity * row.CostPrice),
                row.FamilyId);
        }).ToList();
    }

    /// <summary>
    /// Lists the side's invoices and credit notes with their payment state as of a cut-off date;
    /// the scope chooses between all documents, documents with withholding, or what is still open.
    /// </summary>
    public async Task<IReadOnlyList<InvoiceReportRowDto>> GetInvoicesAsync(
        ReportFilter filter, InvoicesReportScope scope, CancellationToken cancellationToken = default)
    {
        // With no AsOf, the cut-off is today in UTC; paidBefore is the last instant of that day,
        // so payments dated on the cut-off day still count.
        var asOf = filter.AsOf ?? DateOnly.FromDateTime(DateTime.UtcNow);
        var paidBefore = asOf.ToDateTime(TimeOnly.MaxValue);

        // The open balance lists what is still owed, followed by the money
        // received but not yet allocated to any document.
        var outstanding = scope == InvoicesReportScope.Outstanding;

        var types = InvoiceTypes(filter.Side);
        var (start, end) = Bounds(filter);
        var headers = context.Set<CommercialDocumentEntity>()
            .Where(x => x.CompanyId == companyScope.CurrentCompanyId)
            .Where(x => types.Contains(x.DocumentType))
            .Where(x => x.Date >= start && x.Date <= end)
            .Where(x => filter.ThirdId == null || x.ThirdId == filter.ThirdId)
            .Where(x => filter.CommercialId == null || x.CommercialId == filter.CommercialId);
        // The WithholdingTax scope also requires a positive retention rate; the status exclusion
        // is the same in every scope.
        headers = scope == InvoicesReportScope.WithholdingTax
            ? headers.Where(x => !NotOutstanding.Contains(x.Status) && x.RetentionRate > 0m)
            : headers.Where(x => !NotOutstanding.Contains(x.Status));
        if (filter.ProductId is { } productId)
        {
            // A product filter keeps whole documents that have at least one line for the product,
            // so the amounts stay document totals, not that product's share.
            headers = headers.Where(x => x.Lines.Any(line => line.ProductId == productId));
        }

        // Days falls back to 0 when the third has no matching payment term, so the due date then
        // equals the document date. Paid sums allocations to the document from validated payments
        // dated by the cut-off, judged by payment date. Credited is the net to pay, total minus
        // withheld VAT: total 1200, VAT 200, retention 75 gives 1050. In the Outstanding scope the
        // database drops documents whose Paid + Credited already reaches the unrounded total.
        var rows = await (
            from document in headers
            join third in context.Set<ThirdEntity>() on document.ThirdId equals third.Id
            orderby document.Date descending, document.CreatedAt descending
            select new
            {
                document.Id,
                document.DocumentType,
                document.Status,
                document.Number,
                document.Date,
                Days = context.Set<PaymentTermEntity>().Where(x => x.Id == third.PaymentTermId).Select(x => x.Days).FirstOrDefault(),
                document.ThirdId,
                ThirdCode = third.Code,
                ThirdName = third.Name,
                Ice = third.Ice,
                document.CommercialId,
                document.WithoutTaxAmount,
                document.VatAmount,
                document.TotalAmount,
                document.RetentionRate,
                Paid = context.Set<PaymentAllocationEntity>()
                    .Where(x => x.DocumentId == document.Id
                        && context.Set<PaymentEntity>().Any(payment => payment.Id == x.PaymentId
                            && ValidatedPayments.Contains(payment.Status)
                            && payment.Date <= paidBefore))
                    .Sum(x => x.Amount),
                // Credit notes drawn from an invoice settle it like cash, for their net to pay;
                // such a credit note is settled by that imputation.
                Credited = document.ParentId != null && CreditNoteTypes.Contains(document.DocumentType)
                    ? document.TotalAmount - document.VatAmount * document.RetentionRate / 100m
                    : context.Set<CommercialDocumentEntity>()
                        .Where(x => x.ParentId == document.Id && CreditNoteTypes.Contains(x.DocumentType) && !DraftOrCancelled.Contains(x.Status))
                        .Sum(x => x.TotalAmount - x.VatAmount * x.RetentionRate / 100m),
            })
            .Where(x => !outstanding || x.Paid + x.Credited < x.TotalAmount)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Only commercial names are needed here; invoice rows carry no product family.
        var commercials = await CommercialNamesAsync(rows.Select(row => row.CommercialId), cancellationToken).ConfigureAwait(false);
        var invoices = rows.Select(row =>
        {
            var type = (DocumentType)row.DocumentType;
            var sign = DocumentTypeRules.IsCreditNote(type) ? -1m : 1m;
            var date = DateOnly.FromDateTime(row.Date);
            // Withheld VAT, rounded: VAT 200 at rate 75 gives 150.
            var tax = Round(row.VatAmount * row.RetentionRate / 100m);
            // Net to pay is total minus withheld VAT. The settled amount is Paid plus the rounded
            // Credited. All three are signed, so a credit note shows negative values. The final
            // flag is false here and true on the rows AdvancesAsync builds.
            return new InvoiceReportRowDto(
                row.Id,
                type,
                (DocumentStatus)row.Status,
                row.Number,
                date,
                date.AddDays(row.Days),
                row.ThirdId,
                row.ThirdCode,
                row.ThirdName,
                row.Ice,
                row.CommercialId,
                Name(commercials, row.CommercialId),
                sign * row.WithoutTaxAmount,
                sign * row.VatAmount,
                sign * row.TotalAmount,
                row.RetentionRate,
                sign * tax,
                sign * (row.TotalAmount - tax),
                sign * (row.Paid + Round(row.Credited)),
                false);
        });

        // Only the open-balance report removes settled rows and adds unallocated money.
        if (outstanding)
        {
            // Rows whose RemainingAmount is exactly zero are also dropped in memory, on top of the
            // comparison already made in the query.
            invoices = invoices.Where(row => row.RemainingAmount != 0m);
            // Advances are appended after all documents, so they come last whatever their dates.
            invoices = invoices.Concat(await AdvancesAsync(filter, asOf, paidBefore, cancellationToken).ConfigureAwait(false));
        }

        // The projection so far is deferred; ToList runs the mapping once and fixes the order.
        return invoices.ToList();
    }

    /// <summary>
    /// Money received by the cut-off date and allocated to no document of the
    /// side is listed as a negative balance.
    /// </summary>
    private async Task<IReadOnlyList<InvoiceReportRowDto>> AdvancesAsync(
        ReportFilter filter, DateOnly asOf, DateTime before, CancellationToken cancellationToken)
    {
        // Only the side, third and commercial are taken from the filter; the From and To period is
        // not applied, so every payment up to the cut-off is considered.
        var side = filter.Side;
        var types = InvoiceTypes(side);
        // Advance rows take the side's credit-note type so they read as money in the third's
        // favour.
        var creditType = side == ThirdType.Customer ? DocumentType.CustomerCreditNote : DocumentType.SupplierCreditNote;
        // Converts the cut-off so it can be compared with allocation timestamps.
        var allocatedBefore = new DateTimeOffset(before);

        // Counts payments by payment date up to the end of the cut-off day, and only in the
        // validated statuses.
        var payments = context.Set<PaymentEntity>()
            .Where(x => x.CompanyId == companyScope.CurrentCompanyId)
            .Where(x => ValidatedPayments.Contains(x.Status))
            .Where(x => x.Date <= before);
        if (filter.ThirdId is { } thirdId)
        {
            payments = payments.Where(x => x.ThirdId == thirdId);
        }

        if (filter.CommercialId is { } commercialId)
        {
            // The commercial filter is matched through the payment's third.
            payments = payments.Where(x => context.Set<ThirdEntity>().Any(third => third.Id == x.ThirdId && third.CommercialId == commercialId));
        }

        // allocated sums only allocations made by the cut-off to documents of this side's invoice
        // types; a payment stays only while its amount exceeds that sum. For example, a payment of
        // 1000 with 600 allocated yields a row of 400.
        var rows = await (
            from payment in payments
            join third in context.Set<ThirdEntity>() on payment.ThirdId equals third.Id
            where third.Type == (int)side
            let allocated = context.Set<PaymentAllocationEntity>()
                .Where(x => x.PaymentId == payment.Id
                    && context.Set<CommercialDocumentEntity>().Any(document => document.Id == x.DocumentId && types.Contains(document.DocumentType))
                    && x.AllocatedAtUtc <= allocatedBefore)
                .Sum(x => x.Amount)
            where payment.Amount > allocated
            orderby payment.Date descending, payment.CreatedAt descending
            select new
            {
                payment.Id,
                payment.Number,
                payment.Date,
                payment.ThirdId,
                third.Code,
                third.Name,
                third.Ice,
                third.CommercialId,
                payment.Amount,
                Allocated = allocated,
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var commercials = await CommercialNamesAsync(rows.Select(row => row.CommercialId), cancellationToken).ConfigureAwait(false);
        // Each row shows the unallocated remainder as a negative total and a negative net to pay
        // (1000 − 600 gives -400), with zero tax figures and the payment date as both date and due
        // date.
        return rows.Select(row =>
        {
            var date = DateOnly.FromDateTime(row.Date);
            var remaining = row.Amount - row.Allocated;
            return new InvoiceReportRowDto(
                row.Id,
                creditType,
                DocumentStatus.Validated,
                row.Number,
                date,
                date,
                row.ThirdId,
                row.Code,
                row.Name,
                row.Ice,
                row.CommercialId,
                Name(commercials, row.CommercialId),
                0m,
                0m,
                -remaining,
                0m,
                0m,
                -remaining,
                0m,
                true);
        }).ToList();
    }

    /// <summary>
    /// Lists validated payments inside the filter period for thirds of the filter's side, ordered
    /// newest first.
    /// </summary>
    public async Task<IReadOnlyList<PaymentReportRowDto>> GetPaymentsAsync(
        ReportFilter filter, CancellationToken cancellationToken = default)
    {
        var (start, end) = Bounds(filter);

        var payments = context.Set<PaymentEntity>()
            .Where(x => x.CompanyId == companyScope.CurrentCompanyId)
            .Where(x => ValidatedPayments.Contains(x.Status))
            .Where(x => x.Date >= start && x.Date <= end);

        if (filter.ThirdId is { } thirdId)
        {
            payments = payments.Where(x => x.ThirdId == thirdId);
        }

        if (filter.CommercialId is { } commercialId)
        {
            // Payments are matched to a commercial through their third.
            payments = payments.Where(x => context.Set<ThirdEntity>().Any(third => third.Id == x.ThirdId && third.CommercialId == commercialId));
        }

        // The side is decided by the third's type, not by the payment's own type.
        var rows = await (
            from payment in payments
            join third in context.Set<ThirdEntity>() on payment.ThirdId equals third.Id
            where third.Type == (int)filter.Side
            orderby payment.Date descending, payment.CreatedAt descending
            select new
            {
                // MethodName is null when no payment method matches. AllocatedAmount sums every
                // allocation of the payment, with no date cut-off and no document-type filter,
                // unlike AdvancesAsync.
                payment.Id,
                payment.Type,
                payment.Status,
                payment.Number,
                payment.Date,
                payment.ThirdId,
                third.Code,
                third.Name,
                third.CommercialId,
                MethodName = context.Set<PaymentMethodEntity>().Where(x => x.Id == payment.PaymentMethodId).Select(x => x.Name).FirstOrDefault(),
                payment.Reference,
                payment.DueDate,
                payment.IsAdvance,
                payment.Amount,
                AllocatedAmount = context.Set<PaymentAllocationEntity>()
                    .Where(a => a.PaymentId == payment.Id)
                    .Sum(a => a.Amount),
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var commercials = await CommercialNamesAsync(rows.Select(row => row.CommercialId), cancellationToken).ConfigureAwait(false);
        return rows.Select(row =>
        {
            // The due date is converted only when one is stored; otherwise it stays null.
            return new PaymentReportRowDto(
                row.Id,
                (PaymentType)row.Type,
                (PaymentStatus)row.Status,
                row.Number,
                DateOnly.FromDateTime(row.Date),
                row.ThirdId,
                row.Code,
                row.Name,
                row.CommercialId,
                Name(commercials, row.CommercialId),
                row.MethodName,
                row.Reference,
                row.DueDate is not null ? DateOnly.FromDateTime(row.DueDate.Value) : null,
                row.IsAdvance,
                row.Amount,
                row.AllocatedAmount);
        }).ToList();
    }

    /// <summary>
    /// Lists each order line with the quantity already delivered against it and the discounted
    /// value still to deliver.
    /// </summary>
    public async Task<IReadOnlyList<OrderBacklogRowDto>> GetOrderBacklogAsync(
        ReportFilter filter, bool includeDrafts, CancellationToken cancellationToken = default)
    {
        // With includeDrafts only cancelled documents are excluded. The same list also filters the
        // delivery documents, so draft deliveries then count as delivered too.
        int[] statuses = includeDrafts
            ? [(int)DocumentStatus.Cancelled]
            : DraftOrCancelled;
        // A customer order is delivered by a GoodDelivery, a supplier order by a GoodReceipt.
        var (orderType, deliveryType) = OrderTypes(filter.Side);
        var (start, end) = Bounds(filter);

        // Inner joins to third and product drop lines whose reference is not found, as in
        // GetDocumentLinesAsync.
        var lines =
            from document in context.Set<CommercialDocumentEntity>()
            where document.CompanyId == companyScope.CurrentCompanyId && document.DocumentType == orderType
            where !statuses.Contains(document.Status)
            where document.Date >= start && document.Date <= end
            where filter.ThirdId == null || document.ThirdId == filter.ThirdId
            where filter.CommercialId == null || document.CommercialId == filter.CommercialId
            join third in context.Set<ThirdEntity>() on document.ThirdId equals third.Id
            from line in document.Lines
            join product in context.Set<ProductEntity>() on line.ProductId equals product.Id
            orderby document.Date descending, document.CreatedAt descending
            select new
            {
                document.Id,
                document.DocumentType,
                document.Status,
                document.Number,
                document.Date,
                document.Discount,
                document.ThirdId,
                ThirdCode = third.Code,
                ThirdName = third.Name,
                document.CommercialId,
                line.ProductId,
                ProductCode = product.Code,
                line.Designation,
                product.FamilyId,
                line.Quantity,
                line.WithoutTaxAmount,
            };
        if (filter.ProductId is { } productId)
        {
            lines = lines.Where(x => x.ProductId == productId);
        }

        var rows = await lines.ToListAsync(cancellationToken).ConfigureAwait(false);

        // Distinct ids of the loaded orders limit the delivery query to children of those orders.
        var orderIds = rows.Select(row => row.Id).Distinct().ToArray();

        // Quantities already delivered, per order and product.
        var deliveries = await (
            from document in context.Set<CommercialDocumentEntity>()
            where document.CompanyId == companyScope.CurrentCompanyId && document.DocumentType == deliveryType
            where !statuses.Contains(document.Status)
            where document.ParentId != null && orderIds.Contains(document.ParentId.Value)
            from line in document.Lines
            select new
            {
                ParentId = document.ParentId!.Value,
                line.ProductId,
                line.Quantity,
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Delivered quantities are keyed by (order, product), so several deliveries or lines for
        // the same product add up: receipts of 4 and 3 give 7.
        var delivered = deliveries
            .GroupBy(item => (item.ParentId, item.ProductId))
            .ToDictionary(group => group.Key, group => group.Sum(item => item.Quantity));

        var commercials = await CommercialNamesAsync(rows.Select(row => row.CommercialId), cancellationToken).ConfigureAwait(false);
        var families = await ReferenceNamesAsync(rows.Select(row => row.FamilyId), cancellationToken).ConfigureAwait(false);

        return rows.Select(row =>
        {
            // TryGetValue leaves deliveredQuantity at 0 when nothing was delivered for that order
            // and product.
            delivered.TryGetValue((row.Id, row.ProductId), out var deliveredQuantity);
            // The remaining value is the discounted line amount scaled by the undelivered share:
            // 500 with no discount, ordered 10 and delivered 7, gives 500 × 3 / 10 = 150.
            return new OrderBacklogRowDto(
                row.Id,
                (DocumentType)row.DocumentType,
                (DocumentStatus)row.Status,
                row.Number,
                DateOnly.FromDateTime(row.Date),
                row.ThirdId,
                row.ThirdCode,
                row.ThirdName,
                row.CommercialId,
                Name(commercials, row.CommercialId),
                row.ProductId,
                row.ProductCode,
                row.Designation,
                Name(families, row.FamilyId),
                row.Quantity,
                deliveredQuantity,
                Round(row.WithoutTaxAmount * (1 - row.Discount / 100m) * (row.Quantity - deliveredQuantity) / row.Quantity));
        }).ToList();
    }

    /// <summary>
    /// A sales document is a customer invoice, a purchase document a supplier
    /// one.
    /// </summary>
    private static int[] InvoiceTypes(ThirdType side) => side == ThirdType.Customer
        ? [(int)DocumentType.CustomerInvoice, (int)DocumentType.CustomerCreditNote]
        : [(int)DocumentType.SupplierInvoice, (int)DocumentType.SupplierCreditNote];

    /// <summary>A side's order type and the type that delivers it (delivery or receipt).</summary>
    private static (int Order, int Delivery) OrderTypes(ThirdType side) => side == ThirdType.Customer
        ? ((int)DocumentType.CustomerOrder, (int)DocumentType.GoodDelivery)
        : ((int)DocumentType.SupplierOrder, (int)DocumentType.GoodReceipt);

    /// <summary>The filter's period as date-time bounds; an open end is unbounded.</summary>
    private static (DateTime Start, DateTime End) Bounds(ReportFilter filter) =>
        (filter.From?.ToDateTime(TimeOnly.MinValue) ?? DateTime.MinValue, filter.To?.ToDateTime(TimeOnly.MaxValue) ?? DateTime.MaxValue);

    /// <summary>The users the report tables name by id.</summary>
    private async Task<Dictionary<Guid, string>> CommercialNamesAsync(
        IEnumerable<Guid?> ids, CancellationToken cancellationToken)
    {
        // OfType drops null ids and Distinct removes repeats; with no ids left, the query returns
        // an empty dictionary.
        var wanted = ids.OfType<Guid>().Distinct().ToList();
        // FullName is used when present, otherwise UserName.
        return await context.Set<UserEntity>().Where(x => wanted.Contains(x.Id))
            .ToDictionaryAsync(user => user.Id, user => user.FullName ?? user.UserName, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>The families the report tables name by id.</summary>
    private async Task<Dictionary<Guid, string>> ReferenceNamesAsync(
        IEnumerable<Guid?> ids, CancellationToken cancellationToken)
    {
        var wanted = ids.OfType<Guid>().Distinct().ToList();
        // Description is used when present, otherwise Code.
        return await context.Set<ReferenceDataEntity>().Where(x => wanted.Contains(x.Id))
            .ToDictionaryAsync(item => item.Id, item => item.Description ?? item.Code, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Two decimals, with midpoints rounded away from zero: 2.345 gives 2.35 and -2.345 gives
    /// -2.35.
    /// </summary>
    private static decimal Round(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns null when the id is null or not found among the loaded names.
    /// </summary>
    private static string? Name(Dictionary<Guid, string> names, Guid? id) => id is { } key && names.TryGetValue(key, out var name) ? name : null;

    private sealed class DocumentRow
    {
        public required CommercialDocumentEntity Document { get; init; }
        public required string ThirdCode { get; init; }
        public string? ThirdName { get; init; }
        public string? Ice { get; init; }
        public Guid? CommercialId { get; init; }
    }
}
