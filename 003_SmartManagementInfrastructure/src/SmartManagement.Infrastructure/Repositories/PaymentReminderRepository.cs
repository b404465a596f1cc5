using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class PaymentReminderRepository : IPaymentReminderRepository
{
    private SmartManagementDbContext _context;
    private ICompanyScopeProvider _companyScope;

    public PaymentReminderRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<IReadOnlyDictionary<Guid, PaymentReminder>> GetLatestByThirdAsync(
        IEnumerable<Guid> thirdIds, CancellationToken cancellationToken = default)
    {
        // Duplicate ids are removed before the list is used in the Contains filter. An empty input
        // returns an empty dictionary without querying the database.
        var ids = thirdIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, PaymentReminder>();
        }

        var rows = await _context.PaymentReminders.AsNoTracking()
            .Where(r => ids.Contains(r.ThirdId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // For each third, the winner has the latest Date, with ties broken by the higher Level and
        // then the later CreatedAt. For example, two reminders on the same day at levels 1 and 2
        // yield the level 2 reminder. Thirds with no reminders are absent from the result.
        return rows.GroupBy(r => r.ThirdId)
            .ToDictionary(
                g => g.Key,
                g => ToDomain(g.OrderByDescending(r => r.Date).ThenByDescending(r => r.Level).ThenByDescending(r => r.CreatedAt).First()));
    }

    public async Task AddAsync(PaymentReminder reminder, CancellationToken cancellationToken = default)
    {
        await _context.PaymentReminders.AddAsync(new PaymentReminderEntity
        {
            Id = reminder.Id,
            CompanyId = reminder.CompanyId,
            ThirdId = reminder.ThirdId,
            Level = reminder.Level,
            Date = reminder.Date.ToDateTime(TimeOnly.MinValue),
            Channel = (int)reminder.Channel,
            Amount = reminder.Amount,
            Recipient = reminder.Recipient,
            DocumentIdsJson = JsonSerializer.Serialize(reminder.DocumentIds),
            CreatedAt = reminder.CreatedAt,
            CreatedBy = reminder.CreatedBy
        }, cancellationToken).ConfigureAwait(false);
        // The insert is committed immediately, together with any other pending changes on the
        // context.
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A stored JSON null deserializes to null and is replaced by an empty list, so the DocumentIds
    /// built here are not null.
    /// </summary>
    private static PaymentReminder ToDomain(PaymentReminderEntity e) => new(
        e.Id, e.CompanyId, e.ThirdId, e.Level, DateOnly.FromDateTime(e.Date), (Domain.Enums.ReminderChannel)e.Channel,
        e.Amount, JsonSerializer.Deserialize<List<Guid>>(e.DocumentIdsJson) ?? [], e.Recipient, e.CreatedAt, e.CreatedBy);
}
