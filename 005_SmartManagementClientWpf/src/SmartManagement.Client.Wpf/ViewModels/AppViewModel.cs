/*
 * Drives the main window: a tab strip with a fixed Home tab, menus gated by licensed modules and
 * access rights, the open company and its current fiscal year, per-company favorites and recent
 * records, and the backup, restore and sign-out flows. A menu name goes through CanOpenMenu and
 * then OpenMenu, which either runs a dialog or action directly or builds a view from ViewRegistry
 * into a tab keyed by that view's title. Third, product and document cards all go through
 * OpenCard. OpenCard keys their tabs by kind and id, records them in the per-company history
 * through NavigationStore, and reacts to each card's Saved, Deleted and CloseRequested events.
 * Flows that discard open work (signing out, switching company, restoring) first call
 * CloseTabsAsync and stop if the user declines. Sign-out ends by raising SignOutRequested.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Mitenia.Sdk.Wpf.Utils;
using Mitenia.Sdk.Wpf.Utils.Extensions;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Enums;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Diagnostics;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Navigation;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Services.Printing;
using SmartManagement.Client.Wpf.Services.Updates;
using SmartManagement.Client.Wpf.ViewModels.Accounting;
using SmartManagement.Client.Wpf.ViewModels.DashboardCharts;
using SmartManagement.Client.Wpf.ViewModels.Parameters;
using SmartManagement.Client.Wpf.ViewModels.Reminders;
using SmartManagement.Client.Wpf.ViewModels.Reports;
using SmartManagement.Client.Wpf.Views;
using SmartManagement.Client.Wpf.Views.Parameters;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Everything is resolved from the service provider in the constructor. IWorkspaceService is
/// optional; without it the company commands stay disabled and navigation preferences are handled
/// under a null company id.
/// </summary>
public class AppViewModel : ViewModelBase
{
    /// <summary>
    /// Window title when no company is open; with one open, ShowCompany appends " – " and the
    /// company name.
    /// </summary>
    private const string AppName = "Smart-mill Flow";
    /// <summary>
    /// TabKey of the Home tab; CloseTabsAsync reselects the tab with this key after closing the
    /// others.
    /// </summary>
    private const string HomeTabKey = "Home";

    /// <summary>
    /// Title serves both as the tab header and as the tab key OpenMenu searches for, so two
    /// descriptors with the same Title share one tab. Factory builds a new view each time a tab has
    /// to be created, never when an existing tab is refocused.
    /// </summary>
    private record ViewDescriptor(string Title, Func<UserControl> Factory, string? IconPath = null);

    private DynamicTabItem? _selectedTab;
    private string _message;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Null when no IWorkspaceService is registered; each use goes through ?., an explicit null
    /// test, or a command whose CanExecute requires it.
    /// </summary>
    private readonly IWorkspaceService? _workspace;
    private readonly INotificationService _notifications;
    /// <summary>
    /// Source of license checks (IsLicensed), rights (Can), admin status and the signed-in account;
    /// the properties below query it on every read rather than caching the result.
    /// </summary>
    private readonly ClientAccess _access;

    /// <summary>
    /// Menu name to view descriptor, matched without regard to case; built once in the constructor
    /// and also enumerated by FavoriteCandidates to offer favorites.
    /// </summary>
    private readonly Dictionary<string, ViewDescriptor> ViewRegistry;

    public RelayCommand OpenCommand { get; }
    public RelayCommand NewQuotationCommand { get; }
    public RelayCommand NewInvoiceCommand { get; }
    public RelayCommand NewCompanyCommand { get; }
    public RelayCommand ChangeCompanyCommand { get; }
    public RelayCommand CloseTabsCommand { get; }
    public RelayCommand SignOutCommand { get; }
    public RelayCommand QuitCommand { get; }
    public RelayCommand GlobalSearchCommand { get; }
    public RelayCommand CloseCurrentTabCommand { get; }
    public RelayCommand NewCardCommand { get; }
    public RelayCommand ShortcutsCommand { get; }
    public event EventHandler? SignOutRequested;

    /// <summary>
    /// Tableau de bord de l'onglet Accueil : indicateurs et tâches du jour.
    /// </summary>
    public DashboardViewModel Dashboard { get; }

    private string _title = AppName;
    public string Title
    {
        get => _title;
        private set { _title = value; RaisePropertyChanged(nameof(Title), true); }
    }

    /// <summary>
    /// Dossier ouvert, affiché en pied de fenêtre.
    /// </summary>
    private string _companySummary = "Aucun dossier ouvert";
    public string CompanySummary
    {
        get => _companySummary;
        private set { _companySummary = value; RaisePropertyChanged(nameof(CompanySummary), true); }
    }

    /// <summary>
    /// Exercice en cours du dossier ouvert : repère visible en permanence.
    /// </summary>
    private string _exerciceSummary = "Exercice";
    public string ExerciceSummary
    {
        get => _exerciceSummary;
        private set { _exerciceSummary = value; RaisePropertyChanged(nameof(ExerciceSummary), true); }
    }

    public string Message
    {
        get => _message;
        set => _message = value;
    }

    /// <summary>
    /// Each module flag is recomputed from the license on every read, so none of them holds a stale
    /// value.
    /// </summary>
    public bool HasSalesModule => _access.IsLicensed("SALES_MODULE");
    public bool HasPurchasesModule => _access.IsLicensed("PURCHASE_MODULE");
    public bool HasStockModule => _access.IsLicensed("STOCK_MODULE");
    public bool HasCashDeskModule => _access.IsLicensed("CASH_MODULE");
    /// <summary>
    /// A cash-desk-only license gives HasSalesMenu true while HasSalesModule stays false.
    /// </summary>
    public bool HasSalesMenu => HasSalesModule || HasCashDeskModule;
    /// <summary>
    /// True if any one of the four modules is licensed; it gates the products list, dashboard
    /// charts, accounting export and product search results.
    /// </summary>
    public bool HasProductsModule => HasSalesModule || HasPurchasesModule || HasStockModule || HasCashDeskModule;

    public string CustomersMenuItemLabel { get; }
    public string SuppliersMenuItemLabel { get; }
    public string ProductsMenuItemLabel { get; }
    public string SalesMenuItemLabel { get; }
    public string PurchasesMenuItemLabel { get; }
    public string CustomersPartsMenuItemLabel { get; }
    public string SupplierPartsMenuItemLabel { get; }

    public ObservableCollection<DynamicTabItem> Tabs { get; }

    /// <summary>
    /// Set both by the tab strip through binding and by code here whenever a tab is opened, reused
    /// or Home is reselected.
    /// </summary>
    public DynamicTabItem? SelectedTab
    {
        get => _selectedTab;
        set { _selectedTab = value; RaisePropertyChanged(nameof(SelectedTab), false); }
    }

    /// <summary>
    /// Empty when no account is set; ShowAbout shows a dash in that case.
    /// </summary>
    public string ConnectedUser => _access.Account?.DisplayName ?? string.Empty;

    /// <summary>
    /// Busy.Begin keeps the busy indicator up for the whole await, and the using disposes it
    /// whether work completes or throws, so a failed backup or restore does not leave it showing.
    /// </summary>
    private async Task<T> WithBusyAsync<T>(string message, Func<Task<T>> work)
    {
        using var working = Busy.Begin(message);
        return await work();
    }

    public IBusyService Busy { get; }

    public Visibility IsLoading { get; set; } = Visibility.Collapsed;
    public Visibility HasModal { get; set; } = Visibility.Collapsed;

    /// <summary>
    /// Raccourcis favoris affichés dans la bannière d'accueil, dans l'ordre choisi par l'utilisateur.
    /// </summary>
    public ObservableCollection<FavoriteShortcut> Favorites { get; } = [];

    /// <summary>
    /// Dernières fiches ouvertes du dossier courant, de la plus récente à la plus ancienne.
    /// </summary>
    public ObservableCollection<RecentItem> Recents { get; } = [];

    /// <summary>
    /// Order matters here: ViewRegistry must exist before InitializeNavigation runs, because
    /// ApplyNavigation filters favorites through FavoriteCandidates, which enumerates the registry.
    /// </summary>
    public AppViewModel(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        // GetService rather than GetRequiredService, so a missing workspace leaves _workspace null
        // instead of failing construction.
        _workspace = serviceProvider.GetService<IWorkspaceService>();
        _notifications = serviceProvider.GetRequiredService<INotificationService>();
        _access = serviceProvider.GetRequiredService<ClientAccess>();
        Busy = serviceProvider.GetRequiredService<IBusyService>();
        // The dashboard opens documents through OpenDocumentCard with RefreshDashboard as the save
        // callback, so saving a document opened from Home reloads Home.
        Dashboard = new DashboardViewModel(
            serviceProvider.GetRequiredService<IDashboardService>(),
            _workspace,
            _access,
            serviceProvider.GetRequiredService<IPrintService>().Currency,
            (type, id) => OpenDocumentCard(type, id, RefreshDashboard));

        // On a company change, the footer and title, the favorites and recents (stored per company
        // id) and the dashboard are all rebuilt for the new company.
        if (_workspace is not null)
            _workspace.CurrentCompanyChanged += (_, _) =>
            {
                ShowCompany();
                ApplyNavigation(NavigationStore.Load(CurrentCompanyId));
                RefreshDashboard();
            };

        Message = "Prêt";

        CustomersMenuItemLabel = "Clients";
        SuppliersMenuItemLabel = "Fournisseurs";
        ProductsMenuItemLabel = "Produits";
        SalesMenuItemLabel = "Ventes";
        PurchasesMenuItemLabel = "Achats";
        CustomersPartsMenuItemLabel = "Pièces clients";
        SupplierPartsMenuItemLabel = "Pièces fournisseurs";

        Tabs = new ObservableCollection<DynamicTabItem>();

        ViewRegistry = BuildViewRegistry();

        // CanExecute and OpenMenu share CanOpenMenu, so a menu item is enabled exactly when
        // OpenMenu would act on it.
        OpenCommand = new RelayCommand(OpenMenu, CanOpenMenu);
        // Both new-document commands pass a null id, which makes OpenCard open a separate blank
        // tab on every use.
        NewQuotationCommand = new RelayCommand(_ => OpenDocumentCard(DocumentType.Quotation, null, RefreshDashboard),
            _ => HasSalesModule && _access.Can(SecurityModule.Documents, AccessRight.Modify));
        NewInvoiceCommand = new RelayCommand(_ => OpenDocumentCard(DocumentType.CustomerInvoice, null, RefreshDashboard),
            _ => HasSalesModule && _access.Can(SecurityModule.Documents, AccessRight.Modify));
        // Creating a company needs both a workspace and admin rights; changing company only needs
        // a workspace.
        NewCompanyCommand = new RelayCommand(async _ => await NewCompanyAsync(),
            _ => _workspace is not null && _access.IsAdmin);
        ChangeCompanyCommand = new RelayCommand(async _ => await ChangeCompanyAsync(), _ => _workspace is not null);
        // Enabled while at least one tab reports CanClose; CloseTabsAsync asks for confirmation
        // before closing anything.
        CloseTabsCommand = new RelayCommand(async _ => await CloseTabsAsync(), _ => Tabs.Any(t => t.CanClose));
        SignOutCommand = new RelayCommand(async _ => await SignOutAsync());
        QuitCommand = new RelayCommand(_ => Owner?.Close());
        GlobalSearchCommand = new RelayCommand(async _ => await GlobalSearchAsync());
        // The CanExecute check ensures that SelectedTab is non-null and closable whenever the
        // command runs, which the ! relies on.
        CloseCurrentTabCommand = new RelayCommand(async _ => await SelectedTab!.Close(true), _ => SelectedTab?.CanClose == true);
        NewCardCommand = new RelayCommand(_ => NewCardLikeSelected());
        ShortcutsCommand = new RelayCommand(_ => new ShortcutsWindow { Owner = Owner }.ShowDialog());
        // Creates OpenRecentCommand and CustomizeFavoritesCommand and loads the current company's
        // favorites and recents into the drawer collections.
        InitializeNavigation();

        // The Home view gets this view model itself as DataContext rather than a separate one.
        var home = new Views.Dashboard { DataContext = this };
        var tab = Tabs.AddOrSelect(
            home,
            "Accueil",
            HomeTabKey,
            false,
            $"/{AssemblyName};component/Icons/Home_Icon.png");
        SelectedTab = tab;
        ShowCompany();
        // Not awaited: the method catches its own errors and falls back to the default label, so
        // construction does not wait for the fiscal-year query.
        RefreshExerciceSummaryAsync();
        RefreshDashboard();
    }

    /// <summary>
    /// Relit l'accueil. Appelé à l'ouverture et après chaque enregistrement qui peut annoncer un contact à passer.
    /// </summary>
    private void RefreshDashboard()
    {
        // On ne bloque pas les menus en attendant : l'accueil se met à jour seul.
        _ = Dashboard.LoadAsync();
    }

    /// <summary>
    /// Ferme la session (écran de connexion à nouveau affiché), après accord sur les données non enregistrées.
    /// </summary>
    private async Task SignOutAsync()
    {
        // Tabs are closed first; if the user declines, no logout call is made and SignOutRequested
        // is not raised.
        if (!await CloseTabsAsync("pour vous déconnecter"))
            return;

        // La déconnexion côté serveur est un confort : on ne la fait pas attendre une
        // session HTTP abandonnée, et un échec n'empêche pas de sortir du poste.
        try
        {
            // Server logout is bounded to five seconds; a timeout or any other exception is
            // swallowed, so local sign-out still proceeds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _serviceProvider.GetRequiredService<IAccountService>().LogoutAsync(timeout.Token);
        }
        catch
        {
            // Continuer la déconnexion locale.
        }

        // Raised only after tabs are closed and the logout attempt has finished, failed or timed
        // out.
        SignOutRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-evaluated on each access: the first window whose DataContext is this instance, or null
    /// when none matches, in which case dialogs are given a null owner.
    /// </summary>
    private Window? Owner => System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == this);

    private void ShowCompany()
    {
        var company = _workspace?.CurrentCompany;
        // For a company named N with code C, the footer reads "Dossier : N (C)" and the title is
        // AppName, " – ", then N.
        CompanySummary = company is null ? "Aucun dossier ouvert" : $"Dossier : {company.Name} ({company.Code})";
        Title = company is null ? AppName : $"{AppName} – {company.Name}";
    }

    /// <summary>
    /// Any failure, including an unregistered exercise service (GetRequiredService throws inside
    /// the try), resets the label to its neutral default instead of propagating.
    /// </summary>
    private async Task RefreshExerciceSummaryAsync()
    {
        try
        {
            var exercices = await _serviceProvider.GetRequiredService<IExerciceService>().GetExercicesAsync();
            // If several exercises are flagged open, only the first in the order returned by the
            // service is shown.
            var open = exercices.FirstOrDefault(e => e.IsOpen);
            ExerciceSummary = open is null
                ? "Aucun exercice ouvert"
                : $"Exercice en cours : {open.Label} ({open.StartDate:d} – {open.EndDate:d})";
        }
        catch
        {
            ExerciceSummary = "Exercice";
        }
    }

    /// <summary>
    /// Handles the picker outcome: a null outcome means cancel, a null company inside it means the
    /// user asked to create one, and choosing the already open company only informs. Any other
    /// choice switches company.
    /// </summary>
    private async Task ChangeCompanyAsync()
    {
        CompanyDto? company;
        try
        {
            // The ! relies on ChangeCompanyCommand being enabled only when a workspace exists.
            var current = _workspace!.CurrentCompany;
            var companies = await _workspace.GetCompaniesAsync();
            var outcome = CompanyDialogs.Choose(companies, current?.Id, Owner, null, false, _access.IsAdmin);
            if (outcome is null)
                return;

            company = outcome.Company;
            if (company is null)
            {
                await NewCompanyAsync();
                return;
            }
            if (company.Id == current?.Id)
            {
                _notifications.Information($"Le dossier « {company.Name} » est déjà ouvert.", "Dossier");
                return;
            }

            // Errors from the list load or the picker are caught below; SwitchCompanyAsync reports
            // its own open failures separately.
            await SwitchCompanyAsync(company.Name, () => _workspace!.OpenAsync(company.Id));
        }
        catch (Exception exception)
        {
            _notifications.Error($"La liste des dossiers n'a pas pu être chargée : {exception.GetBaseException().Message}", "Dossier");
        }
    }

    /// <summary>
    /// Reached from NewCompanyCommand and from the picker; both paths require a workspace, which
    /// the ! in the callback relies on.
    /// </summary>
    private async Task NewCompanyAsync()
    {
        var request = CompanyDialogs.NewCompany(false, Owner);
        if (request is null)
            return;

        await SwitchCompanyAsync(request.Name, () => _workspace!.CreateAsync(request));
    }

    /// <summary>
    /// Ouvre un dossier (existant ou nouveau) puis rafraîchit l'affichage.
    /// </summary>
    private async Task SwitchCompanyAsync(string targetName, Func<Task<CompanyDto>> open)
    {
        // Tabs are closed before the company is opened; refusing leaves the current company and
        // all its tabs untouched.
        if (!await CloseTabsAsync($"pour ouvrir le dossier « {targetName} »"))
            return;

        try
        {
            // open is either OpenAsync or CreateAsync; the success message uses the returned
            // company's name rather than targetName.
            var company = await open();
            ShowCompany();
            await RefreshExerciceSummaryAsync();
            _notifications.Success($"Dossier « {company.Name} » ouvert.", "Dossier");
        }
        catch (Exception exception)
        {
            _notifications.Error($"Le dossier « {targetName} » n'a pas pu être ouvert : {exception.GetBaseException().Message}", "Dossier");
        }
    }

    /// <summary>
    /// Ferme tous les onglets ouverts hors Accueil. Renvoie false si l'utilisateur refuse
    /// (les onglets restent ouverts et l'action est annulée).
    /// </summary>
    private async Task<bool> CloseTabsAsync(string? reason = null)
    {
        // Snapshot with ToList so the loop can close tabs, which may change Tabs, without breaking
        // the enumeration.
        var closable = Tabs.Where(t => t.CanClose).ToList();
        if (closable.Count > 0)
        {
            // With 3 closable tabs and reason "pour vous déconnecter", the text reads "Les 3
            // onglet(s) ouvert(s) seront fermés pour vous déconnecter."; with no reason, it reads
            // "Fermer les 3 onglet(s) ouvert(s) ?". With no closable tab there is no prompt and
            // the method goes straight on to return true.
            var question = reason is null ? $"Fermer les {closable.Count} onglet(s) ouvert(s) ?" : $"Les {closable.Count} onglet(s) ouvert(s) seront fermés {reason}.";
            // Any answer other than Yes, including closing the box, returns false with every tab
            // still open.
            if (MessageBox.Show(Owner, $"{question} Les modifications non enregistrées seront perdues.\n\nContinuer ?",
                    "Dossier", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) != MessageBoxResult.Yes)
            {
                return false;
            }
        }

        // Passes false, because the user has already confirmed above.
        foreach (var tab in closable)
            await tab.Close(false);

        // Puts focus back on Home; null if no tab carries the Home key.
        SelectedTab = Tabs.FirstOrDefault(t => t.TabKey == HomeTabKey);
        return true;
    }

    /// <summary>
    /// Vues ouvrables depuis un menu ou un raccourci, par nom de menu : "CustomersList",
    /// "SuppliersList", "ProductsList", "CounterSale", ...
    /// </summary>
    private Dictionary<string, ViewDescriptor> BuildViewRegistry()
    {
        // Keys are the menu names shared with OpenMenu, CanOpenMenu, favorites and
        // DefaultFavorites. Most entries build their view model with ActivatorUtilities, which
        // uses the extra arguments given (a type, a callback, a report key) and fills the
        // remaining constructor parameters from the service provider. Report entries go through
        // Report(key), so their title and tab key come from ReportDefinitions.
        return new Dictionary<string, ViewDescriptor>(StringComparer.OrdinalIgnoreCase)
        {
            ["CompanyCard"] = new("Fiche de la société", () => _serviceProvider.GetService<CompanyCardView>()!, IconPath("Company_Icon.png")),
            ["CustomersList"] = new("Clients", () => CreateThirdList(ThirdType.Customer), IconPath("Customers_Icon.png")),
            ["SuppliersList"] = new("Fournisseurs", () => CreateThirdList(ThirdType.Supplier), IconPath("Providers_Icon.png")),
            ["ProductsList"] = new("Produits", CreateProductList, IconPath("Product_List_Icon.png")),
            ["StockMovement"] = new("Mouvements de stock",
                () => new StockMovementView(ActivatorUtilities.CreateInstance<StockMovementViewModel>(_serviceProvider)), IconPath("Warehouse_icon.png")),
            ["CustomerDocumentsList"] = new("Pièces clients", () => CreateDocumentList(ThirdType.Customer), IconPath("Sales_Icon.png")),
            ["SupplierDocumentsList"] = new("Pièces fournisseurs", () => CreateDocumentList(ThirdType.Supplier), IconPath("Purchases_Icon.png")),
            ["Parameters"] = new("Paramétrage",
                () => new ParametersView(ActivatorUtilities.CreateInstance<ParametersViewModel>(_serviceProvider)), IconPath("Gestion_Icon.png")),
            ["Exercices"] = new("Exercices", CreateExerciceList, IconPath("Folder_Icon.png")),
            ["UserList"] = new("Utilisateurs", () => new AccountManagementView(ActivatorUtilities.CreateInstance<AccountManagementViewModel>(_serviceProvider)), IconPath("Icon_Users.png")),
            ["CommercialsList"] = new("Commercials", () => new AccountManagementView(ActivatorUtilities.CreateInstance<AccountManagementViewModel>(_serviceProvider)), IconPath("Icon_Users.png")),
            ["Reminders"] = new("Relances clients", () => new ReminderListView(ActivatorUtilities.CreateInstance<ReminderListViewModel>(_serviceProvider)), IconPath("Icon_Customer_Alert.png")),
            ["CounterSale"] = new("Caisse", () => new CounterSaleView(ActivatorUtilities.CreateInstance<CounterSaleViewModel>(_serviceProvider,
                new Action<DocumentType, Guid?, Action>(OpenDocumentCard))), IconPath("Icon_Caisse.png")),
            ["AuditLog"] = new("Journal d'audit", () => new AuditLogView(ActivatorUtilities.CreateInstance<AuditLogViewModel>(_serviceProvider)), IconPath("OrderHistory_Icon.png")),
            ["DashboardCharts"] = new("Tableau de bord", () => new DashboardChartsView(ActivatorUtilities.CreateInstance<DashboardChartsViewModel>(_serviceProvider,
                new Action<string, ReportPreset>(OpenReport))), IconPath("Icon_Dashboard.png")),
            ["OrderState"] = Report("OrderState"),
            ["OrderBacklogState"] = Report("OrderBacklogState"),
            ["InvoiceState"] = Report("InvoiceState"),
            ["SituationState"] = Report("SituationState"),
            ["SalesState"] = Report("SalesState"),
            ["PaymentState"] = Report("PaymentState"),
            ["TavRasState"] = Report("TavRasState"),
            ["ProductMarginState"] = Report("ProductMarginState"),
            ["TradeCommissionState"] = Report("TradeCommissionState"),
        };
    }

    /// <summary>
    /// Chemin d'une icône embarquée dans l'application.
    /// </summary>
    private static string IconPath(string fileName) => $"/{AssemblyName};component/Icons/{fileName}";

    /// <summary>
    /// Fenêtre « À propos » : l'environnement y est présenté par rubriques, dans l'ordre de lecture.
    /// </summary>
    private void ShowAbout()
    {
        var updates = _serviceProvider.GetRequiredService<IUpdateService>();
        var settings = ConnectionSettings.Load();
        var company = _workspace?.CurrentCompany;
        // Rows are shown in array order; the connection row reveals the API base URL only in
        // remote mode.
        var rows = new[]
        {
            ("Connexion", settings.Mode == ClientMode.Remote
                ? $"serveur {settings.ApiBaseUrl}"
                : "base locale (ce poste)"),
            ("Dossier ouvert", company is null ? "aucun" : $"{company.Name} ({company.Code})"),
            ("Utilisateur", ConnectedUser.Length > 0 ? ConnectedUser : "—"),
            ("Environnement", $".NET {Environment.Version} · Windows {Environment.OSVersion.Version}"),
        };
        new AboutWindow(updates.CurrentVersion.ToString(3), rows, AppLogging.Folder,
            _serviceProvider.GetRequiredService<IPrintService>().TemplatesFolder) { Owner = Owner }.ShowDialog();
    }

    /// <summary>
    /// Fenêtre de licence. Si la licence a changé, on propose de se déconnecter : les modules
    /// de la nouvelle licence s'appliquent à la prochaine ouverture de session.
    /// </summary>
    private async Task ShowLicenseAsync()
    {
        // ShowDialog blocks until the license window closes. Only a changed license leads to the
        // sign-out offer; answering No keeps the session with its current modules.
        var window = new LicenseWindow(_serviceProvider.GetRequiredService<LicenseCoordinator>(), _access.IsAdmin)
        { Owner = Owner };
        window.ShowDialog();
        if (!window.Changed)
            return;
        if (MessageBox.Show(Owner,
                "Les modules de la nouvelle licence sont appliqués à la prochaine ouverture de session.\n\nSe déconnecter maintenant ?",
                "Licence", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            await SignOutAsync();
    }

    /// <summary>
    /// Ouvre (ou ramène au premier plan) l'onglet de l'état demandé et lui applique le préréglage.
    /// </summary>
    private void OpenReport(string key, ReportPreset preset)
    {
        // OpenMenu applies CanOpenMenu and opens or focuses the report tab, which is keyed by the
        // report's menu title; the lookup below finds it by that same title. If the user lacks the
        // right, no tab exists and the preset is skipped without a message.
        OpenMenu(key);
        string? title = ReportDefinitions.MenuTitle(key);
        var panel = Tabs.FirstOrDefault(t => t.TabKey == title)?.ViewModel as ReportViewModel;
        panel?.ApplyPreset(preset);
    }

    /// <summary>Vue d'un état, d'après sa définition.</summary>
    private ViewDescriptor Report(string key)
        => new(ReportDefinitions.MenuTitle(key),
            () => new ReportView(ActivatorUtilities.CreateInstance<ReportViewModel>(_serviceProvider,
                key, new Action<DocumentType, Guid?, Action>(OpenDocumentCard))), IconPath("Icon_State.png"));

    private ExerciceListView CreateExerciceList()
    {
        // The exercise list receives a callback that, when invoked, refreshes the footer exercise
        // label (not awaited) and the dashboard.
        var viewModel = ActivatorUtilities.CreateInstance<ExerciceListViewModel>(_serviceProvider,
            new Action(() => { _ = RefreshExerciceSummaryAsync(); RefreshDashboard(); }));
        return new ExerciceListView(viewModel);
    }

    private ThirdListView CreateThirdList(ThirdType type)
    {
        // The opener captures the list's third type, so every card opened from the customer list
        // is a customer card and gets the list's refresh callback.
        Action<ThirdDto?, Action> openCard = (third, onSaved) => OpenThirdCard(type, third, onSaved);
        var viewModel = ActivatorUtilities.CreateInstance<ThirdListViewModel>(_serviceProvider, type, openCard);
        return new ThirdListView(viewModel);
    }

    /// <summary>
    /// Ouvre (ou ramène au premier plan) la fiche d'un tiers. <paramref name="third"/> nul =
    /// nouvelle fiche. <paramref name="onSaved"/> est appelé après chaque enregistrement, pour
    /// rafraîchir la liste dont l'onglet est parti.
    /// </summary>
    private void OpenThirdCard(ThirdType type, ThirdDto? third, Action onSaved)
        => OpenCard("Third", third?.Id, onSaved,
            create: () =>
            {
                // The card view model receives the third type; an existing third is loaded from
                // the DTO handed in, while a null third leaves a blank card.
                var card = ActivatorUtilities.CreateInstance<ThirdCardViewModel>(_serviceProvider, type);
                if (third is not null)
                    card.Load(third);
                return (card, new ThirdCardView(card));
            },
            recent: (id, title) => new RecentItem(GlobalSearchKind.Third, id, title, DateTime.Now, ThirdType: type),
            iconPath: IconPath(type == ThirdType.Customer ? "Customer_Icon.png" : "Provider_Icon.png"));

    private ProductListView CreateProductList()
    {
        Action<ProductDto?, Action> openCard = (product, onSaved) => OpenProductCard(product, onSaved);
        var viewModel = ActivatorUtilities.CreateInstance<ProductListViewModel>(_serviceProvider, openCard);
        return new ProductListView(viewModel);
    }

    /// <summary>
    /// Ouvre (ou ramène au premier plan) la fiche d'un produit. <paramref name="product"/> nul =
    /// nouvelle fiche.
    /// </summary>
    private void OpenProductCard(ProductDto? product, Action onSaved)
        => OpenCard("Product", product?.Id, onSaved,
            create: () =>
            {
                // Same pattern as third cards, without a type argument.
                var card = ActivatorUtilities.CreateInstance<ProductCardViewModel>(_serviceProvider);
                if (product is not null)
                    card.Load(product);
                return (card, new ProductCardView(card));
            },
            recent: (id, title) => new RecentItem(GlobalSearchKind.Product, id, title, DateTime.Now),
            iconPath: IconPath("Product_Icon.png"));

    /// <summary>
    /// Ctrl+N : crée ce qui correspond à l'écran en cours — la même fiche vierge que le menu.
    /// </summary>
    private void NewCardLikeSelected()
    {
        // Matches on the selected tab's view model type; on any other tab (lists, reports, Home)
        // the command does nothing. New cards get an empty save callback, so no list refreshes
        // when they are saved.
        switch (SelectedTab?.ViewModel)
        {
            case ProductCardViewModel:
                OpenProductCard(null, () => { });
                break;
            case ThirdCardViewModel third:
                OpenThirdCard(third.Type, null, () => { });
                break;
            case DocumentCardViewModel document:
                OpenDocumentCard(document.Type, null, () => { });
                break;
        }
    }

    /// <summary>
    /// Recherche globale : ouvre directement la fiche choisie.
    /// </summary>
    private async Task GlobalSearchAsync()
    {
        var viewModel = ActivatorUtilities.CreateInstance<GlobalSearchViewModel>(_serviceProvider);
        var window = new GlobalSearchWindow(viewModel) { Owner = Owner };
        window.ShowDialog();

        // Chosen is null when the search window is closed without a selection.
        var chosen = window.Chosen;
        if (chosen is not null)
            await OpenItemAsync(chosen.Kind, chosen.Id, chosen.ThirdType, chosen.DocumentType);
    }

    /// <summary>
    /// Ouvre la fiche d'un résultat de recherche ou d'un élément de l'historique.
    /// <paramref name="documentType"/> n'est demandé que pour un document. Le module sous
    /// licence est vérifié avant l'ouverture ; une fiche qui n'existe plus est retirée de
    /// l'historique.
    /// </summary>
    private async Task OpenItemAsync(GlobalSearchKind kind, Guid id, ThirdType? thirdType, DocumentType? documentType)
    {
        // Used to re-read a third or product by id before opening it, which is how records that no
        // longer exist are detected.
        var browse = _serviceProvider.GetRequiredService<IBrowseService>();
        try
        {
            var found = true;
            switch (kind)
            {
                case GlobalSearchKind.Third:
                    // For a third, the licensed module depends on its type: customers need the
                    // sales license and suppliers the purchase license.
                    if (thirdType is null || _access.IsLicensed(thirdType == ThirdType.Customer ? "SALES_MODULE" : "PURCHASE_MODULE"))
                    {
                        // With no third type, the license test is skipped, nothing opens and found
                        // stays true, so the entry is kept.
                        if (thirdType is not null)
                        {
                            if (await browse.GetThirdAsync(id) is { } third)
                                OpenThirdCard(thirdType.Value, third, () => { });
                            else
                                found = false;
                        }
                    }
                    else
                        _notifications.Warning("Ce module n'est pas inclus dans votre licence.", "Licence");
                    break;
                case GlobalSearchKind.Product:
                    // Products only need HasProductsModule, so any of the four modules is enough.
                    if (HasProductsModule)
                    {
                        if (await browse.GetProductAsync(id) is { } product)
                            OpenProductCard(product, () => { });
                        else
                            found = false;
                    }
                    else
                        _notifications.Warning("Ce module n'est pas inclus dans votre licence.", "Licence");
                    break;
                case GlobalSearchKind.Document:
                    // Documents are opened by id without a prior fetch, so found stays true here;
                    // the side of the document type decides which license is checked.
                    if (documentType is not null
                        && !_access.IsLicensed(DocumentTypeRules.Side(documentType.Value) == ThirdType.Customer ? "SALES_MODULE" : "PURCHASE_MODULE"))
                        _notifications.Warning("Ce module n'est pas inclus dans votre licence.", "Licence");
                    else if (documentType is not null)
                        OpenDocumentCard(documentType.Value, id, RefreshDashboard);
                    break;
            }

            // Only reached for a third or product whose fetch returned null; ApplyNavigation then
            // rebuilds the drawer from the updated preferences.
            if (!found)
            {
                // La fiche a disparu : on la retire de l'historique.
                ApplyNavigation(NavigationStore.Forget(CurrentCompanyId, id));
                _notifications.Warning("Cette fiche n'existe plus.", "Ouverture");
            }
        }
        catch (Exception exception)
        {
            _notifications.Error($"La fiche n'a pas pu être ouverte : {exception.GetBaseException().Message}", "Ouverture");
        }
    }

    #region tiroir (raccourcis favoris, récents, personnalisation)

    /// <summary>
    /// Vrai si l'historique contient au moins une fiche.
    /// </summary>
    public bool HasRecents => Recents.Count > 0;

    public RelayCommand OpenRecentCommand { get; private set; } = null!;
    public RelayCommand CustomizeFavoritesCommand { get; private set; } = null!;

    /// <summary>
    /// Null both when there is no workspace and when no company is open; NavigationStore receives
    /// it as is.
    /// </summary>
    private Guid? CurrentCompanyId => _workspace?.CurrentCompany?.Id;

    /// <summary>
    /// Raccourcis proposables comme favoris : seules les vues que l'utilisateur peut réellement
    /// ouvrir (<see cref="CanOpenMenu"/>), triées par titre.
    /// </summary>
    private IReadOnlyList<FavoriteShortcut> FavoriteCandidates()
    {
        // Only names that pass CanOpenMenu are offered. Among entries with the same title, the
        // first in dictionary order is kept. The rest are then sorted by title, ignoring case
        // under the current culture.
        return ViewRegistry
            .Where(view => CanOpenMenu(view.Key))
            .Select(view => new FavoriteShortcut(view.Key, view.Value.Title))
            .DistinctBy(view => view.Title)
            .OrderBy(view => view.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private void InitializeNavigation()
    {
        // Parameters of any other type are ignored; recents open through the same path as search
        // results, including license checks and the removal of missing records.
        OpenRecentCommand = new RelayCommand(async item =>
        {
            if (item is RecentItem recent)
                await OpenItemAsync(recent.Kind, recent.Id, recent.ThirdType, recent.DocumentType);
        });
        CustomizeFavoritesCommand = new RelayCommand(_ => CustomizeFavorites());
        ApplyNavigation(NavigationStore.Load(CurrentCompanyId));
    }

    /// <summary>
    /// Reflète les préférences de navigation du dossier courant dans les collections affichées.
    /// Un favori qui ne correspond plus à une vue disponible (module retiré de la licence, droits
    /// changés) est ignoré.
    /// </summary>
    private void ApplyNavigation(NavigationPreferences preferences)
    {
        // Rebuilt on every call, so license or rights changes take effect the next time navigation
        // is applied.
        var candidates = FavoriteCandidates().ToDictionary(view => view.ViewName, StringComparer.OrdinalIgnoreCase);

        Favorites.Clear();
        // A null favorites list means no choice has been saved yet, so DefaultFavorites apply. The
        // stored order is kept and names that are not candidates are skipped. For example, a
        // purchases-only license drops CustomersList and CustomerDocumentsList from the defaults.
        foreach (string name in preferences.Favorites ?? DefaultFavorites)
        {
            if (candidates.TryGetValue(name, out var shortcut))
                Favorites.Add(shortcut);
        }

        // Recents are copied unfiltered and in stored order.
        Recents.Clear();
        foreach (var recent in preferences.Recents)
            Recents.Add(recent);

        // HasRecents is computed from Recents, so its change is announced by hand once the
        // collection is rebuilt.
        RaisePropertyChanged(nameof(HasRecents), false);
    }

    /// <summary>
    /// Mémorise une fiche ouverte dans l'historique du dossier courant.
    /// </summary>
    private void RememberRecent(RecentItem item) => ApplyNavigation(NavigationStore.Remember(CurrentCompanyId, item));

    /// <summary>
    /// Ouvre la boîte de sélection puis reflète le choix dans le tiroir.
    /// </summary>
    private void CustomizeFavorites()
    {
        var candidates = FavoriteCandidates();
        var selected = new List<string>();
        // Current favorites are the dialog's initial selection. window.Selected is stored only
        // when the dialog returns true, and is filtered again by ApplyNavigation before it is
        // shown.
        selected.AddRange(Favorites.Select(f => f.ViewName));
        var window = new FavoritesWindow(candidates, selected) { Owner = Owner };
        if (window.ShowDialog() == true)
            ApplyNavigation(NavigationStore.SetFavorites(CurrentCompanyId, window.Selected));
    }

    #endregion // tiroir

    private DocumentListView CreateDocumentList(ThirdType side)
    {
        // Cards opened from a document list receive that list's own save callback, so the list
        // refreshes after each save.
        Action<DocumentType, Guid?, Action> openCard = (type, id, onSaved) => OpenDocumentCard(type, id, onSaved);
        var viewModel = ActivatorUtilities.CreateInstance<DocumentListViewModel>(_serviceProvider, side, openCard);
        return new DocumentListView(viewModel);
    }

    /// <summary>
    /// Ouvre (ou ramène au premier plan) une pièce. <paramref name="id"/> nul = nouvelle pièce de
    /// ce type.
    /// </summary>
    private void OpenDocumentCard(DocumentType type, Guid? id, Action onSaved)
        => OpenCard("Document", id, onSaved,
            create: () =>
            {
                // Une pièce issue de celle-ci (conversion) s'ouvre dans son propre onglet.
                Action<CommercialDocumentDto> documentSaved = document =>
                    OpenDocumentCard(document.Type, document.Id, onSaved);
                // documentSaved is handed to the card. When it is invoked with another document,
                // that document opens in its own tab with the same onSaved, so the originating
                // list still refreshes.
                var card = ActivatorUtilities.CreateInstance<DocumentCardViewModel>(_serviceProvider, type, documentSaved);
                // Without an id the card stays blank, ready for a new document of this type.
                if (id.HasValue)
                    card.Open(id.Value);
                return (card, new DocumentCardView(card));
            },
            recent: (documentId, title) => new RecentItem(GlobalSearchKind.Document, documentId, title, DateTime.Now, DocumentType: type),
            iconPath: IconPath("Invoice_Icon.png"));

    /// <summary>
    /// Factorise l'ouverture des fiches : réutilise l'onglet déjà ouvert pour l'élément, crée et
    /// ouvre un nouvel onglet sinon. La clé d'onglet suit le type ET l'identifiant de l'élément.
    /// Le titre de l'onglet et l'entrée d'historique suivent le titre de la fiche, par exemple
    /// après son premier enregistrement.
    /// </summary>
    private void OpenCard(string kind, Guid? id, Action onSaved, Func<(ICardViewModel ViewModel, UserControl View)> create,
        Func<Guid, string, RecentItem>? recent = null, string? iconPath = null)
    {
        // A null id gets a random suffix, so each "new" request opens its own tab. A known id gets
        // kind:id, so reopening the same product focuses its tab. The kind prefix keeps a third
        // and a product with equal ids apart.
        string key = id is null ? $"{kind}:new:{Guid.NewGuid():N}" : CardTabKey(kind, id.Value);
        // Refocusing an existing tab skips create, so the card is neither rebuilt nor reloaded and
        // no history entry is written.
        if (Tabs.FirstOrDefault(t => t.TabKey == key) is { } existing)
        {
            SelectedTab = existing;
            return;
        }

        // create returns the view model and its view together; the view model must be an
        // ICardViewModel for the title, save, delete and close events wired below.
        var item = create();
        var viewModel = item.ViewModel;
        var view = item.View;
        // The tab opens with the card's current title; later title changes are mirrored by the
        // handler below.
        var tab = Tabs.AddOrSelect(view, viewModel.TabTitle, key, true, iconPath);
        Guid? itemId = id;

        // Reads itemId when called, so after the first save of a new card it records the saved id;
        // a new card is not recorded before it has been saved.
        void Remember()
        {
            if (recent is not null && itemId is Guid rememberedId)
                RememberRecent(recent(rememberedId, viewModel.TabTitle));
        }

        Remember();
        // Only TabTitle changes are handled: the header is updated and the history entry is
        // rewritten with the new title.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ICardViewModel.TabTitle))
                return;
            tab.TabTitle = viewModel.TabTitle;
            Remember(); // l'entrée est identifiée par fiche : elle prend le bon titre
        };
        // On save the tab is rekeyed to kind:savedId, so a later request for the same record finds
        // this tab instead of opening a second one. The history entry and the caller's callback
        // follow.
        viewModel.Saved += (_, savedId) =>
        {
            tab.TabKey = CardTabKey(kind, savedId);
            itemId = savedId;
            Remember();
            onSaved();
        };
        // Uses Close(true), whereas deletion below uses Close(false), the same value
        // CloseTabsAsync passes after its own confirmation.
        viewModel.CloseRequested += async (_, _) => await tab.Close(true);
        // On deletion, the record is removed from history if it had an id, the source list is
        // refreshed through onSaved, and then the tab closes.
        viewModel.Deleted += async (_, _) =>
        {
            if (itemId is Guid deletedId)
                ApplyNavigation(NavigationStore.Forget(CurrentCompanyId, deletedId));
            onSaved();
            await tab.Close(false);
        };
        SelectedTab = tab;
    }

    /// <summary>
    /// Shared by the initial key and the rekey on save, so both produce the same string for one
    /// record.
    /// </summary>
    private static string CardTabKey(string kind, Guid id) => $"{kind}:{id}";

    /// <summary>
    /// Sauvegarde du dossier courant dans un fichier <c>.flow</c>. Dossier par défaut : le
    /// sous-dossier <c>Dossiers</c> du dossier de sauvegarde local, créé au besoin.
    /// </summary>
    private async Task BackUpCompanyAsync(ICompanyArchiveService archives)
    {
        // The base folder is the backup service's default when that service is registered,
        // otherwise SmartManagement/Sauvegardes under My Documents. Company archives go into its
        // Dossiers subfolder.
        string defaultFolder = Path.Combine(
            _serviceProvider.GetService<IDatabaseBackupService>()?.DefaultFolder
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SmartManagement", "Sauvegardes"),
            "Dossiers");
        // Creates the folder if it is missing, so the save dialog can start there.
        Directory.CreateDirectory(defaultFolder);

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Sauvegarder le dossier courant",
            InitialDirectory = defaultFolder,
            FileName = $"{_workspace?.CurrentCompany?.Code} {DateTime.Now:yyyyMMdd-HHmm}.flow",
            DefaultExt = ".flow",
            Filter = "Dossier SmartManagement (*.flow)|*.flow",
        };
        // Cancelling leaves before the archive service is called. The suggested file name is the
        // company code, a space, then the local time as yyyyMMdd-HHmm.
        if (dialog.ShowDialog(Owner) != true)
            return;

        try
        {
            // The wait cursor is reset in finally whatever the outcome.
            Mouse.OverrideCursor = Cursors.Wait;
            var backup = await archives.BackupCompanyAsync();
            // The whole archive is built in memory first and then written to the chosen path,
            // replacing any existing file of that name.
            await File.WriteAllBytesAsync(dialog.FileName, backup.Content);
            _notifications.Success(
                $"Sauvegarde du dossier « {backup.Info.Name} » créée :\n{dialog.FileName}",
                "Sauvegarde");
        }
        catch (Exception exception)
        {
            _notifications.Error($"La sauvegarde du dossier a échoué : {exception.GetBaseException().Message}",
                "Sauvegarde");
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Restauration d'un fichier <c>.flow</c>. L'aperçu montre le dossier contenu dans le
    /// fichier ET le dossier qu'il remplacera, ce qui évite de se tromper sur un dossier de
    /// même code dans une même base.
    /// </summary>
    private async Task RestoreCompanyAsync(ICompanyArchiveService archives)
    {
        // Same folder rule as the company backup, but nothing is created here; the dialog starts
        // in the archive subfolder only if it already exists.
        string defaultFolder = _serviceProvider.GetService<IDatabaseBackupService>()?.DefaultFolder
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SmartManagement", "Sauvegardes");
        string archiveFolder = Path.Combine(defaultFolder, "Dossiers");

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Restaurer un dossier",
            InitialDirectory = Directory.Exists(archiveFolder) ? archiveFolder : null,
            Filter = "Dossier SmartManagement (*.flow)|*.flow|Tous les fichiers (*.*)|*.*",
        };
        if (dialog.ShowDialog(Owner) != true)
            return;

        bool signOut = false;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The file is read once and the same bytes are sent to both the preview and the
            // restore.
            byte[] content = await File.ReadAllBytesAsync(dialog.FileName);
            // A null ReplacedCompanyId in the preview means the archive will be added as a new
            // company rather than replace one.
            var preview = await archives.PreviewRestoreAsync(content);
            string target = preview.ReplacedCompanyId is null
                ? $"Le dossier « {preview.Backup.Name} » sera ajouté à cette base."
                : $"Le dossier « {preview.ReplacedCompanyName} » ({preview.ReplacedCompanyCode}) sera remplacé par « {preview.Backup.Name} ».";
            // True when the replaced company is the open one; only then are tabs closed first and
            // the user signed out afterwards.
            bool replacesCurrent = preview.ReplacedCompanyId == _workspace?.CurrentCompany?.Id;
            // The default button is No, and any answer but Yes stops before anything is changed.
            if (MessageBox.Show(Owner, $"{target}\n\n"
                    + $"Sauvegarde du {preview.Backup.CreatedAt:dd/MM/yyyy à HH:mm}.\n\n"
                    + $"{preview.Backup.ThirdCount} tiers, {preview.Backup.ProductCount} articles, "
                    + $"{preview.Backup.DocumentCount} pièces, {preview.Backup.PaymentCount} règlements "
                    + $"et {preview.Backup.ExerciceCount} exercices.\n\n"
                    + "Une copie de sécurité du dossier remplacé sera créée avant la restauration."
                    + (replacesCurrent ? "\nVous serez ensuite déconnecté." : "")
                    + "\n\nContinuer ?",
                    "Restaurer un dossier", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // Declining to close tabs stops the restore before anything is written.
            if (replacesCurrent && !await CloseTabsAsync("pour restaurer le dossier courant"))
                return;

            var result = await archives.RestoreCompanyAsync(content);
            // Sign-out is needed only when the open company itself was replaced; adding a company
            // or replacing another one ends with a notification.
            if (result.Replaced && replacesCurrent)
            {
                // Le dossier ouvert a été remplacé : il faut se reconnecter.
                MessageBox.Show(Owner,
                    $"Le dossier a été restauré.\n\nCopie de sécurité :\n{result.SafetyCopyPath}\n\nReconnectez-vous.",
                    "Restaurer un dossier", MessageBoxButton.OK, MessageBoxImage.Information);
                signOut = true;
            }
            else
            {
                _notifications.Success(
                    result.Replaced
                        ? $"Le dossier « {result.Name} » a été restauré."
                        : $"Le dossier « {result.Name} » a été ajouté.",
                    "Restaurer un dossier", TimeSpan.FromSeconds(8));
            }
        }
        catch (Exception exception)
        {
            _notifications.Error($"La restauration du dossier a échoué : {exception.GetBaseException().Message}",
                "Restaurer un dossier");
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Runs after finally, so the wait cursor is already reset before sign-out asks anything.
        if (signOut)
            await SignOutAsync();
    }

    /// <summary>
    /// Sauvegarde de la base de données entière dans un fichier <c>.bak</c>.
    /// </summary>
    private async Task BackUpAsync(IDatabaseBackupService backups)
    {
        // Works on the whole database and creates the default folder if it is missing.
        string defaultFolder = backups.DefaultFolder;
        Directory.CreateDirectory(defaultFolder);

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Sauvegarder la base de données",
            InitialDirectory = defaultFolder,
            FileName = $"SmartManagement-{DateTime.Now:yyyyMMdd-HHmm}.bak",
            DefaultExt = ".bak",
            Filter = "Sauvegarde SmartManagement (*.bak)|*.bak",
        };
        if (dialog.ShowDialog(Owner) != true)
            return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // BackupAsync runs on a thread-pool thread through Task.Run while the busy indicator
            // is shown; the result carries the final path and size.
            var result = await this.WithBusyAsync("Sauvegarde de la base de données en cours…", () => Task.Run(() => backups.BackupAsync(dialog.FileName)));
            // Size in mebibytes with one decimal: 5,242,880 bytes shows as 5.0.
            _notifications.Success(
                $"Sauvegarde créée ({result.SizeBytes / 1_048_576.0:N1} Mo) :\n{result.FilePath}",
                "Sauvegarde", TimeSpan.FromSeconds(10));
        }
        catch (Exception exception)
        {
            _notifications.Error($"La sauvegarde a échoué : {exception.GetBaseException().Message}", "Sauvegarde");
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Restauration d'une sauvegarde (remplace toutes les données). L'utilisateur est ensuite
    /// déconnecté : les données affichées sont celles d'avant la restauration.
    /// </summary>
    private async Task RestoreAsync(IDatabaseBackupService backups)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Restaurer une sauvegarde",
            InitialDirectory = Directory.Exists(backups.DefaultFolder) ? backups.DefaultFolder : null,
            Filter = "Sauvegarde SmartManagement (*.bak)|*.bak|Tous les fichiers (*.*)|*.*",
        };
        if (dialog.ShowDialog(Owner) != true)
            return;

        var file = new FileInfo(dialog.FileName);
        // The confirmation names the file and its last write time and defaults to No. A Yes still
        // goes through CloseTabsAsync, and a refusal at either step ends the method.
        bool confirmed = MessageBox.Show(Owner,
            $"Toutes les données actuelles (tous les dossiers) vont être remplacées par celles de la sauvegarde :\n\n"
            + $"{file.Name}\ndu {file.LastWriteTime:dd/MM/yyyy à HH:mm}\n\n"
            + "Une copie de la base actuelle est faite avant, pour pouvoir revenir en arrière. "
            + "Vous serez ensuite déconnecté.\n\nRestaurer cette sauvegarde ?",
            "Restaurer", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        if (confirmed)
            confirmed = await CloseTabsAsync("pour restaurer la sauvegarde");
        if (!confirmed)
            return;

        // Assigned only inside the try; the catch returns, so the code after finally always has a
        // value.
        DatabaseRestoreDto result;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Runs off the UI thread; a failure is reported as leaving the database unchanged and
            // returns before any sign-out.
            result = await this.WithBusyAsync("Restauration de la base de données en cours…", () => Task.Run(() => backups.RestoreAsync(file.FullName)));
        }
        catch (Exception exception)
        {
            _notifications.Error($"La restauration a échoué, la base n'a pas été modifiée : {exception.GetBaseException().Message}", "Restaurer");
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Shows the path of the copy made before the restore, then signs out; the tabs were
        // already closed above, so SignOutAsync normally continues without asking again.
        MessageBox.Show(Owner,
            $"La sauvegarde a été restaurée.\n\nCopie de la base remplacée :\n{result.SafetyBackup.FilePath}\n\nReconnectez-vous.",
            "Restaurer", MessageBoxButton.OK, MessageBoxImage.Information);
        await SignOutAsync();
    }

    /// <summary>
    /// Modifie les paramètres de connexion aux données (mode poste / client-serveur). Pris en
    /// compte à la prochaine ouverture de session.
    /// </summary>
    private void EditConnection()
    {
        // New settings are saved only when the mode window returns true, and apply only after the
        // next sign-in.
        var current = ConnectionSettings.Load();
        var window = new ModeSelectionWindow(current) { Owner = Owner };
        if (window.ShowDialog() != true)
            return;

        try
        {
            new ConnectionSettings(window.SelectedMode, window.ApiBaseUrl).Save();
            _notifications.Information("La connexion sera prise en compte à la prochaine ouverture de session (Dossier › Se déconnecter).", "Connexion");
        }
        catch (Exception exception)
        {
            _notifications.Error($"La connexion n'a pas pu être enregistrée : {exception.GetBaseException().Message}", "Connexion");
        }
    }

    /// <summary>
    /// Builds the pack URIs of embedded icons, in the form "/" + AssemblyName + ";component/Icons/"
    /// + file name.
    /// </summary>
    private static string AssemblyName => typeof(AppViewModel).Assembly.GetName().Name!;

    /// <summary>
    /// Arms are tried in order and the first match wins, so explicit names such as
    /// TradeCommissionState take precedence over the generic report arm and carry the extra sales
    /// check. Anything unmatched, including a null or non-string parameter, requires admin rights.
    /// Names here match case-sensitively, unlike the registry lookup.
    /// </summary>
    private bool CanOpenMenu(object? parameter)
    {
        // Même garde pour l'affichage des menus et pour leur ouverture (OpenMenu).
        var viewName = parameter as string;
        // BackUp, Restore and the company archive items also require their service to be
        // registered, which lets OpenMenu use GetRequiredService for them.
        return viewName switch
        {
            "Password" or "Logs" or "Mail" or "Updates" or "License" or "About" => true,
            "Restore" or "BackUp" => _access.IsAdmin && _serviceProvider.GetService<IDatabaseBackupService>() is not null,
            "BackUpCompany" or "RestoreCompany" => _access.IsAdmin && _workspace?.CurrentCompany is not null && _serviceProvider.GetService<ICompanyArchiveService>() is not null,
            "CommercialsList" => HasSalesModule && _access.IsAdmin,
            "UserList" or "CompanyCard" or "Connection" => _access.IsAdmin,
            "Exercices" => _access.Can(SecurityModule.Parameters, AccessRight.Read),
            "CustomersList" => HasSalesModule && _access.Can(SecurityModule.Thirds, AccessRight.Read),
            "SuppliersList" => HasPurchasesModule && _access.Can(SecurityModule.Thirds, AccessRight.Read),
            "ProductsList" => HasProductsModule && _access.Can(SecurityModule.Products, AccessRight.Read),
            "CustomerDocumentsList" => HasSalesModule && _access.Can(SecurityModule.Documents, AccessRight.Read),
            "SupplierDocumentsList" => HasPurchasesModule && _access.Can(SecurityModule.Documents, AccessRight.Read),
            "StockMovement" => HasStockModule && _access.Can(SecurityModule.Stock, AccessRight.Read),
            "Replenishment" => HasStockModule && HasPurchasesModule && _access.Can(SecurityModule.Stock, AccessRight.Read),
            "Parameters" => _access.Can(SecurityModule.Parameters, AccessRight.Read),
            // Commissions commerciaux : sans objet hors vente.
            "TradeCommissionList" => HasSalesModule && _access.Can(SecurityModule.Parameters, AccessRight.Read),
            "DashboardCharts" or "AccountingExport" => HasProductsModule && _access.Can(SecurityModule.Reports, AccessRight.Read),
            "VatDeductions" => HasPurchasesModule && _access.Can(SecurityModule.Reports, AccessRight.Read),
            "TradeCommissionState" => HasSalesModule && _access.Can(SecurityModule.Reports, AccessRight.Read),
            "Reminders" => HasSalesModule && _access.Can(SecurityModule.Payments, AccessRight.Read),
            "CounterSale" => HasCashDeskModule && _access.Can(SecurityModule.Documents, AccessRight.Read),
            "AuditLog" => _access.IsAdmin,
            not null when ReportDefinitions.Keys.Contains(viewName) => _access.Can(SecurityModule.Reports, AccessRight.Read),
            _ => _access.IsAdmin,
        };
    }

    /// <summary>
    /// Ouvre l'onglet correspondant au menu cliqué.
    /// </summary>
    private void OpenMenu(object? parameter)
    {
        // Garde d'autorité : un item masqué par le tiroir ne doit pas pouvoir ouvrir de
        // fenêtre par un autre déclencheur (menu principal, popup du bandeau…).
        if (!CanOpenMenu(parameter))
            return;

        // Null or blank names become "Onglet", which has no registry entry and so opens a
        // placeholder tab; getting this far with null already required admin rights in
        // CanOpenMenu.
        var viewName = parameter as string;
        if (string.IsNullOrWhiteSpace(viewName))
            viewName = "Onglet";

        // Each special name below returns after its action; only TradeCommissionList and
        // Replenishment lead to tabs, through the Parameters tab and the order cards created.
        if (viewName == "Password")
        {
            bool changed = new ChangePasswordWindow(_serviceProvider.GetRequiredService<IAccountService>()) { Owner = Owner }.ShowDialog() == true;
            if (changed)
                _notifications.Success("Votre mot de passe a été modifié.", "Mot de passe");
            return;
        }

        // Started without awaiting: the async flows report their own errors and reset the cursor,
        // and CanOpenMenu has already checked that the service is registered.
        if (viewName is "BackUp" or "Restore")
        {
            var backups = _serviceProvider.GetRequiredService<IDatabaseBackupService>();
            if (viewName == "BackUp")
                _ = BackUpAsync(backups);
            else
                _ = RestoreAsync(backups);
            return;
        }

        if (viewName is "BackUpCompany" or "RestoreCompany")
        {
            var archives = _serviceProvider.GetRequiredService<ICompanyArchiveService>();
            if (viewName == "BackUpCompany")
                _ = BackUpCompanyAsync(archives);
            else
                _ = RestoreCompanyAsync(archives);
            return;
        }

        if (viewName == "Updates")
        {
            // Not awaited; the update coordinator runs the check on its own.
            _serviceProvider.GetRequiredService<UpdateCoordinator>().CheckAsync(true, Owner);
            return;
        }

        if (viewName == "About")
        {
            ShowAbout();
            return;
        }

        if (viewName == "License")
        {
            _ = ShowLicenseAsync();
            return;
        }

        // Not a registry view: it opens or focuses Parameters, finds that tab by its key
        // "Paramétrage" (the Parameters descriptor title), then shows the commissions page. If the
        // tab is missing, nothing else happens.
        if (viewName == "TradeCommissionList")
        {
            OpenMenu("Parameters");
            var parameters = Tabs.FirstOrDefault(t => t.TabKey == "Paramétrage")?.ViewModel as ParametersViewModel;
            parameters?.Show("Commissions des commerciaux");
            return;
        }

        if (viewName == "Replenishment")
        {
            // Le réapprovisionnement est un assistant : les commandes fournisseurs qu'il crée
            // sont ouvertes ensuite.
            var replenishment = ActivatorUtilities.CreateInstance<ReplenishmentViewModel>(_serviceProvider);
            new ReplenishmentWindow(replenishment) { Owner = Owner }.ShowDialog();
            // After the modal assistant closes, each order it created opens in its own card,
            // refreshing the dashboard on save.
            foreach (var order in replenishment.CreatedOrders)
                OpenDocumentCard(order.Type, order.Id, RefreshDashboard);
            return;
        }

        if (viewName == "VatDeductions")
        {
            new VatDeductionsWindow(ActivatorUtilities.CreateInstance<VatDeductionsViewModel>(_serviceProvider)) { Owner = Owner }.ShowDialog();
            return;
        }

        if (viewName == "AccountingExport")
        {
            new AccountingExportWindow(ActivatorUtilities.CreateInstance<AccountingExportViewModel>(_serviceProvider)) { Owner = Owner }.ShowDialog();
            return;
        }

        if (viewName == "Mail")
        {
            _serviceProvider.GetRequiredService<IMailCoordinator>().EditSettings(Owner);
            return;
        }

        if (viewName == "Logs")
        {
            AppLogging.OpenFolder();
            return;
        }

        // Only this name is compared here without regard to case.
        if (string.Equals(viewName, "Connection", StringComparison.OrdinalIgnoreCase))
        {
            EditConnection();
            return;
        }

        // Tout le reste passe par le dictionnaire : les listes, la fiche société,
        // Paramètres, les états, relances, caisse, journal d'audit...
        // Un nom inconnu ouvre une page d'attente.
        if (!ViewRegistry.TryGetValue(viewName, out var descriptor))
            descriptor = new ViewDescriptor(viewName, () => CreatePlaceholder(viewName));

        // Reuses an open tab whose key equals the descriptor title; for a placeholder the title is
        // the raw menu name.
        var tab = Tabs.FirstOrDefault(t => t.TabKey == descriptor.Title);
        if (tab != null)
        {
            SelectedTab = tab;
            return;
        }

        // The factory runs only when no tab exists yet, so views are not built for refocused tabs.
        var view = descriptor.Factory();
        var newTab = Tabs.AddOrSelect(view, descriptor.Title, descriptor.Title, true, descriptor.IconPath);
        // A menu tab whose view model is a card gets the same close-on-request wiring as OpenCard
        // gives its tabs.
        if (newTab.ViewModel is ICardViewModel card)
            card.CloseRequested += async (_, _) => await newTab.Close(true);
        SelectedTab = newTab;
    }

    /// <summary>
    /// Content shown for names without a registry entry, including the "Onglet" fallback.
    /// </summary>
    private static UserControl CreatePlaceholder(string viewName) => new UserControl
    {
        Content = new TextBlock { Text = $"Page '{viewName}' n'est pas encore implémentée.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) },
    };

    /// <summary>
    /// Favoris par défaut, tant que l'utilisateur n'a pas choisi les siens.
    /// </summary>
    private static readonly string[] DefaultFavorites =
    [
        "CustomerDocumentsList",
        "SupplierDocumentsList",
        "CustomersList",
        "SuppliersList",
        "ProductsList",
        "StockMovement",
        "SituationState",
        "Parameters",
    ];
}
