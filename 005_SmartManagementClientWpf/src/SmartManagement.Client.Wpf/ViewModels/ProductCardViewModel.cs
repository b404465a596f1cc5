/*
 * A WPF view model for a single product card, covering editing, live price derivation, price
 * tiers, specification groups, warehouse assignments, save, delete and print preview. The
 * constructor starts the lookup and warehouse loads without awaiting them. Load then fills the
 * card from a ProductDto and restarts the warehouse load for that product. Each price input setter
 * calls Recompute, which uses ProductPrices.Compute to fill the two fields that are not the input
 * base and then re-prices every tier row. A save first waits for the latest warehouse load, then
 * validates, sends a create or an update with the etag, and reloads the warehouses. _productId
 * tells an unsaved card from a saved one, and _isSaving and _warehousesLoaded control when a save
 * may run.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Views;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;
using SmartManagement.Application.Security;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Exposes editable fields, lookup lists and commands for binding, and raises PropertyChanged
/// through Set only when a value really changes.
/// </summary>
public sealed class ProductCardViewModel : ICardViewModel, INotifyPropertyChanged, IRefreshableLookups
{
    /// <summary>
    /// Used as the caption of every notification this card shows, and as the print title while the
    /// product has no code.
    /// </summary>
    private const string CardTitle = "Fiche article";

    private readonly IProductService _productService;
    private readonly IBrowseService _browseService;
    private readonly INotificationService _notifications;
    private readonly IPrintCoordinator _print;
    private readonly ClientAccess _access;
    /// <summary>
    /// Null while the product has never been saved. It selects create or update on save, disables
    /// DeleteCommand, and makes Recompute tie Cmup to the cost price.
    /// </summary>
    private Guid? _productId;
    /// <summary>
    /// Sent with UpdateProductCommand and replaced by the etag of the product returned from each
    /// save.
    /// </summary>
    private string? _etag;
    /// <summary>
    /// Optional; when it is null the three add-reference commands do nothing.
    /// </summary>
    private readonly IParametersService? _parameters;
    /// <summary>
    /// Holds every specification group instance; the same instances move between SpecGroups and
    /// AvailableSpecGroups and are never copied.
    /// </summary>
    private readonly ProductSpecGroup.ProductSpecGroups _specs = ProductSpecGroup.CreateAll();
    private string _code = string.Empty;
    private string _designation = string.Empty;
    private string _imagePath = string.Empty;
    private ProductStatus _status;
    private ProductCategory _category;
    private Guid? _customerId;
    private Guid? _vatId;
    private PriceType _priceType = PriceType.WithoutTax;
    private decimal? _buyingPrice;
    private decimal? _logisticsPrice;
    private decimal? _withoutTaxPrice;
    private decimal? _price;
    private decimal? _margin;
    /// <summary>
    /// Weighted average cost. It comes from the DTO on Load, is replaced by the figure computed
    /// from warehouse rows, and equals CostPrice on an unsaved card.
    /// </summary>
    private decimal _cmup;
    /// <summary>
    /// A new card starts with stock management on; Load overwrites it with the stored flag.
    /// </summary>
    private bool _hasStockManagement = true;
    private string? _pricingError;
    private string? _createdInfo;
    /// <summary>
    /// Stays false while a warehouse load is running, after a failed load, or after a result was
    /// discarded as stale; OnSaveAsync refuses to save in those cases.
    /// </summary>
    private bool _warehousesLoaded;
    /// <summary>
    /// The most recently started warehouse load. OnSaveAsync awaits it, so a save never runs
    /// against a half-loaded warehouse list.
    /// </summary>
    private Task _warehousesTask = Task.CompletedTask;
    /// <summary>
    /// Guards OnSaveAsync against re-entry and blocks warehouse refreshes while a save runs.
    /// </summary>
    private bool _isSaving;
    private Guid? _familyId;
    private Guid? _unitId;
    private Guid? _packagingId;

    /// <summary>
    /// The same Stock/Modify right also drives SaveCommand's CanExecute.
    /// </summary>
    public bool CanModify => _access.Can(SecurityModule.Stock, AccessRight.Modify);

    /// <summary>
    /// The order here matters. The commands are built first, then the AllCustomers entry is seeded
    /// and all spec groups are offered in the add menu. Only after that do the two loads start, and
    /// the warehouse load runs while _productId is still null.
    /// </summary>
    public ProductCardViewModel(IProductService productService, INotificationService notifications, IPrintCoordinator print, IBrowseService browseService, ClientAccess access, IParametersService? parameters = null)
    {
        _access = access;
        _parameters = parameters;
        // Each add command passes its target list and a setter, so the item it creates or finds
        // shows up at once and becomes the selection.
        AddFamilyCommand = new RelayCommand(async _ => await AddReferenceItemAsync("ProductFamily", "Nouvelle famille d'articles", Families, id => FamilyId = id));
        AddUnitCommand = new RelayCommand(async _ => await AddReferenceItemAsync("Unit", "Nouvelle unité", Units, id => UnitId = id));
        AddPackagingCommand = new RelayCommand(async _ => await AddReferenceItemAsync("Packaging", "Nouveau conditionnement", Packagings, id => PackagingId = id));

        _productService = productService;
        _browseService = browseService;
        _notifications = notifications;
        _print = print;
        // SaveCommand can run only with the Modify right. DeleteCommand also needs a saved product
        // and the Delete right.
        SaveCommand = new RelayCommand(async _ => await OnSaveAsync(), _ => access.Can(SecurityModule.Stock, AccessRight.Modify));
        RefreshWarehousesCommand = new RelayCommand(async _ =>
        {
            // A refresh is ignored during a save because the save awaits _warehousesTask and
            // reloads the rows itself.
            if (_isSaving)
            {
                return;
            }
            // The task is stored before it is awaited, so a save started meanwhile waits for this
            // reload.
            _warehousesTask = LoadWarehousesAsync();
            await _warehousesTask;
        });
        DeleteCommand = new RelayCommand(async _ => await DeleteAsync(), _ => _productId is not null && access.Can(SecurityModule.Stock, AccessRight.Delete));
        PrintCommand = new RelayCommand(async _ => await PreviewAsync());
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
        // The command parameter must be a ProductSpecGroup; any other value makes the cast throw.
        AddSpecGroupCommand = new RelayCommand(group => ShowSpecGroup((ProductSpecGroup)group!));
        RemoveSpecGroupCommand = new RelayCommand(group => HideSpecGroup((ProductSpecGroup)group!));
        RemoveImageCommand = new RelayCommand(_ => ImagePath = string.Empty);
        AddPriceTierCommand = new RelayCommand(_ => AddPriceTier(new ProductPriceTierRow()));
        // Parameters that are not tier rows are ignored silently.
        RemovePriceTierCommand = new RelayCommand(row => { if (row is ProductPriceTierRow tier) { PriceTiers.Remove(tier); } });

        // The sentinel entry is added before any lookup arrives. LoadLookupsAsync only appends to
        // this list, so the entry stays first.
        CustomerFamilies.Add(new OptionItem<Guid>(ProductPriceTierRow.AllCustomers, "Tous les clients"));
        foreach (var group in _specs.All)
        {
            AvailableSpecGroups.Add(group);
        }
        // Not awaited; LoadLookupsAsync catches its own failures and reports them as a warning.
        _ = LoadLookupsAsync();
        _warehousesTask = LoadWarehousesAsync();
    }

    public string Caption => "Catalogue";

    /// <summary>Recherche d'un client pour « fabriqué sur mesure » (contrat de l'éditeur à slug).</summary>
    public Func<string?, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>> CustomerSearch =>
        (text, id, token) => _browseService.SearchThirdsAsync(new SearchThirdsQuery(ThirdType.Customer, text, id), token);

    /// <summary>Client choisi via l'éditeur à slug (miroir plat de CustomerId).</summary>
    public DocumentThirdDto? SelectedCustomer
    {
        // The setter raises no PropertyChanged for this property itself; only CustomerId notifies.
        get => _selectedCustomer;
        set
        {
            _selectedCustomer = value;
            // A customer found through search may be missing from Customers. Adding it lets
            // lookups by CustomerId, such as the print label, resolve its name.
            if (value != null && Customers.All(customer => customer.Id != value.Id))
            {
                Customers.Add(new LookupItemDto(value.Id, value.Label));
            }
            // Clearing the selection sets CustomerId to null.
            CustomerId = value?.Id;
        }
    }

    private DocumentThirdDto? _selectedCustomer;

    public string Title => CardTitle;

    /// <summary>
    /// For example, code "A001" and designation "Vis" give "A001 · Vis"; an empty code gives the
    /// new-article title.
    /// </summary>
    public string TabTitle => string.IsNullOrEmpty(Code) ? "Nouvel article" : Code + " · " + Designation;

    public string Code
    {
        get => _code;
        // Only set from a loaded or saved product. Changing it refreshes both TabTitle and IsNew.
        private set
        {
            if (Set(ref _code, value))
            {
                OnPropertyChanged(nameof(TabTitle));
                OnPropertyChanged(nameof(IsNew));
            }
        }
    }

    /// <summary>
    /// Based on the code, not on _productId, so it changes when a save returns the server-assigned
    /// code.
    /// </summary>
    public bool IsNew => string.IsNullOrEmpty(Code);

    public string Designation
    {
        get => _designation;
        set
        {
            if (Set(ref _designation, value))
            {
                OnPropertyChanged(nameof(TabTitle));
            }
        }
    }

    /// <summary>
    /// Sent as the product code only when creating; on an update the command's Code is null.
    /// </summary>
    public string ManualCode { get; set; } = string.Empty;

    /// <summary>Référence d'origine (code fournisseur, code carton…), libre.</summary>
    public string Reference { get; set; } = string.Empty;

    public string BarCode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>Chemin de l'image de l'article, affichée comme logo sur les documents imprimés.</summary>
    public string ImagePath
    {
        get => _imagePath;
        set
        {
            // Null is stored as an empty string, so HasImage and the print data never see null.
            if (Set(ref _imagePath, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasImage));
            }
        }
    }

    public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);

    public ProductStatus Status { get => _status; set => Set(ref _status, value); }

    /// <summary>Date et auteur de création.</summary>
    public string? CreatedInfo
    {
        get => _createdInfo;
        private set => Set(ref _createdInfo, value);
    }

    public ProductCategory Category
    {
        get => _category;
        set
        {
            if (Set(ref _category, value))
            {
                // Switching to Standard drops the customer. Switching back to Customized does not
                // restore it, so save then asks for a customer again.
                if (value == ProductCategory.Standard)
                {
                    CustomerId = null;
                }
                OnPropertyChanged(nameof(IsCustomized));
            }
        }
    }

    public bool IsCustomized => Category == ProductCategory.Customized;

    public Guid? CustomerId { get => _customerId; set => Set(ref _customerId, value); }

    public Guid? FamilyId { get => _familyId; set => Set(ref _familyId, value); }

    public Guid? UnitId { get => _unitId; set => Set(ref _unitId, value); }

    public Guid? PackagingId { get => _packagingId; set => Set(ref _packagingId, value); }

    public ICommand AddFamilyCommand { get; }
    public ICommand AddUnitCommand { get; }
    public ICommand AddPackagingCommand { get; }

    public decimal? PackagingQuantity { get; set; }
    public string PurchaseAccount { get; set; } = string.Empty;
    public string SalesAccount { get; set; } = string.Empty;

    /// <summary>Élément ajouté au paramétrage depuis la fiche : il est proposé aussitôt dans la liste et sélectionné.</summary>
    private async Task AddReferenceItemAsync(string type, string title, ObservableCollection<LookupItemDto> list, Action<Guid> select)
    {
        if (_parameters is null)
        {
            return;
        }
        // A null answer means the prompt was dismissed, and nothing changes.
        var label = TextPromptWindow.Ask(title, "Libellé : il est ajouté au paramétrage et sélectionné sur la fiche.");
        if (label is null)
        {
            return;
        }
        // Stored labels are trimmed and compared with the typed label ignoring case under the
        // current culture. For example, typing "Carton" matches an existing " carton" and selects
        // it instead of creating a duplicate.
        var existing = list.FirstOrDefault(item => string.Equals(item.Label?.Trim(), label, StringComparison.CurrentCultureIgnoreCase));
        if (existing is not null)
        {
            select(existing.Id);
            _notifications.Information($"« {existing.Label} » existe déjà : il a été sélectionné.", CardTitle);
            return;
        }
        try
        {
            // A null id asks for a new item; its code is derived from the label by ReferenceCode.
            var saved = await _parameters.SaveItemAsync(new SaveReferenceDataItemCommand(null, type, ReferenceCode(label), label, null));
            // The saved label is used when present, otherwise the code, so the list entry is never
            // blank.
            list.Add(new LookupItemDto(saved.Id, saved.Label ?? saved.Code));
            select(saved.Id);
            _notifications.Success($"« {label} » ajouté au paramétrage.", CardTitle);
        }
        catch (Exception ex)
        {
            // On failure nothing is added or selected, and only the base exception message is
            // shown.
            _notifications.Error("L'ajout a échoué : " + ex.GetBaseException().Message, CardTitle);
        }
    }

    /// <summary>Code generé pour une famille/unité/conditionnement saisi à la volée (ASCII majuscule).</summary>
    private static string ReferenceCode(string label)
    {
        var builder = new StringBuilder();
        // FormD splits accented letters into a base letter plus combining marks, which the next
        // test drops, so "é" becomes "e".
        foreach (var character in label.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                // Every remaining character that is not an ASCII letter or digit becomes '-'. For
                // example, "Boîte 12 × pièces" becomes "BOITE-12---PIECES" here.
                builder.Append(char.IsAsciiLetterOrDigit(character) ? char.ToUpperInvariant(character) : '-');
            }
        }
        // Splitting on '-' and dropping empty parts collapses runs and removes leading or trailing
        // dashes, so "BOITE-12---PIECES" becomes "BOITE-12-PIECES".
        var code = string.Join('-', builder.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries));
        if (code.Length == 0)
        {
            // A label made only of symbols would give an empty code, so a fixed fallback is used.
            code = "ELEMENT";
        }
        // Long codes are cut to 40 characters, and a dash left at the cut is trimmed, so the
        // result can be shorter than 40.
        return code.Length <= 40 ? code : code[..40].TrimEnd('-');
    }

    public PriceType PriceType
    {
        get => _priceType;
        set
        {
            // The three Is*Computed flags and the hint depend on the base, so they are
            // re-announced. Recompute then treats the value already in the newly chosen field as
            // the input.
            if (Set(ref _priceType, value))
            {
                OnPropertyChanged(nameof(IsWithoutTaxComputed));
                OnPropertyChanged(nameof(IsPriceComputed));
                OnPropertyChanged(nameof(IsMarginComputed));
                OnPropertyChanged(nameof(PricingHint));
                Recompute();
            }
        }
    }

    /// <summary>Prix HT calculé quand la base de saisie est le TTC ou la marge.</summary>
    public bool IsWithoutTaxComputed => PriceType != PriceType.WithoutTax;

    /// <summary>Prix TTC calculé quand la base de saisie est le HT ou la marge.</summary>
    public bool IsPriceComputed => PriceType != PriceType.Ttc;

    /// <summary>Marge calculée quand le prix de vente est saisi (HT ou TTC).</summary>
    public bool IsMarginComputed => PriceType != PriceType.Margin;

    /// <summary>Rappel de méthode sous la base de calcul.</summary>
    public string PricingHint => PriceType switch
    {
        PriceType.Ttc => "Vous saisissez le prix TTC : le prix HT en est déduit avec la TVA, puis la marge sur le coût de revient.",
        PriceType.Margin => "Vous saisissez la marge : prix HT = coût de revient × (1 + marge), puis le TTC avec la TVA.",
        _ => "Vous saisissez le prix HT : le TTC est calculé avec la TVA et la marge sur le coût de revient.",
    };

    /// <summary>
    /// The VAT rate feeds the TTC price and the tier prices, so any change recomputes.
    /// </summary>
    public Guid? VatId { get => _vatId; set { if (Set(ref _vatId, value)) Recompute(); } }

    public decimal? BuyingPrice
    {
        get => _buyingPrice;
        set
        {
            if (Set(ref _buyingPrice, value))
            {
                // Cost changes affect the margin or the derived price under every base, so
                // Recompute always runs.
                OnPropertyChanged(nameof(CostPrice));
                Recompute();
            }
        }
    }

    /// <summary>Frais logistiques unitaires, ajoutés au coût de revient.</summary>
    public decimal? LogisticsPrice
    {
        get => _logisticsPrice;
        set
        {
            if (Set(ref _logisticsPrice, value))
            {
                OnPropertyChanged(nameof(CostPrice));
                Recompute();
            }
        }
    }

    /// <summary>Coût de revient indicatif : prix d'achat + frais logistiques (la marge se calcule dessus).</summary>
    public decimal CostPrice => (BuyingPrice ?? 0) + (LogisticsPrice ?? 0);

    /// <summary>
    /// Only the field matching the current base triggers Recompute. Recompute writes the other two
    /// backing fields directly, so derived updates never re-enter it.
    /// </summary>
    public decimal? WithoutTaxPrice { get => _withoutTaxPrice; set { if (Set(ref _withoutTaxPrice, value) && PriceType == PriceType.WithoutTax) Recompute(); } }
    public decimal? Price { get => _price; set { if (Set(ref _price, value) && PriceType == PriceType.Ttc) Recompute(); } }
    public decimal? Margin { get => _margin; set { if (Set(ref _margin, value) && PriceType == PriceType.Margin) Recompute(); } }
    /// <summary>
    /// Written by Recompute for unsaved products and by LoadWarehousesAsync, never from the UI.
    /// </summary>
    public decimal Cmup { get => _cmup; private set => Set(ref _cmup, value); }

    public string? PricingError
    {
        get => _pricingError;
        private set => Set(ref _pricingError, value);
    }

    /// <summary>
    /// The value the user types under the current base. When it is null there is nothing to compute
    /// from, and the derived fields keep their values.
    /// </summary>
    private decimal? KnownValue => PriceType switch
    {
        PriceType.Ttc => Price,
        PriceType.Margin => Margin,
        _ => WithoutTaxPrice,
    };

    /// <summary>
    /// Zero when VatId is null or not yet in VatRates, for example before the lookups arrive; TTC
    /// then equals HT.
    /// </summary>
    private decimal VatRate => VatRates.FirstOrDefault(v => v.Id == VatId)?.Rate ?? decimal.Zero;

    /// <summary>Recalcule le bloc prix depuis le prix saisi via ProductPrices et met à jour les informations dérivées.</summary>
    private void Recompute()
    {
        // An unsaved product has no stock history, so its average cost follows the cost price. For
        // a saved product Cmup keeps the value from loading.
        if (_productId is null)
        {
            Cmup = CostPrice;
        }

        ProductPrices prices;
        try
        {
            var known = KnownValue;
            if (known is null)
            {
                // This return still runs the finally block, which clears PricingError and
                // re-prices the tiers.
                return;
            }

            // Compute throws DomainException on invalid input, as the catch below handles.
            prices = ProductPrices.Compute(PriceType, BuyingPrice ?? 0m, LogisticsPrice ?? 0m, known.Value, VatRate);
            PricingError = null;
            // Only the two fields other than the input are overwritten, so the user's value is
            // never rewritten.
            if (PriceType != PriceType.WithoutTax)
            {
                Set(ref _withoutTaxPrice, prices.WithoutTaxPrice, nameof(WithoutTaxPrice));
            }
            if (PriceType != PriceType.Ttc)
            {
                Set(ref _price, prices.Price, nameof(Price));
            }
            if (PriceType != PriceType.Margin)
            {
                Set(ref _margin, prices.Margin, nameof(Margin));
            }
        }
        catch (DomainException)
        {
            // With the Margin base and no cost, no sale price can come from the margin, so a
            // specific hint replaces the generic positivity message.
            PricingError = PriceType == PriceType.Margin && CostPrice == 0
                ? "Saisissez le prix d'achat : le prix de vente est calculé à partir du coût de revient et de la marge."
                : "Les montants doivent être positifs.";
        }
        finally
        {
            // An empty input field clears any earlier error, so leaving the price blank never
            // blocks a save.
            if (KnownValue is null)
            {
                PricingError = null;
            }
            // Tier TTC prices depend on WithoutTaxPrice, CostPrice and VatRate, so they are
            // refreshed after every recompute, even a failed one.
            RefreshPriceTiers();
        }
    }

    public bool HasStockManagement { get => _hasStockManagement; set => Set(ref _hasStockManagement, value); }

    /// <summary>Quantité en stock chargée avec la fiche.</summary>
    public decimal Stock { get; private set; }

    public decimal? MinimumStock { get; set; }
    public decimal? MaximumStock { get; set; }

    /// <summary>Ajoute une ligne de tarif dont le TTC est recalculé quand son prix HT change.</summary>
    private void AddPriceTier(ProductPriceTierRow row)
    {
        // The handler captures the row, so only that row is re-priced when its own HT price
        // changes.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProductPriceTierRow.WithoutTaxPrice))
            {
                row.Refresh(WithoutTaxPrice, CostPrice, VatRate);
            }
        };
        // The row is priced before it is added, so it appears with its TTC already filled.
        row.Refresh(WithoutTaxPrice, CostPrice, VatRate);
        PriceTiers.Add(row);
    }

    /// <summary>Rafraîchit les prix TTC des tarifs quand le PU ou la TVA changent.</summary>
    private void RefreshPriceTiers()
    {
        foreach (var row in PriceTiers)
        {
            row.Refresh(WithoutTaxPrice, CostPrice, VatRate);
        }
    }

    /// <summary>Les lignes tarifs complètes deviennent les tarifs du produit.</summary>
    private (IReadOnlyList<ProductPriceTier> Tiers, string? Error) CollectPriceTiers()
    {
        // Rows the user left empty are skipped rather than rejected.
        var filled = PriceTiers.Where(r => !r.IsEmpty).ToList();
        // The pattern "is not > 0" catches both a null quantity and a quantity of zero or less.
        if (filled.Any(r => r.MinimumQuantity is not > 0 || r.WithoutTaxPrice is null))
        {
            return (Array.Empty<ProductPriceTier>(), "Chaque tarif doit avoir une quantité minimale (supérieure à 0) et un prix HT.");
        }
        // Two rows for the same customer family starting at the same quantity are rejected. For
        // example, two "Tous les clients" rows at 10 give the duplicate message with 10.00.
        if (filled.GroupBy(r => (r.CustomerFamilyId, r.MinimumQuantity)).FirstOrDefault(g => g.Count() > 1) is { } duplicate)
        {
            var family = CustomerFamilies.FirstOrDefault(f => f.Value == duplicate.Key.CustomerFamilyId)?.Label ?? "cette famille";
            return (Array.Empty<ProductPriceTier>(), $"Deux tarifs « {family} » commencent à la même quantité ({duplicate.Key.MinimumQuantity:N2}).");
        }
        var tiers = new List<ProductPriceTier>();
        tiers.AddRange(filled.Select(r => new ProductPriceTier(
            r.Id,
            r.CustomerFamilyId == ProductPriceTierRow.AllCustomers ? null : r.CustomerFamilyId,
            r.MinimumQuantity!.Value,
            r.WithoutTaxPrice!.Value)));
        return (tiers, null);
    }

    public bool HasSpecs => SpecGroups.Count > 0;
    public bool CanAddSpecs => AvailableSpecGroups.Count > 0;

    /// <summary>Affiche un groupe sur la fiche : il quitte le menu d'ajout.</summary>
    private void ShowSpecGroup(ProductSpecGroup group)
    {
        // If the group is already shown, nothing happens, so Load can call this on any group
        // without duplicates.
        if (!AvailableSpecGroups.Remove(group))
        {
            return;
        }
        // The insert position is the number of shown groups that come before this one in
        // _specs.All, which keeps SpecGroups in canonical order. For example, with All [A,B,C] and
        // shown [A,C], showing B inserts it at 1.
        var position = _specs.All.Where(SpecGroups.Contains).Count(g => IndexOf(g) < IndexOf(group));
        SpecGroups.Insert(position, group);
        OnSpecsChanged();
    }

    /// <summary>Masque un groupe : ses valeurs sont remises à zéro, l'article repasse sans fiche technique pour ce groupe.</summary>
    private void HideSpecGroup(ProductSpecGroup group)
    {
        if (!SpecGroups.Remove(group))
        {
            return;
        }
        // Values are cleared before the group returns to the menu, so showing it again starts
        // empty.
        group.Clear();
        // The same ordering rule puts the group back at its canonical place in the add menu.
        var position = _specs.All.Where(AvailableSpecGroups.Contains).Count(g => IndexOf(g) < IndexOf(group));
        AvailableSpecGroups.Insert(position, group);
        OnSpecsChanged();
    }

    /// <summary>
    /// Builds a fresh list on each call, so positions always follow the current order of
    /// _specs.All.
    /// </summary>
    private int IndexOf(ProductSpecGroup group) => _specs.All.ToList().IndexOf(group);

    private void OnSpecsChanged()
    {
        OnPropertyChanged(nameof(HasSpecs));
        OnPropertyChanged(nameof(CanAddSpecs));
    }

    public string Warranty { get; set; } = string.Empty;
    public string Observation { get; set; } = string.Empty;

    public IReadOnlyList<OptionItem<ProductStatus>> Statuses { get; } =
    [
        new(ProductStatus.Active, "Actif"),
        new(ProductStatus.Published, "Publié"),
        new(ProductStatus.Archived, "Archivé"),
    ];

    public IReadOnlyList<OptionItem<ProductCategory>> Categories { get; } =
    [
        new(ProductCategory.Standard, "Standard"),
        new(ProductCategory.Customized, "Sur mesure (pour un client)"),
    ];

    public IReadOnlyList<OptionItem<PriceType>> PriceTypes { get; } =
    [
        new(PriceType.WithoutTax, "Prix HT"),
        new(PriceType.Ttc, "Prix TTC"),
        new(PriceType.Margin, "Marge"),
    ];

    public ObservableCollection<LookupItemDto> Families { get; } = [];
    public ObservableCollection<VatRateDto> VatRates { get; } = [];
    public ObservableCollection<ProductWarehouseRow> Warehouses { get; } = [];

    /// <summary>Clients proposés au choix « fabriqué sur mesure ».</summary>
    public ObservableCollection<LookupItemDto> Customers { get; } = [];

    public ObservableCollection<LookupItemDto> Units { get; } = [];
    public ObservableCollection<LookupItemDto> Packagings { get; } = [];

    /// <summary>Tarifs additionnels avec famille, quantité et prix HT ; le TTC est calculé à la saisie.</summary>
    public ObservableCollection<ProductPriceTierRow> PriceTiers { get; } = [];

    /// <summary>Familles de clients proposées pour les tarifs par famille ; la première entrée vaut pour tous les clients.</summary>
    public ObservableCollection<OptionItem<Guid>> CustomerFamilies { get; } = [];

    public ICommand SaveCommand { get; }
    public ICommand RefreshWarehousesCommand { get; }
    public ICommand DeleteCommand { get; }

    /// <summary>Suppression définitive du produit, après confirmation.</summary>
    private async Task DeleteAsync()
    {
        if (_productId is not { } id)
        {
            return;
        }
        // The default button is No, so pressing Enter does not delete.
        var confirmation = MessageBox.Show(
            $"Supprimer définitivement l'article {Code} – {Designation} ?",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // On success Deleted is raised. On failure a ten-second warning is shown and the card
            // stays open with its data.
            await _productService.DeleteAsync(id);
            _notifications.Success($"L'article {Code} a été supprimé.", Title);
            Deleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _notifications.Warning(ex.GetBaseException().Message, Title, TimeSpan.FromSeconds(10));
        }
    }

    public ICommand PrintCommand { get; }
    public ICommand CloseCommand { get; }

    public ICommand AddSpecGroupCommand { get; }
    public ICommand RemoveSpecGroupCommand { get; }
    public ICommand RemoveImageCommand { get; }
    public ICommand AddPriceTierCommand { get; }
    public ICommand RemovePriceTierCommand { get; }

    public event EventHandler<Guid>? Saved;
    public event EventHandler? CloseRequested;
    public event EventHandler? Deleted;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Groupes affichés sur la fiche.</summary>
    public ObservableCollection<ProductSpecGroup> SpecGroups { get; } = [];

    /// <summary>Groupes encore non affichés, proposés dans le menu d'ajout.</summary>
    public ObservableCollection<ProductSpecGroup> AvailableSpecGroups { get; } = [];

    /// <summary>
    /// _productId is set first so the warehouse load started on the next line asks for this
    /// product. The load begun by the constructor then sees a changed id and discards its result.
    /// </summary>
    public void Load(ProductDto product)
    {
        _productId = product.Id;
        _etag = product.Etag;
        _warehousesTask = LoadWarehousesAsync();
        Code = product.Code;
        Designation = product.Designation;
        Reference = product.Reference ?? string.Empty;
        BarCode = product.BarCode ?? string.Empty;
        Description = product.Description ?? string.Empty;
        ImagePath = product.ImagePath ?? string.Empty;
        Status = product.Status;
        // Category is assigned before CustomerId because choosing Standard clears the customer,
        // and a stored customer would otherwise be lost.
        Category = product.Category;
        CustomerId = product.CustomerId;
        FamilyId = product.FamilyId;
        UnitId = product.UnitId;
        PackagingId = product.PackagingId;
        PackagingQuantity = product.PackagingQuantity;
        PurchaseAccount = product.PurchaseAccount ?? string.Empty;
        SalesAccount = product.SalesAccount ?? string.Empty;
        // The pricing fields are written to backing fields, bypassing the setters, so no Recompute
        // runs with half-filled inputs and the stored derived values stay as saved.
        _priceType = product.PriceType;
        _vatId = product.VatId;
        _buyingPrice = product.BuyingPrice;
        _logisticsPrice = product.LogisticsPrice;
        _withoutTaxPrice = product.WithoutTaxPrice;
        _price = product.Price;
        _margin = product.Margin;
        // A successful warehouse load later replaces this stored average with one computed from
        // the rows.
        _cmup = product.Cmup;
        HasStockManagement = product.HasStockManagement;
        Stock = product.Stock;
        MinimumStock = product.MinimumStock;
        MaximumStock = product.MaximumStock;
        // The stored specifications are loaded into the group instances first, so the HasValue
        // test below can see them.
        _specs.Load(product.Specifications);
        // Seuls les groupes valorisés s'affichent ; les autres attendent dans le menu d'ajout.
        foreach (var group in _specs.All.Where(g => g.HasValue))
        {
            ShowSpecGroup(group);
        }
        Warranty = product.Warranty ?? string.Empty;
        Observation = product.Observation ?? string.Empty;
        CreatedInfo = FormatCreatedInfo(product);
        // A tier without a customer family is shown under the AllCustomers sentinel; each row is
        // priced as it is added.
        foreach (var tier in product.PriceTiers)
        {
            AddPriceTier(new ProductPriceTierRow
            {
                Id = tier.Id,
                CustomerFamilyId = tier.CustomerFamilyId ?? ProductPriceTierRow.AllCustomers,
                MinimumQuantity = tier.MinimumQuantity,
                WithoutTaxPrice = tier.WithoutTaxPrice,
            });
        }
    }

    private static string? FormatCreatedInfo(ProductDto product)
    {
        // Converted to local time and formatted as a short date in the current culture.
        var date = product.CreatedAt.ToLocalTime().ToString("d");
        return string.IsNullOrWhiteSpace(product.CreatedBy)
            ? $"Créé le {date}"
            : $"Créé le {date} par {product.CreatedBy}";
    }

    private async Task PreviewAsync()
    {
        // Builds nested print data. "Article" holds scalar fields, with labels resolved from the
        // lookup lists and null when an id is missing. "Tarifs" lists the non-empty tier rows, and
        // "Caracteristiques" has one entry per valued field of a shown group.
        var data = new Dictionary<string, object?>
        {
            ["Article"] = new Dictionary<string, object?>
            {
                ["Code"] = string.IsNullOrEmpty(Code) ? "(non enregistré)" : Code,
                ["Reference"] = Reference,
                ["Designation"] = Designation,
                ["Description"] = Description,
                ["CodeBarres"] = BarCode,
                ["Image"] = ImagePath,
                ["Statut"] = Statuses.FirstOrDefault(s => s.Value == Status)?.Label,
                ["Categorie"] = Categories.FirstOrDefault(c => c.Value == Category)?.Label,
                ["Client"] = IsCustomized ? Customers.FirstOrDefault(c => c.Id == CustomerId)?.Label : null,
                ["Famille"] = Families.FirstOrDefault(f => f.Id == FamilyId)?.Label,
                ["Unite"] = Units.FirstOrDefault(u => u.Id == UnitId)?.Label,
                ["Conditionnement"] = Packagings.FirstOrDefault(p => p.Id == PackagingId)?.Label,
                ["QteConditionnement"] = PackagingQuantity,
                ["CompteAchat"] = PurchaseAccount,
                ["CompteVente"] = SalesAccount,
                ["Tva"] = VatRates.FirstOrDefault(v => v.Id == VatId)?.Label,
                ["TauxTva"] = VatRate,
                ["PrixAchat"] = BuyingPrice ?? 0,
                ["FraisLogistiques"] = LogisticsPrice,
                ["CoutRevient"] = CostPrice,
                ["Marge"] = Margin,
                ["PrixHt"] = WithoutTaxPrice ?? 0,
                ["PrixTtc"] = Price ?? 0,
                ["Cmup"] = Cmup,
                ["GestionStock"] = HasStockManagement,
                ["Stock"] = Stock,
                ["StockMin"] = MinimumStock,
                ["StockMax"] = MaximumStock,
                ["Garantie"] = Warranty,
                ["Observation"] = Observation,
            },
            ["Tarifs"] = PriceTiers.Where(t => !t.IsEmpty).Select(t => new Dictionary<string, object?>
            {
                ["Famille"] = CustomerFamilies.FirstOrDefault(f => f.Value == t.CustomerFamilyId)?.Label,
                ["QuantiteMin"] = t.MinimumQuantity,
                ["PrixHt"] = t.WithoutTaxPrice,
                ["PrixTtc"] = t.Price,
            }).ToList(),
            ["Caracteristiques"] = SpecGroups.SelectMany(g => g.Fields.Where(f => f.HasValue)
                .Select(f => new Dictionary<string, object?>
                {
                    ["Groupe"] = g.Title,
                    ["Libelle"] = f.Label,
                    ["Valeur"] = $"{f.Value:0.##} {f.Unit}",
                })).ToList(),
        };
        // An unsaved product uses the generic card title, since it has no code yet.
        var title = string.IsNullOrEmpty(Code) ? CardTitle : "Fiche article " + Code;
        await _print.PreviewAsync(title, data, "FicheArticle");
    }

    /// <summary>Recharge les listes de choix, pour refléter un réglage effectué après l'ouverture de la fiche.</summary>
    public Task RefreshLookupsAsync() => LoadLookupsAsync();

    private async Task LoadLookupsAsync()
    {
        try
        {
            var lookups = await _productService.GetLookupsAsync();
            // Replace keeps existing item instances, so the current ComboBox selections survive a
            // refresh.
            Replace(Families, lookups.Families);
            Replace(VatRates, lookups.VatRates);
            Replace(Units, lookups.Units);
            Replace(Packagings, lookups.Packagings);
            // Customer families are only appended, never removed. The sentinel stays first and
            // families already chosen on tiers remain valid.
            foreach (var family in lookups.CustomerFamilies.Where(f => CustomerFamilies.All(c => c.Value != f.Id)))
            {
                CustomerFamilies.Add(new OptionItem<Guid>(family.Id, family.Label));
            }
            // VAT rates may have just arrived, and tiers priced with a zero rate are re-priced
            // here.
            RefreshPriceTiers();
            if (_productId is null)
            {
                // A new product without VAT takes the highest rate. Assigning through VatId runs
                // Recompute when the value changes.
                VatId ??= VatRates.MaxBy(v => v.Rate)?.Id;
            }
        }
        catch (Exception ex)
        {
            // A failed load leaves the lists as they were and shows only a warning.
            _notifications.Warning("Les listes de choix n'ont pas pu être chargées : " + ex.GetBaseException().Message, CardTitle);
        }
    }

    /// <summary>Charge les entrepôts de l'article ; le résultat est ignoré si la fiche a changé d'article entre-temps.</summary>
    private async Task LoadWarehousesAsync()
    {
        // The id is captured before the await, so a result for a product the card has since left
        // can be recognised.
        var productId = _productId;
        // Marked not loaded until this call succeeds, so a save started meanwhile is refused.
        _warehousesLoaded = false;
        try
        {
            var assignments = await _productService.GetWarehousesAsync(productId);
            // A stale result is discarded and the flag stays false; the load started for the
            // current product sets it.
            if (productId != _productId)
            {
                return;
            }
            // The handlers are detached from the outgoing rows so they stop reacting to default
            // changes.
            foreach (var previous in Warehouses)
            {
                previous.PropertyChanged -= OnWarehouseChanged;
            }
            Warehouses.Clear();
            foreach (var assignment in assignments)
            {
                var row = new ProductWarehouseRow(assignment);
                row.PropertyChanged += OnWarehouseChanged;
                Warehouses.Add(row);
            }
            // Stock is an auto-property with a private setter, so PropertyChanged is raised by
            // hand below.
            Stock = assignments.Sum(row => row.OnHandQuantity);
            // Average cost weighted by quantity on hand. For example, 10 units at 2.00 and 30 at
            // 3.00 give (20 + 90) / 40 = 2.75, rounded to four decimals; zero stock gives 0
            // instead of a division by zero.
            _cmup = Stock == 0 ? 0 : Math.Round(assignments.Sum(row => row.OnHandQuantity * row.AverageCost) / Stock, 4);
            OnPropertyChanged(nameof(Cmup));
            OnPropertyChanged(nameof(Stock));
            _warehousesLoaded = true;
        }
        catch (Exception ex)
        {
            // The flag stays false after a failure, so saving stays blocked until a refresh
            // succeeds.
            _notifications.Error("Le chargement des entrepôts a échoué : " + ex.GetBaseException().Message, CardTitle);
        }
    }

    /// <summary>Un article a un seul magasin de référence.</summary>
    private void OnWarehouseChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a row becoming the default acts here. Unticking the other rows re-enters this
        // handler, but those calls return at this test.
        if (sender is not ProductWarehouseRow { IsDefault: true } selected || args.PropertyName != nameof(ProductWarehouseRow.IsDefault))
        {
            return;
        }
        foreach (var row in Warehouses.Where(row => !ReferenceEquals(row, selected)))
        {
            row.IsDefault = false;
        }
    }

    private async Task OnSaveAsync()
    {
        // Ignores a second save started before the first one finishes, for example after a double
        // click.
        if (_isSaving)
        {
            return;
        }
        _isSaving = true;
        try
        {
            // Waits for any warehouse load still running, whether from the constructor, Load or a
            // refresh.
            await _warehousesTask;
            if (!_warehousesLoaded)
            {
                _notifications.Warning("Les entrepôts doivent être chargés avant l'enregistrement.", CardTitle);
                return;
            }
            // SaveProductAsync reports its own failures; this catch covers errors from awaiting
            // the warehouse task.
            await SaveProductAsync();
        }
        catch (Exception ex)
        {
            _notifications.Error("L'enregistrement a échoué : " + ex.GetBaseException().Message, CardTitle);
        }
        finally
        {
            // Reset in finally so a failed or refused save does not lock the card.
            _isSaving = false;
        }
    }

    private async Task SaveProductAsync()
    {
        // Validations run in order and stop at the first problem, showing one warning at a time.
        if (string.IsNullOrWhiteSpace(Designation))
        {
            _notifications.Warning("Saisissez la désignation de l'article.", CardTitle);
            return;
        }
        if (IsCustomized && CustomerId is null)
        {
            _notifications.Warning("Choisissez le client pour lequel cet article est fabriqué sur mesure.", CardTitle);
            return;
        }
        // A pending pricing error from Recompute blocks the save with the same message.
        if (PricingError is not null)
        {
            _notifications.Warning(PricingError, CardTitle);
            return;
        }
        var (tiers, tierError) = CollectPriceTiers();
        if (tierError is not null)
        {
            _notifications.Warning(tierError, CardTitle);
            return;
        }
        // The check applies only when stock is managed and both bounds are set.
        if (HasStockManagement && MinimumStock > MaximumStock && MinimumStock is not null && MaximumStock is not null)
        {
            _notifications.Warning("Le stock minimum ne peut pas dépasser le stock maximum.", CardTitle);
            return;
        }
        try
        {
            // Only the input value for the chosen PriceType is sent, together with the buying and
            // logistics prices, with null values sent as 0. Assigned warehouses give the list, and
            // the default is sent only when it is also assigned.
            var command = new CreateProductCommand(
                Designation,
                Reference,
                Description,
                BarCode,
                ImagePath,
                Status,
                Category,
                CustomerId,
                FamilyId,
                UnitId,
                PackagingId,
                VatId,
                PriceType,
                BuyingPrice ?? 0,
                LogisticsPrice ?? 0,
                KnownValue ?? 0,
                HasStockManagement,
                MinimumStock,
                MaximumStock,
                _specs.ToSpecifications(),
                Warranty,
                Observation,
                tiers,
                Warehouses.Where(w => w.IsAssigned).Select(w => w.WarehouseId).ToList(),
                Quantities: null,
                Warehouses.FirstOrDefault(w => w.IsAssigned && w.IsDefault)?.WarehouseId,
                PackagingQuantity,
                PurchaseAccount,
                SalesAccount,
                Code: _productId is null ? ManualCode : null);
            // A saved product is updated with its etag, and an unsaved one is created.
            var product = _productId is { } productId
                ? await _productService.UpdateAsync(new UpdateProductCommand(productId, _etag, command))
                : await _productService.CreateAsync(command);
            // Evaluated before _productId is overwritten, because afterwards every product would
            // look existing.
            var created = _productId is null;
            _productId = product.Id;
            _etag = product.Etag;
            Code = product.Code;
            if (created)
            {
                // Only a creation sets the creation info; an update keeps the info already shown.
                CreatedInfo = FormatCreatedInfo(product);
            }
            // Reloads the rows for the now-saved id; it is awaited directly and not stored in
            // _warehousesTask.
            await LoadWarehousesAsync();
            _notifications.Success(created ? $"Article {product.Code} enregistré." : $"Article {product.Code} mis à jour.", CardTitle);
            // Listeners receive the id of the product as returned by the service.
            Saved?.Invoke(this, product.Id);
        }
        catch (Exception ex)
        {
            _notifications.Error("L'enregistrement a échoué : " + ex.GetBaseException().Message, CardTitle);
        }
    }

    /// <summary>
    /// Returns whether the value changed so callers notify dependent properties only on a real
    /// change. CallerMemberName supplies the property name, and Recompute passes names explicitly
    /// because it writes backing fields.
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

    /// <summary>Conserve la sélection et les instances des articles déjà présents pour laisser stabiliser les ComboBox WPF.</summary>
    internal static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        var source = items.ToList();
        foreach (var item in target.Where(item => !source.Contains(item)).ToList())
        {
            target.Remove(item);
        }
        foreach (var item in source.Where(item => !target.Contains(item)))
        {
            target.Add(item);
        }
    }
}
