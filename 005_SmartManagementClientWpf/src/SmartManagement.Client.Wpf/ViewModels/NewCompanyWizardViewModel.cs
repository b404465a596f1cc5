/*
 * Collects a company and its first exercice over two steps and turns them into one
 * NewCompanyRequest. The step is just an int, 0 for the company and 1 for the exercice. GoNext and
 * GoBack move between steps without checking anything, so Validate must return null before moving
 * on and before ToRequest. The exercice label starts from the dates and keeps following them until
 * the user types a label of their own.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// The two-step wizard opening a new dossier: the company first, then its first exercice. The
/// exercice pre-fills the calendar year and its label, and the whole is turned into a single
/// request at the very end.
/// </summary>
public sealed class NewCompanyWizardViewModel : INotifyPropertyChanged
{
    private const int MaxNameLength = 200;

    /// <summary>
    /// Used only to choose the Intro text.
    /// </summary>
    private readonly bool _isFirstCompany;
    private int _step;
    private string _label;
    /// <summary>
    /// The last label generated from the dates. When _label still equals it, the user has not
    /// edited the label, and date changes may overwrite it.
    /// </summary>
    private string _autoLabel;
    private DateTime? _startDate;
    private DateTime? _endDate;

    public event PropertyChangedEventHandler? PropertyChanged;

    public NewCompanyWizardViewModel(bool isFirstCompany)
    {
        _isFirstCompany = isFirstCompany;
        // The default exercice is the calendar year, 1 January to 31 December: the start is
        // January 1 of the current year, and the end is one year later minus one day.
        _startDate = new DateTime(DateTime.Today.Year, 1, 1);
        _endDate = _startDate.Value.AddYears(1).AddDays(-1);
        _label = _autoLabel = Exercice.DefaultLabel(_startDate.Value, _endDate.Value);
    }

    public string Title => "Nouveau dossier";

    public string Intro => _isFirstCompany
        ? "Aucun dossier n'existe encore : créez le premier pour commencer."
        : "Un seul dossier est ouvert à la fois : le nouveau dossier sera ouvert une fois créé, et les onglets ouverts seront fermés.";

    public string StepText => IsCompanyStep ? "Étape 1 sur 2 · Société" : "Étape 2 sur 2 · Exercice de départ";

    public bool IsCompanyStep => _step == 0;

    public bool IsExerciceStep => _step == 1;

    public string NextText => IsExerciceStep ? "Créer le dossier" : "Suivant";

    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? string.Empty);
    }

    private string _name = string.Empty;

    public string IceNumber
    {
        get => _iceNumber;
        set => Set(ref _iceNumber, value ?? string.Empty);
    }

    private string _iceNumber = string.Empty;

    public string Phone
    {
        get => _phone;
        set => Set(ref _phone, value ?? string.Empty);
    }

    private string _phone = string.Empty;

    public string Email
    {
        get => _email;
        set => Set(ref _email, value ?? string.Empty);
    }

    private string _email = string.Empty;

    public string Label
    {
        get => _label;
        set => Set(ref _label, value ?? string.Empty);
    }

    public DateTime? StartDate
    {
        get => _startDate;
        set
        {
            // The label is recomputed only when the date actually changed, since Set returns false
            // for an equal value.
            if (!Set(ref _startDate, value)) return;
            RefreshAutoLabel();
        }
    }

    public DateTime? EndDate
    {
        get => _endDate;
        set
        {
            if (!Set(ref _endDate, value)) return;
            RefreshAutoLabel();
        }
    }

    public void GoNext()
    {
        // No validation happens here; callers are expected to call Validate first.
        _step = 1;
        NotifyStepChanged();
    }

    public void GoBack()
    {
        _step = 0;
        NotifyStepChanged();
    }

    /// <summary>The message to show when the current step is not valid, else <c>null</c>.</summary>
    public string? Validate()
    {
        if (IsCompanyStep)
        {
            if (string.IsNullOrWhiteSpace(Name)) return "Saisissez la raison sociale du dossier.";
            // The name is trimmed before the length check, so surrounding spaces do not count
            // toward the 200 characters.
            if (Name.Trim().Length > MaxNameLength) return $"La raison sociale ne peut pas dépasser {MaxNameLength} caractères.";
            return null;
        }

        if (Label.Trim().Length > Exercice.MaxLabelLength) return $"Le libellé ne peut pas dépasser {Exercice.MaxLabelLength} caractères.";
        if (StartDate is null || EndDate is null) return "Saisissez la date de début et la date de fin de l'exercice.";
        // The end date must be strictly after the start date, so equal dates are rejected.
        return EndDate <= StartDate ? "La date de fin doit être postérieure à la date de début." : null;
    }

    /// <summary>
    /// Only the name is trimmed; the other fields are sent as typed. Both dates are read with !,
    /// which holds only after Validate has passed on the exercice step.
    /// </summary>
    public NewCompanyRequest ToRequest() => new(
        Name.Trim(), IceNumber, Phone, Email, Label, StartDate!.Value, EndDate!.Value);

    private void RefreshAutoLabel()
    {
        // While a date is missing or the range is invalid, nothing changes, and the last valid
        // auto label stays.
        if (StartDate is not { } start || EndDate is not { } end || end <= start) return;
        // If the user has typed a custom label, only _autoLabel moves on and Label is kept. If
        // Label still matched the old auto text, it is replaced through its setter, so the change
        // is announced.
        var wasAuto = _label == _autoLabel;
        _autoLabel = Exercice.DefaultLabel(start, end);
        if (wasAuto) Label = _autoLabel;
    }

    private void NotifyStepChanged()
    {
        // All four properties are derived from _step, so they must be re-read after each step
        // change.
        OnPropertyChanged(nameof(IsCompanyStep));
        OnPropertyChanged(nameof(IsExerciceStep));
        OnPropertyChanged(nameof(StepText));
        OnPropertyChanged(nameof(NextText));
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // For an equal value, no event is raised and false is returned, which lets the date
        // setters skip the label refresh.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
