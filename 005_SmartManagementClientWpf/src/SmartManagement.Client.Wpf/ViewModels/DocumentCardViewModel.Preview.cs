/*
 * Builds the print data of the current commercial document and sends it either to a preview or to
 * a prefilled email carrying the printed document. The print coordinator's busy service guards the
 * whole run. The full third-party record is loaded first when one is selected. Lines, VAT
 * breakdown and totals are then flattened into nested dictionaries keyed by the field names the
 * templates read, and the template is chosen from the document type.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Services.Mail;
using SmartManagement.Client.Wpf.Services.Printing;

namespace SmartManagement.Client.Wpf.ViewModels;

public sealed partial class DocumentCardViewModel
{
	/// <summary>La pièce a été enregistrée : elle a un numéro et un identifiant.</summary>
	public bool IsSaved => _documentId is not null;

	/// <summary>Aperçu de la pièce dans le modèle de son type ; pour un envoi, le message au tiers est prérempli avec la
	/// pièce jointe.</summary>
	private async Task PreviewAsync(bool sendByEmail = false)
	{
		// A second request while any work is running returns at once; the token taken next stays
		// open until the awaited preview or mail step ends.
		if (_print.Busy.IsBusy) return;
		using var busy = _print.Busy.Begin("Préparation de la pièce…");
		ThirdDto? third = null;
		if (ThirdId is { } thirdId)
		{
			// A failed lookup does not stop the print: third stays null, and PrintData.Third still
			// receives the code and name shown on the card.
			try { third = await _browseService.GetThirdAsync(thirdId); }
			catch (Exception ex) { _notifications.Warning("La fiche du tiers n'a pas pu être chargée, seul son nom sera imprimé : " + ex.GetBaseException().Message, Title); }
		}

		var company = _workspace?.CurrentCompany;
		var totals = Totals;
		var lines = Lines.Select(l => new Dictionary<string, object?>
		{
			["Numero"] = l.LineNumber,
			["Reference"] = l.Reference,
			["Designation"] = l.Designation,
			["Quantite"] = l.Quantity,
			["Unite"] = l.UnitLabel,
			["PrixUnitaire"] = l.UnitPrice,
			["Remise"] = l.DiscountRate,
			["TauxTva"] = l.VatRate,
			["MontantHt"] = l.WithoutTaxAmount,
		}).ToList();
		// The reserved row count is derived from what else the page must show: logo, discount,
		// number of VAT rates, taxes plus charges, retention, payments, credit and notes length.
		// PageLines then lays the lines out with it.
		var reserved = PrintData.ReservedRows(!string.IsNullOrWhiteSpace(company?.LogoPath), HasDiscount, totals.VatDetails.Count,
			Taxes.Count + Charges.Count, HasRetention, HasPayments, CreditedAmount != 0m, false, 4, 4, Notes?.Length ?? 0);
		// Optional amounts are set to null rather than zero. For example, AutresTaxes is null when
		// the other taxes total 0, and Paye is null without payments.
		var data = new Dictionary<string, object?>
		{
			["Societe"] = PrintData.Company(company),
			["Tiers"] = PrintData.Third(third, SelectedThird?.Code ?? string.Empty, ThirdName),
			["Piece"] = new Dictionary<string, object?>
			{
				["Titre"] = Title,
				["Numero"] = Number,
				["Date"] = Date,
				["Echeance"] = DueDate,
				["Reference"] = Reference,
				["Statut"] = StatusLabel,
				["LibelleTiers"] = ThirdLabel,
				["Commercial"] = Commercials.FirstOrDefault(c => c.Id == CommercialId)?.Label,
				["Condition"] = Conditions.FirstOrDefault(c => c.Id == ConditionId)?.Label,
				["Origine"] = ParentNumber,
				["Notes"] = Notes,
				["Devise"] = _print.Currency,
			},
			["Lignes"] = PrintData.PageLines(lines, reserved),
			["Tva"] = totals.VatDetails.Select(v => new Dictionary<string, object?> { ["Taux"] = v.Rate, ["Base"] = v.BaseAmount, ["Montant"] = v.VatAmount }).ToList(),
			["Totaux"] = new Dictionary<string, object?>
			{
				["TotalLignes"] = totals.LinesAmount,
				["Remise"] = HasDiscount ? totals.DiscountAmount : null,
				["TotalHt"] = totals.WithoutTaxAmount,
				["TotalTva"] = totals.VatAmount,
				["AutresTaxes"] = totals.OthersTaxesAmount == 0m ? null : totals.OthersTaxesAmount,
				["AutresCharges"] = totals.OtherExpensesAmount == 0m ? null : totals.OtherExpensesAmount,
				["TotalTtc"] = totals.TotalAmount,
				["Retenue"] = HasRetention ? totals.RetentionAmount : null,
				["LibelleNet"] = NetToPayLabel,
				["NetAPayer"] = totals.NetToPay,
				["Paye"] = HasPayments ? PaidAmount : null,
				["Reste"] = RemainingAmount,
			},
		};

		var template = PrintTemplates.Document(Type);
		var title = $"{Title} {Number}".Trim();
		if (!sendByEmail)
		{
			await _print.PreviewAsync(title, data, template);
			return;
		}

		var companyName = company?.Name ?? string.Empty;
		// The recipient is empty when the third could not be loaded or has no email. No files are
		// attached here, because the template is passed as an additional document for the
		// coordinator to produce and join.
		var draft = new MailDraft(third?.Email ?? string.Empty, DocumentTexts.MailSubject(Type, Number, companyName),
			DocumentTexts.MailBody(Type, Number, Date, totals.TotalAmount, _print.Currency, companyName), []);
		await _print.PreviewAsync(title, data, draft, openMailClient: true, additionalDocuments: [template]);
	}
}
