/*
 * Deletes a payment term of the current company. A missing term, or one owned by another company,
 * returns false. If the repository declines the delete, a DomainException reports the term as used
 * by documents.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record DeletePaymentTermCommand(Guid Id);

public sealed class DeletePaymentTermCommandHandler(IPaymentTermRepository repository, ICompanyScopeProvider companyScope)
    : IHandler<DeletePaymentTermCommand, bool>
{
    private readonly IPaymentTermRepository _repository = repository;
    private readonly ICompanyScopeProvider _companyScope = companyScope;

    public async Task<bool> HandleAsync(DeletePaymentTermCommand command, CancellationToken cancellationToken = default)
    {
        PaymentTerm? term = await _repository.GetByIdAsync(command.Id, cancellationToken);
        // A missing term and a term owned by another company return the same false result.
        if (term is null || term.CompanyId != _companyScope.CurrentCompanyId)
        {
            return false;
        }

        var removed = await _repository.TryDeleteAsync(term.Id, cancellationToken);
        if (!removed)
        {
            // Reached only when TryDeleteAsync returned false for a term of the current company.
            throw new DomainException($"'{term.Name}' is used by documents and cannot be deleted.");
        }

        return true;
    }
}
