using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Représentation d'un produit dans le catalogue.
/// Encapsule le DTO pour exposer des propriétés formatées prêtes à l'affichage.
/// </summary>
public sealed class ProductListItem
{
    /// <summary>
    /// Construit l'élément depuis le DTO et le nom d'affichage de sa famille.
    /// </summary>
    public ProductListItem(ProductDto product, string familyName)
    {
        Product = product;
        // Stored as given. Display and the search in Matches both read this name.
        FamilyName = familyName;
    }

    /// <summary>
    /// Produit sous-jacent.
    /// </summary>
    public ProductDto Product { get; }

    /// <summary>
    /// Identifiant du produit.
    /// </summary>
    public Guid Id => Product.Id;

    /// <summary>
    /// Code du produit.
    /// </summary>
    public string Code => Product.Code;

    /// <summary>
    /// Désignation du produit.
    /// </summary>
    public string Designation => Product.Designation;

    /// <summary>
    /// Référence fournisseur du produit.
    /// </summary>
    public string? Reference => Product.Reference;

    /// <summary>
    /// Code-barres du produit.
    /// </summary>
    public string? BarCode => Product.BarCode;

    /// <summary>
    /// Chemin de l'image du produit.
    /// </summary>
    public string? ImagePath => Product.ImagePath;

    /// <summary>
    /// Nom d'affichage de la famille (chaîne aplatie), ou chaîne vide.
    /// </summary>
    public string FamilyName { get; }

    /// <summary>
    /// Prix d'achat du produit.
    /// </summary>
    public decimal BuyingPrice => Product.BuyingPrice;

    /// <summary>
    /// Prix de vente hors taxes du produit.
    /// </summary>
    public decimal WithoutTaxPrice => Product.WithoutTaxPrice;

    /// <summary>
    /// Prix de vente toutes taxes comprises du produit.
    /// </summary>
    public decimal Price => Product.Price;

    /// <summary>
    /// Marge du produit en pourcentage, nulle faute de prix d'achat.
    /// </summary>
    public decimal? Margin => Product.Margin;

    /// <summary>
    /// Statut du produit.
    /// </summary>
    public ProductStatus Status => Product.Status;

    /// <summary>
    /// Indique si le produit est un produit personnalisé.
    /// </summary>
    public bool IsCustomized => Product.Category == ProductCategory.Customized;

    /// <summary>
    /// Quantité en stock, nulle si le produit ne suit pas les stocks.
    /// </summary>
    public decimal? Stock => Product.HasStockManagement ? Product.Stock : null;

    /// <summary>
    /// Quantité en stock affichable, ou un tiret si le produit ne suit pas les stocks.
    /// </summary>
    public string StockLabel => Product.HasStockManagement
        ? Product.Stock.ToString("N2")
        : "—";

    /// <summary>
    /// Indique si le produit suit les stocks et passe sous son seuil d'alerte.
    /// </summary>
    public bool IsBelowMinimum => Product.HasStockManagement
        && Product.MinimumStock is { } minimum
        && Product.Stock < minimum;

    /// <summary>
    /// Libellé du statut du produit.
    /// </summary>
    public string StatusLabel => Status switch
    {
        ProductStatus.Published => "Publié",
        ProductStatus.Archived => "Archivé",
        _ => "Actif",
    };

    /// <summary>
    /// Vérifie si l'élément correspond au texte de recherche saisi.
    /// Comparaison insensible à la casse sur le code, la désignation,
    /// la référence fournisseur, le code-barres et la famille.
    /// </summary>
    public bool Matches(string search) =>
        Contains(Code, search)
        || Contains(Designation, search)
        || Contains(Reference, search)
        || Contains(BarCode, search)
        || Contains(FamilyName, search);

    /// <summary>
    /// A null field never matches. An empty search matches every item, because Code is always
    /// compared and every string contains "". The comparison uses the current culture.
    /// </summary>
    private static bool Contains(string? value, string search) =>
        value?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true;
}
