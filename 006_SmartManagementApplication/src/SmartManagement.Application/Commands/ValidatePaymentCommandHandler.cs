/*
 * Validates one payment: the repository loads it by id, the entity's own Validate runs on it, that
 * same instance is saved, and it is then mapped to a PaymentDto for the caller.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Commands;

public sealed class ValidatePaymentCommandHandler : IHandler<ValidatePaymentCommand, PaymentDto>
{
    private readonly IPaymentRepository _repository;

    public ValidatePaymentCommandHandler(IPaymentRepository repository)
    {
        _repository = repository;
    }

    public async Task<PaymentDto> HandleAsync(ValidatePaymentCommand command, CancellationToken cancellationToken = default)
    {
        // An unknown id throws InvalidOperationException here, so nothing is validated or saved.
        Payment payment = await _repository.GetByIdAsync(command.PaymentId, cancellationToken) ??
            throw new InvalidOperationException($"Payment {command.PaymentId} not found.");

        payment.Validate();
        await _repository.SaveAsync(payment, cancellationToken);
        return PaymentDto.FromEntity(payment);
    }
}
