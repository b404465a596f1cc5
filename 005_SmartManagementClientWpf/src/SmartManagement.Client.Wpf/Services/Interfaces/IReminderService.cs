using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the payment-reminder use cases.</summary>
public interface IReminderService
{
    /// <summary>
    /// Customers to remind, as of <paramref name="asOf"/> (today by default).
    /// </summary>
    Task<IReadOnlyList<ReminderCandidateDto>> GetCandidatesAsync(DateOnly? asOf = null, CancellationToken cancellationToken = default);

    Task RecordAsync(RecordPaymentReminderCommand command, CancellationToken cancellationToken = default);
}
