/*
 * Creates or updates a payment method for the current company. With an Id, the stored method is
 * loaded, checked for ownership and renamed; without one, a new method is built. In both cases the
 * command's active flag is applied, the method is saved and its DTO is returned.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record SavePaymentMethodCommand(Guid? Id, string Name, bool IsActive);

public sealed class SavePaymentMethodCommandHandler : IHandler<SavePaymentMethodCommand, PaymentMethodDto>
{
    private readonly IPaymentMethodRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public SavePaymentMethodCommandHandler(IPaymentMethodRepository repository, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<PaymentMethodDto> HandleAsync(SavePaymentMethodCommand command, CancellationToken cancellationToken = default)
    {
        PaymentMethod method;
        if (command.Id is { } id)
        {
            method = await _repository.GetByIdAsync(id, cancellationToken)
                     ?? throw new DomainException("The payment method does not exist.");
            // A method owned by another company raises the same message as a missing one, so
            // callers cannot tell the two cases apart.
            if (method.CompanyId != _companyScope.CurrentCompanyId)
            {
                throw new DomainException("The payment method does not exist.");
            }

            method.Rename(command.Name);
        }
        else
        {
            method = new PaymentMethod(_companyScope.CurrentCompanyId, command.Name);
        }

        // This runs on both paths, so a new method takes its active state from the command too.
        method.SetActive(command.IsActive);
        await _repository.SaveAsync(method, cancellationToken);
        return PaymentMethodDto.FromEntity(method);
    }
}
