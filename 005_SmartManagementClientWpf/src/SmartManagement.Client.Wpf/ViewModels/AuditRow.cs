using System;
using System.Collections.Generic;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>Une opération du journal d'audit, telle qu'on la lit.</summary>
/// <remarks>
/// <para>
/// On nomme les actions au lieu de réciter l'identifiant du handler. Le dictionnaire se
/// signe sur le handler : « SaveCommercialDocument » couvre l'enregistrement d'un devis,
/// d'une commande ou d'une facture. Seul « ChangeCommercialDocumentStatus » est précisé
/// par son action : validation, acceptation, refus, retour en brouillon, règlement ou
/// annulation.
/// </para>
/// </remarks>
public sealed class AuditRow
{
    /// <summary>
    /// Every property reads through to the DTO, so Operation is worked out again on each read.
    /// </summary>
    private readonly AuditEntryDto _entry;

    /// <summary>La date et l'heure de l'opération.</summary>
    public DateTime OccurredAt => _entry.OccurredAt;

    /// <summary>Le login de l'opérateur.</summary>
    public string? UserName => _entry.UserName;

    /// <summary>L'opération, en français.</summary>
    public string Operation => AuditTexts.Describe(_entry.Operation, _entry.Action);

    /// <summary>La pièce, l'exercice ou la société concernés.</summary>
    public string? Reference => _entry.Reference;

    public AuditRow(AuditEntryDto entry) => _entry = entry;
}

/// <summary>
/// Les intitulés français des opérations du journal d'audit.
/// </summary>
public static class AuditTexts
{
    /// <summary>
    /// Keys are compared ordinally, so case matters. A handler name that differs in any character
    /// falls through to the raw text.
    /// </summary>
    private static readonly Dictionary<string, string> Operations = new(StringComparer.Ordinal)
    {
        ["SaveCommercialDocument"] = "Enregistrement d'une pièce",
        ["TransferCommercialDocument"] = "Transformation d'une pièce",
        ["GroupCommercialDocuments"] = "Regroupement de pièces en facture",
        ["DeleteCommercialDocument"] = "Suppression d'une pièce",

        ["AddDocumentAttachment"] = "Ajout d'une pièce jointe",
        ["DeleteDocumentAttachment"] = "Suppression d'une pièce jointe",

        ["RecordCounterSale"] = "Vente comptoir",

        ["CreateProduct"] = "Enregistrement d'un article",
        ["DeleteProduct"] = "Suppression d'un article",
        ["ImportProducts"] = "Import d'articles",
        ["SaveProductWarehouses"] = "Entrepôts d'un article",

        ["CreateThird"] = "Création d'un tiers",
        ["UpdateThird"] = "Modification d'un tiers",
        ["DeleteThird"] = "Suppression d'un tiers",

        ["RegisterPayment"] = "Saisie d'un règlement",
        ["SettleInvoices"] = "Règlement de factures",
        ["ValidatePayment"] = "Validation d'un règlement",
        ["AllocatePayment"] = "Imputation d'un règlement",
        ["CancelPayment"] = "Annulation d'un règlement",
        ["CancelPaymentAllocation"] = "Annulation d'une imputation",
        ["RecordPaymentReminder"] = "Relance client",

        ["CreateStockMovement"] = "Mouvement de stock",
        ["RegularizeStock"] = "Régularisation d'inventaire",

        ["CreateExercice"] = "Ouverture d'un exercice",
        ["CloseExercice"] = "Clôture d'un exercice",
        ["CarryOverPendingDocuments"] = "Report des pièces en cours",

        ["UpdateCompany"] = "Modification de la société",
        ["CreateCompany"] = "Création d'un dossier",

        ["BackupDatabase"] = "Sauvegarde de la base",
        ["RestoreDatabase"] = "Restauration de la base",

        ["SaveReferenceDataItem"] = "Paramétrage : élément de liste",
        ["DeleteReferenceDataItem"] = "Paramétrage : suppression d'un élément",
        ["SavePaymentTerm"] = "Paramétrage : condition de règlement",
        ["SavePaymentMethod"] = "Paramétrage : mode de paiement",
        ["SaveWarehouse"] = "Paramétrage : entrepôt",
        ["SaveNumberingPrefix"] = "Paramétrage : préfixe de numérotation",
        ["SaveCommissionRate"] = "Paramétrage : taux de commission",
        ["SavePromotion"] = "Paramétrage : promotion",
        ["DeletePromotion"] = "Paramétrage : suppression d'une promotion"
    };

    /// <summary>
    /// This table is consulted only for "ChangeCommercialDocumentStatus"; the same action words
    /// under any other operation are ignored.
    /// </summary>
    private static readonly Dictionary<string, string> DocumentActions = new(StringComparer.Ordinal)
    {
        ["Validate"] = "Validation d'une pièce",
        ["BackToDraft"] = "Retour en brouillon d'une pièce",
        ["Accept"] = "Acceptation d'un devis",
        ["Reject"] = "Refus d'un devis",
        ["MarkPaid"] = "Pièce marquée payée",
        ["Cancel"] = "Annulation d'une pièce"
    };

    /// <summary>L'intitulé français de l'opération, avec son action lorsqu'elle est précise.</summary>
    public static string Describe(string operation, string action)
    {
        // A status change with a null or unlisted action gets no label from Operations either,
        // because that operation is not a key there. It ends in the raw fallback, for example
        // "ChangeCommercialDocumentStatus (Foo)".
        if (operation == "ChangeCommercialDocumentStatus"
            && action is not null
            && DocumentActions.TryGetValue(action, out var transition))
        {
            return transition;
        }
        // operation must not be null, since a dictionary lookup throws on a null key. An unlisted
        // operation keeps its raw name, with the action in brackets when there is one: "Foo" with
        // action "Bar" reads "Foo (Bar)".
        if (Operations.TryGetValue(operation, out var label)) return label;

        // Une opération absente de la table n'est pas perdue pour autant.
        return action is null ? operation : $"{operation} ({action})";
    }
}
