/*
 * Holds a period, the kinds of entries to include and eighteen journal and account codes, asks the
 * accounting service for the computed entries, and writes them to a CSV file whose path the caller
 * supplies. The codes are loaded for the open company at construction, can be reset to the
 * defaults and can be saved back for that company. Validate is meant to run before ExportAsync,
 * which assumes both dates are set. Validate and SaveAccounts share one rule: no code may be
 * blank. The setters raise no notification; only Apply announces a change, for every property at
 * once.
 */
using System.ComponentModel;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Accounting;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.ViewModels.Accounting;

/// <summary>
/// Export comptable d'une période : les écritures des factures, avoirs et règlements sont calculées par le
/// serveur d'après les comptes saisis ici, puis écrites en CSV. Les comptes sont gardés par dossier.
/// </summary>
public sealed class AccountingExportViewModel : INotifyPropertyChanged
{
    private readonly IAccountingService _accounting;
    /// <summary>
    /// Null when no company is open. Loading still goes through the store with null, but
    /// SaveAccounts refuses to save.
    /// </summary>
    private readonly Guid? _companyId;

    public AccountingExportViewModel(IAccountingService accounting, IWorkspaceService workspace)
    {
        _accounting = accounting;
        _companyId = workspace.CurrentCompany?.Id;
        // Fills the eighteen codes before the view binds, raising the all-properties notification.
        Apply(AccountingAccountsStore.Load(_companyId));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Début de la période : le premier du mois.</summary>
    public DateTime? From { get; set; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>Fin de la période (incluse).</summary>
    public DateTime? To { get; set; } = DateTime.Today;

    public bool IncludeSales { get; set; } = true;
    public bool IncludePurchases { get; set; } = true;
    public bool IncludePayments { get; set; } = true;

    public string SalesJournal { get; set; } = string.Empty;
    public string PurchasesJournal { get; set; } = string.Empty;
    public string BankJournal { get; set; } = string.Empty;
    public string CashJournal { get; set; } = string.Empty;
    public string Customers { get; set; } = string.Empty;
    public string Suppliers { get; set; } = string.Empty;
    public string Sales { get; set; } = string.Empty;
    public string Purchases { get; set; } = string.Empty;
    public string SalesCharges { get; set; } = string.Empty;
    public string PurchaseCharges { get; set; } = string.Empty;
    public string VatCollected { get; set; } = string.Empty;
    public string VatDeductible { get; set; } = string.Empty;
    public string SalesOtherTaxes { get; set; } = string.Empty;
    public string PurchaseOtherTaxes { get; set; } = string.Empty;
    public string SalesRetention { get; set; } = string.Empty;
    public string PurchaseRetention { get; set; } = string.Empty;
    public string Bank { get; set; } = string.Empty;
    public string Cash { get; set; } = string.Empty;

    /// <summary>Première anomalie de saisie, ou null si l'export peut partir.</summary>
    public string? Validate()
    {
        // Rules are checked in order and the first failure is returned. Dates come first because
        // ExportAsync dereferences them without checking.
        if (From is null || To is null) return "Saisissez les dates de début et de fin.";
        if (From > To) return "La date de début doit précéder la date de fin.";
        // At least one of the three kinds must be ticked, or the query would ask for nothing.
        if (!IncludeSales && !IncludePurchases && !IncludePayments) return "Cochez au moins les ventes, les achats ou les règlements.";
        return MissingAccount();
    }

    /// <summary>
    /// Calcule les écritures et les écrit dans le fichier choisi par <paramref name="askPath"/> (nom proposé en
    /// argument). Rend le compte rendu, ou null si le choix du fichier est annulé.
    /// </summary>
    public async Task<string?> ExportAsync(Func<string, string?> askPath)
    {
        // A null date here throws InvalidOperationException, so a passing Validate is a
        // precondition.
        var from = DateOnly.FromDateTime(From!.Value);
        var to = DateOnly.FromDateTime(To!.Value);
        // The service computes the entries from the trimmed codes of Accounts() and the three
        // inclusion flags.
        var export = await _accounting.GetExportAsync(new GetAccountingExportQuery(from, to, Accounts(),
            IncludeSales, IncludePurchases, IncludePayments));
        // Returning before asking for a path means no dialog opens and no empty file is written.
        if (export.Entries.Count == 0) return "Aucune écriture sur la période.";

        // The proposed name embeds both dates in ISO order; a null path means the user cancelled,
        // reported as null rather than as a message.
        var path = askPath($"Ecritures {from:yyyy-MM-dd} au {to:yyyy-MM-dd}.csv");
        if (path is null) return null;
        // Writing runs on the thread pool to keep the UI responsive for large periods.
        await Task.Run(() => AccountingCsv.Write(path, export.Entries));
        return $"{export.Entries.Count} écriture(s) exportée(s) ({export.DocumentCount} pièce(s), {export.PaymentCount} règlement(s)) : "
               + $"débit {export.TotalDebit:N2}, crédit {export.TotalCredit:N2}.";
    }

    /// <summary>Garde les comptes pour le dossier ; rend l'anomalie qui l'empêche, ou null.</summary>
    public string? SaveAccounts()
    {
        // No open company is reported before the blank-code check.
        if (_companyId is null) return "Aucun dossier n'est ouvert.";
        if (MissingAccount() is { } missing) return missing;
        AccountingAccountsStore.Save(_companyId, Accounts());
        return null;
    }

    /// <summary>Remet le plan comptable par défaut (non enregistré).</summary>
    public void ResetAccounts() => Apply(AccountingAccounts.Default);

    /// <summary>
    /// Whitespace-only counts as missing, which matches the Trim in Accounts(); one blank code out
    /// of eighteen is enough to block.
    /// </summary>
    private string? MissingAccount() =>
        new[]
        {
            SalesJournal, PurchasesJournal, BankJournal, CashJournal, Customers, Suppliers, Sales, Purchases, SalesCharges,
            PurchaseCharges, VatCollected, VatDeductible, SalesOtherTaxes, PurchaseOtherTaxes, SalesRetention,
            PurchaseRetention, Bank, Cash
        }.Any(string.IsNullOrWhiteSpace)
            ? "Renseignez tous les journaux et comptes."
            : null;

    /// <summary>
    /// Positional arguments must follow the record's parameter order; swapping two codes would post
    /// entries to the wrong accounts.
    /// </summary>
    private AccountingAccounts Accounts() => new(
        SalesJournal.Trim(), PurchasesJournal.Trim(), BankJournal.Trim(), CashJournal.Trim(), Customers.Trim(), Suppliers.Trim(),
        Sales.Trim(), Purchases.Trim(), SalesCharges.Trim(), PurchaseCharges.Trim(), VatCollected.Trim(), VatDeductible.Trim(),
        SalesOtherTaxes.Trim(), PurchaseOtherTaxes.Trim(), SalesRetention.Trim(), PurchaseRetention.Trim(), Bank.Trim(), Cash.Trim());

    /// <summary>
    /// Assigns all eighteen codes from the given set, used both for the stored codes and for the
    /// defaults.
    /// </summary>
    private void Apply(AccountingAccounts accounts)
    {
        (SalesJournal, PurchasesJournal, BankJournal, CashJournal) =
            (accounts.SalesJournal, accounts.PurchasesJournal, accounts.BankJournal, accounts.CashJournal);
        (Customers, Suppliers, Sales, Purchases, SalesCharges, PurchaseCharges) =
            (accounts.Customers, accounts.Suppliers, accounts.Sales, accounts.Purchases, accounts.SalesCharges, accounts.PurchaseCharges);
        (VatCollected, VatDeductible, SalesOtherTaxes, PurchaseOtherTaxes) =
            (accounts.VatCollected, accounts.VatDeductible, accounts.SalesOtherTaxes, accounts.PurchaseOtherTaxes);
        (SalesRetention, PurchaseRetention, Bank, Cash) =
            (accounts.SalesRetention, accounts.PurchaseRetention, accounts.Bank, accounts.Cash);
        // An empty property name tells WPF bindings that every property changed, which is how the
        // view learns the new codes, since the setters do not notify.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
