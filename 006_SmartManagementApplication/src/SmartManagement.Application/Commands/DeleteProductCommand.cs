/*
 * Deletes a product of the current company only when nothing uses it. A missing product, or one
 * owned by another company, returns false. Otherwise the repository's usage counts are checked,
 * and any use blocks the delete with a DomainException suggesting the product be archived instead.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record DeleteProductCommand(Guid Id);

public sealed class DeleteProductCommandHandler(IProductRepository products, ICompanyScopeProvider companyScope)
    : IHandler<DeleteProductCommand, bool>
{
    private IProductRepository _products = products;
    private ICompanyScopeProvider _companyScope = companyScope;

    public async Task<bool> HandleAsync(DeleteProductCommand command, CancellationToken cancellationToken = default)
    {
        Product? product = await _products.GetByIdAsync(command.Id, cancellationToken);
        if (product is null || product.CompanyId != _companyScope.CurrentCompanyId)
        {
            return false;
        }

        // GetUsageAsync supplies the document line and stock movement counts quoted in the error,
        // and IsUsed decides whether the delete may go ahead.
        var usage = await _products.GetUsageAsync(product.Id, cancellationToken);
        if (usage.IsUsed)
        {
            throw new DomainException(
                $"L'article {product.Code} figure dans {usage.DocumentLines} ligne(s) de pièces et {usage.StockMovements} mouvement(s) de stock : il ne peut pas être supprimé. Passez-le au statut « Archivé » pour ne plus le proposer.");
        }

        // Reached only after the usage check has found no use of the product.
        await _products.DeleteAsync(product.Id, cancellationToken);
        return true;
    }
}
