/*
 * Allocates an amount of a payment to a document of the same company and third, after checking
 * that the amount does not exceed what is left to pay. The remaining amount is the net to pay
 * minus every payment already recorded against the document, minus the credited amount. After the
 * payment is saved, the document's payment status is recomputed.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Allocates part of a validated payment to an invoice of the same third. The mirror of
/// <see cref="CancelPaymentAllocationCommand"/>.
/// </summary>
public sealed record AllocatePaymentCommand(Guid PaymentId, Guid DocumentId, decimal Amount);

public sealed class AllocatePaymentCommandHandler
    : IHandler<AllocatePaymentCommand, PaymentDto>
{
    private readonly IPaymentRepository _repository;
    private readonly IDocumentRepository _documents;
    private readonly ICompanyScopeProvider _companyScope;

    public AllocatePaymentCommandHandler(IPaymentRepository repository, IDocumentRepository documents, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _documents = documents;
        _companyScope = companyScope;
    }

    public async Task<PaymentDto> HandleAsync(AllocatePaymentCommand command, CancellationToken cancellationToken = default)
    {
        var payment = await _repository.GetByIdAsync(command.PaymentId, cancellationToken);
        if (payment is null || payment.CompanyId != _companyScope.CurrentCompanyId)
            throw new DomainException("The payment does not exist.");

        var document = await _documents.GetByIdAsync(command.DocumentId, cancellationToken);
        if (document is null || document.CompanyId != _companyScope.CurrentCompanyId)
            throw new DomainException("The document does not exist.");
        // The payment and the document must concern the same third, so one third's payment cannot
        // settle another third's document.
        if (document.ThirdId != payment.ThirdId)
            throw new DomainException("Le règlement et la facture doivent concerner le même tiers.");
        if (!document.CanReceivePayments)
            throw new DomainException($"La pièce {document.Number} ne peut pas recevoir de règlement.");

        var paid = (await _repository.ListDocumentPaymentsAsync(document.Id, cancellationToken)).Sum(p => p.Amount);
        var credited = await DocumentPaymentStatus.CreditedAsync(_documents, document, cancellationToken);
        // For example, a net to pay of 1000.00 with 600.00 already paid and 100.00 credited leaves
        // 300.00; an amount of 300.00 is accepted and 300.01 is refused.
        var remaining = document.Totals.NetToPay - paid - credited;
        // This check only rejects an excess; by itself it does not reject a zero or negative
        // amount.
        if (command.Amount > remaining)
            throw new DomainException($"Le montant imputé dépasse le reste à payer de {document.Number} ({remaining:0.00}).");

        payment.Allocate(document.Id, command.Amount);
        await _repository.SaveAsync(payment, cancellationToken);

        // The document it pays is now partly or fully paid: mark that.
        await DocumentPaymentStatus.RefreshAsync(_documents, _repository, [document.Id], cancellationToken);
        return PaymentDto.FromEntity(payment);
    }
}
