using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Dto;

/// <summary>
/// Representations externe du produit.
/// </summary>
/// <param name="Id">Identifiant unique</param>
/// <param name="CompanyId">Entreprise associée</param>
/// <param name="Code">Code produit</param>
/// <param name="Reference">Référence fournisseur</param>
/// <param name="Designation">Désignation du produit</param>
/// <param name="Description">Description longue</param>
/// <param name="BarCode">Code barre</param>
/// <param name="ImagePath">Chemin de l'image</param>
/// <param name="Status">Statut</param>
/// <param name="Category">Catégorie de produit</param>
/// <param name="CustomerId">Client associé</param>
/// <param name="FamilyId">Famille du produit</param>
/// <param name="UnitId">Unité de mesure</param>
/// <param name="PackagingId">Type d'emballage</param>
/// <param name="PriceType">Type de tarification (HT/TTC)</param>
/// <param name="VatId">Taux de TVA</param>
/// <param name="BuyingPrice">Prix d'achat HT</param>
/// <param name="LogisticsPrice">Prix logistique</param>
/// <param name="WithoutTaxPrice">Prix de vente HT</param>
/// <param name="Price">Prix de vente (HT ou TTC selon configuration)</param>
/// <param name="Margin">Marge calculée</param>
/// <param name="Cmup">Coût Moyen Unitaire Pondéré</param>
/// <param name="HasStockManagement">Gestion de stock active</param>
/// <param name="Stock">Quantité actuelle</param>
/// <param name="MinimumStock">Seuil d'alerte minimum</param>
/// <param name="MaximumStock">Seuil d'alerte maximum</param>
/// <param name="Specifications">Spécifications techniques</param>
/// <param name="Warranty">Garantie</param>
/// <param name="Observation">Notes internes</param>
/// <param name="Etag">Etiquette générée</param>
/// <param name="CreatedAt">Date de création</param>
/// <param name="CreatedBy">Créé par</param>
/// <param name="PriceTiers">Paliers de prix (ValueObjects)</param>
/// <param name="PackagingQuantity">Quantité par emballage</param>
/// <param name="PurchaseAccount">Compte d'achat</param>
/// <param name="SalesAccount">Compte de vente</param>
public sealed record ProductDto(
    Guid Id,
    Guid CompanyId,
    string Code,
    string Reference,
    string Designation,
    string Description,
    string BarCode,
    string ImagePath,
    ProductStatus Status,
    ProductCategory Category,
    Guid? CustomerId,
    Guid? FamilyId,
    Guid? UnitId,
    Guid? PackagingId,
    PriceType PriceType,
    Guid? VatId,
    decimal BuyingPrice,
    decimal LogisticsPrice,
    decimal WithoutTaxPrice,
    decimal Price,
    decimal? Margin,
    decimal Cmup,
    bool HasStockManagement,
    decimal Stock,
    decimal? MinimumStock,
    decimal? MaximumStock,
    ProductSpecifications Specifications,
    string Warranty,
    string Observation,
    string Etag,
    DateTime CreatedAt,
    string CreatedBy,
    IReadOnlyList<ProductPriceTier> PriceTiers,
    decimal? PackagingQuantity = null,
    string? PurchaseAccount = null,
    string? SalesAccount = null);
