/*
 * Supplies the warehouse-specific parts of an editable list: loading rows from the parameters
 * service, creating blank rows, checking each row, and saving or deleting it through the same
 * service.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>Gestion des entrepôts.</summary>
public sealed class WarehouseListViewModel : EditableListViewModel<WarehouseRow>
{
    private readonly IParametersService _service;

    public WarehouseListViewModel(IParametersService service, INotificationService notifications, ClientAccess access)
        : base(notifications, access)
    {
        _service = service;
    }

    public override string Title => "Entrepôts";

    public override string Subtitle => "Lieux de stockage des articles (dépôt principal, magasin…).";

    protected override WarehouseRow CreateRow() => new() { IsDirty = true };

    protected override async Task<IEnumerable<WarehouseRow>> LoadRowsAsync()
        => (await _service.GetWarehousesAsync(default)).Select(WarehouseRow.From);

    /// <summary>
    /// Returns the first problem found as a message, or null when the row is valid; checks run in
    /// order: code, then name, then duplicate code.
    /// </summary>
    protected override string? Check(WarehouseRow row)
    {
        if (string.IsNullOrWhiteSpace(row.Code))
        {
            return "Chaque entrepôt doit avoir un code.";
        }

        if (string.IsNullOrWhiteSpace(row.Name))
        {
            return $"Entrepôt {row.Code.Trim().ToUpperInvariant()} : saisissez son nom.";
        }

        // Le code est la clé : les codes doivent être distincts au sein du tableau.
        if (Rows.Any(r => !ReferenceEquals(r, row)
            && string.Equals(r.Code.Trim(), row.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            // Codes are compared trimmed and case-insensitively, so " dep1" and "DEP1" clash and
            // the message shows DEP1.
            return $"Le code « {row.Code.Trim().ToUpperInvariant()} » est utilisé deux fois.";
        }

        return null;
    }

    protected override async Task SaveRowAsync(WarehouseRow row)
    {
        // On reprend le code retourné après l'enregistrement.
        var saved = await _service.SaveWarehouseAsync(
            new SaveWarehouseCommand(row.Id, row.Code, row.Name, row.Location), default);
        // Id and code come from the service's result, so a new row keeps the Id it gets on save
        // and DeleteRowAsync can use it.
        row.Id = saved.Id;
        row.Code = saved.Code;
    }

    protected override Task DeleteRowAsync(WarehouseRow row) => _service.DeleteWarehouseAsync(row.Id!.Value, default);

    /// <summary>
    /// A row with a blank name is described by its code instead.
    /// </summary>
    protected override string Describe(WarehouseRow row)
        => string.IsNullOrWhiteSpace(row.Name) ? row.Code : row.Name;
}
