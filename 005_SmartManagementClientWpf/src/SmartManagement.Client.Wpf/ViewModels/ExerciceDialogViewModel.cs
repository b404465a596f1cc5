using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Le dialogue qui ouvre l'exercice et prépare la clôture : libellé, dates, et le report
/// des pièces en cours vers le nouvel exercice.
/// </summary>
public sealed class ExerciceDialogViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// In Create mode this is the currently open exercice, which is null when none is open. In
    /// Close mode it is the exercice being closed and is never null.
    /// </summary>
    private readonly ExerciceDto? _closing;

    private string _label = string.Empty;
    private DateTime? _startDate;
    private DateTime? _endDate;
    private bool _carryOver;

    private ExerciceDialogViewModel(
        ExerciceDialogMode mode, ExerciceDto? closing, ExerciceDto? source, int pendingCount)
    {
        Mode = mode;
        _closing = closing;
        PendingCount = pendingCount;
        Source = source;
        // Carry-over starts ticked whenever there are pending documents; with none it stays false.
        _carryOver = pendingCount > 0;
    }

    public static ExerciceDialogViewModel ForCreate(
        ExerciceDto? open, ExerciceDto? source, int pendingCount, DateTime suggestedStart)
    {
        // Drops the time of day so that dates typed later compare on days only.
        var start = suggestedStart.Date;
        // A one-year span ending the day before the anniversary: a start on 1 January ends on 31
        // December of the same year.
        var end = start.AddYears(1).AddDays(-1);
        return new ExerciceDialogViewModel(ExerciceDialogMode.Create, open, source, pendingCount)
        {
            _startDate = start,
            _endDate = end,
            _label = Exercice.DefaultLabel(start, end),
        };
    }

    public static ExerciceDialogViewModel ForClose(ExerciceDto exercice, int pendingCount)
    {
        // The receiving exercice starts the day after the closed one ends, so the two periods
        // neither overlap nor leave a gap.
        var start = exercice.EndDate.Date.AddDays(1);
        var end = start.AddYears(1).AddDays(-1);
        return new ExerciceDialogViewModel(ExerciceDialogMode.Close, exercice, exercice, pendingCount)
        {
            _startDate = start,
            _endDate = end,
            _label = Exercice.DefaultLabel(start, end),
        };
    }

    public ExerciceDialogMode Mode { get; }

    /// <summary>Titre de la fenêtre.</summary>
    public string Title => Mode == ExerciceDialogMode.Create
        ? "Nouvel exercice" : "Clôturer « " + _closing!.Label + " »";

    /// <summary>Libellé du bouton de confirmation.</summary>
    public string ConfirmText => Mode == ExerciceDialogMode.Create ? "Ouvrir l'exercice" : "Clôturer";

    /// <summary>La phrase qui introduit le dialogue et dit ce qui va se passer.</summary>
    public string Intro => Mode == ExerciceDialogMode.Create
        ? (_closing is not null
            ? $"Un seul exercice est ouvert à la fois : « {_closing.Label} » ({_closing.StartDate:d} – {_closing.EndDate:d}) sera clôturé. Ses pièces restent consultables."
            : "Le nouvel exercice sera l'exercice ouvert : les nouvelles pièces y sont rattachées.")
        : "Un exercice clôturé n'accepte plus de nouvelles pièces ; ses pièces restent consultables.";

    /// <summary>L'exercice qui se clôture ou l'exercice d'où viennent les pièces (création).</summary>
    public ExerciceDto? Source { get; }

    public int PendingCount { get; }

    /// <summary>
    /// Le report n'est offert que s'il y a des pièces en cours — sinon il ne crée rien et
    /// ne mérite pas de case.
    /// </summary>
    public bool CanCarryOver => PendingCount > 0;

    public string CarryOverText
        => $"Reporter {(PendingCount == 1 ? "la pièce en cours" : $"les {PendingCount} pièces en cours")}"
            + $" de « {Source?.Label} » vers le nouvel exercice";

    /// <summary>Ce que le report fait exactement.</summary>
    public string CarryOverHint
        => "Brouillons, pièces validées, devis acceptés et factures partiellement réglées. "
            + "Numéros, statuts et montants sont conservés ; les brouillons antérieurs "
            + "sont redatés au début du nouvel exercice.";

    public bool CarryOver
    {
        get => _carryOver;
        set
        {
            // Carry-over can never become true without pending documents. ShowNewExercice is
            // re-notified only on an actual change.
            if (!Set(ref _carryOver, value && CanCarryOver))
            {
                return;
            }
            OnPropertyChanged(nameof(ShowNewExercice));
        }
    }

    /// <summary>
    /// Le panneau du nouvel exercice : toujours affiché à l'ouverture, à la clôture
    /// seulement quand les pièces en cours sont reportées.
    /// </summary>
    public bool ShowNewExercice => Mode == ExerciceDialogMode.Create || CarryOver;

    /// <summary>
    /// In Close mode the start is fixed by ForClose and is not sent in the close command.
    /// </summary>
    public bool IsStartEditable => Mode == ExerciceDialogMode.Create;

    public string NewExerciceHeader
        => Mode == ExerciceDialogMode.Create ? "Exercice à ouvrir" : "Exercice qui recevra les pièces";

    public string Label
    {
        get => _label;
        set => Set(ref _label, value ?? string.Empty);
    }

    public DateTime? StartDate
    {
        get => _startDate;
        set => Set(ref _startDate, value);
    }

    public DateTime? EndDate
    {
        get => _endDate;
        set => Set(ref _endDate, value);
    }

    /// <returns>Le message d'erreur à afficher, ou null si la saisie est valable.</returns>
    public string? Validate()
    {
        // Closing without carry-over creates no exercice, so there is nothing to check.
        if (!ShowNewExercice)
        {
            return null;
        }
        // Only the length of the trimmed text is checked; a blank label passes.
        if (Label.Trim().Length > Exercice.MaxLabelLength)
        {
            return $"Le libellé ne peut pas dépasser {Exercice.MaxLabelLength} caractères.";
        }
        if (StartDate is null || EndDate is null)
        {
            return "Saisissez la date de début et la date de fin de l'exercice.";
        }
        // An end date equal to the start date is rejected.
        return EndDate <= StartDate ? "La date de fin doit être postérieure à la date de début." : null;
    }

    /// <summary>
    /// Expects Validate to have returned null, so both dates are set. The fourth argument asks for
    /// the open exercice to be closed.
    /// </summary>
    public CreateExerciceCommand ToCreateCommand()
        => new(Label, StartDate!.Value, EndDate!.Value, _closing is not null, CarryOver);

    /// <summary>
    /// Close mode only. Label and end date are sent only when documents are carried over.
    /// </summary>
    public CloseExerciceCommand ToCloseCommand() => new(
        _closing!.Id,
        CarryOver,
        CarryOver ? Label : null,
        CarryOver ? EndDate : null);

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returning false lets callers skip the notifications that depend on this value.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
