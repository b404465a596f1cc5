/*
 * Edits the number prefix of each numbering type as a list page. Rows come from the parameters
 * service, and each is given a display label from its type. Adding rows is turned off, and
 * deleting a row does nothing, so only the prefixes of the rows already there can be changed.
 * Check accepts a prefix only if, once trimmed, it is non-empty and within
 * NumberingPolicy.MaxPrefixLength. Saving sends that trimmed prefix and copies the server's reply
 * back into the row.
 */
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Application.Commands;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>
/// Le préfixe des numéros du dossier, un par type de pièce. Les lignes viennent
/// du serveur (et non d'une liste figée) : l'enum reste la seule source des
/// types.
/// </summary>
public sealed class NumberingListViewModel : EditableListViewModel<NumberingRow>
{
    private readonly IParametersService _service;

    public NumberingListViewModel(IParametersService service, INotificationService notifications,
        ClientAccess access)
        : base(notifications, access)
    {
        _service = service;
    }

    public override string Title => "Numérotation";

    public override string Subtitle =>
        "Préfixe des numéros par type de pièce. Un nouveau préfixe s'applique aux prochains "
        + "numéros ; la suite continue et les numéros déjà attribués ne changent pas.";

    // Les lignes sont créées par le serveur. On n'en ajoute pas
    // à la main.
    protected override bool AllowsAdd => false;

    /// <summary>
    /// Adding is turned off through AllowsAdd, so this row factory has no valid result and throws.
    /// </summary>
    protected override NumberingRow CreateRow() => throw new NotSupportedException();

    protected override async Task<IEnumerable<NumberingRow>> LoadRowsAsync()
    {
        var reglages = await _service.GetNumberingSettingsAsync();
        // Select is deferred, so rows and their labels are built when the caller enumerates the
        // result, not when the await completes.
        return reglages.Select(s => NumberingRow.From(s, Label(s.Type)));
    }

    protected override string? Check(NumberingRow row)
    {
        // Trimming makes a prefix of only spaces count as empty: "  " gives length 0 and the first
        // message.
        var prefix = row.Prefix.Trim();
        if (prefix.Length == 0)
            return $"{row.Label} : saisissez un préfixe.";
        // The limit is checked after trimming, so spaces around the prefix do not count toward it.
        if (prefix.Length > NumberingPolicy.MaxPrefixLength)
            return $"{row.Label} : le préfixe est limité à {NumberingPolicy.MaxPrefixLength} caractères.";
        return null;
    }

    protected override async Task SaveRowAsync(NumberingRow row)
    {
        // The same trimmed value that passed Check is sent, so no surrounding spaces are stored.
        var enregistre = await _service.SaveNumberingPrefixAsync(
            new SaveNumberingPrefixCommand(row.Type, row.Prefix.Trim()));
        // The saved setting returned by the server is applied so the row shows what was actually
        // stored.
        row.Apply(enregistre);
    }

    // Un type reste dans la table, il ne peut pas être effacé.
    protected override Task DeleteRowAsync(NumberingRow row) => Task.CompletedTask;

    protected override string Describe(NumberingRow row) => row.Label;

    /// <summary>
    /// Types that match a document type reuse the DocumentTexts label, the rest have fixed labels,
    /// and any unlisted value falls back to its enum name.
    /// </summary>
    private static string Label(NumberingType type) => type switch
    {
        NumberingType.Customer => "Clients",
        NumberingType.Supplier => "Fournisseurs",
        NumberingType.Product => "Articles",
        NumberingType.Quotation => DocumentTexts.TypeLabel(DocumentType.Quotation),
        NumberingType.CustomerOrder => DocumentTexts.TypeLabel(DocumentType.CustomerOrder),
        NumberingType.GoodDelivery => DocumentTexts.TypeLabel(DocumentType.GoodDelivery),
        NumberingType.CustomerInvoice => DocumentTexts.TypeLabel(DocumentType.CustomerInvoice),
        NumberingType.CustomerCreditNote => DocumentTexts.TypeLabel(DocumentType.CustomerCreditNote),
        NumberingType.SupplierOrder => DocumentTexts.TypeLabel(DocumentType.SupplierOrder),
        NumberingType.GoodReceipt => DocumentTexts.TypeLabel(DocumentType.GoodReceipt),
        NumberingType.SupplierInvoice => DocumentTexts.TypeLabel(DocumentType.SupplierInvoice),
        NumberingType.SupplierCreditNote => DocumentTexts.TypeLabel(DocumentType.SupplierCreditNote),
        NumberingType.CustomerPayment => "Règlements clients",
        NumberingType.SupplierPayment => "Règlements fournisseurs",
        _ => type.ToString()
    };
}
