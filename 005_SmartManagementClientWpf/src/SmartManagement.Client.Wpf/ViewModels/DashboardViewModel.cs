using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Enums;
using Mitenia.Sdk.Wpf.Utils;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SmartManagement.Client.Wpf.ViewModels.DashboardCharts;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Tableau de bord d'accueil : le chiffre d'affaires, les impayés et les
/// devis en attente sont lus à la même source que les documents et livres.
/// Les indicateurs d'un module non sous licence sont tout simplement absents.
/// </summary>
public sealed class DashboardViewModel : INotifyPropertyChanged
{
    private readonly IDashboardService _service;
    private readonly IWorkspaceService _workspace;
    private readonly ClientAccess _access;
    private readonly string _currency;
    private readonly Action<DocumentType, Guid?> _openDocument;

    /// <summary>Compteur d'invalidation : un rechargement lancé après un
    /// changement d'exercice ou de société ne doit pas écraser les résultats
    /// de celui qui le suit.</summary>
    private int _loadVersion;
    private bool _isLoading;
    private string? _errorMessage;
    private DashboardSalesDto? _sales;
    private DashboardLowStockDto? _lowStock;
    private bool _canSeeQuotations;
    private string _subtitle = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<DashboardDocumentDto> PendingQuotations { get; } = new();
    public ObservableCollection<DashboardLowStockProductDto> LowStockProducts { get; } = new();
    public ObservableCollection<DashboardAlert> Alerts { get; } = new();

    // ---- Graphiques de tendance : chargés à part (appel GetCharts) ----

    public ISeries[] SalesTrendSeries { get; private set; } = [];
    public Axis[] SalesTrendXAxes { get; private set; } =
        [ DashboardChartStyle.CategoryAxis([]) ];
    public Axis[] SalesTrendYAxes { get; } = [ DashboardChartStyle.ValueAxis() ];
    public string SalesTrendTotal { get; private set; } = string.Empty;

    public DashboardViewModel(IDashboardService service, IWorkspaceService workspace,
        ClientAccess access, string currency, Action<DocumentType, Guid?> openDocument)
    {
        _service = service;
        _workspace = workspace;
        _access = access;
        _currency = currency;
        _openDocument = openDocument;

        // CanExecute reads IsLoading, which is why RaiseAll also calls RaiseCanExecuteChanged to
        // re-enable the button after a load.
        RefreshCommand = new RelayCommand(async _ => await LoadAsync(), _ => !IsLoading);
        OpenQuotationCommand = new RelayCommand(p =>
        {
            if (p is DashboardDocumentDto document) _openDocument(document.Type, document.Id);
        }, p => p is DashboardDocumentDto);
    }

    public RelayCommand RefreshCommand { get; }
    public RelayCommand OpenQuotationCommand { get; }

    /// <summary>« Bonjour, … » — l'accueil d'une application saisie au quotidien.</summary>
    public string Greeting
    {
        get
        {
            var hour = DateTime.Now.Hour;
            // Uses local time: from 18:00 it says "Bonsoir", and before that, midnight included,
            // "Bonjour".
            var salutation = hour >= 18 ? "Bonsoir" : "Bonjour";
            var account = _access.Account;
            return account is null ? salutation : $"{salutation}, {account.DisplayName}";
        }
    }

    public string Subtitle { get => _subtitle; private set => Set(ref _subtitle, value); }
    public bool IsLoading { get => _isLoading; private set => Set(ref _isLoading, value); }

    public string? ErrorMessage
    {
        get => _errorMessage;
        // HasError is derived from ErrorMessage, so it has to be notified from this setter as
        // well.
        private set { Set(ref _errorMessage, value); OnPropertyChanged(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    // ---- Chiffre d'affaires ----

    public bool HasSales => _sales is not null;

    public string MonthRevenue => Amount(_sales?.MonthRevenue);

    /// <summary>Le libellé du mois change mécaniquement : le chiffre d'affaires
    /// « ce mois » d'une application comptable est toujours le mois civil en cours.</summary>
    public string MonthLabel =>
        $"CA HT de {DateTime.Today.ToString("MMMM yyyy", CultureInfo.CurrentCulture)}";

    /// <summary>
    /// Shows "—" whenever the exercice label is null, whatever the revenue value is.
    /// </summary>
    public string ExerciceRevenue =>
        _sales?.ExerciceLabel is null ? "—" : Amount(_sales.ExerciceRevenue);

    public string ExerciceLabel =>
        _sales?.ExerciceLabel is null ? "Aucun exercice ouvert" :
        $"CA HT de l'exercice {_sales.ExerciceLabel}";

    /// <summary>Reste à encaisser : factures d'accompagnement restées impayées.</summary>
    public string Receivables => Amount(_sales?.Receivables);

    public string ReceivablesDetail =>
        _sales is { OverdueCount: > 0 }
            ? $"dont {Amount(_sales.OverdueAmount)} échus"
            : "Aucune facture échue";

    /// <summary>Le montant échu passe en rouge : c'est l'information qui doit être vue.</summary>
    public bool HasOverdue => _sales is { OverdueCount: > 0 };

    public string OpenOrders => _sales?.OpenOrderCount.ToString(CultureInfo.CurrentCulture) ?? "—";

    public string OpenOrdersDetail =>
        _sales is null ? string.Empty : $"{Amount(_sales.OpenOrderAmount)} HT à livrer";

    // ---- Devis en attente ----

    public bool CanSeeQuotations { get => _canSeeQuotations; private set => Set(ref _canSeeQuotations, value); }

    /// <summary>Le module est licencié mais aucun devis n'attend de réponse :
    /// la section dit alors « rien en attente » plutôt que de disparaître.</summary>
    public bool HasNoPendingQuotation => CanSeeQuotations && PendingQuotations.Count == 0;

    // ---- Stock ----

    public bool CanSeeStock => _lowStock is not null;

    public string LowStockTitle =>
        _lowStock is { Count: > 0 } low
            ? $"{low.Count} article(s) sous le stock minimum"
            : "Aucun article sous le stock minimum";

    /// <summary>
    /// Count is the total below minimum and Products only the rows returned: with Count 12 and 5
    /// products this reads "… et 7 autre(s)".
    /// </summary>
    public string? LowStockMore =>
        _lowStock is { Count: var count } low && count > low.Products.Count
            ? $"… et {count - low.Products.Count} autre(s)"
            : null;

    public bool CanSeeSalesTrend => _access.Can(SecurityModule.Documents, AccessRight.Read);

    public bool HasNoAlert => !IsLoading && !HasError && Alerts.Count == 0;

    /// <summary>« Rien à voir » : aucun module du tableau de bord n'est accessible (ou sous
    /// licence). Sans ce message, la page resterait vide sans aucune explication.</summary>
    public bool HasNoSection => !IsLoading && !HasError &&
        !HasSales && !CanSeeQuotations && !CanSeeStock;

    /// <summary>Recharge tous les indicateurs. Appelé quand la page est ouverte
    /// et après chaque enregistrement ou transition : un chiffre global affiché
    /// périmé juste à côté d'un document à jour serait pire qu'un délai de chargement.</summary>
    public async Task LoadAsync()
    {
        // Each call bumps the counter and keeps its own number; only the call holding the latest
        // number may publish results, so overlapping reloads resolve to the last one started.
        var version = ++_loadVersion;
        IsLoading = true;
        ErrorMessage = null;
        // Notifying right away hides HasNoAlert and HasNoSection and disables Refresh for as long
        // as IsLoading is true.
        RaiseAll();

        try
        {
            var company = _workspace?.CurrentCompany;
            // Blank parts are filtered out, so a missing company name leaves only the date, with
            // no stray separator.
            Subtitle = string.Join(" · ",
                new[] { company?.Name, DateTime.Today.ToString("dddd d MMMM yyyy", CultureInfo.CurrentCulture) }
                    .Where(part => !string.IsNullOrWhiteSpace(part)));

            var dashboard = await _service.GetAsync(CancellationToken.None);

            // A newer load started during the await and now owns every field, IsLoading included;
            // this call stops without touching them.
            if (version != _loadVersion) return;

            // The sales licence gates both the sales figures and the pending quotations.
            var includeSales = _access.IsLicensed("SALES_MODULE");
            _sales = includeSales ? dashboard.Sales : null;
            _lowStock = _access.IsLicensed("STOCK_MODULE") ? dashboard.LowStock : null;

            // A null list hides the quotations section, while an empty list keeps it visible with
            // the "nothing pending" message.
            CanSeeQuotations = includeSales && dashboard.PendingQuotations is not null;
            Replace(PendingQuotations, includeSales ? dashboard.PendingQuotations ?? [] : []);
            Replace(LowStockProducts, _lowStock?.Products ?? []);
            Replace(Alerts, BuildAlerts(dashboard));

            if (CanSeeSalesTrend) await LoadSalesTrendAsync(version);
        }
        catch (Exception ex)
        {
            // A failure from an outdated load is dropped so it cannot clear figures that a newer
            // load has already filled in.
            if (version != _loadVersion) return;
            _sales = null;
            _lowStock = null;
            CanSeeQuotations = false;
            PendingQuotations.Clear();
            LowStockProducts.Clear();
            Alerts.Clear();
            ErrorMessage = "Le tableau de bord n'a pas pu être chargé : " +
                ex.GetBaseException().Message;
        }
        finally
        {
            // Only the latest load ends the busy state; an older call finishing first must not
            // hide the indicator while the newer one is still running.
            if (version == _loadVersion)
            {
                IsLoading = false;
                RaiseAll();
            }
        }
    }

    /// <summary>Les courbes de tendance : un appel de plus, mais seulement pour les
    /// utilisateurs que leurs droits concernent, et un échec isolé — un graphique
    /// absent signalé par son libellé vaut mieux que tout le tableau de bord perdu.</summary>
    private async Task LoadSalesTrendAsync(int version)
    {
        var today = DateTime.Today;
        // Starts on the first day of the month eleven months back: on 15 June this is 1 July of
        // the previous year, giving twelve calendar months including the current one.
        var since = new DateTime(today.Year, today.Month, 1).AddMonths(-11);

        try
        {
            var charts = await _service.GetChartsAsync(new GetDashboardChartsQuery(
                DateOnly.FromDateTime(since), DateOnly.FromDateTime(today)), CancellationToken.None);
            // Same staleness check as in LoadAsync, so an outdated chart result never replaces a
            // newer one.
            if (version != _loadVersion) return;

            SalesTrendXAxes =
            [
                DashboardChartStyle.CategoryAxis(
                    [.. charts.Months.Select(m => new DateTime(m.Current.Year, m.Current.Month, 1)
                        .ToString("MMM", CultureInfo.CurrentCulture))], 9.5)
            ];
            SalesTrendSeries =
            [
                DashboardChartStyle.Columns("CA HT",
                    charts.Months.Select(m => m.Current.Sales),
                    DashboardChartStyle.Sales, amount => Amount(amount))
            ];
            SalesTrendTotal = $"{Amount(charts.Current.Sales)} HT sur 12 mois";
        }
        catch
        {
            SalesTrendSeries = [];
            SalesTrendTotal = "Aperçu indisponible";
        }

        // Raised on both paths, so the chart redraws after a success and also after the fallback
        // in the catch.
        OnPropertyChanged(nameof(SalesTrendXAxes));
        OnPropertyChanged(nameof(SalesTrendSeries));
        OnPropertyChanged(nameof(SalesTrendTotal));
    }

    /// <summary>Alertes rassemblées en tête du tableau de bord : un utilisateur
    /// voit en arrivant ce qui demande une action sans parcourir les indicateurs.</summary>
    private IEnumerable<DashboardAlert> BuildAlerts(DashboardDto dashboard)
    {
        if (dashboard.Sales is { OverdueCount: > 0 } sales)
        {
            yield return new DashboardAlert(DashboardAlertLevel.Danger,
                $"{sales.OverdueCount} facture(s) client échue(s)",
                $"Reste à encaisser : {Amount(sales.OverdueAmount)}");
        }

        if (dashboard.LowStock is { Count: > 0 } low)
        {
            yield return new DashboardAlert(DashboardAlertLevel.Warning,
                $"{low.Count} article(s) sous le stock minimum",
                low.Products.Count > 0
                    ? $"Le plus critique : {low.Products[0].Code} – {low.Products[0].Designation}"
                    : string.Empty);
        }

        if (dashboard.PendingQuotations is { Count: > 0 } quotations)
        {
            yield return new DashboardAlert(DashboardAlertLevel.Information,
                $"{quotations.Count}{(quotations.Count >= 8 ? "+" : string.Empty)} devis en attente de réponse",
                "À relancer ou à transformer en commande");
        }
    }

    private string Amount(decimal? amount)
    {
        // Null amounts render as "—"; otherwise the value uses two decimals in the current
        // culture, followed by the currency code.
        if (amount is { } value) return $"{value.ToString("N2", CultureInfo.CurrentCulture)} {_currency}";
        return "—";
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // The collection is cleared and refilled in place rather than swapped, so existing
        // bindings to it keep working.
        target.Clear();
        foreach (var item in items) target.Add(item);
    }

    /// <summary>Notifie les propriétés calculées : les commandes font partie de
    /// l'écran et s'activent ou s'éteignent avec lui.</summary>
    private void RaiseAll()
    {
        foreach (var name in new[]
        {
            nameof(Greeting), nameof(HasSales), nameof(MonthRevenue), nameof(MonthLabel),
            nameof(ExerciceRevenue), nameof(ExerciceLabel), nameof(Receivables),
            nameof(ReceivablesDetail), nameof(HasOverdue), nameof(OpenOrders),
            nameof(OpenOrdersDetail), nameof(HasNoPendingQuotation), nameof(CanSeeStock),
            nameof(LowStockTitle), nameof(LowStockMore), nameof(HasNoAlert),
            nameof(HasNoSection), nameof(CanSeeSalesTrend)
        })
        {
            OnPropertyChanged(name);
        }
        RefreshCommand.RaiseCanExecuteChanged();
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An unchanged value raises no notification.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Une alerte du tableau de bord. Un type séparé évite de sélectionner les
/// couleurs du bandeau par chaînes magiques.
/// </summary>
public sealed record DashboardAlert(
    DashboardAlertLevel Level, string Title, string Detail);
