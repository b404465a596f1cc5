/*
 * Creates or updates a payment term for the current company. An existing term is loaded by Id,
 * rejected if it is missing or belongs to another company, then updated with the new name and day
 * count. A null Id builds a new term instead, and the saved term is returned as a DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record SavePaymentTermCommand(Guid? Id, string Name, int Days);

public sealed class SavePaymentTermCommandHandler : IHandler<SavePaymentTermCommand, PaymentTermDto>
{
    private readonly IPaymentTermRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public SavePaymentTermCommandHandler(IPaymentTermRepository repository, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<PaymentTermDto> HandleAsync(SavePaymentTermCommand command, CancellationToken cancellationToken = default)
    {
        PaymentTerm term;
        if (command.Id is { } id)
        {
            term = await _repository.GetByIdAsync(id, cancellationToken)
                   ?? throw new DomainException("The payment term does not exist.");
            // Reusing the not-found message for a term owned by another company makes it look the
            // same as one that does not exist.
            if (term.CompanyId != _companyScope.CurrentCompanyId)
            {
                throw new DomainException("The payment term does not exist.");
            }

            // Name and day count change in a single call; there is no separate step, unlike the
            // payment-method handler.
            term.Update(command.Name, command.Days);
        }
        else
        {
            term = new PaymentTerm(_companyScope.CurrentCompanyId, command.Name, command.Days);
        }

        await _repository.SaveAsync(term, cancellationToken);
        return PaymentTermDto.FromEntity(term);
    }
}
