/*
 * Edits payment terms through IParametersService. Each term needs a non-blank name and a day count
 * of zero or more. Check enforces this before SaveRowAsync sends the name and days, and the saved
 * id and name are copied back onto the row.
 */
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Application.Commands;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>
/// Conditions de règlement : les délais de paiement qu'on propose sur les
/// pièces — comptant, 30 jours, 30 jours fin de mois, 45, 60…
/// </summary>
public sealed class PaymentTermListViewModel : EditableListViewModel<PaymentTermRow>
{
    private readonly IParametersService _service;

    public PaymentTermListViewModel(IParametersService service, INotificationService notifications,
        ClientAccess access)
        : base(notifications, access)
    {
        _service = service;
    }

    public override string Title => "Conditions de règlement";

    public override string Subtitle =>
        "Délais de paiement proposés sur les pièces (comptant, 30 jours, 60 jours fin de mois…).";

    /// <summary>
    /// A new row starts dirty, so the next save sends it to the service.
    /// </summary>
    protected override PaymentTermRow CreateRow() => new() { IsDirty = true };

    protected override async Task<IEnumerable<PaymentTermRow>> LoadRowsAsync()
    {
        var terms = await _service.GetPaymentTermsAsync();
        return terms.Select(PaymentTermRow.From);
    }

    protected override string? Check(PaymentTermRow row)
    {
        if (string.IsNullOrWhiteSpace(row.Name))
            return "Chaque condition doit avoir un libellé.";
        // A null or negative day count is rejected, and 0 is accepted as cash payment. For
        // example, 30 passes, while -5 or an empty cell blocks the whole save.
        if (row.Days is null or < 0)
            return $"« {row.Name} » : saisissez un nombre de jours (0 pour comptant).";
        return null;
    }

    protected override async Task SaveRowAsync(PaymentTermRow row)
    {
        // Days is read as present because the base SaveAsync validates every dirty row with Check
        // before calling this.
        var saved = await _service.SavePaymentTermAsync(
            new SavePaymentTermCommand(row.Id, row.Name, row.Days!.Value));
        // The returned id turns a new row into a stored one, so later saves and deletes target
        // that record.
        row.Id = saved.Id;
        row.Name = saved.Name;
    }

    protected override Task DeleteRowAsync(PaymentTermRow row) => _service.DeletePaymentTermAsync(row.Id!.Value);
    protected override string Describe(PaymentTermRow row) => row.Name;
}
