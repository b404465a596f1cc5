/*
 * Backs the edit card for one customer or supplier record, with the side fixed at construction.
 * The constructor rejects any other type, builds the side-specific option lists and commands, then
 * starts loading the lookup lists without awaiting them. Load copies a ThirdDto into the bindable
 * fields for editing. Saving validates locally, then sends a create or an update command depending
 * on whether _thirdId is set, and stores the returned id and code. Delete asks for confirmation,
 * and print turns the current fields into nested dictionaries for the print coordinator.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Services.Printing;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// ViewModel of one customer or supplier record (Ventes > Clients, Achats > Fournisseurs).<br/>
/// Handles both sides of the trade relationship: identifiers (ICE / IF / RC / patente / CNSS), capital
/// and bank account, contact channels and the commercial conditions — payment terms, the
/// retained <c>CommercialId</c> (commonly the sales or purchasing agent assigned to the account) and
/// the multi-address grid (invoicing / delivery / pick-up / head office / other).<br/>
/// One card serves both types: the two trees differ only through <see cref="Type"/>.<br/>
/// <see cref="IThirdService"/> is kept as an ABSTRACT reference (never bound to the concrete class),
/// per the architecture constraint.
/// </summary>
public sealed class ThirdCardViewModel : ICardViewModel, INotifyPropertyChanged, IRefreshableLookups
{
    /// <summary>
    /// Used for loading lookups, create, update and delete; searching for a parent goes through
    /// _browseService instead.
    /// </summary>
    private readonly IThirdService _thirdService;
    private readonly IBrowseService _browseService;
    /// <summary>
    /// Backing field of SelectedParent; Load does not assign it, only ParentId.
    /// </summary>
    private DocumentThirdDto? _selectedParent;

    private readonly INotificationService _notifications;
    private readonly IPrintCoordinator _print;
    private readonly ClientAccess _access;

    /// <summary>
    /// Null until Load or a successful save sets it. Its null-ness chooses CreateThirdCommand over
    /// UpdateThirdCommand and disables DeleteCommand.
    /// </summary>
    private Guid? _thirdId;
    /// <summary>
    /// Stays empty until Load or a save assigns it; IsNew and TabTitle both read it.
    /// </summary>
    private string _code = string.Empty;
    private string _name = string.Empty;
    private ThirdCategory _category;
    private Guid? _parentId;

    // ------------------------------------------------------------------
    // Security
    // ------------------------------------------------------------------
    /// <summary>True when this user may create, amend or delete third parties.</summary>
    public bool CanModify => _access.Can(SecurityModule.Thirds, AccessRight.Modify);

    /// <summary>Customer or supplier — the two trees share this card.</summary>
    public ThirdType Type { get; }

    // ------------------------------------------------------------------
    // Identifiers information
    // ------------------------------------------------------------------
    public string ManualCode { get; set; } = string.Empty;
    /// <summary>
    /// These strings start empty, and Load turns server nulls into empty, so bindings never see
    /// null. They go into the commands untrimmed; of the identifiers, only Ice is passed to
    /// MoroccanIdentifiers.Check.
    /// </summary>
    public string Ice { get; set; } = string.Empty;
    public string TaxIdentifier { get; set; } = string.Empty;
    public string TradeRegister { get; set; } = string.Empty;
    public string PatentNumber { get; set; } = string.Empty;
    public string CnssNumber { get; set; } = string.Empty;

    // ------------------------------------------------------------------
    // Contact
    // ------------------------------------------------------------------
    public string Rib { get; set; } = string.Empty;
    /// <summary>
    /// Only Email from this block is checked before saving; Observation is saved but is not part of
    /// the print data.
    /// </summary>
    public string Phone { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Fax { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string WebSite { get; set; } = string.Empty;
    public string Observation { get; set; } = string.Empty;

    /// <summary>The addresses grid — a new card starts with one invoicing row.</summary>
    public ObservableCollection<ThirdAddress> Addresses { get; } = new() { new ThirdAddress { Type = AddressType.Billing } };

    // ------------------------------------------------------------------
    // Look-up lists
    // ------------------------------------------------------------------
    public ObservableCollection<LookupItemDto> LegalStatuses { get; } = new();
    /// <summary>
    /// Each lookup collection is filled in place by Replace, so bound combos keep the same
    /// collection instance across refreshes.
    /// </summary>
    public ObservableCollection<LookupItemDto> Families { get; } = new();
    public ObservableCollection<LookupItemDto> Banks { get; } = new();
    public ObservableCollection<LookupItemDto> Commercials { get; } = new();

    /// <summary>
    /// Candidates for the «Tiers principal» of a customer or supplier, filled from the card's lookups;
    /// the currently selected parent is added whenever chosen.
    /// </summary>
    public ObservableCollection<LookupItemDto> Parents { get; } = new();

    /// <summary>
    /// Search function behind the «Tiers principal» combo (cascading pattern), restricted to third
    /// parties of the current type, excluding the one being edited.
    /// </summary>
    public Func<string, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>> ParentSearch =>
        (text, id, token) => _browseService.SearchThirdsAsync(
            new SearchThirdsQuery(Type, text, id, true, _thirdId), token);

    /// <summary>The main third party selected from the cascading combo; drives <c>ParentId</c>.</summary>
    public DocumentThirdDto? SelectedParent
    {
        get => _selectedParent;
        set
        {
            // The field is stored before the checks, so the getter returns the new value even when
            // it is null.
            _selectedParent = value;

            // Adds the selection to Parents only when no entry already has the same Id, so the
            // combo's item source contains it without duplicates.
            if (value is not null && Parents.All(parent => parent.Id != value.Id))
                Parents.Add(new LookupItemDto(value.Id, value.Label));

            // A null selection clears ParentId, which in turn raises its own change notification
            // through Set.
            ParentId = value?.Id;
        }
    }

    /// <summary>
    /// LoadLookupsAsync falls back to an empty array when the server returns no payment-term list.
    /// </summary>
    public ObservableCollection<LookupItemDto> PaymentTerms { get; } = new();

    // ------------------------------------------------------------------
    // Constructor
    // ------------------------------------------------------------------
    /// <param name="type">Which tree this record belongs to — <c>Customer</c> or <c>Supplier</c>.</param>
    public ThirdCardViewModel(
        IThirdService thirdService,
        INotificationService notifications,
        IPrintCoordinator print,
        ThirdType type,
        IBrowseService browseService,
        ClientAccess access)
    {
        _access = access;
        // Any ThirdType value other than Customer or Supplier stops construction, so no card
        // exists for it.
        if (type is not (ThirdType.Customer or ThirdType.Supplier))
            throw new ArgumentOutOfRangeException(nameof(type), type, "Only customers and suppliers have a card.");

        _thirdService    = thirdService;
        _browseService   = browseService;
        _notifications = notifications;
        _print         = print;
        // Type must be set before AddressTypes and Categories, because their labels read
        // IsCustomer, and before LoadLookupsAsync, which requests lookups for Type.
        Type           = type;

        // The enum carries the database meaning; only the display side wears the business's wording.
        // `Transportation` is one value stored once, labelled per side: delivery or pick-up.
        AddressTypes = new[]
        {
            new OptionItem<AddressType>(AddressType.Billing, "Facturation"),
            new OptionItem<AddressType>(AddressType.Shipping, IsCustomer ? "Livraison" : "Enlèvement"),
            new OptionItem<AddressType>(AddressType.HeadOffice, "Siège social"),
            new OptionItem<AddressType>(AddressType.Other, "Autre")
        };

        // Only the Sub label differs by side; choosing Root through Category clears ParentId.
        Categories = new[]
        {
            new OptionItem<ThirdCategory>(ThirdCategory.Root, "Principal"),
            new OptionItem<ThirdCategory>(ThirdCategory.Sub, IsCustomer ? "Rattaché à un client" : "Rattaché à un fournisseur")
        };

        // Save is gated only on the Modify right. Delete also needs a saved record, so a new card
        // cannot be deleted.
        SaveCommand = new RelayCommand(async _ => await OnSaveAsync(), _ => _access.Can(SecurityModule.Thirds, AccessRight.Modify));
        DeleteCommand = new RelayCommand(async _ => await DeleteAsync(), _ => _thirdId is not null && _access.Can(SecurityModule.Thirds, AccessRight.Delete));
        // Print has no can-execute condition, so an unsaved card can be previewed; its code then
        // prints as "(non enregistré)".
        PrintCommand = new RelayCommand(async _ => await PreviewAsync());
        CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));

        // A row added to an empty grid becomes Billing and any later row becomes Shipping. For
        // example, after removing every row, the next Add gives Billing again.
        AddAddressCommand = new RelayCommand(_ =>
            Addresses.Add(new ThirdAddress
            {
                Type = Addresses.Count == 0 ? AddressType.Billing : AddressType.Shipping
            }));

        // The row arrives as the command parameter; any parameter that is not a ThirdAddress is
        // ignored.
        RemoveAddressCommand = new RelayCommand(row =>
        {
            if (row is ThirdAddress address)
                Addresses.Remove(address);
        });

        // The lists are filled asynchronously: the lookups travel over the connection.
        _ = LoadLookupsAsync();
    }

    // ------------------------------------------------------------------
    // Labels bound by the view — the two sides only ever differ in wording
    // ------------------------------------------------------------------
    public bool IsCustomer => Type == ThirdType.Customer;

    /// <summary>"Ventes" under Clients, "Achats" under Fournisseurs — same module, opposite direction.</summary>
    public string Caption => IsCustomer ? "Ventes" : "Achats";

    /// <summary>
    /// These labels are computed on each read from Type, which never changes after construction.
    /// </summary>
    public string Title => IsCustomer ? "Fiche client" : "Fiche fournisseur";
    public string TypeLabel => IsCustomer ? "Client" : "Fournisseur";
    public string NewBadge => IsCustomer ? "Nouveau client" : "Nouveau fournisseur";
    public string NamePlaceholder => IsCustomer ? "Nom ou raison sociale du client" : "Nom ou raison sociale du fournisseur";
    public string ParentLabel => IsCustomer ? "Client principal" : "Fournisseur principal";
    public string CommercialLabel => IsCustomer ? "Commercial attitré" : "Acheteur responsable";
    public string CommercialSectionSubtitle => IsCustomer
        ? "Conditions appliquées aux ventes à ce client."
        : "Conditions négociées avec ce fournisseur.";

    public string GuaranteedCreditLabel => IsCustomer ? "Crédit garanti (encours autorisé)" : "Crédit garanti par le fournisseur";
    public string ExemptLabel => IsCustomer ? "Client exonéré de TVA" : "Fournisseur exonéré de TVA";
    public string AddressesSubtitle => IsCustomer
        ? "Adresses de facturation et de livraison du client."
        : "Adresses de facturation et d'enlèvement du fournisseur.";
    public string ObservationPlaceholder => IsCustomer
        ? "Informations internes sur ce client (non imprimées)."
        : "Informations internes sur ce fournisseur (non imprimées).";

    // ------------------------------------------------------------------
    // Grid and header bindings
    // ------------------------------------------------------------------
    /// <summary>Caption of the tab this record is opened on.</summary>
    public string TabTitle => string.IsNullOrEmpty(Code) ? NewBadge : $"{Code} · {Name}";

    /// <summary>
    /// The setter is private; only Load and a successful save assign the code.
    /// </summary>
    public string Code
    {
        get => _code;
        private set
        {
            // Set returns false when the value is unchanged, so TabTitle and IsNew are notified
            // only on a real change.
            if (!Set(ref _code, value)) return;
            OnPropertyChanged(nameof(TabTitle));
            OnPropertyChanged(nameof(IsNew));
        }
    }

    /// <summary>Badge of the avatar: this record exists on the server once it carries its code.</summary>
    public bool IsNew => string.IsNullOrEmpty(Code);

    public string Name
    {
        get => _name;
        set
        {
            // Initials and TabTitle are derived from Name and have no backing field, so they must
            // be notified here.
            if (!Set(ref _name, value)) return;
            OnPropertyChanged(nameof(Initials));
            OnPropertyChanged(nameof(TabTitle));
        }
    }

    /// <summary>Up to two letters of the name, shown in the avatar medallion.</summary>
    public string Initials
    {
        get
        {
            // Splitting with RemoveEmptyEntries ignores repeated or leading spaces. For example, "
            // atlas  bureau conseil" gives "AB", "x" gives "X", and an empty or blank name gives
            // "?".
            var words = Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return words.Length == 0 ? "?" : string.Concat(words.Take(2).Select(w => char.ToUpperInvariant(w[0])));
        }
    }

    public ThirdCategory Category
    {
        get => _category;
        set
        {
            // Changes are ignored when the category is unchanged, so re-selecting Root does not
            // touch ParentId.
            if (!Set(ref _category, value)) return;
            // A main third party works on its own: keeping a stale parent would link the record wrongly.
            if (value == ThirdCategory.Root)
                ParentId = null;
            // IsSub is derived from Category, so the view's parent controls are refreshed here.
            OnPropertyChanged(nameof(IsSub));
        }
    }

    public bool IsSub => Category == ThirdCategory.Sub;

    public Guid? ParentId
    {
        get => _parentId;
        // Goes through Set, so the view is notified when Category or SelectedParent changes the
        // parent.
        set => Set(ref _parentId, value);
    }

    /// <summary>
    /// These are plain auto-properties that raise no PropertyChanged; Load and the view assign them
    /// directly.
    /// </summary>
    public Guid? FamilyId { get; set; }
    public Guid? LegalStatusId { get; set; }
    public decimal? Capital { get; set; }
    public Guid? BankId { get; set; }
    public Guid? CommercialId { get; set; }
    public bool IsExempt { get; set; }
    public decimal? GuaranteedCredit { get; set; }

    public decimal? DiscountRate { get; set; }

    /// <summary>
    /// Besides feeding the combo, these labels are looked up by ToAddress for each saved row and by
    /// PreviewAsync for each printed row.
    /// </summary>
    public IReadOnlyList<OptionItem<AddressType>> AddressTypes { get; }

    public IReadOnlyList<OptionItem<ThirdCategory>> Categories { get; }

    public Guid? PaymentTermId { get; set; }

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------
    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand AddAddressCommand { get; }
    public ICommand RemoveAddressCommand { get; }

    private async Task DeleteAsync()
    {
        // When _thirdId is null, the short-circuit returns before the dialog appears. The dialog
        // defaults to No, so only an explicit Yes goes on to delete.
        if (_thirdId is not { } id || MessageBox.Show(
                $"Supprimer définitivement {Code} – {Name} ?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // If the service throws, Deleted is not raised and the card stays open.
            await _thirdService.DeleteAsync(id);
            _notifications.Success($"{Code} – {Name} a été supprimé.", Title);
            Deleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            // GetBaseException reports the innermost exception's message, which is shown as a
            // warning for ten seconds.
            _notifications.Warning(exception.GetBaseException().Message, Title, TimeSpan.FromSeconds(10));
        }
    }

    private async Task PreviewAsync()
    {
        // The print template receives one "Tiers" dictionary of header fields and an "Adresses"
        // list of non-empty rows. Each Find returns null when the id is null or missing from its
        // lookup list, and "Principal" is null for a Root record.
        var data = new Dictionary<string, object?>
        {
            ["Tiers"] = new Dictionary<string, object?>
            {
                ["Type"] = TypeLabel.ToLowerInvariant(),
                ["Code"] = string.IsNullOrEmpty(Code) ? "(non enregistré)" : Code,
                ["Nom"] = Name,
                ["Principal"] = IsSub ? Find(Parents, ParentId) : null,
                ["FormeJuridique"] = Find(LegalStatuses, LegalStatusId),
                ["Famille"] = Find(Families, FamilyId),
                ["Ice"] = Ice,
                ["If"] = TaxIdentifier,
                ["Rc"] = TradeRegister,
                ["Patente"] = PatentNumber,
                ["Cnss"] = CnssNumber,
                ["Capital"] = Capital,
                ["Telephone"] = Phone,
                ["Mobile"] = Mobile,
                ["Fax"] = Fax,
                ["Email"] = Email,
                ["SiteWeb"] = WebSite,
                ["LibelleCommercial"] = CommercialLabel,
                ["Commercial"] = Find(Commercials, CommercialId),
                ["Exonere"] = IsExempt,
                ["CreditGaranti"] = GuaranteedCredit,
                ["Banque"] = Find(Banks, BankId),
                ["Rib"] = Rib,
                ["ConditionPaiement"] = Find(PaymentTerms, PaymentTermId)
            },
            ["Adresses"] = Addresses.Where(a => !a.IsEmpty).Select(a => new Dictionary<string, object?>
            {
                ["Type"] = AddressTypes.FirstOrDefault(t => t.Value == a.Type)?.Label,
                ["Adresse"] = PrintData.Address(a.Line1, a.Line2, a.ZipCode, a.City, a.Country), ["Ville"] = a.City,
            }).ToList()
        };

        // An unsaved card gets a title without a code, for example "Fiche client"; a saved one
        // gets "Fiche client C001".
        var title = string.IsNullOrEmpty(Code) ? Title : $"{Title} {Code}";
        await _print.PreviewAsync(title, data, new[] { "FicheTiers" });
    }

    // ------------------------------------------------------------------
    // Reference data
    // ------------------------------------------------------------------
    /// <inheritdoc />
    public Task RefreshLookupsAsync() => LoadLookupsAsync();

    /// <summary>
    /// Exceptions are caught here because the constructor discards the returned task, so a failure
    /// would otherwise go unobserved.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        try
        {
            // Lookups are requested per side, so customers and suppliers each get their own lists.
            var lookups = await _thirdService.GetLookupsAsync(Type);
            Replace(LegalStatuses, lookups.LegalStatuses);
            Replace(Families, lookups.Families);
            Replace(Banks, lookups.Banks);
            Replace(Commercials, lookups.Commercials);
            // Replace drops any entry whose value is not in the new list, including a parent
            // previously added by SelectedParent.
            Replace(Parents, lookups.Parents);
            Replace(PaymentTerms, lookups.PaymentTerms ?? Array.Empty<LookupItemDto>());
        }
        catch (Exception exception)
        {
            // The combos stay empty and the card remains usable to create a plain record.
            _notifications.Warning($"Les listes de choix n'ont pas pu être chargées : {exception.GetBaseException().Message}", Title);
        }
    }

    // ------------------------------------------------------------------
    // Loading an existing record for editing
    // ------------------------------------------------------------------
    public void Load(ThirdDto third)
    {
        // A DTO of the other side is rejected before any field is touched, so the card is left
        // unchanged.
        if (third.Type != Type)
        {
            throw new ArgumentException(
                $"A {third.Type} cannot be shown on the {Type} card.", nameof(third));
        }

        // Setting _thirdId first switches later saves to the update path and enables Delete.
        _thirdId = third.Id;
        Code = third.Code;
        Name = third.Name;
        // Loading a Root category through this setter clears ParentId, and the next line then
        // assigns the record's real parent.
        Category = third.Category;
        ParentId = third.ParentId;
        FamilyId = third.FamilyId;
        LegalStatusId = third.LegalStatusId;
        Ice = third.Ice ?? string.Empty;
        TaxIdentifier = third.TaxIdentifier ?? string.Empty;
        TradeRegister = third.TradeRegister ?? string.Empty;
        PatentNumber = third.PatentNumber ?? string.Empty;
        CnssNumber = third.CnssNumber ?? string.Empty;
        Capital = third.Capital;
        BankId = third.BankId;
        Rib = third.BankAccount?.AccountNumber ?? string.Empty;
        Phone = third.Phone ?? string.Empty;
        Mobile = third.Mobile ?? string.Empty;
        Fax = third.Fax ?? string.Empty;
        Email = third.Email ?? string.Empty;
        WebSite = third.WebSite ?? string.Empty;
        CommercialId = third.CommercialId;
        IsExempt = third.IsExempt;
        GuaranteedCredit = third.GuaranteedCredit;
        DiscountRate = third.DiscountRate;
        PaymentTermId = third.PaymentTermId;
        Observation = third.Observation ?? string.Empty;

        // The default Billing row of a new card is dropped. A record with no addresses leaves the
        // grid empty.
        Addresses.Clear();
        foreach (var address in third.Addresses)
        {
            Addresses.Add(new ThirdAddress
            {
                Id = address.Id, Type = address.Type, Line1 = address.Line1,
                Line2 = address.Line2 ?? string.Empty, ZipCode = address.ZipCode ?? string.Empty,
                City = address.City, Country = address.Country
            });
        }

        // Raised explicitly because the Code and Name setters skip notification when the loaded
        // values equal the current ones.
        OnPropertyChanged(nameof(TabTitle));
    }

    // ------------------------------------------------------------------
    // Save
    // ------------------------------------------------------------------
    private async Task OnSaveAsync()
    {
        // Whitespace-only names are rejected, for example "   ".
        if (string.IsNullOrWhiteSpace(Name))
        {
            _notifications.Warning($"Saisissez le nom ou la raison sociale du {TypeLabel.ToLowerInvariant()}.", Title);
            return;
        }

        // A sub-account only makes sense linked to its head account: check locally to give a fast remark.
        if (IsSub && ParentId is null)
        {
            _notifications.Warning($"Choisissez le {ParentLabel.ToLowerInvariant()} auquel ce compte est rattaché.", Title);
            return;
        }

        // Moroccan identifiers and banking details are checked before anything is sent.
        var invalid = MoroccanIdentifiers.Check(Ice, Rib, Email);
        // Check returns one message per problem; all of them are shown together, one per line, and
        // nothing is sent.
        if (invalid.Count > 0)
        {
            _notifications.Warning(string.Join(Environment.NewLine, invalid), Title);
            return;
        }

        try
        {
            // Rows reporting IsEmpty are dropped. The conversion runs inside the try, so a
            // conversion exception is reported as a save error.
            var addresses = Addresses
                .Where(a => !a.IsEmpty)
                .Select(ToAddress)
                .ToList();

            // The create command carries Type and ManualCode; the update command carries neither,
            // only the existing id.
            var saved = _thirdId is null
                ? await _thirdService.CreateAsync(new CreateThirdCommand(
                    Type,
                    Name,
                    Category,
                    ParentId,
                    FamilyId,
                    LegalStatusId,
                    Ice,
                    TaxIdentifier,
                    TradeRegister,
                    PatentNumber,
                    CnssNumber,
                    Capital,
                    BankId,
                    ToBankAccount(),
                    Phone,
                    Mobile,
                    Fax,
                    Email,
                    WebSite,
                    CommercialId,
                    IsExempt,
                    GuaranteedCredit,
                    Observation,
                    addresses,
                    DiscountRate,
                    PaymentTermId,
                    ManualCode))
                : await _thirdService.UpdateAsync(new UpdateThirdCommand(
                    _thirdId.Value,
                    Name,
                    Category,
                    ParentId,
                    FamilyId,
                    LegalStatusId,
                    Ice,
                    TaxIdentifier,
                    TradeRegister,
                    PatentNumber,
                    CnssNumber,
                    Capital,
                    BankId,
                    ToBankAccount(),
                    Phone,
                    Mobile,
                    Fax,
                    Email,
                    WebSite,
                    CommercialId,
                    IsExempt,
                    GuaranteedCredit,
                    Observation,
                    addresses,
                    DiscountRate,
                    PaymentTermId));

            // Storing the returned id makes the next save an update. Assigning Code turns IsNew
            // false and refreshes TabTitle.
            _thirdId = saved.Id;
            Code = saved.Code;

            _notifications.Success($"{TypeLabel} {saved.Code} enregistré.", Title);
            // Saved carries the server id, so the host can locate the record.
            Saved?.Invoke(this, saved.Id);
        }
        catch (Exception exception)
        {
            // Any exception from the command building or the service ends here, and the card keeps
            // its unsaved state.
            _notifications.Error($"L'enregistrement a échoué : {exception.GetBaseException().Message}", Title);
        }
    }

    /// <summary>
    /// The label comes from AddressTypes via First, which throws for a type outside the four
    /// options. Line1, City and Country are trimmed; Line2 and ZipCode become null when blank.
    /// </summary>
    private Address ToAddress(ThirdAddress address) => new(
        address.Id,
        AddressTypes.First(t => t.Value == address.Type).Label,
        address.Line1.Trim(),
        NullIfEmpty(address.Line2),
        address.City.Trim(),
        NullIfEmpty(address.ZipCode),
        address.Country.Trim(),
        address.Type);

    /// <summary>
    /// A blank Rib sends no bank account at all. Otherwise the bank name is the label matching
    /// BankId in Banks, or empty when none matches, and the Rib is trimmed.
    /// </summary>
    private BankAccount? ToBankAccount()
    {
        return string.IsNullOrWhiteSpace(Rib)
            ? null
            : new BankAccount(
                Banks.FirstOrDefault(b => b.Id == BankId)?.Label ?? string.Empty,
                null,
                Rib.Trim(),
                null,
                null,
                null);
    }

    /// <summary>
    /// For example, "  " becomes null and " 20000 " becomes "20000".
    /// </summary>
    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // ------------------------------------------------------------------
    // Plumbing
    // ------------------------------------------------------------------
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the type's default equality, so assigning an equal value raises nothing and returns
        // false. Callers use that result to skip their dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns the label of the first item whose Id equals id, or null when none matches.
    /// </summary>
    internal static string? Find(IEnumerable<LookupItemDto> items, Guid? id) =>
        items.FirstOrDefault(i => i.Id == id)?.Label;

    /// <summary>
    /// Updates the list in place rather than rebuilding it. Entries present in both lists keep
    /// their positions, and new entries are appended at the end. For example, target [B] and
    /// incoming [A, B] give [B, A], while target [A, B] and incoming [B, C] give [B, C].
    /// </summary>
    internal static void Replace(ObservableCollection<LookupItemDto> target, IEnumerable<LookupItemDto> items)
    {
        // Materialised once, because Contains is called on it for every target item.
        var incoming = items.ToList();

        // The ToList snapshot is needed because removing items while enumerating the
        // ObservableCollection itself would throw.
        foreach (var item in target.Where(item => !incoming.Contains(item)).ToList())
            target.Remove(item);

        foreach (var item in incoming.Where(item => !target.Contains(item)))
            target.Add(item);
    }

    /// <summary>
    /// Raised by Set and by the explicit notifications for derived properties such as TabTitle,
    /// IsNew, Initials and IsSub.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised after the record is saved, so the hosting window can refresh the tree.</summary>
    public event EventHandler<Guid>? Saved;

    /// <summary>Raised on close so the tab host can take the card away.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Raised after the record is deleted, so the tab host can take the card away.</summary>
    public event EventHandler? Deleted;
}
