using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>Logs a reminder actually sent to a client. The module never sends mail or
/// SMS — the user does that from their own provider — so this is the system's record
/// of the contact, against the history it must never lose.</summary>
public sealed record RecordPaymentReminderCommand(
    Guid ThirdId, int Level, ReminderChannel Channel,
    IReadOnlyList<Guid> DocumentIds, decimal Amount, string? Recipient = null);

public sealed class RecordPaymentReminderCommandHandler(
    IThirdRepository thirds, IPaymentReminderRepository reminders, ICompanyScopeProvider companyScope)
    : IHandler<RecordPaymentReminderCommand, bool>
{
    public async Task<bool> HandleAsync(RecordPaymentReminderCommand command, CancellationToken cancellationToken = default)
    {
        var third = await thirds.GetByIdAsync(command.ThirdId, cancellationToken);
        if (third is null || third.CompanyId != companyScope.CurrentCompanyId || third.Type != ThirdType.Customer)
        {
            throw new DomainException("Le client n'existe pas.");
        }

        var reminder = new PaymentReminder(
            companyId: companyScope.CurrentCompanyId, thirdId: third.Id,
            level: command.Level, date: DateOnly.FromDateTime(DateTime.Today),
            channel: command.Channel, amount: command.Amount,
            documentIds: command.DocumentIds, recipient: command.Recipient,
            createdBy: companyScope.CurrentUserId);
        await reminders.AddAsync(reminder, cancellationToken);
        return true;
    }
}
