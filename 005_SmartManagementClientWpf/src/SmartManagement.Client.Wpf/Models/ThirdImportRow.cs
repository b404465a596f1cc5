using System;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Ligne de l’aperçu de l’import de fiches tiers. Un <c>record</c> : deux aperçus
/// préparés (saisie, puis verrouillage) sont comparés par valeur, ce qui rejette une
/// fiche modifiée entre les deux. Calque de <c>CustomerReceiptPreviewRow</c> et
/// <c>StockCountRow</c>.
/// </summary>
public sealed record ThirdImportRow(
    ThirdImportLine Line,
    ThirdImportAction Action,
    string? Code,
    string Name,
    string Details)
{
    /// <summary>Ligne 1-indexée du fichier d’import — celle du message d’erreur.</summary>
    public int Row => this.Line.RowNumber;

    /// <summary>Le numéro, tel que le fichier l’a désigné — code ou nom.</summary>
    public string Number => this.Line.Number;

    /// <summary>La ligne sera rejetée au verrouillage, avec son numéro (FR253).</summary>
    public bool HasError => this.Action == ThirdImportAction.Error;

    /// <summary>
    /// True only for Update. Create, Error and any other action give false.
    /// </summary>
    public bool IsUpdate => this.Action == ThirdImportAction.Update;

    /// <summary>Libellé affiché dans la colonne « Action » de l’aperçu.</summary>
    public string ActionLabel => this.Action switch
    {
        ThirdImportAction.Create => "Création",
        ThirdImportAction.Update => "Mise à jour",
        _ => "Erreur",
    };
}
