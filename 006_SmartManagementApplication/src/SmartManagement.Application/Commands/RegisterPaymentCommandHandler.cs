/*
 * Registers a payment within the current company scope. It first confirms that the referenced
 * third party, payment method and exercise all belong to that company. It then builds a Payment
 * entity from the command, saves it and returns its DTO. Validation runs before the entity is
 * created, so a failing check saves nothing.
 */
namespace SmartManagement.Application.Commands;

using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

public sealed class RegisterPaymentCommandHandler : IHandler<RegisterPaymentCommand, PaymentDto>
{
    private readonly IPaymentRepository _repository;
    private readonly IThirdRepository _thirds;
    private readonly IPaymentMethodRepository _methods;
    private readonly IExerciceRepository _exercices;
    private readonly ICompanyScopeProvider _companyScope;

    public RegisterPaymentCommandHandler(IPaymentRepository repository, IThirdRepository thirds, IPaymentMethodRepository methods,
        IExerciceRepository exercices, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _thirds = thirds;
        _methods = methods;
        _exercices = exercices;
        _companyScope = companyScope;
    }

    public async Task<PaymentDto> HandleAsync(RegisterPaymentCommand command,
        CancellationToken cancellationToken = default)
    {
        var companyId = _companyScope.CurrentCompanyId;
        // A missing record yields null, which fails the comparison against a non-null company id,
        // so "not found" and "other company" both throw. Because || short-circuits, later lookups
        // are skipped after the first mismatch.
        if ((await _thirds.GetByIdAsync(command.ThirdId, cancellationToken))?.CompanyId != companyId
            || (await _methods.GetByIdAsync(command.PaymentMethodId, cancellationToken))?.CompanyId != companyId
            || (await _exercices.GetByIdAsync(command.ExerciceId, cancellationToken))?.CompanyId != companyId)
            throw new DomainException("Le tiers, le mode de paiement et l'exercice doivent appartenir au dossier.");

        var payment = new Payment(companyId, command.Type, command.Number,
            DateOnly.FromDateTime(command.Date), command.ThirdId,
            command.ExerciceId, command.PaymentMethodId, command.Amount, command.IsAdvance);
        payment.SetDetails(command.Reference, command.Notes);

        // Details are set before saving so that reference and notes are persisted, and the DTO is
        // built from that same entity.
        await _repository.SaveAsync(payment, cancellationToken);
        return PaymentDto.FromEntity(payment);
    }
}
