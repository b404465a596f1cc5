using System.ComponentModel;
using System.Runtime.CompilerServices;

using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Ligne éditable d'un mode de paiement, avec son indicateur de changements non enregistrés.
/// </summary>
public sealed class PaymentMethodRow : IEditableRow, INotifyPropertyChanged
{
    private Guid? _id;
    private string _name = string.Empty;
    private bool _isActive = true;
    private bool _isDirty;

    /// <summary>
    /// Identifiant de la ligne, nul avant la première sauvegarde.
    /// </summary>
    public Guid? Id
    {
        get => _id;
        set
        {
            // Receiving an identifier after a save is not an edit, so IsDirty stays as it is.
            // IsNew depends on Id and needs its own notification.
            if (Set(ref _id, value, markDirty: false))
            {
                OnPropertyChanged(nameof(IsNew));
            }
        }
    }

    /// <summary>
    /// Libellé du mode de paiement.
    /// </summary>
    public string Name
    {
        get => _name;
        // Null is normalised to empty, so clearing the cell on an already empty name is not a
        // change and does not mark the row dirty.
        set => Set(ref _name, value ?? string.Empty);
    }

    /// <summary>
    /// Indique si le mode de paiement peut encore être choisi.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set => Set(ref _isActive, value);
    }

    /// <inheritdoc />
    public bool IsDirty
    {
        get => _isDirty;
        // markDirty must stay false here. Otherwise, setting IsDirty to false would call IsDirty =
        // true inside Set, and the flag could never be cleared.
        set => Set(ref _isDirty, value, markDirty: false);
    }

    /// <inheritdoc />
    public bool IsNew => !Id.HasValue;

    /// <summary>
    /// Construit une ligne à partir d'un mode de paiement chargé depuis l'API.
    /// </summary>
    public static PaymentMethodRow From(PaymentMethodDto method) =>
        new()
        {
            _id = method.Id,
            _name = method.Name,
            _isActive = method.IsActive,
        };

    /// <summary>
    /// Returns true only when the value actually changed. Setters use this to notify dependent
    /// properties such as IsNew.
    /// </summary>
    private bool Set<T>(ref T field, T value, bool markDirty = true, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        if (markDirty)
        {
            IsDirty = true;
        }
        return true;
    }

    private void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;
}
