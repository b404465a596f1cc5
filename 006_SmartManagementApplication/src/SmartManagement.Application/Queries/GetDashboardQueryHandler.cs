using System.Threading;
using System.Threading.Tasks;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Landing dashboard aggregates. Each part is gated by its own read right, so a user
/// without the documents right still gets the low stock list, and conversely.
/// </summary>
public sealed class GetDashboardQueryHandler(
    IReportRepository reports,
    IDashboardRepository dashboard,
    IExerciceRepository exercices,
    SecuritySession session,
    ICompanyScopeProvider companyScope)
    : IHandler<GetDashboardQuery, DashboardDto>
{
    /// <summary>
    /// Caps the number of pending quotations and low-stock rows returned.
    /// </summary>
    private const int ListSize = 8;
    private readonly IReportRepository _reports = reports;
    private readonly IDashboardRepository _dashboard = dashboard;
    private readonly IExerciceRepository _exercices = exercices;
    private readonly SecuritySession _session = session;
    private readonly ICompanyScopeProvider _companyScope = companyScope;

    public async Task<DashboardDto> HandleAsync(GetDashboardQuery query, CancellationToken cancellationToken = default)
    {
        var companyId = _companyScope.CurrentCompanyId;

        // The sales figures and the quotations both come from documents, so one right
        // decides whether the whole figures + quotations block may be shown.
        DashboardSalesDto? sales = null;
        IReadOnlyList<DashboardDocumentDto>? quotations = null;
        if (Can(SecurityModule.Documents))
        {
            sales = await GetSalesAsync(cancellationToken);
            quotations = await _dashboard.GetPendingQuotationsAsync(ListSize, cancellationToken);
        }

        // Either the stock or the products read right is enough to see the low-stock list.
        DashboardLowStockDto? lowStock = (Can(SecurityModule.Stock) || Can(SecurityModule.Products))
            ? await _dashboard.GetLowStockAsync(ListSize, cancellationToken)
            : null;

        return new DashboardDto(sales, quotations, lowStock);

        // With no account in the session, every right is denied.
        bool Can(SecurityModule module)
            => _session.Account?.Can(companyId, module, AccessRight.Read) ?? false;
    }

    /// <summary>
    /// Sale figures for the current month and for the open exercise, plus what is still
    /// owed to the company. Both figures come from a single call that starts at the
    /// earlier of the two start dates. The two are measured on different bases on
    /// purpose: a month is a calendar unit, an exercise is the accounting one.
    /// </summary>
    private async Task<DashboardSalesDto> GetSalesAsync(CancellationToken cancellationToken)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var monthStart = new DateOnly(today.Year, today.Month, 1);

        // Only the first open exercise counts. With none, the exercise revenue is 0 and the label
        // is null.
        var exercice = (await _exercices.ListAsync(cancellationToken)).FirstOrDefault(e => e.IsOpen);
        DateOnly? exerciceStart = exercice is null ? null : DateOnly.FromDateTime(exercice.StartDate);

        // Only the invoices since the earlier of the month start and the exercise start
        // are fetched; an unbounded date range would haul every invoice the company has
        // ever issued.
        var since = exerciceStart is { } start && start < monthStart ? start : monthStart;
        // The lower bound is the earlier of the month start and the exercise start. Example: an
        // exercise starting two months before the current month starts the fetch at the exercise
        // start. An exercise starting after the month start uses the month start.
        var issued = await _reports.GetInvoicesAsync(
            new ReportFilter(ThirdType.Customer, since, today),
            InvoicesReportScope.Invoicing, cancellationToken);

        // Both revenue figures are filtered from the same fetched set, and both are amounts
        // without tax.
        var monthRevenue = issued.Where(r => r.Date >= monthStart).Sum(r => r.WithoutTaxAmount);
        var exerciceRevenue = exerciceStart is { } s ? issued.Where(r => r.Date >= s).Sum(r => r.WithoutTaxAmount) : 0m;

        // Outstanding invoices have no lower date bound, so old unpaid invoices still count.
        var due = await _reports.GetInvoicesAsync(
            new ReportFilter(ThirdType.Customer, null, today),
            InvoicesReportScope.Outstanding, cancellationToken);

        // An invoice due today is not yet overdue, and a fully paid one never counts.
        var overdue = due.Where(r => r.DueDate < today && r.RemainingAmount > 0).ToList();

        var (openOrderCount, openOrderAmount) = await _dashboard.GetOpenCustomerOrdersAsync(cancellationToken);

        // Receivables include invoices not yet due, so they can exceed the overdue amount.
        return new DashboardSalesDto(
            MonthRevenue: monthRevenue,
            ExerciceRevenue: exerciceRevenue,
            ExerciceLabel: exercice?.Label,
            Receivables: due.Sum(r => r.RemainingAmount),
            OverdueCount: overdue.Count,
            OverdueAmount: overdue.Sum(r => r.RemainingAmount),
            OpenOrderCount: openOrderCount,
            OpenOrderAmount: openOrderAmount);
    }
}
