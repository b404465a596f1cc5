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
    private static readonly int[] DraftOrCancelled = [(int)DocumentStatus.Draft, (int)DocumentStatus.Cancelled];

    private static readonly int[] NotOutstanding = [(int)DocumentStatus.Draft, (int)DocumentStatus.Cancelled];

    private static readonly int[] CreditNoteTypes = [(int)DocumentType.SalesCredit, (int)DocumentType.PurchaseCredit];

    /// <summary>
    /// Credit notes count as negative, so a line's quantity and amounts are
    /// sign-normalised here.
    /// </summary>
    public async Task<IReadOnlyList<DocumentLineReportRowDto>> GetDocumentLinesAsync(
        ReportFilter filter, DocumentLinesReportSource source, CancellationToken cancellationToken = default)
    {
        var types = InvoiceTypes(source.ThirdType);
        var headers = context.Set<CommercialDocumentEntity>()
            .Where(x => x.CompanyId == companyScope.CompanyId)
            .Where(x => types.Contains(x.Type))
            .Where(x => x.Date >= filter.From && x.Date <= filter.To);
        headers = filter.IncludeDrafts
            ? headers.Where(x => x.Status != (int)DocumentStatus.Cancelled)
            : headers.Where(x => !DraftOrCancelled.Contains(x.Status));

        var lines =
            from document in headers
            from line in document.Lines
            orderby document.Date descending, document.CreatedAt descending
            select new
            {
                document.Id,
                DocumentType = document.Type,
                document.Status,
                document.Number,
                document.Date,
                document.Discount,
                document.ThirdId,
                ThirdCode = document.Third!.Code,
                ThirdName = document.Third.Name ?? document.Third.NaturalPersonName
                    ?? (document.Third.FirstName != null ? document.Third.FirstName + " " + document.Third.LastName : null),
                document.CommercialId,
                line.ProductId,
                line.ProductCode,
                line.Designation,
                line.FamilyId,
                line.Quantity,
                line.UnitPrice,
                line.WithoutTaxAmount,
                line.CostPrice,
            };
        if (filter.ProductId is { } productId)
        {
            lines = lines.Where(x => x.ProductId == productId);
        }

        var rows = await lines.ToListAsync(cancellationToken).ConfigureAwait(false);

        var commercials = await CommercialNamesAsync(rows.Select(row => row.CommercialId), cancellationToken).ConfigureAwait(false);
        var families = await ReferenceNamesAsync(rows.Select(row => row.FamilyId), cancellationToken).ConfigureAwait(false);
        return rows.Select(row =>
        {
            var type = (DocumentType)row.DocumentType;
            var sign = DocumentTypeRules.IsCreditNote(type) ? -1m : 1m;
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

    public async Task<IReadOnlyList<InvoiceReportRowDto>> GetInvoicesAsync(
        ReportFilter filter, InvoicesReportScope scope, CancellationToken cancellationToken = default)
    {
        var asOf = scope.AsOf ?? DateOnly.FromDateTime(DateTime.UtcNow);
        var paidBefore = asOf.ToDateTime(TimeOnly.MaxValue);

        // The open balance lists what is still owed, followed by the money
        // received but not yet allocated to any document.
        var outstanding = scope.Outcome is InvoiceOutcome.Unpaid or InvoiceOutcome.Overdue;

        var types = InvoiceTypes(scope.ThirdType);
        var headers = context.Set<CommercialDocumentEntity>()
            .Where(x => x.CompanyId == companyScope.CompanyId)
            .Where(x => types.Contains(x.Type))
            .Where(x => x.Date >= filter.From && x.Date <= filter.To);
        headers = scope.Outcome == InvoiceOutcome.Cancelled
            ? headers.Where(x => x.Status == (int)DocumentStatus.Cancelled)
            : headers.Where(x => !NotOutstanding.Contains(x.Status));
        if (filter.ProductId is { } productId)
        {
            headers = headers.Where(x => x.Lines.Any(line => line.ProductId == productId));
        }

        var rows = await (
            from document in headers
            orderby document.Date descending, document.CreatedAt descending
            select new
            {
                document.Id,
                DocumentType = document.Type,
                document.Status,
                document.Number,
                document.Date,
                Days = document.Third!.PaymentTermDays,
                document.ThirdId,
                ThirdCode = document.Third.Code,
                ThirdName = document.Third.Name ?? document.Third.NaturalPersonName
                    ?? (document.Third.FirstName != null ? document.Third.FirstName + " " + document.Third.LastName : null),
                Ice = document.Third.Ice,
                document.CommercialId,
                document.WithoutTaxAmount,
                document.VatAmount,
                document.TotalAmount,
                document.RetentionRate,
                Paid = context.Set<PaymentAllocationEntity>()
                    .Where(x => x.DocumentId == document.Id
                        && x.Payment!.Status == (int)PaymentStatus.Validated
                        && x.Payment.OperationDate <= paidBefore)
                    .Sum(x => x.Amount),
                document.Credited,
            })
            .Where(x => !outstanding || x.Paid + x.Credited < x.TotalAmount)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var commercials = await CommercialNamesAsync(rows.Select(row => row.CommercialId), cancellationToken).ConfigureAwait(false);
        var invoices = rows.Select(row =>
        {
            var type = (DocumentType)row.DocumentType;
            var sign = DocumentTypeRules.IsCreditNote(type) ? -1m : 1m;
            var date = DateOnly.FromDateTime(row.Date);
            var tax = Round(row.VatAmount * row.RetentionRate / 100m);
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

        if (outstanding)
        {
            invoices = invoices.Where(row => row.RemainingAmount != 0m);
            invoices = invoices.Concat(await AdvancesAsync(filter, asOf, paidBefore, cancellationToken).ConfigureAwait(false));
        }

        return invoices.ToList();
    }

    /// <summary>
    /// Money received by the cut-off date and allocated to no document of the
    /// side is listed as a negative balance.
    /// </summary>
    private async Task<IReadOnlyList<InvoiceReportRowDto>> AdvancesAsync(
        ReportFilter filter, DateOnly asOf, DateTime before, CancellationToken cancellationToken)
    {
        var side = filter.ThirdSide ?? ThirdType.Client;
        var types = InvoiceTypes(side);
        var creditType = side == ThirdType.Client ? DocumentType.SalesCredit : DocumentType.PurchaseCredit;
        int[] statuses = [(int)PaymentStatus.Validated];
        var allocatedBefore = new DateTimeOffset(before);

        var payments = context.Set<PaymentEntity>()
            .Where(x => x.CompanyId == companyScope.CompanyId)
            .Where(x => statuses.Contains(x.Status))
            .Where(x => x.OperationDate <= before);
        if (filter.ThirdId is { } thirdId)
        {
            payments = payments.Where(x => x.ThirdId == thirdId);
        }

        if (filter.CommercialId is { } commercialId)
        {
            payments = payments.Where(x => x.CommercialId == commercialId);
        }

        var rows = await (
            from payment in payments
            let allocated = context.Set<PaymentAllocationEntity>()
                .Where(x => x.PaymentId == payment.Id
                    && types.Contains(x.CommercialDocument!.Type)
                    && x.CreatedAt <= allocatedBefore)
                .Sum(x => x.Amount)
            where payment.Amount > allocated
            orderby payment.OperationDate descending, payment.CreatedAt descending
            select new
            {
                payment.Id,
                Number = payment.PaymentNumber,
                Date = payment.OperationDate,
                payment.ThirdId,
                Code = payment.Third!.Code,
                Name = payment.Third.Name ?? payment.Third.NaturalPersonName
                    ?? (payment.Third.FirstName != null ? payment.Third.FirstName + " " + payment.Third.LastName : null),
                Ice = payment.Third.Ice,
                payment.CommercialId,
                payment.Amount,
                Allocated = allocated,
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var commercials = await CommercialNamesAsync(rows.Select(row => row.CommercialId), cancellationToken).ConfigureAwait(false);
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

    public async Task<IReadOnlyList<PaymentReportRowDto>> GetPaymentsAsync(
        ReportFilter filter, CancellationToken cancellationToken = default)
    {
        var types = filter.ThirdSide is { } side ? InvoiceTypes(side) : null;
        int[] statuses = filter.IncludeDrafts
            ? [(int)PaymentStatus.Draft, (int)PaymentStatus.Pending, (int)PaymentStatus.Validated]
            : [(int)PaymentStatus.Pending, (int)PaymentStatus.Validated];

        var payments = context.Set<PaymentEntity>()
            .Where(x => x.CompanyId == companyScope.CompanyId)
            .Where(x => statuses.Contains(x.Status))
            .Where(x => x.OperationDate >= filter.From && x.OperationDate <= filter.To);

        if (types is not null)
        {
            payments = payments.Where(x => context.Set<PaymentAllocationEntity>()
                .Any(a => a.PaymentId == x.Id && types.Contains(a.CommercialDocument!.Type)));
        }

        if (filter.ThirdId is { } thirdId)
        {
            payments = payments.Where(x => x.ThirdId == thirdId);
        }

        if (filter.CommercialId is { } commercialId)
        {
            payments = payments.Where(x => x.CommercialId == commercialId);
        }

        var rows = await (
            from payment in payments
            orderby payment.OperationDate descending, payment.CreatedAt descending
            select new
            {
                payment.Id,
                payment.Type,
                payment.Status,
                Number = payment.PaymentNumber,
                Date = payment.OperationDate,
                payment.ThirdId,
                Code = payment.Third!.Code,
                Name = payment.Third.Name ?? payment.Third.NaturalPersonName
                    ?? (payment.Third.FirstName != null ? payment.Third.FirstName + " " + payment.Third.LastName : null),
                payment.CommercialId,
                MethodName = payment.PaymentMethod!.Name,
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

    public async Task<IReadOnlyList<OrderBacklogRowDto>> GetOrderBacklogAsync(
        ReportFilter filter, bool includeDrafts, CancellationToken cancellationToken = default)
    {
        int[] statuses = includeDrafts
            ? [(int)DocumentStatus.Cancelled]
            : DraftOrCancelled;

        var lines =
            from document in context.Set<CommercialDocumentEntity>()
            where document.CompanyId == companyScope.CompanyId && document.Type == (int)DocumentType.SalesOrder
            where !statuses.Contains(document.Status)
            where document.Date >= filter.From && document.Date <= filter.To
            from line in document.Lines
            orderby document.Date descending, document.CreatedAt descending
            select new
            {
                document.Id,
                document.Type,
                document.Status,
                document.Number,
                document.Date,
                document.Discount,
                document.ThirdId,
                ThirdCode = document.Third!.Code,
                ThirdName = document.Third.Name ?? document.Third.NaturalPersonName
                    ?? (document.Third.FirstName != null ? document.Third.FirstName + " " + document.Third.LastName : null),
                document.CommercialId,
                line.ProductId,
                line.ProductCode,
                line.Designation,
                line.FamilyId,
                line.Quantity,
                line.WithoutTaxAmount,
            };
        if (filter.ProductId is { } productId)
        {
            lines = lines.Where(x => x.ProductId == productId);
        }

        var rows = await lines.ToListAsync(cancellationToken).ConfigureAwait(false);

        var orderIds = rows.Select(row => row.Id).Distinct().ToArray();

        // Quantities already delivered, per order and product.
        var deliveries = await (
            from document in context.Set<CommercialDocumentEntity>()
            where document.CompanyId == companyScope.CompanyId && document.Type == (int)DocumentType.Delivery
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
        var delivered = deliveries
            .GroupBy(item => (item.ParentId, item.ProductId))
            .ToDictionary(group => group.Key, group => group.Sum(item => item.Quantity));

        var commercials = await CommercialNamesAsync(rows.Select(row => row.CommercialId), cancellationToken).ConfigureAwait(false);
        var families = await ReferenceNamesAsync(rows.Select(row => row.FamilyId), cancellationToken).ConfigureAwait(false);

        return rows.Select(row =>
        {
            delivered.TryGetValue((row.Id, row.ProductId), out var deliveredQuantity);
            return new OrderBacklogRowDto(
                row.Id,
                (DocumentType)row.Type,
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
                Round(row.WithoutTaxAmount * (1 - row.Discount / 100m)));
        }).ToList();
    }

    /// <summary>
    /// A sales document is a customer invoice, a purchase document a supplier
    /// one.
    /// </summary>
    private static int[] InvoiceTypes(ThirdType side) => side == ThirdType.Client
        ? [(int)DocumentType.SalesInvoice, (int)DocumentType.SalesCredit]
        : [(int)DocumentType.PurchaseInvoice, (int)DocumentType.PurchaseCredit];

    /// <summary>The users the report tables name by id.</summary>
    private async Task<Dictionary<Guid, string>> CommercialNamesAsync(
        IEnumerable<Guid?> ids, CancellationToken cancellationToken)
    {
        return await context.Set<UserEntity>().Where(x => x.CompanyId == companyScope.CompanyId)
            .ToDictionaryAsync(user => user.Id, user => user.FullName ?? user.UserName, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>The families the report tables name by id.</summary>
    private async Task<Dictionary<Guid, string>> ReferenceNamesAsync(
        IEnumerable<Guid?> ids, CancellationToken cancellationToken)
    {
        return await context.Set<ReferenceDataEntity>().Where(x => x.CompanyId == companyScope.CompanyId)
            .ToDictionaryAsync(item => item.Id, item => item.Description ?? item.Code, cancellationToken)
            .ConfigureAwait(false);
    }

    private static decimal Round(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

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
