using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Input;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>État de l’onglet d’une pièce commerciale : achat et vente (devis, commandes, BL, factures et avoirs) sont un
/// seul écran — le type de pièce et la tenue de stock (achat → entrée, vente → sortie) sont tenus par le serveur. Les
/// listes de choix (TVA, unités, conditions, modes de livraison, projets, types de taxes et de charges, promotions) sont
/// chargées depuis le serveur.</summary>
public sealed partial class DocumentCardViewModel : ICardViewModel, System.ComponentModel.INotifyPropertyChanged
{
	private const long MaxAttachmentBytes = DocumentAttachment.MaxSize;

	private readonly IDocumentService _documentService;
	private readonly INotificationService _notifications;
	private readonly IPrintCoordinator _print;
	private readonly IThirdService _thirdService;
	private readonly IBrowseService _browseService;
	private readonly IPaymentDialogCoordinator _paymentDialog;
	private readonly Action<CommercialDocumentDto> _openDocument;
	private readonly ClientAccess _access;
	private readonly IWorkspaceService? _workspace;
	private readonly Task _lookupsLoading;
	private readonly Dictionary<Guid, string> _units = new();

	private Guid? _documentId;
	private string? _etag;
	private string _number = string.Empty;
	private DocumentStatus _status = DocumentStatus.Draft;
	private DateTime? _date = DateTime.Today;
	private Guid? _thirdId;
	private Guid? _commercialId;
	private string? _parentNumber;
	private string? _createdInfo;
	private decimal? _discount;
	private DocumentPaymentsDto? _payments;
	private DocumentTotals _totals = DocumentTotals.Zero;
	private decimal? _retentionRate;
	private bool _isBusy;
	private Guid? _conditionId;
	private IReadOnlyList<Promotion> _promotions = Array.Empty<Promotion>();
	private string _barCode = string.Empty;
	private bool _returnsStock = true;

	public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
	public event EventHandler<Guid>? Saved;
	public event EventHandler? CloseRequested;
	public event EventHandler? Deleted;

	public ObservableCollection<DocumentLineRow> Lines { get; } = new();
	public ObservableCollection<DocumentTaxRow> Taxes { get; } = new();
	public ObservableCollection<DocumentChargeRow> Charges { get; } = new();
	public ObservableCollection<OptionItem<Guid>> TaxArticles { get; } = new() { new OptionItem<Guid>(DocumentTaxRow.WholeDocument, "Toute la pièce") };
	public ObservableCollection<DocumentPaymentDto> Payments { get; } = new();
	public ObservableCollection<AvailablePaymentDto> AvailablePayments { get; } = new();
	public ObservableCollection<DocumentAttachmentItem> Attachments { get; } = new();
	public ObservableCollection<DocumentThirdDto> Thirds { get; } = new();
	public ObservableCollection<DocumentProductItem> Products { get; } = new();
	public ObservableCollection<VatRateDto> VatRates { get; } = new();
	public ObservableCollection<LookupItemDto> Commercials { get; } = new();
	public ObservableCollection<LookupItemDto> Conditions { get; } = new();
	public ObservableCollection<LookupItemDto> ShippingModes { get; } = new();
	public ObservableCollection<LookupItemDto> Projects { get; } = new();
	public ObservableCollection<RatedLookupItemDto> TaxTypes { get; } = new();
	public ObservableCollection<RatedLookupItemDto> ChargeTypes { get; } = new();

	/// <summary>Le constructeur prend toutes les dépendances de l’onglet.</summary>
	public DocumentCardViewModel(IDocumentService documentService, INotificationService notifications, IPrintCoordinator print,
		IThirdService thirdService, DocumentType type, Action<CommercialDocumentDto> openDocument, IPaymentDialogCoordinator paymentDialog,
		IBrowseService browseService, ClientAccess access, IWorkspaceService? workspace = null)
	{
		_access = access;
		_workspace = workspace;
		// Un commercial porte lui-même ses ventes : le choix ne lui est pas proposé.
		_commercialId = access.Account is { IsAdmin: false, IsSalesperson: true } me ? me.Id : null;
		_documentService = documentService;
		_notifications = notifications;
		_print = print;
		_thirdService = thirdService;
		_browseService = browseService;
		_paymentDialog = paymentDialog;
		_openDocument = openDocument;
		Type = type;
		Lines.CollectionChanged += OnLinesChanged;
		Taxes.CollectionChanged += (_, e) => OnDetailsChanged(e, Taxes, OnTaxChanged);
		Charges.CollectionChanged += (_, e) => OnDetailsChanged(e, Charges, OnChargeChanged);

		// Commands re-evaluate whenever IsBusy changes, through
		// CommandManager.InvalidateRequerySuggested.
		SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => IsDraft && !IsBusy && CanModify);
		DeleteCommand = new RelayCommand(async _ => await DeleteAsync(), _ => IsSaved && IsDraft && !IsBusy && _access.Can(SecurityModule.Documents, AccessRight.Delete));
		PrintCommand = new RelayCommand(async _ => await PreviewAsync(), _ => !IsBusy);
		EmailCommand = new RelayCommand(async _ => await PreviewAsync(sendByEmail: true), _ => IsSaved && !IsBusy);
		CloseCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, EventArgs.Empty));
		AddProductCommand = new RelayCommand(item => AddProduct((DocumentProductItem)item), item => CanEdit && item is DocumentProductItem);
		RemoveLineCommand = new RelayCommand(row => Lines.Remove((DocumentLineRow)row), row => CanEdit && row is DocumentLineRow);
		ScanCommand = new RelayCommand(async _ => await ScanAsync(), _ => CanEdit && !IsBusy);
		ValidateCommand = new RelayCommand(async _ => await ValidateAsync(), _ => IsDraft && !IsBusy && CanValidate && (CanModify || IsSaved));
		BackToDraftCommand = new RelayCommand(async _ => await ChangeStatusAsync(DocumentAction.BackToDraft, "remis en brouillon"), _ => CanBackToDraft && !IsBusy && CanValidate);
		AcceptCommand = new RelayCommand(async _ => await ChangeStatusAsync(DocumentAction.Accept, "accepté"), _ => CanAccept && !IsBusy && CanValidate);
		RejectCommand = new RelayCommand(async _ => await ChangeStatusAsync(DocumentAction.Reject, "refusé"), _ => CanReject && !IsBusy && CanValidate);
		MarkPaidCommand = new RelayCommand(async _ => await RegisterPaymentAsync(), _ => CanMarkPaid && !IsBusy && CanRegisterPayment);
		CancelDocumentCommand = new RelayCommand(async _ => await CancelDocumentAsync(), _ => CanCancel && !IsBusy && _access.Can(SecurityModule.Documents, AccessRight.Delete));
		// ExplainTransferRefused reports why this command is unavailable, checking its conditions
		// in the same order of priority.
		TransferCommand = new RelayCommand(async t => await TransferAsync((DocumentType)t), t => t is DocumentType target && CanTransferTo(target) && !IsBusy && CanValidate && CanModify);
		AddTaxCommand = new RelayCommand(_ => Taxes.Add(new DocumentTaxRow()), _ => CanEdit);
		RemoveTaxCommand = new RelayCommand(row => Taxes.Remove((DocumentTaxRow)row), row => CanEdit && row is DocumentTaxRow);
		AddChargeCommand = new RelayCommand(_ => Charges.Add(new DocumentChargeRow { VatId = DefaultVatId }), _ => CanEdit);
		RemoveChargeCommand = new RelayCommand(row => Charges.Remove((DocumentChargeRow)row), row => CanEdit && row is DocumentChargeRow);
		AddAttachmentsCommand = new RelayCommand(async paths => await AddAttachmentsAsync((IEnumerable<string>)paths), paths => IsSaved && CanModify && paths is IEnumerable<string>);
		OpenAttachmentCommand = new RelayCommand(async item => await OpenAttachmentAsync((DocumentAttachmentItem)item), item => item is DocumentAttachmentItem);
		DeleteAttachmentCommand = new RelayCommand(async item => await DeleteAttachmentAsync((DocumentAttachmentItem)item), item => item is DocumentAttachmentItem && _access.Can(SecurityModule.Documents, AccessRight.Delete));
		RefreshPaymentsCommand = new RelayCommand(async _ => await LoadPaymentsAsync(), _ => IsSaved);
		OpenHistoryCommand = new RelayCommand(async row => {
			if (row is DocumentHistoryRow version) await OpenHistoryAsync(version);
		});
		RegisterPaymentCommand = new RelayCommand(async _ => await RegisterPaymentAsync(), _ => CanAllocate && !IsBusy && CanRegisterPayment);
		AllocatePaymentCommand = new RelayCommand(async payment => await AllocateAsync((AvailablePaymentDto)payment), payment => CanAllocate && !IsBusy && payment is AvailablePaymentDto && _access.Can(SecurityModule.Payments, AccessRight.Validate));
		CancelAllocationCommand = new RelayCommand(async payment => await CancelAllocationAsync((DocumentPaymentDto)payment), payment => !IsBusy && payment is DocumentPaymentDto && _access.Can(SecurityModule.Payments, AccessRight.Delete));
		// Started here and awaited by Open, so a document is never applied before its lookups are
		// loaded.
		_lookupsLoading = LoadLookupsAsync();
	}

	public DocumentType Type { get; }

	/// <summary>Côté sur lequel tourne ce type de pièce.</summary>
	public ThirdType Side => DocumentTypeRules.Side(Type);

	/// <summary>Pièce côté client (vente).</summary>
	public bool IsCustomer => Side == ThirdType.Customer;

	/// <summary>Les ventes (devis, bons, factures de vente) ou les achats (demandes, bons de commande, factures fournisseur) :
	/// l’aide en tête de l’état explique où le stock s’en trouve modifié.</summary>
	public string Caption =>  IsCustomer ? "Ventes · pièce client" : "Achats · pièce fournisseur";

	public string Title => DocumentTexts.TypeLabel(Type);
	public string TabTitle => string.IsNullOrEmpty(_number) ? DocumentTexts.NewLabel(Type) : $"{_number} · {ThirdName}";

	/// <summary>Côté client : un devis, une commande ou une facture de vente ; sinon côté fournisseur.</summary>
	public string ThirdLabel => IsCustomer ? "Client" : "Fournisseur";
	public string ThirdPlaceholder => IsCustomer ? "Choisir un client" : "Choisir un fournisseur";

	/// <summary>Libellé de la référence externe, selon le côté de la pièce.</summary>
	public string ReferenceLabel => IsCustomer ? "Référence du client (n° de commande…)" : "Référence du fournisseur (n° de pièce…)";

	// L’acheteur côté achats, le commercial côté ventes — même ComboBox, libellé adapté.
	public string CommercialLabel => IsCustomer ? "Commercial" : "Acheteur";

	// Un achat part au prix coûtant saisi sur la pièce ; une vente se calcule selon la fiche de l’article.
	public string PriceHeader => IsCustomer ? "Prix HT" : "Prix d'achat HT";
	public string LinesSubtitle => IsCustomer ? "Prix de vente selon les tarifs de la famille du client ; un prix saisi à la main est conservé." : "Prix d'achat des articles ; un prix saisi à la main est conservé.";
	public string NetToPayLabel => DocumentTypeRules.IsCreditNote(Type) ? "Net à rembourser" : "Net à payer";

	public string? Reference { get; set; } = string.Empty;
	public string? Notes { get; set; } = string.Empty;

	public string Number { get => _number; private set { if (Set(ref _number, value)) OnPropertyChanged(nameof(TabTitle)); } }

	public DocumentStatus Status { get => _status; private set { if (!Set(ref _status, value)) return; OnPropertyChanged(nameof(StatusLabel)); OnPropertyChanged(nameof(IsDraft)); OnPropertyChanged(nameof(IsReadOnly)); OnPropertyChanged(nameof(CanEdit)); OnPropertyChanged(nameof(CanChooseCommercial)); OnStateChanged(); } }
	public string StatusLabel => DocumentTexts.StatusLabel(Status, Type);
	public bool IsDraft => Status == DocumentStatus.Draft;
	/// <summary>
	/// Exactly the negation of CanEdit.
	/// </summary>
	public bool IsReadOnly => !IsDraft || !CanModify;
	public bool CanEdit => IsDraft && CanModify;

	public DateTime? Date { get => _date; set { if (Set(ref _date, value)) RepriceLines(); } }

	public Guid? ThirdId
	{
		get => _thirdId;
		set
		{
			if (!Set(ref _thirdId, value)) return;
			OnPropertyChanged(nameof(TabTitle));

			// Commercial attaché à la fiche : hérité par défaut — un administrateur le change ensuite au besoin.
			if (_access.IsAdmin && SelectedThird?.CommercialId is { } commercial && CommercialId is null) CommercialId = commercial;

			// Une pièce vierge reprend les conditions de paiement de la fiche ; une pièce chargée garde les siennes.
			if (IsDraft && SelectedThird?.PaymentTermId is { } terms && ConditionId is null) ConditionId = terms;

			// Le client ou le fournisseur change : ses tarifs, ses remises et son exonération de TVA sont réappliqués aux lignes —
			// les prix ou remises saisis à la main sont conservés.
			RepriceLines();
		}
	}

	/// <summary>Tiers sélectionné ; peut venir d’une recherche serveur avant d’avoir été visible localement.</summary>
	public DocumentThirdDto? SelectedThird
	{
		// Null when the selected id is not in Thirds.
		get => Thirds.FirstOrDefault(third => third.Id == ThirdId);
		// The third is added to Thirds before ThirdId is set, because SelectedThird is looked up
		// in that list. RepriceLines runs here even when ThirdId did not change.
		set { if (value is not null && Thirds.All(third => third.Id != value.Id)) Thirds.Add(value); ThirdId = value?.Id; RepriceLines(); OnPropertyChanged(nameof(TabTitle)); }
	}

	/// <summary>
	/// Searches only thirds of this document's side.
	/// </summary>
	public Func<string, Guid?, CancellationToken, Task<IReadOnlyList<DocumentThirdDto>>> ThirdSearch => (text, id, token) => _browseService.SearchThirdsAsync(new SearchThirdsQuery(Side, text, id), token);

	/// <summary>
	/// Sales offer the selling price before tax, and purchases the buying price.
	/// </summary>
	public Func<string, CancellationToken, Task<IReadOnlyList<DocumentProductItem>>> ProductSearch => async (text, token) =>
		(await _browseService.SearchProductsAsync(new SearchProductsQuery(text), token)).Select(product => new DocumentProductItem(product, IsCustomer ? product.WithoutTaxPrice : product.BuyingPrice)).ToArray();

	private string ThirdName => SelectedThird?.Name ?? string.Empty;

	/// <summary>Commercial (vente) ou acheteur (achat) de la pièce ; seul un administrateur le modifie.</summary>
	public Guid? CommercialId { get => _commercialId; set { if (_access.IsAdmin) Set(ref _commercialId, value); } }

	public bool CanModify => _access.Can(SecurityModule.Documents, AccessRight.Modify);
	public bool CanValidate => _access.Can(SecurityModule.Documents, AccessRight.Validate);

	/// <summary>Le commercial se lit sur la fiche — seul un administrateur le choisit encore sur la pièce.</summary>
	public bool CanChooseCommercial => _access.IsAdmin && IsDraft;

	// Saisir un règlement demande les droits correspondants sur les paiements.
	private bool CanRegisterPayment => _access.Can(SecurityModule.Payments, AccessRight.Modify | AccessRight.Validate);

	/// <summary>Modalité de règlement ou condition de paiement selon la partie — c’est ce qui fixe l’échéance de la facture.</summary>
	public Guid? ConditionId { get => _conditionId; set => Set(ref _conditionId, value); }
	public Guid? ShippingModeId { get; set; }
	public Guid? ProjectId { get; set; }

	/// <summary>Sur un avoir, les articles stockés reviennent en stock à sa validation (retour en stock) — décoché, l’avoir
	/// n’est qu’un geste commercial d’argent. Sans effet sur les autres types.</summary>
	public bool ReturnsStock { get => _returnsStock; set => Set(ref _returnsStock, value); }
	public bool IsCreditNote => DocumentTypeRules.IsCreditNote(Type);
	public string ReturnsStockLabel => DocumentTypeRules.Side(Type) == ThirdType.Customer ? "Retour en stock : les articles stockés reviennent en stock à la validation" : "Retour au fournisseur : les articles stockés sortent du stock à la validation";

	/// <summary>Pièce d’origine pour un avoir ; pièce initiale si la pièce est venue d’un transfert.</summary>
	public string? ParentNumber { get => _parentNumber; private set => Set(ref _parentNumber, value); }

	/// <summary>Date et auteur de la création de la pièce, affichés discrètement et non modifiables.</summary>
	public string? CreatedInfo { get => _createdInfo; private set => Set(ref _createdInfo, value); }

	public bool HasLines => Lines.Count > 0;

	public string BarCode
	{
		get => _barCode;
		set => Set(ref _barCode, value ?? string.Empty);
	}

	private void AddProduct(DocumentProductItem item, bool mergeWithSameProduct = false)
	{
		var product = item.Product;
		var current = mergeWithSameProduct
			? Lines.LastOrDefault(l => l.ProductId == product.Id)
			: null;

		if (current is not null)
		{
			// Le code-barres de l’article déjà ajouté : augmente la quantité au lieu de créer une seconde ligne.
			current.Quantity = (current.Quantity ?? 0m) + 1m;
			return;
		}

		// Achat : le prix pré-rempli est celui saisi sur l’article ; vente : tarifs dégressifs selon la famille du client.
		var line = new DocumentLineRow { ProductId = product.Id, Product = product, Reference = product.Reference ?? product.Code, Designation = product.Designation, UnitId = product.UnitId, UnitLabel = product.UnitId is { } unit ? _units.GetValueOrDefault(unit) : null, ChecksStock = IsCustomer, VatId = product.VatId };
		// The row is not in Lines yet, so setting the quantity does not reprice through
		// OnLineChanged. The price is taken explicitly for a quantity of 1.
		line.Quantity = 1m;
		line.SetListPrice(PriceOf(product, 1m));

		// Automatic discounts (promotion, then family discount) apply to sales only.
		if (IsCustomer) line.SetAutoDiscount(DiscountOf(product));
		Lines.Add(line);

	}

	private async Task ScanAsync()
	{
		// A blank or whitespace-only code does nothing.
		var barcode = BarCode.Trim();
		if (barcode.Length == 0) return;

		IsBusy = true;
		try
		{
			// Pré-filtrage serveur sur le code-barres, puis classement côté client : la meilleure correspondance passe en premier.
			var found = (await _browseService.SearchProductsAsync(new SearchProductsQuery(barcode, ExactBarcode: true)))
				.Select(product => new DocumentProductItem(product, IsCustomer ? product.WithoutTaxPrice : product.BuyingPrice))
				.Select(p => (Item: p, Rank: p.ScanRank(barcode)))
				.Where(m => m.Rank >= 0)
				.OrderBy(m => m.Rank)
				.Select(m => m.Item)
				.FirstOrDefault();

			if (found is null)
			{
				_notifications.Warning($"Aucun article ne correspond au code « {barcode} ».", Title);
				return;
			}

			// Un article déjà présent sur la pièce gagne une unité à chaque passage devant le scanner.
			AddProduct(found, mergeWithSameProduct: true);
			// Cleared only after a match, so a code that was not found stays in the box to be
			// corrected.
			BarCode = string.Empty;
		}
		catch (Exception ex) { _notifications.Error(ex.GetBaseException().Message, Title); }
		finally { IsBusy = false; }
	}

	/// <summary>Prix unitaire d’un article : tarif de la famille du client pour la quantité saisie en vente, prix d’achat en achat.</summary>
	private decimal PriceOf(DocumentProductDto product, decimal quantity) => IsCustomer ? ProductPriceTier.UnitPrice(product.PriceTiers, SelectedThird?.FamilyId, quantity, product.WithoutTaxPrice) : product.BuyingPrice;

	/// <summary>Remise d’une ligne : campagne d’article d’abord (promotion), puis remise de famille du client.</summary>
	private LineDiscount DiscountOf(DocumentProductDto product) => LineDiscount.Resolve(_promotions, product.Id, product.FamilyId, SelectedThird?.FamilyId, DateOnly.FromDateTime(Date ?? DateTime.Today), SelectedThird?.DiscountRate);

	/// <summary>Recalcule les prix des lignes non saisis à la main selon le client et les dates du document.</summary>
	private void RepriceLines()
	{
		// Non-draft documents are never repriced.
		if (!IsDraft) return;
		// Lines with no product, or with a null or zero quantity, keep their price. A manually
		// entered price is always kept.
		foreach (var line in Lines.Where(l => !l.IsPriceManual && l.Product is not null && (l.Quantity ?? 0) > 0))
			line.SetListPrice(PriceOf(line.Product!, line.Quantity!.Value));
		if (IsCustomer)
			foreach (var line in Lines.Where(l => !l.IsDiscountManual && l.Product is not null))
				line.SetAutoDiscount(DiscountOf(line.Product!));
	}

	private void OnLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		// Handlers are detached from removed rows so they no longer affect the totals of this
		// document.
		if (e.OldItems != null) foreach (DocumentLineRow row in e.OldItems) row.PropertyChanged -= OnLineChanged;
		if (e.NewItems != null) foreach (DocumentLineRow row in e.NewItems)
			{
				row.PropertyChanged += OnLineChanged;
				// The VAT rate is 0 when the VAT id is null or not in the loaded catalogue.
				row.VatRate = VatRateOf(row.VatId);
			}

		// Line numbers are rebuilt from 1 after every change; save errors quote them.
		for (var i = 0; i < Lines.Count; i++) Lines[i].LineNumber = i + 1;
		OnPropertyChanged(nameof(HasLines));
		RefreshTaxArticles();
		RecomputeTotals();
	}

	private void OnLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		var line = (DocumentLineRow)sender!;

		// A quantity change only reprices the line. Totals follow when the row raises
		// WithoutTaxAmount.
		if (e.PropertyName is nameof(DocumentLineRow.Quantity))
		{
			// La quantité fixe le palier de prix.
			if (IsDraft && !line.IsPriceManual && line.Product is not null && (line.Quantity ?? 0) > 0)
				line.SetListPrice(PriceOf(line.Product!, line.Quantity!.Value));
			return;
		}
		if (e.PropertyName is nameof(DocumentLineRow.VatId))
		{
			line.VatRate = VatRateOf(line.VatId);
			return;
		}
		// WithoutTaxAmount est calculé par DocumentLineRow.
		if (e.PropertyName is nameof(DocumentLineRow.WithoutTaxAmount))
			RecomputeTotals();
	}

	private decimal VatRateOf(Guid? vatId) => VatRates.FirstOrDefault(v => v.Id == vatId)?.Rate ?? 0m;

	/// <summary>Taux le plus élevé du catalogue — défaut des autres charges ajoutées à la pièce.</summary>
	private Guid? DefaultVatId => VatRates.MaxBy(v => v.Rate)?.Id;

	public bool HasTaxesAndCharges => DocumentTypeRules.HasTaxesAndCharges(Type);
	public string TaxesTabHeader => Taxes.Count == 0 ? "Autres taxes" : $"Autres taxes ({Taxes.Count})";
	public string ChargesTabHeader => Charges.Count == 0 ? "Autres charges" : $"Autres charges ({Charges.Count})";

	private void OnDetailsChanged<T>(System.Collections.Specialized.NotifyCollectionChangedEventArgs e, ObservableCollection<T> rows, System.ComponentModel.PropertyChangedEventHandler onChanged) where T : System.ComponentModel.INotifyPropertyChanged
	{
		if (e.OldItems is not null)
			foreach (T row in e.OldItems) row.PropertyChanged -= onChanged;
		if (e.NewItems is not null)
			foreach (T row in e.NewItems) row.PropertyChanged += onChanged;
		// Taxes and charges share this handler; each row is numbered from 1 within its own
		// collection.
		foreach (var (row, index) in rows.Select((r, i) => (r, i)))
		{
			if (row is DocumentTaxRow tax) tax.LineNumber = index + 1;
			if (row is DocumentChargeRow charge) charge.LineNumber = index + 1;

		}
		if (e.NewItems is not null)
			foreach (var added in e.NewItems.OfType<DocumentChargeRow>()) added.VatRate = VatRateOf(added.VatId);
		OnPropertyChanged(nameof(TaxesTabHeader));
		OnPropertyChanged(nameof(ChargesTabHeader));
		RecomputeTotals();
	}

	private void OnTaxChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		var row = (DocumentTaxRow)sender!;

		// Only the type, the targeted product and the rate affect totals. Other properties,
		// including BaseAmount and Amount written by RecomputeTotals, are ignored.
		if (e.PropertyName is nameof(DocumentTaxRow.TaxTypeId))
		{
			// Un taux saisi à la main pour une autre famille ne vaut plus : il reprend celui de la nouvelle.
			var type = TaxTypes.FirstOrDefault(t => t.Id == row.TaxTypeId);
			if (type is not null) row.Rate = type.Rate ?? 0m;
			return;
		}
		else if (e.PropertyName is not (nameof(DocumentTaxRow.ProductId) or nameof(DocumentTaxRow.Rate)))
		{
			return;
		}

		RecomputeTotals();
	}

	private void OnChargeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		var row = (DocumentChargeRow)sender!;
		switch (e.PropertyName)
		{
			case nameof(DocumentChargeRow.ChargeTypeId):
				// A charge type without a preset rate leaves the current rate unchanged.
				if (ChargeTypes.FirstOrDefault(t => t.Id == row.ChargeTypeId)?.Rate is { } presetRate) row.Rate = presetRate;
				break;
			case nameof(DocumentChargeRow.VatId):
				row.VatRate = VatRateOf(row.VatId);
				RecomputeTotals();
				break;
			case nameof(DocumentChargeRow.Rate):
				RecomputeTotals();
				break;
			// Un montant calculé vient du recalcul lui-même : il ne relance pas le calcul.
			case nameof(DocumentChargeRow.Amount):
				if (!row.IsAmountComputed) RecomputeTotals();
				break;
		}
	}

	private void RefreshTaxArticles()
	{
		// Les produits actuellement présents sur la pièce, sous l'entrée « Toute la pièce ».

		var present = Lines.GroupBy(l => l.ProductId).Select(g => new OptionItem<Guid>(g.Key, $"{g.First().Reference} — {g.First().Designation}")).ToList();
		// Index 0 is the whole-document entry and is never removed. The product entries are
		// rebuilt only when the list differs, so a selection bound to an unchanged list is not
		// disturbed.
		if (TaxArticles.Skip(1).SequenceEqual(present)) return;
		while (TaxArticles.Count > 1) TaxArticles.RemoveAt(1);
		foreach (var option in present) TaxArticles.Add(option);
	}

	private string TaxLabel(DocumentTaxRow row) => TaxTypes.FirstOrDefault(t => t.Id == row.TaxTypeId)?.Label ?? "Taxe";
	private string ChargeLabel(DocumentChargeRow row) => ChargeTypes.FirstOrDefault(t => t.Id == row.ChargeTypeId)?.Label ?? "Charge";

	/// <summary>Les règlements ne s’affichent que sur une pièce fiscale et pour un profil autorisé à lire les paiements.</summary>
	public bool ShowsPayments    => DocumentTypeRules.IsFiscal(Type) && _access.Can(SecurityModule.Payments, AccessRight.Read);
	public bool AllowsAttachments => DocumentTypeRules.AllowsAttachments(Type);
	public bool HasHistory => History.Count > 0;
	public ObservableCollection<DocumentHistoryRow> History { get; } = new();
	public ICommand OpenHistoryCommand { get; }

	private async Task LoadHistoryAsync()
	{
		if (_documentId is not { } id) return;
		try
		{
			var versions = await _documentService.GetHistoryAsync(id);
			// A reply for a document that is no longer the one shown is dropped, so the history of
			// another document never appears here.
			if (_documentId != id) return; // Une ouverture plus récente a pris le relais.
			History.Clear();
			foreach (var version in versions) History.Add(new DocumentHistoryRow(version));
		}
		catch (Exception ex)
		{
			// A failed load leaves the history empty rather than showing another document's
			// versions.
			History.Clear();
			_notifications.Warning($"L'historique de la pièce n'a pas pu être chargé : {ex.GetBaseException().Message}", Title);
		}
		OnPropertyChanged(nameof(HasHistory));
	}

	/// <summary>Rouvre la pièce telle qu'elle était à cette modification :
	/// même numéro, états distincts — rien n'est recopié ni renuméroté.</summary>
	private async Task OpenHistoryAsync(DocumentHistoryRow row)
	{
		// The current version is already open in this tab.
		if (row.IsCurrent) return;
		try
		{
			if (await _documentService.GetDocumentAsync(row.Id) is { } snapshot) _openDocument(snapshot);
			else _notifications.Warning($"{row.Label} n'existe plus.", Title);
		}
		catch (Exception ex) { _notifications.Error($"La pièce n'a pas pu être ouverte : {ex.GetBaseException().Message}", Title); }
	}

	public decimal PaidAmount => _payments?.PaidAmount ?? 0m;
	public decimal CreditedAmount => _payments?.CreditedAmount ?? 0m;
	/// <summary>
	/// Until payments are loaded, the whole net to pay counts as remaining.
	/// </summary>
	public decimal RemainingAmount => _payments?.RemainingAmount ?? Totals.NetToPay;
	public bool HasPayments => PaidAmount != 0m;
	/// <summary>
	/// Only a saved invoice, validated or partially paid, with something left to pay accepts an
	/// allocation.
	/// </summary>
	public bool CanAllocate => IsSaved && DocumentTypeRules.IsInvoice(Type) && (Status is DocumentStatus.Validated or DocumentStatus.PartiallyPaid) && RemainingAmount > 0m;

	private async Task AllocateAsync(AvailablePaymentDto payment)
	{
		if (_documentId is not { } id) return;
		// Allocates no more than both remainders. For example, a payment with 1,000 left on an
		// invoice with 600 left allocates 600.
		var amount = Math.Min(payment.RemainingAmount, RemainingAmount);
		IsBusy = true;
		try
		{
			await _documentService.AllocatePaymentAsync(payment.PaymentId, id, amount);
			await ReloadAsync(id);
			_notifications.Success($"{amount:N2} de {payment.Number} imputé(s) sur {Number}.", Title);
			Saved?.Invoke(this, id);
		}
		catch (Exception ex) { _notifications.Error($"L'imputation a échoué : {ex.GetBaseException().Message}", Title); }
		finally { IsBusy = false; }
	}

	/// <summary>Saisit un règlement : sur cette facture, ou reçu/effectué à part pour compléter plus tard.</summary>
	private async Task RegisterPaymentAsync()
	{
		if (_documentId is not { } id) return;
		IsBusy = true;
		try
		{
			// Nothing is reloaded when the dialog is dismissed.
			if (!await _paymentDialog.ShowAsync(Side, ThirdId, id)) return;
			await ReloadAsync(id);
			await LoadPaymentsAsync();
			Saved?.Invoke(this, id);
		}
		catch (Exception ex) { _notifications.Error(ex.GetBaseException().Message, "Règlement"); }
		finally { IsBusy = false; }
	}

	private async Task CancelAllocationAsync(DocumentPaymentDto payment)
	{
		if (_documentId is not { } id) return;
		IsBusy = true;
		try
		{
			await _documentService.CancelAllocationAsync(payment.PaymentId, payment.AllocationId);
			await ReloadAsync(id);
			_notifications.Success($"Imputation de {payment.Number} annulée.", Title);
			Saved?.Invoke(this, id);
		}
		catch (Exception ex) { _notifications.Error($"L'annulation a échoué : {ex.GetBaseException().Message}", Title); }
		finally { IsBusy = false; }
	}

	private async Task ReloadAsync(Guid id)
	{
		if (await _documentService.GetDocumentAsync(id) is { } document) await ApplyAsync(document);
	}

	public bool HasAvailablePayments => AvailablePayments.Count > 0;

	public string PaymentsTabHeader => Payments.Count == 0 ? "Règlements" : $"Règlements ({Payments.Count})";
	public string AttachmentsTabHeader => Attachments.Count == 0 ? "Pièces jointes" : $"Pièces jointes ({Attachments.Count})";

	private async Task LoadPaymentsAsync()
	{
		// Nothing is requested when payments are hidden for this type or profile, or before the
		// document is saved.
		if (!ShowsPayments || _documentId is not { } id) return;
		try
		{
			var payments = await _documentService.GetPaymentsAsync(id);
			_payments = payments;
			Replace(Payments, payments.Payments);
			Replace(AvailablePayments, payments.AvailablePayments);
		}
		catch (Exception ex)
		{
			_notifications.Warning($"Les règlements n'ont pas pu être chargés : {ex.GetBaseException().Message}", Title);
		}
		// Raised even after a failed load; the amounts then keep their previous values.
		foreach (var name in new[] { nameof(PaidAmount), nameof(RemainingAmount), nameof(HasPayments), nameof(HasAvailablePayments), nameof(PaymentsTabHeader), nameof(CanAllocate), nameof(CanMarkPaid) }) OnPropertyChanged(name);
	}

	private async Task LoadAttachmentsAsync()
	{
		if (!AllowsAttachments || _documentId is not { } id) return;
		try { Replace(Attachments, (await _documentService.GetAttachmentsAsync(id)).Select(a => new DocumentAttachmentItem(a))); }
		catch (Exception ex) { _notifications.Warning($"Les pièces jointes n'ont pas pu être chargées : {ex.GetBaseException().Message}", Title); }
		OnPropertyChanged(nameof(AttachmentsTabHeader));
	}

	public async Task AddAttachmentsAsync(IEnumerable<string> paths)
	{
		// Attachments hang on the document id, which exists only once the document has been saved.
		if (_documentId is not { } id)
		{
			_notifications.Information("Enregistrez la pièce avant d'y joindre des documents.", Title);
			return;
		}
		var added = 0;
		foreach (var path in paths)
		{
			var name = Path.GetFileName(path);
			try
			{
				// The size is checked before reading the file, so an oversized file is never
				// loaded into memory.
				if (new FileInfo(path).Length > MaxAttachmentBytes)
				{
					// Integer division: a limit of 5,242,880 bytes shows as 5 Mo, and any
					// remainder below one megabyte is dropped from the message.
					_notifications.Warning($"« {name} » dépasse {MaxAttachmentBytes / 1024 / 1024} Mo et n'a pas été joint.", Title);
					continue;
				}
				var bytes = await File.ReadAllBytesAsync(path);
				// Each file is sent on its own. A failure on one is reported, and the other files
				// are still attached.
				Attachments.Add(new DocumentAttachmentItem(await _documentService.AddAttachmentAsync(id, name, ContentTypeOf(path), bytes)));
				added++;
			}
			catch (Exception ex) { _notifications.Error($"« {name} » n'a pas pu être joint : {ex.GetBaseException().Message}", Title); }
		}
		OnPropertyChanged(nameof(AttachmentsTabHeader));
		if (added > 0) _notifications.Success(added == 1 ? "Document joint." : $"{added} documents joints.", Title);
	}

	private async Task OpenAttachmentAsync(DocumentAttachmentItem item)
	{
		try
		{
			if (await _documentService.GetAttachmentContentAsync(item.Id) is not { } attachment)
			{
				_notifications.Warning("Ce document n'existe plus.", Title);
				await LoadAttachmentsAsync();
				return;
			}

			// Une copie nommée du fichier dans le dossier temporaire — l'application associée fait alors le rendu
			// (lecteur PDF, visionneuse d'images…) sans qu'aucun afficheur de document ne soit embarqué ici.
			var folder = Path.Combine(Path.GetTempPath(), "SmartManagement", attachment.Id.ToString("N"));
			Directory.CreateDirectory(folder);
			// The trailing separator keeps the prefix check from matching a sibling folder whose
			// name merely starts with the same characters.
			var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
			// GetFileName keeps only the last segment of the stored name, so directory parts in it
			// cannot place the file elsewhere.
			var path = Path.GetFullPath(Path.Combine(root, Path.GetFileName(attachment.FileName)));
			// A path equal to the root means the name was empty; nothing is written then.
			if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || path.Length == root.Length)
			{
				_notifications.Warning("Le nom de ce document n'est pas valide.", Title);
				return;
			}
			await File.WriteAllBytesAsync(path, attachment.Content);
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
		}
		catch (Exception ex) { _notifications.Error($"Le document n'a pas pu être ouvert : {ex.GetBaseException().Message}", Title); }
	}

	private async Task DeleteAttachmentAsync(DocumentAttachmentItem item)
	{
		try
		{
			await _documentService.DeleteAttachmentAsync(item.Id);
			Attachments.Remove(item);
			OnPropertyChanged(nameof(AttachmentsTabHeader));
			_notifications.Success($"« {item.FileName} » supprimé.", Title);
		}
		catch (Exception ex) { _notifications.Error($"Le document n'a pas pu être supprimé : {ex.GetBaseException().Message}", Title); }
	}

	/// <summary>
	/// Extensions are compared case-insensitively; any other extension is sent as
	/// application/octet-stream.
	/// </summary>
	private static string ContentTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
	{
		".pdf" => "application/pdf",
		".png" => "image/png",
		".jpg" or ".jpeg" => "image/jpeg",
		".gif" => "image/gif",
		".doc" => "application/msword",
		".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
		".xls" => "application/vnd.ms-excel",
		".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
		".txt" => "text/plain",
		_ => "application/octet-stream",
	};

	private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
	{
		target.Clear();
		foreach (var item in items) target.Add(item);
	}

	#region Totals

	/// <summary>Remise globale en pourcentage du total HT.</summary>
	public decimal? Discount { get => _discount; set { if (Set(ref _discount, value)) RecomputeTotals(); } }

	/// <summary>Taux de retenue à la source en pourcentage.</summary>
	public decimal? RetentionRate { get => _retentionRate; set { if (Set(ref _retentionRate, value)) RecomputeTotals(); } }

	/// <summary>Totaux du document, affichés au pied de la pièce.</summary>
	public DocumentTotals Totals { get => _totals; private set { if (!Set(ref _totals, value)) return; OnPropertyChanged(nameof(HasDiscount)); OnPropertyChanged(nameof(HasExtras)); OnPropertyChanged(nameof(HasRetention)); OnPropertyChanged(nameof(ExtrasAmount)); OnPropertyChanged(nameof(VatDetailsText)); OnPropertyChanged(nameof(GrandTotalLabel)); OnPropertyChanged(nameof(RemainingAmount)); } }

	/// <summary>« Total TTC » sans retenue ; sinon net à payer, ou net à rembourser sur un avoir.</summary>
	public string GrandTotalLabel => HasRetention ? NetToPayLabel : "Total TTC";
	public bool HasDiscount => Totals.DiscountAmount != 0m;
	/// <summary>Vrai si d'autres taxes ou d'autres charges s'ajoutent au total.</summary>
	public bool HasExtras => ExtrasAmount != 0m;
	public bool HasRetention => Totals.RetentionAmount != 0m;
	public decimal ExtrasAmount => Totals.OthersTaxesAmount + Totals.OtherExpensesAmount;

	/// <summary>
	/// Rates show at most two decimals: 20.00 shows as 20 and 5.50 as 5.5, with the decimal
	/// separator following the current culture.
	/// </summary>
	public string VatDetailsText => Totals.VatDetails.Count == 0 ? "Aucune TVA" : string.Join(Environment.NewLine, Totals.VatDetails.Select(v => $"TVA {v.Rate:0.##} % : {v.VatAmount:N2} sur {v.BaseAmount:N2}"));

	/// <summary>Recalcule le pied de tableau et les montants marqués calculé au besoin.</summary>
	private void RecomputeTotals()
	{
		var lines = Lines.Select(l => l.ToDomain()).ToList();
		var discount = Discount ?? 0m;
		// Totals are computed first, because computed charge amounts below use the fresh
		// WithoutTaxAmount.
		Totals = DocumentTotals.Compute(lines, discount, Taxes.Select(t => t.ToDomain(TaxLabel(t))), Charges.Select(c => c.ToDomain(ChargeLabel(c))), RetentionRate ?? 0m);

		// Chaque ligne d'autre taxe sur article propose en calcul automatique l'assiette du total HT de cet article ;
		// chaque autre taxe de document en calcul automatique le montant du total HT remisé (proposition non bloquante).
		foreach (var row in Taxes)
		{
			var taxLine = row.ToDomain(TaxLabel(row));
			// BaseAmount and Amount are ignored by OnTaxChanged, so these writes do not start
			// another recomputation.
			row.BaseAmount = DocumentTotals.TaxBase(taxLine, lines, discount);
			row.Amount = DocumentTotals.TaxAmount(taxLine, lines, discount);
		}

		// Une autre charge au montant calculé est recalculée sur le total HT.
		foreach (var row in Charges.Where(c => c.IsAmountComputed)) row.Amount = DocumentTotals.ChargeAmount(row.ToDomain(ChargeLabel(row)), Totals.WithoutTaxAmount);
	}

	#endregion

	public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); } }

	// Seul un devis s'accepte ou se refuse.
	public bool CanAccept => Type == DocumentType.Quotation && Status is DocumentStatus.Validated or DocumentStatus.Rejected;
	public bool CanReject => Type == DocumentType.Quotation && Status is DocumentStatus.Validated or DocumentStatus.Accepted;

	/// <summary>Une pièce non fiscale validée, acceptée ou refusée peut repasser au brouillon.</summary>
	public bool CanBackToDraft => !DocumentTypeRules.IsFiscal(Type) && Status is DocumentStatus.Validated or DocumentStatus.Accepted or DocumentStatus.Rejected;

	/// <summary>Une pièce fiscale ne s’annule qu’au brouillon ; les autres aussi une fois validées, acceptées ou refusées.</summary>
	public bool CanCancel => IsSaved && (DocumentTypeRules.IsFiscal(Type) ? Status == DocumentStatus.Draft : Status is DocumentStatus.Draft or DocumentStatus.Validated or DocumentStatus.Accepted or DocumentStatus.Rejected);

	/// <summary>Types de pièces vers lesquels celle-ci peut être transférée dans son état actuel.</summary>
	public IReadOnlyList<OptionItem<DocumentType>> TransferTargets
	{
		get
		{
			var targets = new List<OptionItem<DocumentType>>();
			var allowed = DocumentTypeRules.TransferTargets(Type).Where(CanTransferTo);
			targets.AddRange(allowed.Select(t => new OptionItem<DocumentType>(t, DocumentTexts.TypeLabel(t))));
			return targets;
		}
	}
	public bool CanTransfer => TransferTargets.Count > 0;

	private bool CanTransferTo(DocumentType target) => IsSaved && DocumentTypeRules.CanTransfer(Type, Status, target);

	/// <summary>Explique pourquoi aucun document ne sort du bouton des transferts : se taire alors que le bouton reste
	/// actif donne l’impression d’avoir raté le clic.</summary>
	public void ExplainTransferRefused()
	{
		// Reasons are checked in order; the first one that applies is reported: unsaved, busy,
		// rights, draft, then any other status.
		var reason = !IsSaved ? "Enregistrez d'abord la pièce." : IsBusy ? "Une opération est en cours : réessayez dans un instant." : !CanValidate || !CanModify ? "Vos droits ne permettent pas de générer une pièce." : Status == DocumentStatus.Draft ? "Validez d'abord la pièce : seule une pièce validée peut être transférée." : $"Une pièce au statut « {StatusLabel} » ne peut plus être transférée.";
		_notifications.Information(reason, Title);
	}

	/// <summary>
	/// Same rule as allocating a payment to the invoice.
	/// </summary>
	public bool CanMarkPaid => CanAllocate;

	private void OnStateChanged()
	{
		foreach (var name in new[] { nameof(IsSaved), nameof(CanAccept), nameof(CanReject), nameof(CanBackToDraft), nameof(CanMarkPaid), nameof(CanCancel), nameof(TransferTargets), nameof(CanTransfer) })
			OnPropertyChanged(name);
		CommandManager.InvalidateRequerySuggested();
	}



	/// <summary>Date d’échéance d’une pièce fiscale : date de la pièce plus le délai de la condition de paiement.</summary>
	private DateTime? DueDate
	{
		get
		{
			if (!DocumentTypeRules.IsFiscal(Type) || !Date.HasValue) return null;
			// Without a condition, or with one missing from the loaded delays, the document falls
			// due on its own date. A date D with a 30-day condition falls due on D + 30.
			var days = ConditionId is { } id && _conditionDays.TryGetValue(id, out var value) ? value : 0;
			return Date.Value.AddDays(days);
		}
	}
	private IReadOnlyDictionary<Guid, int> _conditionDays = new Dictionary<Guid, int>();

	#region Commands

	public ICommand SaveCommand { get; }
	public ICommand DeleteCommand { get; }
	private async Task DeleteAsync()
	{
		if (_documentId is not { } id) return;
		// No is the default button, so a stray Enter does not delete.
		if (System.Windows.MessageBox.Show($"Supprimer définitivement le brouillon {Number} ?", Title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes) return;
		try
		{
			await _documentService.DeleteAsync(id);
			_notifications.Success($"Le brouillon {Number} a été supprimé.", Title);
			Deleted?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception exception) { _notifications.Warning(exception.GetBaseException().Message, Title, TimeSpan.FromSeconds(10)); }
	}
	public ICommand PrintCommand { get; }
	public ICommand EmailCommand { get; }
	public ICommand CloseCommand { get; }
	public ICommand AddProductCommand { get; }
	public ICommand RemoveLineCommand { get; }
	public ICommand ScanCommand { get; }
	public ICommand ValidateCommand { get; }
	public ICommand BackToDraftCommand { get; }
	public ICommand AcceptCommand { get; }
	public ICommand RejectCommand { get; }
	public ICommand MarkPaidCommand { get; }
	public ICommand CancelDocumentCommand { get; }
	public ICommand TransferCommand { get; }
	public ICommand AddTaxCommand { get; }
	public ICommand RemoveTaxCommand { get; }
	public ICommand AddChargeCommand { get; }
	public ICommand RemoveChargeCommand { get; }
	public ICommand AddAttachmentsCommand { get; }
	public ICommand OpenAttachmentCommand { get; }
	public ICommand DeleteAttachmentCommand { get; }
	public ICommand RefreshPaymentsCommand { get; }
	public ICommand RegisterPaymentCommand { get; }
	public ICommand AllocatePaymentCommand { get; }
	public ICommand CancelAllocationCommand { get; }

	#endregion

	public async void Open(Guid id)
	{
		// Set before any await, so LoadHistoryAsync of an earlier open can see that a newer
		// document has taken over.
		_documentId = id;
		try
		{
			// Lines need the VAT rates, unit labels and condition delays from the lookups. Without
			// this wait a line would get a VAT rate of 0 and no unit label.
			await _lookupsLoading;
			if (await _documentService.GetDocumentAsync(id) is not { } document)
			{
				_notifications.Warning("Cette pièce n'existe plus.", Title);
				return;
			}
			await ApplyAsync(document);
		}
		catch (Exception ex) { _notifications.Error($"La pièce n'a pas pu être chargée : {ex.GetBaseException().Message}", Title); }
	}

	private async Task ApplyAsync(CommercialDocumentDto document)
	{
		// Tiers en premier : il décide des tarifs et remises des lignes ; le tiers de la pièce est chargé même hors de la liste courante.
		var thirds = await _browseService.SearchThirdsAsync(new SearchThirdsQuery(Side, null, document.ThirdId));
		Replace(Thirds, thirds);

		// Articles des lignes de la pièce, chargés par paquets de 30.
		Products.Clear();
		// Distinct product ids are fetched 30 at a time. For example, 65 distinct products make
		// three requests of 30, 30 and 5 ids.
		foreach (var chunk in document.Lines.Select(line => line.ProductId).Distinct().Chunk(30))
		{
			foreach (var product in await _browseService.SearchProductsAsync(new SearchProductsQuery(Ids: chunk)))
				Products.Add(new DocumentProductItem(product, IsCustomer ? product.WithoutTaxPrice : product.BuyingPrice));
		}

		_documentId = document.Id;
		_etag = document.Etag;
		Number = document.Number;
		Date = document.Date.ToDateTime(TimeOnly.MinValue);
		ParentNumber = document.ParentNumber;
		CreatedInfo = FormatCreatedInfo(document);
		// Forced to Draft for the whole load, so the document's real status is only applied at the
		// end, once lines, taxes and charges are in place. The real status is set further down,
		// and OnStateChanged then refreshes every command state.
		Status = DocumentStatus.Draft;

		// Valeurs métier avant la propriété qui déclenche les recalculs de prix.
		_commercialId = document.CommercialId;
		OnPropertyChanged(nameof(CommercialId));
		// Written to the field rather than through ThirdId. The setter would otherwise pull in the
		// third's commercial and payment terms and reprice the lines, replacing the values stored
		// on the document.
		_thirdId = document.ThirdId;
		OnPropertyChanged(nameof(ThirdId));
		OnPropertyChanged(nameof(TabTitle));

		Reference = document.Reference ?? string.Empty;
		ConditionId = document.ConditionId;
		ShippingModeId = document.ShippingModeId;
		ProjectId = document.ProjectId;
		Notes = document.Notes ?? string.Empty;
		ReturnsStock = document.ReturnsStock;
		foreach (var name in new[] { nameof(Reference), nameof(ConditionId), nameof(ShippingModeId), nameof(ProjectId), nameof(Notes) }) OnPropertyChanged(name);

		// Les valeurs chargées sont figées : le recalcul n'intervient que sur les modifications ultérieures de la pièce.
		_discount = document.Discount is 0m ? null : document.Discount;
		_retentionRate = document.RetentionRate is 0m ? null : document.RetentionRate;
		OnPropertyChanged(nameof(Discount));
		OnPropertyChanged(nameof(RetentionRate));
		var known = Products.ToDictionary(p => p.Id, p => p.Product);

		Lines.Clear();
		// Lines are built with their stored price and discount. IsDiscountManual = true keeps
		// RepriceLines from replacing a saved discount. Product stays null when the product lookup
		// did not return it, and such a line is never repriced.
		foreach (var line in document.Lines)
			Lines.Add(new DocumentLineRow { Id = line.Id, ProductId = line.ProductId, Product = known.GetValueOrDefault(line.ProductId), Reference = line.Reference, Designation = line.Designation, Quantity = line.Quantity, UnitId = line.UnitId, UnitLabel = line.UnitId is { } unit ? _units.GetValueOrDefault(unit) : null, ChecksStock = IsCustomer, UnitPrice = line.UnitPrice, DiscountRate = line.DiscountRate is 0m ? null : line.DiscountRate, IsDiscountManual = true, VatId = line.VatId });
		// Les autres taxes et charges sont ajoutées avant leurs valeurs : celles-ci passent ainsi par le suivi des lignes.
		Taxes.Clear();
		foreach (var tax in document.Taxes)
		{
			var row = new DocumentTaxRow { Id = tax.Id, ProductId = tax.ProductId ?? DocumentTaxRow.WholeDocument };
			Taxes.Add(row);
			// Order matters: setting the tax type first copies the type's preset rate into the
			// row, then the stored rate overwrites it. In the reverse order the preset would
			// replace the saved rate.
			row.TaxTypeId = tax.TaxTypeId;
			row.Rate = tax.Rate;
		}
		Charges.Clear();
		foreach (var charge in document.Charges)
		{
			var row = new DocumentChargeRow { Id = charge.Id };
			Charges.Add(row);
			// Same order as for taxes: the charge type may set a preset rate, then the stored
			// rate, amount and VAT follow. Assigning VatId after the row is in the collection also
			// resolves its VAT rate through OnChargeChanged.
			row.ChargeTypeId = charge.ChargeTypeId;
			row.Rate = charge.Rate;
			row.Amount = charge.Amount;
			row.VatId = charge.VatId;
		}

		Status = document.Status;
		OnStateChanged();
		RecomputeTotals();
		// These loads are not awaited: they run while the tab is already usable. Each one catches
		// its own errors and reports them as warnings.
		LoadPaymentsAsync();
		LoadAttachmentsAsync();
		LoadHistoryAsync();
	}

	private static string FormatCreatedInfo(CommercialDocumentDto document)
	{
		// Shown in local time, in the current culture's short date format.
		var date = document.CreatedAt.ToLocalTime().ToString("d");
		return string.IsNullOrWhiteSpace(document.CreatedBy) ? $"Créée le {date}" : $"Créée le {date} par {document.CreatedBy}";
	}

	private async Task LoadLookupsAsync()
	{
		try
		{
			var lookups = await _documentService.GetLookupsAsync(Side);
			Replace(VatRates, lookups.VatRates);
			Replace(Commercials, lookups.Commercials);
			// Raised again once Commercials is filled, so a selection made before the list existed
			// can be shown.
			OnPropertyChanged(nameof(CommercialId));
			Replace(Conditions, lookups.Conditions);
			// Missing delays become an empty map, so DueDate falls back to 0 days.
			_conditionDays = lookups.ConditionDays ?? new Dictionary<Guid, int>();
			Replace(ShippingModes, lookups.ShippingModes);
			Replace(Projects, lookups.Projects);
			Replace(TaxTypes, lookups.TaxTypes);
			Replace(ChargeTypes, lookups.ChargeTypes);
			// Units are merged by id; a repeated id keeps the last label.
			foreach (var unit in lookups.Units) _units[unit.Id] = unit.Label;
			// Missing promotions count as none.
			_promotions = (lookups.Promotions ?? Array.Empty<PromotionDto>()).Select(p => PromotionMapping.ToDomain(p, p.Id)).ToArray();
			OnPropertyChanged(nameof(TabTitle));
		}
		catch (Exception ex) { _notifications.Warning($"Les listes de choix n'ont pas pu être chargées : {ex.GetBaseException().Message}", Title); }
	}

	#region Saving

	/// <summary>Première anomalie de saisie qui empêche l’enregistrement, ou <see langword="null"/> si la pièce est prête :
	/// une ligne sans quantité partirait à 0, une remise hors plage serait refusée par le serveur après un aller-retour,
	/// une ligne incomplète échouerait sans dire où — autant l’annoncer avant.</summary>
	private string? CheckBeforeSave()
	{
		// Checks run in order and only the first problem is reported.
		if (ThirdId is null) return IsCustomer ? "Choisissez le client de la pièce." : "Choisissez le fournisseur de la pièce.";
		if (Date is null) return "Saisissez la date de la pièce.";
		// A null quantity counts as 0 and is rejected. SaveAsync relies on this when it reads
		// Quantity!.Value.
		if (Lines.FirstOrDefault(l => (l.Quantity ?? 0m) <= 0m) is { } bad) return $"Ligne {bad.LineNumber} : la quantité doit être supérieure à 0.";
		if (Lines.FirstOrDefault(l => l.UnitPrice is < 0m) is { } negative) return $"Ligne {negative.LineNumber} : le prix ne peut pas être négatif.";
		if (Lines.FirstOrDefault(l => l.DiscountRate is < 0m or > 100m) is { } discounted) return $"Ligne {discounted.LineNumber} : la remise doit être comprise entre 0 et 100 %.";
		if (Lines.FirstOrDefault(l => string.IsNullOrWhiteSpace(l.Designation)) is { } unnamed) return $"Ligne {unnamed.LineNumber} : saisissez la désignation.";
		if (Discount is < 0m or > 100m) return "La remise globale doit être comprise entre 0 et 100 %.";
		if (RetentionRate is < 0m or > 100m) return "Le taux de retenue doit être compris entre 0 et 100 %.";

		// Together with the rate check below, this guarantees the TaxTypeId!.Value and Rate!.Value
		// read by SaveAsync.
		if (Taxes.FirstOrDefault(t => t.TaxTypeId is null) is { } untyped) return $"Autre taxe {untyped.LineNumber} : choisissez le type de taxe.";
		if (Taxes.FirstOrDefault(t => t.Rate is null or < 0m) is { } noRate) return $"Autre taxe {noRate.LineNumber} : saisissez un taux positif.";
		// A tax targeting a product no longer on any line is refused.
		if (Taxes.FirstOrDefault(t => t.ProductId != DocumentTaxRow.WholeDocument && Lines.All(l => l.ProductId != t.ProductId)) is { } orphan) return $"Autre taxe {orphan.LineNumber} : l'article n'est plus sur la pièce.";

		if (Charges.FirstOrDefault(c => c.ChargeTypeId is null) is { } noCharge) return $"Autre charge {noCharge.LineNumber} : choisissez le type de charge.";
		// A charge needs a non-negative rate, or, without a rate, a non-negative amount. When a
		// rate is set, a missing amount is sent as 0.
		if (Charges.FirstOrDefault(c => c.Rate is < 0m || (c.Rate is null && c.Amount is null or < 0m)) is { } wrong) return $"Autre charge {wrong.LineNumber} : saisissez un taux ou un montant positif.";
		return null;
	}

	private async Task<bool> SaveAsync(bool notify = true)
	{
		if (CheckBeforeSave() is { } problem) { _notifications.Warning(problem, Title); return false; }
		IsBusy = true;
		try
		{
			var command = new SaveCommercialDocumentCommand(
			_documentId, Type, DateOnly.FromDateTime(Date!.Value), ThirdId!.Value, Reference, CommercialId, ConditionId, ShippingModeId, ProjectId, Notes, Discount ?? 0m, RetentionRate ?? 0m,
				Lines.Select(l => new SaveCommercialDocumentLine(l.Id, l.ProductId, l.Quantity!.Value, l.UnitPrice ?? 0m, l.DiscountRate ?? 0m, l.VatId, l.Designation, l.Reference)).ToArray(),
				Taxes.Select(t => new SaveDocumentTaxLine(t.Id, t.TaxTypeId!.Value, t.ProductId == DocumentTaxRow.WholeDocument ? null : t.ProductId, t.Rate!.Value)).ToArray(),
				Charges.Select(c => new SaveDocumentChargeLine(c.Id, c.ChargeTypeId!.Value, c.Rate, c.Amount ?? 0m, c.VatId)).ToArray(),
			_etag, IsCreditNote ? ReturnsStock : null);

			var document = await _documentService.SaveAsync(command);
			// The returned document is applied in full, refreshing the etag and the ids of new
			// lines and rows.
			await ApplyAsync(document);
			if (notify) _notifications.Success($"{Title} {document.Number} enregistré(e).", Title);

			Saved?.Invoke(this, document.Id);
			return true;
		}
		catch (Exception ex) { _notifications.Error($"L'enregistrement a échoué : {ex.GetBaseException().Message}", Title); return false; }
		finally { IsBusy = false; }
	}

	/// <summary>Valide un brouillon : mouvements de stock pendant la validation pour une sortie (commande, BL, facture, avoir) ou une entrée (facture
	/// fournisseur) ; un BL d’achat n’est qu’une proposition sans effet sur le stock.
	/// Enregistre d’abord les modifications non sauvegardées.</summary>
	private async Task ValidateAsync()
	{
		if (Lines.Count == 0)
		{
			_notifications.Warning("Ajoutez au moins une ligne avant de valider la pièce.", Title);
			return;
		}

		// Facture ou avoir client sans ICE : confirmation avant validation.
		if (Type is DocumentType.CustomerInvoice or DocumentType.CustomerCreditNote && !await ConfirmCustomerIceAsync()) return;
		// Only a profile that can modify saves before validating; a validate-only profile
		// validates the stored version. A failed save stops the validation.
		if (CanModify && await SaveAsync(notify: false) is false) return;

		await ChangeStatusAsync(DocumentAction.Validate, "validé(e)");
	}

	/// <summary>Avertit lorsque le client de la pièce est sans ICE — obligatoire sur la facture destinée à une entreprise
	/// (art. 145 du CGI) ; l’utilisateur choisit de valider quand même.</summary>
	private async Task<bool> ConfirmCustomerIceAsync()
	{
		if (ThirdId is not { } id) return true;
		ThirdDto? customer;
		try { customer = await _browseService.GetThirdAsync(id); }
		catch { return true; } // Le compte ne peut pas consulter la fiche — la validation suit son cours.

		// An unknown customer, or one with an ICE, validates without asking.
		if (customer is null || !string.IsNullOrWhiteSpace(customer.Ice)) return true;
		return System.Windows.MessageBox.Show($"Le client {customer.Name} n'a pas d'ICE. Il est obligatoire sur une facture adressée à une entreprise (art. 145 du CGI), pas à un particulier.\n\nValider quand même ?", Title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
	}

	private async Task CancelDocumentAsync()
	{
		// Trimmed so an unnumbered document does not leave a trailing space in the message.
		var label = $"{DocumentTexts.TypeLabel(Type)} {Number}".Trim();
		var answer = System.Windows.MessageBox.Show($"Annuler définitivement {label} ?{Environment.NewLine}{Environment.NewLine}Une pièce annulée ne peut plus être modifiée ni rétablie, et son numéro reste consommé.", Title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No);
		if (answer != System.Windows.MessageBoxResult.Yes) return;
		await ChangeStatusAsync(DocumentAction.Cancel, "annulé");
	}

	private async Task ChangeStatusAsync(DocumentAction action, string doneLabel)
	{
		if (_documentId is not { } id) return;
		// The busy indicator stays up until the method returns, when the using scope is disposed.
		using var working = _print.Busy.Begin("Mise à jour de la pièce en cours…");
		IsBusy = true;
		try
		{
			var document = await _documentService.ChangeStatusAsync(id, action);
			await ApplyAsync(document);
			_notifications.Success($"{Title} {document.Number} {doneLabel}.", Title);
			Saved?.Invoke(this, document.Id);
		}
		catch (Exception ex) { _notifications.Error($"L'opération a échoué : {ex.GetBaseException().Message}", Title); }
		finally { IsBusy = false; }
	}

	/// <summary>Transfère la pièce vers le type cible : l’origine est rechargée avec son nouvel état, puis la pièce créée
	/// est ouverte, en dernier pour qu’elle prenne le dessus.</summary>
	private async Task TransferAsync(DocumentType target)
	{
		if (_documentId is not { } id) return;
		IsBusy = true;
		try
		{
			var created = await _documentService.TransferAsync(id, target);
			// Rechargement d’abord : l’origine prend l’état transformé ; la pièce créée passe ensuite devant.
			if (await _documentService.GetDocumentAsync(id) is { } source) await ApplyAsync(source);
			_notifications.Success($"{DocumentTexts.TypeLabel(target)} {created.Number} créé(e) à partir de {Number}.", Title);
			Saved?.Invoke(this, id);
			_openDocument(created);
		}
		catch (Exception ex) { _notifications.Error($"Le transfert a échoué : {ex.GetBaseException().Message}", Title); }
		finally { IsBusy = false; }
	}

	#endregion

	/// <summary>Mise à jour seulement si la valeur change ; retour indiquant si la valeur a effectivement changé.</summary>
	private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
	{
		// Uses the default equality for T; setting an equal value raises nothing and returns
		// false.
		if (EqualityComparer<T>.Default.Equals(field, value)) return false;
		field = value;
		OnPropertyChanged(propertyName);
		return true;
	}

	private void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
