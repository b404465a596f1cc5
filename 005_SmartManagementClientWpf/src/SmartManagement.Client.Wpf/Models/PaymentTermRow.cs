using System.ComponentModel;
using System.Runtime.CompilerServices;

using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Ligne éditable d'un mode de règlement, avec son indicateur de changements non enregistrés.
/// </summary>
public sealed class PaymentTermRow : IEditableRow, INotifyPropertyChanged
{
    private Guid? _id;
    private string _name = string.Empty;
    private int? _days;
    private bool _isDirty;

    /// <summary>
    /// Identifiant de la ligne, nul avant la première sauvegarde.
    /// </summary>
    public Guid? Id
    {
        get => _id;
        set
        {
            // Receiving an identifier after a save is not an edit. IsNew depends on Id, so it is
            // notified only when the identifier really changes.
            if (Set(ref _id, value, markDirty: false))
            {
                OnPropertyChanged(nameof(IsNew));
            }
        }
    }

    /// <summary>
    /// Libellé du mode de règlement.
    /// </summary>
    public string Name
    {
        get => _name;
        // Null is normalised to empty, so clearing an already empty name is not treated as a
        // change.
        set => Set(ref _name, value ?? string.Empty);
    }

    /// <summary>
    /// Délai de paiement en jours, 0 pour un règlement comptant.
    /// </summary>
    public int? Days
    {
        get => _days;
        set
        {
            // DueLabel is derived from Days, so it is re-notified only on a real change. For
            // example, 30 gives "À 30 jours" and null gives an empty label.
            if (Set(ref _days, value))
            {
                OnPropertyChanged(nameof(DueLabel));
            }
        }
    }

    /// <summary>
    /// Libellé affiché dans la grille : le délai, ou la mention de paiement comptant.
    /// </summary>
    public string DueLabel => Days switch
    {
        null => string.Empty,
        0 => "Comptant (à réception)",
        1 => "À 1 jour",
        _ => $"À {Days} jours",
    };

    /// <inheritdoc />
    public bool IsDirty
    {
        get => _isDirty;
        // markDirty must stay false here. Otherwise, setting IsDirty to false would immediately
        // set it back to true through Set.
        set => Set(ref _isDirty, value, markDirty: false);
    }

    /// <inheritdoc />
    public bool IsNew => !Id.HasValue;

    /// <summary>
    /// Construit une ligne à partir d'un mode de règlement chargé depuis l'API.
    /// </summary>
    public static PaymentTermRow From(PaymentTermDto term) =>
        new()
        {
            _id = term.Id,
            _name = term.Name,
            _days = term.Days,
        };

    /// <summary>
    /// Returns true only when the value changed, which lets Days and Id notify their dependent
    /// properties.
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
