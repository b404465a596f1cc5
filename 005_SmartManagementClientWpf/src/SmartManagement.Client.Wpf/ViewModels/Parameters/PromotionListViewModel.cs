/*
 * Loads promotions with the product, product-family and customer-family lookups, checks each
 * edited row, turns it into a save command and deletes rows by id, through hooks it overrides from
 * the editable-list base. Guid.Empty means "no restriction": Replace lists it first in each
 * dropdown under an "all" label, and NullIfEmpty turns it back into null when a command is built.
 */
using System.Collections.ObjectModel;
using SmartManagement.Application.Commands;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>
/// Gestion des promotions : remises datées sur un article, une famille d'articles ou
/// tout le catalogue, accordées à tous les clients ou à une famille de clients. Au
/// point de vente, pour chaque ligne, la meilleure remise entre cette promotion et la
/// remise habituelle du client s'applique (la plus forte, pas un cumul).
/// </summary>
public sealed class PromotionListViewModel : EditableListViewModel<PromotionRow>
{
    private readonly IParametersService _service;

    public PromotionListViewModel(IParametersService service, INotificationService notifications, ClientAccess access)
        : base(notifications, access)
    {
        _service = service;
        Products = new();
        ProductFamilies = new();
        CustomerFamilies = new();
    }

    public override string Title => "Promotions";

    public override string Subtitle =>
        "Remises datées sur un article, une famille ou tout le catalogue, pour tous les " +
        "clients ou une famille de clients. Sur une ligne de vente, la meilleure remise " +
        "s'applique (promotion ou remise habituelle du client, sans cumul).";

    // Candidats proposés dans les trois listes déroulantes du tableau.
    public ObservableCollection<OptionItem<Guid>> Products { get; }
    public ObservableCollection<OptionItem<Guid>> ProductFamilies { get; }
    public ObservableCollection<OptionItem<Guid>> CustomerFamilies { get; }

    /// <summary>
    /// New rows start marked dirty, so an untouched new row is still flagged as changed.
    /// </summary>
    protected override PromotionRow CreateRow() => new() { IsDirty = true };

    protected override async Task<IEnumerable<PromotionRow>> LoadRowsAsync()
    {
        // The three dropdown lists are refilled before the rows are returned.
        var data = await _service.GetPromotionsAsync(default);
        Replace(Products, "Tous les articles", data.Products);
        Replace(ProductFamilies, "Toutes les familles", data.ProductFamilies);
        Replace(CustomerFamilies, "Tous les clients", data.CustomerFamilies);
        return data.Promotions.Select(PromotionRow.From);
    }

    /// <summary>
    /// Rules run in order and the first failing one's message is returned, while null means the row
    /// passes. The rate must be above 0 and at most 100, so 0 and 150 fail and 100 passes. A
    /// product or family left at Guid.Empty counts as not chosen, so only choosing both is refused.
    /// </summary>
    protected override string? Check(PromotionRow row)
    {
        if (string.IsNullOrWhiteSpace(row.Name))
        {
            return "Chaque promotion doit avoir un libellé.";
        }
        if (row.StartDate is null || row.EndDate is null)
        {
            return $"« {row.Name} » : saisissez les dates de début et de fin.";
        }
        if (row.EndDate < row.StartDate)
        {
            return $"« {row.Name} » : la fin doit suivre le début.";
        }
        if (row.DiscountRate is null or <= 0 or > 100)
        {
            return $"« {row.Name} » : saisissez une remise entre 0 et 100 %.";
        }
        if (row.ProductId != Guid.Empty && row.ProductFamilyId != Guid.Empty)
        {
            return $"« {row.Name} » : choisissez un article ou une famille, pas les deux.";
        }
        return null;
    }

    protected override async Task SaveRowAsync(PromotionRow row)
    {
        // The dates and the rate use ! because Check rejects rows where they are null. Example:
        // ProductId at Guid.Empty with ProductFamilyId F gives a command with a null product and
        // family F.
        var saved = await _service.SavePromotionAsync(
            new SavePromotionCommand(
                row.Id,
                row.Name,
                DateOnly.FromDateTime(row.StartDate!.Value),
                DateOnly.FromDateTime(row.EndDate!.Value),
                NullIfEmpty(row.ProductId),
                NullIfEmpty(row.ProductFamilyId),
                NullIfEmpty(row.CustomerFamilyId),
                row.DiscountRate!.Value),
            cancellationToken: default);
        // Keeping the returned Id makes a later save or delete of this row target the stored
        // record.
        row.Id = saved.Id;
    }

    /// <summary>
    /// Needs a row with an Id, because Value throws on a null one.
    /// </summary>
    protected override Task DeleteRowAsync(PromotionRow row) =>
        _service.DeletePromotionAsync(row.Id!.Value, default);

    protected override string Describe(PromotionRow row) => row.Name;

    private static void Replace(
        ObservableCollection<OptionItem<Guid>> target,
        string all,
        IEnumerable<SmartManagement.Application.Dto.LookupItemDto> items)
    {
        // Refilling in place keeps the same collection instance that the bindings hold.
        target.Clear();
        target.Add(new OptionItem<Guid>(Guid.Empty, all));
        foreach (var item in items)
        {
            target.Add(new OptionItem<Guid>(item.Id, item.Label));
        }
    }

    /// <summary>
    /// Maps the Guid.Empty "all" choice to null and leaves any other id unchanged.
    /// </summary>
    internal static Guid? NullIfEmpty(Guid id) => id == Guid.Empty ? null : id;
}
