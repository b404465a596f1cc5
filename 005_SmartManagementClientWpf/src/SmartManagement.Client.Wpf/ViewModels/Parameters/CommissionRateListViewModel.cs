/*
 * Lets the user edit commission rates as rows, each tied to a commercial (or all commercials), a
 * family (or all families) and a percentage. LoadRowsAsync fetches the rates together with the
 * commercial and family choices, and refills both option lists before turning the rates into rows.
 * Rows are validated with Check, sent to the service on save or delete, and labelled with Describe
 * from the two option lists.
 */
using System.Collections.ObjectModel;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>
/// Editable list of the commission rates (% of the net HT revenue credited to a
/// commercial, by commercial and by family). The most precise rate wins on
/// every axis; the general one is the percentage for all commercials on all
/// families.
/// </summary>
public sealed class CommissionRateListViewModel : EditableListViewModel<CommissionRateRow>
{
    private readonly IParametersService _service;

    public CommissionRateListViewModel(IParametersService service, INotificationService notifications, ClientAccess access)
        : base(notifications, access)
    {
        _service = service;
        // Both lists start empty and are refilled on each load, with an "all" entry at Guid.Empty
        // placed first.
        Commercials = [];
        Families = [];
    }

    public override string Title => "Commissions des commerciaux";

    public override string Subtitle =>
        "Taux en % du CA HT net. Le plus précis s'applique : commercial + famille, puis commercial, puis famille, puis le taux général (tous / toutes).";

    public ObservableCollection<OptionItem<Guid>> Commercials { get; }

    public ObservableCollection<OptionItem<Guid>> Families { get; }

    protected override CommissionRateRow CreateRow() => new() { IsDirty = true };

    protected override async Task<IEnumerable<CommissionRateRow>> LoadRowsAsync()
    {
        var choices = await _service.GetCommissionRatesAsync();
        // The option lists are refreshed before the rows are returned, so labels and choices match
        // the freshly loaded rates.
        Replace(Commercials, "Tous les commerciaux", choices.Commercials);
        Replace(Families, "Toutes les familles", choices.Families);
        return choices.Rates.Select(CommissionRateRow.From);
    }

    /// <summary>
    /// A null Rate fails the pattern and gets the message. For example, 12.5 passes, while 100.01
    /// or -1 are rejected.
    /// </summary>
    protected override string? Check(CommissionRateRow row) =>
        row.Rate is >= 0 and <= 100
            ? null
            : $"« {Describe(row)} » : saisissez un taux entre 0 et 100.";

    protected override async Task SaveRowAsync(CommissionRateRow row)
    {
        // Guid.Empty means the "all" option and is sent as null. Rate is read with !, so a null
        // Rate here would throw.
        var saved = await _service.SaveCommissionRateAsync(new SaveCommissionRateCommand(
            row.Id,
            row.CommercialId == Guid.Empty ? null : row.CommercialId,
            row.FamilyId == Guid.Empty ? null : row.FamilyId,
            row.Rate!.Value));
        // Keeps the id returned by the service, so later saves and deletes target the same record.
        row.Id = saved.Id;
    }

    protected override Task DeleteRowAsync(CommissionRateRow row) => _service.DeleteCommissionRateAsync(row.Id!.Value);

    /// <summary>
    /// Under a French culture this gives text such as "Tous les commerciaux / Toutes les familles :
    /// 12,5 %". An id that is not in its list shows as "?".
    /// </summary>
    protected override string Describe(CommissionRateRow row) =>
        Label(Commercials, row.CommercialId) + " / " + Label(Families, row.FamilyId) +
        (row.Rate is { } rate ? " : " + rate.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " %" : string.Empty);

    private static string Label(IEnumerable<OptionItem<Guid>> items, Guid id) =>
        items.FirstOrDefault(i => i.Value == id)?.Label ?? "?";

    private static void Replace(ObservableCollection<OptionItem<Guid>> target, string all, IEnumerable<LookupItemDto> items)
    {
        target.Clear();
        target.Add(new OptionItem<Guid>(Guid.Empty, all));
        foreach (var item in items)
        {
            target.Add(new OptionItem<Guid>(item.Id, item.Label));
        }
    }
}
