using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Queries;

/// <summary>Requête des paiements affectés à un document et des règlements disponibles du tiers.</summary>
/// <param name="DocumentId">Document concerné.</param>
public sealed record GetDocumentPaymentsQuery(Guid DocumentId);

/// <summary>
/// Calcule le solde dû (net à payer moins règlements affectés et avoirs imputés), propose les
/// règlements libres du tiers et restitue le montant crédité par avoirs.
/// </summary>
public sealed class GetDocumentPaymentsQueryHandler : IHandler<GetDocumentPaymentsQuery, DocumentPaymentsDto>
{
    private readonly IDocumentRepository _documents;
    private readonly IPaymentRepository _payments;
    private readonly ICompanyScopeProvider _companyScope;

    /// <summary>Initialise le handler document/règlement.</summary>
    public GetDocumentPaymentsQueryHandler(
        IDocumentRepository documents,
        IPaymentRepository payments,
        ICompanyScopeProvider companyScope)
    {
        _documents = documents;
        _payments = payments;
        _companyScope = companyScope;
    }

    /// <inheritdoc />
    public async Task<DocumentPaymentsDto> HandleAsync(GetDocumentPaymentsQuery query, CancellationToken cancellationToken = default)
    {
        var document = await _documents.GetByIdAsync(query.DocumentId, cancellationToken);
        // A document belonging to another company raises the same error as a missing one, so
        // callers cannot tell the two cases apart.
        if (document is null || document.CompanyId != _companyScope.CurrentCompanyId)
        {
            throw new DomainException("The document does not exist.");
        }

        var allocated = await _payments.ListDocumentPaymentsAsync(document.Id, cancellationToken);
        // Available payments are listed for the document's third party, not for this document. The
        // allocated ones above come from the document itself.
        var available = await _payments.ListAvailablePaymentsAsync(document.ThirdId, cancellationToken);
        // An empty allocation list sums to 0.
        var paid = allocated.Sum(payment => payment.Amount);
        var paidCredit = await DocumentPaymentStatus.CreditedAsync(_documents, document, cancellationToken);
        // The remaining due is clamped at zero. For example, a net of 100 with 80 paid and 30
        // credited gives 0, not -10.
        return new DocumentPaymentsDto(
            allocated,
            available,
            paid,
            Math.Max(0m, document.Totals.NetToPay - paid - paidCredit),
            paidCredit);
    }
}
