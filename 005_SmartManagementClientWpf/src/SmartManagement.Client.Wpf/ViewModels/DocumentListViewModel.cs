using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Services.Spreadsheets;
using SmartManagement.Domain.Enums;
using Mitenia.Sdk.Wpf.Utils;
using ICommand = System.Windows.Input.ICommand;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Pilote une liste de pièces commerciales ― côté client ou côté fournisseur : recherche, filtres, pagination,
/// création et édition des pièces — devis, bons de commande, bons de livraison, factures et avoirs. C'est lui
/// qui décide comment une action se déroule (ici l'impression ou l'ouverture d'une pièce) : la fenêtre ne fait
/// que les enchaîner. Aucun accès direct à l'API : les données passent par <see cref="IBrowseService" />.
/// </summary>
public sealed class DocumentListViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Filtre « tous les exercices ».
    /// </summary>
    private static readonly OptionItem<Guid?> AllExercices = new(null, "Tous les exercices");

    private readonly IBrowseService _browseService;

    private readonly IExerciceService _exerciceService;

    private readonly INotificationService _notifications;

    private readonly IPrintCoordinator _print;

    private readonly IPaymentDialogCoordinator _paymentDialog;
    private readonly IDocumentService _documentService;

    private readonly ClientAccess _access;

    /// <summary>
    /// Ouvre la fiche d'une pièce de la famille de la liste ; <c>id</c> vaut <c>null</c> pour une nouvelle pièce
    /// du type demandé.
    /// </summary>
    private readonly Action<DocumentType, Guid?, Action> _openCard;

    /// <summary>
    /// Pièces de la page affichée.
    /// </summary>
    private readonly ObservableCollection<DocumentListItem> _items = [];

    private OptionItem<Guid?> _exerciceFilter = AllExercices;

    private OptionItem<DocumentType?> _typeFilter = null!;

    private OptionItem<DocumentStatus?> _statusFilter = null!;

    /// <summary>
    /// L'exercice affiché suit l'exercice en cours de droit, sauf si l'utilisateur en a chosi un explicitement.
    /// </summary>
    private bool _exerciceFilterChosen;

    private DocumentListItem? _selectedItem;

    private bool _isLoading;

    /// <summary>
    /// Total signé des pièces filtrées : les avoirs y comptent en négatif.
    /// </summary>
    private decimal _totalAmount;

    private string _searchText = string.Empty;

    public DocumentListViewModel(
        IBrowseService browseService,
        IExerciceService exerciceService,
        INotificationService notifications,
        IPrintCoordinator print,
        ThirdType side,
        Action<DocumentType, Guid?, Action> openCard,
        IPaymentDialogCoordinator paymentDialog,
        ClientAccess access,
        IDocumentService documentService)
    {
        // Only these two sides have documents; any other value fails here, before any command or
        // load exists.
        if (side is not (ThirdType.Customer or ThirdType.Supplier))
            throw new ArgumentOutOfRangeException(nameof(side), side, "Only customers and suppliers have documents.");

        _browseService = browseService;
        _exerciceService = exerciceService;
        _notifications = notifications;
        _print = print;
        _paymentDialog = paymentDialog;
        _openCard = openCard;
        _documentService = documentService;
        _access = access;
        Side = side;

        // NewTypes[0] is the fallback type for creation, so the side must have at least one
        // document type.
        var types = DocumentTypeRules.OfSide(side);
        NewTypes = [.. types.Select(type => new OptionItem<DocumentType>(type, DocumentTexts.TypeLabel(type)))];
        TypeFilters =
        [
            new OptionItem<DocumentType?>(null, "Tous les types"),
            .. types.Select(type => new OptionItem<DocumentType?>(type, DocumentTexts.TypeLabel(type)))
        ];

        // Statuses shared by several types appear once, sorted by enum value.
        StatusFilters =
        [
            new OptionItem<DocumentStatus?>(null, "Tous les statuts"),
            .. types.SelectMany(DocumentTypeRules.Statuses).Distinct().OrderBy(status => status)
                .Select(status => new OptionItem<DocumentStatus?>(status, DocumentTexts.StatusFilterLabel(status)))
        ];

        // Both filters start on their "all" entry, replacing the null! placeholders.
        _typeFilter = TypeFilters[0];
        _statusFilter = StatusFilters[0];

        // Sorting here only orders the loaded page: date descending, then number descending for
        // the same date.
        Items = CollectionViewSource.GetDefaultView(_items);
        Items.SortDescriptions.Add(new SortDescription(nameof(DocumentListItem.Date), ListSortDirection.Descending));
        Items.SortDescriptions.Add(new SortDescription(nameof(DocumentListItem.Number), ListSortDirection.Descending));

        // Filters are read when each page is fetched, so a Reset after a filter change queries
        // with the new values.
        Pager = new PaginationViewModel<CommercialDocumentSummaryDto>(
            (page, cancellationToken) => _browseService.GetDocumentsAsync(
                new BrowseDocumentsQuery(page, Side, TypeFilter.Value, StatusFilter.Value, ExerciceFilter.Value),
                cancellationToken),
            ApplyPage,
            exception => _notifications.Error(exception.GetBaseException().Message, Title));
        // Every pager change mirrors its loading flag and refreshes the count, total and empty
        // message.
        Pager.PropertyChanged += (_, _) =>
        {
            IsLoading = Pager.IsLoading;
            OnListChanged();
        };

        // A parameter that is not a DocumentType falls back to DefaultNewType.
        NewCommand = new RelayCommand(type =>
                _openCard((type as DocumentType?) ?? DefaultNewType, null, OnCardSaved),
            _ => access.Can(SecurityModule.Documents, AccessRight.Modify));

        OpenCommand = new RelayCommand(item => Open(item as DocumentListItem ?? SelectedItem),
            item => item is DocumentListItem || SelectedItem is not null);

        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);

        PrintCommand = new RelayCommand(async _ => await PreviewAsync(), _ => !IsLoading);

        RegisterPaymentCommand = new RelayCommand(
            async item => await RegisterPaymentAsync(item as DocumentListItem ?? SelectedItem),
            _ => !IsLoading && access.Can(SecurityModule.Payments, AccessRight.Validate));

        GroupInvoiceCommand = new RelayCommand(
            async _ => await GroupInvoiceAsync(),
            _ => CanGroupInvoice);

        // Not awaited; LoadAsync catches its own errors and reports them as notifications.
        _ = LoadAsync();
    }

    /// <summary>
    /// Lignes cochées dans la grille : pilotent le regroupement.
    /// </summary>
    private IReadOnlyList<DocumentListItem> _selectedItems = [];

    /// <summary>
    /// Un regroupement est en cours.
    /// </summary>
    private bool _isGrouping;
    public ThirdType Side { get; }

    public bool IsCustomer => Side == ThirdType.Customer;

    public string Caption => IsCustomer ? "Ventes" : "Achats";

    public string Title => IsCustomer ? "Pièces clients" : "Pièces fournisseurs";

    public string ThirdHeader => IsCustomer ? "Client" : "Fournisseur";

    public string SearchPlaceholder => IsCustomer
        ? "Rechercher : numéro, client, référence, pièce d'origine…"
        : "Rechercher : numéro, fournisseur, référence, pièce d'origine…";

    public string CountLabel
    {
        get
        {
            var count = Pager.TotalCount;
            // Singular for 0 and 1: "0 pièce", "1 pièce", "2 pièces".
            return count > 1 ? $"{count} pièces" : $"{count} pièce";
        }
    }

    /// <summary>
    /// Total signé de toutes les pièces affichées (toutes pages) par la recherche et les filtres : négatif pour
    /// les factures inversées par un avoir.
    /// </summary>
    public string TotalLabel => TypeFilter.Value is null
        ? $"Total facturé TTC (factures − avoirs) : {_totalAmount:N2}"
        : $"Total TTC filtré : {_totalAmount:N2}";

    /// <summary>
    /// Texte affiché à la place de la grille quand elle est vide : rien pendant un chargement.
    /// </summary>
    public string? EmptyMessage
    {
        get
        {
            // Items in the page but none in the view gives the no-match text; an empty page gives
            // the create-first text.
            if (IsLoading || !Items.IsEmpty) return null;
            return _items.Count > 0
                ? "Aucune pièce ne correspond à la recherche."
                : "Aucune pièce pour le moment. Cliquez sur « Nouvelle pièce » pour créer la première.";
        }
    }

    /// <summary>
    /// Pièces filtrées et triées à afficher.
    /// </summary>
    public System.ComponentModel.ICollectionView Items { get; }

    public PaginationViewModel<CommercialDocumentSummaryDto> Pager { get; }

    /// <summary>
    /// Types qu'on peut créer depuis cette fenêtre : ceux du côté de la liste.
    /// </summary>
    public IReadOnlyList<OptionItem<DocumentType>> NewTypes { get; }

    public IReadOnlyList<OptionItem<DocumentType?>> TypeFilters { get; }

    public IReadOnlyList<OptionItem<DocumentStatus?>> StatusFilters { get; }

    /// <summary>
    /// Exercices proposés par le filtre.
    /// </summary>
    public ObservableCollection<OptionItem<Guid?>> ExerciceFilters { get; } = [AllExercices];

    public OptionItem<Guid?> ExerciceFilter
    {
        get => _exerciceFilter;
        set
        {
            // A null from the binding is ignored and never counts as a user choice. Only this
            // setter sets the flag; RefreshExerciceFilters writes the field directly.
            if (value is null || !Set(ref _exerciceFilter, value)) return;
            _exerciceFilterChosen = true;
            Pager.Reset();
        }
    }

    public OptionItem<DocumentType?> TypeFilter
    {
        get => _typeFilter;
        // Null falls back to "all types", so the filter never holds null.
        set { if (Set(ref _typeFilter, value ?? TypeFilters[0])) Pager.Reset(); }
    }

    public OptionItem<DocumentStatus?> StatusFilter
    {
        get => _statusFilter;
        set { if (Set(ref _statusFilter, value ?? StatusFilters[0])) Pager.Reset(); }
    }

    public DocumentListItem? SelectedItem
    {
        get => _selectedItem;
        set => Set(ref _selectedItem, value);
    }

    public string SearchText
    {
        get => _searchText;
        // Search goes through Pager.Search rather than Reset.
        set { if (Set(ref _searchText, value)) Pager.Search(value); }
    }

    /// <summary>
    /// Chargement en cours ; <see cref="EmptyMessage" /> suit ce drapeau.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set { if (Set(ref _isLoading, value)) OnPropertyChanged(nameof(EmptyMessage)); }
    }

    /// <summary>
    /// Type proposé à la création : celui du filtre en cours, sinon le premier type de la liste.
    /// </summary>
    private DocumentType DefaultNewType => TypeFilter.Value ?? NewTypes[0].Value;

    public ICommand NewCommand { get; }

    public ICommand OpenCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand ClearSearchCommand { get; }

    public ICommand PrintCommand { get; }

    public ICommand RegisterPaymentCommand { get; }
    public ICommand GroupInvoiceCommand { get; }

    /// <summary>
    /// Compteur de la sélection cochée dans la grille ; la sélection elle-même passe par
    /// <see cref="SetSelection" />.
    /// </summary>
    public string SelectionLabel => _selectedItems.Count == 1
        ? "1 pièce sélectionnée"
        : $"{_selectedItems.Count} pièces sélectionnées";

    /// <summary>
    /// On ne regroupe que des pièces d'<b>un même tiers</b>, de <b>même type</b> (commandes ou bons de livraison,
    /// côté client comme côté fournisseur), encore <b>transférables</b> en facture ; il en faut au moins 2.
    /// </summary>
    private bool CanGroupInvoice => IsLoading is false && _isGrouping is false
        && _selectedItems.Count >= 2
        && _access.Can(SecurityModule.Documents, AccessRight.Validate)
        && _selectedItems[0] is var first
        && _selectedItems[0].Type is DocumentType.CustomerOrder or DocumentType.GoodDelivery
            or DocumentType.SupplierOrder or DocumentType.GoodReceipt
        && _selectedItems.All(item => item.Type == first.Type
            && item.Document.ThirdId == first.Document.ThirdId
            && DocumentTypeRules.CanTransfer(item.Type, item.Status, IsCustomer ? DocumentType.CustomerInvoice : DocumentType.SupplierInvoice));

    public void SetSelection(IReadOnlyList<DocumentListItem> items)
    {
        // Grouping copies this list with ToArray before its awaits, so later selection changes do
        // not alter a running grouping.
        _selectedItems = items;
        OnPropertyChanged(nameof(SelectionLabel));
        // Asks WPF to re-query CanExecute, since CanGroupInvoice depends on the selection.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Regroupe les pièces cochées en UNE facture (brouillon), que l'on ouvre aussitôt.
    /// </summary>
    private async Task GroupInvoiceAsync()
    {
        // Rechecked because the command can run without CanExecute being consulted first.
        if (CanGroupInvoice is false) return;
        var chosen = _selectedItems.ToArray();

        if (MessageBox.Show(
                $"Regrouper les {chosen.Length} pièces sélectionnées de « {chosen[0].ThirdName} » en une seule facture brouillon ?",
                "Regrouper en facture", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Disables grouping during the call; the finally block clears it even when the call fails.
        _isGrouping = true;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        try
        {
            var invoice = await _documentService.GroupIntoInvoiceAsync(chosen.Select(item => item.Id).ToArray());
            // A failure in the reload or the card opening lands in the catch, so no success
            // message is shown.
            await LoadAsync();
            _openCard(invoice.Type, invoice.Id, OnCardSaved);
            _notifications.Success($"La facture brouillon {invoice.Number} a été créée.", "Regroupement");
        }
        catch (Exception exception)
        {
            _notifications.Error(exception.GetBaseException().Message, "Regroupement en facture");
        }
        finally
        {
            _isGrouping = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Ouvre la saisie d'un règlement pour le tiers de la pièce, sur la facture elle-même quand c'en est une ;
    /// la liste se recharge si un règlement est enregistré.
    /// </summary>
    private async Task RegisterPaymentAsync(DocumentListItem? item)
    {
        try
        {
            // Only an invoice is passed as the target; other types open the dialog for the third
            // alone, and a null item passes no third.
            if (await _paymentDialog.ShowAsync(Side, item?.Document.ThirdId,
                    item is not null && DocumentTypeRules.IsInvoice(item.Type) ? item.Id : null))
                await LoadAsync();
        }
        catch (Exception exception)
        {
            _notifications.Error(exception.GetBaseException().Message, "Règlement");
        }
    }

    /// <summary>
    /// Aperçu de l'état des pièces filtrées, toutes pages confondues ; ignoré si une préparation est déjà en cours.
    /// </summary>
    private async Task PreviewAsync()
    {
        // Same guard as the card preview: a second request during a preparation is dropped.
        if (_print.Busy.IsBusy) return;
        using var busy = _print.Busy.Begin("Préparation de l'état…");
        await _print.PreviewAsync(Title, await ReportDataAsync(), "EtatPieces");
    }

    /// <summary>
    /// Proposition du nom de fichier du classeur (Excel).
    /// </summary>
    public string ExportFileName => ListExcelExport.FileName(Title);

    /// <summary>
    /// Toutes les pièces filtrées, sans pagination, dans le classeur au chemin choisi. Même source que l'aperçu
    /// (l'état des pièces) : les deux sorties montrent toujours les mêmes lignes.
    /// </summary>
    public async Task ExportExcelAsync(string path)
    {
        using var busy = _print.Busy.Begin("Export vers Excel en cours…");
        await WriteExcelAsync(path);
    }

    private async Task WriteExcelAsync(string path)
    {
        await ListExcelExport.WriteAsync(path, Title, await ReportDataAsync(),
            [
                ("Numero", new ExcelColumn("Numéro", ExcelFormat.Text, 16)),
                ("Date", new ExcelColumn("Date", ExcelFormat.Date, 12)),
                ("Type", new ExcelColumn("Type", ExcelFormat.Text, 22)),
                ("Tiers", new ExcelColumn(ThirdHeader, ExcelFormat.Text, 34)),
                ("Reference", new ExcelColumn("Référence", ExcelFormat.Text, 18)),
                ("Statut", new ExcelColumn("Statut", ExcelFormat.Text, 16)),
                ("TotalHt", new ExcelColumn("Total HT", ExcelFormat.Amount, 14)),
                ("Tva", new ExcelColumn("TVA", ExcelFormat.Amount, 13)),
                ("TotalTtc", new ExcelColumn("Total TTC", ExcelFormat.Amount, 14)),
                ("NetAPayer", new ExcelColumn("Net à payer", ExcelFormat.Amount, 14))
            ],
            _notifications);
    }

    /// <summary>
    /// Charge pour l'état des pièces : les filtres en cours, le total affiché et les lignes, dans l'ordre de la
    /// grille.
    /// </summary>
    private async Task<Dictionary<string, object?>> ReportDataAsync()
    {
        // Filters are captured once, so every page of the read uses the same values even if the
        // user changes a filter meanwhile.
        var type = TypeFilter.Value;
        var status = StatusFilter.Value;
        var exercice = ExerciceFilter.Value;
        var items = (await Pager.ReadAllAsync((page, cancellationToken) =>
                _browseService.GetDocumentsAsync(
                    new BrowseDocumentsQuery(page, Side, type, status, exercice),
                    cancellationToken)))
            .Select(document => new DocumentListItem(document))
            .ToList();
        // Pièces annulées exclues des totaux.
        var summed = items.Where(item => item.Status is not DocumentStatus.Cancelled).ToList();

        // Unset filters are null and dropped at the join: type plus search gives "Factures –
        // Recherche « x »".
        string?[] filters =
        [
            TypeFilter.Value is null ? null : TypeFilter.Label,
            StatusFilter.Value is null ? null : StatusFilter.Label,
            ExerciceFilter.Value is null ? null : "Exercice " + ExerciceFilter.Label,
            string.IsNullOrWhiteSpace(SearchText) ? null : $"Recherche « {SearchText.Trim()} »"
        ];

        // Totals skip cancelled pieces and count credit notes negatively: an invoice of 100 and a
        // credit note of 30 give 70. Nombre comes from the pager's count, not from these lines.
        return new Dictionary<string, object?>
        {
            ["Etat"] = new Dictionary<string, object?>
            {
                ["Titre"] = Title,
                ["Filtres"] = string.Join(" – ", filters.Where(filter => filter is not null)),
                ["Nombre"] = CountLabel,
                ["LibelleTiers"] = ThirdHeader
            },
            ["Lignes"] = items.Select(item => new Dictionary<string, object?>
            {
                ["Numero"] = item.Number,
                ["Date"] = item.Date,
                ["Type"] = item.TypeLabel,
                ["Tiers"] = item.ThirdName,
                ["Reference"] = item.Reference,
                ["Statut"] = item.StatusLabel,
                ["TotalHt"] = item.WithoutTaxAmount,
                ["Tva"] = item.VatAmount,
                ["TotalTtc"] = item.TotalAmount,
                ["NetAPayer"] = item.NetToPay
            }).ToList(),
            ["Totaux"] = new Dictionary<string, object?>
            {
                ["TotalHt"] = summed.Sum(i => DocumentTypeRules.IsCreditNote(i.Type) ? -i.WithoutTaxAmount : i.WithoutTaxAmount),
                ["Tva"] = summed.Sum(i => DocumentTypeRules.IsCreditNote(i.Type) ? -i.VatAmount : i.VatAmount),
                ["TotalTtc"] = summed.Sum(i => i.SignedTotalAmount)
            }
        };
    }

    /// <summary>
    /// Ouvre la <b>fiche</b> de la pièce du bouton <i>Ouvrir</i> ou de la ligne double-cliquée, prête à modifier.
    /// </summary>
    private void Open(DocumentListItem? item)
    {
        // A null item, with nothing selected, does nothing.
        if (item is not null)
            _openCard(item.Type, item.Id, OnCardSaved);
    }

    /// <summary>
    /// La fenêtre de fiche se ferme sur « rafraîchir » : la liste reprend les nouveaux chiffres et statuts
    /// (totaux recalculés après une ligne allégée, pièce validée ou émargée…).
    /// </summary>
    private async void OnCardSaved()
    {
        // async void because it is a plain callback; LoadAsync catches every exception, so none
        // escape here.
        await LoadAsync();
    }

    /// <summary>
    /// Charge les exercices proposés puis la première page ; afficher l'exercice en cours plutôt que tout à
    /// la fois empêche de charger des années de pièces qui achèvent d'alourdir la recherche.
    /// </summary>
    private async Task LoadAsync()
    {
        // A reload requested while one is running is dropped, not queued.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            var exercices = await _exerciceService.GetExercicesAsync();
            RefreshExerciceFilters(exercices);
            await Pager.RefreshAsync();
        }
        catch (Exception exception)
        {
            _notifications.Error($"La liste n'a pas pu être chargée : {exception.GetBaseException().Message}", Title);
        }
        finally
        {
            // Runs on failure too, so the grid never stays in the loading state.
            IsLoading = false;
            OnListChanged();
        }
    }

    /// <summary>
    /// Reconstruit les proposions d'exercice sans perdre le choix en cours, et choisit « l'exercice en cours »
    /// tant qu'on ne sait pas encore ce que l'utilisateur a choisi.
    /// </summary>
    private void RefreshExerciceFilters(IReadOnlyList<ExerciceDto> exercices)
    {
        // Read before Clear, since the chosen option object is rebuilt below.
        var previous = ExerciceFilter.Value;
        ExerciceFilters.Clear();
        ExerciceFilters.Add(AllExercices);
        foreach (var exercice in exercices)
            ExerciceFilters.Add(new OptionItem<Guid?>(exercice.Id, exercice.IsOpen ? $"{exercice.Label} (ouvert)" : exercice.Label));

        // Until the user picks one, the first open exercise is shown; with no open exercise, all
        // exercises.
        var wanted = _exerciceFilterChosen ? previous : exercices.FirstOrDefault(e => e.IsOpen)?.Id;
        // The field is set directly so this automatic choice neither marks a user choice nor
        // resets the pager; LoadAsync refreshes right after.
        _exerciceFilter = ExerciceFilters.FirstOrDefault(o => o.Value == wanted) ?? AllExercices;
        OnPropertyChanged(nameof(ExerciceFilter));
    }

    /// <summary>
    /// Renouvelle la grille, solde total filtré compris, puis replace la ligne retenue lorsqu'elle est encore
    /// visible.
    /// </summary>
    private void ApplyPage(PagedResult<CommercialDocumentSummaryDto> page)
    {
        // The selection is restored by Id; if the piece is no longer on the page it becomes null.
        var selectedId = SelectedItem?.Id;

        // The server's total covers every filtered page, not just the items shown.
        _totalAmount = page.TotalAmount;
        _items.Clear();
        foreach (var document in page.Items)
            _items.Add(new DocumentListItem(document));

        SelectedItem = _items.FirstOrDefault(item => item.Id == selectedId);
        OnListChanged();
    }

    private void OnListChanged()
    {
        OnPropertyChanged(nameof(CountLabel));
        OnPropertyChanged(nameof(TotalLabel));
        OnPropertyChanged(nameof(EmptyMessage));
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false on an equal value, so callers skip their side effects such as a pager
        // reset.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;
}
