/*
 * Backs a dashboard screen. It keeps a date range, chosen from preset periods or typed dates, and
 * asks the dashboard service for one aggregated snapshot over that range. It turns the cached
 * snapshot into LiveCharts series, axes, KPI tiles and subtitles, raising PropertyChanged for each
 * so the bound view refreshes. Period and date changes trigger a reload, while metric, top-count
 * and comparison changes only redraw from the cached snapshot. Loads are numbered so a late, older
 * response is dropped. When an open-report callback is supplied, each bar chart gets click
 * handlers that open a report preset filtered to the clicked bar.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Resources;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Printing;
using SmartManagement.Client.Wpf.ViewModels.Reports;
using SmartManagement.Domain.Enums;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels.DashboardCharts;

public sealed class DashboardChartsViewModel : INotifyPropertyChanged
{
    private readonly IDashboardService _service;
    private readonly IExerciceService  _exercices;
    /// <summary>
    /// Optional callback taking a report id and a preset. When it is null, Drill returns null for
    /// every chart, bars get no click handler and CanDrillDown is false.
    /// </summary>
    private readonly Action<string, ReportPreset>? _openReport;
    /// <summary>
    /// Currency suffix read once from the print service at construction and appended by Amount to
    /// every displayed amount.
    /// </summary>
    private readonly string _currency;

    /// <summary>
    /// Set by InitializeAsync to the first exercice with Open status; Range needs it to resolve the
    /// CurrentExercice period.
    /// </summary>
    private ExerciceDto? _openExercice;
    /// <summary>
    /// Last snapshot accepted by LoadAsync. Every Draw method and subtitle reads from it, which is
    /// why display-option changes can redraw without a server call.
    /// </summary>
    private DashboardChartsDto? _charts;

    private OptionItem<DashboardPeriod> _period;
    private DateTime? _from;
    private DateTime? _to;
    private bool _compare;
    private OptionItem<ProductMetric> _productMetric;
    private OptionItem<int> _productCount;
    private bool _isLoading;
    private string? _errorMessage;
    /// <summary>
    /// True only while the Period setter writes From and To, so SetDate neither switches to the
    /// custom period nor starts one load per date.
    /// </summary>
    private bool _applyingPeriod;
    /// <summary>
    /// Incremented by each LoadAsync call; a call whose captured number no longer matches knows a
    /// newer load has started.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Fills the option lists with fixed defaults (last 12 months, revenue, Top 10) and computes
    /// the initial range. It then starts InitializeAsync without awaiting it, so the first load
    /// runs in the background.
    /// </summary>
    public DashboardChartsViewModel(IDashboardService service, IExerciceService exercices, IPrintService print,
        Action<string, ReportPreset>? openReport = null)
    {
        _service = service;
        _exercices = exercices;
        _currency = print.Currency;
        _openReport = openReport;
        RefreshCommand = new RelayCommand(ExecuteRefresh, CanExecuteRefresh);
        Periods =
        [
            new(DashboardPeriod.Last12Months, "12 derniers mois"),
            new(DashboardPeriod.CurrentYear, "Année en cours"),
            new(DashboardPeriod.CurrentQuarter, "Trimestre en cours"),
            new(DashboardPeriod.Custom, "Période libre")
        ];
        ProductMetrics =
        [
            new(ProductMetric.Revenue, "Chiffre d'affaires HT"),
            new(ProductMetric.Quantity, "Quantité vendue"),
            new(ProductMetric.Margin, "Marge brute")
        ];
        ProductCounts = [new(5, "Top 5"), new(10, "Top 10"), new(20, "Top 20")];
        Kpis = [];
        _period = Periods[0];
        (_from, _to) = Range(DashboardPeriod.Last12Months);
        _productMetric = ProductMetrics[0];
        _productCount = ProductCounts[1];
        _ = InitializeAsync();
    }

    public string Caption => "États";
    public string Title => "Tableau de bord";

    public RelayCommand RefreshCommand { get; }

    public ObservableCollection<OptionItem<DashboardPeriod>> Periods { get; }

    public OptionItem<DashboardPeriod> Period
    {
        get => _period;
        set
        {
            // Choosing the custom period keeps the current dates and loads nothing; a reload then
            // comes from editing From or To through SetDate.
            if (value is null || !Set(ref _period, value))
                return;
            if (value.Value == DashboardPeriod.Custom)
                return;

            // The flag brackets both date writes, so only the single LoadAsync below runs and the
            // chosen preset is not replaced by the custom entry.
            _applyingPeriod = true;
            var range   = Range(value.Value);
            From        = range.From;
            To          = range.To;
            _applyingPeriod = false;
            _ = LoadAsync();
        }
    }

    public DateTime? From
    {
        get => _from;
        set => SetDate(ref _from, value);
    }

    public DateTime? To
    {
        get => _to;
        set => SetDate(ref _to, value);
    }

    public bool Compare
    {
        get => _compare;
        set
        {
            if (!Set(ref _compare, value))
                return;

            // Only a redraw: previous-year figures are already in the cached snapshot, so toggling
            // comparison needs no reload.
            Redraw();
        }
    }

    public IReadOnlyList<OptionItem<ProductMetric>> ProductMetrics { get; }

    public OptionItem<ProductMetric> Metric
    {
        get => _productMetric;
        set
        {
            if (value is null || !Set(ref _productMetric, value))
                return;
            DrawProducts();
        }
    }

    public IReadOnlyList<OptionItem<int>> ProductCounts { get; }

    public OptionItem<int> ProductCount
    {
        get => _productCount;
        set
        {
            if (value is null || !Set(ref _productCount, value))
                return;
            // Top customers and suppliers use the same count as products, so both are redrawn too.
            // LoadAsync always fetches the largest count, which is what lets this work from cache.
            DrawProducts();
            if (_charts is { } charts)
                DrawThirds(charts);
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            Set(ref _isLoading, value);
            // Raised even when the value is unchanged, so the refresh button's enabled state
            // follows CanExecuteRefresh.
            RefreshCommand.RaiseCanExecuteChanged();
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            Set(ref _errorMessage, value);
            // HasError is computed from ErrorMessage, so its change has to be announced here by
            // hand.
            OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Ligne de rappel de la période retenue, affichée sur le tableau de bord.</summary>
    public string PeriodLabel => _charts is { } charts
        ? $"Du {charts.From:d} au {charts.To:d}"
          + (Compare ? $" · comparé au {charts.From.AddYears(-1):d} – {charts.To.AddYears(-1):d}" : string.Empty)
        : string.Empty;

    /// <summary>
    /// True only when a snapshot is loaded and its product list is empty; before the first load it
    /// stays false.
    /// </summary>
    public bool HasNoProduct => _charts?.TopProducts is { Count: 0 };

    public ObservableCollection<DashboardKpi> Kpis { get; }

    public ISeries[] SalesSeries    { get; private set; } = [];
    public ISeries[] MarginSeries   { get; private set; } = [];
    public ISeries[] ProductSeries  { get; private set; } = [];

    public Axis[] MonthAxes         { get; private set; } = [];
    public Axis[] SalesAxes         { get; private set; } = [];
    public Axis[] MarginMonthAxes   { get; private set; } = [];
    public Axis[] MarginAxes        { get; private set; } = [];
    public Axis[] ProductValueAxes  { get; private set; } = [];
    public Axis[] ProductNameAxes   { get; private set; } = [];

    public string MarginSubtitle => _charts?.Current.MarginRate is { } rate
        ? $"Lignes de factures nettes de remise − coût (CMUP) · taux de marge {rate.ToString("N1", CultureInfo.CurrentCulture)} %"
        : "Lignes de factures nettes de remise − coût (CMUP)";

    /// <summary>
    /// Depends on Metric and, through DrillDownHint, on whether a report callback exists;
    /// DrawProducts raises its change.
    /// </summary>
    public string ProductsSubtitle => "Factures − avoirs clients, classés par " + (Metric.Value switch
    {
        ProductMetric.Quantity => "quantité vendue",
        ProductMetric.Margin   => "marge brute",
        _                      => "chiffre d'affaires HT",
    }) + DrillDownHint;

    private async Task InitializeAsync()
    {
        try
        {
            var exercices = await _exercices.GetExercicesAsync();
            _openExercice = exercices.FirstOrDefault(e => e.Status == ExerciceStatus.Open);
            // The open-exercice option is inserted at index 1, right after the 12-month default,
            // and only when such an exercice was found.
            if (_openExercice is not null)
                Periods.Insert(1, new OptionItem<DashboardPeriod>(DashboardPeriod.CurrentExercice,
                    "Exercice " + _openExercice.Label));
        }
        catch
        {
            // Pas d'exercice pour l'instant : les périodes fixes restent disponibles.
        }

        // Runs even when the exercice lookup failed, since the default range does not need an
        // exercice.
        await LoadAsync();
    }

    public async Task LoadAsync()
    {
        // Nothing loads while either date is cleared; IsLoading, ErrorMessage and the current
        // charts keep their values.
        if (From is not { } from || To is not { } to)
            return;

        var version = ++_loadVersion;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Always asks for the largest top count (20 with the current options), so switching
            // between Top 5, 10 and 20 later only trims the cached lists.
            var maxCount = ProductCounts.Max(c => c.Value);
            var charts = await _service.GetChartsAsync(new GetDashboardChartsQuery(
                DateOnly.FromDateTime(from), DateOnly.FromDateTime(to), maxCount));
            // A newer call started meanwhile, for example after another date edit. Its result will
            // win, so this one is dropped without touching the snapshot.
            if (version != _loadVersion)
                return;
            _charts = charts;
            Redraw();
        }
        catch (Exception ex)
        {
            if (version != _loadVersion)
                return;
            // GetBaseException yields the innermost exception's message; the previous snapshot and
            // charts stay on screen.
            ErrorMessage = $"Le tableau de bord n'a pas pu être calculé : {ex.GetBaseException().Message}";
        }
        finally
        {
            // Only the latest call clears the busy flag, so an older call finishing first cannot
            // re-enable refresh while a newer load is still running.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    private void Redraw()
    {
        var charts = _charts;
        if (charts is null)
            return;

        // Every chart is drawn from the same snapshot. PeriodLabel and MarginSubtitle are raised
        // afterwards because no Draw method announces them.
        DrawKpis(charts);
        DrawMonths(charts);
        DrawProducts();
        DrawThirds(charts);
        DrawTreasury(charts);
        DrawAgeing(charts);
        OnPropertyChanged(nameof(PeriodLabel));
        OnPropertyChanged(nameof(MarginSubtitle));
    }

    public ISeries[] CustomerSeries { get; private set; } = [];
    public Axis[] CustomerNameAxes { get; private set; } = [];
    public Axis[] CustomerValueAxes { get; private set; } = [];

    public ISeries[] SupplierSeries { get; private set; } = [];
    public Axis[] SupplierNameAxes { get; private set; } = [];
    public Axis[] SupplierValueAxes { get; private set; } = [];

    public ISeries[] TreasurySeries { get; private set; } = [];
    public Axis[] TreasuryMonthAxes { get; private set; } = [];
    public Axis[] TreasuryAxes { get; private set; } = [];

    // The bar chart lays its categories out in this fixed order: not due, 1-30, 31-60, 61-90, over 90 days.
    public ISeries[] AgeingSeries { get; private set; } = [];
    /// <summary>
    /// Built once and never replaced, since the band labels don't depend on data; DrawAgeing must
    /// list its values in this same order.
    /// </summary>
    public Axis[] AgeingBandAxes { get; } = [DashboardChartStyle.CategoryAxis([
        AppStrings.DashboardAgeingNotDue,
        AppStrings.DashboardAgeingDays1To30,
        AppStrings.DashboardAgeingDays31To60,
        AppStrings.DashboardAgeingDays61To90,
        AppStrings.DashboardAgeingOver90])];
    public Axis[] AgeingAxes { get; private set; } = [];

    public bool CanDrillDown => _openReport is not null;
    public string DrillDownHint => CanDrillDown ? " · cliquez sur une barre pour le détail" : string.Empty;

    public string TreasurySubtitle => _charts is { } charts
        ? $"Règlements validés : {Amount(charts.Current.Collected)} encaissés, "
          + $"{Amount(charts.Current.Disbursed)} décaissés{DrillDownHint}"
        : string.Empty;

    /// <summary>
    /// The overdue part is the total minus the not-yet-due band: a total of 1 000 with 400 not due
    /// shows 600 overdue.
    /// </summary>
    public string AgeingSubtitle => _charts is { } charts
        ? $"Créances clients au {charts.To:dd/MM/yyyy} : {Amount(charts.Ageing.Total)}, "
          + $"dont {Amount(charts.Ageing.Total - charts.Ageing.NotDue)} échus{DrillDownHint}"
        : string.Empty;

    private void DrawThirds(DashboardChartsDto charts)
    {
        // Customers and suppliers are taken in the order the snapshot supplies, with no sorting
        // here. The first N are kept, then reversed, so the first-ranked entry comes last in the
        // series, as in the products chart.
        var customers = charts.TopCustomers.Take(ProductCount.Value).Reverse().ToList();
        var suppliers = charts.TopSuppliers.Take(ProductCount.Value).Reverse().ToList();
        string Num(decimal v) => v.ToString("N0", CultureInfo.CurrentCulture);

        CustomerNameAxes =
        [
            DashboardChartStyle.CategoryAxis([.. customers.Select(t => Shorten(t.Name, 28))], 12)
        ];
        CustomerValueAxes = [DashboardChartStyle.ValueAxis(customers.Select(t => t.Amount))];
        // The drill lambda captures this reversed list, so bar index i maps to the customer shown
        // at that position. The preset keeps the loaded range with that customer fixed.
        CustomerSeries =
        [
            DashboardChartStyle.Rows("CA HT", customers.Select(t => t.Amount),
                DashboardChartStyle.Sales, Amount, Num,
                Drill(i => ("SalesState", Preset(ThirdType.Customer) with { ThirdId = customers[i].ThirdId })))
        ];

        SupplierNameAxes =
        [
            DashboardChartStyle.CategoryAxis([.. suppliers.Select(t => Shorten(t.Name, 28))], 12)
        ];
        SupplierValueAxes = [DashboardChartStyle.ValueAxis(suppliers.Select(t => t.Amount))];
        SupplierSeries =
        [
            DashboardChartStyle.Rows("Achats HT", suppliers.Select(t => t.Amount),
                DashboardChartStyle.Purchases, Amount, Num,
                Drill(i => ("SalesState", Preset(ThirdType.Supplier) with { ThirdId = suppliers[i].ThirdId })))
        ];

        // All six properties are assigned before any is raised, so the view never sees new names
        // paired with old values through these notifications.
        foreach (var name in new[]
                 {
                     nameof(CustomerNameAxes), nameof(CustomerValueAxes), nameof(CustomerSeries),
                     nameof(SupplierNameAxes), nameof(SupplierValueAxes), nameof(SupplierSeries)
                 })
            OnPropertyChanged(name);
    }

    // Treasury chart: both bar sets share one value axis.
    private void DrawTreasury(DashboardChartsDto charts)
    {
        var months = charts.Months;
        TreasuryMonthAxes =
        [
            DashboardChartStyle.CategoryAxis([.. months.Select(m => MonthLabel(m.Current, months.Count))], 12)
        ];
        // SelectMany flattens each month into its collected and disbursed amounts, so the axis
        // range covers the larger of the two column sets.
        TreasuryAxes = [DashboardChartStyle.ValueAxis(months.SelectMany(m => new[] { m.Current.Collected, m.Current.Disbursed }), headroom: 0)];
        // Each column opens the payment report for its calendar month: customer side for
        // collections, supplier side for disbursements.
        TreasurySeries =
        [
            DashboardChartStyle.Columns("Encaissements", months.Select(m => m.Current.Collected),
                DashboardChartStyle.Sales, Amount,
                Drill(i => ("PaymentState", MonthPreset(ThirdType.Customer, months[i].Current)))),
            DashboardChartStyle.Columns("Décaissements", months.Select(m => m.Current.Disbursed),
                DashboardChartStyle.Purchases, Amount,
                Drill(i => ("PaymentState", MonthPreset(ThirdType.Supplier, months[i].Current))))
        ];

        OnPropertyChanged(nameof(TreasuryMonthAxes));
        OnPropertyChanged(nameof(TreasuryAxes));
        OnPropertyChanged(nameof(TreasurySeries));
        OnPropertyChanged(nameof(TreasurySubtitle));
    }

    private void DrawAgeing(DashboardChartsDto charts)
    {
        var ageing = charts.Ageing;
        // A value's position in this array is its band on the category axis, matching
        // AgeingBandAxes.
        var values = new[]
        {
            ageing.NotDue, ageing.Days1To30, ageing.Days31To60, ageing.Days61To90, ageing.Over90
        };
        AgeingAxes = [DashboardChartStyle.ValueAxis(values, 0)];
        AgeingSeries =
        [
            DashboardChartStyle.Columns("Créances", values, DashboardChartStyle.Sales, Amount,
                Drill(_ => ("SituationState", new ReportPreset(ThirdType.Customer, To: charts.To)))),
        ];
        OnPropertyChanged(nameof(AgeingAxes));
        OnPropertyChanged(nameof(AgeingSeries));
        OnPropertyChanged(nameof(AgeingSubtitle));
    }

    /// <summary>
    /// Uses the loaded snapshot's dates, not From and To. A drill-down then matches what the chart
    /// shows, even after a date edit whose reload hasn't finished.
    /// </summary>
    private ReportPreset Preset(ThirdType side) => new(side, From: _charts?.From, To: _charts?.To);

    private static ReportPreset MonthPreset(ThirdType side, DashboardMonthFiguresDto month)
    {
        var first = new DateOnly(month.Year, month.Month, 1);
        // The end is the month's last day: for month 2 of a leap year, the first of month 3 minus
        // one day gives day 29.
        return new ReportPreset(side, first, first.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// Turns a target selector into a bar-click handler, or returns null when no callback exists.
    /// The callback is captured into a local at draw time.
    /// </summary>
    private Action<int>? Drill(Func<int, (string ReportId, ReportPreset Preset)> target)
    {
        var open = _openReport;
        return open is null ? null : index =>
        {
            var (reportId, preset) = target(index);
            open(reportId, preset);
        };
    }

    private void DrawKpis(DashboardChartsDto charts)
    {
        var current = charts.Current;
        var previous = charts.Previous;
        var compare = Compare;

        // Tiles are rebuilt from scratch on each draw, so the collection holds exactly these six
        // in this order, each computed with the current Compare flag.
        Kpis.Clear();
        Kpis.Add(DashboardKpi.Create("CA HT", Amount(current.Sales), current.Sales, previous.Sales, compare, "Factures validées − avoirs"));
        Kpis.Add(DashboardKpi.Create("Achats HT", Amount(current.Purchases), current.Purchases, previous.Purchases, compare, "Factures fournisseurs − avoirs", positiveIsGood: null));
        Kpis.Add(DashboardKpi.Create("Marge brute", Amount(current.Margin), current.Margin, previous.Margin, compare, "CA des lignes − coût"));
        // A missing rate shows as a dash. The nullable current and previous rates are passed on as
        // they are.
        Kpis.Add(DashboardKpi.Create("Taux de marge",
            current.MarginRate is { } rate ? rate.ToString("N1", CultureInfo.CurrentCulture) + " %" : "—",
            current.MarginRate, previous.MarginRate, compare, "Marge / CA des lignes",
            positiveIsGood: true, isPoints: true));
        Kpis.Add(DashboardKpi.Create("Panier moyen",
            current.AverageBasket is { } basket ? Amount(basket) : "—",
            current.AverageBasket, previous.AverageBasket, compare,
            current.InvoiceCount.ToString(CultureInfo.CurrentCulture) + " facture(s)"));
        Kpis.Add(DashboardKpi.Create("Encaissements", Amount(current.Collected), current.Collected, previous.Collected, compare, "Règlements clients validés"));
    }

    private void DrawMonths(DashboardChartsDto charts)
    {
        var months = charts.Months;
        // The label includes a two-digit year only when more than 12 months are shown. 12 or fewer
        // use the month name alone.
        var labels = months.Select(m => MonthLabel(m.Current, months.Count)).ToArray();
        MonthAxes = [DashboardChartStyle.CategoryAxis(labels, 12)];
        // The sales and margin charts get separate axis objects built from the same labels.
        MarginMonthAxes = [DashboardChartStyle.CategoryAxis(labels, 12)];

        // The sales axis also covers previous-year sales even when Compare is off, so toggling
        // comparison doesn't change its range.
        SalesAxes = [DashboardChartStyle.ValueAxis(months.SelectMany(m => new[] { m.Current.Sales, m.Current.Purchases, m.Previous.Sales }), headroom: 0)];
        MarginAxes = [DashboardChartStyle.ValueAxis(months.SelectMany(m => new[] { m.Current.Margin, m.Previous.Margin }), headroom: 0)];

        var seriesSales = new List<ISeries>(2)
        {
            DashboardChartStyle.Columns("CA HT", months.Select(m => m.Current.Sales),
                DashboardChartStyle.Sales, Amount,
                Drill(i => ("InvoiceState", MonthPreset(ThirdType.Customer, months[i].Current)))),
            DashboardChartStyle.Columns("Achats HT", months.Select(m => m.Current.Purchases),
                DashboardChartStyle.Purchases, Amount,
                Drill(i => ("InvoiceState", MonthPreset(ThirdType.Supplier, months[i].Current))))
        };
        // The dashed N-1 line is added only in compare mode and gets no drill handler.
        if (Compare)
            seriesSales.Add(DashboardChartStyle.DashedLine("CA HT N-1", months.Select(m => m.Previous.Sales), DashboardChartStyle.PreviousYear, Amount));
        SalesSeries = [.. seriesSales];

        var seriesProfit = new List<ISeries>(1)
        {
            DashboardChartStyle.Columns("Marge brute", months.Select(m => m.Current.Margin), DashboardChartStyle.Margin, Amount)
        };
        if (Compare)
            seriesProfit.Add(DashboardChartStyle.DashedLine("Marge N-1", months.Select(m => m.Previous.Margin), DashboardChartStyle.PreviousYear, Amount));
        MarginSeries = [.. seriesProfit];

        OnPropertyChanged(nameof(MonthAxes));
        OnPropertyChanged(nameof(MarginMonthAxes));
        OnPropertyChanged(nameof(SalesAxes));
        OnPropertyChanged(nameof(MarginAxes));
        OnPropertyChanged(nameof(SalesSeries));
        OnPropertyChanged(nameof(MarginSeries));
    }

    // Produits : top N selon la métrique choisie — barres horizontales, la plus forte en haut.
    private void DrawProducts()
    {
        // Before the first snapshot arrives, Metric or count changes only store the selection.
        if (_charts is null)
            return;

        var value = Metric.Value switch
        {
            ProductMetric.Quantity => (Func<DashboardProductRankDto, decimal>)(p => p.Quantity),
            ProductMetric.Margin   => p => p.Margin,
            _                      => p => p.Revenue,
        };
        // Quantities get two decimals and no currency; revenue and margin go through Amount.
        Func<decimal, string> tooltip = Metric.Value == ProductMetric.Quantity
            ? q => q.ToString("N2", CultureInfo.CurrentCulture)
            : Amount;
        string Num(decimal v) => v.ToString("N0", CultureInfo.CurrentCulture);
        // Unlike customers, products are ranked here by the chosen metric, with ties ordered by
        // product code. The top N are kept, then reversed, so with Top 5 the largest of the five
        // becomes the last category.
        var top = _charts.TopProducts.OrderByDescending(value).ThenBy(p => p.Code).Take(ProductCount.Value).Reverse().ToList();

        ProductNameAxes =
        [
            DashboardChartStyle.CategoryAxis([.. top.Select(p => Shorten(p.Designation, 32))], 12)
        ];
        ProductValueAxes = [DashboardChartStyle.ValueAxis(top.Select(value))];
        // The drill opens the product margin report for the loaded range, filtered to the clicked
        // product through the captured top list.
        ProductSeries =
        [
            DashboardChartStyle.Rows(Metric.Label, top.Select(value), DashboardChartStyle.Sales, tooltip, Num,
                Drill(i => ("ProductMarginState", Preset(ThirdType.Customer) with { ProductId = top[i].ProductId })))
        ];

        OnPropertyChanged(nameof(ProductNameAxes));
        OnPropertyChanged(nameof(ProductValueAxes));
        OnPropertyChanged(nameof(ProductSeries));
        OnPropertyChanged(nameof(ProductsSubtitle));
        OnPropertyChanged(nameof(HasNoProduct));
    }

    private (DateTime From, DateTime To) Range(DashboardPeriod period)
    {
        var today = DateTime.Today;
        switch (period)
        {
            // Applies only when an open exercice was found; otherwise this period falls through to
            // the 12-month default. The end is capped at today, so an exercice ending later stops
            // at today.
            case DashboardPeriod.CurrentExercice when _openExercice is { } exercice:
                return (exercice.StartDate.Date, exercice.EndDate.Date < today ? exercice.EndDate.Date : today);
            case DashboardPeriod.CurrentYear:
                return (new DateTime(today.Year, 1, 1), today);
            case DashboardPeriod.CurrentQuarter:
                // Integer division finds the quarter's first month: in month 8, (8 − 1) / 3 * 3 +
                // 1 = 7.
                return (new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1), today);
            default:
                // The first day of the current month, moved back 11 months, giving 12 calendar
                // months including the current partial one. In month 3 the range starts on the
                // first of month 4 of the previous year.
                return (new DateTime(today.Year, today.Month, 1).AddMonths(-11), today);
        }
    }

    private void SetDate(ref DateTime? field, DateTime? value, [CallerMemberName] string? name = null)
    {
        // Unchanged dates stop here, and so do writes made by the Period setter while it applies a
        // preset.
        if (!Set(ref field, value, name) || _applyingPeriod)
            return;

        // Toute modification manuelle vaut sélection de la plage libre.
        if (Period.Value != DashboardPeriod.Custom)
        {
            // Sets the backing field and raises Period directly. The Custom entry is present
            // because the constructor adds it and nothing removes it.
            _period = Periods.First(p => p.Value == DashboardPeriod.Custom);
            OnPropertyChanged(nameof(Period));
        }
        _ = LoadAsync();
    }

    private static string MonthLabel(DashboardMonthFiguresDto month, int count)
    {
        var date = new DateTime(month.Year, month.Month, 1);
        return date.ToString(count > 12 ? "MMM yy" : "MMM", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Keeps length − 1 characters and adds an ellipsis, so the result is exactly length long: a
    /// 30-character name with length 28 becomes 27 characters plus "…".
    /// </summary>
    private static string Shorten(string text, int length) =>
        text.Length <= length ? text : text[..(length - 1)] + "…";

    private string Amount(decimal amount) => amount.ToString("N2", CultureInfo.CurrentCulture) + " " + _currency;

    /// <summary>
    /// Returns false and raises nothing when the values are equal under the default comparer.
    /// Setters use that result to skip their reload or redraw.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// The command takes a void delegate. Failures while fetching or drawing are caught inside
    /// LoadAsync and shown through ErrorMessage.
    /// </summary>
    private async void ExecuteRefresh(object? parameter)
    {
        await LoadAsync();
    }

    /// <summary>
    /// Refresh is disabled while any load is marked in progress; IsLoading raises the
    /// re-evaluation.
    /// </summary>
    private bool CanExecuteRefresh(object? parameter) => !IsLoading;

    public event PropertyChangedEventHandler? PropertyChanged;
}
