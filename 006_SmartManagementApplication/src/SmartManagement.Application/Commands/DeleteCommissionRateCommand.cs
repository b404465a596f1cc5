/*
 * Deletes a commission rate by id. The handler returns false when no rate with that id is found,
 * and returns true after deleting it.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record DeleteCommissionRateCommand(Guid Id);

public sealed class DeleteCommissionRateCommandHandler(ICommissionRateRepository rates)
    : IHandler<DeleteCommissionRateCommand, bool>
{
    private ICommissionRateRepository _rates = rates;

    public async Task<bool> HandleAsync(DeleteCommissionRateCommand command, CancellationToken cancellationToken = default)
    {
        // Looking the rate up first makes an unknown id return false instead of calling
        // DeleteAsync.
        if (await _rates.GetByIdAsync(command.Id, cancellationToken) is null)
        {
            return false;
        }

        await _rates.DeleteAsync(command.Id, cancellationToken);
        return true;
    }
}
