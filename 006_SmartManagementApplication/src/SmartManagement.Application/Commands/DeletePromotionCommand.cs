/*
 * Deletes a promotion by id through the promotion repository, answering true when one was found
 * and removed and false when the id matched nothing.
 */
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Commands;

public sealed record DeletePromotionCommand(Guid Id);

public sealed class DeletePromotionCommandHandler : IHandler<DeletePromotionCommand, bool>
{
    private readonly IPromotionRepository promotions;

    public DeletePromotionCommandHandler(IPromotionRepository promotions) => this.promotions = promotions;

    public async Task<bool> HandleAsync(DeletePromotionCommand command, CancellationToken cancellationToken = default)
    {
        // The lookup runs first so that a missing id yields false instead of reaching DeleteAsync.
        if (await promotions.GetByIdAsync(command.Id, cancellationToken) is null)
        {
            return false;
        }

        await promotions.DeleteAsync(command.Id, cancellationToken);
        return true;
    }
}
