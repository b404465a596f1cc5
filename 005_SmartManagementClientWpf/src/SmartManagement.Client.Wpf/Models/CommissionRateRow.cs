/*
 * An editable row for one commission rate, keyed by a commercial and a family, with a dirty flag
 * that records user edits. From fills it from a DTO. Every setter goes through Set, which ignores
 * equal values, raises PropertyChanged and marks the row dirty. Id and IsDirty opt out of that
 * marking.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Models;

public sealed class CommissionRateRow : IEditableRow, INotifyPropertyChanged
{
    private Guid? _id;
    private Guid _commercialId;
    private Guid _familyId;
    private decimal? _rate;
    private bool _isDirty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid? Id
    {
        get => _id;
        set
        {
            // IsNew is computed from Id, so its notification is raised here by hand. Changing Id
            // does not dirty the row.
            if (Set(ref _id, value, markDirty: false))
            {
                OnPropertyChanged(nameof(IsNew));
            }
        }
    }

    public Guid CommercialId
    {
        get => _commercialId;
        set => Set(ref _commercialId, value);
    }

    public Guid FamilyId
    {
        get => _familyId;
        set => Set(ref _familyId, value);
    }

    public decimal? Rate
    {
        get => _rate;
        set => Set(ref _rate, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        set => Set(ref _isDirty, value, markDirty: false);
    }

    public bool IsNew => !Id.HasValue;

    /// <summary>
    /// Writes the backing fields directly, so no events fire and IsDirty stays false. A missing
    /// commercial or family id becomes Guid.Empty.
    /// </summary>
    public static CommissionRateRow From(CommissionRateDto rate)
    {
        return new CommissionRateRow
        {
            _id = rate.Id,
            _commercialId = rate.CommercialId ?? Guid.Empty,
            _familyId = rate.FamilyId ?? Guid.Empty,
            _rate = rate.Rate
        };
    }

    /// <summary>
    /// When the value equals the field it returns false and changes nothing, so retyping the same
    /// Rate neither notifies nor dirties. IsDirty itself goes through Set, so its notification
    /// fires only on the first edit.
    /// </summary>
    private bool Set<T>(ref T field, T value, bool markDirty = true, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(propertyName);
        if (markDirty) IsDirty = true;
        return true;
    }

    private void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
