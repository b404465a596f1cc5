using System;
using System.Collections.Generic;
using System.ComponentModel;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Ligne d’entrepôt dans le run de saisie /admin/parametres/entrepots — qu’un contrat
/// <see cref="IEditableRow"/> minimal distinct d’EntityRow (ADR-032), portant les seules
/// colonnes que l’UI pouvait saisir avant qu’CreateUpdateWarehouseCommand élargisse le
/// besoin. Reste utilisable tel quel ; les colonnes toujours read-only alors
/// (adresse/téléphone/email — non exposés ni en lecture ni en écriture par WarehouseDto/
/// CreateUpdateWarehouseCommand) ont été supprimées en D44.3 (CDC §C-T2-3).
/// </summary>
public sealed class WarehouseRow : IEditableRow
{
    private Guid? _id;
    private string _code = string.Empty;
    private string _name = string.Empty;
    private string _location = string.Empty;
    private bool _isDirty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid? Id
    {
        get => _id;
        // markDirty is false so that setting the id after a save does not mark the row dirty.
        // IsNew derives from Id and is raised alongside it.
        set { if (Set(ref _id, value, markDirty: false)) OnPropertyChanged(nameof(IsNew)); }
    }

    /// <summary>Obligatoire (ColumnSpec).</summary>
    public string Code
    {
        get => _code;
        // A null value is stored as an empty string, so Code is never null once set through the
        // property.
        set => Set(ref _code, value ?? string.Empty);
    }

    /// <summary>Obligatoire (ColumnSpec).</summary>
    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? string.Empty);
    }

    public string Location
    {
        get => _location;
        // Location is optional, but it is still coerced to an empty string so that bindings never
        // see null.
        set => Set(ref _location, value ?? string.Empty);
    }

    public bool IsDirty
    {
        get => _isDirty;
        set => Set(ref _isDirty, value, markDirty: false);
    }

    public bool IsNew => !Id.HasValue;

    /// <summary>
    /// Assigning the fields directly skips events and dirty marking, so a loaded row starts clean.
    /// Only Location gets a null fallback here; Code and Name are copied as they are.
    /// </summary>
    public static WarehouseRow From(WarehouseDto warehouse) => new()
    {
        _id = warehouse.Id,
        _code = warehouse.Code,
        _name = warehouse.Name,
        _location = warehouse.Location ?? string.Empty,
    };

    /// <summary>
    /// An unchanged value returns false and raises nothing. Otherwise it notifies for the property
    /// and then sets IsDirty, which raises its own event only when it goes from false to true.
    /// </summary>
    private bool Set<T>(ref T field, T value, bool markDirty = true, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        if (markDirty) IsDirty = true;
        return true;
    }

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
