/*
 * Records a payment against a third party's validated invoices, or an advance when no invoice is
 * selected, within the current company scope. The handler first checks the command, the third and
 * the payment method. It then works out each selected invoice's remaining balance as net to pay
 * minus earlier payments and credits. PaymentDistribution turns those balances and the optional
 * manual amount into the payment total. After a number is reserved and the exercice is resolved,
 * the total is allocated to invoices oldest first, and the payment and the invoices it touched go
 * to the repository in one save call.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

public sealed class SettleInvoicesCommandHandler : IHandler<SettleInvoicesCommand, PaymentDto>
{
    private readonly IPaymentRepository _payments;
    private readonly IDocumentRepository _documents;
    private readonly IPaymentMethodRepository _methods;
    private readonly IThirdRepository _thirds;
    private readonly IExerciceRepository _exercices;
    private readonly INumberingPolicyRepository _policies;
    private readonly ICompanyScopeProvider _companyScope;

    public SettleInvoicesCommandHandler(IPaymentRepository payments, IDocumentRepository documents, IPaymentMethodRepository methods, IThirdRepository thirds, IExerciceRepository exercices, INumberingPolicyRepository policies, ICompanyScopeProvider companyScope)
    {
        _payments = payments; _documents = documents; _methods = methods; _thirds = thirds; _exercices = exercices; _policies = policies; _companyScope = companyScope;
    }

    public async Task<PaymentDto> HandleAsync(SettleInvoicesCommand command, CancellationToken cancellationToken = default)
    {
        var companyId = _companyScope.CurrentCompanyId;
        if (command.DocumentIds is null || command.Date == default) throw new DomainException("La date du règlement et la sélection des factures sont requises.");
        if (command.Side is not (ThirdType.Customer or ThirdType.Supplier)) throw new DomainException("Choisissez un client ou un fournisseur.");
        var third = await _thirds.GetByIdAsync(command.ThirdId, cancellationToken);
        // A missing third makes the null-conditional yield null, which never equals companyId, so
        // the check throws before third.Type is read.
        if (third?.CompanyId != companyId || third.Type != command.Side) throw new DomainException("Le tiers ne correspond pas au dossier et au type de règlement.");
        var method = await _methods.GetByIdAsync(command.PaymentMethodId, cancellationToken);
        if (method?.CompanyId != companyId || !method.IsActive) throw new DomainException("Choisissez un mode de paiement actif du dossier.");
        // Duplicates are rejected because the same invoice would otherwise have its remaining
        // balance counted, and be allocated, twice.
        if (command.DocumentIds.Distinct().Count() != command.DocumentIds.Count) throw new DomainException("Une facture ne peut être sélectionnée qu'une fois.");
        if (command.Reference?.Length > 200 || command.Notes?.Length > 1000 || command.BankName?.Length > 200 || command.AccountHolder?.Length > 200) throw new DomainException("Les informations du règlement sont trop longues.");

        var selected = new List<(CommercialDocument Document, decimal Paid, decimal Credited, decimal Remaining)>();
        // Credits are looked up once for the whole third, keyed by invoice id; GetValueOrDefault
        // gives zero for invoices with no credit.
        var credited = await DocumentPaymentStatus.CreditedByInvoiceAsync(_documents, command.ThirdId, cancellationToken);
        foreach (var id in command.DocumentIds)
        {
            var document = await _documents.GetByIdAsync(id, cancellationToken);
            var expected = command.Side == ThirdType.Customer ? DocumentType.CustomerInvoice : DocumentType.SupplierInvoice;
            if (document?.CompanyId != companyId || document.ThirdId != command.ThirdId || document.Type != expected || !document.CanReceivePayments) throw new DomainException("Sélectionnez uniquement des factures validées non soldées du même tiers.");
            var paid = (await _payments.ListDocumentPaymentsAsync(id, cancellationToken)).Sum(item => item.Amount);
            var deducted = credited.GetValueOrDefault(id);
            // Remaining is what is still owed; for example, net to pay 1000 with 300 already paid
            // and 200 credited leaves 500.
            selected.Add((document, paid, deducted, document.Totals.NetToPay - paid - deducted));
        }
        var distribution = PaymentDistribution.Compute(selected.Select(item => item.Remaining), command.ManualAmount, command.AllowAdvance);
        var exercice = await DocumentSupport.ResolveExerciceAsync(_exercices, companyId, command.Date, cancellationToken);
        var number = await PaymentSupport.ReserveNumberAsync(_policies, companyId, command.Side, cancellationToken);
        // An empty DocumentIds list gives an empty selection, so the payment is typed and flagged
        // as an advance for the chosen side.
        var advance = selected.Count == 0;
        var type = command.Side == ThirdType.Customer ? advance ? PaymentType.CustomerAdvance : PaymentType.CustomerPayment : advance ? PaymentType.SupplierAdvance : PaymentType.SupplierPayment;
        var payment = new Payment(companyId, type, number, command.Date, command.ThirdId, exercice.Id, command.PaymentMethodId, distribution.Amount, advance);
        payment.SetDetails(command.Reference, command.Notes);
        payment.SetInstrumentDetails(command.BankName, command.AccountHolder, command.DueDate);
        payment.Validate();
        var changed = new List<CommercialDocument>();
        // Sorting by date, then number, then id settles older invoices first and makes the
        // allocation order deterministic even when dates tie.
        foreach (var item in selected.OrderBy(item => item.Document.Date).ThenBy(item => item.Document.Number).ThenBy(item => item.Document.Id))
        {
            // Taking the smaller of the payment's unallocated amount and the invoice's balance
            // means no invoice gets more than it owes; with 700 unallocated and 500 remaining, 500
            // is allocated.
            var amount = Math.Min(payment.RemainingAmount, item.Remaining);
            if (amount <= 0) break;
            payment.Allocate(item.Document.Id, amount);
            // The paid amount passed is cumulative, earlier payments plus this allocation, and the
            // credited amount is passed through unchanged.
            item.Document.ApplyPaidAmount(item.Paid + amount, item.Credited);
            // Only invoices that received an allocation are saved; any left after the loop breaks
            // keep their state.
            changed.Add(item.Document);
        }
        await _payments.SaveSettlementAsync(payment, changed, cancellationToken);
        return PaymentDto.FromEntity(payment);
    }
}
