/*
 * Deletes a payment method of the current company. An unknown id, or a method owned by another
 * company, returns false. If the repository refuses the delete, a DomainException tells the user
 * to deactivate the method instead.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record DeletePaymentMethodCommand(Guid Id);

public sealed class DeletePaymentMethodCommandHandler(IPaymentMethodRepository repository, ICompanyScopeProvider companyScope)
    : IHandler<DeletePaymentMethodCommand, bool>
{
    private readonly IPaymentMethodRepository _repository = repository;
    private readonly ICompanyScopeProvider _companyScope = companyScope;

    public async Task<bool> HandleAsync(DeletePaymentMethodCommand command, CancellationToken cancellationToken = default)
    {
        PaymentMethod? method = await _repository.GetByIdAsync(command.Id, cancellationToken);
        // A method from another company gets the same false result as a missing one.
        if (method is null || method.CompanyId != _companyScope.CurrentCompanyId)
        {
            return false;
        }

        // TryDeleteAsync reports a refused delete by returning false rather than throwing, and the
        // message below explains it as use by payments.
        var removed = await _repository.TryDeleteAsync(method.Id, cancellationToken);
        if (!removed)
        {
            throw new DomainException($"'{method.Name}' is used by payments and cannot be deleted: deactivate it instead.");
        }

        return true;
    }
}
