using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Queries;

/// <summary>Accounting export of a period: invoices turned into entries through the chart mapping.</summary>
/// <param name="IncludeSales">Include the sale invoices and their credit notes (false = purchases only).</param>
/// <param name="IncludePurchases">Include the purchase invoices and their credit notes (false = sales only).</param>
/// <param name="IncludePayments">Include the settlements (customer receipts and supplier payments).</param>
public sealed record GetAccountingExportQuery(
    DateOnly From,
    DateOnly To,
    AccountingAccounts Accounts,
    bool IncludeSales = true,
    bool IncludePurchases = true,
    bool IncludePayments = true);

public sealed class GetAccountingExportQueryHandler(IAccountingExportRepository repository)
    : IHandler<GetAccountingExportQuery, AccountingExportDto>
{
    private readonly IAccountingExportRepository _repository = repository;

    public async Task<AccountingExportDto> HandleAsync(GetAccountingExportQuery query, CancellationToken cancellationToken = default)
    {
        if (query.From > query.To)
        {
            throw new DomainException("La date de début doit précéder la date de fin.");
        }

        AccountingAccounts accounts = query.Accounts;

        // Credit notes stay on the side of the kind they cancel.
        IReadOnlyList<Domain.Entities.CommercialDocument> documents =
            (await _repository.ListInvoicesAsync(query.From, query.To, cancellationToken))
            .Where(d => d.Type.Side() == ThirdType.Customer ? query.IncludeSales : query.IncludePurchases)
            .OrderBy(d => d.Date)
            .ThenBy(d => d.Number)
            .ToList();

        List<AccountingPaymentDto> payments = query.IncludePayments
            ? (await _repository.ListPaymentsAsync(query.From, query.To, cancellationToken))
                .OrderBy(p => p.Date)
                .ThenBy(p => p.Number)
                .ToList()
            : [];

        IReadOnlyDictionary<Guid, AccountingThirdDto> thirds = await _repository.GetThirdsAsync(
            documents.Select(d => d.ThirdId).Concat(payments.Select(p => p.ThirdId)),
            cancellationToken);

        // A line falls back to the default accounts of its side when its product has none.
        IReadOnlyDictionary<Guid, AccountingProductDto> products = await _repository.GetProductsAsync(
            documents.SelectMany(d => d.Lines).Select(l => l.ProductId),
            cancellationToken);

        List<AccountingEntryDto> entries = [];

        foreach (Domain.Entities.CommercialDocument document in documents)
        {
            entries.AddRange(DocumentEntries(document, accounts, thirds, products));
        }

        foreach (AccountingPaymentDto payment in payments)
        {
            entries.AddRange(PaymentEntries(payment, accounts, thirds));
        }

        return new AccountingExportDto(entries, documents.Count, payments.Count);
    }

    private static IEnumerable<AccountingEntryDto> DocumentEntries(
        Domain.Entities.CommercialDocument document,
        AccountingAccounts accounts,
        IReadOnlyDictionary<Guid, AccountingThirdDto> thirds,
        IReadOnlyDictionary<Guid, AccountingProductDto> products)
    {
        bool customer = document.Type.Side() == ThirdType.Customer;
        thirds.TryGetValue(document.ThirdId, out AccountingThirdDto? third);
        DocumentTotals totals = document.Totals;
        string journal = customer ? accounts.SalesJournal : accounts.PurchasesJournal;
        string label = $"{Short(document.Type)} {document.Number} {third?.Name}".Trim();
        string? AccountFor(Guid productId) => customer
            ? products.GetValueOrDefault(productId)?.SalesAccount
            : products.GetValueOrDefault(productId)?.PurchaseAccount;

        // Goods lines grouped by account (per-product mapping, defaults otherwise); the
        // discount splits proportionally and the rounding cents land on the largest group
        // so the debits and credits always balance.
        List<(string Account, decimal Amount)> goods = [.. document.Lines
            .GroupBy(l => AccountFor(l.ProductId) is { Length: > 0 } account
                ? account
                : customer ? accounts.Sales : accounts.Purchases)
            .Select(g => (Account: g.Key, Amount: Round(g.Sum(l => l.WithoutTaxAmount) * (decimal.One - (document.Discount / 100m)))))
            .OrderByDescending(g => g.Amount)];

        if (goods.Count > 0)
        {
            goods[0] = (goods[0].Account, goods[0].Amount + totals.WithoutTaxAmount - goods.Sum(g => g.Amount));
        }

        IEnumerable<(string Account, decimal Amount, string Label)> goodsEntries = goods
            .Select(g => (g.Account, g.Amount, label));

        // anything else on the document, in its own line, on the same side as the goods
        // (charges, VAT, other taxes)
        IEnumerable<(string Account, decimal Amount, string Label)> otherEntries =
        [
            (Account: customer ? accounts.SalesCharges : accounts.PurchaseCharges, Amount: totals.OtherExpensesAmount, Label: label + " – autres charges"),
            (Account: customer ? accounts.VatCollected : accounts.VatDeductible, Amount: totals.VatAmount, Label: label + " – TVA"),
            (Account: customer ? accounts.SalesOtherTaxes : accounts.PurchaseOtherTaxes, Amount: totals.OthersTaxesAmount, Label: label + " – autres taxes"),
        ];

        // the counterpart, net of the withholding deducted from the payment
        List<(string Account, decimal Amount, string Label)> counterpart =
        [
            (Account: third?.AccountingCode is { Length: > 0 } code ? code
                : customer ? accounts.Customers : accounts.Suppliers,
                Amount: totals.NetToPay, Label: label),
            (Account: customer ? accounts.SalesRetention : accounts.PurchaseRetention,
                Amount: totals.RetentionAmount, Label: label + " – TVA retenue à la source"),
        ];

        // a credit note runs every line the other way round from its kind
        bool goodsOnCredit = customer != document.Type.IsCreditNote();
        DateOnly date = document.Date;

        foreach ((string account, decimal amount, string entryLabel) in counterpart.Where(x => x.Amount != decimal.Zero))
        {
            yield return Entry(journal, date, document.Number, account, third?.Code, entryLabel, amount, onDebit: goodsOnCredit);
        }

        foreach ((string account, decimal amount, string entryLabel) in goodsEntries.Concat(otherEntries)
            .Where(x => x.Amount != decimal.Zero))
        {
            yield return Entry(journal, date, document.Number, account, null, entryLabel, amount, onDebit: !goodsOnCredit);
        }
    }

    private static IEnumerable<AccountingEntryDto> PaymentEntries(
        AccountingPaymentDto payment,
        AccountingAccounts accounts,
        IReadOnlyDictionary<Guid, AccountingThirdDto> thirds)
    {
        bool customer = payment.Type is PaymentType.CustomerPayment or PaymentType.CustomerAdvance;
        thirds.TryGetValue(payment.ThirdId, out AccountingThirdDto? third);

        string journal = payment.IsCash ? accounts.CashJournal : accounts.BankJournal;
        string cashAccount = payment.IsCash ? accounts.Cash : accounts.Bank;
        string thirdAccount = third?.AccountingCode is { Length: > 0 } code ? code
            : customer ? accounts.Customers : accounts.Suppliers;
        string label = $"{(customer ? "Règlement" : "Paiement")} {payment.Number} {third?.Name}{(payment.MethodName is { } method ? " (" + method + ")" : string.Empty)}".Trim();

        // a receipt comes in with the cash box on debit, a payment goes out with the supplier's;
        // an amount given as negative reverses the entry.
        yield return Entry(journal, payment.Date, payment.Number, cashAccount, null, label, payment.Amount, onDebit: customer);
        yield return Entry(journal, payment.Date, payment.Number, thirdAccount, third?.Code, label, payment.Amount, onDebit: !customer);
    }

    private static AccountingEntryDto Entry(string journal, DateOnly date, string piece, string account, string? thirdCode, string label, decimal amount, bool onDebit)
    {
        if (amount < decimal.Zero)
        {
            amount = -amount;
            onDebit = !onDebit;
        }

        return new AccountingEntryDto(journal, date, piece, account, thirdCode, label,
            Debit: onDebit ? amount : decimal.Zero,
            Credit: onDebit ? decimal.Zero : amount);
    }

    private static decimal Round(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

    private static string Short(DocumentType type) => type switch
    {
        DocumentType.CustomerInvoice => "Facture",
        DocumentType.CustomerCreditNote => "Avoir",
        DocumentType.SupplierInvoice => "Facture fourn.",
        DocumentType.SupplierCreditNote => "Avoir fourn.",
        _ => type.ToString(),
    };
}
