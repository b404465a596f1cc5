using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Import;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Grille d'import des articles : chaque ligne lue dans le fichier est affichée avec l'action qui sera menée
/// (créer ou mettre à jour) ou le motif de son rejet, au fur et à mesure du passage du serveur.
/// </summary>
public sealed partial class ProductImportViewModel : INotifyPropertyChanged
{
    private const string Title = "Import des articles";

    private readonly ProductImportFile _file;
    private readonly IProductService _service;
    private readonly INotificationService _notifications;
    private readonly bool _canImport;
    private bool _isBusy;
    private bool _checked;
    private bool _errorsOnly;
    private string _error = string.Empty;
    private DateTime? _stockDate = DateTime.Today;
    private IReadOnlyList<string> _newReferenceData = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Appelé quand l'import a réussi.</summary>
    public event EventHandler? Completed;

    /// <summary>Appelé quand la fenêtre doit être fermée.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>La grille des lignes du fichier, avec leur action ou leur message.</summary>
    public ObservableCollection<ProductImportRow> Rows { get; } = [];

    /// <summary>Le fichier importé.</summary>
    public string FileName { get; }

    /// <summary>La vue filtrable sur la grille.</summary>
    public ICollectionView RowsView { get; }

    /// <summary>La commande de lancement de l'import.</summary>
    public ICommand ImportCommand { get; }

    /// <summary>La commande d'abandon.</summary>
    public ICommand CancelCommand { get; }

    /// <summary>Ne montrer que les lignes en erreur.</summary>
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

    /// <summary>La date d'ancienneté des lignes du fichier portant un stock (Stock_Qty).</summary>
    public DateTime? StockDate
    {
        get => _stockDate;
        set
        {
            if (Set(ref _stockDate, value))
            {
                Notify(nameof(CanImport));
            }
        }
    }

    /// <summary>L'erreur de lecture ou de l'import, affichée sous la grille.</summary>
    public string Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    /// <summary>Aucun import n'est en cours.</summary>
    public bool IsIdle => !_isBusy;

    /// <summary>Le nombre d'articles à créer.</summary>
    public int CreateCount => Rows.Count(row => row.Action == ProductImportAction.Create);

    /// <summary>Le nombre d'articles à mettre à jour.</summary>
    public int UpdateCount => Rows.Count(row => row.IsUpdate);

    /// <summary>Le nombre de lignes en erreur.</summary>
    public int ErrorCount => Rows.Count(row => row.HasError);

    /// <summary>Le nombre de lignes portant un stock initial (Stock_Qty), quel que soit le sens de celui-ci.</summary>
    public int StockCount { get; private set; }

    /// <summary>Le fichier porte des stocks initiaux.</summary>
    public bool HasStock => StockCount > 0;

    /// <summary>L'état de l'import, affiché dans le pied de la fenêtre une fois le fichier vérifié.</summary>
    public string Summary => _checked
        ? $"{Rows.Count} ligne(s) lue(s) · {CreateCount} article(s) à créer · {UpdateCount} à mettre à jour · {ErrorCount} en erreur"
            + (StockCount > 0 ? $" · {StockCount} stock(s) initial(aux)" : string.Empty)
        : "Vérification du fichier…";

    /// <summary>Les tables de valeurs complétées en passant (familles, marques, unités).</summary>
    public string ReferenceDataInfo => _newReferenceData.Count == 0
        ? string.Empty
        : $"Ajouts au paramétrage : {string.Join(", ", _newReferenceData)}.";

    /// <summary>Ce qui se passera, après la vérification comme une fois l'import lancé.</summary>
    public string Hint => !_checked
        ? string.Empty
        : !_canImport
            ? "Vous n'avez pas le droit de créer ou de modifier des articles."
            : CreateCount + UpdateCount == 0
                ? "Aucune ligne valide : corrigez le fichier puis importez-le de nouveau."
                : ErrorCount == 0
                    ? "Les articles existants (même référence, même code ou même code-barres) sont mis à jour ; les autres sont créés avec un nouveau code."
                    : "Les lignes en erreur seront ignorées : corrigez-les dans le fichier puis réimportez-le (les articles déjà importés sont retrouvés par leur référence, leur code-barres ou, à défaut, leur désignation, et ne sont pas dupliqués).";

    public ProductImportViewModel(
        ProductImportFile file,
        string fileName,
        IProductService service,
        INotificationService notifications,
        ClientAccess access)
    {
        _file = file;
        _service = service;
        _notifications = notifications;
        _canImport = access.Can(SecurityModule.Products, AccessRight.Modify);

        FileName = fileName;
        RowsView = CollectionViewSource.GetDefaultView(Rows);
        // With ErrorsOnly off every row passes. The view does not re-run the filter on its own, so
        // ErrorsOnly calls Refresh.
        RowsView.Filter = item => !ErrorsOnly || item is ProductImportRow row && row.HasError;

        ImportCommand = new RelayCommand(async _ => await ImportAsync(), _ => CanImport);
        CancelCommand = new RelayCommand(_ =>
        {
            if (!_isBusy)
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        });

        // The check is started without being awaited: CheckAsync catches every exception itself
        // and reports it through Error, so nothing escapes from the discarded task.
        _ = CheckAsync();
    }

    /// <summary>Les lignes du fichier telles que le serveur les accepte.</summary>
    private List<ProductImportLine> ValidLines() => _file.Lines
        .Where(line => line.IsValid)
        .Select(line => line.Line)
        .ToList();

    /// <summary>Lit les lignes valides sans rien écrire, pour afficher l'action prévue par ligne.</summary>
    private async Task CheckAsync()
    {
        SetBusy(true);
        try
        {
            var lines = ValidLines();
            // With no valid line the server is not called. Fill(null) then turns every row into an
            // error, so CreateCount + UpdateCount is 0 and CanImport stays false.
            var result = lines.Count == 0
                ? null
                : await _service.ImportAsync(new ImportProductsCommand(lines, true));
            Fill(result);
        }
        catch (Exception ex)
        {
            Fill(null);
            Error = ex.GetBaseException().Message;
        }
        finally
        {
            // Set in finally so a failed check still leaves the "checking" state. CanImport, Hint
            // and Summary all depend on this flag.
            _checked = true;
            SetBusy(false);
            NotifySummary();
        }
    }

    /// <summary>Écrit les articles valides et conclut.</summary>
    private async Task ImportAsync()
    {
        // Re-checked here so a call that bypasses the command's CanExecute cannot start an import
        // while busy, before the check, or with nothing to import.
        if (!CanImport)
        {
            return;
        }

        Error = string.Empty;
        SetBusy(true);
        ProductImportResultDto result;
        try
        {
            result = await _service.ImportAsync(new ImportProductsCommand(ValidLines(), false, StockDate));
        }
        catch (Exception ex)
        {
            Error = ex.GetBaseException().Message;
            // Returns before Fill, so the grid keeps the dry-run decisions and the user can retry;
            // finally still clears the busy flag.
            return;
        }
        finally
        {
            SetBusy(false);
        }

        Fill(result);
        NotifySummary();

        // When nothing was applied the window stays open and Completed is not raised, so the list
        // is not reloaded.
        if (!result.Applied)
        {
            Error = "Aucun article n'a été importé : toutes les lignes sont en erreur.";
            return;
        }

        var message = $"{result.Created} article(s) créé(s), {result.Updated} mis à jour";
        if (result.StockEntries > 0)
        {
            message += $", {result.StockEntries} entrée(s) de stock initial";
        }

        if (result.Rejected > 0)
        {
            message += $". {result.Rejected} ligne(s) en erreur ignorée(s)";
        }

        _notifications.Success(message + ".", Title);
        // Completed is raised before CloseRequested, so the list reload starts before the window
        // goes away.
        Completed?.Invoke(this, EventArgs.Empty);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reconstitue la grille : chaque ligne reprend la décision du serveur ; les lignes rejetées à la lecture
    /// du fichier ou non vérifiées par le serveur restent visibles, en erreur.
    /// </summary>
    private void Fill(ProductImportResultDto? result)
    {
        // Keeps only the first decision per RowNumber; ToDictionary would throw if the server
        // returned the same row twice.
        var decisions = (result?.Lines ?? []).GroupBy(line => line.RowNumber)
            .ToDictionary(group => group.Key, group => group.First());

        Rows.Clear();
        foreach (var fileLine in _file.Lines)
        {
            var line = fileLine.Line;
            // Rows follow the file's order, not the server's. A valid line that the server sent no
            // decision for is shown as an error rather than dropped.
            if (!fileLine.IsValid || !decisions.TryGetValue(line.RowNumber, out var decision))
            {
                var messages = fileLine.IsValid ? ["Ligne non vérifiée."] : fileLine.Errors;
                Rows.Add(new ProductImportRow(line, ProductImportAction.Error, null, line.Designation, string.Join(" ", messages)));
                continue;
            }

            Rows.Add(new ProductImportRow(line, decision.Action, decision.ProductCode, decision.Designation ?? line.Designation, string.Join(" ", decision.Messages)));
        }

        // StockCount is the server's count of stock entries, so it is 0 whenever no result came
        // back.
        StockCount = result?.StockEntries ?? 0;
        _newReferenceData = result?.CreatedReferenceData ?? [];
    }

    /// <summary>
    /// The counts are computed from Rows on every read, and changes to Rows raise none of these
    /// names. Call this after every Fill.
    /// </summary>
    private void NotifySummary()
    {
        RowsView.Refresh();
        Notify(nameof(CreateCount));
        Notify(nameof(UpdateCount));
        Notify(nameof(ErrorCount));
        Notify(nameof(StockCount));
        Notify(nameof(HasStock));
        Notify(nameof(Summary));
        Notify(nameof(ReferenceDataInfo));
        Notify(nameof(Hint));
        Notify(nameof(CanImport));
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        Notify(nameof(IsIdle));
        Notify(nameof(CanImport));
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns false when the value is unchanged. Callers then skip their Refresh or extra
        // notifications.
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
