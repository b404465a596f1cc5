/*
 * Holds one editable lookup row (code, label, optional rate) for a grid, raising change
 * notifications and tracking unsaved edits. From fills the fields directly, bypassing Set, so a
 * freshly loaded row starts clean. Every property setter goes through Set, which ignores equal
 * values, notifies, and flags the row dirty except for Id and IsDirty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Ligne de lookup (code / libellé / taux optionnel) lue par <c>ReferenceDataGridViewModel</c>
/// sur le contrat DTO distinct <c>ReferenceDataListDto</c> (ADR-056, CDC-2) — contrat
/// distinct d’<c>EntityKind</c> (ADR-032), pas une <c>EntityRow</c>. ADR-055.
/// </summary>
public sealed class ReferenceDataRow : IEditableRow
{
    private Guid? _id;
    private string _code = string.Empty;
    private string _label = string.Empty;
    private decimal? _rate;
    private bool _isDirty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid? Id
    {
        get => _id;
        // Setting Id never dirties the row; a real change also notifies IsNew, which is derived
        // from Id.
        set { if (Set(ref _id, value, markDirty: false)) OnPropertyChanged(nameof(IsNew)); }
    }

    /// <summary>Obligatoire (ColumnSpec).</summary>
    public string Code
    {
        get => _code;
        // Null becomes an empty string, so Code is never null and null over an empty value changes
        // nothing.
        set => Set(ref _code, value ?? string.Empty);
    }

    /// <summary>Obligatoire (ColumnSpec).</summary>
    public string Label
    {
        get => _label;
        set => Set(ref _label, value ?? string.Empty);
    }

    public decimal? Rate
    {
        get => _rate;
        set => Set(ref _rate, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        // markDirty false stops Set from recursing into IsDirty while updating it.
        set => Set(ref _isDirty, value, markDirty: false);
    }

    public bool IsNew => !Id.HasValue;

    public static ReferenceDataRow From(ReferenceDataItemDto item) => new()
    {
        _id = item.Id,
        _code = item.Code,
        _label = item.Label ?? string.Empty,
        _rate = item.Rate,
    };

    private bool Set<T>(ref T field, T value, bool markDirty = true, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Equal values return false, so rebinding unchanged input neither notifies nor dirties the
        // row.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        if (markDirty) IsDirty = true;
        return true;
    }

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
