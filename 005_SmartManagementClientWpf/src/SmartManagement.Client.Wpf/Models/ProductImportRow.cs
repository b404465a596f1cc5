using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Résultat d'une ligne du fichier importé, tel qu'affiché en prévisualisation :
/// l'action retenue (création ou mise à jour) avec, en cas d'erreur, la raison.
/// </summary>
public sealed record ProductImportRow(
    ProductImportLine Line,
    ProductImportAction Action,
    string Code,
    string Designation,
    string Details)
{
    /// <summary>
    /// Numéro de la ligne dans le fichier.
    /// </summary>
    public int Row => Line.RowNumber;

    /// <summary>
    /// Référence fournisseur de la ligne.
    /// </summary>
    public string? Reference => Line.Reference;

    /// <summary>
    /// Prix d'achat relevé.
    /// </summary>
    public decimal? BuyingPrice => Line.BuyingPrice;

    /// <summary>
    /// Tarif public relevé.
    /// </summary>
    public decimal? SellingPrice => Line.SellingPrice;

    /// <summary>
    /// Quantité en stock relevée.
    /// </summary>
    public decimal? Stock => Line.Stock;

    /// <summary>
    /// Indique si la ligne du fichier a été rejetée lors de l'analyse.
    /// </summary>
    public bool HasError => Action == ProductImportAction.Error;

    /// <summary>
    /// Indique s'il s'agit de la mise à jour d'un produit existant.
    /// </summary>
    public bool IsUpdate => Action == ProductImportAction.Update;

    /// <summary>
    /// Libellé de l'action retenue, affiché à l'utilisateur.
    /// </summary>
    public string ActionLabel => Action switch
    {
        ProductImportAction.Create => "Création",
        ProductImportAction.Update => "Mise à jour",
        _ => "Erreur",
    };
}
