using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>
/// Gestion d'un type de données de référence (taux de TVA, taux d'AIB, devises…). Le
/// tableau est commun à tous les types — les colonnes communes suffisent — et le titre,
/// l'explication et la colonne de taux changent selon le type choisi dans le filtre.
/// </summary>
public sealed class ReferenceDataListViewModel : EditableListViewModel<ReferenceDataRow>
{
    private readonly IParametersService _service;

    public ReferenceDataListViewModel(
        IParametersService service,
        INotificationService notifications,
        string type,
        string title,
        string subtitle,
        ClientAccess access)
        : base(notifications, access)
    {
        _service = service;
        Type = type;
        Title = title;
        Subtitle = subtitle;
    }

    /// <summary>Code du type, tel que l'API et le domaine le connaissent.</summary>
    public string Type { get; }

    public override string Title { get; }

    public override string Subtitle { get; }

    public RateUsage RateUsage => ReferenceDataTypes.RateUsageOf(Type);

    public bool HasRate => RateUsage != RateUsage.None;

    public string RateHeader => RateUsage == RateUsage.Optional ? "Taux % (facultatif)" : "Taux %";

    protected override ReferenceDataRow CreateRow() => new() { IsDirty = true };

    protected override async Task<IEnumerable<ReferenceDataRow>> LoadRowsAsync()
        => (await _service.GetItemsAsync(Type, default)).Select(ReferenceDataRow.From);

    protected override string? Check(ReferenceDataRow row)
    {
        if (string.IsNullOrWhiteSpace(row.Code))
        {
            return "Chaque ligne doit avoir un code.";
        }

        // Le code est la clé : deux lignes du même tableau ne peuvent pas le partager.
        if (Rows.Any(r => !ReferenceEquals(r, row)
            && string.Equals(r.Code.Trim(), row.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return $"Le code « {row.Code.Trim().ToUpperInvariant()} » est utilisé deux fois.";
        }

        if (RateUsage == RateUsage.Required && row.Rate is null)
        {
            return $"« {Describe(row)} » : saisissez le taux.";
        }

        if (row.Rate is < 0 or > 100)
        {
            return $"« {Describe(row)} » : le taux doit être compris entre 0 et 100 %.";
        }

        return null;
    }

    protected override async Task SaveRowAsync(ReferenceDataRow row)
    {
        var saved = await _service.SaveItemAsync(
            new SaveReferenceDataItemCommand(
                row.Id,
                Type,
                row.Code,
                row.Label,
                HasRate ? row.Rate : null),
            cancellationToken: default);

        row.Id = saved.Id;
        row.Code = saved.Code;
    }

    protected override Task DeleteRowAsync(ReferenceDataRow row)
        => _service.DeleteItemAsync(row.Id!.Value, default);

    protected override string Describe(ReferenceDataRow row)
        => string.IsNullOrWhiteSpace(row.Label) ? row.Code : row.Label;
}
