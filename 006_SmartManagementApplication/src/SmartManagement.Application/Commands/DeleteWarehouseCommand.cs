/*
 * Deletes a warehouse of the current company. An unknown id, or one owned by another company,
 * returns false. The default warehouse is refused outright. Any other warehouse is removed only
 * when the repository's TryDeleteAsync succeeds; otherwise a DomainException reports it as used.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record DeleteWarehouseCommand(Guid Id);

public sealed class DeleteWarehouseCommandHandler : IHandler<DeleteWarehouseCommand, bool>
{
    private readonly IWarehouseRepository repository;
    private readonly ICompanyScopeProvider companyScope;

    public DeleteWarehouseCommandHandler(IWarehouseRepository repository, ICompanyScopeProvider companyScope)
    {
        this.repository = repository;
        this.companyScope = companyScope;
    }

    public async Task<bool> HandleAsync(DeleteWarehouseCommand command, CancellationToken cancellationToken = default)
    {
        var warehouse = await repository.GetByIdAsync(command.Id, cancellationToken);
        var companyId = companyScope.CurrentCompanyId;
        if (warehouse is null || warehouse.CompanyId != companyId)
        {
            return false;
        }

        // The default flag is checked before any delete attempt, so the default warehouse is
        // refused even when nothing references it.
        if (warehouse.IsDefault)
        {
            throw new DomainException("L'entrepôt par défaut ne peut pas être supprimé.");
        }

        if (!await repository.TryDeleteAsync(warehouse.Id, cancellationToken))
        {
            throw new DomainException($"L'entrepôt '{warehouse.Name}' est utilisé par des articles ou du stock et ne peut pas être supprimé.");
        }

        return true;
    }
}
