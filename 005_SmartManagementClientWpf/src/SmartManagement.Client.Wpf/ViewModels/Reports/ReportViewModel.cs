using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Services.Printing;
using SmartManagement.Client.Wpf.Services.Spreadsheets;
using SmartManagement.Domain.Enums;
using Mitenia.Sdk.Reporting.Templates;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels.Reports;

/// <summary>
/// États de gestion : les colonnes, leurs totaux et le modèle d'impression sont dérivés ensemble d'une
/// même définition, pour qu'un ajout de colonne ne puisse pas désynchroniser l'affichage, le PDF et l'Excel.
/// </summary>
public sealed class ReportViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Must equal the key of the group column built in Build. TemplateColumns uses it to swap in
    /// the group label header.
    /// </summary>
    private const string GroupKey = "Groupe";
    /// <summary>
    /// Must equal the key of the row-count column built in Build. The Excel total for that column
    /// is the queried row count.
    /// </summary>
    private const string CountKey = "Nombre";
    private static readonly OptionItem<Guid?> AllCommercials = new(null, "Tous les commerciaux");
    /// <summary>
    /// Hidden columns exist only in the detail table. CanOpen checks for them, so grouped rows are
    /// never openable.
    /// </summary>
    private const string DocumentIdKey = "_DocumentId";
    private const string DocumentTypeKey = "_DocumentType";

    private readonly string _key;
    private readonly IReportService _reports;
    private readonly IPrintCoordinator _print;
    private readonly INotificationService _notifications;
    private readonly Action<SmartManagement.Domain.Enums.DocumentType, Guid?, Action> _openDocument;
    private ReportDefinition _definition;
    private OptionItem<ThirdType> _side;
    private ReportDimension _dimension;
    private DateTime? _from;
    private DateTime? _to;
    private Guid? _thirdId;
    private Guid? _productId;
    private IReadOnlyList<ReportRow> _rows = [];
    private OptionItem<Guid?> _commercial = AllCommercials;
    private IReadOnlyList<ReportColumn> _columns = [];
    private DataView? _items;
    private DataRowView? _selectedItem;
    private IReadOnlyList<ReportTotal> _totals = [];
    private IReadOnlyDictionary<string, object?> _totalValues = new Dictionary<string, object?>();
    private bool _isLoading;
    private CancellationTokenSource? _loading;
    private string _loadedFilters = string.Empty;
    private ReportFilter? _loadedFilter;

    /// <summary>Choix du côté de l'état : clients ou fournisseurs.</summary>
    public IReadOnlyList<OptionItem<ThirdType>> Sides { get; } =
    [
        new(ThirdType.Customer, "Clients"),
        new(ThirdType.Supplier, "Fournisseurs")
    ];
    public ObservableCollection<OptionItem<Guid?>> Commercials { get; } = new() { AllCommercials };

    public ReportViewModel(
        IReportService reports,
        IPrintCoordinator print,
        INotificationService notifications,
        string key,
        Action<DocumentType, Guid?, Action> openDocument)
    {
        _key = key;
        _reports = reports;
        _print = print;
        _notifications = notifications;
        _openDocument = openDocument;
        _side = Sides[0];
        _definition = ReportDefinitions.Create(key, _side.Value);
        // Le groupement par défaut est celui de la définition, à défaut le premier proposé.
        _dimension = _definition.Dimensions.FirstOrDefault(d => d.Key == _definition.DefaultDimension)
            ?? _definition.Dimensions[0];
        var today = DateTime.Today;
        _to = today;
        // No start date (null) means the period has no lower bound. As-of-date definitions never
        // get a start date.
        _from = _definition.StartsAtYearStart && !_definition.IsAsOfDate ? new DateTime(today.Year, 1, 1) : null;
        if (_definition.Key == "OrderState")
        {
            _to = null;
        }

        // Side is read at each call, so third searches follow the side chosen at that moment.
        ThirdSearch = (text, id, token) => _reports.SearchThirdsAsync(new SearchThirdsQuery(Side.Value, text, id), token);
        ProductSearch = async (text, id, token) =>
        {
            var results = new List<DocumentThirdDto>();
            var products = await _reports.SearchProductsAsync(new SearchProductsQuery(text, id), token);
            results.AddRange(products.Select(product => new DocumentThirdDto(
                product.Id, product.Code, product.Designation, null, null, null, null)));
            return results;
        };
        RefreshCommand = new RelayCommand(async _ => await LoadAsync());
        PrintCommand = new RelayCommand(async _ => await PreviewAsync(), _ => !IsLoading && _rows.Count > 0);
        OpenCommand = new RelayCommand(
            item => Open(item as DataRowView ?? SelectedItem),
            item => CanOpen(item as DataRowView ?? SelectedItem));
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());

        // Both run unawaited. Each catches its own exceptions and reports them through
        // notifications.
        _ = LoadLookupsAsync();
        _ = LoadAsync();
    }

    public string Caption => "États";

    /// <inheritdoc cref="ReportDefinition.Title" />
    public string Title => _definition.Title;

    /// <inheritdoc cref="ReportDefinition.Note" />
    public string? Note => _definition.Note;

    public bool AllowsSideChoice => _definition.AllowsSideChoice;
    public bool AllowsProductFilter => _definition.AllowsProductFilter;
    public bool HasPeriod => !_definition.IsAsOfDate;
    public string ToHeader => _definition.IsAsOfDate ? "Situation au" : "Au";
    public string ThirdHeader => Side.Value == ThirdType.Customer ? "Client" : "Fournisseur";

    /// <inheritdoc cref="ReportDefinition.AllowsSideChoice" />
    /// <remarks>Changer de côté change la nature de l'état — clients ou fournisseurs — et donc ses colonnes :
    /// la définition est reconstruite, le groupement disponible est conservé quand le côté le permet encore.</remarks>
    public OptionItem<ThirdType> Side
    {
        get => _side;
        set
        {
            // Reselecting the current side does not rebuild the definition or reload.
            if (value is null || !Set(ref _side, value))
            {
                return;
            }
            var dimension = _dimension.Key;
            _definition = ReportDefinitions.Create(_key, value.Value);
            // Assumes every definition has at least one dimension. The current grouping is kept
            // only if the new definition offers the same key.
            _dimension = _definition.Dimensions.FirstOrDefault(d => d.Key == dimension)
                ?? _definition.Dimensions[0];
            // Le tiers choisi est d'un seul côté.
            ThirdId = null;
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(ThirdHeader));
            _ = LoadAsync();
        }
    }

    /// <summary>Applique un jeu de filtres prêt à l'emploi puis recharge l'état.</summary>
    public void ApplyPreset(ReportPreset preset)
    {
        if (preset.Side is { } side)
        {
            var option = Sides.FirstOrDefault(s => s.Value == side);
            if (option is not null)
            {
                // The Side setter already starts a load. The LoadAsync at the end of this method
                // cancels it, so only the preset's filters are shown.
                Side = option;
            }
        }
        if (preset.From is { } from)
        {
            From = from.ToDateTime(TimeOnly.MinValue);
        }
        if (preset.To is { } to)
        {
            To = to.ToDateTime(TimeOnly.MinValue);
        }
        // Third and product are always overwritten, so a preset without them clears them. Dates
        // absent from the preset keep their current values.
        ThirdId = preset.ThirdId;
        ProductId = preset.ProductId;
        _ = LoadAsync();
    }

    /// <summary>
    /// Changing filters does not reload. Reloading goes through RefreshCommand, Side or
    /// ApplyPreset.
    /// </summary>
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To { get => _to; set => Set(ref _to, value); }

    public Guid? ThirdId { get => _thirdId; set => Set(ref _thirdId, value); }
    public Guid? ProductId { get => _productId; set => Set(ref _productId, value); }
    public Func<string, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>> ThirdSearch { get; }
    public Func<string, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>> ProductSearch { get; }

    /// <summary>
    /// Null is mapped to AllCommercials, so Commercial.Value can be read without a null check.
    /// </summary>
    public OptionItem<Guid?> Commercial { get => _commercial; set => Set(ref _commercial, value ?? AllCommercials); }

    /// <inheritdoc cref="ReportDefinition.Dimensions" />
    public IReadOnlyList<ReportDimension> Dimensions => _definition.Dimensions;

    public ReportDimension Dimension
    {
        get => _dimension;
        set
        {
            if (value is null || !Set(ref _dimension, value))
            {
                return;
            }
            // Regrouping reuses the loaded rows; no query is sent.
            Build();
        }
    }

    /// <inheritdoc cref="ReportDefinition.Columns" />
    public IReadOnlyList<ReportColumn> Columns { get => _columns; private set => Set(ref _columns, value); }
    public DataView? Items { get => _items; private set => Set(ref _items, value); }
    public DataRowView? SelectedItem { get => _selectedItem; set => Set(ref _selectedItem, value); }
    public IReadOnlyList<ReportTotal> Totals { get => _totals; private set => Set(ref _totals, value); }

    /// <remarks>Le compte parle des lignes interrogées, pas des groupes : les deux ne coïncident qu'au détail.</remarks>
    public string CountLabel
    {
        get
        {
            // Zero and one both use the singular, as in French.
            var transactions = _rows.Count <= 1 ? $"{_rows.Count} ligne" : $"{_rows.Count} lignes";
            var groups = Items?.Count ?? 0;
            return _dimension.IsDetail ? transactions : $"{transactions} · {groups} groupe{(groups > 1 ? "s" : string.Empty)}";
        }
    }
    public string? EmptyMessage => IsLoading || _rows.Count > 0 ? null : "Aucune donnée pour ces critères.";
    /// <summary>
    /// Command availability depends on IsLoading, so WPF is asked to re-evaluate CanExecute, for
    /// example PrintCommand.
    /// </summary>
    public bool IsLoading { get => _isLoading; private set { if (Set(ref _isLoading, value)) { OnPropertyChanged(nameof(EmptyMessage)); OnPropertyChanged(nameof(CanExport)); CommandManager.InvalidateRequerySuggested(); } } }

    public ICommand RefreshCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand ClearFiltersCommand { get; }

    private ReportFilter Filter()
    {
        // For as-of-date definitions a start date is ignored even if one was set, for example by a
        // preset.
        DateTime? from = HasPeriod ? From : null;
        DateTime? to = To;
        return new ReportFilter(
            Side.Value,
            from is null ? null : DateOnly.FromDateTime(from.Value),
            to is null ? null : DateOnly.FromDateTime(to.Value),
            ThirdId,
            // Le filtre article n'est transmis qu'aux états qui le proposent.
            AllowsProductFilter ? ProductId : null,
            Commercial.Value);
    }

    /// <summary>Charge la liste des commerciaux proposés en filtre.</summary>
    private async Task LoadLookupsAsync()
    {
        try
        {
            var lookups = await _reports.GetLookupsAsync();
            foreach (var seller in lookups.Commercials)
            {
                Commercials.Add(new OptionItem<Guid?>(seller.Id, seller.Label));
            }
        }
        catch (Exception ex)
        {
            // Le rapport reste utilisable : on ne perd rien d'essentiel à ne pas savoir choisir un commercial.
            _notifications.Warning($"La liste des commerciaux n'a pas pu être chargée : {ex.GetBaseException().Message}",
                Title);
        }
    }

    private async Task LoadAsync()
    {
        // The latest load wins: any previous one is cancelled before the new one starts.
        _loading?.Cancel();
        var loading = new CancellationTokenSource();
        _loading = loading;
        IsLoading = true;
        try
        {
            var filter = Filter();
            var loaded = await _definition.LoadAsync(_reports, filter, loading.Token);
            // Checked after the await as well, in case the definition completes without honouring
            // the token.
            if (loading.IsCancellationRequested)
            {
                return;
            }
            _rows = loaded;
            _loadedFilters = FiltersLabel(filter);
            _loadedFilter = filter;
            Build();
        }
        catch (OperationCanceledException) when (loading.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _notifications.Error($"L'état n'a pas pu être chargé : {ex.GetBaseException().Message}", Title);
        }
        finally
        {
            // Only the load that is still current clears IsLoading. A superseded load must not
            // hide the spinner of the newer one.
            if (ReferenceEquals(_loading, loading))
            {
                _loading = null;
                IsLoading = false;
            }
            // By now _loading no longer refers to this source, so the Cancel at the start of
            // LoadAsync never reaches a disposed one.
            loading.Dispose();
        }
    }

    /// <inheritdoc cref="ClearFiltersCommand" />
    private void ClearFilters()
    {
        // Dates and side are kept, and nothing is reloaded.
        ThirdId = null;
        ProductId = null;
        Commercial = AllCommercials;
    }

    /// <summary>Prépare le tableau affiché, ses colonnes et les totaux sous forme de <c>DataView</c>.</summary>
    /// <remarks>Le regroupement somme les mesures en mémoire : changer de groupement ne relance pas la requête.</remarks>
    private void Build()
    {
        var ratios = _definition.Ratios;
        var measures = _definition.Columns.Where(c => c.Summed).ToList();
        var table = new DataTable();
        IReadOnlyList<ReportColumn> columns;

        if (_dimension.Group is null)
        {
            // Détail : une ligne par ligne interrogée, avec toutes les colonnes de la définition.
            columns =
            [
                .. _definition.Columns,
                .. ratios.Select(r => r.Column)
            ];
            AddColumns(table, columns);
            // Colonnes cachées : le document d'origine de chaque ligne, pour pouvoir l'ouvrir.
            table.Columns.Add(DocumentIdKey, typeof(Guid));
            table.Columns.Add(DocumentTypeKey, typeof(DocumentType));

            foreach (var row in _rows)
            {
                var values = columns
                    .Select(c =>
                    {
                        // Un ratio se calcule à l'affichage depuis les montants de la ligne ; le stocker ferait
                        // diverger l'état du total des mesures de la même colonne.
                        ReportRatio? ratio = c.Format == ReportFormat.Percent
                            ? ratios.FirstOrDefault(r => r.Key == c.Key)
                            : null;
                        // Only Percent columns whose key matches a ratio are computed. Any other
                        // column is read as stored, and a missing key gives null.
                        return ratio is null
                            ? row.Values.GetValueOrDefault(c.Key)
                            : ReportRatio.Compute(Number(row.Values, ratio.Numerator), Number(row.Values, ratio.Denominator));
                    })
                    .Append(row.DocumentId)
                    .Append(row.DocumentType);
                // DataTable rows take DBNull.Value, not null, for empty cells.
                table.Rows.Add(values.Select(v => v ?? DBNull.Value).ToArray());
            }
        }
        else
        {
            // Agrégé : un groupe par libellé, les mesures sommées et le nombre de lignes ; les ratios se déduisent
            // des sommes — on divise les totaux, jamais les moyennes de lignes.
            columns =
            [
                new("Groupe", _dimension.Label, ReportFormat.Text, 280),
                new("Nombre", "Nb lignes", ReportFormat.Integer, 90),
                .. measures,
                .. ratios.Select(r => r.Column)
            ];
            AddColumns(table, columns);

            // Groups are sorted by the first tuple item and shown with the second, so the sort key
            // can differ from the displayed label.
            foreach (var group in _rows.GroupBy(_dimension.Group).OrderBy(g => g.Key.Item1, StringComparer.CurrentCultureIgnoreCase))
            {
                // A ratio whose Numerator or Denominator is not a summed measure reads 0 from this
                // dictionary, which gives 0 or null.
                var sums = measures.ToDictionary(c => c.Key, c => (object?)group.Sum(r => Number(r.Values, c.Key)));
                var values = new List<object?> { group.Key.Item2, group.Count() };
                values.AddRange(measures.Select(c => sums[c.Key]));
                values.AddRange(ratios.Select(r => (object?)ReportRatio.Compute(Number(sums, r.Numerator), Number(sums, r.Denominator))));
                table.Rows.Add(values.Select(v => v ?? DBNull.Value).ToArray());
            }
        }

        // Les totaux sont calculés depuis les lignes interrogées, quel que soit le regroupement.
        var totals = measures.ToDictionary(c => c.Key, c => (object?)_rows.Sum(r => Number(r.Values, c.Key)));
        foreach (var ratio in ratios)
        {
            // Ratio of the totals, not an average of row ratios. For example 50 over 400 gives
            // 12.5, and a zero denominator gives null.
            totals[ratio.Key] = ReportRatio.Compute(Number(totals, ratio.Numerator), Number(totals, ratio.Denominator));
        }
        _totalValues = totals;

        var displayed = new List<ReportTotal>();
        displayed.AddRange(measures.Concat(ratios.Select(r => r.Column)).Select(c =>
            new ReportTotal(c.Header, totals[c.Key] is { } value ? string.Format($"{{0:{c.StringFormat}}}", value) : "—")));
        Totals = displayed;
        // Build can follow a Side change that replaced the definition, so the dimension list and
        // selection are re-announced.
        OnPropertyChanged(nameof(Dimensions));
        OnPropertyChanged(nameof(Dimension));
        Columns = columns;
        Items = table.DefaultView;
        OnPropertyChanged(nameof(CountLabel));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(CanExport));
    }

    private static void AddColumns(DataTable table, IEnumerable<ReportColumn> columns)
    {
        foreach (var column in columns)
        {
            // Cell values must convert to these types. The row count fills an Integer column,
            // hence int.
            table.Columns.Add(column.Key, column.Format switch
            {
                ReportFormat.Text => typeof(string),
                ReportFormat.Date => typeof(DateTime),
                ReportFormat.Integer => typeof(int),
                _ => typeof(decimal)
            });
        }
    }

    /// <summary>Valeur numérique d'une cellule d'état, nulle si elle est absente.</summary>
    private static decimal Number(IReadOnlyDictionary<string, object?> values, string key)
        => values.GetValueOrDefault(key) is { } value ? Convert.ToDecimal(value) : 0;

    /// <inheritdoc cref="Open(DataRowView?)" />
    private static bool CanOpen(DataRowView? row) =>
        row?.Row.Table.Columns.Contains(DocumentIdKey) == true
        && row[DocumentIdKey] is Guid
        && row[DocumentTypeKey] is DocumentType;

    /// <summary>Ouvre le document de la ligne d'état.</summary>
    /// <remarks>Ce sont les lignes du détail qui servent de lien : un groupement n'a de sens qu'agrégé, il
    /// n'y a rien à ouvrir derrière un total.</remarks>
    private void Open(DataRowView? row)
    {
        if (CanOpen(row))
        {
            // The callback passed after the document closes does nothing.
            _openDocument((DocumentType)row![DocumentTypeKey]!, (Guid)row[DocumentIdKey]!, () => { });
        }
    }

    /// <summary>Résumé des filtres pour l'en-tête du document imprimé : la période au sens de la définition
    /// (avec ou sans début, « situation au… » pour la situation dans le temps).</summary>
    private string FiltersLabel(ReportFilter filter)
    {
        var fields = new List<string?>
        {
            (filter.From, filter.To) switch
            {
                ({ } from, { } to) => $"Du {from:dd/MM/yyyy} au {to:dd/MM/yyyy}",
                ({ } from, null) => $"Depuis le {from:dd/MM/yyyy}",
                (null, { } to) when !_definition.IsAsOfDate => $"Jusqu'au {to:dd/MM/yyyy}",
                (null, { } to) => $"Situation au {to:dd/MM/yyyy}",
                _ => null
            },
            filter.CommercialId is null ? null : $"Commercial : {Commercial.Label}"
        };
        if (filter.ThirdId is not null)
        {
            fields.Add($"{ThirdHeader} filtré");
        }
        if (filter.ProductId is not null)
        {
            fields.Add("Article filtré");
        }
        // Les filtres absents sont omis.
        return string.Join(" – ", fields.Where(f => f is not null));
    }

    /// <summary>Imprime l'état : le modèle est généré depuis les colonnes affichées, les données sont celles de la grille.</summary>
    private async Task PreviewAsync()
    {
        // One print at a time: a second request while printing is busy is ignored.
        if (_print.Busy.IsBusy)
        {
            return;
        }
        using var busy = _print.Busy.Begin("Préparation de l'état…");
        // Definition, columns and grouping are captured before the awaits, so a reload meanwhile
        // cannot mix two layouts in one document.
        var definition = _definition;
        var columns = Columns;
        var grouped = !_dimension.IsDetail;
        // Grouped output uses its own template, because its columns differ from the detail layout.
        var templateName = grouped ? definition.TemplateName + "Synthese" : definition.TemplateName;
        var totalColumns = definition.Columns.Where(c => c.Summed)
            .Concat(definition.Ratios.Select(r => r.Column)).ToList();
        var filters = await FiltersAsync();
        try
        {
            // Template generation runs off the UI thread. A failure aborts the print after a
            // notification.
            await Task.Run(() => SmartManagement.Client.Wpf.Services.Printing.PrintTemplates.EnsureReport(
                _print.TemplatesFolder,
                templateName,
                TemplateColumns(columns, grouped),
                [.. totalColumns.Select(c =>
                    new TemplateTotal(c.Header, "{{Totaux." + c.Key + Format(c) + "}}"))]));
        }
        catch (Exception ex)
        {
            _notifications.Error($"Le modèle « {templateName} » n'a pas pu être créé : " + ex.GetBaseException().Message,
                Title);
            return;
        }
        var data = new Dictionary<string, object?>
        {
            ["Etat"] = new Dictionary<string, object?>
            {
                ["Titre"] = DisplayedTitle,
                ["Filtres"] = filters,
                ["Nombre"] = CountLabel,
                ["LibelleGroupe"] = _dimension.Label,
                ["Note"] = Note
            },
            ["Lignes"] = Items is null
                ? new List<Dictionary<string, object?>>()
                : Items.Cast<DataRowView>().Select(row =>
                    columns.ToDictionary(c => c.Key, c => row[c.Key] is DBNull ? null : row[c.Key])).ToList(),
            ["Totaux"] = new Dictionary<string, object?>(_totalValues)
        };
        await _print.PreviewAsync(Title, data, templateName);
    }

    /// <summary>L'état peut partir en Excel tel qu'affiché : regroupement, ratios et totaux du moment.</summary>
    public bool CanExport => !IsLoading && _rows.Count > 0;
    public string ExportFileName => ListExcelExport.FileName(DisplayedTitle);

    /// <remarks>Colonnes et totaux viennent de la même définition que l'affichage et le PDF : les états restent
    /// synchronisés.</remarks>
    public async Task ExportExcelAsync(string path)
    {
        using var busy = _print.Busy.Begin("Export vers Excel en cours…");
        var columns = Columns;
        var rows = Items is null
            ? []
            : Items.Cast<DataRowView>().Select(row =>
                (IReadOnlyList<object?>)[.. columns.Select(c => row[c.Key] is DBNull ? null : row[c.Key])]).ToList();
        // Le total de groupe compte les lignes du détail, pas les groupes affichés.
        object? total(ReportColumn c, int i) => i == 0 ? "Total"
            : c.Key == CountKey ? _rows.Count : _totalValues.GetValueOrDefault(c.Key);
        var totals = columns.Select(total).ToList();
        var excelColumns = columns.Select(c => new ExcelColumn(c.Header,
            c.Format switch
            {
                ReportFormat.Date => ExcelFormat.Date,
                ReportFormat.Amount => ExcelFormat.Amount,
                ReportFormat.Quantity => ExcelFormat.Quantity,
                ReportFormat.Percent => ExcelFormat.Percent,
                ReportFormat.Integer => ExcelFormat.Integer,
                _ => ExcelFormat.Text
            },
            Math.Max(8, c.Width / 7))).ToList();
        try
        {
            // Les filtres du dernier chargement, avec les noms du tiers et de l'article, suivis du compte.
            var filters = string.Join(" – ", new[] { await FiltersAsync(), CountLabel }
                .Where(f => !string.IsNullOrEmpty(f)));
            var bytes = ExcelExport.Build(Title, DisplayedTitle, filters, excelColumns, rows, totals);
            await File.WriteAllBytesAsync(path, bytes);
            _notifications.Success($"État exporté : {Path.GetFileName(path)}", Title);
        }
        catch (IOException ex) // Fichier verrouillé parce qu'il est ouvert dans Excel.
        {
            _notifications.Error($"Impossible d'écrire le fichier (est-il ouvert dans Excel ?) : {ex.Message}", Title);
        }
    }

    /// <summary>Titre de l'état tel qu'affiché : le groupement y apparaît, pour que l'export (le document PDF,
    /// la ligne Excel de titre) dise ce qu'il restitue — un état regroupé par article n'est plus celui du même
    /// nom par mois.</summary>
    private string DisplayedTitle => _dimension.IsDetail ? Title : $"{Title} par {_dimension.Label.ToLowerInvariant()}";

    /// <summary>Les filtres d'un PDF ou d'un Excel nomment le tiers et l'article filtrés : leurs libellés
    /// sont recherchés d'après les identifiants du filtre. Un libellé introuvable n'est pas affiché.</summary>
    private async Task<string> FiltersAsync()
    {
        // Labels are resolved from the last loaded filter, not the current inputs, so they
        // describe the data actually exported.
        var thirdFilter = _loadedFilter?.ThirdId is { } thirdId ? await ResolveLabelAsync(ThirdSearch, thirdId) : null;
        var productFilter = _loadedFilter?.ProductId is not { } productId
            ? null
            : await ResolveLabelAsync(ProductSearch, productId);
        return string.Join(" – ",
            new[] { _loadedFilters, thirdFilter, productFilter }.Where(f => !string.IsNullOrEmpty(f)));
    }

    /// <summary>Libellé d'un tiers ou d'un article retrouvé par l'identifiant, nul si introuvable ou en cas d'erreur.</summary>
    private static async Task<string?> ResolveLabelAsync(
        Func<string, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>> search,
        Guid? id)
    {
        try
        {
            // Searches with empty text and the id, and takes the first result's label.
            return (await search(string.Empty, id, CancellationToken.None)).FirstOrDefault()?.Label;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Colonnes du document d'impression : la largeur saisie sert de poids, le tableau garde toute la largeur de page.</summary>
    private static List<TemplateTableColumn> TemplateColumns(
        IReadOnlyList<ReportColumn> columns,
        bool grouped)
    {
        var total = columns.Sum(c => c.Width);
        // Each column gets its share of the summed widths, floored, with a minimum of 4. For
        // example widths 280, 90, 100 and 100 (total 570) give 49, 15, 17 and 17.
        var percents = columns.Select(c => Math.Max(4, (int)Math.Floor(c.Width * 100 / total))).ToArray();
        // L'arrondi laisse un écart : il est porté par la colonne la plus large.
        var widest = Array.IndexOf(percents, percents.Max());
        // The widest column absorbs the gap so the shares total 100. In the example above, 49
        // becomes 51.
        percents[widest] += 100 - percents.Sum();
        return columns.Select((c, i) => new TemplateTableColumn(
            grouped && c.Key == GroupKey ? "{{Etat.LibelleGroupe}}" : c.Header,
            "{{Lignes." + c.Key + Format(c) + "}}",
            percents[i],
            c.IsNumber)).ToList();
    }

    /// <summary>
    /// Produces a suffix such as ":N2" for a template placeholder, or nothing when the column has
    /// no format.
    /// </summary>
    private static string Format(ReportColumn column) => column.StringFormat is { } format ? $":{format}" : string.Empty;

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged. Callers use this to skip
    /// reloads and rebuilds.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public event PropertyChangedEventHandler? PropertyChanged;
}
