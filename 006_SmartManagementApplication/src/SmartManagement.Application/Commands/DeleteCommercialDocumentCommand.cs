using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>Deletes a draft document.</summary>
/// <remarks>
/// Only drafts can be deleted: a fiscal document once posted keeps its consecutive number, so it can
/// never be removed — it can only be cancelled. When the document was copied from others, their
/// status is left intact if their lines were also converted elsewhere.
/// </remarks>
public sealed record DeleteCommercialDocumentCommand(Guid Id);

public sealed class DeleteCommercialDocumentCommandHandler(
    IDocumentRepository documents, INumberingPolicyRepository policies,
    IPaymentRepository payments, ICompanyScopeProvider companyScope)
    : IHandler<DeleteCommercialDocumentCommand, bool>
{
    private IDocumentRepository _documents = documents;
    private INumberingPolicyRepository _policies = policies;
    private IPaymentRepository _payments = payments;
    private ICompanyScopeProvider _companyScope = companyScope;

    public async Task<bool> HandleAsync(DeleteCommercialDocumentCommand command, CancellationToken cancellationToken = default)
    {
        var document = await _documents.GetByIdAsync(command.Id, cancellationToken);
        if (document is null || document.CompanyId != _companyScope.CurrentCompanyId)
        {
            return false;
        }

        // Only drafts are deleted: once posted, the document keeps its number and can only be cancelled.
        if (document.Status != DocumentStatus.Draft)
        {
            throw new DomainException(DocumentTypeRules.IsFiscal(document.Type)
                ? $"La pièce {document.Number} n'est pas un brouillon : elle ne peut pas être supprimée, établissez un avoir."
                : $"La pièce {document.Number} n'est pas un brouillon : remettez-la en brouillon ou annulez-la.");
        }

        var policy = await _policies.GetByDocumentTypeAsync(DocumentTypeRules.NumberingType(document.Type), cancellationToken);
        var rewound = policy?.TryRewind(document.Number) ?? false;
        if (DocumentTypeRules.IsFiscal(document.Type) && !rewound)
        {
            throw new DomainException(
                $"La pièce {document.Number} n'est pas la dernière de sa numérotation : la supprimer laisserait un trou dans la suite des numéros. Annulez-la plutôt.");
        }

        // Putting the source back in play is only sound when no sibling line remains on another document.
        var parents = new List<CommercialDocument>();
        foreach (var parentId in document.OriginIds)
        {
            var source = await _documents.GetByIdAsync(parentId, cancellationToken);
            var chainedOn = source is not null
                && source.Status is DocumentStatus.Transferred or DocumentStatus.Invoiced
                && source.CompanyId == _companyScope.CurrentCompanyId
                && !await _documents.HasOtherChildrenAsync(parentId, document.Id, cancellationToken);
            if (chainedOn)
            {
                source!.RevertTransfer();
                parents.Add(source);
            }
        }

        await _documents.DeleteAsync(document.Id, parents, cancellationToken);
        if (rewound)
        {
            await _policies.SaveAsync(policy!, cancellationToken);
        }

        var revertedInvoices = parents
            .Where(p => DocumentTypeRules.IsInvoice(p.Type))
            .Select(p => p.Id)
            .ToArray();
        if (revertedInvoices.Length > 0)
        {
            // The parent invoices no longer hold what they claimed: refresh the receipts status.
            await DocumentPaymentStatus.RefreshAsync(_documents, _payments, revertedInvoices, cancellationToken);
        }
        return true;
    }
}
