/*
 * A window's view model for importing a parsed file of customers or suppliers. On construction it
 * starts a dry-run call to the third service with the file's valid lines, then rebuilds Rows from
 * the service's per-row verdicts and the local parse errors, so the counts, summary and hint show
 * what an import would do. The import command repeats the call with DryRun false, refills the rows
 * from the real result, shows a success notification and raises Completed then CloseRequested. The
 * busy flag, the checked flag and the access right together gate CanImport.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using SmartManagement.Domain.Enums;
using System.Windows.Input;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services.Import;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using Mitenia.Sdk.Wpf.Utils;
using SmartManagement.Application.Commands;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Import d'un fichier de clients ou de fournisseurs : vérification
/// complète avant écriture, lignes en erreur ignorées.
/// </summary>
public sealed class ThirdImportViewModel : INotifyPropertyChanged
{
    private readonly ThirdImportFile _file;
    private readonly IThirdService _service;
    private readonly INotificationService _notifications;
    private readonly bool _canImport;

    private bool _isBusy;
    private bool _checked;
    private bool _errorsOnly;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Déclenché lorsque l'import a abouti.</summary>
    public event EventHandler? Completed;

    /// <summary>Demande de fermeture de la fenêtre.</summary>
    public event EventHandler? CloseRequested;

    private string _error = string.Empty;

    public ThirdImportViewModel(
        ThirdImportFile file,
        string fileName,
        ThirdType type,
        IThirdService service,
        INotificationService notifications,
        ClientAccess access)
    {
        _file = file;
        _service = service;
        _notifications = notifications;
        // The access right is read once here and never re-evaluated while the window is open.
        _canImport = access.Can(SecurityModule.Thirds, AccessRight.Modify);

        Type = type;
        FileName = fileName;
        Title = type == ThirdType.Customer ? "Import des clients" : "Import des fournisseurs";

        RowsView = CollectionViewSource.GetDefaultView(Rows);
        // When ErrorsOnly is false every row passes. The view does not re-run the filter by
        // itself, so the ErrorsOnly setter and NotifySummary call Refresh.
        RowsView.Filter = item => !ErrorsOnly || item is ThirdImportRow row && row.HasError;

        // ImportAsync tests CanImport again, so an execution that gets past this predicate still
        // does nothing.
        ImportCommand = new RelayCommand(async _ => await ImportAsync(), _ => CanImport);
        CancelCommand = new RelayCommand(_ =>
        {
            // Closing is ignored while a check or an import is running.
            if (!_isBusy)
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        });

        // Started without awaiting, but CheckAsync catches its own exceptions. Until it ends,
        // _checked is false, so Summary shows the checking text and CanImport is false.
        _ = CheckAsync();
    }

    public ThirdType Type { get; }

    public string Title { get; }

    public string FileName { get; }

    public ObservableCollection<ThirdImportRow> Rows { get; } = [];

    public ICollectionView RowsView { get; }

    /// <summary>Pilote le filtre « Erreurs uniquement ».</summary>
    public bool ErrorsOnly
    {
        get => _errorsOnly;
        set
        {
            if (Set(ref _errorsOnly, value))
            {
                RowsView.Refresh();
            }
        }
    }

    public ICommand ImportCommand { get; }

    public ICommand CancelCommand { get; }

    public string Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public bool IsIdle => !_isBusy;

    /// <summary>
    /// The counts scan Rows on every read and raise no change notification themselves;
    /// NotifySummary announces them after each refill.
    /// </summary>
    public int CreateCount => Rows.Count(row => row.Action == ThirdImportAction.Create);

    public int UpdateCount => Rows.Count(row => row.IsUpdate);

    public int ErrorCount => Rows.Count(row => row.HasError);

    public string Summary => _checked
        ? $"{Rows.Count} ligne(s) lue(s) · {CreateCount} tiers à créer · {UpdateCount} à mettre à jour · {ErrorCount} en erreur"
        : "Vérification du fichier…";

    /// <summary>
    /// The checks run in order: empty before the check, then missing right, then no valid line,
    /// then a warning that error lines will be skipped.
    /// </summary>
    public string Hint => !_checked
        ? string.Empty
        : !_canImport
            ? "Vous n'avez pas le droit de créer ou de modifier des tiers."
            : CreateCount + UpdateCount == 0
                ? "Aucune ligne valide : corrigez le fichier puis importez-le de nouveau."
                : ErrorCount > 0
                    ? "Les lignes en erreur seront ignorées. Les tiers existants sont retrouvés par leur numéro ; les nouveaux reçoivent un code automatique."
                    : "Les tiers existants sont retrouvés par leur numéro ; les nouveaux reçoivent un code automatique.";

    /// <summary>
    /// Example: 10 rows with 3 to create, 2 to update and 5 in error give 3 + 2 = 5 &gt; 0, so the
    /// import is enabled if the window is idle, allowed and checked.
    /// </summary>
    public bool CanImport => IsIdle && _canImport && _checked && CreateCount + UpdateCount > 0;

    /// <summary>
    /// Lines that failed local parsing are never sent to the service.
    /// </summary>
    private List<ThirdImportLine> ValidLines() =>
        _file.Lines.Where(line => line.IsValid).Select(line => line.Line).ToList();

    /// <summary>Vérification sans écriture, juste après l'ouverture du fichier.</summary>
    private async Task CheckAsync()
    {
        SetBusy(true);
        try
        {
            var lines = ValidLines();
            // With no valid line the service is not called, and Fill(null) turns every row into an
            // error.
            ThirdImportResultDto? result = lines.Count == 0
                ? null
                : await _service.ImportAsync(new ImportThirdsCommand(Type, lines, DryRun: true), default);
            Fill(result);
        }
        catch (Exception ex)
        {
            // Every row becomes a local error. Valid lines get the "not verified" message, and the
            // exception text goes to Error.
            Fill(null);
            Error = ex.GetBaseException().Message;
        }
        finally
        {
            // Set in finally so that a failed check still ends the checking state; with zero
            // counts, Hint then asks for a corrected file.
            _checked = true;
            SetBusy(false);
            NotifySummary();
        }
    }

    private async Task ImportAsync()
    {
        if (!CanImport)
        {
            return;
        }

        Error = string.Empty;
        SetBusy(true);
        ThirdImportResultDto result;
        try
        {
            result = await _service.ImportAsync(new ImportThirdsCommand(Type, ValidLines(), DryRun: false), default);
        }
        catch (Exception ex)
        {
            Error = ex.GetBaseException().Message;
            return;
        }
        finally
        {
            // Runs before the catch's early return. After a failure the rows keep their dry-run
            // verdicts and the window stays open.
            SetBusy(false);
        }

        Fill(result);
        NotifySummary();

        // The rows already show the service's verdicts; the window stays open with an error
        // message.
        if (!result.Applied)
        {
            Error = "Aucun tiers n'a été importé : toutes les lignes sont en erreur.";
            return;
        }

        var kind = Type == ThirdType.Customer ? "client(s)" : "fournisseur(s)";
        var summary = $"{result.Created} {kind} créé(s), {result.Updated} mis à jour";
        if (result.Rejected > 0)
        {
            summary += $". {result.Rejected} ligne(s) en erreur ignorée(s)";
        }
        _notifications.Success(summary + ".", Title, null);

        Completed?.Invoke(this, EventArgs.Empty);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Remplit les lignes avec le résultat du service, ou bien en
    /// erreurs purement locales si le résultat est absent.</summary>
    private void Fill(ThirdImportResultDto? result)
    {
        // Verdicts are keyed by row number, and only the first is kept when the service returns
        // several for one row. A null result gives an empty map, so every row falls into the error
        // branch.
        var verdicts = result?.Lines
            .GroupBy(line => line.RowNumber)
            .ToDictionary(group => group.Key, group => group.First())
            ?? [];

        Rows.Clear();
        foreach (var row in _file.Lines)
        {
            // A valid line that the service returned no verdict for is also shown as an error.
            if (!row.IsValid || !verdicts.TryGetValue(row.Line.RowNumber, out var verdict))
            {
                var message = row.IsValid
                    ? "Ligne non vérifiée."
                    : string.Join(" ", row.Errors);
                Rows.Add(new ThirdImportRow(row.Line, ThirdImportAction.Error, null, row.Line.Name, message));
                continue;
            }

            // The name falls back to the file's name when the verdict carries none.
            Rows.Add(new ThirdImportRow(
                row.Line,
                verdict.Action,
                verdict.Code,
                verdict.Name ?? row.Line.Name,
                string.Join(" ", verdict.Messages)));
        }
    }

    private void NotifySummary()
    {
        RowsView.Refresh();
        // The names are plain strings and must match the property names exactly; a renamed
        // property would silently stop refreshing.
        foreach (var name in (string[])["CreateCount", "UpdateCount", "ErrorCount", "Summary", "Hint", "CanImport"])
        {
            Notify(name);
        }
    }

    private void SetBusy(bool busy)
    {
        // Only IsIdle and CanImport are raised here; the counts and texts are announced separately
        // by NotifySummary.
        _isBusy = busy;
        Notify(nameof(IsIdle));
        Notify(nameof(CanImport));
    }

    /// <summary>
    /// Returns whether the value changed, which lets ErrorsOnly refresh the view only on a real
    /// change. CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Notify(name);
        return true;
    }

    private void Notify(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
