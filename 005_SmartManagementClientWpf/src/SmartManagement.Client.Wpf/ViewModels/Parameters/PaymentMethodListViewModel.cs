/*
 * Edits payment methods through IParametersService. It requires a non-blank name that is unique
 * among all rows, case-insensitively. It sends the name and active flag on save, and copies the
 * server's id and name back onto the row.
 */
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Application.Commands;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>
/// Modes de paiement : chèque, virement, prélèvement, espèces, carte…
/// </summary>
public sealed class PaymentMethodListViewModel : EditableListViewModel<PaymentMethodRow>
{
    private readonly IParametersService _service;

    public PaymentMethodListViewModel(IParametersService service, INotificationService notifications,
        ClientAccess access)
        : base(notifications, access)
    {
        _service = service;
    }

    public override string Title => "Modes de paiement";

    public override string Subtitle =>
        "Modes de règlement des clients et des fournisseurs. Un mode déjà utilisé se désactive " +
        "au lieu d'être supprimé.";

    /// <summary>
    /// A new row starts dirty so it counts in HasChanges and is included by the next save.
    /// </summary>
    protected override PaymentMethodRow CreateRow() => new() { IsDirty = true };

    protected override async Task<IEnumerable<PaymentMethodRow>> LoadRowsAsync()
    {
        var methods = await _service.GetPaymentMethodsAsync();
        return methods.Select(PaymentMethodRow.From);
    }

    protected override string? Check(PaymentMethodRow row)
    {
        if (string.IsNullOrWhiteSpace(row.Name))
            return "Chaque mode de paiement doit avoir un libellé.";
        // The check runs against every row, not only the dirty ones. Names are trimmed and
        // compared ignoring case under the current culture, so " chèque " clashes with "Chèque".
        if (Rows.Any(r => !ReferenceEquals(r, row) &&
            string.Equals(r.Name.Trim(), row.Name.Trim(), StringComparison.CurrentCultureIgnoreCase)))
            return $"« {row.Name.Trim()} » existe déjà.";
        return null;
    }

    protected override async Task SaveRowAsync(PaymentMethodRow row)
    {
        var saved = await _service.SavePaymentMethodAsync(
            new SavePaymentMethodCommand(row.Id, row.Name, row.IsActive));
        // The returned id is written back so a newly added row can later be saved as an update or
        // deleted by id. The name is written back too, as the server returns it.
        row.Id = saved.Id;
        row.Name = saved.Name;
    }

    /// <summary>
    /// The base class only calls this for rows that are not new, which is why it reads Id as
    /// present.
    /// </summary>
    protected override Task DeleteRowAsync(PaymentMethodRow row) => _service.DeletePaymentMethodAsync(row.Id!.Value);
    protected override string Describe(PaymentMethodRow row) => row.Name;
}
