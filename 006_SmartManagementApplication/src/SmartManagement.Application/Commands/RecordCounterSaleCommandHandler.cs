using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

public sealed class RecordCounterSaleCommandHandler(
    IDocumentRepository documents, IThirdRepository thirds, IProductRepository products,
    ILookupRepository lookups, IExerciceRepository exercices, INumberingPolicyRepository policies,
    ICompanyRepository companies,
    IStockPostingRepository stock, IPaymentRepository payments, IPaymentMethodRepository methods,
    ICatalogSearchRepository search, ICompanyScopeProvider companyScope)
    : IHandler<RecordCounterSaleCommand, CounterSaleDto>
{
    /// <summary>The one anonymous commercial customer, created beside the caisse on
    /// first use and found by name afterwards. A real commercial third — never the
    /// SALES_CASH_CLEARING accounting account the caisse pivots on.</summary>
    public const string CounterCustomerName = "Client comptoir";

    private const string Label = "Vente comptoir";

    public async Task<CounterSaleDto> HandleAsync(RecordCounterSaleCommand command, CancellationToken cancellationToken = default)
    {
        var companyId = companyScope.CurrentCompanyId;
        // Null and empty line lists are both refused.
        if (command.Lines is not { Count: > 0 })
        {
            throw new DomainException("Ajoutez au moins un article.");
        }
        // A zero quantity is refused as well as a negative one.
        if (command.Lines.Any(line => line.Quantity <= 0))
        {
            throw new DomainException("Les quantités doivent être positives.");
        }
        // Counter cash is never negative; telling the clerk beats silently taking a
        // change amount that can only be a mis-keyed figure.
        if (command.AmountReceived < 0)
        {
            throw new DomainException("Le montant reçu ne peut pas être négatif.");
        }

        // Validate the method before anything is written, so a bad selection never
        // leaves a validated sale behind. No bank routing here: a counter sale is
        // cash, so the method's own account receives the money.
        var method = await methods.GetByIdAsync(command.PaymentMethodId, cancellationToken);
        // A missing method, one from another company and an inactive one all get the same message.
        if (method is null || method.CompanyId != companyId || !method.IsActive)
        {
            throw new DomainException("Choisissez un mode de paiement actif du dossier.");
        }

        // No client is a valid counter sale ("vente comptoir anonyme
        // permanente"): the dedicated anonymous customer takes it. A client
        // that exists but is not this dossier's one is still rejected.
        Third third;
        var anonymous = command.ThirdId is null;
        if (command.ThirdId is { } thirdId)
        {
            var chosen = await thirds.GetByIdAsync(thirdId, cancellationToken);
            // An existing supplier id is refused here as though it did not exist.
            if (chosen is null || chosen.CompanyId != companyId || chosen.Type != ThirdType.Customer)
            {
                throw new DomainException("Le client choisi n'existe pas.");
            }
            third = chosen;
        }
        else
        {
            third = await CounterCustomerAsync(companyId, cancellationToken);
        }

        // Today's local date drives the invoice, the fiscal year and the payment.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var vatRates = (await lookups.ListVatRatesAsync(cancellationToken)).ToDictionary(v => v.Id, v => v.Rate);
        var lines = await DocumentSupport.BuildLinesAsync(products, companyId, command.Lines, third, vatRates, cancellationToken);
        var exercice = await DocumentSupport.ResolveExerciceAsync(exercices, companyId, today, cancellationToken);

        // Anonymous counter sales may be fully unpaid — only a registered client
        // can carry a debt — so the trial run skips the settlement guard for those.
        var trial = BuildInvoice("-", companyId, today, command, third, exercice, lines);
        // With a net of 120 and 100 received, the sale is refused for the anonymous customer; a
        // named client may leave 20 owing.
        if (anonymous && command.AmountReceived < trial.Totals.NetToPay)
        {
            throw new DomainException(
                $"Le client comptoir doit tout régler : {trial.Totals.NetToPay:N2} à encaisser. " +
                "Choisissez un client pour une vente à crédit.");
        }

        // Refuse a seller with no legal identifiers before a number is consumed.
        InvoiceMentions.EnsureSellerIdentifiers(await companies.GetByIdAsync(companyId, cancellationToken), trial);
        trial.Validate(); // fail fast before touching the numbering counter

        // Counter sales get fiscal numbers too — they are ordinary commercial
        // invoices, only paid on the spot.
        var invoice = BuildInvoice(
            await DocumentSupport.ReserveNumberAsync(policies, companyId, DocumentType.CustomerInvoice, cancellationToken),
            companyId, today, command, third, exercice, lines);
        invoice.SetCreatedBy(companyScope.CurrentUserId);
        invoice.Validate(); // stock leaves with the invoice, exactly like a normal one

        // The validated sale (its stock posting) is saved on its own first, so a
        // failure while attaching the payment must not undo it — the counter sale
        // is legally on record either way.
        await stock.SaveDocumentAsync(invoice, DocumentAction.Validate, cancellationToken);

        var netToPay = invoice.Totals.NetToPay;
        // Any surplus is change: 150 received on a net of 120 settles 120 and returns 30 as
        // change.
        var paid = Math.Min(command.AmountReceived, netToPay);
        string? paymentNumber = null;
        // When nothing is received, no payment is created and no payment number is consumed, so
        // the result carries null.
        if (paid > 0)
        {
            paymentNumber = await PaymentSupport.ReserveNumberAsync(policies, companyId, ThirdType.Customer, cancellationToken);
            var payment = new Payment(
                companyId, PaymentType.CustomerPayment, paymentNumber, today,
                third.Id, exercice.Id, method.Id, paid, false);
            payment.SetDetails(command.Reference, Label);
            payment.Validate(); // journal-ready, like every validated settlement
            payment.Allocate(invoice.Id, paid);
            // Saved version of the sale, not the transient one: the settlement
            // computes against what the invoice now owes in the database.
            var saved = await documents.GetByIdAsync(invoice.Id, cancellationToken) ?? invoice;
            // No credit notes are passed, because a counter sale has just been created.
            saved.ApplyPaidAmount(paid, 0);
            await payments.SaveSettlementAsync(payment, [saved], cancellationToken);
        }

        return new CounterSaleDto(invoice.Id, invoice.Number, netToPay, paid, command.AmountReceived - paid, paymentNumber);
    }

    /// <summary>The anonymous customer a counter sale without a named client is
    /// recorded on, found by name. Shared with the recap so the figures and the
    /// journal read the very same third.</summary>
    public static async Task<DocumentThirdDto?> FindCounterCustomerAsync(ICatalogSearchRepository search, CancellationToken cancellationToken)
        => (await search.SearchThirdsAsync(ThirdType.Customer, CounterCustomerName, cancellationToken: cancellationToken))
            .FirstOrDefault(third => string.Equals(third.Name, CounterCustomerName, StringComparison.OrdinalIgnoreCase));

    private async Task<Third> CounterCustomerAsync(Guid companyId, CancellationToken cancellationToken)
    {
        // The customer is reused only when the search finds it and it still loads by id; otherwise
        // a new one is created.
        if (await FindCounterCustomerAsync(search, cancellationToken) is { } existing
            && await thirds.GetByIdAsync(existing.Id, cancellationToken) is { } found)
        {
            return found;
        }

        // First use in this dossier: the caisse brings its own customer, named so
        // that "client comptoir anonyme" is findable and unambiguous.
        var code = await ThirdSupport.ReserveCodeAsync(policies, companyId, ThirdType.Customer, cancellationToken);
        var created = new Third(companyId, ThirdType.Customer, code, CounterCustomerName);
        created.SetObservation("Client des ventes comptoir anonymes (créé par la caisse).");
        await thirds.SaveAsync(created, cancellationToken);
        return created;
    }

    private static CommercialDocument BuildInvoice(
        string number, Guid companyId, DateOnly today, RecordCounterSaleCommand command, Third third, Exercice exercice,
        IReadOnlyList<CommercialDocumentLine> lines)
    {
        var invoice = new CommercialDocument(companyId, DocumentType.CustomerInvoice, number, today, third.Id, exercice.Id);
        // Without a caller reference, the label doubles as the reference.
        invoice.SetDetails(command.Reference ?? Label, null, null, null, null, Label);
        invoice.ReplaceLines(lines);
        return invoice;
    }
}
