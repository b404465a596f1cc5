/*
 * Turns a payment registration command into a payment entity owned by the current company, adds
 * its reference and notes, saves it through the repository and returns it as a DTO.
 */
namespace SmartManagement.Application.Commands;

using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

public sealed class RegisterPaymentCommandHandler : IHandler<RegisterPaymentCommand, PaymentDto>
{
    private readonly IPaymentRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public RegisterPaymentCommandHandler(IPaymentRepository repository, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<PaymentDto> HandleAsync(RegisterPaymentCommand command,
        CancellationToken cancellationToken = default)
    {
        // The company comes from the scope provider, not the command, and DateOnly.FromDateTime
        // keeps only the calendar date of the command's timestamp.
        var payment = new Payment(_companyScope.CurrentCompanyId, command.Type, command.Number,
            DateOnly.FromDateTime(command.Date), command.ThirdId,
            command.ExerciceId, command.PaymentMethodId, command.Amount, command.IsAdvance);
        payment.SetDetails(command.Reference, command.Notes);

        await _repository.SaveAsync(payment, cancellationToken);
        // The DTO is built only after the save succeeds.
        return PaymentDto.FromEntity(payment);
    }
}
