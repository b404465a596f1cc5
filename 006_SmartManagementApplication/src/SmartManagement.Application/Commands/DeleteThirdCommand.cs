/*
 * Deletes a third that belongs to the current company, once its usage counts show that nothing
 * refers to it. A missing third and one owned by another company both give false, so the caller
 * cannot tell them apart. A used third raises a DomainException naming what holds it, and is left
 * in place.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record DeleteThirdCommand(Guid Id);

public sealed class DeleteThirdCommandHandler : IHandler<DeleteThirdCommand, bool>
{
    private readonly IThirdRepository thirds;
    private readonly ICompanyScopeProvider companyScope;

    public DeleteThirdCommandHandler(IThirdRepository thirds, ICompanyScopeProvider companyScope)
    {
        this.thirds = thirds;
        this.companyScope = companyScope;
    }

    public async Task<bool> HandleAsync(DeleteThirdCommand command, CancellationToken cancellationToken = default)
    {
        var third = await thirds.GetByIdAsync(command.Id, cancellationToken);
        var companyId = companyScope.CurrentCompanyId;
        if (third is null || third.CompanyId != companyId)
        {
            return false;
        }

        var usage = await thirds.GetUsageAsync(third.Id, cancellationToken);
        if (usage.IsUsed)
        {
            // Each nonzero count becomes a phrase and each zero count stays null; OfType<string>
            // then drops the nulls, so 2 documents and 1 payment read "2 pièce(s), 1
            // règlement(s)".
            string[] references = [usage.Documents > 0 ? $"{usage.Documents} pièce(s)" : null, usage.Payments > 0 ? $"{usage.Payments} règlement(s)" : null, usage.SubThirds > 0 ? $"{usage.SubThirds} sous-compte(s)" : null, usage.CustomizedProducts > 0 ? $"{usage.CustomizedProducts} article(s) personnalisé(s)" : null];
            throw new DomainException($"{third.Code} – {third.Name} a {string.Join(", ", references.OfType<string>())} : "
                + "il ne peut pas être supprimé. Désactivez-le pour ne plus le proposer.");
        }

        await thirds.DeleteAsync(third.Id, cancellationToken);

        return true;
    }
}
