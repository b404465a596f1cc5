/*
 * Deletes one reference-data item by id. It returns false for an unknown id. It raises a
 * DomainException when the item's list type is not known to ReferenceDataTypes. It raises another
 * when the repository's TryDeleteAsync refuses the delete, which the message reports as the item
 * being in use.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

public sealed record DeleteReferenceDataItemCommand(Guid Id);

public sealed class DeleteReferenceDataItemCommandHandler : IHandler<DeleteReferenceDataItemCommand, bool>
{
    private readonly IReferenceDataRepository repository;

    public DeleteReferenceDataItemCommandHandler(IReferenceDataRepository repository) => this.repository = repository;

    public async Task<bool> HandleAsync(DeleteReferenceDataItemCommand command, CancellationToken cancellationToken = default)
    {
        var item = await repository.GetByIdAsync(command.Id, cancellationToken);
        if (item is null)
        {
            return false;
        }

        if (!ReferenceDataTypes.IsKnown(item.Type))
        {
            throw new DomainException($"The list '{item.Type}' cannot be edited.");
        }

        if (!await repository.TryDeleteAsync(item.Id, cancellationToken))
        {
            // The message falls back to the item's code when it has no label.
            throw new DomainException($"'{item.Label ?? item.Code}' is used and cannot be deleted.");
        }

        return true;
    }
}
