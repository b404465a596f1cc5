/*
 * Port that records payment reminders and fetches the latest reminder for each of many thirds in
 * one call.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IPaymentReminderRepository
{
    Task<IReadOnlyDictionary<Guid, PaymentReminder>> GetLatestByThirdAsync(IEnumerable<Guid> thirdIds, CancellationToken cancellationToken = default);
    Task AddAsync(PaymentReminder reminder, CancellationToken cancellationToken = default);
}
