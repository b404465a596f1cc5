using System.ComponentModel;
using System.Runtime.CompilerServices;

using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.ViewModels.Parameters;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Ligne éditable d'une numérotation, avec son aperçu du prochain numéro.
/// </summary>
public sealed class NumberingRow : IEditableRow, INotifyPropertyChanged
{
    private string _prefix = string.Empty;
    /// <summary>
    /// The counter has no setter and changes only through From or Apply. With D6, a value of 42
    /// previews as "-000042". Values above 999999 simply get more digits.
    /// </summary>
    private int _nextSequence;
    private bool _isDirty;

    /// <summary>
    /// Type de numérotation couvert par la ligne.
    /// </summary>
    public NumberingType Type { get; private init; }

    /// <summary>
    /// Libellé affiché dans la grille.
    /// </summary>
    public string Label { get; private init; } = string.Empty;

    /// <summary>
    /// Préfixe de la numérotation.
    /// </summary>
    public string Prefix
    {
        get => _prefix;
        set
        {
            // A null prefix is stored as empty, so the comparison below and the preview never see
            // null.
            if (value == null)
            {
                value = string.Empty;
            }
            if (_prefix == value)
            {
                return;
            }
            _prefix = value;
            OnPropertyChanged();
            // NextNumber is derived from the prefix, so its binding has to be told as well.
            // Without this line the preview keeps showing the old prefix.
            OnPropertyChanged(nameof(NextNumber));
            // The row is marked dirty only after a real change. Assigning the same text returns
            // early above and leaves IsDirty untouched.
            IsDirty = true;
        }
    }

    /// <summary>
    /// Valeur du prochain compteur, telle que persistée.
    /// </summary>
    public int NextSequence => _nextSequence;

    /// <summary>
    /// Aperçu du prochain numéro : le préfixe développé suivi du compteur
    /// sur six chiffres.
    /// </summary>
    public string NextNumber =>
        $"{NumberingPolicy.ExpandPrefix(_prefix, null)}-{_nextSequence:D6}";

    /// <inheritdoc />
    public bool IsDirty
    {
        get => _isDirty;
        set
        {
            if (_isDirty == value)
            {
                return;
            }
            _isDirty = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Une numérotation existe toujours : on la modifie, on ne la crée pas.
    /// </summary>
    public bool IsNew => false;

    /// <summary>
    /// Pas d'identifiant : la clé est le type de numérotation.
    /// </summary>
    public Guid? Id => null;

    /// <summary>
    /// Construit une ligne à partir du paramètre de numérotation chargé.
    /// </summary>
    public static NumberingRow From(NumberingSettingDto setting, string label) =>
        new()
        {
            Type = setting.Type,
            Label = label,
            _prefix = setting.Prefix,
            _nextSequence = setting.NextSequence,
        };

    /// <summary>
    /// Intègre les valeurs d'un paramètre de numérotation mis à jour.
    /// </summary>
    public void Apply(NumberingSettingDto setting)
    {
        // Fields are written directly instead of through the setters, so a refresh from a loaded
        // setting never marks the row dirty. It does not clear IsDirty either.
        _prefix = setting.Prefix;
        _nextSequence = setting.NextSequence;
        OnPropertyChanged(nameof(Prefix));
        OnPropertyChanged(nameof(NextSequence));
        OnPropertyChanged(nameof(NextNumber));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;
}
