/*
 * Builds the overdue-customer reminder list as of a given day. Outstanding customer invoices come
 * from the report repository, are narrowed to past-due customer invoices and grouped by customer.
 * Emails and each customer's latest reminder are loaded with one call each, then merged per group
 * into a candidate with its invoices and a suggested next level.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

public sealed record GetReminderCandidatesQuery(DateOnly? AsOf = null);

/// <summary>
/// Customer reminder dashboard: overdue invoices grouped by customer, with
/// the reminder suggestion (next escalation level) for each.
/// </summary>
public sealed class GetReminderCandidatesQueryHandler : IHandler<GetReminderCandidatesQuery, IReadOnlyList<ReminderCandidateDto>>
{
    private readonly IReportRepository reports;
    private readonly IThirdRepository thirds;
    private readonly IPaymentReminderRepository repository;

    public GetReminderCandidatesQueryHandler(IReportRepository reports, IThirdRepository thirds, IPaymentReminderRepository reminders)
    {
        this.reports = reports;
        this.thirds = thirds;
        repository = reminders;
    }

    public async Task<IReadOnlyList<ReminderCandidateDto>> HandleAsync(GetReminderCandidatesQuery query, CancellationToken cancellationToken = default)
    {
        // With no date given, the machine's local current date is used.
        var asOf = query.AsOf ?? DateOnly.FromDateTime(DateTime.Today);

        // Sales invoices only.
        var invoices = await reports.GetInvoicesAsync(
            new ReportFilter(ThirdType.Customer, AsOf: asOf),
            InvoicesReportScope.Outstanding,
            cancellationToken);
        // Only invoices strictly past due count: a due date equal to asOf is not yet overdue.
        var overdue = invoices
            .Where(i => i.DocumentType == DocumentType.CustomerInvoice && i.DueDate < asOf)
            .ToList();
        if (overdue.Count == 0)
            return [];

        var thirdIds = overdue.Select(i => i.ThirdId).Distinct().ToList();
        // All customers are loaded and filtered in memory; a customer missing from this list gets
        // the default email value below.
        var thirdLookup = await thirds.ListByTypeAsync(ThirdType.Customer, cancellationToken);
        var emails = thirdLookup
            .Where(t => thirdIds.Contains(t.Id))
            .ToDictionary(t => t.Id, t => t.Email);

        // A customer with no earlier reminder is absent from the result, leaving previous null in
        // the group step.
        var latest = await repository.GetLatestByThirdAsync(thirdIds, cancellationToken);

        var candidates = new List<ReminderCandidateDto>();
        candidates.AddRange(overdue.GroupBy(i => i.ThirdId).Select(group =>
        {
            var first = group.First();
            latest.TryGetValue(group.Key, out var previous);
            // Days overdue is the DayNumber difference, e.g. due on day 100 and asOf day 114 gives
            // 14.
            var invoices = group
                .OrderBy(i => i.DueDate)
                .ThenBy(i => i.Number)
                .Select(i => new ReminderInvoiceDto(
                    i.DocumentId, i.Number, i.Date, i.DueDate,
                    asOf.DayNumber - i.DueDate.DayNumber, i.NetToPay, i.RemainingAmount))
                .ToList();
            // Suggest the next level from what was last sent.
            var suggested = PaymentReminder.SuggestNextLevel(previous, asOf);
            // The flag before the invoices is true only when a reminder was sent before and the
            // suggestion equals the level last sent.
            return new ReminderCandidateDto(
                group.Key,
                first.ThirdCode,
                first.ThirdName,
                emails.GetValueOrDefault(group.Key),
                invoices.Sum(i => i.RemainingAmount),
                invoices.Max(i => i.DaysOverdue),
                previous?.Date,
                previous?.Level,
                suggested,
                previous is not null && suggested == previous.Level,
                invoices);
        }));

        // Longest overdue first, with larger outstanding amounts first among ties.
        return candidates
            .OrderByDescending(c => c.MaxDaysOverdue)
            .ThenByDescending(c => c.OverdueAmount)
            .ToList();
    }
}
