/*
 * Checks that the company record holds the seller identifiers needed before a customer invoice or
 * credit note is validated, collecting every blank one and raising a single DomainException that
 * names them all.
 */
using System.Collections.Generic;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Mentions vendeur obligatoires sur une facture (CGI art. 145). Pour la validation
/// uniquement : l'enregistrement reste libre pour saisir le reste.
/// </summary>
internal static class InvoiceMentions
{
    /// <summary>
    /// Whitespace-only values count as missing, and names are added in a fixed order: ICE, then IF,
    /// then TP.
    /// </summary>
    public static IReadOnlyList<string> MissingSellerIdentifiers(Company company)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(company.IceNumber)) missing.Add("ICE");
        if (string.IsNullOrWhiteSpace(company.IfNumber)) missing.Add("identifiant fiscal (IF)");
        if (string.IsNullOrWhiteSpace(company.TpNumber)) missing.Add("taxe professionnelle (TP)");
        return missing;
    }

    public static void EnsureSellerIdentifiers(Company company, CommercialDocument document)
    {
        // A null company, or any document type other than those two, skips the check.
        if (company is null || (document.Type != DocumentType.CustomerInvoice && document.Type != DocumentType.CustomerCreditNote)) return;
        var missing = MissingSellerIdentifiers(company);
        // Example: with ICE and TP blank, the message lists "ICE, taxe professionnelle (TP)".
        if (missing.Count > 0)
            throw new DomainException(
                $"Mentions obligatoires manquantes sur la fiche de la société ({string.Join(", ", missing)}) : complétez-la (Dossier › Paramètres › Fiche de la société) avant de valider une facture ou un avoir (art. 145 du CGI).");
    }
}
