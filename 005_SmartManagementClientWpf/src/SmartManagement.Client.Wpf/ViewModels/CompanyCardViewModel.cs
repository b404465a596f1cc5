using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Printing;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;
using Mitenia.Sdk.Wpf.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Fiche société — onglet d'installation unique.
///
/// <para><b>La spécificité de cet écran.</b></para>
/// <para>
/// Enregistrer la société ne ferme pas l'onglet. Une mise à jour recharge le dossier courant
/// au moyen de <see cref="IWorkspaceService.OpenAsync"/> : c'est ce qui met le nouveau nom et
/// le nouveau logo en place, sans redémarrer.
/// </para>
/// <para>
/// Le logo est <i>sélectionné</i> ici, pas <i>enregistré</i> : il est copié et son chemin
/// retenu. L'opérateur enregistre ensuite la fiche, et c'est cette sauvegarde qui le
/// persiste.
/// </para>
/// </summary>
public sealed class CompanyCardViewModel : ICardViewModel, INotifyPropertyChanged
{
    private const string HeadOfficeAddressType = "Siège social";  // Le type de l'adresse saisie ici
    private readonly ICompanyService _companyService;
    private readonly INotificationService _notifications;
    private readonly IPrintCoordinator _print;
    private readonly IWorkspaceService? _workspace;
    private readonly IParametersService? _parameters;

    /// <summary><c>null</c> tant que la société n'a pas été enregistrée.</summary>
    private Guid? _companyId;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>L'enregistrement a abouti : le nouvel identifiant est connu.</summary>
    public event EventHandler<Guid>? Saved;

    public event EventHandler? CloseRequested;

    /// <summary>
    /// Handlers are discarded. The card never raises Deleted, in step with the always-disabled
    /// DeleteCommand.
    /// </summary>
    public event EventHandler? Deleted { add { } remove { } }

    /// <summary>« Fiche de la société », comme partout où l'on gère un référentiel.</summary>
    public string TabTitle => "Fiche de la société";

    private string _code = string.Empty;

    /// <summary>Produit par le serveur à la création.</summary>
    public string Code
    {
        get => _code;
        private set { _code = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Code))); }
    }

    private string _name = string.Empty;

    public string Name
    {
        get => _name;
        set { _name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); }
    }

    public ObservableCollection<LookupItemDto> LegalStatusList { get; } = new();

    /// <summary>Statut juridique choisi — l'id du ReferenceData.</summary>
    public Guid? LegalStatusId { get; set; }

    public string IceNumber { get; set; } = string.Empty;
    public string RcNumber { get; set; } = string.Empty;
    public string IfNumber { get; set; } = string.Empty;
    public string TpNumber { get; set; } = string.Empty;
    public string CnssNumber { get; set; } = string.Empty;
    public decimal? Capital { get; set; }

    public CompanyAddress Address { get; } = new();

    public BankInformation Bank { get; } = new();

    public string Mobile { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Fax { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;

    private string _logoPath = string.Empty;

    /// <summary>Chemin du fichier image — rangé sous AppData\SmartManagement\Logos.</summary>
    public string LogoPath
    {
        get => _logoPath;
        set { _logoPath = value ?? string.Empty; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogoPath))); }
    }

    public ICommand BrowseLogoCommand { get; }
    public ICommand OpenLogoCommand { get; }
    public ICommand RemoveLogoCommand { get; }

    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand CloseCommand { get; }

    public CompanyCardViewModel(
        ICompanyService companyService,
        INotificationService notifications,
        IPrintCoordinator print,
        INavigationContext navigationContext,
        IWorkspaceService? workspace = null,
        IParametersService? parameters = null)
    {
        _companyService = companyService;
        _notifications = notifications;
        _print = print;
        _workspace = workspace;
        _parameters = parameters;

        // Aucune suppression depuis la fiche.
        SaveCommand = new RelayCommand(async _ => await OnSaveAsync());
        DeleteCommand = new RelayCommand(_ => { }, _ => false);
        PrintCommand = new RelayCommand(async _ => await PreviewAsync());
        CloseCommand = new RelayCommand(_ => OnClose());

        BrowseLogoCommand = new RelayCommand(_ => BrowseLogo());
        // Removing the logo only clears the path; the copied file stays on disk.
        OpenLogoCommand = new RelayCommand(_ => OpenLogo(), _ => File.Exists(LogoPath));
        RemoveLogoCommand = new RelayCommand(_ => LogoPath = string.Empty,
            _ => LogoPath.Length > 0);

        // Runs in the constructor before any binding subscribes, so Load can set _code and _name
        // without raising notifications.
        if (workspace?.CurrentCompany is { } current)
            Load(current);

        // Not awaited. Failures are caught inside and shown as a warning, and the list fills after
        // the constructor returns.
        _ = LoadLegalStatusesAsync();
    }

    /// <summary>
    /// Les statuts juridiques : le référentiel, et non une liste d'identifiants écrite
    /// dans la vue.
    /// </summary>
    private async Task LoadLegalStatusesAsync()
    {
        // Without the parameters service the list stays empty.
        if (_parameters is null) return;
        try
        {
            var items = await _parameters.GetItemsAsync("LegalStatus");
            LegalStatusList.Clear();
            // Sorted and displayed by Label, falling back to Code when Label is null.
            foreach (var item in items.OrderBy(i => i.Label ?? i.Code))
                LegalStatusList.Add(new LookupItemDto(item.Id, item.Label ?? item.Code));
        }
        catch (Exception exception)
        {
            _notifications.Warning(
                $"Les statuts juridiques n'ont pas pu être chargés : {exception.GetBaseException().Message}",
                "Fiche société");
        }
    }

    private void Load(CompanyDto company)
    {
        _companyId = company.Id;
        _code = company.Code;
        _name = company.Name;
        LegalStatusId = company.LegalStatus?.Id;

        IceNumber = company.IceNumber ?? string.Empty;
        RcNumber = company.RcNumber ?? string.Empty;
        IfNumber = company.IfNumber ?? string.Empty;
        TpNumber = company.TpNumber ?? string.Empty;
        CnssNumber = company.CnssNumber ?? string.Empty;
        Capital = company.Capital;

        Mobile = company.Mobile ?? string.Empty;
        Phone = company.Phone ?? string.Empty;
        Fax = company.Fax ?? string.Empty;
        Email = company.Email ?? string.Empty;
        LogoPath = company.LogoPath ?? string.Empty;

        // Address and bank fields are overwritten only when the DTO carries them; otherwise they
        // keep their current values.
        if (company.Address is { } address)
        {
            Address.Line1 = address.Line1;
            Address.Line2 = address.Line2 ?? string.Empty;
            Address.ZipCode = address.ZipCode ?? string.Empty;
            Address.City = address.City;
            Address.Country = address.Country;
        }
        if (company.BankAccount is { } bank)
        {
            Bank.BankName = bank.BankName;
            // Agency maps to Branch, and Swift maps to SwiftCode.
            Bank.Branch = bank.Agency ?? string.Empty;
            Bank.AccountNumber = bank.AccountNumber;
            Bank.Iban = bank.Iban ?? string.Empty;
            Bank.SwiftCode = bank.Swift ?? string.Empty;
        }
    }

    private async Task OnSaveAsync()
    {
        // Les défauts relevés sur l'ICE, le compte bancaire ou l'e-mail bloquent
        // l'enregistrement.
        var defautsIntegrite = MoroccanIdentifiers.Check(IceNumber, Bank.AccountNumber, Email);

        if (defautsIntegrite.Count > 0)
        {
            _notifications.Warning(
                string.Join(System.Environment.NewLine, defautsIntegrite),
                "Fiche société");
            return;
        }

        // UpdateAsync reports its own errors, so it sits outside the try below.
        if (_companyId is { } companyId)
        {
            await UpdateAsync(companyId);
            return;
        }

        try
        {
            var command = new CreateCompanyCommand(
                Name,
                LegalStatusId,
                IceNumber,
                RcNumber,
                IfNumber,
                TpNumber,
                CnssNumber,
                Capital,
                ToBankAccount(Bank),
                Mobile,
                Phone,
                Fax,
                Email,
                LogoPath,
                true,
                ToAddress(Address));

            var saved = await _companyService.CreateAsync(command);
            // From here on the next save becomes an update of this same company instead of a
            // second creation.
            _companyId = saved.Id;
            // Goes through the setter so the view shows the code the server produced.
            Code = saved.Code;

            Saved?.Invoke(this, saved.Id);
            // Pas d'ouverture automatique : la fiche sert aussi, plus tard, à modifier
            // la société courante, et le choix du dossier reste de la main de
            // l'opérateur.
            _notifications.Success($"La société {saved.Code} a été enregistrée.", "Fiche société");
        }
        catch (Exception exception)
        {
            _notifications.Error(
                $"L'enregistrement a échoué : {exception.GetBaseException().Message}",
                "Fiche société");
        }
    }

    /// <summary>
    /// La mise à jour d'une société déjà enregistrée.
    /// </summary>
    /// <remarks>
    /// La société modifiée est aussi celle dont les en-têtes portent le nom et le logo :
    /// le dossier courant est rechargé juste après.
    /// </remarks>
    private async Task UpdateAsync(Guid companyId)
    {
        try
        {
            var command = new UpdateCompanyCommand(
                companyId,
                Name,
                LegalStatusId,
                IceNumber,
                RcNumber,
                IfNumber,
                TpNumber,
                CnssNumber,
                Capital,
                ToBankAccount(Bank),
                Mobile,
                Phone,
                Fax,
                Email,
                LogoPath,
                ToAddress(Address));

            var company = await _companyService.UpdateAsync(command);

            // Le dossier courant détient son propre instantané de la société : sans ce
            // rechargement, le changement ne se verrait qu'à l'ouverture suivante.
            if (_workspace is not null)
                await _workspace.OpenAsync(company.Id);

            // Raised only after the workspace reload, so listeners see the refreshed company.
            Saved?.Invoke(this, company.Id);
            _notifications.Success($"La société {company.Code} a été mise à jour.", "Fiche société");
        }
        catch (Exception exception)
        {
            _notifications.Error(
                $"L'enregistrement a échoué : {exception.GetBaseException().Message}",
                "Fiche société");
        }
    }

    /// <summary>L'adresse du siège, ou <c>null</c> lorsque rien n'a été saisi.</summary>
    private static Address? ToAddress(CompanyAddress address)
        => address.IsEmpty
            ? null
            : new Address(
                Guid.NewGuid(),
                HeadOfficeAddressType,
                address.Line1.Trim(),
                NullIfEmpty(address.Line2),
                address.City.Trim(),
                NullIfEmpty(address.ZipCode),
                address.Country.Trim(),
                AddressType.Billing);

    /// <summary>Le compte bancaire, ou <c>null</c> sans banque ni numéro de compte.</summary>
    private static BankAccount? ToBankAccount(BankInformation bank)
        => string.IsNullOrWhiteSpace(bank.BankName) && string.IsNullOrWhiteSpace(bank.AccountNumber)
            ? null
            : new BankAccount(
                bank.BankName.Trim(),
                NullIfEmpty(bank.Branch),
                bank.AccountNumber.Trim(),
                NullIfEmpty(bank.Iban),
                NullIfEmpty(bank.SwiftCode),
                null);

    /// <summary>Les champs vides deviennent <c>null</c>, les autres perdent leurs espaces de bord.</summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Builds the DTO from the form as displayed, including unsaved edits. A company not yet saved
    /// is previewed with Guid.Empty as its id.
    /// </summary>
    private async Task PreviewAsync()
    {
        var legalStatus = LegalStatusList.FirstOrDefault(s => s.Id == LegalStatusId);

        var company = new CompanyDto(
            _companyId ?? Guid.Empty,
            Name,
            Code,
            legalStatus is null ? null : new ReferenceData(legalStatus.Id, "LegalStatus", legalStatus.Label, legalStatus.Label),
            NullIfEmpty(IceNumber),
            NullIfEmpty(RcNumber),
            NullIfEmpty(IfNumber),
            NullIfEmpty(TpNumber),
            NullIfEmpty(CnssNumber),
            Capital,
            ToBankAccount(Bank),
            NullIfEmpty(Mobile),
            NullIfEmpty(Phone),
            NullIfEmpty(Fax),
            NullIfEmpty(Email),
            NullIfEmpty(LogoPath),
            true,
            ToAddress(Address));

        // Les mêmes clés que le rapport.
        var data = new Dictionary<string, object>
        {
            ["Societe"] = PrintData.Company(company)
        };

        // A blank name falls back to the tab title for the preview title.
        await _print.PreviewAsync(
            string.IsNullOrEmpty(Name) ? TabTitle : $"Fiche société {Name}",
            data,
            new[] { "FicheSociete" });
    }

    private void OnClose() => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void BrowseLogo()
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Logo de la société",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tous les fichiers|*.*"
        };

        // Browsing starts in the current logo's folder, but only while that file still exists.
        if (File.Exists(LogoPath))
            ofd.InitialDirectory = Path.GetDirectoryName(LogoPath);

        if (ofd.ShowDialog() != true) return;

        try
        {
            // Copié plutôt que référencé : la fiche garde son logo si le chemin
            // d'origine disparaît, et un nom au GUID du dossier courant ne collisionne
            // jamais entre sociétés. Un GUID frais avant l'enregistrement : le nom du
            // fichier n'a pas à survivre à la première sauvegarde.
            var logosDir = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "SmartManagement",
                "Logos");
            Directory.CreateDirectory(logosDir);

            // The name is the company id (or a fresh GUID before the first save) in N format, then
            // the local time to the second, then the lowercased original extension. Two picks
            // within the same second overwrite each other.
            var target = Path.Combine(
                logosDir,
                $"{_companyId ?? System.Guid.NewGuid():N}-{System.DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(ofd.FileName).ToLowerInvariant()}");

            File.Copy(ofd.FileName, target, overwrite: true);
            // The previous logo file stays on disk. Only the path changes, and it is persisted
            // only when the card is saved.
            LogoPath = target;

            _notifications.Information(
                "Logo chargé : enregistrez la fiche pour le conserver.",
                "Fiche société");
        }
        catch (System.Exception exception)
        {
            _notifications.Error(
                $"Le logo n'a pas pu être copié : {exception.GetBaseException().Message}",
                "Fiche société");
        }
    }

    private void OpenLogo()
    {
        // Le lecteur par défaut du poste, au lieu d'un visualiseur embarqué dans la fiche.
        try
        {
            // UseShellExecute opens the image with its associated viewer instead of trying to run
            // it.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(LogoPath) { UseShellExecute = true });
        }
        catch (System.Exception exception)
        {
            _notifications.Warning(
                $"Le logo n'a pas pu être ouvert : {exception.GetBaseException().Message}",
                "Fiche société");
        }
    }
}
