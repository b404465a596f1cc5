/*
 * Records for an accounting export: a set of ledger account numbers and journal codes, one
 * exported entry line, and the export result holding the entries with document and payment counts.
 * Debit and credit totals are computed from the entries whenever they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartManagement.Application.Dto;

/// <summary>Numéros de comptes du plan comptable + journaux utilisés pour l'écriture comptable.</summary>
public sealed record AccountingAccounts(
    string SalesJournal,
    string PurchasesJournal,
    string BankJournal,
    string CashJournal,
    string Customers,
    string Suppliers,
    string Sales,
    string Purchases,
    string SalesCharges,
    string PurchaseCharges,
    string VatCollected,
    string VatDeductible,
    string SalesOtherTaxes,
    string PurchaseOtherTaxes,
    string SalesRetention,
    string PurchaseRetention,
    string Bank,
    string Cash)
{
    /// <summary>
    /// One shared instance, created once when the type is first used. Callers needing other codes
    /// can derive a copy with a with-expression, leaving Default unchanged.
    /// </summary>
    public static AccountingAccounts Default { get; } = new(
        SalesJournal: "VE", PurchasesJournal: "AC", BankJournal: "BQ", CashJournal: "CA",
        Customers: "34210000", Suppliers: "44110000",
        Sales: "71110000", Purchases: "61110000",
        SalesCharges: "71270000", PurchaseCharges: "61470000",
        VatCollected: "44550000", VatDeductible: "34552000",
        SalesOtherTaxes: "44580000", PurchaseOtherTaxes: "61670000",
        SalesRetention: "34558000", PurchaseRetention: "44558000",
        Bank: "51410000", Cash: "51610000");
}

/// <summary>Une ligne d'écriture comptable exportée.</summary>
public sealed record AccountingEntryDto(
    string Journal,
    DateOnly Date,
    string Piece,
    string Account,
    string ThirdCode,
    string Label,
    decimal Debit,
    decimal Credit);

/// <summary>Écritures comptables générées (résultat de l'export du mois).</summary>
public sealed record AccountingExportDto(
    IReadOnlyList<AccountingEntryDto> Entries,
    int DocumentCount,
    int PaymentCount)
{
    /// <summary>
    /// Re-summed on every access, so it follows the current Entries. An empty list gives 0, and
    /// debits of 100 and 20 give 120.
    /// </summary>
    public decimal TotalDebit => Entries.Sum(e => e.Debit);
    /// <summary>
    /// Same rule for credits, so comparing it with TotalDebit shows whether the entries balance.
    /// </summary>
    public decimal TotalCredit => Entries.Sum(e => e.Credit);
}
